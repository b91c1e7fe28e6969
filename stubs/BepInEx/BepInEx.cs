// Stand-in for BepInEx, the plug-in loader: the plug-in attribute, the plug-in's base class with
// its Logger and Config, the .cfg file and the log source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    // Set by the loader as it starts, before any plug-in.
    public static class Paths
    {
        public static string ConfigPath;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    // The settings of one plug-in, read from its .cfg file when it is made. A value in the file wins
    // over the default that Bind gives.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> inFile = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) inFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, where BepInEx returns
        /// the entry already bound. Bind also never saves the file, unlike BepInEx, which saves
        /// after binding when SaveOnConfigSet is on.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (inFile.TryGetValue((section, key), out var text)) e.BoxedValue = e.Parse(text);
            entries.Add(e);
            e.bound = true;
            return e;
        }

        public ConfigEntryBase this[string section, string key] => entries.First(e => e.Section == section && e.Key == key);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var w = new StreamWriter(path))
                foreach (var group in entries.GroupBy(e => e.Section))
                {
                    w.WriteLine($"[{group.Key}]");
                    w.WriteLine();
                    foreach (var e in group)
                    {
                        w.WriteLine($"## {e.Description}");
                        w.WriteLine($"# Default value: {ConfigEntryBase.Text(e.DefaultValue)}");
                        w.WriteLine($"{e.Key} = {e.GetSerializedValue()}");
                        w.WriteLine();
                    }
                }
        }

        internal void Changed(ConfigEntryBase e)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(e));
            Save();
        }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal bool bound;
        public ConfigFile ConfigFile { get; protected set; }
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// Convert.ChangeType handles only IConvertible types, so an enum setting throws here,
        /// unlike BepInEx's TomlTypeConverter, which parses enums by name.
        /// </summary>
        internal object Parse(string text) => Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
        internal static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        public string GetSerializedValue() => Text(BoxedValue);
        public void SetSerializedValue(string value) => BoxedValue = Parse(value);
    }

    // Setting Value to something new raises SettingChanged and saves the file.
    public class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (bound) ConfigFile.Changed(this);
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        /// <summary>
        /// Writes straight to the console, where BepInEx passes the event on to its registered log
        /// listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
