using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melvezo;
using Newtonsoft.Json.Linq;
using UnityEngine;
using WaterToss;
using Xunit;

// The player's start, as stubs/Player does it, for every job's test: a fresh process's model, the first scene, the
// entry object, the first run's language choice, frames up to the map; clicks as the player's "click PATH".
static class JobsPlayer
{
	// Per process: other checkouts run these tests at the same time.
	internal static readonly string DataHome = Path.Combine(Path.GetTempPath(), "WaterTossJobs-" + Environment.ProcessId);
	internal static readonly List<string> Problems = new List<string>();

	internal static string SavedFile { get { return Path.Combine(DataHome, "WaterToss", "WaterTossStorage.json"); } }

	internal static ModeController.State? Mode { get { return GameSystem.FindModule<ModeController>()?.CurrentState; } }

	// fresh: no save files (a first run); toMap: on to the map (else only the first frame and the language tap).
	internal static void Boot(bool fresh = true, string language = "EN", bool toMap = true)
	{
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
		if (fresh && Directory.Exists(DataHome))
			Directory.Delete(DataHome, true);
		foreach (var f in typeof(Model).GetFields().Where(f => f.IsStatic && !f.IsLiteral))
			f.SetValue(null, Activator.CreateInstance(f.FieldType));
		NewProcess.ForgetStatics();
		Engine.Reset();
		Application.logMessageReceived -= Collect;
		Application.logMessageReceived += Collect;
		Problems.Clear();
		Engine.StartScene("Main");
		InitialExecution.Run(new WaterTossBootstrap());
		Engine.Frame();
		if (!Model.Localization.IsLanguageSelected)
			Click("GameStartUI_Panel/LanguageSelection/LanguageButtons/Button_" + language);
		if (!toMap)
			return;
		for (int i = 0; i < 1200 && Mode != ModeController.State.Map; i++)
			Engine.Frame();
		Assert.Equal(ModeController.State.Map, Mode);
		Engine.Frames(120);
	}

	// A copy of the shipped Resources to change (the shipped one stays as it is).
	internal static string CopyResources()
	{
		var shipped = Path.Combine(AppContext.BaseDirectory, "Resources");
		var copy = DataHome + "-Resources";
		if (Directory.Exists(copy))
			Directory.Delete(copy, true);
		foreach (var file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
		{
			var target = Path.Combine(copy, Path.GetRelativePath(shipped, file));
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file, target);
		}
		return copy;
	}

	// What was logged as error, less the collection texts: CollectionInfoUIController.cs:301,334,417,421,444-448,507 ask
	// Localization for dotted string keys, which Format(string) refuses (8-hex keys only), leaving those labels empty.
	internal static string Unexpected
	{
		get { return string.Join("\n", Problems.Where(p => !p.Contains("Localization.Format(): invalid key str: ui.main.collection."))); }
	}

	static void Collect(string condition, string stackTrace, LogType type)
	{
		if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert)
			Problems.Add(type + ": " + condition + "\n" + stackTrace);
	}

	internal static GameObject Find(string path) { return Program.Find(path); }

	// The player's "click PATH", then more frames.
	internal static GameObject Click(string path, int frames = 1)
	{
		var go = Program.Click(path);
		Engine.Frames(frames - 1);
		return go;
	}

	// The player's "key NAME", then more frames.
	internal static void Key(KeyCode key, int frames = 1)
	{
		Program.Run("key", key.ToString());
		Engine.Frames(frames - 1);
	}

	internal static string Text(string path) { return Find(path).GetComponent<UILabel>().text; }

	internal static JObject Saved() { return JObject.Parse(File.ReadAllText(SavedFile))["Storage"] as JObject; }
}

// The program's start as the player does it (first scene, InitialExecution with WaterTossBootstrap, frames).
public class StartTests
{
	static GameObject Panel(string name) { return GameObject.Find("GameStartUI_Panel/" + name); }

	// The intro scenes StartIntro puts under GameStartUI_Panel/Intro (all nine, the one playing active).
	static int IntroScenes() { var intro = Panel("Intro"); return intro != null ? intro.transform.childCount : 0; }

	[Fact]
	public void BootLoadsEverythingAClickSkipsTheIntroAndTheMapShowsTheHud()
	{
		JobsPlayer.Boot(toMap: false);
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
		Assert.Empty(JobsPlayer.Problems);
		var loc = Model.Localization;
		Assert.Equal(new[] { 3752237961u, 1567652660u, 2951593729u, 2206085879u, 3882773352u, 3442757462u }.Select(k => loc.Format(k)), descriptions.Take(6));
		Assert.DoesNotContain(descriptions, d => d.StartsWith("NODATA"));
		Assert.Equal("1.0", Panel("Version_Label").GetComponent<UILabel>().text);
		Assert.Equal(loc.Format(3207035912), Panel("Copyright_Label").GetComponent<UILabel>().text);
		Assert.True(GameSystem.FindModule<ToyModule>().IsLogined);
		Assert.Equal("Live", GameSystem.Config["Variant"]);
		Assert.NotEmpty(Model.GameData.Items);
		Assert.NotNull(Model.ShopInfo.ChargeHeartItemInfo);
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

		for (int i = 0; i < 600 && JobsPlayer.Mode != ModeController.State.Map; i++)
		{
			Engine.Frame();
			var bar = Panel("ProgressBar");
			if (bar != null)
				values.Add(bar.GetComponent<UIProgressBar>().value);
		}
		Assert.Equal(ModeController.State.Map, JobsPlayer.Mode);
		Assert.Equal(1f, values.Last());
		for (int i = 1; i < values.Count; i++)
			Assert.True(values[i] >= values[i - 1], "the bar went back at " + i);

		Engine.Frames(300);
		Assert.Equal(ModeController.State.Map, JobsPlayer.Mode);
		Assert.True(GameObject.Find("UIRoot/Map_Panel/Heart5_Enable").activeInHierarchy);
		Assert.Equal(string.Format("{0:n0}", Model.GameInfo.Mileage), GameObject.Find("UIRoot/Map_Panel/Mileage_Label").GetComponent<UILabel>().text);
		Assert.Equal("0", GameObject.Find("UIRoot/Map_Panel/Star_Label").GetComponent<UILabel>().text);
		Assert.Empty(JobsPlayer.Problems);
	}
}
