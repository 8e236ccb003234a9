using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Melvezo;
using UnityEngine;
using WaterToss;
using Xunit;
using static JobsPlayer;

// Guides, popups, push and banners, downloads, music, the debug menu and the renderer from the program's start (Engine.StartScene + InitialExecution, as the player does).
public class JobsSystemTests
{
	// A stage built in code (tank's helper) under the booted scene's 3DRoot/StageRoot, started as the select dialog does.
	static void StartStage(int number, bool ringInGoal)
	{
		// Scene data too: the renderer's debug overlays are off unless config FluidMesh builds them.
		if (!GameSystem.Config.GetBool("FluidMesh"))
			foreach (var mesh in new[] { "FluidMesh", "FluidRippleMesh", "FluidVelocityMesh", "FluidBoundaryMesh", "FluidBackgroundMesh", "ObjectVelocityMesh" })
				Find("3DRoot/" + mesh).SetActive(false);
		WaterTankStageTests.stageRoot = Find("3DRoot/StageRoot").transform;
		WaterTankStageTests.BuildStage(number, ringInGoal);
		GameSystem.Dispatch(new SelectStageUIController.StartStage { Stage = number, AutoUseItems = new List<GameItemType>() });
		Engine.Frame();
		Assert.Single(Model.WaterTank.MovingTokens);
	}

	// A loopback stand-in for the CDN: serves the DLC lists and files (GET, and HEAD for the up-to-date check).
	sealed class LoopbackCdn : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
		public readonly List<string> Served = new List<string>();
		public readonly string BasePath;

