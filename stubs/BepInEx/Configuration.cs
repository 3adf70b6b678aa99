// Stand-in for BepInEx's configuration (BepInEx.Configuration): ConfigFile binds entries, reads and writes
// a .cfg file in BepInEx's layout, clamps ranged values and raises SettingChanged; KeyboardShortcut.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using KV = System.Collections.Generic.KeyValuePair<BepInEx.Configuration.ConfigDefinition, BepInEx.Configuration.ConfigEntryBase>;

namespace BepInEx.Configuration
{
    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin m_owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition d = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(d, out ConfigEntryBase old))
            {
                return (ConfigEntry<T>)old;
            }
            // Any T is accepted here, whereas BepInEx's Bind throws ArgumentException when T has
            // no registered type converter.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, d, defaultValue, configDescription);
            m_entries[d] = entry;
            if (m_orphans.Remove(d, out string text))
            {
                entry.SetSerializedValue(text);
            }
            // Bind saves every time here, whereas BepInEx saves only while
            // ConfigFile.SaveOnConfigSet is true.
            Save();
            return entry;
        }

        // Reads the file: values of bound entries are set, the rest kept for a later Bind (and written back).
        public void Reload()
        {
            m_orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                string[] kv = line.Split(new char[] { '=' }, 2);
                if (kv.Length != 2)
                {
                    continue;
                }
                ConfigDefinition d = new ConfigDefinition(section, kv[0].Trim());
                if (m_entries.TryGetValue(d, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(kv[1].Trim());
                }
                else
                {
                    m_orphans[d] = kv[1].Trim();
                }
            }
        }

        public void Save()
        {
            StringBuilder b = new StringBuilder();
            if (m_owner != null)
            {
                b.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
                b.AppendLine("## Plugin GUID: " + m_owner.GUID);
                b.AppendLine();
            }
            List<ConfigDefinition> all = m_entries.Keys.Concat(m_orphans.Keys).ToList();
            foreach (string section in all.Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                b.AppendLine("[" + section + "]");
                foreach (ConfigDefinition d in all.Where(d => d.Section == section))
                {
                    b.AppendLine();
                    if (m_entries.TryGetValue(d, out ConfigEntryBase e))
                    {
                        e.WriteDescription(b);
                        b.AppendLine(d.Key + " = " + e.GetSerializedValue());
                    }
                    else
                    {
                        b.AppendLine(d.Key + " = " + m_orphans[d]);
                    }
                }
                b.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, b.ToString());
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { return m_entries[key]; }
            set { throw new NotSupportedException(); }
        }

        public ICollection<ConfigDefinition> Keys => m_entries.Keys.ToList();
        public ICollection<ConfigEntryBase> Values => m_entries.Values.ToList();
        public int Count => m_entries.Count;
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) => m_entries.ContainsKey(key);
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) => m_entries.TryGetValue(key, out value);
        public bool Remove(ConfigDefinition key) => m_entries.Remove(key);
        public void Clear() => m_entries.Clear();
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new NotSupportedException();
        public void Add(KV item) => throw new NotSupportedException();
        public bool Contains(KV item) => m_entries.Contains(item);
        public void CopyTo(KV[] array, int index) => ((ICollection<KV>)m_entries).CopyTo(array, index);
        public bool Remove(KV item) => ((ICollection<KV>)m_entries).Remove(item);
        public IEnumerator<KV> GetEnumerator() => m_entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ConfigDefinition
    {
        /// <summary>
        /// Section and key are stored unchecked here, whereas BepInEx's ConfigDefinition throws
        /// ArgumentException for characters such as '=', '[', ']' or a newline.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here, whereas BepInEx keeps them in the description's Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            // Nothing checks that AcceptableValues suit SettingType here, whereas BepInEx throws
            // ArgumentException when their value type can't be assigned to the setting's type.
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ToText(BoxedValue);

        // A value that doesn't parse is ignored with a warning, as BepInEx does.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = FromText(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message);
            }
        }

        internal void WriteDescription(StringBuilder b)
        {
            if (Description.Description.Length > 0)
            {
                b.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            }
            b.AppendLine("# Setting type: " + SettingType.Name);
            b.AppendLine("# Default value: " + ToText(DefaultValue));
            // An enum setting with no acceptable values gets no list of its names here, whereas
            // BepInEx writes an "# Acceptable values:" line for it.
            if (Description.AcceptableValues != null)
            {
                b.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
        }

        internal static string ToText(object v)
        {
            if (v is KeyboardShortcut k)
            {
                return k.Serialize();
            }
            if (v is bool flag)
            {
                return flag ? "true" : "false";
            }
            if (v is string s)
            {
                return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type != typeof(string))
            {
                // Only IConvertible types get through here, so Unity types that BepInEx converts,
                // such as Vector3 or Color, make ChangeType throw, and SetSerializedValue drops
                // the value with a warning.
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    c = text[++i];
                    c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c;
                }
                b.Append(c);
            }
            return b.ToString();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        // A change is clamped, saved to the file, then announced.
        public T Value
        {
            get { return m_value; }
            set
            {
                value = Clamp(value);
                if (Equals(m_value, value))
                {
                    return;
                }
                m_value = value;
                // Every change is saved here, whereas BepInEx saves only while
                // ConfigFile.SaveOnConfigSet is true and also raises a file-wide
                // ConfigFile.SettingChanged, which this stub lacks.
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return m_value; }
            set { Value = (T)value; }
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair is accepted here, whereas BepInEx throws ArgumentException unless minValue is
        /// lower than maxValue.
        /// </summary>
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

        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigEntryBase.ToText(MinValue) + " to " + ConfigEntryBase.ToText(MaxValue);
    }

    // A main key and modifiers. ToString shows "LeftShift + E"; the .cfg holds the main key first ("E + LeftShift").
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // Modifiers keep the given order here, so shortcuts with the same keys in another
            // order differ in Equals and Serialize, whereas BepInEx sorts the modifiers by key
            // code.
            m_modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? new KeyCode[0];

        // Pressed this frame: the main key went down while every modifier is held.
        public bool IsPressed()
        {
            return MainKey != KeyCode.None && Keys.WentDown(MainKey) && Modifiers.All(Keys.IsHeld);
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Append(MainKey));
        public string Serialize() => string.Join(" + ", Modifiers.Prepend(MainKey));

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = str.Split(new char[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut k && k.MainKey == MainKey && k.Modifiers.SequenceEqual(Modifiers);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}
