// Stands in for BepInEx.Configuration: a plug-in's .cfg file in BepInEx's format ([Section], "## description",
// "Key = Value"). Values read from the file that no entry has bound yet are kept and handed to the entry that
// binds them; as in BepInEx, Bind and every changed Value save the file.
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
        private readonly string _path;

        /// <summary>
        /// The saveOnInit argument is ignored, so a missing file is only created by the first Bind;
        /// BepInEx saves at once when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(configPath)) Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (_entries.Find(e => e.Section == section && e.Key == key) is ConfigEntryBase bound) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_orphans.Remove((section, key), out var text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            _orphans.Clear();
            var section = "";
            foreach (var raw in File.ReadAllLines(_path))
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

        /// <summary>
        /// Each entry gets only its "## description" line here, whereas BepInEx also writes "#
        /// Setting type:" and "# Default value:" comment lines above every key.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var text = new StringBuilder();
            var lines = _entries.Select(e => (e.Section, e.Key, Value: e.GetSerializedValue(), e.Description))
                .Concat(_orphans.Select(o => (o.Key.Section, o.Key.Key, o.Value, Description: (string)null)));
            foreach (var section in lines.GroupBy(x => x.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]");
                text.AppendLine();
                foreach (var (_, key, value, description) in section)
                {
                    if (!string.IsNullOrEmpty(description)) text.AppendLine("## " + description);
                    text.AppendLine($"{key} = {value}");
                    text.AppendLine();
                }
            }
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            Description = description;
        }

        internal ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal Type SettingType { get; }
        internal string Description { get; }
        internal abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : BoxedValue?.ToString() ?? "";

        // Reading the file: a value that does not parse is ignored, as in BepInEx.
        internal void SetSerializedValue(string value)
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
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, typeof(T), description)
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
                ConfigFile.Save();
            }
        }

        internal override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
