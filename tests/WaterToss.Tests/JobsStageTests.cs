using System.Collections.Generic;
using Melvezo;
using UnityEngine;
using WaterToss;
using Xunit;
using static JobsPlayer;

// Stages from the program's start: a stage (scene content) is built in code (tank's helper) under the booted
// 3DRoot/StageRoot and selected from the map as the player does.
public class JobsStageTests
{
	class Catcher
	{
		public readonly List<string> Log = new List<string>();
		[Handler] void On(WaterTossController.StageStarted m) { Log.Add("started"); }
		[Handler] void On(WaterTossController.StageFinished m) { Log.Add(m.Clear ? "clear" : "fail"); }
		[Handler] void On(WaterTossController.StageCleanUp m) { Log.Add("cleanup"); }
		[Handler] void On(StageInfo.TimeWarning m) { Log.Add("warning"); }
		public IGameItem Used;
		[Handler] void On(WaterTossController.UsedItem m) { Used = m.Item; }
	}

	static Catcher Boot(bool fresh = true, int stageWithRingInGoal = 0)
	{
		JobsPlayer.Boot(fresh);
		foreach (var mesh in new[] { "FluidMesh", "FluidRippleMesh", "FluidVelocityMesh", "FluidBoundaryMesh", "FluidBackgroundMesh", "ObjectVelocityMesh" })
			Find("3DRoot/" + mesh).SetActive(false);
		WaterTankStageTests.stageRoot = Find("3DRoot/StageRoot").transform;
		for (int n = 1; n <= 3; n++)
			WaterTankStageTests.BuildStage(n, n == stageWithRingInGoal);
		var catcher = new Catcher();
		GameSystem.RegisterObject(catcher);
		return catcher;
	}

	// The map tap (what Map_Panel/Screen_Collider's raycast yields), then the select dialog's Start (after a tap on check).
	static void Play(int number, string check = null)
	{
		var stage = Find(string.Format("MapRoot/Stages/Stage{0:D03}", number)).transform;
		GameSystem.Dispatch(new MapUIController.PressedMapObject { Tr = stage, IsPressed = true });
		GameSystem.Dispatch(new MapUIController.PressedMapObject { Tr = stage, IsPressed = false });
		Engine.Frames(120);
		Assert.True(UIELayerManager.GetVisible("SelectStageUI"));
		if (check != null)
			Click(check);
		Click("UIRoot/SelectStageUI_Panel/Start_Button");
		Engine.Frames(240);
	}

	// Runs a few seconds at a time, tapping away reward popups, until the layer shows (null: until none is left).
	static void TapAwayPopupsUntil(string layer)
	{
		for (int i = 0; i < 20 && (layer == null ? i < 3 || UIELayerManager.GetVisible("Popup") : !UIELayerManager.GetVisible(layer)); i++)
		{
			Engine.Frames(60);
			if (UIELayerManager.GetVisible("Popup"))
				Click(Find("UIRoot/Popup_Panel/GetPopup_Window").activeInHierarchy ? "UIRoot/Popup_Panel/GetPopup_Window/Get_Ok_Button" : "UIRoot/Popup_Panel/Popup_Window/Ok_Button");
		}
	}

	static WaterTank Tank { get { return Model.WaterTank; } }

	static void ClearStages(int last)
	{
		bool first, better;
		for (int n = 1; n <= last; n++)
		{
			Model.GameInfo.SetupStage(n);
			Model.GameInfo.SetStageClear(n, 20f, 3, out first, out better);
		}
	}

