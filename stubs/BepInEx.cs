// Stand-in for the BepInEx plug-in loader: the plug-in base class with its logger and config
// file, the plug-in attributes, and the loader's list of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Folder of the plug-ins' config files; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    /// <summary>Base of a plug-in: creating it (as AddComponent does) gives it its logger and
    /// config file and lists it with the loader, as BepInEx does before Awake.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin still gets a logger and a config file named after its
            // type here, with no loader entry; BepInEx itself throws for a missing attribute.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().FullName) + ".cfg"));
            if (meta != null) Bootstrap.Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = this };
        }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; } public LogLevel Level { get; } public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
    }

    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs);
    }

    /// <summary>Every source's lines go to each listener; the console listener prints them.</summary>
    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            foreach (var l in Logger.Listeners) l.LogEvent(this, e);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value only stores it here; in BepInEx it also raises SettingChanged and by
        /// default saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>An ini-style file of "key = value" lines under [section] headers; a setting bound
    /// for the first time is written back with its default.</summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A key bound twice gets a fresh entry here, where BepInEx returns the existing one;
            // BepInEx also rewrites the whole file grouped by section rather than appending one
            // block per new key.
            if (_values.TryGetValue(section + "." + key, out var text))
                return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture) };
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.AppendAllText(_path, $"[{section}]\n# {description}\n{key} = {Convert.ToString(defaultValue, System.Globalization.CultureInfo.InvariantCulture)}\n\n");
            _values[section + "." + key] = Convert.ToString(defaultValue, System.Globalization.CultureInfo.InvariantCulture);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}
