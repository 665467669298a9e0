// Replacement for the BepInEx mod loader's plug-in API, which can't be had here: the plug-in
// attributes, BaseUnityPlugin with its Config and Logger, and a ConfigFile that really writes, reads
// and reloads its .cfg file (BepInEx/config/<GUID>.cfg under the working directory).
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }

        public string ProcessName { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();

        /// <summary>A text that does not parse as the setting's type leaves the value as it was.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T value, ConfigDescription description)
            : base(section, key, description)
        {
            Value = value;
        }

        public T Value { get; set; }

        public override string GetSerializedValue() =>
            Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);

        public override void SetSerializedValue(string value)
        {
            try { Value = (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> _fileValues;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            _fileValues = ReadFile();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Takes the file's value where it has one, else the default, and writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (_fileValues.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            _fileValues = ReadFile();
            foreach (ConfigEntryBase entry in _entries)
            {
                if (_fileValues.TryGetValue((entry.Section, entry.Key), out string text)) entry.SetSerializedValue(text);
            }
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }

        // Each bound entry under its [section], its description as "## " comment lines above it.
        private void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Section))
            {
                text.AppendLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine();
                    foreach (string line in entry.Description.Description.Split('\n'))
                        text.AppendLine("## " + line);
                    text.AppendLine($"{entry.Key} = {entry.GetSerializedValue()}");
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
