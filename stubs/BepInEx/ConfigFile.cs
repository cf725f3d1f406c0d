// Stand-in for BepInEx's configuration (ConfigFile, ConfigEntry, ConfigDescription, AcceptableValueRange) backed by a real .cfg file, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads the .cfg once into unbound section/key/value lines, where a later duplicate key
    /// replaces an earlier one. The first Bind of a section and key takes that stored text, and
    /// later Binds return the same entry. Values are clamped to any AcceptableValueRange. The whole
    /// file is rewritten after every Bind and every Value set, with "## " description lines and no
    /// type or default notes.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly List<IConfigEntry> entries = new();
        readonly List<(string Section, string Key, string Value)> unbound = new();

        internal ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                unbound.RemoveAll(u => u.Section == section && u.Key == key);
                unbound.Add((section, key, line.Substring(eq + 1).Trim()));
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            int stored = unbound.FindIndex(u => u.Section == section && u.Key == key);
            if (stored >= 0)
            {
                entry.SetFromText(unbound[stored].Value);
                unbound.RemoveAt(stored);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            var sections = entries.Select(e => e.Section).Concat(unbound.Select(u => u.Section)).Distinct();
            foreach (var section in sections)
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (var entry in entries.Where(e => e.Section == section))
                {
                    text.Append('\n');
                    foreach (var line in entry.Description.Description.Split('\n'))
                        text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.ValueText).Append('\n');
                }
                foreach (var (_, key, value) in unbound.Where(u => u.Section == section))
                    text.Append('\n').Append(key).Append(" = ").Append(value).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        ConfigDescription Description { get; }
        string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        readonly string section, key;
        readonly ConfigDescription description;
        T value;
        public ConfigFile ConfigFile { get; }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigFile = file; this.section = section; this.key = key; this.description = description;
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set { this.value = Clamp(value); ConfigFile.Save(); }
        }

        string IConfigEntry.Section => section;
        string IConfigEntry.Key => key;
        ConfigDescription IConfigEntry.Description => description;
        string IConfigEntry.ValueText => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        T Clamp(T candidate) => description.AcceptableValues == null ? candidate : (T)description.AcceptableValues.Clamp(candidate);

        internal void SetFromText(string text)
        {
            // Text that does not convert leaves the default, as in BepInEx, but parsing goes
            // through Convert.ChangeType rather than BepInEx's TOML converters, so a stored enum
            // value is never loaded here.
            try { value = Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) {}
        }
    }

    public class ConfigDescription
    {
        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }
}
