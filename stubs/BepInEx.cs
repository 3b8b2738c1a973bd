// Stand-in for the BepInEx plug-in loader, not the loader itself: the plug-in attributes and base
// class, per-plug-in config files under BepInEx/config, and the loading of a mod assembly's
// plug-ins in dependency order. Written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            // Flags is dropped, so a soft and a hard dependency act alike in this stub.
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    /// <summary>The plug-in's Config is its own file, BepInEx/config/GUID.cfg, ready before Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            string guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"));
        }

        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; } = ".";

        public static string ConfigPath
        {
            get { return Path.Combine(GameRootPath, "BepInEx", "config"); }
        }
    }

    internal static class Chainloader
    {
        /// <summary>
        /// Finds every BaseUnityPlugin with BepInPlugin in the assembly and adds each, after the
        /// plug-ins it depends on, to the manager object so that its Awake runs.
        /// </summary>
        internal static void LoadPlugins(Assembly assembly, GameObject manager)
        {
            List<Type> found = assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            List<Type> ordered = new List<Type>();
            foreach (Type type in found)
            {
                Visit(type, found, ordered);
            }

            foreach (Type type in ordered)
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                Engine.Print("[Info] Loading [" + meta.Name + " " + meta.Version + "]");
                manager.AddComponent(type);
            }
        }

        private static void Visit(Type type, List<Type> found, List<Type> ordered)
        {
            if (ordered.Contains(type))
            {
                return;
            }

            foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
            {
                Type needed = found.FirstOrDefault(t => t.GetCustomAttribute<BepInPlugin>().GUID == dependency.DependencyGUID);
                // A dependency that is not in the assembly is skipped and the plug-in still loads,
                // unlike BepInEx, which does not load a plug-in whose hard dependency is missing.
                if (needed != null)
                {
                    Visit(needed, found, ordered);
                }
            }

            ordered.Add(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return modifiers ?? new KeyCode[0]; }
        }

        /// <summary>Text such as "F4" or "F4 + LeftControl".</summary>
        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        public static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public string Description { get; }

        internal abstract Type SettingType { get; }

        internal abstract string DefaultText { get; }

        internal abstract string GetSerializedValue();

        /// <summary>Sets the value from its text, as a settings window or the file does.</summary>
        internal abstract void SetSerializedValue(string text);

        internal static string ToText(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Parse(text);
            }

            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T DefaultValue { get; }

        /// <summary>A different value saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                if (ToText(value) == ToText(this.value))
                {
                    return;
                }

                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override Type SettingType
        {
            get { return typeof(T); }
        }

        internal override string DefaultText
        {
            get { return ToText(DefaultValue); }
        }

        internal override string GetSerializedValue()
        {
            return ToText(value);
        }

        internal override void SetSerializedValue(string text)
        {
            Value = (T)FromText(text, typeof(T));
        }

        internal void Load(string text)
        {
            value = (T)FromText(text, typeof(T));
        }
    }

    /// <summary>
    /// One plug-in's settings file. A value saved in the file wins over the default; the file is
    /// written back with every bound entry.
    /// </summary>
    public class ConfigFile
    {
        /// <summary>Every file opened since the game started, for the host's settings window.</summary>
        internal static readonly List<ConfigFile> Opened = new List<ConfigFile>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Opened.Add(this);
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    saved[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = (ConfigEntry<T>)Find(section, key);
            if (entry != null)
            {
                return entry;
            }

            entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (saved.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Load(text);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    Engine.Print("[Warning] " + key + ": '" + text + "' is not a valid value; the default is used.");
                }
            }

            entries.Add(entry);
            Save();
            return entry;
        }

        internal ConfigEntryBase Find(string section, string key)
        {
            return entries.FirstOrDefault(e => e.Section == section && e.Key == key);
        }

        /// <summary>
        /// Only bound entries are written, so a key read from the file but never bound is dropped
        /// from the file on the first save; BepInEx writes such orphaned entries back as well.
        /// </summary>
        internal void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("## ").Append(entry.Description).Append('\n')
                        .Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n')
                        .Append("# Default value: ").Append(entry.DefaultText).Append('\n')
                        .Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
