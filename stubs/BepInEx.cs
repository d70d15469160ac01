// Stand-in for the BepInEx mod loader: a plain replacement written from what src/ calls, not the
// loader. A plug-in gets a console logger and a settings file named after its BepInPlugin
// attribute; the settings file is really read and written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;

        public string ProcessName { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;

        public string IncompatibilityGUID { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game's folder, which is the current directory.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var plugin = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().Name} has no BepInPlugin attribute.");
            Logger = new ManualLogSource(plugin.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, plugin.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub takes any pair of bounds without a check, unlike BepInEx, which throws an
        /// ArgumentException when minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription? description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription? Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Sets the value from its text in the file: invariant culture, enums by name.</summary>
        public void SetSerializedValue(string text) => BoxedValue = Parse(text.Trim(), SettingType);

        public string GetSerializedValue() => BoxedValue switch
        {
            bool value => value ? "true" : "false",
            IFormattable value => value.ToString(null, CultureInfo.InvariantCulture),
            var value => value.ToString(),
        };

        /// <summary>
        /// In this stub, text that does not parse throws out of SetSerializedValue, so callers must
        /// catch it; BepInEx's SetSerializedValue logs a warning and keeps the current value
        /// instead.
        /// </summary>
        private static object Parse(string text, Type type)
        {
            if (type == typeof(bool))
                return bool.Parse(text);
            if (type.IsEnum)
            {
                if (!Enum.IsDefined(type, text))
                    throw new FormatException($"'{text}' is not one of {string.Join(", ", Enum.GetNames(type))}.");
                return Enum.Parse(type, text);
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription? description)
            : base(file, section, key, description)
        {
            value = Clamp(defaultValue);
        }

        public event EventHandler? SettingChanged;

        public override Type SettingType => typeof(T);

        public T Value
        {
            get => value;
            set
            {
                var clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, this.value))
                    return;
                this.value = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => value!;
            set => Value = (T)value;
        }

        private T Clamp(T candidate) =>
            Description?.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate!);
    }

    /// <summary>
    /// A settings file of [Section] headers, "## description" lines and "Key = Value" lines. Values
    /// read from the file and not bound yet are kept and written back on save.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                Read();
            if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            // Binding a section and key that is already bound makes a second entry here, unlike
            // BepInEx, which returns the entry already bound under that definition.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (fileValues.TryGetValue((section, key), out var text))
            {
                // A value that does not parse keeps the default, as an unreadable line would.
                try { entry.SetSerializedValue(text); }
                catch (Exception exception) when (exception is FormatException || exception is InvalidCastException || exception is OverflowException) { }
            }

            entries.Add(entry);
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The bound entry with this key, in any section; for a settings menu.</summary>
        public ConfigEntryBase? Find(string key) => entries.FirstOrDefault(entry => entry.Key == key);

        public void Save()
        {
            foreach (var entry in entries)
                fileValues[(entry.Section, entry.Key)] = entry.GetSerializedValue();

            var text = new StringBuilder();
            foreach (var section in fileValues.Keys.Select(name => name.Section).Distinct())
            {
                text.Append('[').Append(section).AppendLine("]");
                foreach (var name in fileValues.Keys.Where(name => name.Section == section))
                {
                    text.AppendLine();
                    // Only the description is written above a value; BepInEx also writes comment
                    // lines for the setting's type, its default value and its acceptable values.
                    var description = entries.FirstOrDefault(entry => entry.Section == section && entry.Key == name.Key)?.Description;
                    if (description != null)
                        text.Append("## ").AppendLine(description.Description);
                    text.Append(name.Key).Append(" = ").AppendLine(fileValues[name]);
                }

                text.AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void Read()
        {
            var section = string.Empty;
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0)
                    fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }
}
