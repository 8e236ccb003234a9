using System.Linq;
using System.Reflection;
using Melvezo;
using Newtonsoft.Json.Linq;
using UnityEngine;
using WaterToss;
using Xunit;

// Achievements from the map's first show, from mileage spent in the shop and from souvenirs collected.
public class JobsAchievementsTests
{
	static int[] SavedAchievements() { return ((JArray)JobsPlayer.Saved()["GameInfo"]["Achievements"]["Achievement"]).Select(t => (int)t).ToArray(); }

	[Fact]
	public void TriggersGrantRewardsShownThroughIdleMessagesAndSaved()
	{
		JobsPlayer.Boot();
		var info = Model.GameInfo;
		var data = Model.GameData;
		var first = data.AchievementTypes[GameData.AchievementType.Default].Single();
		var spent = data.AchievementTypes[GameData.AchievementType.MileageUsed].Single();
		var magnet = data.Items[spent.Item];

		// The map's first show grants the default achievement silently: its costume and items, saved, no popup.
		Engine.Frames(120);
		Assert.True(info.Achievements.ContainsKey(first.Id));
		Assert.Equal(GameInfo.CostumeInfo.CostumeState.Acquired, info.Costumes[first.Costume].State);
		Assert.Equal(first.ItemNum, info.GetItemCount(data.Items[first.Item]));
		Assert.Contains(first.Id, SavedAchievements());
		Assert.False(UIELayerManager.GetVisible("Popup"));
		Assert.True(GameSystem.FindModule<IdleMessageController>().Active);

		// Spending mileage in the shop reaches MileageUsed: its items are granted at once...
		int held = info.GetItemCount(magnet);
		JobsPlayer.Click("Map_Panel/Shop_Button", 60);
		var cell = JobsPlayer.Find("ShopUI_Panel/Mileage_Grid").transform.Cast<Transform>()
			.First(t => t.GetComponent<UIShopListCustomCell>().ItemInfo.Purchase == "mileage" && t.GetComponent<UIShopListCustomCell>().ItemInfo.Price >= int.Parse(spent.Params[0]));
		var bought = cell.GetComponent<UIShopListCustomCell>().ItemInfo;
		JobsShopTests.Buy("Mileage_Grid/" + cell.name);
		Assert.True(info.Achievements.ContainsKey(spent.Id));
		int bundle = bought.Type == magnet.ServerName ? bought.BundleCount : 0;
		Assert.Equal(held + bundle + spent.ItemNum, info.GetItemCount(magnet));
		JobsShopTests.Popup();

		// ...and its reward popup waits in the idle queue until the shop is closed and the map is idle.
		Assert.False(JobsPlayer.Find("UIRoot/Popup_Panel/GetPopup_Window").activeInHierarchy);
		JobsPlayer.Click("ShopUI_Panel/Exit_Button", 120);
		Assert.True(JobsPlayer.Find("UIRoot/Popup_Panel/GetPopup_Window").activeInHierarchy);
		Assert.Equal(magnet.Name, JobsPlayer.Text("UIRoot/Popup_Panel/GetPopup_Window/Get_Item_Title_Korean_Label"));
		Assert.Equal(magnet.SpriteName, JobsPlayer.Find("UIRoot/Popup_Panel/GetPopup_Window/Get_Item_Sprite").GetComponent<UISprite>().spriteName);
		JobsPlayer.Click("UIRoot/Popup_Panel/GetPopup_Window/Get_Ok_Button", 60);
		Assert.False(UIELayerManager.GetVisible("Popup"));

		// Collecting souvenirs in a stage (as WaterTank does on collecting) reaches CollectionType (and completes a set):
		// mileage, shown on the map's HUD at once; every souvenir and reward gets a reward popup on the map, one after the
		// other, a completed set a notice.
		var collected = data.AchievementTypes[GameData.AchievementType.CollectionType].Single();
		int souvenirs = int.Parse(collected.Params[0]);
		int before = info.Mileage;
		var recorded = info.Achievements.Keys.ToList();
		var achieve = typeof(WaterTank).GetMethod("AchieveCollection", BindingFlags.NonPublic | BindingFlags.Static);
		foreach (var id in data.Collections.Keys.Take(souvenirs))
			achieve.Invoke(null, new object[] { id });
		var granted = info.Achievements.Keys.Except(recorded).ToList();
		Assert.Contains(collected.Id, granted);
		var rewards = granted.Where(data.Achievements.ContainsKey).Select(id => data.Achievements[id]).ToList();
		Assert.Equal(before + rewards.Sum(a => a.Mileage), info.Mileage);
		Assert.Equal(Helper.CommaString(info.Mileage), JobsPlayer.Text("UIRoot/Map_Panel/Mileage_Label"));
		int shown = 0, notices = 0;
		for (Engine.Frames(60); UIELayerManager.GetVisible("Popup"); Engine.Frames(60))
		{
			bool reward = JobsPlayer.Find("UIRoot/Popup_Panel/GetPopup_Window").activeInHierarchy;
			if (reward) shown++; else notices++;
			JobsPlayer.Click(reward ? "UIRoot/Popup_Panel/GetPopup_Window/Get_Ok_Button" : "UIRoot/Popup_Panel/Modal_Window/Ok_Button", 60);
		}
		Assert.Equal(souvenirs + rewards.Count(a => a.Mileage != 0), shown);
		Assert.Equal(granted.Count - rewards.Count, notices);

		Engine.Frames(120);
		Assert.Contains(collected.Id, SavedAchievements());
		Assert.Contains(spent.Id, SavedAchievements());
		var items = (JArray)JobsPlayer.Saved()["GameInfo"]["Items"]["Item"];
		Assert.Equal(info.GetItemCount(magnet), (int)items.First(i => (int)i["Id"] == magnet.Id)["Count"]);
		Assert.Equal("", JobsPlayer.Unexpected);
	}
}
