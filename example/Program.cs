// The host's part for BigTower, which no registry serves: as the plugin loader it lists the plugins
// and starts BigTower; as the game it steps frames to the main menu, initialises a planetary and an
// interstellar station, prints their storage slot counts and quits. Each command-line argument is the
// GUID of another installed plugin. The config file lives under the working directory.
using System;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        var plugin = Load(args);
        ReachMainMenu();
        Console.WriteLine("planetary station: " + NewStation(1, false).storage.Length + " storage slots");
        Console.WriteLine("interstellar station: " + NewStation(2, true).storage.Length + " storage slots");
        UnityEngine.Object.Destroy(plugin);
    }

    /// <summary>As the loader: lists BigTower and the other plugins, then adds BigTower to a GameObject.</summary>
    public static BigTower.BigTower Load(params string[] otherPluginGuids)
    {
        foreach (var guid in otherPluginGuids)
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
        var info = new PluginInfo { Metadata = (BepInPlugin)Attribute.GetCustomAttribute(typeof(BigTower.BigTower), typeof(BepInPlugin)) };
        Chainloader.PluginInfos[info.Metadata.GUID] = info;
        var plugin = new GameObject("BepInEx_Manager").AddComponent<BigTower.BigTower>();
        info.Instance = plugin;
        return plugin;
    }

    /// <summary>As the game: the first frame, the end of preloading, and the frame on which the main menu is ready.</summary>
    public static void ReachMainMenu()
    {
        MonoBehaviour.StepFrame();
        VFPreload.InvokeOnLoadWorkEnded();
        MonoBehaviour.StepFrame();
    }

    public static StationComponent NewStation(int id, bool stellar)
    {
        var station = new StationComponent();
        station.Init(id, stellar);
        return station;
    }
}
