using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melvezo;
using UnityEngine;
using Xunit;

// Job 1: the program's start as the player does it (first scene, InitialExecution with WaterTossBootstrap, frames).
public class StartTests
{
	readonly List<string> problems = new List<string>();
	readonly string dataHome = Path.Combine(Path.GetTempPath(), "WaterTossStartTests-" + Guid.NewGuid().ToString("N"));

	void Start()
	{
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
		Engine.Reset();
		// The model as a fresh process has it (other tests load it too).
		WaterToss.Model.GameData = new WaterToss.GameData();
		WaterToss.Model.UserInfo = new WaterToss.UserInfo();
		WaterToss.Model.GameInfo = new WaterToss.GameInfo();
		WaterToss.Model.StageInfo = new WaterToss.StageInfo();
		WaterToss.Model.OptionInfo = new WaterToss.OptionInfo();
		WaterToss.Model.ShopInfo = new WaterToss.ShopInfo();
		WaterToss.Model.Storage = new WaterToss.Storage();
		WaterToss.Model.LanguageStorage = new WaterToss.LanguageStorage();
		WaterToss.Model.Localization = new WaterToss.Localization();
		Application.logMessageReceived += Collect;
		Engine.StartScene("Main");
		InitialExecution.Run(new WaterTossBootstrap());
		// The first run asks for the language (job 2).
		Engine.Frame();
		var english = GameObject.Find("GameStartUI_Panel/LanguageSelection/LanguageButtons/Button_EN");
		english.GetComponent<UIAssistant>();
		UICamera.Click(english);
	}

	void Collect(string condition, string stackTrace, LogType type)
	{
		if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert)
			problems.Add(type + ": " + condition);
	}

	static ModeController.State? Mode { get { return GameSystem.FindModule<ModeController>()?.CurrentState; } }

	static GameObject Panel(string name) { return GameObject.Find("GameStartUI_Panel/" + name); }

	// The intro scenes StartIntro puts under GameStartUI_Panel/Intro (all nine, the one playing active).
	static int IntroScenes() { var intro = Panel("Intro"); return intro != null ? intro.transform.childCount : 0; }

	[Fact]
	public void BootLoadsEverythingAClickSkipsTheIntroAndTheMapShowsTheHud()
	{
		Start();
		try
		{
			var descriptions = new List<string>();
			var values = new List<float>();
			for (int i = 0; i < 600 && IntroScenes() == 0; i++)
			{
				Engine.Frame();
				var text = Panel("Description_Label").GetComponent<UILabel>().text;
				if (descriptions.Count == 0 || descriptions.Last() != text)
					descriptions.Add(text);
				values.Add(Panel("ProgressBar").GetComponent<UIProgressBar>().value);
			}
			Assert.Empty(problems);
			var loc = WaterToss.Model.Localization;
			Assert.Equal(new[] { 3752237961u, 1567652660u, 2951593729u, 2206085879u, 3882773352u, 3442757462u }.Select(k => loc.Format(k)), descriptions.Take(6));
			Assert.DoesNotContain(descriptions, d => d.StartsWith("NODATA"));
			Assert.Equal("1.0", Panel("Version_Label").GetComponent<UILabel>().text);
			Assert.Equal(loc.Format(3207035912), Panel("Copyright_Label").GetComponent<UILabel>().text);
			Assert.True(GameSystem.FindModule<ToyModule>().IsLogined);
			Assert.Equal("Live", GameSystem.Config["Variant"]);
			Assert.NotEmpty(WaterToss.Model.GameData.Items);
			Assert.NotNull(WaterToss.Model.ShopInfo.ChargeHeartItemInfo);
			// LoadingController registers the modules of each scene as it loads.
			Assert.NotNull(GameSystem.FindModule<MapController>());
			Assert.NotNull(GameSystem.FindModule<MapHudController>());
			Assert.NotNull(GameSystem.FindModule<SelectStageUIController>());
			Assert.NotNull(GameSystem.FindModule<UIController>());
			Assert.NotNull(GameSystem.FindModule<PopupController>());
			Assert.NotNull(GameSystem.FindModule<PurchaseItemUIController>());
			Assert.NotNull(GameSystem.FindModule<SettingUIController>());

			// The intro plays its nine scenes; a tap on its background skips them all at once.
			Assert.Equal(9, IntroScenes());
			var background = GameObject.Find("GameStartUI_Panel/IntroBackground");
			background.AddComponent<UIAssistant>();
			UICamera.Click(background);
			Assert.Equal(0, IntroScenes());

			for (int i = 0; i < 600 && Mode != ModeController.State.Map; i++)
			{
				Engine.Frame();
				var bar = Panel("ProgressBar");
				if (bar != null)
					values.Add(bar.GetComponent<UIProgressBar>().value);
			}
			Assert.Equal(ModeController.State.Map, Mode);
			Assert.Equal(1f, values.Last());
			for (int i = 1; i < values.Count; i++)
				Assert.True(values[i] >= values[i - 1], "the bar went back at " + i);

			Engine.Frames(300);
			Assert.Equal(ModeController.State.Map, Mode);
			Assert.True(GameObject.Find("UIRoot/Map_Panel/Heart5_Enable").activeInHierarchy);
			Assert.Equal(string.Format("{0:n0}", WaterToss.Model.GameInfo.Mileage), GameObject.Find("UIRoot/Map_Panel/Mileage_Label").GetComponent<UILabel>().text);
			Assert.Equal("0", GameObject.Find("UIRoot/Map_Panel/Star_Label").GetComponent<UILabel>().text);
			Assert.Empty(problems);
		}
		finally
		{
			Application.logMessageReceived -= Collect;
			if (Directory.Exists(dataHome))
				Directory.Delete(dataHome, true);
		}
	}
}