	[Fact]
	public void PlayPumpTiltTimeOverFailFoldRetryWithMoreTimeAndBackToMap()
	{
		var catcher = Boot();
		Play(1);
		Assert.Equal(new[] { "started" }, catcher.Log);
		Assert.Equal(ModeController.State.Game, GameSystem.FindModule<ModeController>().CurrentState);
		float timeLeft = Model.StageInfo.TimeLeft;
		// Tilted to the right (the player's "tilt X Y Z"), the sinking ring drifts right.
		var ring = Tank.MovingTokens[0].Body;
		Assert.Equal(0f, ring.velocity.x, 3);
		Engine.SetAcceleration(new Vector3(0.6f, -0.8f, 0f));
		Engine.Frames(60);
		Assert.True(ring.velocity.x > 0.1f, "tilted right: " + ring.velocity);
		var abovePump = new Vector3(5f, -12.5f, 0f);
		// The pump button (what UI_Panel/ScreenInput's raycast onto WaterRingTossButton does).
		Model.PumpButton.Push();
		Engine.Frames(30);
		Assert.True(Tank.GetFluidForce(abovePump).y > 0.5f);
		Model.PumpButton.Release();
		Assert.True(Model.StageInfo.TimeLeft < timeLeft);

		// 30 s left: the time warning; then time over: the stage fails.
		Model.StageInfo.TimeLeft = 30.5f;
		Engine.Frames(60);
		Model.StageInfo.TimeLeft = 0.5f;
		Engine.Frames(120);
		Assert.Equal(new[] { "started", "warning", "fail" }, catcher.Log);
		Assert.True(UIELayerManager.GetVisible("StageFailedUI"));
		// Fold slides the fail window down and shows the unfold button; unfold brings it back.
		var window = Find("UIRoot/StageFailed_Panel/Window").transform;
		Engine.Frames(60);
		Click("UIRoot/StageFailed_Panel/Fold_Button", 60);
		Assert.Equal(-850f, window.localPosition.y);
		Assert.Equal(new[] { false, true }, new[] { Active("UIRoot/StageFailed_Panel/Fold_Button"), Active("UIRoot/StageFailed_Panel/Unfold_Button") });
		Click("UIRoot/StageFailed_Panel/Unfold_Button", 60);
		Assert.Equal(0f, window.localPosition.y);
		Assert.Equal(new[] { true, false }, new[] { Active("UIRoot/StageFailed_Panel/Fold_Button"), Active("UIRoot/StageFailed_Panel/Unfold_Button") });

		// Retry: the select dialog again, and the stage restarts with 3 s more.
		float limit = Model.StageInfo.TimeLimit;
		Click("UIRoot/StageFailed_Panel/Retry_Button");
		Engine.Frames(120);
		Assert.True(UIELayerManager.GetVisible("SelectStageUI"));
		Click("UIRoot/SelectStageUI_Panel/Start_Button");
		Engine.Frames(120);
		Assert.Equal(new[] { "started", "warning", "fail", "started" }, catcher.Log);
		Assert.Equal(limit + 3f + BuffEffectBuffer.Instance.StageRetryTimeBonus, Model.StageInfo.TimeLimit);

		// The pause window's BackToMap returns to the map; so does the fail panel's GoToMap.
		Click("UIRoot/UI_Panel/Pause_Button");
		Engine.Frames(60);
		Click("UIRoot/UI_Panel/PauseWindow/BackToMap_Button");
		Engine.Frames(240);
		Assert.Equal(ModeController.State.Map, GameSystem.FindModule<ModeController>().CurrentState);
		Play(1);
		Model.StageInfo.TimeLeft = 0.5f;
		Engine.Frames(180);
		Assert.True(UIELayerManager.GetVisible("StageFailedUI"));
		Click("UIRoot/StageFailed_Panel/GoToMap_Button", 240);
		Assert.Equal(ModeController.State.Map, GameSystem.FindModule<ModeController>().CurrentState);
	}

	[Fact]
	public void ClearShowsResultsAndNextFliesToTheNextStage()
	{
		var catcher = Boot(stageWithRingInGoal: 1);
		int hearts = Model.GameInfo.HeartCount;
		Play(1);
		Engine.Frames(600);
		Assert.Equal(new[] { "started", "clear" }, catcher.Log.GetRange(0, 2));
		// Once the gold left after the clear is gone (at most 30 s), the results: stars, the record, the first-clear heart back.
		for (int i = 0; i < 2400 && !UIELayerManager.GetVisible("StageClearUI"); i++)
			Engine.Frame();
		Assert.True(UIELayerManager.GetVisible("StageClearUI"));
		var record = Model.GameInfo.ClearRecords[1];
		Assert.InRange(record.Star, 1, 3);
		Assert.Equal(hearts, Model.GameInfo.HeartCount);
		Assert.Equal(2, Model.GameInfo.NextStage);
		Engine.Frames(300);
		Click("UIRoot/StageClear_Panel/NextStage_Button");
		Engine.Frames(120);
		Assert.Equal(ModeController.State.Map, GameSystem.FindModule<ModeController>().CurrentState);
		// The airplane flies to stage 2; after the reward popups (tapped away) its select dialog opens.
		TapAwayPopupsUntil("SelectStageUI");
		Assert.True(UIELayerManager.GetVisible("SelectStageUI"));
		Assert.Equal(2, GameSystem.FindModule<MapController>().MyAirplane.CurrentStage.StageNumber);
	}

	static bool Active(string path) { return Find(path).activeInHierarchy; }

	static void Press(string path)
	{
		var go = Find(path);
		if (go.GetComponents<UIAssistant>().Length == 0)
			go.AddComponent<UIAssistant>();
		UICamera.Press(go, true);
		UICamera.Press(go, false);
		Engine.Frame();
	}

