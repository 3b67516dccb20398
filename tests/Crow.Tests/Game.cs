using System;
using System.IO;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Headless;
using Xunit;

// The engine stand-in is one process-wide world: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Crow.Tests
{
    /// <summary>
    /// Runs the program in this process as the player does (same settings, scenes and prefab), on a
    /// fresh data folder. The game classes are the referenced CrowHotUpdate, not the boot's byte copy.
    /// </summary>
    public static class Game
    {
        public static readonly string RepoRoot;
        public static readonly string PlayerDir;

        static Game()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Crow.sln"))) dir = dir.Parent;
            RepoRoot = dir.FullName;
            string config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            PlayerDir = Path.Combine(RepoRoot, "stubs", "UnityPlayer", "bin", "UnityPlayer", config, "net10.0");
            Environment.SetEnvironmentVariable("UNITY_PLAYER_SETTINGS", Path.Combine(PlayerDir, "unityplayer.json"));
        }

        /// <summary>Destroys everything and points the data folder at a new empty one.</summary>
        public static string NewWorld()
        {
            Engine.Reset();
            string data = Path.Combine(Path.GetTempPath(), "crow-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            Settings.Set("persistentDataPath", data);
            UnityPlayer.Program.DeclareContent();
            return data;
        }

        public static void RunUntil(Func<bool> done, double seconds = 60)
        {
            Assert.True(Engine.RunUntil(done, seconds), "timed out");
        }

        public static T Find<T>() where T : UnityEngine.Object
        {
            return UnityEngine.Object.FindFirstObjectByType<T>();
        }

        /// <summary>Waits until every queued user-data write is acknowledged, then reads the table from the database stand-in.</summary>
        public static JToken SavedTable(string table)
        {
            bool flushed = false;
            Singleton<FirebaseUserDataManager>.Instance.FlushSync(() => flushed = true);
            RunUntil(() => flushed, 20);
            string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
            DataSnapshot snapshot = FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("data").Child(table).GetValueAsync().Result;
            return snapshot.Exists ? JToken.Parse(snapshot.GetRawJsonValue()) : null;
        }

        /// <summary>
        /// The app killed and started again on this device: what is in memory is gone, what was written to the data
        /// folder (PlayerPrefs saved, the signed-in account, the database stand-in's file) is what the new start finds.
        /// </summary>
        public static void KillAndStartAgain()
        {
            string before = Application.persistentDataPath;
            Engine.Reset();
            string after = before + "-" + Path.GetRandomFileName();
            foreach (string file in Directory.GetFiles(before, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(after, Path.GetRelativePath(before, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            Settings.Set("persistentDataPath", after);
            UnityPlayer.Program.DeclareContent();
            PlayerPrefs.SetInt("ACCEPT_TERMS", 1);
            PlayerPrefs.SetInt("ACCEPT_PRIVACY", 1);
            Crow.HotUpdate.HotUpdateEntry.Main();
            Engine.LoadScene("Title");
        }

        /// <summary>
        /// The start as a new player sees it, up to touch-to-start: the Title scene, the terms accepted by
        /// the popup's own handler, guest login, charts, and the new player's user data.
        /// </summary>
        public static void StartToTitle()
        {
            NewWorld();
            Crow.HotUpdate.HotUpdateEntry.Main();
            Engine.LoadScene("Title");
            RunUntil(() => Find<PopupTerms>() != null);
            Find<PopupTerms>().ClickAllOk();
            RunUntil(() => Singleton<BackendManager>.Instance.IsLoadComplete);
        }

        /// <summary>The start, then the touch-to-start handler until the Main scene is in place.</summary>
        public static void StartToMain()
        {
            StartToTitle();
            RunUntil(() =>
            {
                if (Find<TitleManager>() != null) Find<TitleManager>().GoMain();
                return Singleton<CustomSceneManager>.Instance.CurrentScene == CustomSceneManager.Scene.Main
                    && Find<BattleManager>() != null;
            });
        }
    }
}
