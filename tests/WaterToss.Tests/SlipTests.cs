/*
 * Each test pins one behaviour at the level where it shows: table CSV parsing, expiring message
 * waits, handler registration, fluid obstacle and density grids, option and save loading, heart
 * charge time, item unlocks, model reload, map path and stage setup, water token forces, and
 * several UI controllers. Tests start with Fresh, which clears statics and starts an empty module
 * system, and those that need the game tables call Tables after it. UI tests create the scene
 * roots they need, register the controllers, then click or press scene buttons and check object
 * states or counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Melvezo;
using Newtonsoft.Json;
using UnityEngine;
using WaterToss;
using Xunit;

// Slips of src/ that gave a wrong result, mended in place: one test per rule they touch.
public class SlipTests
{
	/// <summary>
	/// Shared by the handlers declared here and cleared by Fresh.
	/// </summary>
	static readonly List<string> log = new List<string>();

	static void Fresh()
	{
		NewProcess.ForgetStatics();
		Engine.Reset();
		GameSystem.Initialize();
		log.Clear();
	}

	public class Note : MessageBase { }

	// The game tables, loaded once as Model.Load loads them; saves go to a temp folder.
	static void Tables()
	{
		// The data folder name carries the process id, so two test processes running at once never
		// share a save folder.
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "SlipTests-" + Environment.ProcessId));
		// Item 101 serves as the sign that the tables are already in Model.GameData. The save
		// state is cleared on every call either way.
		if (!Model.GameData.Items.ContainsKey(101))
		{
			Model.Localization.Initialize();
			Model.GameData.Load();
		}
		Model.GameInfo.Clear();
	}

	// --- TableLoader: table CSV parsing ---
	[Fact]
	public void TableCsv_QuotedFieldEndsAtItsClosingQuote()
	{
		// The quoted "a,b" keeps its comma and loses its quotes, and the quoted "c" after it is
		// read as a field of its own.
		Assert.Equal(new[] { "1", "a,b", "c", "d" }, TableLoader.ParseLine("1,\"a,b\",\"c\",d"));
	}

	// --- ChoreConditionEnumerators: WaitForMessages expiry ---
	[Fact]
	public void WaitForMessages_ExpiresAfterItsPeriodOfRealTime()
	{
		Fresh();
		// Game time runs at half speed, yet the wait is expected to expire between frames 50 and
		// 70, which is the span for one second of unscaled time.
		Time.timeScale = 0.5f;
		WaitForMessages wait = null;
		IEnumerator Waiter()
		{
			wait = WaitFor.Messages();
			wait.Kind<Note>();
			wait.Expire(1f);
			yield return wait;
		}
		var chore = Chore.Execute(Waiter);
		Engine.Frames(50);
		Assert.False(wait.IsExpired);
		Engine.Frames(20);
		Assert.True(wait.IsExpired);
		// An expired wait ends the yield, so the chore runs to its end.
		Assert.False(chore.IsExecuting);
	}

	// --- Dispatcher: registration ---
	class Listener
	{
		/// <summary>
		/// Has no attribute; it is registered by hand below through reflection.
		/// </summary>
		void OnNote(Note msg) { log.Add("note"); }
	}

	class BaseReceiver : Melvezo.Module
	{
		[Handler] protected void OnNote(Note msg) { log.Add("base"); }
	}

	/// <summary>
	/// Adds no handlers of its own; the one it inherits must register a single time.
	/// </summary>
	class DerivedReceiver : BaseReceiver { }

	[Fact]
	public void Dispatcher_MethodIsKeyedByItsMessageType_AndInheritedHandlersRegisterOnce()
	{
		Fresh();
		var listener = new Listener();
		var method = typeof(Listener).GetMethod("OnNote", BindingFlags.Instance | BindingFlags.NonPublic);
		// With no attribute naming a message, the Note parameter type decides which dispatches
		// reach the method, and null means no filter.
		Assert.True(GameSystem.Dispatcher.Register(listener, method, null));
		GameSystem.Dispatch(new Note());
		Assert.Equal(new[] { "note" }, log);
		Assert.True(GameSystem.Dispatcher.Unregister(listener, method, null));
		GameSystem.Dispatch(new Note());
		// After Unregister, the second dispatch adds nothing.
		Assert.Single(log);

		log.Clear();
		GameSystem.RegisterModule(new DerivedReceiver(), ModulePriority.Default);
		GameSystem.Dispatch(new Note());
		// There is a single "base" entry, because the inherited handler is not registered once for
		// each class in the chain.
		Assert.Equal(new[] { "base" }, log);
	}

	// --- Fluid2MT / Fluid2: fluid neighbour bounds, density read ---
	[Fact]
	public void Fluid2MT_WalledGridIsClosedUpToItsBorder()
	{
		var config = new Fluid2MT.Config(4, 3, 1, 1);
		var worker = new Fluid2MT.Worker(config);
		// Every cell is solid, border ring included, except the left border column.
		for (int i = 0; i <= config.Width; i++)
			for (int j = -1; j <= config.Height; j++)
				worker.SetObstacleStage(i, j, true);
		worker.UpdateObstacles();
		var block = (int[])typeof(Fluid2MT.Worker).GetField("obstaclesBlock", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(worker);
		// Column 0 is solid but faces the open column -1, so checks start at column 1. The index
		// adds 1 to each coordinate because the array starts at border cell (-1, -1); e.g. cell
		// (1, 0) reads block[2 + RowSize].
		for (int i = 1; i <= config.Width; i++)
			for (int j = -1; j <= config.Height; j++)
				Assert.True(block[i + 1 + (j + 1) * config.RowSize] == 1, $"cell {i},{j} has an open face");
	}

	[Fact]
	public void Fluid2_SinglePhaseReadsTheLiveDensity()
	{
		int saved = FluidOption.InterpolationCount.Value;
		// InterpolationCount is a shared static option, so it is restored in finally even when the
		// assertion fails.
		FluidOption.InterpolationCount.Value = 1;
		try
		{
			var fluid = new Fluid2(20, 30);
			fluid.AddDensity(5, 15, 10f);
			// The value added is read straight back with no step in between, so it must come from
			// the live density field.
			Assert.Equal(10f, fluid.GetDensity(5, 15));
		}
		finally { FluidOption.InterpolationCount.Value = saved; }
	}

	// --- OptionInfo: option defaults ---
	[Fact]
	public void OptionInfo_MissingKeysLoadAsOn()
	{
		Fresh();
		var option = new OptionInfo();
		option.Initialize();
		// Both options are switched off first, so a true after loading can only come from the
		// load.
		option.BGM = false;
		option.PushMessageHeart = false;
		var reader = new JsonTextReader(new StringReader("{\"Storage\":{\"SettingInfo\":{\"BGM\":false,\"Effect\":false}}}"));
		option.Deserialize(reader);
		// BGM and Effect take the false values in the JSON. PushMessageHeart, set false above but
		// absent from the JSON, loads as on, as does PushMessageTicket.
		Assert.False(option.BGM);
		Assert.False(option.Effect);
		Assert.True(option.PushMessageHeart);
		Assert.True(option.PushMessageTicket);
	}

	// --- GameInfo: heart charge time ---
	[Fact]
	public void HeartCharge_ClockRestartsWhenMoreThanFifteenMinutesHavePassed()
	{
		Fresh();
		Tables();
		var info = Model.GameInfo;
		info.HeartCount = 3;
		var text = new StringWriter();
		var w = new JsonTextWriter(text);
		w.WriteStartObject();
		info.Serialize(w);
		w.WriteEndObject();
		w.Flush();
		// LastPlayTime is saved as DateTime.ToBinary in a string; this value lies 65 minutes back.
		var hourAgo = DateTime.UtcNow.AddMinutes(-65).ToBinary().ToString();
		// Only the LastPlayTime value is swapped in the saved JSON, so the rest of the state loads
		// as it was saved.
		var json = Regex.Replace(text.ToString(), "\"LastPlayTime\":\"-?\\d+\"", "\"LastPlayTime\":\"" + hourAgo + "\"");
		info.Deserialize(new JsonTextReader(new StringReader(json)));
		// More than 15 minutes have passed, so a full 15-minute period is expected to remain, less
		// the moments the test itself takes.
		Assert.InRange(info.ChargeTimeLeft.TotalMinutes, 14.9, 15.0);
	}

	// --- GameInfo: item unlock keys ---
	[Fact]
	public void ItemUnlock_AnUnlimitedItemIsSeenUnlocked()
	{
		Fresh();
		Tables();
		var unlimited = Model.GameData.Items[101];
		// Item 101 starts locked on cleared save state and reads unlocked after UnlockItem, so the
		// key stored must be the one the check reads.
		Assert.False(Model.GameInfo.IsItemUnlocked(unlimited));
		Model.GameInfo.UnlockItem(unlimited);
		Assert.True(Model.GameInfo.IsItemUnlocked(unlimited));
		Assert.True(Model.GameInfo.IsItemUnlocked(Model.GameData.Items[1]));
	}

	// --- GameData / GameInfo: model reload (LanguageController) ---
	class LoadedCounter : Melvezo.Module
	{
		public int Count;
		[Handler] void On(Model.Loaded msg) { Count++; }
	}

	[Fact]
	public void ModelReload_ChoosingALanguageReloadsTablesAndSaveAsOneLoad()
	{
		Fresh();
		Tables();
		var info = Model.GameInfo;
		var language = LocaleConfig.Language;
		// Save state of each kind the reload must keep: an unlocked item, an acquired costume and
		// two collections.
		info.UnlockItem(Model.GameData.Items[1]);
		info.AddOrUpdate(2, new GameInfo.CostumeInfo(GameInfo.CostumeInfo.CostumeState.Acquired));
		info.AddOrUpdate(3, new GameInfo.CollectionInfo(1));
		info.AddOrUpdate(4, new GameInfo.CollectionInfo(1));
		Assert.True(Model.Storage.Save());
		var buffs = BuffEffectBuffer.Instance;
		// The buff values and the item and city counts taken now must match after two reloads, so
		// nothing is stacked or added twice.
		var before = new[] { buffs.MagnetDuration, buffs.CollectionDropProbability };
		var items = Model.GameData.Items.Count;
		var cities = Model.GameData.Cities.Count;

		var loaded = new LoadedCounter();
		GameSystem.RegisterModule(loaded, ModulePriority.Default);
		GameSystem.RegisterModule(new LanguageController(), ModulePriority.Default);
		// The current language is chosen twice, which gives two reloads.
		for (int i = 0; i < 2; i++)
			GameSystem.Dispatch(new GameStartUIController.LanguageSelected { Language = language });
		Engine.Frame();

		// One Loaded message arrives per selection, after a single frame.
		Assert.Equal(2, loaded.Count);
		Assert.Equal(items, Model.GameData.Items.Count);
		Assert.Equal(cities, Model.GameData.Cities.Count);
		Assert.True(Model.Storage.Load());
		Assert.Equal(before, new[] { buffs.MagnetDuration, buffs.CollectionDropProbability });
		// The saved achievements come back as the single key 1000101, and the collections as 3 and
		// 4.
		Assert.Equal(new[] { 1000101 }, info.Achievements.Keys.ToArray());
		Assert.Equal(new[] { 3, 4 }, info.Collections.Keys.OrderBy(k => k).ToArray());
	}

	// --- MapPath: curve points clamp to the last stage ---
	static MapController.Stage MapStage(int number, Transform parent = null)
	{
		// The D3 format pads the number to three digits, e.g. 7 gives Stage007, and the stage sits
		// at an x equal to its number.
		var go = new GameObject(string.Format("Stage{0:D3}", number));
		// With the default null parent, the stage is a root object.
		go.transform.SetParent(parent, false);
		go.transform.localPosition = new Vector3(number, 0f, 0f);
		var setup = go.AddComponent<MapStageSetup>();
		setup.StageNumber = number;
		return new MapController.Stage { Tr = go.transform, Setup = setup, Number = number };
	}

	[Fact]
	public void MapPath_PointsPastTheLastStageUseTheLastStage()
	{
		Fresh();
		var stages = new List<MapController.Stage> { MapStage(1), MapStage(2) };
		var curve = new RageCurve(new Vector3[0], new Vector3[0], new bool[0], new float[0]);
		// With only stages 1 and 2 in the list, both curve points are expected at one position,
		// taken from stage 2.
		MapPath.CreateCurvePoint(curve, stages, 1, false, 2, false);
		Assert.Equal(2, curve.points.Length);
		Assert.Equal(curve.points[0].point, curve.points[1].point);
	}

	// --- MapSideStageSetup: each side stage knows its own parent stage ---
	[Fact]
	public void MapSideStage_EachSideStageFindsItsOwnParent()
	{
		Fresh();
		var sides = new List<MapSideStageSetup>();
		var parents = new List<MapStageSetup>();
		for (int n = 1; n <= 2; n++)
		{
			var stage = MapStage(n);
			var side = new GameObject("Side");
			// Each side object is a child of its own stage, so stage 2's side must not report
			// stage 1's setup.
			side.transform.SetParent(stage.Tr, false);
			sides.Add(side.AddComponent<MapSideStageSetup>());
			parents.Add(stage.Setup);
		}
		Assert.Same(parents[0], sides[0].MapStageSetup);
		Assert.Same(parents[1], sides[1].MapStageSetup);
	}

	// --- MapStageSetup: the pinball label lookup is retried until the gold text is there ---
	[Fact]
	public void MapStage_PinballGoldTextFoundOnceItExists()
	{
		Fresh();
		Tables();
		var stage = MapStage(7);
		stage.Setup.StageType = MapStageSetup.StageKind.Pinball;
		var enabled = new GameObject("Enabled");
		enabled.transform.SetParent(stage.Tr, false);
		new GameObject("Disabled").transform.SetParent(stage.Tr, false);
		// Called before GoldText exists, so the lookup finds nothing, and that miss must not
		// persist.
		stage.Setup.SetGoldText("100%");
		var gold = new GameObject("GoldText");
		gold.transform.SetParent(enabled.transform, false);
		var mesh = gold.AddComponent<TextMesh>();
		// GoldText now exists under Enabled, so this call reaches the TextMesh.
		stage.Setup.SetGoldText("150%");
		Assert.Equal("150%", mesh.text);
	}

	// --- WaterToken: the TriBlock force points surround the token's centre ---
	[Fact]
	public void WaterToken_TriBlockForcePointsAreCentred()
	{
		Fresh();
		var go = new GameObject("Tri");
		// Created inactive so the token type is set before the component's activation code runs on
		// SetActive(true).
		go.SetActive(false);
		var token = go.AddComponent<WaterToken>();
		token.FluidAffectedType = WaterToken.FluidAffected.TriBlock;
		go.SetActive(true);
		Assert.Equal(3, token.ForcePoints.Count);
		// Three points summing to about zero puts their centroid at the token's centre, and each
		// point lies 0.866 from it to three decimals.
		var sum = token.ForcePoints[0] + token.ForcePoints[1] + token.ForcePoints[2];
		Assert.True(sum.magnitude < 1e-4f, "centre " + sum);
		Assert.All(token.ForcePoints, p => Assert.Equal(0.866f, p.magnitude, 3));
	}

	// --- StageFailedUIController: a reopened fail panel starts unfolded ---
	[Fact]
	public void StageFailed_ReopenedPanelStartsUnfolded()
	{
		Fresh();
		Tables();
		new GameObject("UIRoot") { IsPlaceholder = true };
		GameSystem.RegisterModule(new StageFailedUIController(), ModulePriority.Default);
		var fold = GameObject.Find("UIRoot/StageFailed_Panel/Fold_Button");
		var unfold = GameObject.Find("UIRoot/StageFailed_Panel/Unfold_Button");
		GameSystem.Dispatch(new WaterTossController.StageFinished { Clear = false });
		// Sixty frames let the panel finish opening before the fold click, and let the fold finish
		// before the check.
		Engine.Frames(60);
		fold.GetComponent<UIAssistant>();
		UICamera.Click(fold);
		Engine.Frames(60);
		Assert.True(unfold.activeSelf);

		// Hiding the layer closes the panel without a new frame. The next failure must reopen it
		// with Fold shown and Unfold hidden right away.
		UIELayerManager.SetVisible("StageFailedUI", false);
		GameSystem.Dispatch(new WaterTossController.StageFinished { Clear = false });
		Assert.True(fold.activeSelf);
		Assert.False(unfold.activeSelf);
	}

	// --- UIShopListCustomCell: an item whose unlimited version is owned stays unbuyable ---
	[Fact]
	public void ShopCell_ItemWithOwnedUnlimitedVersionCannotBeBought()
	{
		Fresh();
		Tables();
		// Owning item 101 with a count of 1 is what should block buying the three-magnet bundle.
		Model.GameInfo.AddOrUpdate(101, new GameInfo.ItemInfo(1));
		var names = new List<string> { "m", "m", "m", "m", "m", "m", "m" };
		var item = new ShopItemInfo { ItemId = "magnet_3", Purchase = "mileage", Price = 100f, Type = "magnet", BundleCount = 3, NameML = names, DescML = names };
		var cell = new GameObject("ShopList_Mileage_Cell") { IsPlaceholder = true }.GetComponent<UIShopListCustomCell>();
		cell.ItemInfo = item;
		Assert.False(cell.BuyButton.isEnabled);
		// The sold-out label shows the infinity sign, U+221E.
		Assert.Equal("\u221e", cell.SoldOutLabel.text);
	}

	// --- LoadingController: debug B03 reloads the DLC sets even before any was loaded ---
	[Fact]
	public void DevB03_LoadsTheDlcSetsWhenNoneWasLoaded()
	{
		Fresh();
		Tables();
		// The module is given a local web base path. The test checks only that the sets exist
		// after the click, not that anything downloads.
		GameSystem.RegisterModule(new Melvezo.Legacy.DLCModule { WebBasePath = "http://127.0.0.1:9" }, ModulePriority.Default);
		var loading = new LoadingController();
		GameSystem.RegisterModule(loading, ModulePriority.Default);
		new GameObject("UIRoot") { IsPlaceholder = true };
		var b03 = GameObject.Find("UIRoot/MainMenu_Panel/B03_Button");
		b03.GetComponent<UIAssistant>();
		UICamera.Click(b03);
		// Both sets exist after the click even though no load ran before it.
		Assert.NotNull(loading.DLC_Background);
		Assert.NotNull(loading.DLC_Costume);
	}

	// --- TutorialUIController: the tap guide's touch rect scales with the screen ---
	[Fact]
	public void TutorialTap_TouchRectScalesUpOnATallerScreen()
	{
		Fresh();
		Tables();
		new GameObject("UIRoot") { IsPlaceholder = true };
		GameSystem.RegisterModule(new ModeController(), ModulePriority.Default);
		GameSystem.RegisterModule(new TutorialUIController(), ModulePriority.Default);
		// A 1080 by 1920 screen has its centre at (540, 960). The tap below adds the rect's centre
		// (-175 + 60, -10 + 35) = (-115, 25), times 1.5, giving (-172.5, 37.5).
		Screen.SetResolution(1080, 1920, true);
		Model.StageInfo = new StageInfo();	// no focus point left by an earlier test: the tap guide is the only point
		Model.StageInfo.Number = GameData.TAP_GUIDE_STAGE;
		GameSystem.Dispatch(new StageInfo.Setted());
		var guide = GameObject.Find("UIRoot/TutorialUI_Panel/Center_Anchor/TutorialPoints").transform.GetChild(0).gameObject;
		Assert.True(guide.activeSelf);

		// The centre of the rect (-175, -10, 120, 70), 1.5 times larger on 1920 pixels, from the screen centre.
		Engine.SetMouse(new Vector3(540f - 172.5f, 960f + 37.5f, 0f), false);
		Engine.Frame();
		var screenInput = GameObject.Find("UIRoot/UI_Panel/ScreenInput");
		screenInput.GetComponent<UIAssistant>();
		// Two taps at that point, then 120 frames for the guide to react and close.
		for (int i = 0; i < 2; i++)
		{
			UICamera.Press(screenInput, true);
			UICamera.Press(screenInput, false);
		}
		Engine.Frames(120);
		Assert.False(guide.activeSelf);
	}

	// --- DevCommandController: one click on a debug button runs its command once ---
	class Counter : Melvezo.Module
	{
		public int Saves, Finishes;
		/// <summary>
		/// Counts the save requests and stage finishes that the debug commands send.
		/// </summary>
		[Handler] void On(StorageController.RequestSave msg) { Saves++; }
		[Handler] void On(WaterTossController.StageFinished msg) { Finishes++; }
	}

	[Fact]
	public void DevButtons_OneClickRunsTheCommandOnce()
	{
		Fresh();
		Tables();
		new GameObject("UIRoot") { IsPlaceholder = true };
		new GameObject("3DRoot") { IsPlaceholder = true };
		// As WaterTossBootstrap does with the DebugMenu config on.
		GameSystem.CommandManager.UseClickBind = true;
		new GameObject("MapRoot") { IsPlaceholder = true };
		GameSystem.RegisterModule(new MapController(), ModulePriority.Default);
		GameSystem.RegisterModule(new AchievementController(), ModulePriority.Default);
		GameSystem.RegisterModule(new WaterTossController(), ModulePriority.Default);
		GameSystem.RegisterModule(new DevCommandController(), ModulePriority.Default);
		// Stage 5 is both the highest stage and the current one before the buttons are clicked.
		Model.GameInfo.MaxStageNumber = 5;
		Model.GameInfo.SetupStage(5);
		// No stage played yet, as in a new process (a stage that another test played stays in Model.StageInfo).
		Model.StageInfo = new StageInfo();
		var counter = new Counter();
		GameSystem.RegisterModule(counter, ModulePriority.Default);

		// One click each on B36 and B05, in that order.
		foreach (var name in new[] { "B36", "B05" })
		{
			var button = GameObject.Find("UIRoot/MainMenu_Panel/" + name + "_Button");
			button.GetComponent<UIAssistant>();
			UICamera.Click(button);
		}
		// NextStage 5, one StageFinished and two save requests are what one run per click gives.
		Assert.Equal(5, Model.GameInfo.NextStage);
		Assert.Equal(1, counter.Finishes);
		Assert.Equal(2, counter.Saves);
	}
}
