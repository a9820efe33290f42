// Stand-in for BepInEx.Configuration: the .cfg file, its entries, descriptions and acceptable values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// One plug-in's settings file: read when made, written on every bind and every change.
    /// Values of keys not bound (yet) are kept and written back unchanged.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        private readonly BepInPlugin _owner;
        private bool _loading;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            Reload();
            if (saveOnInit) Save();
        }

        /// <summary>Reads the file again; bound entries take the values found (without saving meanwhile).</summary>
        public void Reload()
        {
            _orphans.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            _loading = true;
            try { Read(File.ReadAllLines(ConfigFilePath)); }
            finally { _loading = false; }
        }

        private void Read(string[] lines)
        {
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null) entry.SetSerialized(value);
                else _orphans[(section, key)] = value;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntryBase old)
            {
                return (ConfigEntry<T>)old;
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            if (_orphans.TryGetValue((section, key), out string saved))
            {
                _orphans.Remove((section, key));
                entry.SetSerialized(saved);
            }
            Save();
            return entry;
        }

        /// <summary>Writes every entry (and every unbound value read) in BepInEx's text layout.</summary>
        public void Save()
        {
            if (_loading) return;
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
            }
            var sections = _entries.Select(e => e.Section).Concat(_orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine($"[{section}]").AppendLine();
                foreach (ConfigEntryBase e in _entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    foreach (string d in e.Description.Description.Split('\n').Where(d => d.Length > 0)) sb.AppendLine("## " + d);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + ConfigEntryBase.Write(e.DefaultValue));
                    if (e.Description.AcceptableValues is AcceptableValueBase a) sb.AppendLine("# " + a.ToDescriptionString());
                    sb.AppendLine($"{e.Key} = {e.GetSerialized()}").AppendLine();
                }
                foreach (var o in _orphans.Where(o => o.Key.Item1 == section)) sb.AppendLine($"{o.Key.Item2} = {o.Value}").AppendLine();
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    /// <summary>The untyped part of an entry: where it lives and how it is written.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; protected set; }
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerialized() => Write(BoxedValue);

        /// <summary>Takes a value from the file; one that does not parse leaves the entry as it is.</summary>
        public void SetSerialized(string value)
        {
            // A value that does not parse is dropped silently in this stub, while BepInEx logs a
            // warning for it.
            try { BoxedValue = Read(value, SettingType); }
            catch (Exception) { }
        }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static object Read(string value, Type type) => type.IsEnum
            ? Enum.Parse(type, value, true)
            : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    /// <summary>A bound setting. Setting Value keeps it within the acceptable values and saves the file.</summary>
    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        private readonly T _default;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
            _default = defaultValue;
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public override Type SettingType => typeof(T);
        public override object DefaultValue => _default;

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }

        public T Value
        {
            get => _value;
            set
            {
                // A value the rule rejects falls back to the default in this stub. BepInEx clamps
                // it instead, so a value outside an AcceptableValueList becomes the list's first
                // item.
                T v = Description.AcceptableValues == null || Description.AcceptableValues.IsValid(value) ? value : _default;
                if (Equals(v, _value)) return;
                _value = v;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>The text written above a setting, and what values it accepts.</summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    /// <summary>A rule a setting's value must follow.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }

    /// <summary>The value must be one of a list (a value outside it falls back to the default).</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public override bool IsValid(object value) => value is T v && AcceptableValues.Contains(v);

        public override string ToDescriptionString() =>
            "Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigEntryBase.Write(v)));
    }
}
