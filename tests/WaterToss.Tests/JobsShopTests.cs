using System.Linq;
using Melvezo;
using UnityEngine;
using WaterToss;
using Xunit;

// The shop from the map HUD.
public class JobsShopTests
{
	static string[] Names(string grid)
	{
		return JobsPlayer.Find("ShopUI_Panel/" + grid).transform.Cast<Transform>().Where(t => t.gameObject.activeSelf)
			.Select(t => t.GetComponent<UIShopListCustomCell>().ItemInfo.ItemId).ToArray();
	}

	// A cell's buy button: the cell prefab's UIAssistant sends "Shop_Panel/Buy_Button" (prefab content a blank prefab lacks).
	internal static void Buy(string cell)
	{
		var button = JobsPlayer.Find("ShopUI_Panel/" + cell + "/Buy_Button");
		if (button.GetComponents<UIAssistant>().Length == 0)
		{
			var assistant = button.AddComponent<UIAssistant>();
			assistant.UsePrefix = false;
			assistant.EventName = "Shop_Panel/Buy_Button";
		}
		JobsPlayer.Click("ShopUI_Panel/" + cell + "/Buy_Button", 60);
		JobsPlayer.Click("PurchaseItemUI_Panel/Buy_Button", 60);
	}

	// The open popup's text (alerts: Popup_Window, notices: Modal_Window), closed with its Ok button.
	internal static string Popup()
	{
		var window = JobsPlayer.Find("UIRoot/Popup_Panel/Modal_Window").activeInHierarchy ? "Modal_Window" : "Popup_Window";
		var text = JobsPlayer.Text("UIRoot/Popup_Panel/" + window + "/Description_Label");
		var cashShop = JobsPlayer.Find("UIRoot/Popup_Panel/Popup_Window/Ok_OpenCashShop_Button");
		JobsPlayer.Click(window == "Popup_Window" && cashShop.activeSelf ? "UIRoot/Popup_Panel/Popup_Window/Ok_OpenCashShop_Button" : "UIRoot/Popup_Panel/" + window + "/Ok_Button", 30);
		Assert.False(GameSystem.FindModule<PopupController>().IsPopupOpen(), text);
		return text;
	}

	static ShopItemInfo Item(string grid, int n) { return JobsPlayer.Find("ShopUI_Panel/" + grid + "/" + n.ToString("0000")).GetComponent<UIShopListCustomCell>().ItemInfo; }

