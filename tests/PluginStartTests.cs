/*
 * Checks when the plugin turns its station features on and off. Program.Load only hooks the main
 * menu, and the features come on once the game reaches it, after preloading and in the menu demo.
 * An installed LogisticsStationSlots plugin keeps them off and shows one error box, and destroying
 * the plugin undoes every patch. Station size is the probe: NewStation gives 4 planetary and 5
 * interstellar slots by default, and 8 and 9 once the features are on. The frames that the waiting
 * steps pass through are played with MonoBehaviour.StepFrame.
 */
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

public class PluginStartTests
{
    [Fact]
    public void Loading_patches_only_the_main_menu_hooks_and_leaves_stations_alone()
    {
        var results = GameSession.Run(() =>
        {
            Program.Load();
            GameSession.Results["patched"] = GameSession.PatchedMethods();
            GameSession.Results["slots"] = Program.NewStation(1, false).storage.Length;
            // One frame alone enables nothing, so the interstellar station stays at 5 slots.
            MonoBehaviour.StepFrame();
            GameSession.Results["slots after a frame"] = Program.NewStation(2, true).storage.Length;
        });

        Assert.Contains("v1.2.3 等待主菜单就绪后再启用", (string)results["log"]);
        Assert.Equal(new[] { "UIRoot._OnOpen", "VFPreload.InvokeOnLoadWorkEnded" }, results["patched"]);
        Assert.Equal(4, results["slots"]);
        Assert.Equal(5, results["slots after a frame"]);
    }

    [Fact]
    public void At_the_main_menu_the_config_is_written_and_stations_are_widened_once()
    {
        var results = GameSession.Run(() =>
        {
            GameSession.Start();
            GameSession.Results["config"] = File.ReadAllText(GameSession.ConfigPath);
            GameSession.Results["planetary"] = Program.NewStation(1, false).storage.Length;
            GameSession.Results["interstellar"] = Program.NewStation(2, true).storage.Length;
            // The main menu reached again, after preloading and in the menu demo.
            VFPreload.InvokeOnLoadWorkEnded();
            DSPGame.IsMenuDemo = true;
            new GameObject("UI Root").AddComponent<UIRoot>()._OnOpen();
            Program.ReachMainMenu();
        });

        // The stub ConfigFile writes entries as "key = value", so this finds the bound
        // ExpansionMode setting.
        Assert.Contains("ExpansionMode = max", (string)results["config"]);
        Assert.Equal(8, results["planetary"]);
        Assert.Equal(9, results["interstellar"]);
        Assert.Equal(1, GameSession.Count((string)results["log"], "已加载 (ExpansionMode=max)"));
    }

    [Fact]
    public void With_LogisticsStationSlots_installed_BigTower_stays_off()
    {
        var results = GameSession.Run(() =>
        {
            GameSession.Start("local.logisticsstationslots");
            DSPGame.IsMenuDemo = true;
            new GameObject("UI Root").AddComponent<UIRoot>()._OnOpen();
            Program.ReachMainMenu();
            GameSession.Results["slots"] = Program.NewStation(1, true).storage.Length;
            GameSession.Results["config written"] = File.Exists(GameSession.ConfigPath);
        });

        var log = (string)results["log"];
        Assert.Contains("[Error: ", log);
        Assert.Contains("incompatible with LogisticsStationSlots (local.logisticsstationslots)", log);
        Assert.Equal(1, GameSession.Count(log, "[UIMessageBox 3] BigTower | 运输塔扩容\nCould not load [BigTower 1.2.3"));
        Assert.Contains("\n[确定]", log);
        Assert.Equal(5, results["slots"]);
        // The stub writes the config file only from Bind, so a missing file shows that nothing was
        // bound.
        Assert.False((bool)results["config written"]);
    }

