// Stand-in for the BepInEx plug-in loader (not the real one): the plug-in attribute and base class,
// a console logger, the plug-in folder, and a config file of "Key = value" lines under BepInEx/config.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is taken but not kept in this stub, while BepInEx's BepInPlugin exposes it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        // The game's folder is the folder of the running program.
        static string BepInExRootPath => Path.Combine(AppContext.BaseDirectory, "BepInEx");
        internal static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string path;
        readonly List<(string Section, string Key, string Description, Func<object> Value)> entries = new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
        }

        // Gives the file's value, else the default, and writes the file with every bound setting.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // The key is matched on any line of the file, whatever its section, while BepInEx
            // reads each key under its own [section] heading.
            string line = File.Exists(path) ? File.ReadAllLines(path).FirstOrDefault(l => l.Split('=')[0].Trim() == key) : null;
            var entry = new ConfigEntry<T>
            {
                Value = line == null ? defaultValue : (T)Convert.ChangeType(line.Substring(line.IndexOf('=') + 1).Trim(), typeof(T), CultureInfo.InvariantCulture)
            };
            entries.Add((section, key, description, () => entry.Value));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Only the description is written above each setting, while BepInEx also writes the
            // setting's type and default value as comments.
            File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(group => new[] { $"[{group.Key}]" }
                .Concat(group.SelectMany(e => new[] { "", "## " + e.Description, $"{e.Key} = {Text(e.Value())}" }))));
            return entry;
        }

        static string Text(object value) => value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T>
    {
        public T Value { get; internal set; }
    }
}
