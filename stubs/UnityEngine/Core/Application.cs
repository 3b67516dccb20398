// Stand-in for UnityEngine.Application (Unity engine), written from the game's calls.
using System;
using System.IO;
using System.Threading;
using UnityEngine.Headless;

namespace UnityEngine
{
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }

    public enum SystemLanguage { Chinese = 6, English = 10, French = 14, German = 15, Japanese = 22, Korean = 23, Spanish = 34, Unknown = 42 }

    /// <summary>Paths and version come from the player settings (Headless.Settings).</summary>
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static bool isPlaying => true;

        public static string version => Settings.Get("version", "1.0.0");

        public static string identifier => Settings.Get("identifier", "com.example.game");

        /// <summary>
        /// The platform, system language and network reachability below are fixed values in this
        /// stub. Unity reports the device's real platform, language and network state.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.IPhonePlayer;

        public static SystemLanguage systemLanguage => SystemLanguage.English;

        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static int targetFrameRate { get; set; } = -1;

        public static CancellationToken exitCancellationToken => Engine.ExitToken;

        public static string persistentDataPath
        {
            get
            {
                string path = Settings.GetPath("persistentDataPath", "PlayerData");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string streamingAssetsPath => Settings.GetPath("streamingAssetsPath", "StreamingAssets");

        /// <summary>
        /// In this stub the URL is only printed to the console. Unity opens it with the system's
        /// browser or URL handler.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("[Application] OpenURL " + url);
        }

        public static void Quit() => Engine.Quit();

        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.HasScene(levelName);

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }
}
