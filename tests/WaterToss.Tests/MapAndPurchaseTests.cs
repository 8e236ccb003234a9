/*
 * Checks two game controllers against hand-built data: MapController's per-region counts of stages
 * and stars, and PurchaseItemUIController's handling of an item priced in real money. Each test
 * runs on a fresh GameData and GameInfo installed by the constructor and swapped back by Dispose.
 * It then resets the engine and module system through Fresh and registers the module under test.
 * It drives that module by dispatching messages or clicking UI buttons, and reads results from the
 * model or from a listening module.
 */
using System.Collections.Generic;
using Melvezo;
using UnityEngine;
using WaterToss;
using Xunit;

public class MapAndPurchaseTests : System.IDisposable
{
    // Tables and balances filled by hand live in a model of their own, so tests that load the real
    // tables are not disturbed.
    readonly GameData savedData = Model.GameData;
    readonly GameInfo savedInfo = Model.GameInfo;

    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose after it. The field
    /// initializers run before this body, so the models they capture are put back after every test.
    /// </summary>
    public MapAndPurchaseTests()
    {
        Model.GameData = new GameData();
        Model.GameInfo = new GameInfo();
    }

    public void Dispose()
    {
        Model.GameData = savedData;
        Model.GameInfo = savedInfo;
    }

    /// <summary>
    /// Module that keeps the last purchase popup message, so a test can read whether the purchase
    /// succeeded.
    /// </summary>
    class Listener : Module
    {
        public PurchaseItemUIController.FinishPurchaseCashPopup CashPopup;
        [Handler] void On(PurchaseItemUIController.FinishPurchaseCashPopup m) { CashPopup = m; }
    }

    /// <summary>
    /// Builds a table row from alternating key and value strings, e.g. Row("id", "1") gives { id:
    /// "1" }. The count must be even, since each key reads the entry after it.
    /// </summary>
    static Dictionary<string, object> Row(params string[] kv)
    {
        var row = new Dictionary<string, object>();
        for (int i = 0; i < kv.Length; i += 2)
            row[kv[i]] = kv[i + 1];
        return row;
    }

    /// <summary>
    /// Clears statics, resets the engine, then starts a new module system, in that order, so each
    /// test begins with no registered modules.
    /// </summary>
    static void Fresh()
    {
        NewProcess.ForgetStatics();
        Engine.Reset();
        GameSystem.Initialize();
    }

    /// <summary>
    /// Records a clear of one stage with the given stars and a time of 10. SetupStage comes first,
    /// and the first-clear and better-score flags are ignored.
    /// </summary>
    static void Clear(int stage, int star)
    {
        bool first, better;
        Model.GameInfo.SetupStage(stage);
        Model.GameInfo.SetStageClear(stage, 10f, star, out first, out better);
    }

    [Fact]
    public void RegionsCountClearedStagesAndStarsFromGameInfo()
    {
        Fresh();
        // Region 1 spans stages 1 to 3 and region 2 spans stages 4 to 5; names stay empty.
        Model.GameData.Regions.Add(1, new GameData.Region(Row("id", "1", "name", "", "stageFrom", "1", "stageTo", "3")));
        Model.GameData.Regions.Add(2, new GameData.Region(Row("id", "2", "name", "", "stageFrom", "4", "stageTo", "5")));
        // The map scene with five stages, made as LoadingController.LoadMapStages makes them.
        var stages = new GameObject("MapRoot") { IsPlaceholder = true }.transform.Find("Stages");
        for (int n = 1; n <= 5; n++)
        {
            var go = Repository.Instantiate("Stage_Prefab");
            go.GetComponent<MapStageSetup>().FromMapStageAsset(new MapStageAsset.Data { StageNumber = n, Position = new Vector3(0f, n * 0.1f, 0f) });
            stages.AttachChild(go.transform);
        }
        Clear(1, 3);
        Clear(2, 2);

        // Registered after the stages and clears exist, and the assertions follow at once, so the
        // region counts must already include stages 1 and 2.
        GameSystem.RegisterModule(new MapController(), ModulePriority.Default);
        var map = GameSystem.FindModule<MapController>();
        var first = map.Regions.Find(r => r.Id == 1);
        var second = map.Regions.Find(r => r.Id == 2);

        Assert.Equal(5, Model.GameInfo.MaxStageNumber);
        // Region 1 has three stages, with stages 1 and 2 cleared, giving 3 + 2 = 5 stars of 3 × 3
        // = 9 possible.
        Assert.Equal(new[] { 3, 2, 5, 9 }, new[] { first.StageCount, first.ClearedStageCount, first.CurrentStarCount, first.MaxStarCount });
        // Stage 5, the last, is the one under construction.
        Assert.Equal(new[] { 1, 0, 0, 3 }, new[] { second.StageCount, second.ClearedStageCount, second.CurrentStarCount, second.MaxStarCount });
        // Only region 1 has stars, so the total is 5.
        Assert.Equal(5, map.GetTotalGainedStarCount());

        Clear(3, 1);
        // Once this message announces the clear of stage 3 with one star, region 1 is expected to
        // show three cleared stages and 5 + 1 = 6 stars.
        GameSystem.Dispatch(new WaterTossController.StageFinished { Clear = true, FirstClear = true });
        Assert.Equal(new[] { 3, 6 }, new[] { first.ClearedStageCount, first.CurrentStarCount });
    }

    /// <summary>
    /// Sets up a fresh system with the purchase window controller and a Listener that records its
    /// result popup.
    /// </summary>
    static Listener OpenPurchaseWindow()
    {
        Fresh();
        new GameObject("UIRoot") { IsPlaceholder = true };
        GameSystem.RegisterModule(new PurchaseItemUIController(), ModulePriority.Default);
        var listener = new Listener();
        GameSystem.RegisterModule(listener, ModulePriority.Default);
        return listener;
    }

    /// <summary>
    /// Builds a shop entry whose seven name strings and seven description strings are all the item
    /// id.
    /// </summary>
    static ShopItemInfo ShopItem(string id, string purchase, float price, string type, int bundle)
    {
        var names = new List<string> { id, id, id, id, id, id, id };
        return new ShopItemInfo { ItemId = id, Purchase = purchase, Price = price, Type = type, BundleCount = bundle, NameML = names, DescML = names };
    }

    /// <summary>
    /// Opens the purchase window for the item and clicks its Buy button, as a player would.
    /// </summary>
    static void Buy(ShopItemInfo info)
    {
        GameSystem.Dispatch(new PurchaseItemUIController.RequestOpen { ItemInfo = info });
        var button = GameObject.Find("UIRoot/PurchaseItemUI_Panel/Buy_Button");
        button.GetComponent<UIAssistant>();
        UICamera.Click(button);
    }

    [Fact]
    public void RealMoneyItemIsNotPaidUnlessTheStoreIsMadeToPay()
    {
        var listener = OpenPurchaseWindow();
        // A bundle of 10 gems priced in real money rather than in-game currency.
        var gems = ShopItem("gem_10", "google", 0.99f, "gem", 10);

        Buy(gems);
        // Two frames let the purchase result reach the popup message.
        Engine.Frames(2);
        Assert.False(listener.CashPopup.Success);
        Assert.Equal(0, Model.GameInfo.Gem);

        // Only after the store is told to pay does a buy succeed and add the bundle count of 10
        // gems.
        Store.PayNextPurchase();
        Buy(gems);
        Engine.Frames(2);
        Assert.True(listener.CashPopup.Success);
        Assert.Equal(10, Model.GameInfo.Gem);
    }
}
