// Stand-in for BepInEx's configuration: settings bound to a real .cfg file that is read and written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public ConfigDescription(string description) => Description = description ?? "";
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue,
            ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();
        // Sets the value from file text without saving; text that doesn't parse keeps the current value.
        public abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => _value = defaultValue;

        // Setting a new value saves the file.
        public T Value
        {
            get => _value;
            // Unlike BepInEx's ConfigEntry, this stub raises no SettingChanged event and does not
            // clamp the value to acceptable values when it is set.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;
                _value = value;
                ConfigFile.Save();
            }
        }

        public override string GetSerializedValue() => ConfigFile.Format(_value);

        public override void SetSerializedValue(string text)
        {
            try
            {
                _value = (T)ConfigFile.Parse(typeof(T), text);
            }
            catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
            {
            }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for keys nothing has bound yet; kept and written back.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Returns the existing entry when already bound; a value read from the file replaces the default. Saves the file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;
            Type type = typeof(T);
            // Only bool, int, float, string and enum settings are accepted here. BepInEx's own
            // type converter also handles types such as double and long, so binding one of those
            // throws only in this stub.
            if (type != typeof(bool) && type != typeof(int) && type != typeof(float) && type != typeof(string) && !type.IsEnum)
                throw new ArgumentException("Unsupported setting type " + type.Name);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries.Add(definition, entry);
            if (_orphans.Remove(definition, out string text))
                entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        public void Reload()
        {
            _orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                    continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0)
                    continue;
                var definition = new ConfigDefinition(section, line[..equals].Trim());
                string value = line[(equals + 1)..].Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    entry.SetSerializedValue(value);
                else
                    _orphans[definition] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            IEnumerable<string> sections = _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    foreach (string line in entry.Description.Description.Split('\n').Where(l => l.Trim().Length > 0))
                        text.Append("## ").AppendLine(line.TrimEnd('\r'));
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(Format(entry.DefaultValue));
                    if (entry.SettingType.IsEnum)
                        text.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(entry.SettingType)));
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans.Where(o => o.Key.Section == section))
                    text.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Format(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            null => "",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        internal static object Parse(Type type, string text)
        {
            if (type == typeof(string))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(bool))
                return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
