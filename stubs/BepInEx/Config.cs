// Stand-in for BepInEx's configuration: a ConfigFile per plugin, written as an .ini-like text file
// with every bound entry; a saved value that reads as the entry's type wins over the default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, object defaultValue, string description)
        {
            ConfigFile = configFile;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T value, string description)
            : base(configFile, definition, defaultValue, description)
        {
            this.value = value;
        }

        public T Value
        {
            get { return value; }
            set
            {
                // Every set saves the file here. BepInEx saves only while SaveOnConfigSet is on,
                // and it also raises SettingChanged, which this stub lacks.
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                    {
                        var split = line.IndexOf('=');
                        saved[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                    }
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key a second time adds another entry here, where
            // BepInEx hands back the entry already bound.
            var value = saved.TryGetValue((section, key), out var text) && TryRead(text, typeof(T), out var read) ? (T)read : defaultValue;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, value, description);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Definition.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var entry in section)
                {
                    if (!string.IsNullOrWhiteSpace(entry.Description)) text.AppendLine("## " + entry.Description.Trim());
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + Write(entry.DefaultValue));
                    text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object value)
        {
            if (value is Color c) return string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(f => ((int)Math.Round(Mathf.Clamp01(f) * 255f)).ToString("X2")));
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out var b)) value = b;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) value = f;
            else if (type == typeof(Color) && (text = text.TrimStart('#')).Length >= 6 && text.Length <= 8 && long.TryParse(text, NumberStyles.HexNumber, null, out _))
            {
                var bytes = Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToInt32(text.Substring(i * 2, 2), 16) / 255f).ToArray();
                value = new Color(bytes[0], bytes[1], bytes[2], bytes.Length > 3 ? bytes[3] : 1f);
            }
            return value != null;
        }
    }
}
