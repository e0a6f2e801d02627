// Stand-in for BepInEx, the mod loader: plugin attributes, the plugin base class, its config file
// (a plain "[Section]" / "Key = value" text file) and its log, written to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub; BepInEx keeps it as the attribute's
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is dropped here, so no dependency is checked, unlike BepInEx.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) => this.sourceName = sourceName;
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        /// <summary>
        /// Acceptable values are ignored here; BepInEx keeps them and clamps set values to them.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags) =>
            (Description, Tags) = (description, tags);

        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile config;
        internal string section, key;
        internal ConfigDescription description;

        /// <summary>The value as the file holds it, numbers in the invariant culture.</summary>
        internal abstract string Text { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        /// <summary>Saves the file on each set when the file's SaveOnConfigSet is on.</summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                if (config.SaveOnConfigSet) config.Save();
            }
        }

        internal override string Text
        {
            get => Convert.ToString(value, CultureInfo.InvariantCulture);
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        internal readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>Reads the file's values when it exists; they are given to entries as they are bound.</summary>
        public ConfigFile(string path)
        {
            this.path = path;
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : new string[0])
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Split('=', 2) is [var key, var value])
                    fileValues[(section, key.Trim())] = value.Trim();
            }
        }

        /// <summary>
        /// Off by default in this stub; BepInEx starts it on, so there binds and sets save unless
        /// it is turned off.
        /// </summary>
        public bool SaveOnConfigSet { get; set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { config = this, section = section, key = key, description = configDescription };
            // Binding a section and key again adds a second entry here; BepInEx returns the entry
            // already bound.
            entries.Add(entry);
            if (fileValues.TryGetValue((section, key), out var text)) entry.Text = text;
            else entry.Value = defaultValue;
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.section).SelectMany(s => s
                .SelectMany(e => new[] { "", $"## {e.description.Description}", $"{e.key} = {e.Text}" })
                .Prepend($"[{s.Key}]").Append("")));
        }
    }
}