	[Fact]
	public void PauseHoldsTheClock_ItemsKeepTheirRules_AnItemWithNoneLeftOffersToBuy()
	{
		var catcher = Boot();
		var data = Model.GameData;
		var info = Model.GameInfo;
		var stageInfo = Model.StageInfo;
		foreach (var item in new[] { data.Item_Magnet, data.Item_Vortex, data.Item_Clock, data.Item_BlueStaff, data.Item_Gold })
		{
			info.UnlockItem(item);
			info.Debug_AddItemCount(item, 2 - info.GetItemCount(item));
		}
		info.Debug_AddItemCount(data.Item_Vortex, -2);
		// Stage 4: the first after the stages that leave no gold.
		ClearStages(3);
		WaterTankStageTests.BuildStage(4, false);
		// Gold has no item button: the select dialog's checked gold cell uses it at the start (the cell's item type is
		// set in the UIPanel_Stage scene).
		Find("UIRoot/SelectStageUI_Panel/4_GoldDouble").GetComponent<UISelectStageItemCheckCell>().ItemType = GameItemType.PointBonus;
		Play(4, "UIRoot/SelectStageUI_Panel/4_GoldDouble/Toggle");
		Assert.Equal(1, info.GetItemCount(data.Item_Gold));

		// Pause (button or Escape) holds the countdown; Continue (or Escape) resumes it.
		Click("UIRoot/UI_Panel/Pause_Button");
		Engine.Frames(60);
		Assert.True(Active("UIRoot/UI_Panel/PauseWindow"));
		float timeLeft = stageInfo.TimeLeft;
		Engine.Frames(60);
		Assert.Equal(timeLeft, stageInfo.TimeLeft);
		Click("UIRoot/UI_Panel/PauseWindow/Continue_Button");
		Engine.Frames(60);
		Assert.False(Active("UIRoot/UI_Panel/PauseWindow"));
		Assert.True(stageInfo.TimeLeft < timeLeft);
		Key(KeyCode.Escape, 60);
		Assert.True(Active("UIRoot/UI_Panel/PauseWindow"));
		Key(KeyCode.Escape, 60);
		Assert.False(Active("UIRoot/UI_Panel/PauseWindow"));

		// No vortex left: its button opens the purchase window.
		Press("UIRoot/UI_Panel/Item_Vortex_Button");
		Engine.Frames(90);
		Assert.True(UIELayerManager.GetVisible("PurchaseItemUI"));
		Click("UIRoot/PurchaseItemUI_Panel/Exit_Button");
		Engine.Frames(60);

		// BlueStaff: the blue wall slides along its offset and the water's walls follow; once a stage.
		var wall = Find("3DRoot/StageRoot/Stage004(Clone)/BlueWall").transform;
		Assert.False(Tank.Fluid.GetBoundaryStage(12, 19));
		Press("UIRoot/UI_Panel/Item_BlueStaff_Button");
		Engine.Frames(90);
		Assert.Equal(6f, wall.position.x, 2);
		Assert.True(Tank.Fluid.GetBoundaryStage(12, 19));
		Press("UIRoot/UI_Panel/Item_BlueStaff_Button");
		Assert.Equal(1, info.GetItemCount(data.Item_BlueStaff));

		// Clock: the countdown holds while its gauge runs.
		Press("UIRoot/UI_Panel/Item_TimeBonus_Button");
		timeLeft = stageInfo.TimeLeft;
		Engine.Frames(120);
		Assert.Equal(timeLeft, stageInfo.TimeLeft);
		Assert.Equal(1, info.GetItemCount(data.Item_Clock));

		// Vortex: a finger held on the tank's touch box pulls the ring toward it; one is spent. The stand-in's raycast
		// finds nothing, so the touch enters as the hit WaterTossController.ProcessTouch hands the item.
		info.Debug_AddItemCount(data.Item_Vortex, 1);
		Press("UIRoot/UI_Panel/Item_Vortex_Button");
		var ring = Tank.MovingTokens[0].Body;
		float before = ring.velocity.x;
		Engine.SetMouse(Vector3.zero, true);
		var hit = new RaycastHit { collider = new GameObject("FrameBoxInput").AddComponent<BoxCollider>(), point = ring.position + Vector3.left * 3f };
		Assert.True(catcher.Used.ProcessInput(Tank, new UIAssistant.Pressed { IsPressed = true }, hit));
		Engine.Frame();
		Assert.True(ring.velocity.x < before - 0.1f, "pulled: " + before + " -> " + ring.velocity.x);
		Assert.Equal(0, info.GetItemCount(data.Item_Vortex));
		Engine.SetMouse(Vector3.zero, false);
		Engine.Frame();

		// The magnet pulls the ring onto the pole: the stage clears, one magnet spent and saved.
		Press("UIRoot/UI_Panel/Item_Magnet_Button");
		Engine.Frames((int)(GameItem_Magnet.MagnetDuration * 60) + 60);
		Assert.Equal(new[] { "started", "clear" }, catcher.Log.GetRange(0, 2));
		Assert.Equal(1, info.GetItemCount(data.Item_Magnet));

		// The gold left in the ring's place, brought to the pump hole, scores its points times the gold's multiplier (the
		// last one in ends the stage, and its points go to the gold held).
		var gold = Tank.MovingTokens.Find(t => t.Token.Effect != WaterToken.EffectType.None && t.Token.Mileage > 0);
		int held = info.Gold, worth = gold.Token.Mileage;
		gold.Body.position = new Vector3(8f, -14f, 0f);
		Engine.Frames(2);
		Assert.Equal(held + worth * stageInfo.PointBonusMultiplier, info.Gold);

		for (int i = 0; i < 2400 && !UIELayerManager.GetVisible("StageClearUI"); i++)
			Engine.Frame();
		var saved = System.IO.File.ReadAllText(SavedFile);
		Assert.Matches("\"Id\": " + data.Item_Magnet.Id + ",\\s*\"Count\": 1\\b", saved);
	}