	[Fact]
	public void TabsListTheirCellsBuyingChangesBalancesAndCellStates()
	{
		JobsPlayer.Boot();
		var info = Model.GameInfo;
		var shop = Model.ShopInfo;
		JobsPlayer.Click("Map_Panel/Shop_Button", 60);
		Assert.Equal(shop.PremiumItemList.Select(i => i.ItemId), Names("Premium_Grid"));
		Assert.Equal(shop.GetItemListFromCategory(0).Select(i => i.ItemId), Names("Cash_Grid"));
		Assert.Equal(shop.GetItemListFromCategory(2).Select(i => i.ItemId), Names("Mileage_Grid"));
		Assert.NotEmpty(Names("Premium_Grid"));
		Assert.Equal("3,000", JobsPlayer.Text("ShopUI_Panel/MyMileageCount_Label"));

		// Mileage: the price is taken, the bundle added, the balance label follows.
		var magnet = Item("Mileage_Grid", 1);
		Assert.Equal("mileage", magnet.Purchase);
		Assert.Equal(magnet.LocaleName + " x" + magnet.BundleCount, JobsPlayer.Text("ShopUI_Panel/Mileage_Grid/0001/NameLabel"));
		Assert.Equal(string.Format("{0:n0}", magnet.Price), JobsPlayer.Text("ShopUI_Panel/Mileage_Grid/0001/PurchaseLabel"));
		var magnetItem = Model.GameData.Items[Model.GameData.ItemServerNameToId(magnet.Type)];
		int held = info.GetItemCount(magnetItem);
		var recorded = info.Achievements.Keys.ToList();
		Buy("Mileage_Grid/0001");
		Assert.Equal(3000 - (int)magnet.Price, info.Mileage);
		// Spending mileage may also grant achievements whose rewards are magnets.
		int rewards = info.Achievements.Keys.Except(recorded).Where(Model.GameData.Achievements.ContainsKey).Select(id => Model.GameData.Achievements[id]).Where(a => a.Item == magnetItem.Id).Sum(a => a.ItemNum);
		Assert.Equal(held + magnet.BundleCount + rewards, info.GetItemCount(magnetItem));
		Assert.Equal(Helper.CommaString(info.Mileage), JobsPlayer.Text("ShopUI_Panel/MyMileageCount_Label"));
		Assert.Contains(magnet.LocaleName, Popup());

		// Gems: too few shows the shortfall; enough buys. The unique unlimited magnet is then sold out and the magnet cell unlimited.
		int unlimited = Names("Premium_Grid").ToList().FindIndex(id => shop.ShopItems[id].Type.Contains("unlimit")) + 1;
		var unlimitedItem = Item("Premium_Grid", unlimited);
		Buy("Premium_Grid/" + unlimited.ToString("0000"));
		Assert.Equal(0, info.Gem);
		Assert.Equal(Model.Localization.Format(760003034u, unlimitedItem.LocaleName, (int)unlimitedItem.Price), Popup());
		// Its button closes the purchase window and turns the shop to the gem tab.
		Assert.False(UIELayerManager.GetVisible("PurchaseItemUI"));
		Assert.True(JobsPlayer.Find("ShopUI_Panel/Toggle2_Cash").GetComponent<UIToggle>().value);
		info.Gem = (int)unlimitedItem.Price + 5;
		Buy("Premium_Grid/" + unlimited.ToString("0000"));
		Assert.Equal(5, info.Gem);
		Assert.Equal("5", JobsPlayer.Text("ShopUI_Panel/MyGemCount_Label"));
		Popup();
		// Owning the unlimited magnet shows "∞" on its own cell and on the plain magnet cell.
		foreach (var cell in new[] { "Premium_Grid/" + unlimited.ToString("0000"), "Mileage_Grid/0001" })
		{
			var shown = JobsPlayer.Find("ShopUI_Panel/" + cell).GetComponent<UIShopListCustomCell>();
			Assert.Equal("∞", shown.SoldOutLabel.text);
			Assert.True(shown.SoldOutLabel.gameObject.activeSelf && !shown.PurchaseLabel.gameObject.activeSelf);
			Assert.False(shown.BuyButton.isEnabled);
		}

		// A costume bought with mileage is owned and its cell sold out.
		int costume = Names("Mileage_Grid").ToList().FindIndex(id => shop.ShopItems[id].Type == "costume") + 1;
		var costumeItem = Item("Mileage_Grid", costume);
		int mileage = info.Mileage;
		Buy("Mileage_Grid/" + costume.ToString("0000"));
		Popup();
		Assert.Equal(mileage - (int)costumeItem.Price, info.Mileage);
		Assert.Equal(GameInfo.CostumeInfo.CostumeState.Acquired, info.Costumes[int.Parse(costumeItem.ImageKey)].State);
		var soldOut = JobsPlayer.Find("ShopUI_Panel/Mileage_Grid/" + costume.ToString("0000")).GetComponent<UIShopListCustomCell>();
		Assert.Equal("SOLDOUT", soldOut.SoldOutLabel.text);
		Assert.False(soldOut.BuyButton.isEnabled);

		// Real money: the store stand-in answers not paid; nothing is granted.
		var gems = Item("Cash_Grid", 1);
		Assert.Equal("google", gems.Purchase);
		Buy("Cash_Grid/0001");
		Assert.Equal(5, info.Gem);
		Assert.Equal(Model.Localization.Format(1163528349u, gems.LocaleName), Popup());

		Assert.Equal(5, (int)JobsPlayer.Saved()["GameInfo"]["Gem"]);
		Assert.Equal("", JobsPlayer.Unexpected);
	}
}
