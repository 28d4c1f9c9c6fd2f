// Replacement for the plug-in loader's parts that the plug-in uses (BepInEx): the plug-in attribute
// and base class, the config file with its entries, and the log. Values really come from and go to
// the config file, kept as "[Section]" and "key = value" lines.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal init; }
        public ConfigDescription Description { get; internal init; }
        internal abstract string GetSerializedValue();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }

                _value = value;
                _file.OnSettingChanged(this);
            }
        }

        internal override string GetSerializedValue() => Convert.ToString(_value, CultureInfo.InvariantCulture);

        /// <summary>Text that does not parse as T leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
            }
            catch (FormatException)
            {
            }
        }
    }

    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no entry has taken yet; saved as they are.
        private readonly Dictionary<ConfigDefinition, string> _stored = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string line in File.ReadLines(configPath).Select(text => text.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                }
                else if (!line.StartsWith('#') && equals > 0)
                {
                    _stored[new ConfigDefinition(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
                }
            }
        }

        public event EventHandler SettingChanged;

        /// <summary>A value stored in the file for this key is taken over, once.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(this, defaultValue) { Definition = definition, Description = configDescription };
            if (_stored.Remove(definition, out string text))
            {
                entry.SetSerializedValue(text);
            }

            _entries[definition] = entry;
            Save();
            return entry;
        }

        public void Remove(ConfigDefinition key)
        {
            _entries.Remove(key);
            Save();
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (_entries.ContainsKey(entry.Definition))
            {
                Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Save()
        {
            var lines = new List<string>();
            var values = _entries.Values.Select(entry => (entry.Definition, entry.Description?.Description, Text: entry.GetSerializedValue()))
                .Concat(_stored.Select(pair => (Definition: pair.Key, Description: (string)null, Text: pair.Value)));
            foreach (var section in values.GroupBy(value => value.Definition.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (var value in section)
                {
                    if (value.Description != null)
                    {
                        lines.Add("## " + value.Description);
                    }

                    lines.Add($"{value.Definition.Key} = {value.Text}");
                }

                lines.Add(string.Empty);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{_sourceName}] {data}");
    }
}
