// Stand-in for BepInEx, the mod loader that loads this plug-in into the game: plug-in attributes,
// BaseUnityPlugin, the loaded plug-ins (Chainloader.PluginInfos, and Chainloader.Load doing the
// loader's part), Paths.ConfigPath, a ConfigFile that really reads and writes its .cfg file, and
// ManualLogSource, which prints each line with its level.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Here the path can be set and starts from the working folder. In BepInEx the loader sets
        /// it under the game's BepInEx folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // Info is always a new PluginInfo whose Instance stays null here, separate from the
            // one Chainloader.Load registers. In BepInEx the constructor reuses the registered
            // info for the plug-in's GUID.
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// The loader's part for one plug-in: its info is registered, then it is added to a game
        /// object of its own, which calls its Awake; Start follows on the first frame.
        /// </summary>
        public static BaseUnityPlugin Load(Type type)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            // No BepInDependency is checked here. The BepInEx chainloader skips a plug-in whose
            // hard dependency is missing and loads plug-ins in dependency order.
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            // Here each plug-in gets a game object of its own. BepInEx adds every plug-in to one
            // shared manager object.
            var plugin = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
            info.Instance = plugin;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// Here the line goes straight to the console. In BepInEx it becomes a log event that the
        /// registered listeners receive and may filter by level.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine(new LogEventArgs(data, level, this));
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) => Description = description ?? "";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        public string GetSerializedValue() => Serialize(BoxedValue);
        internal static string Serialize(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value)
        {
            try
            {
                // A value that fails to parse is dropped silently here. BepInEx also logs a
                // warning that names the setting.
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value.Trim(), true)
                    : SettingType == typeof(string) ? value
                    : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception) { /* an unreadable value keeps the current one, as BepInEx does */ }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => _value = defaultValue;

        public T Value
        {
            get => _value;
            set
            {
                // Unlike BepInEx, no acceptable-value range clamps the new value and no
                // SettingChanged event is raised here; only the save on set remains.
                if (Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A settings file: entries bound in code, plus values read from the file that no entry holds yet.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath; _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, new ConfigDescription(description));
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out var saved)) entry.SetSerializedValue(saved);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(key, out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        /// <summary>Reads the file again: bound entries take its values, the rest are kept for later binds.</summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split <= 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                var value = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).AppendLine()
                    .Append("## Plugin GUID: ").AppendLine(_owner.GUID).AppendLine();
            var rows = _entries.Select(e => (e.Key, Value: e.Value.GetSerializedValue(), Entry: e.Value))
                .Concat(_orphans.Select(o => (o.Key, o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var section in rows.GroupBy(r => r.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var row in section)
                {
                    if (row.Entry != null)
                    {
                        if (row.Entry.Description.Description.Length > 0) text.Append("## ").AppendLine(row.Entry.Description.Description.Replace("\n", "\n## "));
                        text.Append("# Setting type: ").AppendLine(row.Entry.SettingType.Name);
                        text.Append("# Default value: ").AppendLine(ConfigEntryBase.Serialize(row.Entry.DefaultValue));
                        if (row.Entry.SettingType.IsEnum) text.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(row.Entry.SettingType)));
                    }
                    text.Append(row.Key.Key).Append(" = ").AppendLine(row.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
