// Stand-in for UnityEngine.PlayerPrefs: keys kept in playerprefs.json in Engine.DataPath, loaded
// on first use and written on every set, so the next run sees them (rewritten in place: truncating to
// zero first makes ext4 flush the file on close, which took milliseconds a set).
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;

        static PlayerPrefs()
        {
            Engine.Resetting += () => values = null;
        }

        static string FilePath => Path.Combine(Engine.DataPath, "playerprefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                {
                    foreach (var p in JObject.Parse(File.ReadAllText(FilePath)).Properties())
                    {
                        if (p.Value.Type == JTokenType.Integer) values[p.Name] = (int)p.Value;
                        else if (p.Value.Type == JTokenType.Float) values[p.Name] = (float)p.Value;
                        else values[p.Name] = (string)p.Value;
                    }
                }
                return values;
            }
        }

        /// <summary>
        /// Every set writes the file here at once; Unity keeps sets in memory until
        /// PlayerPrefs.Save or a normal quit.
        /// </summary>
        static void Set(string key, object value)
        {
            Values[key] = value;
            Directory.CreateDirectory(Engine.DataPath);
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(values, Formatting.Indented));
            using (var file = new FileStream(FilePath, FileMode.OpenOrCreate))
            {
                file.Write(bytes, 0, bytes.Length);
                file.SetLength(bytes.Length);
            }
        }

        static T Get<T>(string key, T defaultValue) => Values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
    }
}
