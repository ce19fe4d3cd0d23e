// Stands in for BepInEx.Configuration: a plug-in's .cfg file in BepInEx's format ([Section], "## description",
// "# Setting type/Default value" comments, "Key = Value"). Values read from the file that no entry has bound
// yet are kept and handed to the entry that binds them; as in BepInEx, Bind and every changed Value save
// the file (SaveOnConfigSet).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string Section, string Key), string> _orphans = new();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (_entries.Find(e => e.Section == section && e.Key == key) is ConfigEntryBase bound) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_orphans.Remove((section, key), out var text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            _orphans.Clear();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                var pair = line.Split('=', 2);
                if (pair.Length != 2) continue;
                var key = pair[0].Trim();
                var value = pair[1].Trim();
                if (_entries.Find(e => e.Section == section && e.Key == key) is ConfigEntryBase entry) entry.SetSerializedValue(value);
                else _orphans[(section, key)] = value;
            }
        }

        public void Save()
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                text.AppendLine();
            }
            var lines = _entries.Select(e => (e.Section, e.Key, Value: e.GetSerializedValue(), Entry: e))
                .Concat(_orphans.Select(o => (o.Key.Section, o.Key.Key, o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var section in lines.GroupBy(x => x.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]");
                text.AppendLine();
                foreach (var (_, key, value, entry) in section)
                {
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description)) text.AppendLine("## " + entry.Description);
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + ConfigEntryBase.ToText(entry.DefaultValue));
                    }
                    text.AppendLine($"{key} = {value}");
                    text.AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ToText(BoxedValue);

        // Reading the file: a value that does not parse is ignored, as in BepInEx.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value, true) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
            {
                Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored: {value}");
            }
        }

        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
