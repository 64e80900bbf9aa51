// Stand-in for BepInEx 5, the mod loader that hosts the plug-in, and for the two calls of HarmonyX
// (the Harmony that BepInEx ships) that the plug-in makes; no registry serves either. A plug-in gets
// a config file under BepInEx/config in the working folder and a log source that prints to standard
// output; the host fills Chainloader.PluginInfos as it loads plug-ins.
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
        /// <summary>
        /// The version argument is dropped in this stub; BepInEx parses it and keeps it in the
        /// plug-in's metadata.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored in this stub, so no load order or missing-dependency check
        /// comes of them, unlike BepInEx, which orders plug-ins by these attributes and skips one
        /// whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // As BepInEx loads a plug-in: added to the manager object (its Awake runs) and listed by GUID.
        public static BaseUnityPlugin Load(Type plugin)
        {
            // Each call makes its own manager object in this stub, whereas BepInEx puts every
            // plug-in on one shared BepInEx_Manager object.
            var manager = new GameObject("BepInEx_Manager");
            var instance = (BaseUnityPlugin)manager.AddComponent(plugin);
            PluginInfos[((BepInPlugin)Attribute.GetCustomAttribute(plugin, typeof(BepInPlugin))).GUID] = new PluginInfo { Instance = instance };
            return instance;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string name;
        public ManualLogSource(string sourceName) { name = sourceName; }
        public void LogInfo(object data) => System.Console.WriteLine($"[{"Info",-7}:{name}] {data}");
        public void LogWarning(object data) => System.Console.WriteLine($"[Warning:{name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }

        internal string Serialized => BoxedValue is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        internal void SetSerialized(string text)
        {
            Type type = DefaultValue.GetType();
            try
            {
                BoxedValue = type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                    : type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception) { System.Console.WriteLine($"[Warning:BepInEx] {Definition.Key}: '{text}' is not a {type.Name}, default kept"); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            Definition = definition;
            Description = description;
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        // Clamped to the acceptable range; a change is saved and announced.
        public T Value
        {
            get { return value; }
            set
            {
                T clamped = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> read = new Dictionary<string, string>(); // "[section] key" → text in the file

        /// <summary>
        /// saveOnInit is ignored here: this stub writes nothing until the first Bind, while BepInEx
        /// writes a missing file at once when the flag is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) read[$"[{section}] {line.Substring(0, eq).Trim()}"] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // The value in the file when there is one, else the default; the file is written back.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (TryGetEntry(new ConfigDefinition(section, key), out ConfigEntry<T> bound)) return bound;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (read.TryGetValue($"[{section}] {key}", out string text)) entry.SetSerialized(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == key.Section && e.Definition.Key == key.Key);
            return entry != null;
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");
                foreach (ConfigEntryBase e in section)
                    lines.AddRange(new[] { "## " + e.Description.Description, $"# Default value: {Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)}", $"{e.Definition.Key} = {e.Serialized}", "" });
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        // Pressed this frame, with every modifier held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}

namespace HarmonyLib
{
    // HarmonyX's PatchAll(Type) and UnpatchSelf, over the real Lib.Harmony.
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
