// Stand-in for BepInEx 5, the mod loader: the plug-in's config file, its entries and keyboard
// shortcuts. Entries are read from the file when bound and the file is written whenever one is bound
// or set. No loader source was used.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        // The text saved under each "section\nkey", read once when the file is opened.
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && split > 0) _saved[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_saved.TryGetValue(section + "\n" + key, out string text) && TryRead(text, out T saved)) value = saved;
            // A key bound twice gets a second entry here, and Save then writes it twice; BepInEx
            // hands back the entry already bound for that section and key.
            var entry = new ConfigEntry<T>(this, section, key, value, description);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    string value = entry.BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
                    // Only the description line is written above each setting here; BepInEx also
                    // writes comment lines giving the setting's type and default value.
                    text.AppendLine("## " + entry.Description).AppendLine(entry.Key + " = " + value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static bool TryRead<T>(string text, out T value)
        {
            value = default(T);
            try
            {
                if (typeof(T) == typeof(KeyboardShortcut)) value = (T)(object)KeyboardShortcut.Deserialize(text);
                else if (typeof(T).IsEnum) value = (T)Enum.Parse(typeof(T), text, true);
                else value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException || exception is InvalidCastException)
            {
                return false;
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
            : base(section, key, description)
        {
            _file = file;
            _value = value;
        }

        /// <summary>Setting it saves the file at once, as the loader's config does by default.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }

        public override object BoxedValue => _value;
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }

        private KeyCode[] Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>True in the frame in which the main key is pressed while each modifier is held.</summary>
        public bool IsDown()
        {
            return Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        /// <summary>The text it is saved as: the modifiers, then the main key, joined by " + ".</summary>
        public override string ToString()
        {
            return string.Join(" + ", Modifiers.Concat(new[] { MainKey }));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, and TryRead then keeps the default; BepInEx's
            // Deserialize catches the failure itself, logs it and returns an empty shortcut.
            KeyCode[] keys = text.Split('+').Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key.Trim())).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.Length == other.Modifiers.Length && !Modifiers.Except(other.Modifiers).Any();
        }

        public override int GetHashCode()
        {
            return (int)MainKey;
        }
    }
}
