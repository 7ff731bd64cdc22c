// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, the config folder,
// the settings file with its typed entries, keyboard shortcuts and the log. The host program sets
// Paths.ConfigPath before it creates the plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "";
    }

    /// <summary>
    /// A plug-in: its settings file is <c>ConfigPath/&lt;guid&gt;.cfg</c>, read when it exists and
    /// written on the first Bind.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false)[0];
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName)
        {
            _source = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        private void Write(string level, object data)
        {
            System.Console.Out.WriteLine($"[{level,-7}:{_source,10}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file of <c>[Section]</c> headers and <c>Key = value</c> lines, with the
    /// description, type and default of each entry written above it as comments.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries =
            new Dictionary<(string, string), ConfigEntryBase>();

        /// <summary>
        /// Values read from the file for entries not bound yet; Bind takes them, Save keeps them.
        /// </summary>
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        private readonly BepInPlugin _owner;
        private bool _reloading;

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            _owner = owner;
            if (File.Exists(configPath))
            {
                Reload();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key]
        {
            get { return _entries[(section, key)]; }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The entry for section and key, with the value the file holds for it, else the default;
        /// the file is saved.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase bound))
            {
                return (ConfigEntry<T>)bound;
            }
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            _entries[(section, key)] = entry;
            if (_orphans.Remove((section, key), out string saved))
            {
                entry.SetSerializedValue(saved);
            }
            Save();
            return entry;
        }

        /// <summary>
        /// Reads the file again: bound entries take its values, the others wait for their Bind.
        /// </summary>
        public void Reload()
        {
            _reloading = true;
            try
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("#") || equals <= 0)
                    {
                        continue;
                    }
                    var id = (section, line.Substring(0, equals).Trim());
                    string value = line.Substring(equals + 1).Trim();
                    if (_entries.TryGetValue(id, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        _orphans[id] = value;
                    }
                }
            }
            finally
            {
                _reloading = false;
            }
        }

        public void Save()
        {
            if (_reloading)
            {
                return;
            }
            var text = new StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            text.AppendLine($"## Plugin GUID: {_owner.GUID}");
            var lines = _entries.Select(pair => (pair.Key, Entry: pair.Value, Value: pair.Value.GetSerializedValue()))
                .Concat(_orphans.Select(pair => (pair.Key, Entry: (ConfigEntryBase)null, pair.Value)));
            foreach (var group in lines.GroupBy(line => line.Key.Item1).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.AppendLine().AppendLine($"[{group.Key}]");
                foreach (var line in group.OrderBy(line => line.Key.Item2, StringComparer.Ordinal))
                {
                    text.AppendLine();
                    if (line.Entry != null)
                    {
                        // BepInEx also writes an acceptable-range comment above a ranged entry;
                        // this stub writes none.
                        text.AppendLine("## " + line.Entry.Description.Description);
                        text.AppendLine("# Setting type: " + line.Entry.SettingType.Name);
                        text.AppendLine("# Default value: " + ConfigEntryBase.Serialize(line.Entry.DefaultValue));
                    }
                    text.AppendLine($"{line.Key.Item2} = {line.Value}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return Serialize(BoxedValue);
        }

        /// <summary>
        /// Sets the value from its text in the file; text that does not read as the type is ignored.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            // Text that fails to parse is dropped silently here, whereas BepInEx logs a warning
            // that the value will be ignored.
            try
            {
                BoxedValue = SettingType == typeof(KeyboardShortcut)
                    ? KeyboardShortcut.Deserialize(value)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
            }
        }

        internal static string Serialize(object value)
        {
            switch (value)
            {
                case bool flag:
                    return flag ? "true" : "false";
                case KeyboardShortcut shortcut:
                    return shortcut.Serialize();
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
            : base(file, defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>
        /// Setting it clamps it to the acceptable range and saves the file.
        /// </summary>
        public T Value
        {
            get { return _value; }
            // Unlike BepInEx, which leaves an equal value alone and raises SettingChanged before
            // saving, this stub saves on every set, even of the same value, and has no change
            // event.
            set
            {
                _value = Clamp(value);
                ConfigFile.Save();
            }
        }

        public override Type SettingType
        {
            get { return typeof(T); }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        private T Clamp(T value)
        {
            return Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    /// <summary>
    /// A main key and the modifiers held with it; saved as <c>Q + LeftControl</c>, shown as
    /// <c>LeftControl + Q</c>.
    /// </summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return _modifiers ?? Array.Empty<KeyCode>(); }
        }

        /// <summary>
        /// The main key went down on this frame while every modifier is held.
        /// </summary>
        public bool IsDown()
        {
            // This stub checks only the listed modifiers. BepInEx also fails the shortcut while a
            // modifier key outside it is held, so here LeftControl + Q also fires for Q alone.
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Append(MainKey));
        }

        internal string Serialize()
        {
            return string.Join(" + ", Modifiers.Prepend(MainKey));
        }

        internal static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(part => Enum.Parse<KeyCode>(part.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
