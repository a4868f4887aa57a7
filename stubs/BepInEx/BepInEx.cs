// Small working replacement for BepInEx's plug-in API: the plug-in base class with its settings
// file and log, the plug-in attributes, a settings file in a plain [Section] / Key = value format,
// and a log source that prints to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>
    /// The plug-in's Info and Logger source name come only from its BepInPlugin attribute here.
    /// BepInEx also fills in Info, the plug-in's metadata, which this stub lacks.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // The settings file is BepInEx/config/GUID.cfg under the current folder.
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub. BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped here, so nothing orders or checks plug-ins by them. BepInEx's
        /// loader sorts plug-ins by their dependencies and skips one whose hard dependency is
        /// missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is dropped here. BepInEx skips a plug-in whose BepInProcess names don't
        /// include the running game's process.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        /// <summary>
        /// No check on the names in this stub. BepInEx throws on a section or key holding
        /// characters its file format can't hold, such as newlines or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public string Section { get; }
        public string Key { get; }

        public override bool Equals(object obj) { return obj is ConfigDefinition d && d.Section == Section && d.Key == Key; }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        internal string Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, string description, T value)
        {
            _file = file;
            Definition = definition;
            Description = description;
            _value = value;
        }

        public event EventHandler SettingChanged;

        // A new value is written to the file at once, then announced.
        public T Value
        {
            get { return _value; }
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text
        {
            get { return _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture); }
            set { _value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file that no entry is bound to yet; they are written back as they are.
        readonly Dictionary<ConfigDefinition, string> _stored = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0)
                    _stored[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        // Gives the entry with the stored value, else the default, and writes the file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(this, definition, description, defaultValue);
            if (_stored.TryGetValue(definition, out string text)) entry.Text = text;
            _stored.Remove(definition);
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Drops the entry and any stored value, then writes the file.
        public bool Remove(ConfigDefinition key)
        {
            bool removed = _entries.RemoveAll(e => e.Definition.Equals(key)) > 0 | _stored.Remove(key);
            Save();
            return removed;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (string section in _entries.Select(e => e.Definition.Section).Concat(_stored.Keys.Select(d => d.Section)).Distinct())
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (ConfigEntryBase e in _entries.Where(e => e.Definition.Section == section))
                    text.Append("\n## ").Append(e.Description).Append('\n').Append(e.Definition.Key).Append(" = ").Append(e.Text).Append('\n');
                foreach (var stored in _stored.Where(s => s.Key.Section == section))
                    text.Append('\n').Append(stored.Key.Key).Append(" = ").Append(stored.Value).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Messages go straight to the console here. BepInEx passes them through its log listeners to
    /// the console and its log file.
    /// </summary>
    public class ManualLogSource
    {
        readonly string _name;

        public ManualLogSource(string sourceName) { _name = sourceName; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + _name + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + _name + "] " + data); }
    }
}
