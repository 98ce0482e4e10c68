// Stand-in for the BepInEx plug-in loader, which can't be had here: the plug-in attribute, the base
// class whose logger, settings file and metadata are set up before Awake as the loader does, a
// logger that writes one console line a message, and a settings file with Bind.
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;
        public T Value { get; }
    }

    //The file is read as "key = value" lines under "[section]" headers; "#" starts a comment.
    public sealed class ConfigFile
    {
        readonly string path;

        public ConfigFile(string path) => this.path = path;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            string current = null;
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                    current = line[1..^1].Trim();
                else if (!line.StartsWith('#') && equals > 0 && current == section && line[..equals].Trim() == key)
                    return new ConfigEntry<T>((T)converter.ConvertFromInvariantString(line[(equals + 1)..].Trim()));
            }

            // Written with its default so that a user finds the setting and can change it.
            string text = converter.ConvertToInvariantString(defaultValue);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, $"[{section}]\n\n## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {text}\n{key} = {text}\n\n");
            return new ConfigEntry<T>(defaultValue);
        }
    }
}
