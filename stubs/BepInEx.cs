// Stand-in for the mod loader's plug-in API (BepInEx): the plug-in attribute, the plug-in base
// class, a console log source and a settings file. Not the mod loader itself.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The settings file is placed under the current working directory; BepInEx puts it in
            // its own config folder under the game's root.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string GetSerialized();
        internal abstract void SetSerialized(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither saves the file nor raises an event; in BepInEx it fires
        /// SettingChanged and, while SaveOnConfigSet is on, which is its default, saves the file.
        /// </summary>
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }

        internal override string GetSerialized()
        {
            string text = Convert.ToString(Value, CultureInfo.InvariantCulture);
            return Value is bool ? text.ToLowerInvariant() : text;
        }

        // A value that does not parse leaves the entry as it was.
        internal override void SetSerialized(string text)
        {
            try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
        }
    }

    /// <summary>
    /// A settings file of sections and "key = value" lines. Lines that no Bind has claimed are
    /// kept as orphans and written back by Save.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Load();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        void Load()
        {
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// The value comes from the file when it holds the key, else from the default; binding a
        /// key twice returns the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var known)) return (ConfigEntry<T>)known;

            var entry = new ConfigEntry<T> { Definition = definition, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (OrphanedEntries.TryGetValue(definition, out var text))
            {
                entry.SetSerialized(text);
                OrphanedEntries.Remove(definition);
            }
            _entries[definition] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = _entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description)) text.Append("## ").Append(entry.Description).Append('\n');
                    // Only the description comment goes above each key here; BepInEx also writes
                    // the setting's type and its default value as comment lines, and puts a header
                    // naming the plug-in at the top of the file.
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerialized()).Append("\n\n");
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                    text.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
