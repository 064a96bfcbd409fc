// Stand-in for BepInEx: the plug-in attribute and base class, the config file under
// BepInEx/config in the working folder, and the loader's part of finding and starting a plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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

    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            string configFolder = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            Config = new ConfigFile(Path.Combine(configFolder, info.GUID + ".cfg"), info);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Creates every [BepInPlugin] class of the assembly, calls its Awake as Unity does, then saves its config.</summary>
        public static void LoadPlugins(Assembly assembly)
        {
            // Plug-ins are taken only from the given assembly and created with Activator here,
            // whereas BepInEx scans its plugins folder and adds each plug-in as a component of its
            // manager object.
            foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            {
                BaseUnityPlugin plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
                plugin.Config.Save();
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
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
        protected ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public ConfigEntry(ConfigDefinition definition, T defaultValue, string description)
            : base(definition, typeof(T), defaultValue, description) => Value = defaultValue;

        /// <summary>
        /// Setting Value here only stores it, while BepInEx's ConfigEntry also raises
        /// SettingChanged and, by default, saves the file.
        /// </summary>
        public T Value { get; set; }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only bool and string convert here, and any other type throws NotSupportedException,
        /// whereas BepInEx has converters for numbers, enums and more.
        /// </summary>
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool))
                return (bool)value ? "true" : "false";
            if (valueType == typeof(string))
                return (string)value;
            throw new NotSupportedException($"No converter for {valueType.Name}");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(bool))
                return bool.Parse(value);
            if (valueType == typeof(string))
                return value;
            throw new NotSupportedException($"No converter for {valueType.Name}");
        }
    }

    /// <summary>
    /// A plug-in's settings file: a value found in it wins over the bound default, and the file is
    /// written anew with every bound entry and its description.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path))
                return;

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// Bind saves nothing here, so the file is written only when the loader calls Save after
        /// Awake, whereas BepInEx by default saves on each Bind.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, description);
            if (fileValues.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.BoxedValue = TomlTypeConverter.ConvertToValue(text, typeof(T));
                }
                catch (FormatException)
                {
                    Debug.LogWarning($"{section}.{key}: '{text}' is not a {typeof(T).Name}, the default is used");
                }
            }

            entries.Add(entry);
            return entry;
        }

        /// <summary>Writes the file anew with every bound entry, once the plug-in has bound them.</summary>
        public void Save()
        {
            List<string> lines = new List<string>
            {
                $"## Settings file was created by plugin {owner.Name} v{owner.Version}",
                $"## Plugin GUID: {owner.GUID}",
            };
            // Keys read from the file but never bound are dropped here, unlike BepInEx, which
            // writes such orphaned entries back.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section))
            {
                lines.Add("");
                lines.Add($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description);
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                    lines.Add($"{entry.Definition.Key} = {TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType)}");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}
