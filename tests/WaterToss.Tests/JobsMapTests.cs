/*
 * Each test starts the program through JobsPlayer.Boot and drives it with typed or dispatched
 * input plus Engine.Frames. It then checks Model state, HUD labels and the files written under
 * DataHome. Boot(false) restarts the program on the save left by the earlier boot, which the save
 * and heart tests rely on. The language test swaps the static Engine.ResourcesPath and restores it
 * in finally.
 */
using System;
using System.IO;
using System.Linq;
using Melvezo;
using UnityEngine;
using WaterToss;
using Xunit;
using static JobsPlayer;

// Language, save, map, hearts and stage selection from the program's start, as the player drives it (typed commands → UICamera).
public class JobsMapTests
{
	/// <summary>
	/// Parses one language's localization table, sets that language's column in the first row whose
	/// Key matches, and writes the file back; First throws if no row has the key.
	/// </summary>
	static void SetText(string folder, string language, string key, string text)
	{
		var path = Path.Combine(folder, "Localization_" + language + ".json");
		var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
		json["Localization"].First(row => (string)row["Key"] == key)[language] = text;
		File.WriteAllText(path, json.ToString());
	}

	[Fact]
	public void LanguageChosenAtFirstRunAndChangedInSettings()
	{
		// Resources whose JA and TH texts differ (the shipped tables hold one text for every language).
		var original = Engine.ResourcesPath;
		// The edits go only to the folder that CopyResources returns, and only that folder is made
		// current.
		var resources = CopyResources();
		SetText(resources, "JA", "BF277C08", "(c) JA");
		SetText(resources, "TH", "854F26F6", "TH: changed");
		Engine.ResourcesPath = resources;
		try
		{
			Boot(language: "JA");
			Assert.Equal(LocaleConfig.LanguageType.JA, LocaleConfig.Language);
			// The language picked at first run is written to the language storage file.
			Assert.Contains("\"Language\":\"JA\"", File.ReadAllText(Path.Combine(DataHome, "WaterToss", "WaterTossLanguageStorage.json")));
			// The JA text set above comes back, so the table of the language chosen at boot is the
			// one in use.
			Assert.Equal("(c) JA", Model.Localization.Format(3207035912u));

			Click("UIRoot/Map_Panel/Setting_Button");
			Engine.Frames(60);
			Click("UIRoot/Toggle3_Localization/LanguageButtons/Button_TH");
			Engine.Frames(60);
			// The change takes effect only after Yes on the confirmation popup.
			Click("UIRoot/Popup_Panel/Popup_Window/Yes_Button");
			Engine.Frames(60);
			Assert.Equal(LocaleConfig.LanguageType.TH, LocaleConfig.Language);
			Assert.Contains("\"Language\":\"TH\"", File.ReadAllText(Path.Combine(DataHome, "WaterToss", "WaterTossLanguageStorage.json")));
			// The system message shows the TH text edited above, so the new table is in use at
			// once.
			Assert.Equal("TH: changed", Find("SystemMessage_Panel/Message_Label").GetComponent<UILabel>().text);
		}
		finally
		{
			Engine.ResourcesPath = original;
		}
	}

	[Fact]
	public void SaveAndRestartRestoresProgress()
	{
		Boot();
		var info = Model.GameInfo;
		bool first, better;
		info.SetupStage(1);
		info.SetStageClear(1, 12.5f, 2, out first, out better);
		info.HeartCount = 2;
		info.Mileage = 1234;
		info.Debug_AddItemCount(Model.GameData.Item_Clock, 4);
		// This save is not Immediate, so the 120 frames that follow give it time to reach the
		// file.
		GameSystem.Dispatch(new StorageController.RequestSave());
		Engine.Frames(120);
		Assert.True(File.Exists(SavedFile));

		Boot(false);
		info = Model.GameInfo;
		Assert.Equal(2, info.HeartCount);
		Assert.Equal(1234, info.Mileage);
		Assert.Equal(2, info.ClearRecords[1].Star);
		Assert.Equal(12.5f, info.ClearRecords[1].Time);
		Assert.Equal(4, info.GetItemCount(Model.GameData.Item_Clock));
		// The restored 1234 is shown with a thousands separator as "1,234".
		Assert.Equal("1,234", GameObject.Find("UIRoot/Map_Panel/Mileage_Label").GetComponent<UILabel>().text);
	}

