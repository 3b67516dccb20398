/*
 * Drives the boot and its update checks in two ways. The first two tests start the headless player
 * as a child process, give it a rewritten settings file whose data folder is a fresh temp folder,
 * and read its combined output for the boot phases or for a final error. The other tests call
 * HotUpdateBoot's public and private members directly, the private ones by reflection, after
 * Game.NewWorld. They cover the DLL update rule, remote manifest and cached DLL checks, and the
 * bundle update. RunBundleUpdate serves a manifest and one bundle from local folders by repointing
 * Settings.Hosts entries, runs the update coroutine to its end, and then puts the hosts back.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Headless;
using Xunit;

namespace Crow.Tests
{
    /// <summary>The boot and the code and bundle updates (Assembly-CSharp HotUpdateBoot).</summary>
    public class BootTests
    {
        /// <summary>
        /// Takes in both static and instance non-public members, so one value finds the static
        /// checks and the instance coroutine CheckAndDownloadBundleUpdates.
        /// </summary>
        static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        static string Md5(byte[] data)
        {
            // Gives the hash as lowercase hex with the dashes removed, so BitConverter's "AB-CD"
            // becomes "abcd". This is the form written here into PlayerPrefs and into the served
            // manifest.
            using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void Player_RunsTheSevenBootPhasesAndEntersTheGameCode()
        {
            // The "N" format gives 32 hex digits and no dashes, so each run gets its own folder
            // and starts with no player data left by another run.
            string data = Path.Combine(Path.GetTempPath(), "crow-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            string settings = Path.Combine(data, "unityplayer.json");
            var json = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(
                File.ReadAllText(Path.Combine(Game.PlayerDir, "unityplayer.json")));
            // The shipped settings hold these paths relative to the player folder, and the copy in
            // the temp folder needs them absolute.
            foreach (string key in new[] { "streamingAssetsPath", "resourcesPath" })
                json[key] = Path.Combine(Game.PlayerDir, (string)json[key]);
            // Only persistent data is moved into the temp folder, so the player starts with no
            // cached game code and no saved prefs.
            json["persistentDataPath"] = Path.Combine(data, "PlayerData");
            var hosts = (Newtonsoft.Json.Linq.JObject)json["hosts"];
            // Each host maps a name to a folder, and these are rebased onto the player folder as
            // well.
            foreach (var host in hosts.Properties()) host.Value = Path.Combine(Game.PlayerDir, (string)host.Value);
            File.WriteAllText(settings, JsonConvert.SerializeObject(json));
            File.Copy(Path.Combine(Game.PlayerDir, "serializedfields.json"), Path.Combine(data, "serializedfields.json"));

            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(Game.PlayerDir, "UnityPlayer.dll") + "\" --seconds 15")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            // The player reads its settings from the file this variable names, which makes it use
            // the rewritten copy and not the shipped one.
            start.Environment["UNITY_PLAYER_SETTINGS"] = settings;
            string log;
            using (Process player = Process.Start(start))
            {
                // Both streams are read asynchronously before the wait. Otherwise a full pipe on
                // either one could block the child while WaitForExit blocks the test.
                var stdout = player.StandardOutput.ReadToEndAsync();
                var stderr = player.StandardError.ReadToEndAsync();
                // The test waits up to 120 seconds, well beyond the player's own 15-second run.
                Assert.True(player.WaitForExit(120000));
                log = stdout.Result + stderr.Result;
            }
            // Each search starts where the last step was found, so the steps must occur in the
            // listed order. The list includes the failed DLL update check, so the boot must carry
            // on to load the code after that failure.
            int at = 0;
            foreach (string step in new[] {
                "Loading runtime metadata", "Checking for game code updates", "DLL update check failed",
                "Loading game code", "[Crow.HotUpdate] Entry reached", "Checking chart pack",
                "Checking asset bundle updates", "Reading bundle manifest", "Loading title screen" })
            {
                int found = log.IndexOf(step, at, StringComparison.Ordinal);
                // The whole log goes into the failure message so the phase that went missing can
                // be seen.
                Assert.True(found >= 0, "missing or out of order: " + step + "\n" + log);
                at = found;
            }
        }

        [Fact]
        public void Player_WithNoGameCodeStopsAtTheErrorAndLoadsNoTitle()
        {
            string data = Path.Combine(Path.GetTempPath(), "crow-tests", Guid.NewGuid().ToString("N"));
            // Only the streaming assets are copied, because the deleted game code must be missing
            // from this copy while the shipped player folder stays as it is.
            string assets = Path.Combine(data, "StreamingAssets"), shipped = Path.Combine(Game.PlayerDir, "StreamingAssets");
            // The shipped files without the bundled game code (and no cached copy on the device).
            foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                // The copy skips only the bundled game code. With no cached copy in the fresh data
                // folder either, the boot has no code to load.
                if (Path.GetFileName(file) == "CrowHotUpdate.dll.bytes") continue;
                string copy = Path.Combine(assets, Path.GetRelativePath(shipped, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            string settings = Path.Combine(data, "unityplayer.json");
            var json = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(
                File.ReadAllText(Path.Combine(Game.PlayerDir, "unityplayer.json")));
            // Unlike the first test, streaming assets point at the stripped copy. The resource and
            // host paths are rebased the same way.
            json["streamingAssetsPath"] = assets;
            json["resourcesPath"] = Path.Combine(Game.PlayerDir, (string)json["resourcesPath"]);
            json["persistentDataPath"] = Path.Combine(data, "PlayerData");
            var hosts = (Newtonsoft.Json.Linq.JObject)json["hosts"];
            foreach (var host in hosts.Properties()) host.Value = Path.Combine(Game.PlayerDir, (string)host.Value);
            File.WriteAllText(settings, JsonConvert.SerializeObject(json));
            File.Copy(Path.Combine(Game.PlayerDir, "serializedfields.json"), Path.Combine(data, "serializedfields.json"));

            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(Game.PlayerDir, "UnityPlayer.dll") + "\" --seconds 10")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            start.Environment["UNITY_PLAYER_SETTINGS"] = settings;
            string log;
            using (Process player = Process.Start(start))
            {
                var stdout = player.StandardOutput.ReadToEndAsync();
                var stderr = player.StandardError.ReadToEndAsync();
                Assert.True(player.WaitForExit(120000));
                log = stdout.Result + stderr.Result;
            }
            // The error stays the boot's last word: no later phase overwrites it and no Title opens without code.
            const string error = "[HotUpdateBoot] ERROR: HotUpdate DLL not found!";
            Assert.Contains(error, log);
            // Only the text after the first occurrence of the error is searched. Any later
            // "[HotUpdateBoot]" line would mean a later phase ran.
            Assert.DoesNotContain("[HotUpdateBoot]", log.Substring(log.IndexOf(error, StringComparison.Ordinal) + error.Length));
        }

        [Fact]
        public void DllUpdate_IsDownloadedOnlyForANewerVersionOrAReplacedHash()
        {
            // A higher first version than the third downloads even when the hashes match, as 3
            // against 2 does here.
            Assert.True(HotUpdateBoot.ShouldDownloadDllUpdate(3, "aa", 2, "aa"));
            // A lower first version does not download, even when the hashes differ.
            Assert.False(HotUpdateBoot.ShouldDownloadDllUpdate(1, "bb", 2, "aa"));
            // With equal versions, a different hash downloads.
            Assert.True(HotUpdateBoot.ShouldDownloadDllUpdate(2, "bb", 2, "aa"));
            // The hashes are compared without regard to case, so "AA" against "aa" counts as the
            // same hash.
            Assert.False(HotUpdateBoot.ShouldDownloadDllUpdate(2, "AA", 2, "aa"));
            // An empty hash is not taken as a replacement.
            Assert.False(HotUpdateBoot.ShouldDownloadDllUpdate(2, "", 2, "aa"));
        }

        [Fact]
        public void RemoteManifest_MustBeLiveIosAndThisAppVersion()
        {
            Game.NewWorld();
            MethodInfo check = typeof(HotUpdateBoot).GetMethod("IsRemoteManifestCompatible", Private);
            // The last two arguments are fixed at "ios" and "DLL", and only the manifest's env,
            // platform and version change between cases. Only "live", "ios" and the running app
            // version pass, and a null env is refused.
            Func<string, string, string, bool> compatible = (env, platform, version) =>
                (bool)check.Invoke(null, new object[] { env, platform, version, "ios", "DLL" });
            Assert.True(compatible("live", "ios", Application.version));
            Assert.False(compatible("dev", "ios", Application.version));
            Assert.False(compatible("live", "android", Application.version));
            Assert.False(compatible("live", "ios", "0.9.9"));
            Assert.False(compatible(null, "ios", Application.version));
        }

        [Fact]
        public void CachedDll_IsUsedOnlyWhenItsIdentityAndHashMatch()
        {
            Game.NewWorld();
            // The cached file lives in persistentDataPath, and the five PlayerPrefs entries below
            // describe it: version, MD5 of its bytes, env, platform and app version.
            string dll = Path.Combine(Application.persistentDataPath, "CrowHotUpdate.dll.bytes");
            byte[] bytes = Encoding.UTF8.GetBytes("cached game code");
            File.WriteAllBytes(dll, bytes);
            PlayerPrefs.SetInt("hotupdate_dll_version", 4);
            PlayerPrefs.SetString("hotupdate_dll_hash", Md5(bytes));
            PlayerPrefs.SetString("hotupdate_dll_env", "live");
            PlayerPrefs.SetString("hotupdate_dll_platform", "ios");
            PlayerPrefs.SetString("hotupdate_dll_app_version", Application.version);
            MethodInfo load = typeof(HotUpdateBoot).GetMethod("TryLoadCompatibleCachedDll", Private);
            Func<bool> loads = () => (bool)load.Invoke(null, new object[] { dll, "ios", null });

            // The cache loads when every recorded value matches the file and this build.
            Assert.True(loads());
            PlayerPrefs.SetString("hotupdate_dll_hash", Md5(Encoding.UTF8.GetBytes("other")));
            // The same file with a recorded hash of other bytes is refused.
            Assert.False(loads());
            PlayerPrefs.SetString("hotupdate_dll_hash", Md5(bytes));
            PlayerPrefs.SetString("hotupdate_dll_app_version", "0.0.1");
            // The hash is correct again, but the recorded app version no longer matches, so the
            // cache is still refused.
            Assert.False(loads());

            // At boot an incompatible cached DLL is deleted and its record cleared.
            typeof(HotUpdateBoot).GetMethod("InvalidateIncompatibleCachedDll", Private).Invoke(null, new object[] { "ios" });
            Assert.False(File.Exists(dll));
            // The record left by the last case has the wrong app version, so the file goes and the
            // version reads back as the default 0.
            Assert.Equal(0, PlayerPrefs.GetInt("hotupdate_dll_version", 0));
        }

        /// <summary>Serves a bundle manifest and the storage objects from folders behind the host map, then runs the update step.</summary>
        static string RunBundleUpdate(string changedBundleHash, byte[] changedBundle)
        {
            Game.NewWorld();
            // The served folders sit next to this world's data folder and carry a "-web" suffix,
            // so they are unique to the world and still outside its data.
            string web = Path.Combine(Application.persistentDataPath, "..", Path.GetFileName(Application.persistentDataPath) + "-web");
            string manifestPath = Path.Combine(web, "db", "hotupdate_bundles", "ios.json");
            Directory.CreateDirectory(Path.GetDirectoryName(manifestPath));
            // The embedded manifest supplies the graphic_cost entry unchanged, so in the served
            // manifest only graphic_core has a new hash.
            var embedded = JsonUtility.FromJson<BundleManifest>(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Bundles", "bundle_manifest.json")));
            var server = new BundleManifest { env = "live", platform = "ios", targetAppVersion = Application.version };
            server.bundles.Add(new BundleManifest.BundleEntry { name = "graphic_core", hash = changedBundleHash, size = changedBundle.Length });
            server.bundles.Add(embedded.Find("graphic_cost"));
            File.WriteAllText(manifestPath, JsonUtility.ToJson(server));
            // Only graphic_core is put into storage, so the update can succeed only if it fetches
            // that one bundle.
            string stored = Path.Combine(web, "storage", "hotupdate-storage.example", "hotupdate_bundles", "ios", "graphic_core");
            Directory.CreateDirectory(Path.GetDirectoryName(stored));
            File.WriteAllBytes(stored, changedBundle);
            // The original host folders are kept so they can be put back after the run.
            string db = Settings.Hosts["hotupdate-db.example"], storage = Settings.Hosts["firebasestorage.googleapis.com"];
            Settings.Hosts["hotupdate-db.example"] = Path.Combine(web, "db");
            Settings.Hosts["firebasestorage.googleapis.com"] = Path.Combine(web, "storage");

            // The boot component stays inactive, so its own Start (the whole boot, which would load a second
            // copy of the game code into this process) never runs; a plain host runs the update step.
            var holder = new GameObject("boot");
            holder.SetActive(false);
            var boot = holder.AddComponent<HotUpdateBoot>();
            bool done = false;
            // The coroutine is started on a separate active object, since the holder is inactive.
            // Wrap sets done once the update step has finished, and the test waits up to 30
            // seconds for it.
            new GameObject("host").AddComponent<CoroutineHost>().StartCoroutine(Wrap((IEnumerator)typeof(HotUpdateBoot).GetMethod("CheckAndDownloadBundleUpdates", Private).Invoke(boot, null), () => done = true));
            Game.RunUntil(() => done, 30);
            Settings.Hosts["hotupdate-db.example"] = db;
            Settings.Hosts["firebasestorage.googleapis.com"] = storage;
            // The promoted bundle set is expected in the Bundles folder under persistent data.
            return Path.Combine(Application.persistentDataPath, "Bundles");
        }

        /// <summary>
        /// An empty component whose only use is to run coroutines.
        /// </summary>
        class CoroutineHost : MonoBehaviour { }

        static IEnumerator Wrap(IEnumerator inner, Action after)
        {
            // Yielding the inner enumerator runs the nested coroutine to its end before after is
            // called.
            yield return inner;
            after();
        }

        [Fact]
        public void BundleUpdate_DownloadsOnlyChangedBundlesAndPromotesACompleteSet()
        {
            byte[] changed = Encoding.UTF8.GetBytes("new graphic_core bundle");
            // The bundle is served with its true MD5, so the download verifies.
            string bundles = RunBundleUpdate(Md5(changed), changed);
            Assert.Equal(changed, File.ReadAllBytes(Path.Combine(bundles, "graphic_core")));
            // graphic_cost is not written here, because its hash matches the embedded one.
            Assert.False(File.Exists(Path.Combine(bundles, "graphic_cost")));
            var local = JsonUtility.FromJson<BundleManifest>(File.ReadAllText(Path.Combine(bundles, "bundle_manifest.json")));
            // The local manifest now records the new hash of graphic_core.
            Assert.Equal(Md5(changed), local.Find("graphic_core").hash);

            // A download whose bytes do not match the manifest hash leaves the installed set as it was.
            bundles = RunBundleUpdate(Md5(Encoding.UTF8.GetBytes("something else")), changed);
            // RunBundleUpdate starts a new world, so this checks only what the failed run left
            // behind: either no Bundles folder, or one without graphic_core.
            Assert.False(Directory.Exists(bundles) && File.Exists(Path.Combine(bundles, "graphic_core")));
        }
    }
}
