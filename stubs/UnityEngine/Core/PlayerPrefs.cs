// Stand-in for UnityEngine.PlayerPrefs (Unity engine), written from the game's calls.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>Kept in memory and written to persistentDataPath/PlayerPrefs.json on Save (and when the player exits).</summary>
    public static class PlayerPrefs
    {
        private class Store
        {
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }

        /// <summary>
        /// Every call takes this lock, so any thread may use these methods here, whereas Unity's
        /// PlayerPrefs throws when called from a thread other than the main one.
        /// </summary>
        private static readonly object Gate = new object();
        // Not JsonConvert's defaults: the game replaces those.
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings());
        private static Store store;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Store Data
        {
            get
            {
                string file = FilePath;
                if (store == null || loadedFrom != file)
                {
                    store = new Store();
                    if (File.Exists(file))
                    {
                        JObject root = JObject.Parse(File.ReadAllText(file));
                        foreach (var p in ((JObject)root["ints"]).Properties()) store.ints[p.Name] = (int)p.Value;
                        foreach (var p in ((JObject)root["floats"]).Properties()) store.floats[p.Name] = (float)p.Value;
                        foreach (var p in ((JObject)root["strings"]).Properties()) store.strings[p.Name] = (string)p.Value;
                    }
                    loadedFrom = file;
                }
                return store;
            }
        }

        public static bool HasKey(string key)
        {
            lock (Gate)
            {
                Store s = Data;
                return s.ints.ContainsKey(key) || s.floats.ContainsKey(key) || s.strings.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (Gate)
            {
                Store s = Data;
                s.ints.Remove(key);
                s.floats.Remove(key);
                s.strings.Remove(key);
            }
        }

        public static void DeleteAll()
        {
            lock (Gate)
            {
                store = new Store();
                loadedFrom = FilePath;
            }
        }

        public static void SetInt(string key, int value)
        {
            lock (Gate) { DeleteKey(key); Data.ints[key] = value; }
        }

        public static void SetFloat(string key, float value)
        {
            lock (Gate) { DeleteKey(key); Data.floats[key] = value; }
        }

        public static void SetString(string key, string value)
        {
            lock (Gate) { DeleteKey(key); Data.strings[key] = value ?? ""; }
        }

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue)
        {
            lock (Gate) { return Data.ints.TryGetValue(key, out int v) ? v : defaultValue; }
        }

        public static float GetFloat(string key) => GetFloat(key, 0f);

        public static float GetFloat(string key, float defaultValue)
        {
            lock (Gate) { return Data.floats.TryGetValue(key, out float v) ? v : defaultValue; }
        }

        public static string GetString(string key) => GetString(key, "");

        public static string GetString(string key, string defaultValue)
        {
            lock (Gate) { return Data.strings.TryGetValue(key, out string v) ? v : defaultValue; }
        }

        public static void Save()
        {
            lock (Gate)
            {
                Store s = Data;
                string file = FilePath;
                string temp = file + ".tmp";
                var root = new JObject
                {
                    ["ints"] = JObject.FromObject(s.ints, Serializer),
                    ["floats"] = JObject.FromObject(s.floats, Serializer),
                    ["strings"] = JObject.FromObject(s.strings, Serializer),
                };
                File.WriteAllText(temp, root.ToString(Formatting.Indented));
                File.Move(temp, file, true);
            }
        }
    }
}