	static bool Active(string path) { return Find(path).activeInHierarchy; }

	[Fact]
	public void MapDragZoomWhereAmIAndHeartTimer()
	{
		Boot();
		var camera = Find("MapRoot/tk2dCamera").transform;
		var map = GameSystem.FindModule<MapController>();

		// HUD: five hearts, no timer; with three, two are empty and the refill timer counts down from 15:00.
		Assert.True(Active("UIRoot/Map_Panel/Heart5_Enable"));
		// Two frames let the HUD follow the new count before it is read.
		Model.GameInfo.HeartCount = 3;
		Engine.Frames(2);
		Assert.True(Active("UIRoot/Map_Panel/Heart3_Enable"));
		Assert.False(Active("UIRoot/Map_Panel/Heart4_Enable"));
		// The pattern accepts both 15:xx and 14:xx, so it passes whether or not the timer has
		// already ticked below 15:00.
		Assert.Matches("^1[45]:[0-5][0-9]$", Find("UIRoot/Map_Panel/RemainTime_Label").GetComponent<UILabel>().text);

		// Drag on the screen collider moves the camera against the finger and shows the area info for its time; WhereAmI
		// brings it back.
		Engine.Frames(240);
		Assert.False(Active("UIRoot/Map_Panel/AreaInfo"));
		var home = camera.localPosition;
		var collider = Find("Map_Panel/Screen_Collider");
		collider.AddComponent<UIAssistant>();
		UICamera.Press(collider, true);
		// Five drags of -60 pixels each, one frame apart, move 300 pixels in all; the camera is
		// expected to rise, against the finger.
		for (int i = 0; i < 5; i++)
		{
			UICamera.Drag(collider, new Vector2(0f, -60f));
			Engine.Frame();
		}
		UICamera.Press(collider, false);
		Engine.Frames(60);
		Assert.True(camera.localPosition.y > home.y + 0.5f, "dragged " + home + " -> " + camera.localPosition);
		Assert.True(Active("UIRoot/Map_Panel/AreaInfo"));
		Click("UIRoot/Map_Panel/WhereAmI_Button");
		Engine.Frames(120);
		Assert.True((camera.localPosition - home).magnitude < 0.05f, "re-centred " + home + " -> " + camera.localPosition);

		// Pinch: two fingers moving apart zoom in.
		float zoom = map.ZoomFactor;
		// The fingers sit 200 pixels apart and move 20 pixels outward each, which is the widening
		// gap read as a pinch.
		Engine.SetTouches(
			new Touch { fingerId = 0, position = new Vector2(300f, 600f), deltaPosition = new Vector2(-20f, 0f), phase = TouchPhase.Moved },
			new Touch { fingerId = 1, position = new Vector2(500f, 600f), deltaPosition = new Vector2(20f, 0f), phase = TouchPhase.Moved });
		Engine.Frame();
		// With no arguments the touches are cleared, so later frames see no fingers.
		Engine.SetTouches();
		Assert.NotEqual(zoom, map.ZoomFactor);
		// A scroll zooms by its delta.
		zoom = map.ZoomFactor;
		Program.Run("scroll", "Map_Panel/Screen_Collider", "0.2");
		// A scroll of 0.2 multiplies the zoom by 1.2, e.g. 1.0 becomes 1.2, compared to three
		// decimal places.
		Assert.Equal(zoom * 1.2f, map.ZoomFactor, 3);

		// Past the last stage's clear, a drag still moves the map.
		var info = Model.GameInfo;
		bool first, better;
		info.SetupStage(info.MaxStageNumber);
		info.SetStageClear(info.MaxStageNumber, 20f, 3, out first, out better);
		// Clearing the last stage leaves NextStage past the final stage, the case in which
		// dragging must still work.
		Assert.True(info.NextStage > info.MaxStageNumber);
		var before = camera.localPosition;
		Program.Run("press", "Map_Panel/Screen_Collider");
		Program.Run("drag", "Map_Panel/Screen_Collider", "0", "-200");
		Program.Run("release", "Map_Panel/Screen_Collider");
		Engine.Frames(60);
		Assert.NotEqual(before, camera.localPosition);
		// Nothing recorded as unexpected is allowed by the end.
		Assert.Equal("", Unexpected);
	}

