using System.Collections.Generic;
using Melvezo;
using UnityEngine;
using WaterToss;
using Xunit;

// Jobs 7-12 from the program's start: a stage (scene content) is built in code (tank's helper) under the booted
// 3DRoot/StageRoot and selected from the map as the player does.
public class JobsStageTests
{
	class Catcher
	{
		public readonly List<string> Log = new List<string>();
		[Handler] void On(WaterTossController.StageStarted m) { Log.Add("started"); }
		[Handler] void On(WaterTossController.StageFinished m) { Log.Add(m.Clear ? "clear" : "fail"); }
		[Handler] void On(WaterTossController.StageCleanUp m) { Log.Add("cleanup"); }
	}

	static Catcher Boot(params int[] stagesWithRingInGoal)
	{
		JobsMapTests.FreshData();
		JobsMapTests.Boot();
		foreach (var mesh in new[] { "FluidMesh", "FluidRippleMesh", "FluidVelocityMesh", "FluidBoundaryMesh", "FluidBackgroundMesh", "ObjectVelocityMesh" })
			JobsMapTests.Find("3DRoot/" + mesh).SetActive(false);
		WaterTankStageTests.stageRoot = JobsMapTests.Find("3DRoot/StageRoot").transform;
		for (int n = 1; n <= 3; n++)
			WaterTankStageTests.BuildStage(n, System.Array.IndexOf(stagesWithRingInGoal, n) >= 0);
		var catcher = new Catcher();
		GameSystem.RegisterObject(catcher);
		return catcher;
	}

	// The map tap (what Map_Panel/Screen_Collider's raycast yields), then the select dialog's Start.
	static void Play(int number)
	{
		var stage = JobsMapTests.Find(string.Format("MapRoot/Stages/Stage{0:D03}", number)).transform;
		GameSystem.Dispatch(new MapUIController.PressedMapObject { Tr = stage, IsPressed = true });
		GameSystem.Dispatch(new MapUIController.PressedMapObject { Tr = stage, IsPressed = false });
		Engine.Frames(120);
		Assert.True(UIELayerManager.GetVisible("SelectStageUI"));
		JobsMapTests.Click("UIRoot/SelectStageUI_Panel/Start_Button");
		Engine.Frames(240);
	}

	static WaterTank Tank { get { return Model.WaterTank; } }

	[Fact]
	public void Job7_11_PlayPumpTimeOverFailRetryAndBackToMap()
	{
		var catcher = Boot();
		Play(1);
		Assert.Equal(new[] { "started" }, catcher.Log);
		Assert.Equal(ModeController.State.Game, GameSystem.FindModule<ModeController>().CurrentState);
		float timeLeft = Model.StageInfo.TimeLeft;
		var abovePump = new Vector3(5f, -12.5f, 0f);
		// The pump button (what UI_Panel/ScreenInput's raycast onto WaterRingTossButton does).
		Model.PumpButton.Push();
		Engine.Frames(30);
		Assert.True(Tank.GetFluidForce(abovePump).y > 0.5f);
		Model.PumpButton.Release();
		Assert.True(Model.StageInfo.TimeLeft < timeLeft);

		Model.StageInfo.TimeLeft = 0.5f;
		Engine.Frames(120);
		Assert.Equal(new[] { "started", "fail" }, catcher.Log);
		Assert.True(UIELayerManager.GetVisible("StageFailedUI"));
		JobsMapTests.Click("UIRoot/StageFailed_Panel/GoToMap_Button");
		Engine.Frames(240);
		Assert.Equal(ModeController.State.Map, GameSystem.FindModule<ModeController>().CurrentState);
	}

	[Fact]
	public void Job10_ClearShowsResultsAndNextFliesToTheNextStage()
	{
		var catcher = Boot(1);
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
		JobsMapTests.Click("UIRoot/StageClear_Panel/NextStage_Button");
		Engine.Frames(120);
		Assert.Equal(ModeController.State.Map, GameSystem.FindModule<ModeController>().CurrentState);
		// The airplane flies to stage 2; after the reward popups (tapped away) its select dialog opens.
		for (int i = 0; i < 20 && !UIELayerManager.GetVisible("SelectStageUI"); i++)
		{
			Engine.Frames(60);
			if (UIELayerManager.GetVisible("Popup"))
				JobsMapTests.Click(JobsMapTests.Find("UIRoot/Popup_Panel/GetPopup_Window").activeInHierarchy ? "UIRoot/Popup_Panel/GetPopup_Window/Get_Ok_Button" : "UIRoot/Popup_Panel/Popup_Window/Ok_Button");
		}
		Assert.True(UIELayerManager.GetVisible("SelectStageUI"));
		Assert.Equal(2, GameSystem.FindModule<MapController>().MyAirplane.CurrentStage.StageNumber);
	}
}
