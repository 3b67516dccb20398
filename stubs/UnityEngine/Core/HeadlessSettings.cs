// Stand-in for the Unity player settings (Unity engine): the headless player's settings file, unityplayer.json.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace UnityEngine.Headless
{
    public static class Settings
    {
        private static readonly object Gate = new object();
        private static Dictionary<string, string> values;
        private static Dictionary<string, string> hosts;
        private static string baseDirectory;

        /// <summary>The folder of the settings file; relative paths in the settings resolve against it.</summary>
        public static string BaseDirectory
        {
            get { Load(); return baseDirectory; }
        }

        public static IDictionary<string, string> Hosts
        {
            get { Load(); return hosts; }
        }

        public static string Get(string key, string fallback)
        {
            Load();
            lock (Gate)
            {
                return values.TryGetValue(key, out string value) && value != null ? value : fallback;
            }
        }

        public static void Set(string key, string value)
        {
            Load();
            lock (Gate)
            {
                values[key] = value;
            }
        }

        /// <summary>A path setting resolved against BaseDirectory.</summary>
        internal static string GetPath(string key, string fallback)
        {
            return Path.GetFullPath(Path.Combine(BaseDirectory, Get(key, fallback)));
        }

        private static void Load()
        {
            if (values != null) return;
            lock (Gate)
            {
                if (values != null) return;
                var loaded = new Dictionary<string, string>(StringComparer.Ordinal);
                var loadedHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string file = Environment.GetEnvironmentVariable("UNITY_PLAYER_SETTINGS");
                if (string.IsNullOrEmpty(file))
                    file = Path.Combine(AppContext.BaseDirectory, "unityplayer.json");
                file = Path.GetFullPath(file);
                baseDirectory = Path.GetDirectoryName(file);
                if (File.Exists(file))
                {
                    JObject root = JObject.Parse(File.ReadAllText(file));
                    foreach (var property in root.Properties())
                    {
                        if (property.Value is JObject map && property.Name == "hosts")
                        {
                            foreach (var host in map.Properties())
                                loadedHosts[host.Name] = Path.GetFullPath(Path.Combine(baseDirectory, (string)host.Value));
                        }
                        else if (property.Value.Type != JTokenType.Null)
                        {
                            loaded[property.Name] = property.Value.ToString();
                        }
                    }
                }
                hosts = loadedHosts;
                values = loaded;
            }
        }
    }
}
