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

	void Start()
	{
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "WaterTossStartTests-" + Guid.NewGuid().ToString("N")));
		Engine.Reset();
		Application.logMessageReceived += Collect;
		Engine.StartScene("Main");
		InitialExecution.Run(new WaterTossBootstrap());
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
	public void BootLoadsEverythingAndEndsOnTheMapAndAClickSkipsTheIntro()
	{
		Start();
		try
		{
			var descriptions = new List<string>();
			var values = new List<float>();
			Assert.Empty(problems);
			for (int i = 0; i < 600 && Mode != ModeController.State.Map; i++)
			{
				Engine.Frame();
				var label = Panel("Description_Label");
				if (label == null)
					continue;
				var text = label.GetComponent<UILabel>().text;
				if (descriptions.Count == 0 || descriptions.Last() != text)
					descriptions.Add(text);
				values.Add(Panel("ProgressBar").GetComponent<UIProgressBar>().value);
			}
			Assert.Equal(ModeController.State.Map, Mode);
			Assert.Empty(problems);

			var loc = WaterToss.Model.Localization;
			Assert.Contains(loc.Format(3752237961), descriptions); // audio
			Assert.Contains(loc.Format(2206085879), descriptions); // UI
			Assert.Contains(loc.Format(1266419623), descriptions); // complete
			Assert.DoesNotContain(descriptions, d => d.StartsWith("NODATA"));
			Assert.Equal(1f, values.Last());
			for (int i = 1; i < values.Count; i++)
				Assert.True(values[i] >= values[i - 1], "the bar went back at " + i);

			Assert.NotNull(GameSystem.FindModule<MapController>());
			Assert.NotNull(GameSystem.FindModule<MapHudController>());
			Assert.NotNull(GameSystem.FindModule<PopupController>());
			Assert.NotNull(GameSystem.FindModule<PurchaseItemUIController>());
			Assert.NotNull(GameSystem.FindModule<SettingUIController>());
			Assert.True(GameSystem.FindModule<ToyModule>().IsLogined);

			Engine.Frames(30);
			Assert.Equal(5, WaterToss.Model.GameInfo.HeartCount);
			Assert.True(GameObject.Find("UIRoot/Map_Panel/Heart5_Enable").activeInHierarchy);
			Assert.Equal(string.Format("{0:n0}", WaterToss.Model.GameInfo.Mileage), GameObject.Find("UIRoot/Map_Panel/Mileage_Label").GetComponent<UILabel>().text);
			Assert.Equal("0", GameObject.Find("UIRoot/Map_Panel/Star_Label").GetComponent<UILabel>().text);
			Assert.Empty(problems);
		}
		finally
		{
			Application.logMessageReceived -= Collect;
		}

		// Again, and a tap on the intro background while the intro plays skips it.
		problems.Clear();
		Start();
		try
		{
			for (int i = 0; i < 600 && IntroScenes() == 0; i++)
				Engine.Frame();
			Assert.Empty(problems);
			Assert.Equal(9, IntroScenes());
			var background = GameObject.Find("GameStartUI_Panel/IntroBackground");
			background.AddComponent<UIAssistant>();
			UICamera.Click(background);
			Assert.Equal(0, IntroScenes());
			for (int i = 0; i < 120 && Mode != ModeController.State.Map; i++)
				Engine.Frame();
			Assert.Equal(ModeController.State.Map, Mode);
			Assert.Empty(problems);
		}
		finally
		{
			Application.logMessageReceived -= Collect;
		}
	}
}
