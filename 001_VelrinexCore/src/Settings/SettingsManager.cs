using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velrinex.Core.Settings
{
    /// <summary>
    /// Process-wide settings store kept as JSON in %APPDATA%\Velrinex\settings.json. Keys are
    /// dotted paths into nested objects ("Colors.AutoColor.Behavior.Dates"). Set* only stages a
    /// value in memory; Save writes the file and Load reads it again.
    /// </summary>
    public class SettingsManager
    {
        private static readonly Lazy<SettingsManager> _instance = new Lazy<SettingsManager>(() =>
        {
            var manager = new SettingsManager();
            manager.Load();
            return manager;
        });

        private readonly object _sync = new object();
        private readonly string _filePath;
        private JObject _root = new JObject();

        private SettingsManager()
        {
            _filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Velrinex", "settings.json");
        }

        /// <summary>
        /// The settings store shared by the whole process, loaded from disk on first use.
        /// </summary>
        public static SettingsManager Instance => _instance.Value;

        /// <summary>
        /// Reads the settings file again. A missing or unreadable file leaves the store empty, so
        /// every caller falls back to its own defaults.
        /// </summary>
        public void Load()
        {
            lock (_sync)
            {
                try
                {
                    _root = File.Exists(_filePath)
                        ? JObject.Parse(File.ReadAllText(_filePath))
                        : new JObject();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error loading settings: {ex.Message}");
                    _root = new JObject();
                }
            }
        }

        /// <summary>
        /// Writes every staged value to the settings file.
        /// </summary>
        public void Save()
        {
            lock (_sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                File.WriteAllText(_filePath, _root.ToString(Formatting.Indented));
            }
        }

        /// <summary>
        /// The live root object; changes made to it are written by the next Save.
        /// </summary>
        public JObject GetAllSettings()
        {
            lock (_sync)
            {
                return _root;
            }
        }

        /// <summary>
        /// The value at the dotted key as text, or the default when it is not set.
        /// </summary>
        public string GetString(string key, string defaultValue)
        {
            var token = Find(key);
            if (token == null || token.Type == JTokenType.Null)
                return defaultValue;
            return token is JValue value
                ? Convert.ToString(value.Value, CultureInfo.InvariantCulture)
                : token.ToString(Formatting.None);
        }

        /// <summary>
        /// Stages a text value at the dotted key.
        /// </summary>
        public void SetString(string key, string value)
        {
            Put(key, new JValue(value));
        }

        /// <summary>
        /// The value at the dotted key as a whole number, or the default when it is not set or not a number.
        /// </summary>
        public int GetInt(string key, int defaultValue)
        {
            return int.TryParse(GetString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value
                : defaultValue;
        }

        /// <summary>
        /// Stages a whole number at the dotted key.
        /// </summary>
        public void SetInt(string key, int value)
        {
            Put(key, new JValue(value));
        }

        /// <summary>
        /// The value at the dotted key as a flag, or the default when it is not set or not a flag.
        /// </summary>
        public bool GetBool(string key, bool defaultValue)
        {
            return bool.TryParse(GetString(key, null), out bool value) ? value : defaultValue;
        }

        /// <summary>
        /// Stages a flag at the dotted key.
        /// </summary>
        public void SetBool(string key, bool value)
        {
            Put(key, new JValue(value));
        }

        /// <summary>
        /// The objects of the array at the dotted key; empty when it is not set.
        /// </summary>
        public List<JObject> GetList(string key)
        {
            return Find(key) is JArray array
                ? array.OfType<JObject>().Select(item => (JObject)item.DeepClone()).ToList()
                : new List<JObject>();
        }

        /// <summary>
        /// Stages the array at the dotted key, replacing the whole stored list.
        /// </summary>
        public void SetList(string key, List<JObject> items)
        {
            Put(key, new JArray(items ?? new List<JObject>()));
        }

        private JToken Find(string key)
        {
            lock (_sync)
            {
                JToken node = _root;
                foreach (var part in key.Split('.'))
                {
                    node = (node as JObject)?[part];
                    if (node == null)
                        return null;
                }
                return node;
            }
        }

        private void Put(string key, JToken value)
        {
            lock (_sync)
            {
                var parts = key.Split('.');
                var node = _root;
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    if (!(node[parts[i]] is JObject child))
                    {
                        child = new JObject();
                        node[parts[i]] = child;
                    }
                    node = child;
                }
                node[parts[parts.Length - 1]] = value;
            }
        }
    }
}
