/*
 * Builds GameData and ShopInfo after initializing localization and loads the map stage asset. It
 * then asserts, entry by entry, that ids in one table resolve in another, where a zero id stands
 * for no reference and passes.
 */
using System.Linq;
using UnityEngine;
using WaterToss;
using Xunit;

// The shipped Resources/ as the program loads them, and the links between them.
public class ResourcesTests
{
	[Fact]
	public void TablesShopAndMapLinkUp()
	{
		Engine.Reset();
		Model.Localization.Initialize();
		var data = new GameData();
		data.Load();
		var shop = new ShopInfo();
		shop.Load();
		var map = Resources.Load<MapStageAsset>("MapStagesBinary");

		Assert.NotEmpty(data.Cities);
		Assert.All(data.Cities, c => Assert.True(c.CostumeId == 0 || data.Nanas.ContainsKey(c.CostumeId), "city " + c.StageNumber));
		// Every city's stage number must appear among the map asset's stage data.
		Assert.All(data.Cities, c => Assert.Contains(map.Datas, d => d.StageNumber == c.StageNumber));
		Assert.All(data.Achievements.Values, a =>
		{
			Assert.True(a.Costume == 0 || data.Nanas.ContainsKey(a.Costume), "achievement " + a.Id);
			Assert.True(a.CostumeUnlock == 0 || data.Nanas.ContainsKey(a.CostumeUnlock), "achievement " + a.Id);
			Assert.True(a.Item == 0 || data.Items.ContainsKey(a.Item), "achievement " + a.Id);
		});
		Assert.All(data.ShopSales.Values, s => Assert.True(s.Costume == 0 || data.Nanas.ContainsKey(s.Costume)));
		// The server name of item 5 is expected to resolve to a shop entry of type heart.
		Assert.Equal("heart", shop.FindByItemId(data.Items[5].ServerName).Type);
		Assert.NotNull(shop.FindByType("permit"));
		// The first costume's resource name must be one of the names in the NanaCostumeList asset.
		Assert.Contains(Resources.Load<Melvezo.StringList>("NanaCostumeList").Strings, n => n == data.Nanas.Values.First().ResourceName);
	}
}
