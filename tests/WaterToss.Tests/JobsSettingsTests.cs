using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DarkTonic.MasterAudio;
using Melvezo;
using Newtonsoft.Json.Linq;
using UnityEngine;
using WaterToss;
using Xunit;

// The player's start for jobs 13-17: a fresh process's model, first scene, entry object, frames to the map; clicks as the player's "click PATH".
static class JobsPlayer
{
	internal static readonly List<string> Problems = new List<string>();
	static string dataHome;

	internal static string SavedFile { get { return Path.Combine(dataHome, "WaterToss", "WaterTossStorage.json"); } }

	internal static void Boot()
	{
		dataHome = Path.Combine(Path.GetTempPath(), "WaterTossJobsB-" + Environment.ProcessId);
		if (Directory.Exists(dataHome))
			Directory.Delete(dataHome, true);
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
		// Model's holders are created once per process; a test starts as a new process would.
		foreach (var f in typeof(Model).GetFields().Where(f => f.IsStatic && !f.IsLiteral))
			f.SetValue(null, Activator.CreateInstance(f.FieldType));
		Engine.Reset();
		Application.logMessageReceived -= Collect;
		Application.logMessageReceived += Collect;
		Problems.Clear();
		Engine.StartScene("Main");
		InitialExecution.Run(new WaterTossBootstrap());
		JobsMapTests.ChooseLanguage("EN");
		for (int i = 0; i < 1200 && GameSystem.FindModule<ModeController>()?.CurrentState != ModeController.State.Map; i++)
			Engine.Frame();
		Assert.Equal(ModeController.State.Map, GameSystem.FindModule<ModeController>().CurrentState);
		Engine.Frames(60);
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

	internal static string Text(string path) { return Find(path).GetComponent<UILabel>().text; }

	internal static JObject Saved() { return JObject.Parse(File.ReadAllText(SavedFile))["Storage"] as JObject; }
}

// Job 17: Settings from the map HUD.
public class JobsSettingsTests
{
	static IEnumerable<MasterAudioGroup> Groups(bool bgm)
	{
		return MasterAudio.Instance.GetComponentsInChildren<MasterAudioGroup>().Where(g => g.name.Contains("BGM") == bgm);
	}

	[Fact]
	public void Job17_TogglesAreAppliedAndSavedOnCloseAndLinksOpenTheirUrls()
	{
		JobsPlayer.Boot();
		JobsPlayer.Click("Map_Panel/Setting_Button", 60);
		var bgm = JobsPlayer.Find("SettingUI_Panel/BGM_Checkbox").GetComponent<UIToggle>();
		var effect = JobsPlayer.Find("SettingUI_Panel/Effect_Checkbox").GetComponent<UIToggle>();
		var push = JobsPlayer.Find("SettingUI_Panel/PushMessage_Heart_Checkbox").GetComponent<UIToggle>();
		var vibrate = JobsPlayer.Find("SettingUI_Panel/Vibrate_Checkbox").GetComponent<UIToggle>();
		Assert.True(bgm.value && effect.value && push.value && vibrate.value);

		JobsPlayer.Click("SettingUI_Panel/BGM_Checkbox");
		Assert.NotEmpty(Groups(true));
		Assert.All(Groups(true), g => Assert.True(g.isMuted, g.name));
		Assert.All(Groups(false), g => Assert.False(g.isMuted, g.name));
		JobsPlayer.Click("SettingUI_Panel/Effect_Checkbox");
		JobsPlayer.Click("SettingUI_Panel/PushMessage_Heart_Checkbox");
		JobsPlayer.Click("SettingUI_Panel/Vibrate_Checkbox");
		Assert.NotEmpty(Groups(false));
		Assert.All(Groups(false), g => Assert.True(g.isMuted, g.name));

		var printed = new StringWriter();
		var stdout = Console.Out;
		Console.SetOut(printed);
		try
		{
			JobsPlayer.Click("SettingUI_Panel/Terms_Button");
			JobsPlayer.Click("SettingUI_Panel/FAQ_Button");
		}
		finally { Console.SetOut(stdout); }
		Assert.Equal(new[] { Model.Localization.Format(4237212252u), Model.Localization.Format(893560130u) },
			printed.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
		Assert.StartsWith("http", Model.Localization.Format(4237212252u));

		JobsPlayer.Click("SettingUI_Panel/Exit_Button", 180);
		Assert.False(JobsPlayer.Find("UIRoot/SettingUI_Panel").activeInHierarchy);
		var saved = JobsPlayer.Saved()["SettingInfo"];
		Assert.Equal(new[] { false, false, false, false }, new[] { (bool)saved["BGM"], (bool)saved["Effect"], (bool)saved["PushMessageHeart"], (bool)saved["Vibrate"] });

		// Reopened, the boxes show what was saved.
		JobsPlayer.Click("Map_Panel/Setting_Button", 60);
		Assert.False(bgm.value || effect.value || push.value || vibrate.value);
		Assert.Equal("", JobsPlayer.Unexpected);
	}
}
