// Stand-in for the BepInEx loader (namespaces BepInEx, BepInEx.Bootstrap, BepInEx.Configuration,
// BepInEx.Logging): plug-in attributes, a chainloader that loads plug-ins from a folder, a .cfg file
// per plug-in and console logging. Written from the plug-in's calls; no copy of BepInEx.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // The loader's Harmony flavour has UnpatchSelf; Lib.Harmony says the same with the id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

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
        /// <summary>
        /// Kept as the string given; BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }

        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable and rooted at the working directory in this stub; in BepInEx the loader sets it
        /// and the setter is private.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BaseUnityPlugin Instance;
    }

    public static class Chainloader
    {
        private static readonly ManualLogSource _log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in host call: loads every plug-in class from the dlls in `folder` onto one manager
        // object, once its dependencies are loaded (Jotunn counts as loaded).
        public static void LoadPlugins(string folder)
        {
            PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            foreach (var path in Directory.GetFiles(folder, "*.dll"))
            {
                foreach (var type in Load(path).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    // Only plug-ins loaded earlier in this walk count, in file and type order, so
                    // a dependency that sits in a later dll is reported missing; BepInEx sorts
                    // plug-ins by their dependencies before loading.
                    var missing = type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID)
                        .FirstOrDefault(id => id != Jotunn.Main.ModGuid && !PluginInfos.ContainsKey(id));
                    if (meta == null || missing != null)
                    {
                        _log.LogError($"Skipping {type.FullName}: {(meta == null ? "no BepInPlugin" : "missing dependency " + missing)}");
                        continue;
                    }
                    _log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                    PluginInfos[meta.GUID] = new PluginInfo { Instance = plugin };
                }
            }
        }

        // An assembly the process already resolves is used as it is, so its statics exist once.
        private static Assembly Load(string path)
        {
            var name = AssemblyName.GetAssemblyName(path);
            try
            {
                return Assembly.Load(name);
            }
            catch (FileNotFoundException)
            {
                return Assembly.LoadFrom(path);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No bounds check in this stub; BepInEx throws unless the minimum is below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToString() => $"From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        internal ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void Deserialize(string text)
        {
            try
            {
                BoxedValue = TypeDescriptor.GetConverter(DefaultValue.GetType()).ConvertFromInvariantString(text);
            }
            catch (Exception)
            {
                // An unreadable saved value leaves the default in place.
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        // A change is clamped, saved to the file and announced.
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                // Every accepted change rewrites the file; BepInEx skips this when
                // ConfigFile.SaveOnConfigSet is off.
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private bool _binding;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (System.IO.File.Exists(configPath))
                foreach (var raw in System.IO.File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && eq > 0) _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // The value saved in the file wins over the default; the entry is written back at once.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // An entry bound before under another type is not found here, so a second entry with
            // the same key is added and written; BepInEx throws in that case.
            if (TryGetEntry<T>(section, key, out var existing)) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            _binding = true;
            if (_saved.TryGetValue((section, key), out var text)) entry.Deserialize(text);
            _binding = false;
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            return entry != null;
        }

        public void Save()
        {
            if (_binding) return;
            var lines = new List<string>();
            // Sections keep binding order and only bound entries are written, so a key read from
            // the file that nothing binds drops out of it; BepInEx sorts sections and keeps such
            // orphaned values.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var e in group)
                {
                    lines.Add("## " + e.Description.Description);
                    lines.Add("# Setting type: " + e.DefaultValue.GetType().Name);
                    lines.Add("# Default value: " + ConfigEntryBase.Format(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) lines.Add("# Acceptable value range: " + e.Description.AcceptableValues);
                    lines.Add($"{e.Key} = {ConfigEntryBase.Format(e.BoxedValue)}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel is a flags enum with more members, such as Fatal and Message; only these
    /// four exist here.
    /// </summary>
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        // Level and source to the console.
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
