/*
 * Two tests against static engine state, each starting from Engine.Reset. The first layers config
 * sources into a Config and reads back which value won. The second registers a module whose
 * methods carry DevCommand binds, and checks that key and click binds fire only while
 * CommandManager enables them. The first test points Engine.ResourcesPath at a fresh temp folder,
 * and in finally it restores the path and deletes the folder.
 */
using System;
using System.IO;
using Melvezo;
using UnityEngine;
using Xunit;

public class ConfigTests
{
    [Fact]
    public void LaterSourceOverridesEarlier()
    {
        Engine.Reset();
        var dir = Path.Combine(Path.GetTempPath(), "ConfigTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // CommonConfig sets Variant to Dev, Version to 9.9 and DebugMenu to true.
        File.WriteAllText(Path.Combine(dir, "CommonConfig.json"),
            "{\"Entries\":[{\"Key\":\"Variant\",\"Value\":\"Dev\"},{\"Key\":\"Version\",\"Value\":\"9.9\"},{\"Key\":\"DebugMenu\",\"Value\":\"true\"}]}");
        File.WriteAllText(Path.Combine(dir, "VariantDevConfig.json"), "{\"Entries\":[{\"Key\":\"DebugMenu\",\"Value\":\"false\"}]}");
        var resources = Engine.ResourcesPath;
        Engine.ResourcesPath = dir;
        try
        {
            var config = new Config();
            // Live goes in first, so CommonConfig's Dev replacing it shows that a later source
            // wins.
            config.Add("Variant", "Live");
            config.LoadBuiltInConfig();
            config.Load(Resources.Load<ConfigAsset>("CommonConfig"));
            // config["Variant"] is Dev by this point, so this loads VariantDevConfig, whose
            // DebugMenu false replaces Common's true; no PersonalDevConfig file is written, and
            // the asserts expect the last load to change nothing.
            config.Load(Resources.Load<ConfigAsset>("Variant" + config["Variant"] + "Config"));
            config.Load(Resources.Load<ConfigAsset>("PersonalDevConfig"));

            Assert.Equal("Dev", config["Variant"]);
            Assert.Equal("9.9", config["Version"]);
            Assert.False(config.GetBool("DebugMenu"));
            // DebugMenu is present even though its value is false, so Contain tests presence, not
            // truth.
            Assert.True(config.Contain("DebugMenu"));
            // No source sets DeviceId, and the indexer is expected to give null for it.
            Assert.Null(config["DeviceId"]);
        }
        finally
        {
            Engine.ResourcesPath = resources;
            Directory.Delete(dir, true);
        }
    }

    class BindTarget : Module
    {
        public int Keys, Clicks;

        [DevCommand("Test")]
        [KeyBind(KeyCode.F8)]
        void OnKey() { Keys++; }

        [DevCommand("Test")]
        [ClickBind("Test_Panel/B01_Button")]
        void OnClick() { Clicks++; }
    }

    [Fact]
    public void DevCommandBindsActOnlyWhileEnabled()
    {
        Engine.Reset();
        GameSystem.Initialize();
        var target = new BindTarget();
        GameSystem.RegisterModule(target, ModulePriority.Default);
        var commands = GameSystem.CommandManager;

        // The key is down for one frame and up the next, then the bound button path is dispatched
        // as a click, so each enabled bind should count exactly once per call.
        Action pressAndClick = () =>
        {
            Engine.SetKey(KeyCode.F8, true);
            Engine.Frame();
            Engine.SetKey(KeyCode.F8, false);
            Engine.Frame();
            GameSystem.Dispatch(new UIAssistant.Clicked(), "Test_Panel/B01_Button");
        };

        pressAndClick();
        // Right after Initialize both binds are off, so neither counter moves.
        Assert.Equal(0, target.Keys + target.Clicks);

        commands.UseKeyBind = true;
        pressAndClick();
        Assert.Equal(1, target.Keys);
        Assert.Equal(0, target.Clicks);

        commands.UseClickBind = true;
        pressAndClick();
        Assert.Equal(2, target.Keys);
        Assert.Equal(1, target.Clicks);

        // The chained assignment turns both flags off, and both counters then stay at 2 and 1.
        commands.UseKeyBind = commands.UseClickBind = false;
        pressAndClick();
        Assert.Equal(2, target.Keys);
        Assert.Equal(1, target.Clicks);
    }
}
