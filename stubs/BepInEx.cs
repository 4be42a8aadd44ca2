// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Bootstrap), which is not on this machine: plug-in attributes, BaseUnityPlugin with its
// Info, Logger and Config, a plain config file and the list of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped in this stub. BepInEx stores them as DependencyGUID and
        /// Flags, and its chainloader uses them to order plug-ins and to skip a plug-in whose hard
        /// dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public class PluginInfo
    {
        public string Location;
    }

    public static class Paths
    {
        /// <summary>Where config files live; tests may point it elsewhere.</summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>Set up as the loader does when it creates the plug-in: info, logger and config file.</summary>
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Chainloader.PluginInfos[meta.GUID] = Info;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _source;
        public ManualLogSource(string source) { _source = source; }
        void Log(string level, object msg) => Console.WriteLine($"[{level}: {_source}] {msg}");
        public void LogInfo(object msg) => Log("Info", msg);
        public void LogWarning(object msg) => Log("Warning", msg);
        public void LogError(object msg) => Log("Error", msg);
        public void LogDebug(object msg) => Log("Debug", msg);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub does no check of the bounds, whereas BepInEx throws ArgumentException unless
        /// min is below max.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string Describe() => $"from {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public abstract string Serialized { get; }
        public abstract object Default { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal T _default;
        public override object Default => _default;
        public T Value
        {
            get => _value;
            // Setting Value raises no SettingChanged event in this stub. In BepInEx a changed
            // value raises it and, with SaveOnConfigSet on, saves the file.
            set => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
        public override string Serialized => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A plain file of "[Section]" headers and "Key = Value" lines. Bind reads the value the file
    /// holds, else the default, and writes the file back with every bound entry.
    /// </summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly List<ConfigEntryBase> _entries = new();
        readonly Dictionary<(string, string), string> _stored = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && eq > 0) _stored[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, _default = defaultValue };
            entry.Value = defaultValue;
            if (_stored.TryGetValue((section, key), out var text))
            {
                try
                {
                    entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using var w = new StreamWriter(_path);
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{group.Key}]");
                foreach (var e in group)
                {
                    w.WriteLine();
                    w.WriteLine($"## {e.Description.Description}");
                    w.WriteLine($"# Default value: {Convert.ToString(e.Default, CultureInfo.InvariantCulture)}");
                    if (e.Description.AcceptableValues != null) w.WriteLine($"# Acceptable values: {e.Description.AcceptableValues.Describe()}");
                    w.WriteLine($"{e.Key} = {e.Serialized}");
                }
                w.WriteLine();
            }
        }
    }
}
