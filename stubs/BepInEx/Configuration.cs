// Stand-in for BepInEx's configuration: typed settings bound to a .cfg file in BepInEx's text format ([Section],
// "Key = Value", # comments), saved whenever a setting is added or changed. Converts only bool, int, float, string,
// enums and KeyboardShortcut; has no string escaping, file watching, Reload/ConfigReloaded or custom converters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object m_lock = new object();
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> m_entries = new();
        private readonly List<ConfigEntryBase> m_bindOrder = new();   // entries are written in the order bound

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Load();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        // Values read from the file that no Bind has claimed yet; kept so that saving does not lose them.
        protected Dictionary<(string Section, string Key), string> OrphanedEntries { get; } = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// BepInEx throws an ArgumentException here when T has no type converter; this stub binds
        /// any T, writes it with ToString and never reads it back from the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            lock (m_lock)
            {
                if (m_entries.TryGetValue((section, key), out ConfigEntryBase existing))
                {
                    return (ConfigEntry<T>)existing;
                }
                var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
                if (OrphanedEntries.Remove((section, key), out string text)) entry.LoadText(text);
                m_entries.Add((section, key), entry);
                m_bindOrder.Add(entry);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (m_lock)
            {
                var text = new StringBuilder();
                IEnumerable<string> sections = m_bindOrder.Select(e => e.Definition.Section)
                    .Concat(OrphanedEntries.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    text.Append('[').Append(section).AppendLine("]").AppendLine();
                    foreach (ConfigEntryBase entry in m_bindOrder.Where(e => e.Definition.Section == section))
                    {
                        entry.WriteComments(text);
                        text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                    }
                    foreach (KeyValuePair<(string Section, string Key), string> orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                        text.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
                }
                string folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        /// <summary>
        /// BepInEx's ConfigFile also raises its own SettingChanged event for every changed entry;
        /// this stub has no such event and only saves.
        /// </summary>
        internal void OnEntryChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        // Only run from the constructor, so every value read becomes an orphan until a Bind claims it.
        private void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;   // not a setting; ignored like BepInEx does
                OrphanedEntries[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }

    /// <summary>
    /// BepInEx's ConfigDefinition throws on null and on sections or keys holding characters such as
    /// '=', brackets or line breaks, and it compares by value; this stub does neither.
    /// </summary>
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// BepInEx throws ArgumentNullException for a null description and also takes tags; here
        /// null becomes empty text and there are no tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    // The untyped side of an entry, which is all the file needs for saving.
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract string GetSerializedValue();

        internal void WriteComments(StringBuilder text)
        {
            if (Description.Description.Length > 0)
            {
                foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
                    text.Append("## ").AppendLine(line);
            }
            text.Append("# Setting type: ").AppendLine(SettingType.Name);
            text.Append("# Default value: ").AppendLine(ValueText.Write(DefaultValue));
            // For a [Flags] enum BepInEx adds a line saying several values can be set at once,
            // separated by commas; this stub writes only the names.
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) text.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            m_value = Sanitize(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                T accepted = Sanitize(value);
                if (EqualityComparer<T>.Default.Equals(accepted, m_value)) return;
                m_value = accepted;
                ConfigFile.OnEntryChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string GetSerializedValue() => ValueText.Write(m_value);

        // Takes the file's value quietly: the entry has not been handed out yet, so nobody listens, and Bind saves.
        internal void LoadText(string text)
        {
            if (ValueText.TryRead(text, typeof(T), out object value)) m_value = Sanitize((T)value);
        }

        private T Sanitize(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            if (acceptable == null || acceptable.IsValid(value)) return value;
            // BepInEx clamps through the acceptable values alone, so a value outside a list
            // becomes the list's first member; here it becomes the default when the default is in
            // the list.
            if (acceptable.PrefersDefault && acceptable.IsValid(DefaultValue)) return (T)DefaultValue;
            return (T)acceptable.Clamp(value);
        }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();

        // A list has no "nearest" member, so an invalid value falls back to the entry's default instead.
        internal virtual bool PrefersDefault => false;
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws when minValue is greater than maxValue; this stub accepts that range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => value is T && MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + ValueText.Write(MinValue) + " to " + ValueText.Write(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// BepInEx throws for a null or empty list; this stub accepts both.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ValueText.Write(a)));
        internal override bool PrefersDefault => true;
    }

    // A key plus the modifier keys held with it; written as "F8 + LeftControl", or "Not set" when there is no key.
    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // No repeats or stray keys, so equal shortcuts compare and print equal; no key means no modifiers either.
            m_modifiers = mainKey == KeyCode.None || modifiers == null ? Array.Empty<KeyCode>()
                : modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => Array.AsReadOnly(m_modifiers ?? Array.Empty<KeyCode>());

        // True only in the frame the main key goes down, and only while every modifier is held.
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            // BepInEx also returns false while any other modifier key outside the shortcut is
            // held; this stub checks only the shortcut's own keys.
            return Modifiers.All(Input.GetKey);
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Prepend(MainKey));

        // False for unknown key names, so a typo in the file keeps the setting's default instead of unbinding it.
        internal static bool TryParse(string text, out KeyboardShortcut shortcut)
        {
            shortcut = Empty;
            text = text?.Trim() ?? "";
            if (text.Length == 0 || text.Equals("Not set", StringComparison.OrdinalIgnoreCase)) return true;
            var keys = new List<KeyCode>();
            foreach (string part in text.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key) || !Enum.IsDefined(key)) return false;
                keys.Add(key);
            }
            shortcut = new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            return true;
        }

        public bool Equals(KeyboardShortcut other)
            => MainKey == other.MainKey && Modifiers.Count() == other.Modifiers.Count() && !Modifiers.Except(other.Modifiers).Any();

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, m) => hash ^ ((int)m * 397));
    }

    // Text form of setting values, the same both ways and independent of the user's culture.
    internal static class ValueText
    {
        public static string Write(object value)
        {
            if (value is bool flag) return flag ? "true" : "false";
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);   // shortest round-trip for float
            return value?.ToString() ?? "";
        }

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            text = text.Trim();
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out bool flag)) value = flag;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int whole)) value = whole;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float real) && float.IsFinite(real)) value = real;
            else if (type == typeof(KeyboardShortcut) && KeyboardShortcut.TryParse(text, out KeyboardShortcut shortcut)) value = shortcut;
            else if (type.IsEnum && Enum.TryParse(type, text, true, out object named)
                && (Enum.IsDefined(type, named) || type.IsDefined(typeof(FlagsAttribute), false))) value = named;
            return value != null;
        }
    }
}
