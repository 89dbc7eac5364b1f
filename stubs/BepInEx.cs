/*
 * Stand-in for the mod loader (namespaces BepInEx, BepInEx.Configuration and BepInEx.Logging). A
 * plug-in's constructor reads its BepInPlugin attribute, opens its settings file at
 * BepInEx/config/<guid>.cfg under the working folder and names its log after the plug-in. The file
 * holds sections, a "## description" line and a default line above each "key = value", so a person
 * can edit it; a value found there wins over the default when a setting is bound.
 */
using System;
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
    public class BepInPlugin : Attribute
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> savedValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    savedValues[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            if (savedValues.TryGetValue(section + "." + key, out string text))
            {
                // Text that Convert.ChangeType cannot turn into T, such as an enum name or a
                // misspelt number, throws here; BepInEx instead logs a warning and keeps the
                // default.
                entry.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (string section in entries.Select(entry => entry.Section).Distinct())
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (ConfigEntryBase entry in entries.Where(entry => entry.Section == section))
                {
                    text.Append("\n## ").Append(entry.Description)
                        .Append("\n# Default value: ").Append(ConfigEntryBase.Format(entry.DefaultValue))
                        .Append('\n').Append(entry.Key).Append(" = ").Append(ConfigEntryBase.Format(entry.BoxedValue)).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description, object defaultValue)
        {
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        internal static string Format(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T defaultValue)
            : base(section, key, description, defaultValue)
        {
            this.file = file;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            // Saves on every set, even of an unchanged value, and raises no SettingChanged event;
            // BepInEx returns early on an unchanged value and raises SettingChanged on a change.
            set
            {
                this.value = value;
                file.Save();
            }
        }

        public override object BoxedValue => value;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine("[Info   : " + SourceName + "] " + data);

        public void LogError(object data) => Console.WriteLine("[Error  : " + SourceName + "] " + data);
    }
}
