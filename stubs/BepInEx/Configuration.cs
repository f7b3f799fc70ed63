// Stand-in for the BepInEx loader: plugin config files (BepInEx/config/<GUID>.cfg) and their entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A setting's address: its [Section] and its key.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Section and key are stored unchecked here, whereas BepInEx rejects ones holding
            // characters such as newlines, tabs, quotes or brackets with an ArgumentException, so
            // a name that BepInEx would refuse can still be bound and written to the file in this
            // stub.
            Section = section;
            Key = key;
        }

        public string Section { get; private set; }
        public string Key { get; private set; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    /// <summary>The text written above a setting in the file.</summary>
    public sealed class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description ?? "";
        }

        public string Description { get; private set; }
    }

    /// <summary>A bound setting, seen without its value type.</summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
                                  object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; private set; }
        public ConfigDefinition Definition { get; private set; }
        public ConfigDescription Description { get; private set; }
        public Type SettingType { get; private set; }
        public object DefaultValue { get; private set; }
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as the file holds it.</summary>
        public string GetSerializedValue()
        {
            return ConfigFile.Format(BoxedValue);
        }

        /// <summary>Takes a value from the file; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            if (ConfigFile.TryParse(value, SettingType, out parsed))
            {
                SetValue(parsed, false);
            }
        }

        internal abstract void SetValue(object value, bool save);
    }

    /// <summary>A bound setting of type T; setting Value saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get { return m_value; }
            set { SetValue(value, true); }
        }

        public override object BoxedValue
        {
            get { return m_value; }
            set { Value = (T)value; }
        }

        internal override void SetValue(object value, bool save)
        {
            // Unlike BepInEx, the value is not first clamped to acceptable values, because this
            // stub's ConfigDescription carries none, and no SettingChanged event is raised after a
            // change.
            if (Equals(m_value, value))
            {
                return;
            }
            m_value = (T)value;
            // A changed value is always written to disk here, while BepInEx saves only when the
            // file's SaveOnConfigSet is on, which it is by default.
            if (save)
            {
                ConfigFile.Save();
            }
        }
    }

    /// <summary>
    /// One plugin's settings file. Values already in the file win over the
    /// defaults at Bind, so a user's edit survives; the file is rewritten
    /// whenever a setting is bound or changed.
    /// </summary>
    public class ConfigFile
    {
        private readonly string m_header;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        /// <summary>Values in the file that no Bind has claimed yet; kept so that saving does not drop them.</summary>
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            if (ownerMetadata != null)
            {
                m_header = "## Settings file was created by plugin " + ownerMetadata.Name + " v" + ownerMetadata.Version +
                           Environment.NewLine + "## Plugin GUID: " + ownerMetadata.GUID;
            }
            Reload();
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; private set; }

        /// <summary>Throws KeyNotFoundException when no setting of that name is bound.</summary>
        public ConfigEntryBase this[ConfigDefinition key]
        {
            get
            {
                ConfigEntryBase entry = m_entries.FirstOrDefault(e => e.Definition.Equals(key));
                if (entry == null)
                {
                    throw new KeyNotFoundException("No config entry " + key + " is bound in " + ConfigFilePath);
                }
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing = m_entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (existing != null)
            {
                // A second Bind of the same setting shares the first entry, as long as the type agrees.
                ConfigEntry<T> same = existing as ConfigEntry<T>;
                if (same == null)
                {
                    throw new ArgumentException(definition + " is already bound as " + existing.SettingType.Name);
                }
                return same;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, new ConfigDescription(description));
            string text;
            if (m_orphans.TryGetValue(definition, out text))
            {
                entry.SetSerializedValue(text);
                m_orphans.Remove(definition);
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again; bound settings take the values found there.</summary>
        public void Reload()
        {
            m_orphans.Clear();
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = m_entries.FirstOrDefault(e => e.Definition.Equals(definition));
                if (entry != null)
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    m_orphans[definition] = value;
                }
            }
        }

        /// <summary>Writes every setting, section by section, with its description, type and default.</summary>
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            if (m_header != null)
            {
                sb.AppendLine(m_header);
                sb.AppendLine();
            }
            IEnumerable<string> sections = m_entries.Select(e => e.Definition.Section)
                .Concat(m_orphans.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (ConfigEntryBase entry in m_entries.Where(e => e.Definition.Section == section))
                {
                    if (entry.Description != null && entry.Description.Description.Length > 0)
                    {
                        sb.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                    }
                    sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                    sb.AppendLine("# Default value: " + Format(entry.DefaultValue));
                    if (entry.SettingType.IsEnum)
                    {
                        sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    }
                    sb.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    sb.AppendLine();
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in m_orphans.Where(o => o.Key.Section == section))
                {
                    sb.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Format(object value)
        {
            if (value == null)
            {
                return "";
            }
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type.IsEnum)
                {
                    value = Enum.Parse(type, text, true);
                }
                else if (type == typeof(bool))
                {
                    value = bool.Parse(text);
                }
                else if (type == typeof(string))
                {
                    // Strings are taken exactly as written, with no unescaping; BepInEx escapes
                    // backslashes, quotes and newlines when it saves a string and unescapes them
                    // when it reads one, so text holding such characters reads back differently
                    // from BepInEx.
                    value = text;
                }
                else
                {
                    // int, float and the other plain numbers, read the same way on every machine.
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
