// Stand-in for the Unity engine: PlayerPrefs, kept in memory and written to a JSON file on Save.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;

        /// <summary>The file Save writes and the first use reads.</summary>
        public static string FilePath { get; set; } =
            System.Environment.GetEnvironmentVariable("PLAYERPREFS_PATH") is string p && p.Length > 0
                ? p : Path.Combine(Path.GetTempPath(), "unity-playerprefs.json");

        private static Dictionary<string, object> Values
        {
            get { if (values == null) Load(); return values; }
        }

        /// <summary>Reads the file, as a started app does.</summary>
        private static void Load()
        {
            values = new Dictionary<string, object>();
            if (!File.Exists(FilePath)) return;
            foreach (var kv in JObject.Parse(File.ReadAllText(FilePath)))
            {
                switch (kv.Value.Type)
                {
                    case JTokenType.Integer: values[kv.Key] = (int)kv.Value; break;
                    default: values[kv.Key] = (string)kv.Value; break;
                }
            }
        }

        /// <summary>
        /// Only this method writes the file in this stub; Unity also writes preferences to disk on
        /// its own when the application quits.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
        }

        internal static void Clear()
        {
            values = new Dictionary<string, object>();
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }

        public static void SetInt(string key, int value) { Values[key] = value; }
        public static void SetString(string key, string value) { Values[key] = value ?? string.Empty; }

        public static int GetInt(string key, int defaultValue = 0)
        {
            object v; return Values.TryGetValue(key, out v) && v is int i ? i : defaultValue;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            object v; return Values.TryGetValue(key, out v) && v is string s ? s : defaultValue;
        }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { Values.Remove(key); }
    }
}
