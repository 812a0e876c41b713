// Stand-in for BepInEx, the plug-in loader: plug-in metadata, the logger and the configuration file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using StandIn;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        /// <summary>
        /// The arguments are dropped in this stub, unlike BepInEx, whose attribute keeps the
        /// dependency GUID and flags.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public sealed class PluginInfo { public BepInPlugin Metadata { get; internal set; } }

    public sealed class ManualLogSource
    {
        readonly string source;
        internal ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Host.Print("[Info   : " + source + "] " + data);
        public void LogWarning(object data) => Host.Print("[Warning: " + source + "] " + data);
        public void LogError(object data) => Host.Print("[Error  : " + source + "] " + data);
    }

    /// <summary>Reads the BepInPlugin attribute, as the loader does, before Awake runs.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            // The file is read from the working directory and is never written in this stub,
            // unlike BepInEx, which keeps it in its config folder and saves the bound defaults to
            // it.
            Config = new Configuration.ConfigFile(metadata.GUID + ".cfg");
        }
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The [Section] / Key = value file; a value found there replaces the default.</summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        internal ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Contains("=") && !line.StartsWith("#")) values[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(configDescription) { Value = defaultValue };
            if (values.TryGetValue(section + "." + key, out string text)) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigDescription description;
        T value;
        internal ConfigEntry(ConfigDescription description) => this.description = description;
        /// <summary>A value outside the acceptable range is clamped into it.</summary>
        public T Value { get => value; set => this.value = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value); }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The description text and tags are dropped in this stub; BepInEx keeps them as
        /// Description and Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) => AcceptableValues = acceptableValues;
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase { internal abstract object Clamp(object value); }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }
}
