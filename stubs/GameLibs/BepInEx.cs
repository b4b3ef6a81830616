// Working replacement for BepInEx 5: the plugin attributes, BaseUnityPlugin with its Config and Logger, and a
// ConfigFile that reads and writes a real .cfg text file ([Section], ## description, Key = value).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub; BepInEx parses it into the attribute's
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are ignored here, so no dependency is checked; BepInEx does not load a
        /// plugin whose dependency is missing or too old.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The config file is BepInEx/config/GUID.cfg under the working folder.</summary>
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", info.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each line to standard output.</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition(string section, string key) : IEquatable<ConfigDefinition>
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// No check here that minValue is below maxValue; BepInEx's constructor throws
    /// ArgumentException when it is not.
    /// </summary>
    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value)
        {
            var typed = (T)value;
            return typed.CompareTo(MinValue) < 0 ? MinValue : typed.CompareTo(MaxValue) > 0 ? MaxValue : typed;
        }
    }

    public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; } = changedSetting;
    }

    public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, ConfigDescription description)
    {
        internal ConfigFile File { get; } = file;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description;
        public Type SettingType { get; } = settingType;
        public abstract object BoxedValue { get; set; }

        /// <summary>Sets a value read from the file, clamped, without raising SettingChanged.</summary>
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), description) => _value = Clamp(defaultValue);

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                File.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => _value!; set => Value = (T)value; }

        internal override void Load(string text) => _value = Clamp((T)(typeof(T).IsEnum
            ? Enum.Parse(typeof(T), text, true)
            : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)));

        private T Clamp(T value) => Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = [];
        // Values read from the file whose keys are not bound yet; a later Bind takes them.
        private readonly Dictionary<ConfigDefinition, string> _orphans = [];

        /// <summary>
        /// saveOnInit is ignored here; BepInEx writes the file at once when saveOnInit is true and
        /// no file exists.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (System.IO.File.Exists(configPath)) Read();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Any T is accepted here; BepInEx throws ArgumentException when it has no TOML converter
        /// for the type.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription ?? new ConfigDescription(string.Empty));
            if (_orphans.TryGetValue(configDefinition, out var text))
            {
                // A value that does not parse leaves the default, as an unreadable line would.
                try { entry.Load(text); }
                catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException or OverflowException) { }
                _orphans.Remove(configDefinition);
            }
            _entries[configDefinition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        public void Save()
        {
            var lines = _entries.Select(pair => (Definition: pair.Key, Text: Format(pair.Value.BoxedValue), pair.Value.Description.Description))
                .Concat(_orphans.Select(pair => (Definition: pair.Key, Text: pair.Value, Description: string.Empty)));
            var text = new StringBuilder();
            foreach (var section in lines.GroupBy(line => line.Definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var line in section.OrderBy(line => line.Definition.Key, StringComparer.Ordinal))
                {
                    // Only the description is written above a key here; BepInEx also writes
                    // comment lines with the setting type, default value and acceptable values.
                    if (line.Description.Length > 0) text.Append("## ").AppendLine(line.Description);
                    text.Append(line.Definition.Key).Append(" = ").AppendLine(line.Text).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0) _orphans[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        private static string Format(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
