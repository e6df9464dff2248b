// Stand-in for the mod loader (BepInEx): the plug-in attribute and base class, a logger that writes to
// standard output, and a config file kept for real at BepInEx/config/<GUID>.cfg under the working folder.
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
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// The version argument is dropped here, while the BepInEx attribute parses it and keeps it
        /// as its Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) => _source = source;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_source}] {data}");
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
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// No check on the bounds is made here, while BepInEx throws an ArgumentException when the
        /// minimum is not lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        internal abstract string Serialized { get; set; }
        internal abstract string DefaultSerialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal T Default;

        // an edited value outside the entry's range is clamped into it
        public T Value
        {
            get => _value;
            // Setting the value here neither raises a change event nor saves the file. In BepInEx
            // it raises SettingChanged and, because SaveOnConfigSet is on by default, writes the
            // file again.
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal override string Serialized
        {
            get => Write(_value);
            set => Value = (T)Read(value);
        }

        internal override string DefaultSerialized => Write(Default);

        private static string Write(T v) => v switch
        {
            Color c => string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(f => ((int)Math.Round(f * 255f)).ToString("X2"))),
            float f => f.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            _ => v.ToString(),
        };

        private static object Read(string s)
        {
            if (typeof(T) == typeof(Color))
                return new Color(Byte(s, 0), Byte(s, 2), Byte(s, 4), s.Length >= 8 ? Byte(s, 6) : 1f);
            if (typeof(T).IsEnum) return Enum.Parse(typeof(T), s, true);
            return Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
        }

        private static float Byte(string s, int at) => int.Parse(s.Substring(at, 2), NumberStyles.HexNumber) / 255f;
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> _file = new Dictionary<string, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // the file's value where it has one, else the default; the file is written again with every entry
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding a section and key that are already bound adds a second entry here, while
            // BepInEx returns the entry it already holds for them.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Default = defaultValue };
            entry.Value = defaultValue;
            _entries.Add(entry);
            Apply(entry);
            Save();
            return entry;
        }

        // rereads the file into the entries already bound
        public void Reload()
        {
            _file = new Dictionary<string, string>();
            if (File.Exists(ConfigFilePath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                        _file[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            _entries.ForEach(Apply);
        }

        private void Apply(ConfigEntryBase entry)
        {
            if (!_file.TryGetValue(entry.Section + "." + entry.Key, out string text)) return;
            try
            {
                entry.Serialized = text;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                // an unreadable value leaves the entry as it was
            }
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in group)
                {
                    text.Append("## ").AppendLine(e.Description.Description)
                        .Append("# Default value: ").AppendLine(e.DefaultSerialized)
                        .Append(e.Key).Append(" = ").AppendLine(e.Serialized).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
