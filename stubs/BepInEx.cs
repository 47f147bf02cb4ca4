// Stand-in for BepInEx, the plug-in loader the game runs mods in: only the members the plug-in
// calls, with plain bodies. The config file is read and written as BepInEx's own format is.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin() =>
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>()!.GUID + ".cfg"));
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game's folder, the working directory.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new Invoker();

        private class Invoker : ISynchronizeInvoke
        {
            /// <summary>
            /// Always false here, so calls run at once on the calling thread; in BepInEx it is true
            /// off Unity's main thread, and calls from there are queued to the main thread.
            /// </summary>
            public bool InvokeRequired => false;
            public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
            public IAsyncResult BeginInvoke(Delegate method, object[] args) => Task.FromResult(Invoke(method, args));
            public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Creates each [BepInPlugin] class of the assembly and calls its Awake.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly) =>
            assembly.GetTypes().Where(type => type.GetCustomAttribute<BepInPlugin>() != null).Select(type =>
            {
                // Made by its constructor and sent Awake by hand; BepInEx adds it as a component
                // to its manager GameObject, and Unity calls Awake.
                BaseUnityPlugin plugin = (BaseUnityPlugin)Activator.CreateInstance(type)!;
                plugin.SendMessage("Awake");
                return plugin;
            }).ToList();
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogDebug(object data) => Log("Debug", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags ?? [];
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// The type is ignored here; BepInEx picks a converter by it.
        /// </summary>
        public static string ConvertToString(object value, Type valueType) => Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>Throws when the text is no value of the type.</summary>
        public static object ConvertToValue(string value, Type valueType) => valueType.IsEnum
            ? Enum.Parse(valueType, value, true)
            : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase(ConfigDefinition definition, Type settingType, ConfigDescription description)
    {
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description ?? new ConfigDescription("");
        public Type SettingType { get; } = settingType;
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
    }

    public sealed class ConfigEntry<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(definition, typeof(T), description)
    {
        private T value = defaultValue;
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                T clamped = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, clamped)) return;
                // Nothing is saved here when a value changes; BepInEx by default writes the config
                // file on each set.
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile(string configFilePath)
    {
        private readonly List<ConfigEntryBase> entries = [];
        private readonly Dictionary<ConfigDefinition, string> fileValues = Read(configFilePath);

        /// <summary>Takes the file's value where it has one, and writes the file so the entry shows.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Each call adds a new entry; BepInEx returns the entry already bound to that section
            // and key.
            ConfigEntry<T> entry = new(new ConfigDefinition(section, key), defaultValue, configDescription);
            if (fileValues.TryGetValue(entry.Definition, out string value)) entry.SetSerializedValue(value);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Every value is read before any is set, so a value that can't be read changes nothing.</summary>
        public void Reload()
        {
            Dictionary<ConfigDefinition, string> values = Read(configFilePath);
            foreach ((ConfigEntryBase entry, object value) in entries.Where(e => values.ContainsKey(e.Definition))
                         .Select(e => (e, TomlTypeConverter.ConvertToValue(values[e.Definition], e.SettingType))).ToList())
                entry.BoxedValue = value;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(configFilePath)!);
            // Only description lines and the value are written; BepInEx also writes a file header
            // and each entry's type and default value as comment lines.
            File.WriteAllLines(configFilePath, entries.GroupBy(e => e.Definition.Section).SelectMany(section =>
                new[] { $"[{section.Key}]", "" }.Concat(section.SelectMany(e =>
                    e.Description.Description.Split('\n').Select(line => "## " + line)
                        .Append($"{e.Definition.Key} = {e.GetSerializedValue()}").Append("")))));
        }

        private static Dictionary<ConfigDefinition, string> Read(string configFilePath)
        {
            Dictionary<ConfigDefinition, string> values = new();
            if (!File.Exists(configFilePath)) return values;
            string section = "";
            foreach (string line in File.ReadAllLines(configFilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value])
                    values[new ConfigDefinition(section, key.Trim())] = value.Trim();
            }
            return values;
        }
    }
}
