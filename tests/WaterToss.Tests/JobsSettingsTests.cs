/*
 * The single test opens settings from the map, turns all four checkboxes off, and checks the audio
 * groups they mute. It captures the URLs that the link buttons print to the console. It then
 * closes the panel to save, and reopens it to confirm that the boxes follow the saved values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DarkTonic.MasterAudio;
using WaterToss;
using Xunit;

// Settings from the map HUD.
public class JobsSettingsTests
{
	/// <summary>
	/// Groups are split by whether their name contains "BGM": true gives the music groups, false
	/// the effect groups.
	/// </summary>
	static IEnumerable<MasterAudioGroup> Groups(bool bgm)
	{
		return MasterAudio.Instance.GetComponentsInChildren<MasterAudioGroup>().Where(g => g.name.Contains("BGM") == bgm);
	}

	[Fact]
	public void TogglesAreAppliedAndSavedOnCloseAndLinksOpenTheirUrls()
	{
		JobsPlayer.Boot();
		JobsPlayer.Click("Map_Panel/Setting_Button", 60);
		var bgm = JobsPlayer.Find("SettingUI_Panel/BGM_Checkbox").GetComponent<UIToggle>();
		var effect = JobsPlayer.Find("SettingUI_Panel/Effect_Checkbox").GetComponent<UIToggle>();
		var push = JobsPlayer.Find("SettingUI_Panel/PushMessage_Heart_Checkbox").GetComponent<UIToggle>();
		var vibrate = JobsPlayer.Find("SettingUI_Panel/Vibrate_Checkbox").GetComponent<UIToggle>();
		Assert.True(bgm.value && effect.value && push.value && vibrate.value);

		JobsPlayer.Click("SettingUI_Panel/BGM_Checkbox");
		// NotEmpty comes first because Assert.All passes on an empty sequence.
		Assert.NotEmpty(Groups(true));
		Assert.All(Groups(true), g => Assert.True(g.isMuted, g.name));
		// The BGM box mutes only the music groups; the effect groups stay audible until their own
		// box is cleared.
		Assert.All(Groups(false), g => Assert.False(g.isMuted, g.name));
		JobsPlayer.Click("SettingUI_Panel/Effect_Checkbox");
		JobsPlayer.Click("SettingUI_Panel/PushMessage_Heart_Checkbox");
		JobsPlayer.Click("SettingUI_Panel/Vibrate_Checkbox");
		Assert.NotEmpty(Groups(false));
		Assert.All(Groups(false), g => Assert.True(g.isMuted, g.name));

		var printed = new StringWriter();
		var stdout = Console.Out;
		// The console is redirected so that the link buttons' printed URLs can be read back;
		// finally restores it even if a click throws.
		Console.SetOut(printed);
		try
		{
			JobsPlayer.Click("SettingUI_Panel/Terms_Button");
			JobsPlayer.Click("SettingUI_Panel/FAQ_Button");
		}
		finally { Console.SetOut(stdout); }
		// Splitting on newlines with RemoveEmptyEntries drops the empty piece after the last line,
		// so exactly the two URLs remain.
		Assert.Equal(new[] { Model.Localization.Format(4237212252u), Model.Localization.Format(893560130u) },
			printed.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
		Assert.StartsWith("http", Model.Localization.Format(4237212252u));

		// Closing the panel is what saves the settings, and 180 frames give the save time to land.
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
