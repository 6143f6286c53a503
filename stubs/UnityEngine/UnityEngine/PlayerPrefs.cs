// Stand-in for the Unity engine (UnityEngine.CoreModule): PlayerPrefs, kept in PlayerPrefs.json under Application.persistentDataPath (read at first use, written on Save and at quit).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";
        private static readonly object gate = new object();
        private static Dictionary<string, object> values;
        private static string loadedFrom;
        private static bool dirty;

        private static Dictionary<string, object> Values
        {
            get
            {
                var path = Path.Combine(Application.persistentDataPath, FileName);
                // When Application.persistentDataPath differs from the path already loaded, the
                // values in memory are replaced by the new file's without being saved, so unsaved
                // changes are lost. Unity keeps a single store per application, outside
                // persistentDataPath.
                if (values == null || loadedFrom != path)
                {
                    values = Read(path);
                    loadedFrom = path;
                    dirty = false;
                }
                return values;
            }
        }

        public static void SetInt(string key, int value) => Set(key, value);

        public static void SetFloat(string key, float value) => Set(key, value);

        public static void SetString(string key, string value) => Set(key, value ?? "");

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue) => Get(key, out var v) && v is int i ? i : defaultValue;

        public static float GetFloat(string key) => GetFloat(key, 0f);

        public static float GetFloat(string key, float defaultValue) => Get(key, out var v) && v is float f ? f : defaultValue;

        public static string GetString(string key) => GetString(key, "");

        public static string GetString(string key, string defaultValue) => Get(key, out var v) && v is string s ? s : defaultValue;

        public static bool HasKey(string key)
        {
            lock (gate)
            {
                return Values.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (gate)
            {
                dirty |= Values.Remove(key);
            }
        }

        public static void DeleteAll()
        {
            lock (gate)
            {
                Values.Clear();
                dirty = true;
            }
        }

        public static void Save()
        {
            lock (gate)
            {
                if (values == null || !dirty)
                {
                    return;
                }
                var path = loadedFrom;
                var temp = path + ".tmp";
                using (var stream = File.Create(temp))
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    writer.WriteStartObject();
                    foreach (var pair in values)
                    {
                        writer.WriteStartObject(pair.Key);
                        switch (pair.Value)
                        {
                            case int i:
                                writer.WriteNumber("int", i);
                                break;
                            case float f:
                                writer.WriteNumber("float", f);
                                break;
                            default:
                                writer.WriteString("string", (string)pair.Value);
                                break;
                        }
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }
                File.Move(temp, path, true);
                dirty = false;
            }
        }

        /// <summary>Drops the values in memory so the next read loads the file again (tests).</summary>
        internal static void Unload()
        {
            lock (gate)
            {
                values = null;
                loadedFrom = null;
                dirty = false;
            }
        }

        private static void Set(string key, object value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            lock (gate)
            {
                Values[key] = value;
                dirty = true;
            }
        }

        private static bool Get(string key, out object value)
        {
            lock (gate)
            {
                return Values.TryGetValue(key ?? "", out value);
            }
        }

        private static Dictionary<string, object> Read(string path)
        {
            var result = new Dictionary<string, object>();
            if (!File.Exists(path))
            {
                return result;
            }
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                foreach (var entry in document.RootElement.EnumerateObject())
                {
                    foreach (var typed in entry.Value.EnumerateObject())
                    {
                        switch (typed.Name)
                        {
                            case "int":
                                result[entry.Name] = typed.Value.GetInt32();
                                break;
                            case "float":
                                result[entry.Name] = typed.Value.GetSingle();
                                break;
                            case "string":
                                result[entry.Name] = typed.Value.GetString();
                                break;
                        }
                    }
                }
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is FormatException)
            {
                Debug.LogWarning("PlayerPrefs: " + path + " could not be read (" + e.Message + "); starting empty.");
            }
            return result;
        }
    }
}
