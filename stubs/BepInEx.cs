// Plain stand-in for the BepInEx mod loader (BepInEx, BepInEx.Logging, BepInEx.Configuration), not the
// real one: a plug-in's logger writes to the console, and its settings live in
// BepInEx/config/<GUID>.cfg under the working directory.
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
        /// The version is dropped in this stub, unlike BepInEx, which keeps it as the attribute's
        /// Version.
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
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here raises no SettingChanged and writes nothing, unlike BepInEx, which by
        /// default saves the file on every set.
        /// </summary>
        public T Value { get; set; }
    }

    // "[Section]" heads a section; "Key = Value" sets a setting; lines starting with '#' are comments
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> bound =
            new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is int eq and > 0)
                    stored[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        // the value that the file holds, else the default; the file is written again with every bound entry
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (stored.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    entry.Value = typeof(T) == typeof(KeyboardShortcut)
                        ? (T)(object)KeyboardShortcut.Parse(text)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    Console.WriteLine($"[Warning:BepInEx] {path}: {key} = {text} is not a {typeof(T).Name}, {defaultValue} is used");
                }
            }
            // A second Bind of the same section and key adds another entry here, unlike BepInEx,
            // which hands back the entry already bound.
            bound.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (var group in bound.GroupBy(b => b.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var b in group)
                    lines.AddRange(new[] { "", "# " + b.Description, $"{b.Key} = {Convert.ToString(b.Value(), CultureInfo.InvariantCulture)}" });
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }

    // a main key and the modifiers to hold with it, written as key names joined with " + "
    public class KeyboardShortcut
    {
        private readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => keys = modifiers.Prepend(mainKey).ToArray();

        public bool IsDown() => Input.GetKeyDown(keys[0]) && keys.Skip(1).All(Input.GetKey);

        public override string ToString() => string.Join(" + ", keys);

        public static KeyboardShortcut Parse(string text)
        {
            KeyCode[] parsed = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
            return new KeyboardShortcut(parsed[0], parsed[1..]);
        }
    }
}
