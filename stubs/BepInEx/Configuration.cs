// Replacement for BepInEx's settings (BepInEx.Configuration): a plain text file of [Section] lines,
// '# description' lines and 'key = value' lines, with entries bound by the plugin and the text of
// entries not bound yet kept as orphans. Written from the plugin's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        bool reloading;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
        }

        public string ConfigFilePath { get; }

        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ICollection<ConfigDefinition> Keys => entries.Keys;

        /// <summary>
        /// An unbound key gives null here, unlike BepInEx, whose indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => entries.GetValueOrDefault(new ConfigDefinition(section, key));

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Returns the entry when it is bound already. A new entry takes the orphaned text of its key
        /// when there is one (the default when that text can't be read), raises SettingChanged and is saved.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(configDefinition, out var bound)) return (ConfigEntry<T>)bound;
            var value = OrphanedEntries.Remove(configDefinition, out var text) && TextForm.TryParse(text, typeof(T), configDefinition, out var read) ? (T)read : defaultValue;
            var entry = new ConfigEntry<T>(this, configDefinition, value, configDescription);
            entries.Add(configDefinition, entry);
            OnSettingChanged(entry);
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = entries.GetValueOrDefault(configDefinition) as ConfigEntry<T>;
            return entry != null;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (!reloading) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        /// <summary>
        /// Writes the bound entries and the orphans, sections and keys in order.
        /// </summary>
        public void Save()
        {
            var all = entries.Values.Select(e => (e.Definition, Text: e.GetSerializedValue(), e.Description?.Description))
                .Concat(OrphanedEntries.Select(o => (Definition: o.Key, Text: o.Value, Description: (string)null)));
            var lines = new List<string>();
            foreach (var section in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");
                foreach (var entry in section.OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    // Only the description is written, as one '# ' line. BepInEx writes
                    // descriptions as '## ' lines and adds setting type and default value lines.
                    if (!string.IsNullOrEmpty(entry.Description)) lines.Add("# " + entry.Description);
                    lines.Add($"{entry.Definition.Key} = {entry.Text}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        /// <summary>
        /// Reads the file again: bound entries take its values, the other keys become orphans.
        /// </summary>
        public void Reload()
        {
            reloading = true;
            try
            {
                OrphanedEntries.Clear();
                var section = "";
                foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    if (line.StartsWith("#") || !line.Contains('=')) continue;
                    var pair = line.Split('=', 2);
                    var definition = new ConfigDefinition(section, pair[0].Trim());
                    if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(pair[1].Trim());
                    else OrphanedEntries[definition] = pair[1].Trim();
                }
            }
            finally
            {
                reloading = false;
            }
        }
    }

    /// <summary>
    /// No check of the section and key text is made here. BepInEx's ConfigDefinition rejects names
    /// holding characters such as '=' or '[', or with whitespace at either end.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public abstract Type SettingType { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TextForm.Write(BoxedValue);

        /// <summary>
        /// Text that can't be read is ignored with a warning.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            if (TextForm.TryParse(value, SettingType, Definition, out var read)) BoxedValue = read;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T value, ConfigDescription description)
            : base(configFile, definition, description)
        {
            typedValue = Clamp(value);
        }

        public override Type SettingType => typeof(T);

        /// <summary>
        /// A new value is held to the acceptable range; a change raises SettingChanged and saves.
        /// </summary>
        public T Value
        {
            get => typedValue;
            set
            {
                value = Clamp(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        T Clamp(T value) => Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>
    /// A main key and modifiers; its text form is 'LeftControl + LeftShift', or 'None' when unset.
    /// </summary>
    public struct KeyboardShortcut
    {
        readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        /// <summary>
        /// Only the main key and the listed modifiers are checked. BepInEx's KeyboardShortcut also
        /// answers false when another modifier key outside the shortcut is held.
        /// </summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Prepend(MainKey));

        public static KeyboardShortcut Deserialize(string text)
        {
            // Text that is not a key name throws here, so through TextForm.TryParse the setting
            // keeps its value with a warning. BepInEx's Deserialize logs an error and gives an
            // empty shortcut instead.
            var keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override int GetHashCode() => MainKey.GetHashCode();
    }

    /// <summary>
    /// The text form of a setting's value in the file.
    /// </summary>
    static class TextForm
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            Vector2 v => FormattableString.Invariant($"{v.x}, {v.y}"),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        public static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Vector2))
            {
                var xy = text.Split(',');
                return new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
            }
            throw new NotSupportedException("No text form for " + type);
        }

        /// <summary>
        /// As Parse; text that can't be read is logged as a warning and answers false.
        /// </summary>
        public static bool TryParse(string text, Type type, ConfigDefinition definition, out object value)
        {
            try
            {
                value = Parse(text, type);
                return true;
            }
            catch (Exception e) when (!(e is NotSupportedException))
            {
                log.LogWarning($"Setting {definition}: value '{text}' can't be read and is ignored ({e.Message})");
                value = null;
                return false;
            }
        }
    }
}
