using System.Linq;
using Melvezo;
using UnityEngine;
using WaterToss;
using Xunit;

// The collection from the map HUD. Its row prefabs hold their cells in inspector arrays (prefab content a blank
// prefab lacks): the test gives the blank rows their cells, named as the handlers that take their clicks expect.
public class JobsCollectionTests
{
	static T[] Cells<T>(string prefab, string cell, int count) where T : Component
	{
		var row = Repository.Find<GameObject>(prefab).transform;
		return Enumerable.Range(0, count).Select(i =>
		{
			var go = new GameObject(cell) { IsPlaceholder = true };
			row.AttachChild(go.transform, false);
			return go.GetComponent<T>();
		}).ToArray();
	}

	static GameObject[] Shown(string grid, string cell)
	{
		return JobsPlayer.Find("CollectionUI_Panel/" + grid).GetComponentsInChildren<Transform>().Where(t => t.name == cell && t.gameObject.activeInHierarchy).Select(t => t.gameObject).ToArray();
	}

	[Fact]
	public void TabsShowTheirCellsACellOpensItsDetailAndTheChosenCostumeIsSaved()
	{
		JobsPlayer.Boot();
		var data = Model.GameData;
		Repository.Find<GameObject>("NanaSet_Cell").GetComponent<UINanaSetCell>().CellArray = Cells<UINanaCell>("NanaSet_Cell", "Nana", 3);
		Repository.Find<GameObject>("CollectionSet_Cell").GetComponent<UICollectionSetCell>().CellArray = Cells<UICollectionCell>("CollectionSet_Cell", "Collection", 5);
		bool first, better;
		Model.GameInfo.SetupStage(5);
		Model.GameInfo.SetStageClear(5, 20f, 3, out first, out better);

		JobsPlayer.Click("Map_Panel/Collection_Button", 60);
		// Costumes: one cell each in SortIndex order, numbered; one page.
		var nanas = Shown("Nana_Grid", "Nana");
		Assert.Equal(data.Nanas.Values.OrderBy(n => n.SortIndex).Select(n => n.Id), nanas.Select(c => c.GetComponent<UINanaCell>().NanaInfo.Id));
		Assert.Equal(Enumerable.Range(1, nanas.Length).Select(n => n.ToString()), nanas.Select(c => c.GetComponent<UINanaCell>().NumberLabel.text));
		Assert.Equal("1/1", JobsPlayer.Text("CollectionUI_Panel/Page_Label"));

		// Souvenirs: every collection of the table on the set tab.
		JobsPlayer.Click("CollectionUI_Panel/Toggle2_Collection", 30);
		Assert.Equal(data.Collections.Keys.OrderBy(id => id), Shown("Collection_Grid", "Collection").Select(c => c.GetComponent<UICollectionCell>().CollectionInfo.Id).OrderBy(id => id));
		// Stamps: one for the cleared major city.
		JobsPlayer.Click("CollectionUI_Panel/Toggle3_Stamp", 30);
		Assert.Equal(new[] { "9994-0005" }, JobsPlayer.Find("CollectionUI_Panel/Stamp_Grid").transform.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name));

		// A souvenir opens its detail; closed, the costume tab's first cell opens the costume's.
		JobsPlayer.Click("CollectionUI_Panel/Toggle2_Collection", 30);
		JobsPlayer.Click(PathOf(Shown("Collection_Grid", "Collection")[0].transform), 60);
		Assert.True(UIELayerManager.GetVisible("CollectionInfoUI"));
		JobsPlayer.Click("CollectionInfoUI_Panel/Collection_Close_Button", 60);
		Assert.False(UIELayerManager.GetVisible("CollectionInfoUI"));
		JobsPlayer.Click("CollectionUI_Panel/Toggle1_Nana", 30);
		var costume = Shown("Nana_Grid", "Nana")[0];
		JobsPlayer.Click(PathOf(costume.transform), 60);
		Assert.True(UIELayerManager.GetVisible("CollectionInfoUI"));

		// Choosing it selects it; the next save (the HUD's save button) writes it.
		JobsPlayer.Click("CollectionInfoUI_Panel/Nana_Costume_Button", 30);
		int id = costume.GetComponent<UINanaCell>().NanaInfo.Id;
		Assert.Equal(id, Model.OptionInfo.SelectedCostumeId);
		JobsPlayer.Click("CollectionInfoUI_Panel/Nana_Ok_Button", 60);
		JobsShopTests.Popup();
		JobsPlayer.Click("CollectionUI_Panel/Exit_Button", 60);
		Assert.False(UIELayerManager.GetVisible("CollectionUI"));
		JobsPlayer.Click("Map_Panel/SaveStorage_Button", 120);
		Assert.Equal(id, (int)JobsPlayer.Saved()["SettingInfo"]["SelectedCostumeId"]);
		Assert.Equal("", JobsPlayer.Unexpected);
	}

	static string PathOf(Transform t) { return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name; }
}