	[Fact]
	public void PinballSelectScreenAndClearConvertsPointsToMileage()
	{
		JobsPlayer.Boot();
		ClearStages(5);
		GameSystem.Dispatch(new StorageController.RequestSave { Immediate = true });
		var catcher = Boot(false);
		Assert.Equal(6, Model.GameInfo.NextStage);
		// Stage 6 is a pinball stage: a ball worth 10 points and the hole that eats it.
		var stage = new GameObject("Stage006");
		stage.transform.parent = WaterTankStageTests.stageRoot;
		stage.SetActive(false);
		var hole = new GameObject("Hole");
		hole.transform.parent = stage.transform;
		hole.transform.position = new Vector3(8f, -14f, 0f);
		var holeToken = hole.AddComponent<WaterToken>();
		holeToken.Pump = true;
		holeToken.Pump_Absorb = true;
		var ball = new GameObject("Ball");
		ball.transform.parent = stage.transform;
		ball.transform.position = new Vector3(5f, -2f, 0f);
		ball.AddComponent<Rigidbody>().useGravity = false;
		ball.AddComponent<SphereCollider>().radius = 0.2f;
		var ballToken = ball.AddComponent<WaterToken>();
		ballToken.FluidAffectedType = WaterToken.FluidAffected.Ball;
		ballToken.Effect = WaterToken.EffectType.Point;
		ballToken.Mileage = 10;

		TapAwayPopupsUntil(null);
		var mapStage = Find("MapRoot/Stages/Stage006").transform;
		GameSystem.Dispatch(new MapUIController.PressedMapObject { Tr = mapStage, IsPressed = true });
		GameSystem.Dispatch(new MapUIController.PressedMapObject { Tr = mapStage, IsPressed = false });
		// Stage 6 first brings the Blue Staff it unlocks.
		TapAwayPopupsUntil("SelectPinballUI");
		Assert.True(UIELayerManager.GetVisible("SelectPinballUI"));
		int mileage = Model.GameInfo.Mileage;
		Click("UIRoot/SelectPinballUI_Panel/Start_Button");
		Engine.Frames(240);
		Assert.Equal(new[] { "started" }, catcher.Log);
		Assert.Equal(WaterTank.SimulationType.Pinball, Tank.Simulation);
		Tank.MovingTokens[0].Body.position = new Vector3(8f, -14f, 0f);
		for (int i = 0; i < 2400 && !UIELayerManager.GetVisible("PinballClearUI"); i++)
			Engine.Frame();
		// The finish message of a pinball stage comes 5 s after the clear.
		Engine.Frames(360);
		Assert.Contains("clear", catcher.Log);
		Assert.True(UIELayerManager.GetVisible("PinballClearUI"));
		int gained = Model.StageInfo.ConvertPointToMileage(Model.StageInfo.LastHarvestedPointForUI);
		Assert.True(gained > 0);
		Assert.Equal(mileage + gained, Model.GameInfo.Mileage);
		Assert.Equal("+" + gained, Find("UIRoot/PinballClearUI_Panel/GainedMileage_Label").GetComponent<UILabel>().text);

		// After a restart the map still shows stars on the five cleared stages and none on the pinball stage.
		Assert.True(Model.GameInfo.ClearRecords.ContainsKey(6));
		GameSystem.Dispatch(new StorageController.RequestSave { Immediate = true });
		Boot(false);
		Assert.Equal(5, Find("MapRoot/Stars").GetComponentsInChildren<UIMapStarInfoObject>(true).Length);
	}
}
