// Stand-in for BepInEx 5, the plug-in loader: the plugin attributes, BaseUnityPlugin with its Logger
// and Config, ManualLogSource writing to the console, and ConfigFile keeping settings in
// BepInEx/config/<GUID>.cfg below the working folder, where users edit them.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            this.MinimumDependencyVersion = MinimumDependencyVersion;
        }

        public string DependencyGUID { get; }
        public string MinimumDependencyVersion { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx builds this path from the game's root folder, not the current working directory,
        /// so this stub follows wherever the process was started.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Setting Value only changes this object and writes nothing to the file, unlike BepInEx,
        /// whose entries save their file on change by default.
        /// </summary>
        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        private readonly List<(string Section, string Key, string Description, string Value)> entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = string.Empty, description = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.StartsWith("## ")) description = line.Substring(3);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    entries.Add((section, line.Substring(0, split).Trim(), description, line.Substring(split + 1).Trim()));
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Returns the value set in the file, or writes the default with its description there. A
        /// value that does not read as T gives the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int index = entries.FindIndex(e => e.Section == section && e.Key == key);
            if (index < 0)
            {
                entries.Add((section, key, description, Convert.ToString(defaultValue, CultureInfo.InvariantCulture)));
                Save();
                return new ConfigEntry<T>(defaultValue);
            }
            try
            {
                // An enum T throws InvalidCastException here, which is not caught, because
                // Convert.ChangeType cannot turn a string into an enum. BepInEx reads enum
                // settings by name.
                return new ConfigEntry<T>((T)Convert.ChangeType(entries[index].Value, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
                return new ConfigEntry<T>(defaultValue);
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            List<string> lines = new();
            foreach (IGrouping<string, (string Section, string Key, string Description, string Value)> group in entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add(string.Empty);
                foreach ((string _, string key, string description, string value) in group)
                {
                    lines.Add("## " + description);
                    lines.Add($"{key} = {value}");
                    lines.Add(string.Empty);
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