		public LoopbackCdn(params string[] pathAndContent)
		{
			for (int i = 0; i < pathAndContent.Length; i += 2)
				files["/" + pathAndContent[i]] = Encoding.UTF8.GetBytes(pathAndContent[i + 1]);
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			BasePath = "http://127.0.0.1:" + port;
			listener.Prefixes.Add(BasePath + "/");
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch (Exception) { return; }
				byte[] data;
				var path = context.Request.Url.AbsolutePath;
				lock (Served)
					Served.Add(context.Request.HttpMethod + " " + path);
				var response = context.Response;
				if (files.TryGetValue(path, out data))
				{
					response.Headers.Add("Last-Modified", DateTime.UtcNow.AddHours(-1).ToString("R"));
					response.ContentLength64 = data.Length;
					if (context.Request.HttpMethod == "GET")
						response.OutputStream.Write(data, 0, data.Length);
				}
				else
					response.StatusCode = 404;
				response.Close();
			}
		}

		public void Dispose() { listener.Close(); }
	}

	[Fact]
	public void DLCDownloadsListAndFiles_BackgroundFollowsTheStage()
	{
		Boot();
		using (var cdn = new LoopbackCdn(
			"DLC/Background/List.txt", "Background001.png\nBackground003.png\n", "DLC/Background/Background001.png", "png1", "DLC/Background/Background003.png", "png3",
			"DLC/Tutorial/List.txt", "Tutorial_Image_01.png\n", "DLC/Tutorial/Tutorial_Image_01.png", "tut1",
			"DLC/Costume/List.txt", "Costume04.png\n", "DLC/Costume/Costume04.png", "cos4"))
		{
			// Point the module at the loopback server; the packs the start made (with the CDN base, not downloaded) are dropped.
			var dlc = GameSystem.FindModule<Melvezo.Legacy.DLCModule>();
			dlc.WebBasePath = cdn.BasePath;
			dlc.DLCs.Clear();
			var loading = GameSystem.FindModule<LoadingController>();
			loading.LoadDLC();
			RealTime(20000, () => loading.DLCLoaded && loading.DLC_Costume.Loaded);
			Assert.True(loading.DLC_Background.Loaded && loading.DLC_Tutorial.Loaded && loading.DLC_Costume.Loaded);
			Assert.Equal(new[] { "GET /DLC/Background/List.txt", "GET /DLC/Background/Background001.png", "GET /DLC/Background/Background003.png",
				"GET /DLC/Tutorial/List.txt", "GET /DLC/Tutorial/Tutorial_Image_01.png", "GET /DLC/Costume/List.txt", "GET /DLC/Costume/Costume04.png" }, cdn.Served);
		}
		var local = Path.Combine(DataHome, "WaterToss", "DLC");
		Assert.Equal("png3", File.ReadAllText(Path.Combine(local, "Background", "Background003.png")));
		Assert.Equal("cos4", File.ReadAllText(Path.Combine(local, "Costume", "Costume04.png")));

		// On the next start the downloaded list replaces the built-in one (1, 6): stage 4 takes Background003.
		Boot(false);
		StartStage(4, false);
		var background = Find("3DRoot/BackgroundPlane").GetComponent<MeshRenderer>().material;
		Assert.Equal("Background003", background.GetTexture("_MainTex").name);
		Assert.Equal("GlassScratch", Find("Machine/WaterSurface").GetComponent<MeshRenderer>().material.GetTexture("_ScratchTex").name);
	}

	static string Playing()
	{
		return string.Join(" ", UnityEngine.Object.FindObjectsOfType<DarkTonic.MasterAudio.MasterAudioGroup>().Where(g => g.name.StartsWith("BGM"))
			.OrderBy(g => g.name).Select(g => g.name + (g.Variation.IsPlaying ? "+" : "-") + (g.isMuted ? "m" : "") + (g.isPaused ? "p" : "")));
	}

	class Answers
	{
		public List<string> Log = new List<string>();
		[Handler("UI_Panel/AskRestartPopup")] void On(PopupController.OpenedPopupMessage m) { Log.Add("restart opened"); }
		[Handler("UI_Panel/AskRestartPopup")] void On(PopupController.ClosingPopupMessage m) { Log.Add("restart closing " + m.Yes); }
		[Handler("UI_Panel/AskRestartPopup")] void On(PopupController.ClosedPopupMessage m) { Log.Add("restart closed " + m.Yes); }
		[Handler] void OnAny(PopupController.ClosedPopupMessage m) { if (m.RequestedMessage is PopupController.NotLoggedIn) Log.Add("alert closed"); }
		[Handler] void On(TransitionController.FadeOutDone m) { Log.Add("faded out"); }
		[Handler] void On(TransitionController.FadeInDone m) { Log.Add("faded in"); }
	}

	// Frames for a while of real time (the message box slides in real time, downloads take it), or until done.
	static void RealTime(int milliseconds, Func<bool> done = null)
	{
		var watch = System.Diagnostics.Stopwatch.StartNew();
		while (watch.ElapsedMilliseconds < milliseconds && (done == null || !done()))
			Engine.Frame();
	}

	[Fact]
	public void PopupsMessagesAndFadesOpenAnswerAndCloseInOrder()
	{
		Boot();
		StartStage(1, false);
		var answers = new Answers();
		GameSystem.RegisterObject(answers);
		var popup = GameSystem.FindModule<PopupController>();
		var alertLabel = Find("UIRoot/Popup_Panel/Popup_Window/Description_Label").GetComponent<UILabel>();

		// A yes/no popup from the stage's restart button; an alert asked meanwhile waits its turn.
		Click("UI_Panel/Restart_Button");
		GameSystem.Dispatch(new PopupController.NotLoggedIn());
		Engine.Frames(60);
		Assert.True(UIELayerManager.GetVisible("Popup"));
		Assert.Equal(Model.Localization.Format(3579065798u), alertLabel.text);
		Click("Popup_Panel/No_Button");
		Engine.Frames(2);
		Assert.Equal(new[] { "restart opened", "restart closing False" }, answers.Log);
		Engine.Frames(30);
		Assert.Equal(Model.Localization.Format(3250219575u), alertLabel.text);
		Click("Popup_Panel/Ok_Button");
		Engine.Frames(30);
		Assert.False(popup.IsPopupOpen());
		Assert.False(UIELayerManager.GetVisible("Popup"));
		Assert.Equal(new[] { "restart opened", "restart closing False", "restart closed False", "alert closed" }, answers.Log);

		// System messages: one after another, each dismissed by a tap on the box.
		var marker = Find("SystemMessage_Panel/Message_Marker");
		var label = Find("SystemMessage_Panel/Message_Label").GetComponent<UILabel>();
		SystemMessageController.ShowMessage("first");
		SystemMessageController.ShowMessage("second");
		// Scene data: the box's UIAssistant names its event "Message_Marker/Background_Input" (the handler's filter).
		Find("SystemMessage_Panel/Message_Marker/Background_Input").AddComponent<UIAssistant>().EventName = "Message_Marker/Background_Input";
		Assert.True(marker.activeSelf);
		Assert.Equal("first", label.text);
		RealTime(500);
		Engine.Frames(40);
		Click("SystemMessage_Panel/Message_Marker/Background_Input");
		RealTime(2000, () => label.text == "second");
		Assert.Equal("second", label.text);
		RealTime(500);
		Engine.Frames(40);
		Click("SystemMessage_Panel/Message_Marker/Background_Input");
		// One posted while the backdrop fades out comes in after it.
		var background = Find("SystemMessage_Panel/Message_Marker/Background_Sprite").GetComponent<UISprite>();
		RealTime(2000, () => background.alpha < 1f);
		SystemMessageController.ShowMessage("third");
		RealTime(2000, () => label.text == "third");
		Assert.Equal("third", label.text);
		RealTime(500);
		Engine.Frames(40);
		Click("SystemMessage_Panel/Message_Marker/Background_Input");
		RealTime(2000, () => !marker.activeSelf);
		Assert.False(marker.activeSelf);

		// A fade: dark at half the time, clear again at the end.
		answers.Log.Clear();
		var fade = Find("Transition_Panel/Fade_Sprite");
		GameSystem.Dispatch(new TransitionController.FadeInOutCall { Time = 1.2f });
		Assert.True(fade.activeSelf);
		Engine.Frames(40);
		Assert.Equal(new[] { "faded out" }, answers.Log);
		Engine.Frames(40);
		Assert.Equal(new[] { "faded out", "faded in" }, answers.Log);
		Assert.False(fade.activeSelf);
	}

	[Fact]
	public void BgmFollowsTheModeAndTheSetting()
	{
		Boot();
		Assert.Equal("BGM_Map+ BGM_Title-", Playing());
		// The BGM checkbox in Settings mutes the music groups, not the effects.
		Click("Map_Panel/Setting_Button");
		Engine.Frames(60);
		Click("SettingUI_Panel/BGM_Checkbox");
		Assert.Equal("BGM_Map+m BGM_Title-m", Playing());
		Assert.False(DarkTonic.MasterAudio.MasterAudio.GrabGroup("ButtonPressed").isMuted);
		Click("SettingUI_Panel/BGM_Checkbox");
		Click("SettingUI_Panel/Exit_Button");
		Engine.Frames(60);
		Assert.Equal("BGM_Map+ BGM_Title-", Playing());

		// Stage: the map track fades out (2 s) and the region's track follows; pause holds it; the time warning
		// takes over; time over stops the music.
		StartStage(1, false);
		Engine.Frames(180);
		Assert.Equal("BGM_Map- BGM_Stage_01+ BGM_Title-", Playing());
		Click("UI_Panel/Pause_Button");
		Engine.Frames(90);
		Assert.Equal("BGM_Map- BGM_Stage_01+p BGM_Title-", Playing());
		Click("UI_Panel/Continue_Button");
		Engine.Frames(90);
		Assert.Equal("BGM_Map- BGM_Stage_01+ BGM_Title-", Playing());
		Model.StageInfo.TimeLeft = 11f;
		Engine.Frames(300);
		Assert.Equal("BGM_Map- BGM_Stage_01- BGM_TimeWarning+ BGM_Title-", Playing());
		Model.StageInfo.TimeLeft = 0.5f;
		Engine.Frames(300);
		Assert.Equal("BGM_Map- BGM_Stage_01- BGM_TimeWarning- BGM_Title-", Playing());
	}

	// The README's way to the debug menu: PersonalDevConfig.json with DebugMenu (and FluidMesh for the renderer's views);
	// BuildHost names the personal dev module.
	static string DevResources(bool fluidMesh = true)
	{
		var copy = CopyResources();
		File.WriteAllText(Path.Combine(copy, "PersonalDevConfig.json"), "{\"Entries\":[{\"Key\":\"DebugMenu\",\"Value\":\"true\"},"
			+ "{\"Key\":\"FluidMesh\",\"Value\":\"" + (fluidMesh ? "true" : "false") + "\"},{\"Key\":\"BuildHost\",\"Value\":\"selviren\"}]}");
		return copy;
	}

	[Fact]
	public void DebugMenuButtonsKeysAndThePersonalDevModule()
	{
		var log = new StringWriter();
		var stderr = Console.Error;
		Engine.ResourcesPath = DevResources();
		try
		{
			Console.SetError(log);
			Boot();
			Assert.NotNull(GameSystem.FindModule<SelvirenDevModule>());
			Key(KeyCode.F12);
			Assert.Contains("SelvirenDevModule.Command02()", log.ToString());

			var info = Model.GameInfo;
			var data = Model.GameData;
			StartStage(1, false);
			Assert.True(Find("UI_Panel/MainMenu_Button").activeSelf);
			Click("UI_Panel/MainMenu_Button");
			Assert.True(UIELayerManager.GetVisible("MainMenu"));
			int gold = info.Gold, mileage = info.Mileage, hearts = info.HeartCount, magnets = info.GetItemCount(data.Item_Magnet);
			foreach (var b in new[] { "B02", "B04", "B07", "B08" })
				Click("MainMenu_Panel/" + b + "_Button");
			Assert.Equal(new[] { gold + 1000, mileage + 10000, hearts + 5, magnets + 5 }, new[] { info.Gold, info.Mileage, info.HeartCount, info.GetItemCount(data.Item_Magnet) });
			Click("MainMenu_Panel/B06_Button");
			Assert.InRange(Model.StageInfo.TimeLeft, 4.9f, 5f);
			Click("MainMenu_Panel/B91_Button");
			Assert.InRange(Model.StageInfo.TimeLeft, 9999f, 10000f);
			var velocity = Find("3DRoot/FluidVelocityMesh");
			bool shown = velocity.activeSelf;
			Click("MainMenu_Panel/B09_Button");
			Assert.NotEqual(shown, velocity.activeSelf);

			// The drag slider sets the water objects' drag.
			var slider = Find("MainMenu_Panel/Drag_Slider");
			slider.AddComponent<UIAssistant>();
			slider.GetComponent<UISlider>().value = 1f;
			Assert.Equal(FluidOption.Object_Drag.MaxValue, Model.WaterTank.MovingTokens[0].Body.drag);

			// B37 takes the stage's tutorial guides away.
			Assert.Contains(Guides(), g => g.activeSelf);
			Click("MainMenu_Panel/B37_Button");
			Assert.DoesNotContain(Guides(), g => g.activeSelf);

			// F11 is the pump.
			var abovePump = new Vector3(5f, -12.5f, 0f);
			Engine.SetKey(KeyCode.F11, true);
			Engine.Frames(30);
			Assert.True(Model.PumpButton.Pushed);
			Engine.SetKey(KeyCode.F11, false);
			Engine.Frames(2);
			Assert.False(Model.PumpButton.Pushed);
			Assert.True(Model.WaterTank.GetFluidForce(abovePump).magnitude > 0.1f);

			// B05 clears the stage at once and closes the menu; B35 skips stages, B36 clears them all.
			bool cleared = false;
			Action<WaterTossController.StageFinished> finished = m => cleared = m.Clear;
			GameSystem.Dispatcher.RegisterHandler(finished, null);
			Click("MainMenu_Panel/B05_Button");
			Assert.True(cleared);
			Assert.False(UIELayerManager.GetVisible("MainMenu"));
			Engine.Frames(60);
			Click("UI_Panel/MainMenu_Button");
			Find("UIRoot/MainMenu_Panel/Number_PopupList").GetComponent<UIPopupList>().value = "3";
			int next = info.NextStage;
			Click("MainMenu_Panel/B35_Button");
			Assert.Equal(Math.Min(next + 3, info.MaxStageNumber), info.NextStage);
			Click("MainMenu_Panel/B36_Button");
			Assert.Equal(info.MaxStageNumber, info.NextStage);

			// FPS label and the log view (its object is scene data: given here).
			Assert.Matches(@"^\d+\.\d\n\d+x\d+$", Find("DebugUI_Panel/FPS_Label").GetComponent<UILabel>().text);
			var view = new GameObject("LogView");
			var list = view.AddComponent<UITextList>();
			list.textLabel = view.AddComponent<UILabel>();
			view.AddComponent<NGUILogView>();
			Debug.Log("seen in the log view");
			Assert.Contains("seen in the log view", list.textLabel.text);
		}
		finally
		{
			Console.SetError(stderr);
			Engine.ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
		}
	}

	[Fact]
	public void RendererSetsTheWaterLevelAndBuildsItsDebugMeshesFromTheFluid()
	{
		Engine.ResourcesPath = DevResources();
		try
		{
			Boot();
			StartStage(1, false);
			var water = Find("3DRoot/WaterSurface").GetComponent<MeshRenderer>().material;
			Assert.Equal(Model.GameData.FindCity(1).WaterLevel, UCHook.WaterLevel);
			Assert.Equal(UCHook.WaterLevel, water.GetFloat("_WaterLevel"));

			// Tilt reaches the shader constants.
			Engine.SetAcceleration(new Vector3(0.6f, -0.8f, 0f));
			Engine.Frames(30);
			Vector4 gravity = water.GetVector("_GyroGravity");
			Assert.True(gravity.x > 0.3f, "gyro gravity " + gravity);

			// The density/velocity mesh covers the fluid grid and takes its colours from the water the pump moves.
			var fluid = Model.WaterTank.Fluid;
			var density = Find("3DRoot/FluidMesh").GetComponent<MeshFilter>().mesh;
			Assert.Equal(fluid.Width * fluid.Height, density.vertexCount);
			Assert.All(density.colors32, c => Assert.Equal(128, c.g));
			Model.PumpButton.Push();
			Engine.Frames(30);
			Model.PumpButton.Release();
			Assert.Contains(density.colors32, c => c.g != 128);

			// F1-F6 toggle the views; F6 builds the boundary mesh from the fluid's walls when shown.
			var views = new[] { "FluidMesh", "FluidVelocityMesh", "FluidBackgroundMesh", "FluidRippleMesh", "ObjectVelocityMesh", "FluidBoundaryMesh" };
			for (int f = 0; f < 6; f++)
			{
				var view = Find("3DRoot/" + views[f]);
				bool shown = view.activeSelf;
				Key(KeyCode.F1 + f);
				Assert.NotEqual(shown, view.activeSelf);
			}
			var boundaryView = Find("3DRoot/FluidBoundaryMesh");
			if (!boundaryView.activeSelf)
				Key(KeyCode.F6);
			var boundary = boundaryView.GetComponent<MeshFilter>().mesh;
			Assert.Equal(4 * fluid.Width * fluid.Height, boundary.vertexCount);
			Assert.Contains(boundary.colors32, c => c.r == 255);

			// Without FluidMesh the views have no meshes: F1-F5 leave them hidden and the frames draw on.
			Engine.ResourcesPath = DevResources(false);
			Boot();
			StartStage(1, false);
			for (int f = 0; f < 5; f++)
				Key(KeyCode.F1 + f);
			Engine.Frames(2);
			Assert.False(Find("3DRoot/FluidMesh").activeSelf);
			Assert.Equal("", Unexpected);
		}
		finally
		{
			Engine.ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
		}
	}

	[Fact]
	public void HeartPushScheduledAchievementsUnlockedBannerShownThroughTheNPAStandIn()
	{
		var npa = NPA.NPAccount.Instance;
		npa.ShownBanners.Clear();
		npa.LocalPushes.Clear();
		npa.UnlockedAchievements.Clear();
		Boot();
		Assert.Equal(new[] { "1" }, npa.ShownBanners);

		// Below five hearts the "hearts full" push is set for 15 minutes a missing heart after the last charge.
		var info = Model.GameInfo;
		info.HeartCount = 3;
		var push = Assert.Single(npa.LocalPushes);
		var eta = info.LastHeartChargedTime.ToLocalTime().AddMinutes(30);
		Assert.Equal(new[] { 0, eta.Hour, eta.Minute, eta.Second }, new[] { push.notificationID, push.time.hour, push.time.minute, push.time.second });
		Assert.Equal(Model.Localization.Format(1218023067), push.message);
		Model.OptionInfo.PushMessageHeart = false;
		Assert.Empty(npa.LocalPushes);
		Model.OptionInfo.PushMessageHeart = true;
		Assert.Single(npa.LocalPushes);
		info.HeartCount = 5;
		Assert.Empty(npa.LocalPushes);

		// A stage finish checks the platform achievements: 100000 mileage earned in all unlocks one.
		info.Mileage += 100000;
		StartStage(1, true);
		Engine.Frames(240);
		Assert.Equal(new[] { "ACHIEVEMENT_ID_MILEAGE_100000" }, npa.UnlockedAchievements);
	}

	static GameObject[] Guides()
	{
		return Find("UIRoot/TutorialUI_Panel/TutorialPoints").transform.Cast<Transform>().Select(t => t.gameObject).ToArray();
	}

	static GameObject Balloon(uint text)
	{
		return Guides().Single(g => g.transform.Find("Text") != null && g.transform.Find("Text").GetComponent<UILabel>().text == Model.Localization.Format(text));
	}

	[Fact]
	public void TutorialGuidesShowOnTheStagesTheTableMarks()
	{
		Boot();
		// Stage 1: the table's focus point, the pump guide (gone at the first push), trap and tilt guides waiting.
		StartStage(1, false);
		Assert.Equal(-10f, Guides().Single(g => g.name.StartsWith("TutorialPoint")).transform.localPosition.x);
		var pump = Balloon(3423741609u);
		var trap = Balloon(774454768u);
		var tilt = Balloon(233192756u);
		Assert.Equal(new[] { true, false, false }, new[] { pump.activeSelf, trap.activeSelf, tilt.activeSelf });
		Model.PumpButton.Push();
		Engine.Frame();
		Model.PumpButton.Release();
		Assert.False(pump.activeSelf);

		// A ring entering the tilt area (its trigger is scene data: given here, and the stand-in's physics has no
		// triggers, so the contact is delivered as Unity would) shows the tilt guide and its picture.
		var area = Find("3DRoot/Area/TiltGuide");
		Assert.True(area.activeInHierarchy);
		area.AddComponent<TriggerListener>();
		var ring = Model.WaterTank.MovingTokens[0].Token.GetComponent<Collider>();
		area.SendMessage("OnTriggerEnter", ring);
		Assert.True(tilt.activeSelf);
		Assert.True(Find("UIRoot/TutorialUI_Panel/Guide_Texture").activeSelf);
		// A ring staying in the trap area shows the trap guide (Unity sends the stay after each physics step; sent before a
		// frame here, it is seen by the first frame that runs no physics step of its own).
		var trapArea = Find("3DRoot/Area/TrapGuide");
		trapArea.AddComponent<TriggerListener>();
		GameObject ShowTrapGuide()
		{
			var guide = Balloon(774454768u);
			for (int i = 0; i < 6 && !guide.activeSelf; i++)
			{
				trapArea.SendMessage("OnTriggerStay", Model.WaterTank.MovingTokens[0].Token.GetComponent<Collider>());
				Engine.Frame();
			}
			Assert.True(guide.activeSelf);
			return guide;
		}
		Assert.Same(trap, ShowTrapGuide());

		// The stage is left while the guide shows (the pause window's buttons stop the game). On the next trap stages
		// it shows again, each time on another pooled balloon, and turns with the tilt. Stage 2 has the tip marker with
		// the table's text; stage 4 the gold guide after the clear.
		Engine.SetAcceleration(new Vector3(0.6f, -0.8f, 0f));
		GameSystem.Dispatch(new UIController.GameStopped());
		StartStage(2, false);
		ShowTrapGuide();
		Engine.Frame();
		Assert.True(Find("UIRoot/TutorialUI_Panel/Tutorial2_Marker").activeSelf);
		Assert.Equal(Model.StageInfo.Tutorial2Desc, Find("UIRoot/TutorialUI_Panel/Tutorial2_Marker/Desc_Label").GetComponent<UILabel>().text);
		Assert.False(string.IsNullOrEmpty(Model.StageInfo.Tutorial2Desc));
		GameSystem.Dispatch(new UIController.GameStopped());
		StartStage(3, false);
		trap = ShowTrapGuide();
		Engine.Frame();
		Assert.True(trap.transform.localRotation.eulerAngles.z > 1f, "trap guide rotation " + trap.transform.localRotation.eulerAngles);
		Engine.SetAcceleration(Vector3.zero);
		StartStage(4, true);
		var gold = Balloon(235826123u);
		Assert.False(gold.activeSelf);
		Engine.Frames(240);
		Assert.True(gold.activeSelf);
		Assert.True(Find("UIRoot/TutorialUI_Panel/Tutorial_PumpHole").activeSelf);
	}
}
