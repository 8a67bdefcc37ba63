// Stand-in for the BepInEx mod loader's config API (BepInEx.Configuration): an ini file of sections and
// keys, read when the ConfigFile is made and written by Save, through the ini-parser package.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using IniParser;
using IniParser.Model;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly IniData data;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            data = File.Exists(path) ? new FileIniDataParser().ReadFile(path) : new IniData();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The file's value wins over the default; one that does not parse as T gives the default, and
        /// either is clamped into the description's range.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var value = defaultValue;
            var text = data[section]?[key];
            try
            {
                if (text != null)
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception exception) when (exception is FormatException || exception is OverflowException)
            {
            }
            if (description.AcceptableValues != null)
                value = (T)description.AcceptableValues.Clamp(value);
            // Value is a plain auto-property in this stub, so a later assignment is not clamped.
            // BepInEx's ConfigEntry clamps each set value to its acceptable values and raises
            // SettingChanged.
            var entry = new ConfigEntry<T>(section, key, defaultValue, description) { Value = value };
            entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Nothing reaches the file until Save is called here. BepInEx's ConfigFile, with
        /// SaveOnConfigSet on by default, also saves after each Bind.
        /// </summary>
        public void Save()
        {
            var output = new IniData();
            foreach (var entry in entries)
            {
                output.Sections.AddSection(entry.Section);
                var key = new KeyData(entry.Key) { Value = Text(entry.BoxedValue) };
                key.Comments.Add(" " + entry.Description.Description);
                key.Comments.Add(" Default value: " + Text(entry.DefaultValue));
                output[entry.Section].AddKey(key);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            new FileIniDataParser().WriteFile(path, output, new UTF8Encoding(false));
        }

        private static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
        }

        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T min, T max)
        {
            this.min = min;
            this.max = max;
        }

        public override object Clamp(object value)
        {
            var typed = (T)value;
            return typed.CompareTo(min) < 0 ? min : typed.CompareTo(max) > 0 ? max : typed;
        }
    }
}
