// Stand-in for the host (BepInEx): plug-in attribute and base class, config file, logging and chain loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version parsed;
            this.Version = System.Version.TryParse(Version, out parsed) ? parsed : null;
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
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
            {
                throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no [BepInPlugin] attribute.");
            }

            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info) || info == null)
            {
                // Created outside the chain loader: describe itself without registering.
                info = new PluginInfo(metadata, GetType().Assembly.Location);
                info.Instance = this;
            }
            Info = info;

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
    internal interface IBoundEntry
    {
        string Section { get; }

        string Key { get; }

        string Description { get; }

        string ValueText { get; }

        string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : IBoundEntry
    {
        private readonly ConfigFile _file;
        private readonly string _section;
        private readonly string _key;
        private readonly T _defaultValue;
        private readonly string _description;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            _section = section;
            _key = key;
            _defaultValue = defaultValue;
            _description = description;
            _value = defaultValue;
        }

        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                _file.Save();
            }
        }

        string IBoundEntry.Section
        {
            get
            {
                return _section;
            }
        }

        string IBoundEntry.Key
        {
            get
            {
                return _key;
            }
        }

        string IBoundEntry.Description
        {
            get
            {
                return _description;
            }
        }

        string IBoundEntry.ValueText
        {
            get
            {
                return ConfigFile.ToText(_value);
            }
        }

        string IBoundEntry.DefaultText
        {
            get
            {
                return ConfigFile.ToText(_defaultValue);
            }
        }

        internal void SetFromText(string text)
        {
            T parsed;
            if (ConfigFile.TryFromText(text, out parsed))
            {
                _value = parsed;
            }
        }
    }

    public class ConfigFile
    {
        private readonly object _sync = new object();
        private readonly string _path;
        private readonly List<IBoundEntry> _entries = new List<IBoundEntry>();
        // Values found in the file for keys nothing has bound yet, kept so saving never drops them.
        private readonly List<KeyValuePair<(string Section, string Key), string>> _unbound = new List<KeyValuePair<(string Section, string Key), string>>();

        public ConfigFile(string path, bool saveOnInit)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            _path = Path.GetFullPath(path);
            lock (_sync)
            {
                if (File.Exists(_path))
                {
                    ReadFile();
                }
                else if (saveOnInit)
                {
                    Save();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (string.IsNullOrWhiteSpace(section))
            {
                throw new ArgumentException("Section must not be empty.", nameof(section));
            }
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("Key must not be empty.", nameof(key));
            }
            if (typeof(T) != typeof(bool) && typeof(T) != typeof(int) && typeof(T) != typeof(float) && typeof(T) != typeof(string))
            {
                throw new NotSupportedException("Config type " + typeof(T).FullName + " is not supported.");
            }
            section = section.Trim();
            key = key.Trim();

            lock (_sync)
            {
                foreach (IBoundEntry bound in _entries)
                {
                    if (bound.Section == section && bound.Key == key)
                    {
                        ConfigEntry<T> same = bound as ConfigEntry<T>;
                        if (same == null)
                        {
                            throw new ArgumentException("[" + section + "] " + key + " is already bound with another type.");
                        }
                        return same;
                    }
                }

                if (File.Exists(_path))
                {
                    ReadFile();
                }

                ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                int index = FindUnbound(section, key);
                if (index >= 0)
                {
                    entry.SetFromText(_unbound[index].Value);
                    _unbound.RemoveAt(index);
                }
                _entries.Add(entry);
                Save();
                return entry;
            }
        }

        internal void Save()
        {
            lock (_sync)
            {
                List<string> sections = new List<string>();
                foreach (IBoundEntry entry in _entries)
                {
                    if (!sections.Contains(entry.Section))
                    {
                        sections.Add(entry.Section);
                    }
                }
                foreach (KeyValuePair<(string Section, string Key), string> pair in _unbound)
                {
                    if (!sections.Contains(pair.Key.Section))
                    {
                        sections.Add(pair.Key.Section);
                    }
                }
                sections.Sort(StringComparer.Ordinal);

                StringBuilder text = new StringBuilder();
                foreach (string section in sections)
                {
                    if (text.Length > 0)
                    {
                        text.AppendLine();
                    }
                    text.Append('[').Append(section).Append(']').AppendLine();
                    foreach (IBoundEntry entry in _entries)
                    {
                        if (entry.Section != section)
                        {
                            continue;
                        }
                        text.AppendLine();
                        if (!string.IsNullOrEmpty(entry.Description))
                        {
                            foreach (string line in entry.Description.Replace("\r\n", "\n").Split('\n'))
                            {
                                text.Append("## ").Append(line).AppendLine();
                            }
                        }
                        text.Append("# Default value: ").Append(entry.DefaultText).AppendLine();
                        text.Append(entry.Key).Append(" = ").Append(entry.ValueText).AppendLine();
                    }
                    foreach (KeyValuePair<(string Section, string Key), string> pair in _unbound)
                    {
                        if (pair.Key.Section != section)
                        {
                            continue;
                        }
                        text.AppendLine();
                        text.Append(pair.Key.Key).Append(" = ").Append(pair.Value).AppendLine();
                    }
                }

                string directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(_path, text.ToString(), new UTF8Encoding(false));
            }
        }

        // Reads every "Key = value" line of the file; keys already bound keep their live value.
        private void ReadFile()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(_path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                if (key.Length == 0 || IsBound(section, key))
                {
                    continue;
                }
                int index = FindUnbound(section, key);
                KeyValuePair<(string Section, string Key), string> pair = new KeyValuePair<(string Section, string Key), string>((section, key), value);
                if (index >= 0)
                {
                    _unbound[index] = pair;
                }
                else
                {
                    _unbound.Add(pair);
                }
            }
        }

        private bool IsBound(string section, string key)
        {
            foreach (IBoundEntry entry in _entries)
            {
                if (entry.Section == section && entry.Key == key)
                {
                    return true;
                }
            }
            return false;
        }

        private int FindUnbound(string section, string key)
        {
            for (int i = 0; i < _unbound.Count; i++)
            {
                if (_unbound[i].Key.Section == section && _unbound[i].Key.Key == key)
                {
                    return i;
                }
            }
            return -1;
        }

        internal static string ToText<T>(T value)
        {
            object boxed = value;
            if (boxed is bool b)
            {
                return b ? "true" : "false";
            }
            if (boxed is int i)
            {
                return i.ToString(CultureInfo.InvariantCulture);
            }
            if (boxed is float f)
            {
                return f.ToString(CultureInfo.InvariantCulture);
            }
            string s = boxed as string;
            if (s == null)
            {
                return string.Empty;
            }
            // Escapes keep a multi-line string on its one "Key = value" line.
            return s.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        internal static bool TryFromText<T>(string text, out T value)
        {
            value = default(T);
            object parsed = null;
            if (typeof(T) == typeof(bool))
            {
                bool b;
                if (bool.TryParse(text, out b))
                {
                    parsed = b;
                }
            }
            else if (typeof(T) == typeof(int))
            {
                int i;
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                {
                    parsed = i;
                }
            }
            else if (typeof(T) == typeof(float))
            {
                float f;
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                {
                    parsed = f;
                }
            }
            else if (typeof(T) == typeof(string))
            {
                parsed = Unescape(text);
            }
            if (parsed == null)
            {
                return false;
            }
            value = (T)parsed;
            return true;
        }

        private static string Unescape(string text)
        {
            StringBuilder result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[i + 1];
                    if (next == 'n')
                    {
                        result.Append('\n');
                        i++;
                        continue;
                    }
                    if (next == 'r')
                    {
                        result.Append('\r');
                        i++;
                        continue;
                    }
                    if (next == '\\')
                    {
                        result.Append('\\');
                        i++;
                        continue;
                    }
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }

        public LogLevel Level { get; }

        public ManualLogSource Source { get; }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }

        public void LogDebug(object data)
        {
            Log(LogLevel.Debug, data);
        }

        private void Log(LogLevel level, object data)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "[{0,-7}:{1}] {2}", level, SourceName, data);
            Console.Out.WriteLine(line);

            LogEventArgs eventArgs = new LogEventArgs(data, level, this);
            ILogListener[] listeners = new ILogListener[Logger.Listeners.Count];
            Logger.Listeners.CopyTo(listeners, 0);
            foreach (ILogListener listener in listeners)
            {
                listener?.LogEvent(this, eventArgs);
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

        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (pluginType == null)
            {
                throw new ArgumentNullException(nameof(pluginType));
            }
            if (!typeof(BaseUnityPlugin).IsAssignableFrom(pluginType) || pluginType.IsAbstract)
            {
                throw new ArgumentException(pluginType.FullName + " is not a concrete BaseUnityPlugin.", nameof(pluginType));
            }
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
            {
                throw new InvalidOperationException("Plug-in type " + pluginType.FullName + " has no [BepInPlugin] attribute.");
            }

            PluginInfo existing;
            if (PluginInfos.TryGetValue(metadata.GUID, out existing) && existing != null && existing.Instance != null)
            {
                throw new InvalidOperationException("Plug-in " + metadata.GUID + " is already loaded.");
            }

            PluginInfo info = new PluginInfo(metadata, pluginType.Assembly.Location);
            PluginInfos[metadata.GUID] = info;

            if (_manager == null)
            {
                _manager = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }

            BaseUnityPlugin plugin = (BaseUnityPlugin)_manager.AddComponent(pluginType);
            info.Instance = plugin;
            return plugin;
        }
    }
}