	[Fact]
	public void HeartsRefillEveryQuarterHourAndAreBoughtWithGems()
	{
		Boot();
		Model.GameInfo.HeartCount = 0;
		Model.GameInfo.Gem = 2;
		// Immediate writes the file at once, so it can be read and edited on the next line without
		// running frames.
		GameSystem.Dispatch(new StorageController.RequestSave { Immediate = true });
		// 16 minutes pass while the game is closed: a heart is refilled at the next start.
		var text = File.ReadAllText(SavedFile);
		var last = System.Text.RegularExpressions.Regex.Match(text, "\"LastPlayTime\": \"(-?[0-9]+)\"").Groups[1].Value;
		// The stored time is a DateTime.ToBinary value; moving it 16 minutes back covers one
		// 15-minute refill with 1 minute to spare.
		File.WriteAllText(SavedFile, text.Replace(last, DateTime.UtcNow.AddMinutes(-16).ToBinary().ToString()));
		Boot(false);
		Assert.Equal(1, Model.GameInfo.HeartCount);
		Engine.Frames(60);
		Assert.Equal(1, Model.GameInfo.HeartCount);
		// That spare minute leaves about 14:00 on the timer, so the pattern accepts 13:xx and
		// 14:xx.
		Assert.Matches("^1[34]:[0-5][0-9]$", Find("UIRoot/Map_Panel/RemainTime_Label").GetComponent<UILabel>().text);

		// Below two hearts the HUD offers to buy five for gems.
		Click("UIRoot/Map_Panel/HeartBuy_Button");
		Assert.True(UIELayerManager.GetVisible("PurchaseItemUI"));
		Click("UIRoot/PurchaseItemUI_Panel/Buy_Button");
		// Five bought hearts on top of the one refilled give 6, and the 2 gems set above are all
		// spent.
		Assert.Equal(6, Model.GameInfo.HeartCount);
		Assert.Equal(0, Model.GameInfo.Gem);
	}

	[Fact]
	public void SelectAStageThenStartSpendsAHeart_ALockedStageAlerts()
	{
		Boot();
		var stage3 = Find("MapRoot/Stages/Stage003").transform;
		var stage1 = Find("MapRoot/Stages/Stage001").transform;
		var started = new System.Collections.Generic.List<int>();
		// The catcher records the stage number of every StartStage message.
		GameSystem.RegisterObject(new Catcher { Started = started });
		// What Map_Panel/Screen_Collider's press sends once its raycast finds the stage (press, release).
		// A stage beyond the next one is locked: its alert shows and no dialog opens.
		GameSystem.Dispatch(new MapUIController.PressedMapObject { Tr = stage3, IsPressed = true });
		GameSystem.Dispatch(new MapUIController.PressedMapObject { Tr = stage3, IsPressed = false });
		Engine.Frames(60);
		Assert.True(Active("UIRoot/Popup_Panel/Popup_Window"));
		Assert.False(UIELayerManager.GetVisible("SelectStageUI"));
		Assert.Equal("Clear the previous stage first.", Find("UIRoot/Popup_Panel/Popup_Window/Description_Label").GetComponent<UILabel>().text);
		Click("UIRoot/Popup_Panel/Popup_Window/Ok_Button");
		Engine.Frames(60);

		GameSystem.Dispatch(new MapUIController.PressedMapObject { Tr = stage1, IsPressed = true });
		GameSystem.Dispatch(new MapUIController.PressedMapObject { Tr = stage1, IsPressed = false });
		Engine.Frames(120);
		Assert.True(UIELayerManager.GetVisible("SelectStageUI"));
		var title = Find("UIRoot/SelectStageUI_Panel/StageTitle_Label").GetComponent<UILabel>().text;
		Assert.Equal(MapController.GetStageName(1), title);
		Assert.False(string.IsNullOrEmpty(title));
		Engine.Frames(60);
		Click("UIRoot/SelectStageUI_Panel/Start_Button");
		Engine.Frames(240);
		// Starting spends one of the five hearts.
		Assert.Equal(4, Model.GameInfo.HeartCount);
		Assert.Equal(new[] { 1 }, started);
	}

	class Catcher
	{
		public System.Collections.Generic.List<int> Started;
		/// <summary>
		/// Handler marks the private method as the receiver of StartStage messages for this
		/// registered object.
		/// </summary>
		[Handler] void On(SelectStageUIController.StartStage m) { Started.Add(m.Stage); }
	}
}
