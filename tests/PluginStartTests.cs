using System.IO;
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

        Assert.Contains("ExpansionMode = max", (string)results["config"]);
        Assert.Equal(8, results["planetary"]);
        Assert.Equal(9, results["interstellar"]);
        Assert.Equal(1, GameSession.Count((string)results["log"], "已加载 (ExpansionMode=max)"));
    }
}
