// Stand-in for the host (BepInEx): plug-in attribute and base class, config file, logging and chain loader.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata, string location)
        {
            Metadata = metadata;
            Location = location;
        }

        public BepInPlugin Metadata { get; }
        public string Location { get; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>BepInEx's config folder; the host sets it.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>As BepInEx does: the plug-in's info from the chain loader, its logger and its .cfg.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info : new PluginInfo(metadata, GetType().Assembly.Location);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string ValueText { get; }
        internal abstract string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _defaultValue;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            _file = file;
            _defaultValue = defaultValue;
            _value = defaultValue;
        }

        /// <summary>Setting the value saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal void SetFromText(string text)
        {
            try
            {
                _value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                // An unreadable value keeps the default.
            }
        }

        internal override string ValueText => ToText(_value);
        internal override string DefaultText => ToText(_defaultValue);

        private static string ToText(T value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A plain INI file: [Section] headers, each entry's description and default as comments, then
    /// "Key = value". Values in the file win over defaults, so a user edits settings there.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string path, bool saveOnInit)
        {
            _path = path;
            if (File.Exists(path))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>
        /// Binding a section and key that is already bound adds a second entry in this stub,
        /// whereas BepInEx's Bind returns the entry already bound for that definition.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            if (_fileValues.TryGetValue((section, key), out string text))
            {
                entry.SetFromText(text);
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>Writes every bound entry; values of keys not bound yet are kept.</summary>
        internal void Save()
        {
            foreach (ConfigEntryBase entry in _entries)
            {
                _fileValues[(entry.Section, entry.Key)] = entry.ValueText;
            }
            // The file written here has no plug-in header and no "# Setting type" line for each
            // entry; BepInEx writes both.
            List<string> lines = new List<string>();
            foreach (string section in _fileValues.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                lines.Add($"[{section}]");
                foreach (KeyValuePair<(string, string), string> pair in _fileValues.Where(p => p.Key.Item1 == section))
                {
                    ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == pair.Key.Item2);
                    lines.Add(string.Empty);
                    if (entry != null)
                    {
                        lines.Add("## " + entry.Description);
                        lines.Add("# Default value: " + entry.DefaultText);
                    }
                    lines.Add($"{pair.Key.Item2} = {pair.Value}");
                }
                lines.Add(string.Empty);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub has only three levels; BepInEx's LogLevel also has None, Fatal, Message, Debug and
    /// All, as flag values.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level)
        {
            Data = data;
            Level = level;
        }

        public object Data { get; }
        public LogLevel Level { get; }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    /// <summary>Writes each entry to the console and hands it to every listener.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        private void Log(LogLevel level, object data)
        {
            // This stub prints each entry to the console itself; in BepInEx a log source only
            // raises its event, and console output comes from a listener.
            Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
            LogEventArgs eventArgs = new LogEventArgs(data, level);
            foreach (ILogListener listener in Logger.Listeners.ToArray())
            {
                listener.LogEvent(this, eventArgs);
            }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static UnityEngine.GameObject _manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads a plug-in as BepInEx does: its info is registered, then the plug-in component is
        /// added to the kept manager object, so Unity runs its Awake.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(pluginType.FullName + " has no [BepInPlugin] attribute.");
            PluginInfo info = new PluginInfo(metadata, pluginType.Assembly.Location);
            PluginInfos[metadata.GUID] = info;
            if (_manager == null)
            {
                _manager = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            info.Instance = (BaseUnityPlugin)_manager.AddComponent(pluginType);
            return info.Instance;
        }
    }
}
