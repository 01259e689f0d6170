// Stand-in (working replacement) for BepInEx's ConfigFile: reads the plug-in's .cfg file
// ("[Section]" headers, "#" comment lines, "Key = Value"), gives bound entries their stored value,
// keeps unbound entries as orphans, and writes every entry back with its description, type,
// default and range. The file is saved when an entry the file lacked is bound and when a value changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file whose keys are not bound (yet), in file order.
        private readonly List<KeyValuePair<ConfigDefinition, string>> orphans = new List<KeyValuePair<ConfigDefinition, string>>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                orphans.RemoveAll(o => o.Key.Equals(definition));
                orphans.Add(new KeyValuePair<ConfigDefinition, string>(definition, line.Substring(equals + 1).Trim()));
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        // Binding a bound key again returns its entry. A stored value that does not parse as T
        // leaves the default.
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase bound = entries.Find(e => e.Definition.Equals(configDefinition));
            if (bound != null)
            {
                return bound as ConfigEntry<T> ?? throw new ArgumentException(
                    configDefinition + " is already bound as " + bound.SettingType.Name);
            }
            T value = defaultValue;
            int stored = orphans.FindIndex(o => o.Key.Equals(configDefinition));
            if (stored >= 0)
            {
                try { value = (T)ConfigEntryBase.FromText(orphans[stored].Value, typeof(T)); }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
                orphans.RemoveAt(stored);
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, value,
                configDescription ?? new ConfigDescription(""));
            entries.Add(entry);
            if (stored < 0) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) =>
            entries.RemoveAll(e => e.Definition.Equals(key)) + orphans.RemoveAll(o => o.Key.Equals(key)) > 0;

        // Sections in name order; in each, the bound entries in binding order, then the orphans.
        public void Save()
        {
            var text = new StringBuilder();
            var sections = entries.Select(e => e.Definition.Section).Concat(orphans.Select(o => o.Key.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                foreach (ConfigEntryBase entry in entries.Where(e => e.Definition.Section == section))
                {
                    text.AppendLine();
                    if (entry.Description.Description.Length > 0)
                    {
                        foreach (string line in entry.Description.Description.Split('\n'))
                            text.AppendLine("## " + line.TrimEnd('\r'));
                    }
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigEntryBase.ToText(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(entry.Definition.Key + " = " + ConfigEntryBase.ToText(entry.BoxedValue));
                }
                foreach (var orphan in orphans.Where(o => o.Key.Section == section))
                {
                    text.AppendLine();
                    text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                }
                text.AppendLine();
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
