// Stand-in for Unity's PlayerPrefs (not Unity): typed key/value pairs kept in a file under persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;
        private static bool dirty;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, object>();
                    if (File.Exists(FilePath))
                    {
                        foreach (string line in File.ReadAllLines(FilePath))
                        {
                            string[] parts = line.Split('\t');
                            if (parts.Length == 3)
                            {
                                string key = Unescape(parts[1]);
                                string text = Unescape(parts[2]);
                                values[key] = parts[0] == "i" ? int.Parse(text, CultureInfo.InvariantCulture)
                                    : parts[0] == "f" ? (object)float.Parse(text, CultureInfo.InvariantCulture)
                                    : text;
                            }
                        }
                    }
                }

                return values;
            }
        }

        public static void SetInt(string key, int value) => Set(key, value);

        public static void SetFloat(string key, float value) => Set(key, value);

        public static void SetString(string key, string value) => Set(key, value ?? string.Empty);

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            dirty |= Values.Remove(key);
        }

        public static void DeleteAll()
        {
            Values.Clear();
            dirty = true;
        }

        /// <summary>
        /// Writes only when something changed since the last load or save; Unity also writes its
        /// preferences automatically when the application quits, which nothing in this class does.
        /// </summary>
        public static void Save()
        {
            if (!dirty || values == null)
            {
                return;
            }

            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, object> pair in values)
            {
                string type = pair.Value is int ? "i" : pair.Value is float ? "f" : "s";
                string value = pair.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                text.Append(type).Append('\t').Append(Escape(pair.Key)).Append('\t').Append(Escape(value)).Append('\n');
            }

            File.WriteAllText(FilePath, text.ToString());
            dirty = false;
        }

        internal static void Reload()
        {
            if (values != null && dirty && Directory.Exists(Application.persistentDataPath))
            {
                Save();
            }

            values = null;
            dirty = false;
        }

        private static void Set(string key, object value)
        {
            Values[key] = value;
            dirty = true;
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string s)
        {
            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    b.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
                }
                else
                {
                    b.Append(s[i]);
                }
            }

            return b.ToString();
        }
    }
}
