// Stand-in for the BepInEx plugin loader: the plugin attribute, the plugin base class with its
// config file and logger, and the config folder. The config file is written on each bind and the
// values a user edited in it are read back on the next load.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither saves the file nor raises SettingChanged, unlike BepInEx,
        /// which fires the event and saves on each set while SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }
        internal override string ValueText => Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path; if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                int separator = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && separator > 0) _fileValues[(section, line.Substring(0, separator).Trim())] = line.Substring(separator + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            // A file value that fails to convert throws here, unlike BepInEx, which logs a warning
            // and keeps the default.
            if (_fileValues.TryGetValue((section, key), out string text)) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _entries.Add(entry); Save();
            return entry;
        }

        /// <summary>
        /// Keys that were read from the file but never bound are dropped on save, unlike BepInEx,
        /// which writes such orphaned entries back.
        /// </summary>
        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var entry in section) text.Append("## ").AppendLine(entry.Description).Append(entry.Key).Append(" = ").AppendLine(entry.ValueText).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;
        public ManualLogSource(string sourceName) => _sourceName = sourceName;
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _sourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _sourceName + "] " + data);
    }
}
