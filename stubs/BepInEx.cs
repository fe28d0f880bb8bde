// Stand-in for BepInEx 6 (IL2CPP), which no registry here serves: the plugin attribute, the plugin
// base class, its log and its config file. The config file does the real work on a .cfg file under
// the game's folder (the working folder), read and written with ini-parser.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;
using IniParser.Model;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", info.GUID + ".cfg")));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Creates the component through its pointer constructor and hands it to the engine.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            Engine.Add(component);
            return component;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source) => this.source = source;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }

        protected static readonly ManualLogSource Log = new("BepInEx");

        /// <summary>The value as the file holds it; setting it sets Value, or keeps it with a warning when the text does not read as its type.</summary>
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, string description)
            : base(file, definition, description) => this.value = value;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        internal override string Text
        {
            get => Convert.ToString(value, CultureInfo.InvariantCulture);
            set
            {
                T read;
                try
                {
                    read = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e)
                {
                    Log.LogWarning($"{Definition.Section}/{Definition.Key}: '{value}' is not a valid {typeof(T).Name}, kept {Text} ({e.Message})");
                    return;
                }

                Value = read;
            }
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        readonly FileIniDataParser parser = new();
        readonly List<ConfigEntryBase> entries = new();
        /// <summary>What the file holds, bound or not, so a save keeps the values not bound yet.</summary>
        IniData held;

        public ConfigFile(string configPath)
        {
            parser.Parser.Configuration.CommentString = "#";
            parser.Parser.Configuration.SkipInvalidLines = true; // as BepInEx skips a line that is not a section, comment or key = value
            ConfigFilePath = configPath;
            held = File.Exists(configPath) ? parser.ReadFile(configPath) : new IniData();
            held.Configuration.CommentString = "#";
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Binds a setting, with the value the file holds for it if there is one.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            TakeHeld(entry);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again; each bound value that differs changes and raises SettingChanged.</summary>
        public void Reload()
        {
            held = parser.ReadFile(ConfigFilePath);
            foreach (var entry in entries) TakeHeld(entry);
        }

        /// <summary>Gives the entry the value the file holds for it, if it holds one.</summary>
        void TakeHeld(ConfigEntryBase entry)
        {
            var text = held[entry.Definition.Section][entry.Definition.Key];
            if (text != null) entry.Text = text;
        }

        public void Save()
        {
            foreach (var entry in entries)
            {
                var keys = held[entry.Definition.Section];
                keys[entry.Definition.Key] = entry.Text;
                keys.GetKeyData(entry.Definition.Key).Comments = new List<string> { " " + entry.Description };
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            parser.WriteFile(ConfigFilePath, held, new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }
}
