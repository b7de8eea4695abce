// Plain stand-in for BepInEx's configuration files: not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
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
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0)
            {
                return MinValue;
            }
            if (v.CompareTo(MaxValue) > 0)
            {
                return MaxValue;
            }
            return v;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class ConfigEntry<T>
    {
        // The value, clamped into the range if there is one.
        internal ConfigEntry(AcceptableValueBase range, T value)
        {
            Value = range == null ? value : (T)range.Clamp(value);
        }

        /// <summary>
        /// Value has only a getter in this stub, while BepInEx's ConfigEntry&lt;T&gt;.Value can
        /// also be set, which clamps the new value and raises SettingChanged.
        /// </summary>
        public T Value { get; }
    }

    public class ConfigFile
    {
        // One bound setting, as the file writes it.
        private sealed class Slot
        {
            public string Section, Key, Description, TypeName, DefaultText, RangeText;
            public Func<string> ValueText;
        }

        private readonly string m_path;
        private readonly BepInPlugin m_owner;
        private readonly List<Slot> m_slots = new List<Slot>();
        // Settings read from the file and not bound yet: [section, key, raw value], in file order.
        private readonly List<string[]> m_unbound = new List<string[]>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            m_path = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(m_path))
            {
                Read();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again adds a second slot and a new entry in this
            // stub, whereas BepInEx returns the entry that is already bound.
            T value = defaultValue;
            for (int i = 0; i < m_unbound.Count; i++)
            {
                if (m_unbound[i][0] == section && m_unbound[i][1] == key)
                {
                    if (TryParse(m_unbound[i][2], typeof(T), out object parsed))
                    {
                        value = (T)parsed;
                    }
                    m_unbound.RemoveAt(i);
                    break;
                }
            }
            configDescription = configDescription ?? new ConfigDescription("", null);
            var entry = new ConfigEntry<T>(configDescription.AcceptableValues, value);
            m_slots.Add(new Slot
            {
                Section = section,
                Key = key,
                Description = configDescription.Description,
                TypeName = typeof(T).Name,
                DefaultText = ToText(defaultValue),
                RangeText = configDescription.AcceptableValues?.ToDescriptionString(),
                ValueText = () => ToText(entry.Value),
            });
            Save();
            return entry;
        }

        internal static string ToText(object value)
        {
            if (value is bool b)
            {
                return b ? "true" : "false";
            }
            if (value is IFormattable f)
            {
                return f.ToString(null, CultureInfo.InvariantCulture);
            }
            return value?.ToString() ?? "";
        }

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                // Only bool, float and enum types are read back in this stub. Any other type falls
                // to Enum.Parse, which throws ArgumentException, so the default is kept; BepInEx
                // also reads types such as int and string.
                if (type == typeof(bool))
                {
                    value = bool.Parse(text);
                }
                else if (type == typeof(float))
                {
                    value = float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                else
                {
                    value = Enum.Parse(type, text, true);
                }
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                return false;
            }
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(m_path))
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
                string key = line.Substring(0, eq).Trim();
                m_unbound.RemoveAll(u => u[0] == section && u[1] == key);
                m_unbound.Add(new[] { section, key, line.Substring(eq + 1).Trim() });
            }
        }

        // Sections in the order first bound, then sections only the file has.
        internal void Save()
        {
            var sections = new List<string>();
            foreach (Slot s in m_slots)
            {
                if (!sections.Contains(s.Section))
                {
                    sections.Add(s.Section);
                }
            }
            foreach (string[] u in m_unbound)
            {
                if (!sections.Contains(u[0]))
                {
                    sections.Add(u[0]);
                }
            }
            var sb = new StringBuilder();
            if (m_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {m_owner.GUID}");
                sb.AppendLine();
            }
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (Slot s in m_slots)
                {
                    if (s.Section != section)
                    {
                        continue;
                    }
                    if (s.Description.Length > 0)
                    {
                        foreach (string line in s.Description.Split('\n'))
                        {
                            sb.AppendLine("## " + line.TrimEnd('\r'));
                        }
                    }
                    sb.AppendLine("# Setting type: " + s.TypeName);
                    sb.AppendLine("# Default value: " + s.DefaultText);
                    if (s.RangeText != null)
                    {
                        sb.AppendLine(s.RangeText);
                    }
                    sb.AppendLine(s.Key + " = " + s.ValueText());
                    sb.AppendLine();
                }
                foreach (string[] u in m_unbound)
                {
                    if (u[0] == section)
                    {
                        sb.AppendLine(u[1] + " = " + u[2]);
                        sb.AppendLine();
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, sb.ToString());
        }
    }
}
