// Stands in for part of BepInEx (BepInEx.Configuration: the .cfg file and its entries), written for this project.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file in BepInEx's plain form: "[Section]" headers, "## description" and "# ..." comments,
    /// "Key = value" lines. Values in the file that no Bind has claimed yet are kept and written back.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Raised after any entry's value changed, after the entry's own SettingChanged.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            var old = entries.FirstOrDefault(e => e.Definition.Equals(configDefinition));
            if (old != null)
            {
                if (old is ConfigEntry<T> same) return same;
                throw new ArgumentException("Setting " + configDefinition + " is already bound with type " + old.SettingType.Name + ".");
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries.Add(entry);
            string text;
            if (orphans.TryGetValue(configDefinition, out text))
            {
                orphans.Remove(configDefinition);
                entry.SetSerializedValue(text);
            }
            Save();
            return entry;
        }

        /// <summary>Reads the file again. Entries whose value changed raise SettingChanged once all are read.</summary>
        public void Reload()
        {
            var read = new List<KeyValuePair<ConfigDefinition, string>>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                read.Add(new KeyValuePair<ConfigDefinition, string>(
                    new ConfigDefinition(section, line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim()));
            }
            orphans.Clear();
            var changed = new List<ConfigEntryBase>();
            foreach (var kv in read)
            {
                var entry = entries.FirstOrDefault(e => e.Definition.Equals(kv.Key));
                if (entry == null) orphans[kv.Key] = kv.Value;
                else if (entry.SetSerializedValue(kv.Value) && !changed.Contains(entry)) changed.Add(entry);
            }
            // A clamped value goes back into the file.
            if (changed.Count > 0) Save();
            foreach (var entry in changed) OnSettingChanged(entry, false);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version)
                  .Append("\n## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            var lines = entries.Select(e => new { e.Definition, Entry = e, Text = e.GetSerializedValue() })
                .Concat(orphans.Select(o => new { Definition = o.Key, Entry = (ConfigEntryBase)null, Text = o.Value }));
            foreach (var group in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var l in group)
                {
                    if (l.Entry != null) l.Entry.WriteComments(sb);
                    sb.Append(l.Definition.Key).Append(" = ").Append(l.Text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase entry, bool save)
        {
            if (save) Save();
            var args = new SettingChangedEventArgs(entry);
            entry.RaiseSettingChanged(args);
            SettingChanged?.Invoke(this, args);
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Check(section, "section", '\n', '\r', '[', ']');
            Check(key, "key", '\n', '\r', '=', '[', ']');
            Section = section.Trim();
            Key = key.Trim();
        }

        static void Check(string s, string what, params char[] bad)
        {
            if (s == null) throw new ArgumentNullException(what);
            if (s.Trim().Length == 0 || s.IndexOfAny(bad) >= 0)
                throw new ArgumentException("Invalid config " + what + ": \"" + s + "\"");
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override int GetHashCode() { return Section.GetHashCode() * 31 + Key.GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// In this stub the tags are accepted but dropped. BepInEx's ConfigDescription keeps them
        /// and exposes them through its Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values of " + definition + " are not of type " + settingType.Name + ".");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }

        /// <summary>Sets the value from file text without events; reports whether it changed.</summary>
        internal bool SetSerializedValue(string value)
        {
            object parsed;
            try { parsed = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
                return false;
            }
            return SetSilently(parsed);
        }

        /// <summary>Stores the clamped value without events; returns whether it changed.</summary>
        internal abstract bool SetSilently(object value);
        internal abstract void RaiseSettingChanged(SettingChangedEventArgs args);

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        internal void WriteComments(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                sb.Append("## ").Append(Description.Description.Replace("\r", "").Replace("\n", "\n## ")).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null) sb.Append("# ").Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T current;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            current = (T)ClampValue(defaultValue);
        }

        /// <summary>Raised with a SettingChangedEventArgs when Value changes.</summary>
        public event EventHandler SettingChanged;

        /// <summary>Setting clamps; a change saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get { return current; }
            set { if (SetSilently(value)) ConfigFile.OnSettingChanged(this, true); }
        }

        public override object BoxedValue
        {
            get { return Value; }
        }

        internal override bool SetSilently(object newValue)
        {
            var v = (T)ClampValue(newValue);
            if (Equals(current, v)) return false;
            current = v;
            return true;
        }

        internal override void RaiseSettingChanged(SettingChangedEventArgs args) { SettingChanged?.Invoke(this, args); }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
                + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
        }
    }

    /// <summary>Turns setting values into the file's text and back, in the invariant culture.</summary>
    internal static class TomlTypeConverter
    {
        public static bool CanConvert(Type t)
        {
            return t == typeof(string) || t.IsEnum || t == typeof(KeyboardShortcut) || t.IsPrimitive || t == typeof(decimal);
        }

        public static string ConvertToString(object value, Type t)
        {
            if (t == typeof(string)) return Escape((string)value ?? "");
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string text, Type t)
        {
            if (t == typeof(string)) return Unescape(text);
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
