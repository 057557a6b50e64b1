using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Xunit;

// Each session sets the working directory and the game's statics, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One game session in a new AppDomain, run in a new working directory with the console captured.
/// The session stores what the test asserts on in Results; the test reads the copy that Run returns.
/// </summary>
internal static class GameSession
{
    internal const string ConfigPath = "BepInEx/config/com.jalnomex.dsp.bigtower.cfg";
    internal static readonly Dictionary<string, object> Results = new Dictionary<string, object>();
    private static StringWriter log;

    internal static object Arg => AppDomain.CurrentDomain.GetData("arg");

    internal static Dictionary<string, object> Run(CrossAppDomainDelegate session, string config = null, object arg = null)
    {
        var directory = Path.Combine(Path.GetTempPath(), "bigtower-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(directory, "BepInEx", "config"));
        if (config != null) File.WriteAllText(Path.Combine(directory, ConfigPath), config);
        Environment.CurrentDirectory = directory;
        var domain = AppDomain.CreateDomain(directory, null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.SetData("arg", arg);
            domain.DoCallBack(() => Console.SetOut(log = new StringWriter()));
            domain.DoCallBack(session);
            domain.DoCallBack(() =>
            {
                Results["log"] = log.ToString();
                AppDomain.CurrentDomain.SetData("results", Results);
            });
            return (Dictionary<string, object>)domain.GetData("results");
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    /// <summary>The plugin started and the main menu reached, as the example does it.</summary>
    internal static void Start(params string[] otherPluginGuids)
    {
        Program.Load(otherPluginGuids);
        Program.ReachMainMenu();
    }

    internal static string[] PatchedMethods()
    {
        var names = new List<string>();
        foreach (var method in Harmony.GetAllPatchedMethods())
            if (Harmony.GetPatchInfo(method).Owners.Count > 0) names.Add(method.DeclaringType.Name + "." + method.Name);
        names.Sort();
        return names.ToArray();
    }

    internal static int Count(string text, string part)
    {
        int count = 0;
        for (int at = text.IndexOf(part); at >= 0; at = text.IndexOf(part, at + 1)) count++;
        return count;
    }
}
