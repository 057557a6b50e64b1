// Stand-in for the BepInEx plugin loader: the plugin attributes, BaseUnityPlugin, the chainloader's
// plugin list, config files and log sources that BigTower uses. The host's part (the example and the
// tests) plays the loader: it fills Chainloader.PluginInfos and adds the plugin to a GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored here, so no dependency is recorded or checked. BepInEx stores
        /// them, and its chainloader uses them to order plugins and to skip a plugin whose hard
        /// dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            // The path here is relative to the working directory. BepInEx puts the file under its
            // own config folder instead.
            Config = new ConfigFile(Path.Combine(Path.Combine("BepInEx", "config"), metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The installed plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string section, string key), string> fileValues = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, string description, Func<object> value)> bound =
            new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// The value comes from the file when it holds the key and the acceptable values allow it,
        /// else the default; the file is then written with every bound entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (fileValues.TryGetValue((section, key), out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            // Here a value outside an AcceptableValueList falls back to the default. BepInEx
            // instead clamps it to the first value in the list.
            if (configDescription.AcceptableValues?.IsValid(entry.Value) == false) entry.Value = defaultValue;
            bound.Add((section, key, configDescription.Description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in bound.GroupBy(entry => entry.section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var entry in group)
                {
                    lines.Add("");
                    lines.AddRange(entry.description.Split('\n').Select(line => "# " + line));
                    lines.Add(entry.key + " = " + entry.value());
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] acceptableValues;

        public AcceptableValueList(params T[] acceptableValues) => this.acceptableValues = acceptableValues;

        public override bool IsValid(object value) => value is T typed && acceptableValues.Contains(typed);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine("[" + level + ": " + sourceName + "] " + data);
    }
}