    [Theory]
    [InlineData("name")]
    [InlineData("guid")]
    [InlineData("namespace")]
    [InlineData("registered late")]
    public void LogisticsStationSlots_is_found_by_name_guid_namespace_and_late(string how)
    {
        var results = GameSession.Run(() =>
        {
            var how = (string)GameSession.Arg;
            // Each case matches by a different route: a name in other letter case, a GUID that
            // contains the name, the namespace of the instance's type, or a registration made
            // after Load and a frame.
            if (how == "name") Register("other.mod", "logisticsSTATIONslots");
            if (how == "guid") Register("someone.LogisticsStationSlots.fork", "Fork");
            if (how == "namespace") Register("other.mod", "Other", new GameObject("other").AddComponent<LogisticsStationSlots.Plugin>());
            Program.Load();
            MonoBehaviour.StepFrame();
            if (how == "registered late") Register("local.logisticsstationslots", "Slots");
            VFPreload.InvokeOnLoadWorkEnded();
            MonoBehaviour.StepFrame();
            GameSession.Results["slots"] = Program.NewStation(1, false).storage.Length;
        }, arg: how);

        // 4 planetary slots means the features stayed off in every case.
        Assert.Equal(4, results["slots"]);
        Assert.Equal(1, GameSession.Count((string)results["log"], "[UIMessageBox 3]"));
    }

    /// <summary>
    /// Writing by GUID replaces any earlier entry for the same GUID.
    /// </summary>
    private static void Register(string guid, string name, BaseUnityPlugin instance = null) =>
        Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0.0"), Instance = instance };

    [Fact]
    public void UIRoot_opening_in_the_menu_demo_after_preloading_enables_the_features_once()
    {
        var results = GameSession.Run(() =>
        {
            Program.Load();
            VFPreload.done = true;
            var root = new GameObject("UI Root").AddComponent<UIRoot>();
            // Opened outside the menu demo, UIRoot enables nothing, even with preloading done.
            root._OnOpen();
            MonoBehaviour.StepFrame();
            GameSession.Results["outside the demo"] = Program.NewStation(1, false).storage.Length;
            DSPGame.IsMenuDemo = true;
            // Two openings still enable the features only once, as the single loaded line shows.
            root._OnOpen();
            root._OnOpen();
            MonoBehaviour.StepFrame();
            GameSession.Results["slots"] = Program.NewStation(2, false).storage.Length;
        });

        Assert.Equal(4, results["outside the demo"]);
        Assert.Equal(8, results["slots"]);
        Assert.Equal(1, GameSession.Count((string)results["log"], "已加载"));
    }

    [Fact]
    public void UIRoot_opening_in_the_menu_demo_waits_for_preloading_to_end()
    {
        var results = GameSession.Run(() =>
        {
            Program.Load();
            DSPGame.IsMenuDemo = true;
            new GameObject("UI Root").AddComponent<UIRoot>()._OnOpen();
            // Five frames while VFPreload.done is false leave the station at 4 slots. The change
            // is expected within two frames once it turns true.
            for (int frame = 0; frame < 5; frame++) MonoBehaviour.StepFrame();
            GameSession.Results["while preloading"] = Program.NewStation(1, false).storage.Length;
            VFPreload.done = true;
            MonoBehaviour.StepFrame();
            MonoBehaviour.StepFrame();
            GameSession.Results["after"] = Program.NewStation(2, false).storage.Length;
        });

        Assert.Equal(4, results["while preloading"]);
        Assert.Equal(8, results["after"]);
    }

    [Fact]
    public void Destroying_the_plugin_removes_every_patch()
    {
        var results = GameSession.Run(() =>
        {
            var plugin = Program.Load();
            Program.ReachMainMenu();
            // The stub's Destroy calls OnDestroy through reflection at once, so the patches are
            // already gone on the next line.
            Object.Destroy(plugin);
            GameSession.Results["patched"] = GameSession.PatchedMethods();
            GameSession.Results["slots"] = Program.NewStation(1, true).storage.Length;
        });

        Assert.Empty((string[])results["patched"]);
        // 5 interstellar slots means stations are back to the game's size.
        Assert.Equal(5, results["slots"]);
    }
}

namespace LogisticsStationSlots
{
    /// <summary>
    /// The attribute is needed because the stub BaseUnityPlugin constructor reads it. Its GUID and
    /// name match nothing, so the plugin can be found only through its LogisticsStationSlots
    /// namespace.
    /// </summary>
    [BepInEx.BepInPlugin("other.mod", "Other", "1.0.0")]
    public class Plugin : BepInEx.BaseUnityPlugin { }
}
