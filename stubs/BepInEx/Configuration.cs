// Stand-in for BepInEx.Configuration: a ConfigFile reads <guid>.cfg ([Section] / Key = Value) and Bind
// returns the saved value, else the default. Nothing is written. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigDefinition> keys = new List<ConfigDefinition>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                    saved[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ICollection<ConfigDefinition> Keys => keys.AsReadOnly();
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        /// <summary>
        /// Binding the same section and key again adds another key and a new entry here, whereas
        /// BepInEx gives back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = saved.TryGetValue(section + "\n" + key, out var text) ?
                (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture) : defaultValue;
            var entry = new ConfigEntry<T> { Definition = new ConfigDefinition(section, key),
                Description = new ConfigDescription(description), Value = value };
            keys.Add(entry.Definition);
            entries[entry.Definition] = entry;
            return entry;
        }
    }
}
