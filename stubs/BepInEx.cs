// Stand-in for BepInEx, the loader of the plug-in: the plug-in attribute and base class, its logger
// and its config file (read on load, written on bind, on save and whenever a value is set, as the
// loader does by default). Chainloader is the loader's own part: a manager object kept across
// loads, with the plug-in component added to it.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        /// <summary>Loads the plug-in as the loader does, with its config files in the given folder.</summary>
        public static T Load<T>(string configFolder) where T : BaseUnityPlugin
        {
            Paths.ConfigPath = Directory.CreateDirectory(configFolder).FullName;
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            return ManagerObject.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub takes any pair of bounds, even a minimum above the maximum, unlike BepInEx,
        /// which throws an ArgumentException when the minimum is not lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; protected set; }
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract string GetSerializedValue();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
            file.entries.Add(this);
            Value = value;
        }
        public T Value
        {
            get => value;
            set
            {
                // In this stub, every set writes the file, even when the value does not change.
                // BepInEx instead ignores a set to an equal value and otherwise raises
                // SettingChanged before saving.
                this.value = Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
                ConfigFile.Save();
            }
        }
        public override string GetSerializedValue() => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        readonly Dictionary<string, string> stored = new();
        internal readonly List<ConfigEntryBase> entries = new();
        public string ConfigFilePath { get; }

        /// <summary>Reads the "[Section]" and "Key = value" lines the file holds.</summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is var at && at > 0)
                    stored[section + "\n" + line[..at].Trim()] = line[(at + 1)..].Trim();
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>Takes the value the file holds, else the default; setting it writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Stored text that does not convert to T makes this throw in this stub, unlike
            // BepInEx, which logs a warning and keeps the default value.
            var value = stored.TryGetValue(section + "\n" + key, out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            // Binding the same section and key again adds a second entry in this stub, unlike
            // BepInEx, which hands back the entry already bound for that key.
            return new ConfigEntry<T>(this, section, key, value, configDescription);
        }
        public void Save()
        {
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group) lines.AddRange(new[] { "", "## " + e.Description?.Description, e.Key + " = " + e.GetSerializedValue(), "" });
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
