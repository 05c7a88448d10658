// Stand-in for the MelonLoader mod loader (not the real one): the mod base class, its registration attribute,
// a console logger, and preferences kept as "Key = value" lines in a file under the game's folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Version and author are dropped here, while MelonLoader's attribute keeps them as Version
        /// and Author.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        protected MelonMod()
        {
            LoggerInstance = new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>().Name);
        }

        public MelonLogger.Instance LoggerInstance { get; }

        public virtual void OnInitializeMelon() { }

        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            readonly string name;

            public Instance(string name)
            {
                this.name = name;
            }

            public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{name}] [Error] {text}");
        }
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier) => new MelonPreferences_Category(identifier);
    }

    public class MelonPreferences_Category
    {
        readonly string identifier;
        readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        readonly List<KeyValuePair<string, Func<object>>> entries = new List<KeyValuePair<string, Func<object>>>();
        string filePath;

        internal MelonPreferences_Category(string identifier)
        {
            this.identifier = identifier;
        }

        // The path is relative to the game's folder; the values already in the file are read.
        public void SetFilePath(string filePath)
        {
            this.filePath = Path.Combine(Utils.MelonEnvironment.GameRootDirectory, filePath);
            if (!File.Exists(this.filePath)) return;
            // Any line with an equals sign counts, whatever its [section], while MelonLoader reads
            // the file as TOML with a table for each category.
            foreach (string line in File.ReadAllLines(this.filePath))
            {
                int equals = line.IndexOf('=');
                if (equals > 0) fileValues[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// display_name is ignored in this stub, while MelonLoader keeps it as the entry's display
        /// name.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null)
        {
            var entry = new MelonPreferences_Entry<T>
            {
                Value = fileValues.TryGetValue(identifier, out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : default_value
            };
            entries.Add(new KeyValuePair<string, Func<object>>(identifier, () => entry.Value));
            return entry;
        }

        public void SaveToFile()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            var lines = new List<string> { $"[{identifier}]" };
            foreach (var entry in entries)
            {
                object value = entry.Value();
                lines.Add($"{entry.Key} = {(value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture))}");
            }
            File.WriteAllLines(filePath, lines);
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The game's folder is the folder of the running program.
        public static string GameRootDirectory => AppContext.BaseDirectory;
    }
}
