// Stand-in for the BepInEx 6 mod loader (IL2CPP): the plug-in's base class, its log and its
// config file, as far as the plug-in uses them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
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
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source) => this.source = source;

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    // Reads "[Section]" headers and "Key = Value" lines; '#' starts a comment line.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && eq > 0) values[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        /// <summary>
        /// Bind ignores description and never writes the file, and a missing file just leaves the
        /// defaults. BepInEx instead saves each bound entry, with its default and description, to
        /// the config file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue(section + "." + key, out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // The log source and the config file (BepInEx/config/GUID.cfg under the working
        // directory) come from the plug-in's BepInPlugin attribute.
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public T AddComponent<T>() where T : MonoBehaviour
        {
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            Engine.Add(component);
            return component;
        }
    }
}
