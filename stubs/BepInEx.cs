/*
 * Stand-in for the mod loader (BepInEx 6 for IL2CPP games): the plug-in attribute, the plug-in
 * base class with its log and settings file, the settings types and the log source. Written for
 * this project from the plug-in's calls; not the loader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>
    /// The loader creates the plug-in, which gives it a log named after it and its settings file
    /// BepInEx/config/GUID.cfg under the game folder, then calls Load.
    /// </summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            // This stub takes the game folder from the current directory. The loader uses its own
            // config path, which doesn't depend on the working directory.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);
        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value) =>
            MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;

        internal override string Describe() =>
            FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            (Description, AcceptableValues) = (description, acceptableValues);
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal object Default;
        internal ConfigDescription Description;
        internal abstract object Boxed { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_Value;

        /// <summary>A value set here is clamped to the setting's range.</summary>
        public T Value
        {
            get => m_Value;
            // Setting a value here only stores it. BepInEx also raises SettingChanged and, with
            // SaveOnConfigSet on as it is by default, saves the file.
            set => m_Value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal override object Boxed => m_Value;
    }

    /// <summary>
    /// The settings file: "[Section]" headers and "Key = Value" lines. A setting that the file
    /// holds is read from it; when one is missing, the file is written with every bound setting.
    /// </summary>
    public class ConfigFile
    {
        private readonly string m_Path;
        private readonly Dictionary<(string, string), string> m_Raw = [];
        private readonly List<ConfigEntryBase> m_Entries = [];

        public ConfigFile(string path)
        {
            m_Path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.Contains('='))
                    m_Raw[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call makes a new entry. BepInEx instead hands back the entry already bound for that
        /// section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Default = defaultValue, Description = configDescription };
            m_Entries.Add(entry);
            if (m_Raw.TryGetValue((section, key), out var raw))
            {
                try { entry.Value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { entry.Value = defaultValue; }
                return entry;
            }
            entry.Value = defaultValue;
            m_Raw[(section, key)] = Text(defaultValue);
            Save();
            return entry;
        }

        private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>Writes every bound setting with its description and default, and keeps the file's other values.</summary>
        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in m_Raw.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section}]").AppendLine();
                foreach (var ((s, key), raw) in m_Raw.Where(r => r.Key.Item1 == section))
                {
                    var entry = m_Entries.FirstOrDefault(e => e.Section == s && e.Key == key);
                    if (entry != null)
                    {
                        text.AppendLine("## " + entry.Description.Description);
                        text.AppendLine("# Setting type: " + entry.Default.GetType().Name);
                        text.AppendLine("# Default value: " + Text(entry.Default));
                        if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.Describe());
                    }
                    text.AppendLine($"{key} = {(entry != null ? Text(entry.Boxed) : raw)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_Path));
            File.WriteAllText(m_Path, text.ToString());
        }
    }
}
