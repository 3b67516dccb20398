/*
 * Runs the boot scene as one coroutine chain: it loads AOT metadata, may replace the hot-update
 * DLL from Firebase, loads that DLL and invokes its entry type, waits on the DLL's chart
 * preparation, updates and opens AssetBundles, and then loads the Title scene through
 * BundleManager. A remote manifest is accepted only when its env is "live" and its platform and
 * app version exactly match this build, and a rejected manifest changes nothing installed.
 * Downloads are checked by MD5 and written to persistent storage, with PlayerPrefs recording the
 * DLL's identity and the active bundle manifest. Bundle updates are built in a staging directory
 * and swapped in as a whole. Each step maps its own 0–1 progress onto one slice of a shared
 * progress bar.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Reflection;
using HybridCLR;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Boot flow:
/// 1. Install safe Newtonsoft.Json resolver and load AOT metadata
/// 2. Check DLL version → download if needed
/// 3. Load HotUpdate.dll → call Main()
/// 4. Prepare the chart pack
/// 5. Check asset bundle version → download if needed
/// 6. Load AssetBundles
/// 7. Load Title scene
/// </summary>
public class HotUpdateBoot : MonoBehaviour
{
    /// <summary>
    /// Optional UI references; every write to them is null-checked, so the boot flow also runs with
    /// none of them assigned.
    /// </summary>
    [SerializeField] private Text statusText;
    [SerializeField] private Slider progressBar;
    [SerializeField] private Text percentText;

    /// <summary>
    /// Lower end of the overall bar range for the current step; SetProgress maps a step-local
    /// fraction of 0 onto this value.
    /// </summary>
    private float phaseStart;
    /// <summary>
    /// Upper end of the current step's range; a step-local fraction of 1 maps here.
    /// </summary>
    private float phaseEnd;
    /// <summary>
    /// Set only after the entry type's Main has returned without throwing, so Boot treats null as
    /// "game code failed to start" and stops there.
    /// </summary>
    private Type hotUpdateEntry;
    /// <summary>
    /// Starts at -1 so the first SetProgress call always writes the percent label, even when the
    /// computed percent is 0.
    /// </summary>
    private int displayedPercent = -1;
    /// <summary>
    /// Names of bundles that may be opened from persistent storage. LoadAllBundles fills it from a
    /// compatible local manifest, LoadBundleWithFallback reads it, and the graphic-bundle retry
    /// removes a name so the next open goes to StreamingAssets.
    /// </summary>
    private readonly HashSet<string> persistentBundleNames =
        new HashSet<string>(StringComparer.Ordinal);

    // Firebase Realtime Database URL
    private const string FIREBASE_DB_URL = "https://hotupdate-db.example";

    // Firebase Storage bucket
    private const string FIREBASE_STORAGE_BUCKET = "hotupdate-storage.example";

    /// <summary>
    /// The same file name is used for the Storage object path, the persistent copy and the
    /// StreamingAssets copy.
    /// </summary>
    private const string DLL_FILENAME = "CrowHotUpdate.dll.bytes";
    /// <summary>
    /// Full type name looked up in the loaded assembly; it must expose a public static
    /// parameterless Main and may expose PrepareChartsForBoot.
    /// </summary>
    private const string HOT_UPDATE_ENTRY_TYPE = "Crow.HotUpdate.HotUpdateEntry";
    /// <summary>
    /// Applied to both manifest requests; a timeout counts as a failed request and the update step
    /// is skipped.
    /// </summary>
    private const int UPDATE_CHECK_TIMEOUT = 5; // seconds
    private const int DLL_DOWNLOAD_TIMEOUT = 30; // seconds
    /// <summary>
    /// These five keys together describe the cached DLL. TryLoadCompatibleCachedDll requires the
    /// version, env, platform and app version keys to be valid, and ClearCachedDllMetadata removes
    /// all five at once.
    /// </summary>
    private const string PREF_DLL_VERSION = "hotupdate_dll_version";
    private const string PREF_DLL_HASH = "hotupdate_dll_hash";
    private const string PREF_DLL_ENV = "hotupdate_dll_env";
    private const string PREF_DLL_PLATFORM = "hotupdate_dll_platform";
    private const string PREF_DLL_APP_VERSION = "hotupdate_dll_app_version";

    // Bundle update constants
    private const string BUNDLE_DIR = "Bundles";
    /// <summary>
    /// Holds the next bundle set while it is being assembled; it is moved over Bundles only after
    /// every download has succeeded.
    /// </summary>
    private const string BUNDLE_STAGING_DIR = "Bundles_staging";
    /// <summary>
    /// Holds the previous bundle set during promotion so it can be restored if the move of the
    /// staging directory fails or is interrupted.
    /// </summary>
    private const string BUNDLE_BACKUP_DIR = "Bundles_backup";
    /// <summary>
    /// Written into the staging directory before promotion, so the active Bundles directory always
    /// carries the manifest that describes its own files.
    /// </summary>
    private const string MANIFEST_FILENAME = "bundle_manifest.json";
    /// <summary>
    /// UnityWebRequest.timeout is in seconds, and this value applies to each bundle request
    /// separately, not to the whole download.
    /// </summary>
    private const int BUNDLE_DOWNLOAD_TIMEOUT = 60; // seconds per bundle
    /// <summary>
    /// PlayerPrefs copy of the last promoted manifest; LoadLocalManifest reads it only when the
    /// manifest file in Bundles is missing or fails to parse.
    /// </summary>
    private const string PREF_LOCAL_MANIFEST = "hotupdate_bundle_manifest";
    /// <summary>
    /// Any manifest entry starting with this prefix is treated as a graphic bundle and loaded in
    /// the sequential graphic stage.
    /// </summary>
    private const string GRAPHIC_BUNDLE_PREFIX = "graphic_";
    /// <summary>
    /// Maximum number of bundle-open coroutines LoadBundlesConcurrently keeps running at once.
    /// </summary>
    private const int BUNDLE_LOAD_CONCURRENCY = 8;
    /// <summary>
    /// Shared budget for the cached-bundle copy loop and for prefab registration; once this many
    /// milliseconds pass within one frame, the loop yields a frame.
    /// </summary>
    private const double BUNDLE_REGISTER_FRAME_BUDGET_MS = 12.0;

    /// <summary>
    /// Used only when neither compatible manifest lists a graphic_ bundle, so the shipped graphic
    /// bundles still load.
    /// </summary>
    private static readonly string[] DEFAULT_GRAPHIC_BUNDLE_NAMES = {
        "graphic_core", "graphic_cost", "graphic_dungeon", "graphic_pet",
        "graphic_ring", "graphic_shop", "graphic_skill", "graphic_stat", "graphic_weapon"
    };
    /// <summary>
    /// Used only when neither compatible manifest lists a shared or prefab_ bundle. "shared" comes
    /// first here, so it forms its own shared stage ahead of the rest.
    /// </summary>
    private static readonly string[] PREFAB_BUNDLE_NAMES = {
        "shared", "ui_popup_1", "ui_popup_2", "ui_list", "main", "battle", "effect", "common", "prefabs"
    };
    /// <summary>
    /// Every name here is always attempted; a missing scene bundle is tolerated and only advances
    /// progress.
    /// </summary>
    private static readonly string[] SCENE_BUNDLE_NAMES = { "scene_title", "scene_main", "scene_arena", "scenes" };

    /// <summary>
    /// JsonUtility needs [Serializable] and public fields. Fields absent from the JSON keep their
    /// defaults, so a manifest without a version reads as 0 and is rejected by
    /// CheckAndDownloadDllUpdate.
    /// </summary>
    [Serializable]
    private class UpdateManifest
    {
        public int version;
        public string hash;
        public string targetAppVersion;
        public string minAppVersion;
        public bool forceUpdate;
        public string env;
        public string platform;
    }

    /// <summary>
    /// Starts the boot chain from Unity's Start, after the serialized UI references are assigned.
    /// </summary>
    void Start()
    {
        BootTrace.Mark("boot_scene_start");
        BootTrace.Phase("boot");
        if (progressBar != null)
        {
            progressBar.gameObject.SetActive(true);
        }
        StartCoroutine(Boot());
    }

    /// <summary>
    /// Logs every status message as well as showing it, so the boot sequence can be followed in the
    /// log when there is no UI.
    /// </summary>
    void SetStatus(string msg)
    {
        Debug.Log("[HotUpdateBoot] " + msg);
        if (statusText != null)
        {
            statusText.text = msg;
        }
    }

    /// <summary>
    /// Each step calls this to claim its slice of the overall bar, then reports a local 0–1
    /// fraction through SetProgress. Resetting to 0 snaps the bar to the slice start even if the
    /// previous step finished early.
    /// </summary>
    void BeginPhase(string label, float start, float end)
    {
        phaseStart = start;
        phaseEnd = end;
        SetStatus(label);
        SetProgress(0f);
    }

    /// <summary>
    /// Clamps the fraction and interpolates it into the current slice. Example: with the slice
    /// 0.40–0.45 and a fraction of 0.5, the bar gets 0.425 and the label shows 42%, since the
    /// percent is floored. The label is rewritten only when the integer percent changes.
    /// </summary>
    void SetProgress(float fraction)
    {
        float value = Mathf.Lerp(phaseStart, phaseEnd, Mathf.Clamp01(fraction));
        if (progressBar != null)
        {
            // SetValueWithoutNotify updates the slider without raising its onValueChanged event.
            progressBar.SetValueWithoutNotify(value);
        }
        int percent = Mathf.FloorToInt(value * 100f);
        if (percentText != null && percent != displayedPercent)
        {
            displayedPercent = percent;
            percentText.text = percent + "%";
        }
    }

    /// <summary>
    /// Steps run strictly in order because each depends on the previous one: HybridCLR metadata
    /// before any hot-update code, the entry type before chart preparation, and bundle updates
    /// before bundles are opened. Failed update checks simply fall through to the next step.
    /// </summary>
    IEnumerator Boot()
    {
        using (BootTrace.Measure("boot.safe_contract_resolver"))
        {
            // Installed before anything else runs, so any later JSON handling goes through this
            // resolver.
            HybridCLRSafeContractResolver.InstallAsDefault();
        }
        Debug.Log("[HotUpdateBoot] SafeContractResolver installed");

        BeginPhase("Loading runtime metadata...", 0f, 0.10f);
        // Yields one frame so the first status and progress values are drawn before metadata
        // loading starts.
        yield return null;

        // === Step 1: AOT metadata (required before ANY HybridCLR code runs) ===
        BootTrace.Phase("boot.aot_metadata");
        var stepTimer = BootTrace.Begin("boot.1_aot_metadata");
        // Yielding a nested IEnumerator makes Unity run it to completion before this coroutine
        // continues.
        yield return LoadAOTMetadata();
        stepTimer.Stop();

        // === Step 2: Check & download DLL update ===
        BeginPhase("Checking for game code updates...", 0.10f, 0.20f);
        BootTrace.Phase("boot.dll_update");
        stepTimer = BootTrace.Begin("boot.2_dll_update_check");
        yield return CheckAndDownloadDllUpdate();
        stepTimer.Stop();

        // === Step 3: Load HotUpdate DLL ===
        BeginPhase("Loading game code...", 0.20f, 0.25f);
        // Gives the UI one frame to show the new phase before Assembly.Load, which runs
        // synchronously and can stall the frame.
        yield return null;

        BootTrace.Phase("boot.dll_load");
        stepTimer = BootTrace.Begin("boot.3_dll_load");
        yield return LoadHotUpdateDll();
        stepTimer.Stop();
        // LoadHotUpdateDll leaves hotUpdateEntry null on every fatal path, so boot stops with its
        // error status still shown.
        if (hotUpdateEntry == null)
            yield break;

        // === Step 4: Boot chart stage asset + identity-bound mapping ===
        BeginPhase("Checking chart pack...", 0.25f, 0.40f);
        // Loops inside until the chart pack reports success, so boot does not continue past this
        // line until then.
        yield return PrepareBootCharts();

        // === Step 5: Check & download bundle updates ===
        BeginPhase("Checking asset bundle updates...", 0.40f, 0.45f);
        BootTrace.Phase("boot.bundle_update");
        stepTimer = BootTrace.Begin("boot.4_bundle_update_check");
        yield return CheckAndDownloadBundleUpdates();
        stepTimer.Stop();

        // === Step 6: Load AssetBundles ===
        BeginPhase("Reading bundle manifest...", 0.45f, 0.50f);
        BootTrace.Phase("boot.bundle_load");
        stepTimer = BootTrace.Begin("boot.5_bundle_load_all");
        // LoadAllBundles sets its own sub-phases across 0.45–0.95 of the bar; this BeginPhase only
        // covers reading the manifests.
        yield return LoadAllBundles();
        stepTimer.Stop();

        // === Step 7: Load Title scene ===
        BeginPhase("Loading title screen...", 0.95f, 1.0f);
        yield return null;
        BootTrace.Phase("title_scene_load");
        BootTrace.Mark("boot.6_load_title_scene");

        var sceneLoad = BundleManager.LoadSceneAsync("Title");
        while (!sceneLoad.isDone)
        {
            // Unity reports scene loading progress only up to 0.9 before activation, so dividing
            // by 0.9 stretches it to a full 0–1 range; for example, 0.45 shows as half of the
            // 0.95–1.0 slice.
            SetProgress(sceneLoad.progress / 0.9f);
            yield return null;
        }
        SetProgress(1f);
    }

    /// <summary>
    /// Compares the remote DLL manifest with the recorded local version and hash, then downloads,
    /// verifies and installs the DLL. Every failure path returns without touching the installed
    /// DLL, except the cached-DLL invalidation at the start.
    /// </summary>
    IEnumerator CheckAndDownloadDllUpdate()
    {
        string platform = GetPlatformKey();
        // Runs before the version comparison. An unusable cached DLL has its metadata cleared, so
        // the stored version reads 0 and any valid remote version 1 or higher triggers a download
        // instead of being judged up to date.
        InvalidateIncompatibleCachedDll(platform);
        string manifestUrl = FIREBASE_DB_URL + "/hotupdate/" + platform + ".json";

        using (var req = UnityWebRequest.Get(manifestUrl))
        {
            req.timeout = UPDATE_CHECK_TIMEOUT;
            BootTrace.Timer netTimer = BootTrace.Begin("boot.dll_manifest_request");
            yield return req.SendWebRequest();
            netTimer.Stop($"result={req.result} code={req.responseCode}");

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.Log("[HotUpdateBoot] DLL update check failed: " + req.error);
                yield break; // network failed → skip update
            }

            string json = req.downloadHandler.text;
            // A missing node in the Realtime Database REST API returns the literal body "null",
            // which is treated here as "no update published".
            if (string.IsNullOrEmpty(json) || json == "null")
                yield break; // no update available

            UpdateManifest manifest;
            // Malformed JSON makes JsonUtility throw, and that counts as "no update".
            try { manifest = JsonUtility.FromJson<UpdateManifest>(json); }
            catch { yield break; }

            if (manifest == null)
                yield break;

            // Reject manifests that would activate code the current app shell
            // (App.ipa build number + embedded Assembly-CSharp/AOT metadata)
            // cannot correctly validate. This must not mutate installed state.
            if (manifest.version <= 0)
                yield break;
            if (!IsRemoteManifestCompatible(
                    manifest.env, manifest.platform, manifest.targetAppVersion,
                    platform, "DLL"))
                yield break;

            // Check version against local
            int localVersion = PlayerPrefs.GetInt(PREF_DLL_VERSION, 0);
            string localHash = PlayerPrefs.GetString(PREF_DLL_HASH, "");

            // Example: remote v5 with local v4 downloads; remote v5 with local v5 downloads only
            // when the remote hash is non-empty and differs from the stored one, ignoring case.
            if (!ShouldDownloadDllUpdate(
                manifest.version, manifest.hash, localVersion, localHash))
                yield break; // up to date

            Debug.Log($"[HotUpdateBoot] New DLL: v{manifest.version} (local: v{localVersion})");
            BootTrace.Mark("boot.dll_download_needed",
                $"remote=v{manifest.version} local=v{localVersion}");
            BootTrace.Timer dllDownloadTimer = BootTrace.Begin("boot.dll_download");
            SetStatus("Downloading code update...");
            SetProgress(0f);

            // Download DLL via Firebase Storage
            string encodedDllPath = UnityWebRequest.EscapeURL(
                "hotupdate/" + platform + "/" + DLL_FILENAME);
            // Firebase Storage REST download URL; the object path is URL-escaped as one segment,
            // so its slashes become %2F, and alt=media returns the file bytes instead of metadata.
            string downloadUrl = "https://firebasestorage.googleapis.com/v0/b/" +
                                 FIREBASE_STORAGE_BUCKET +
                                 "/o/" + encodedDllPath + "?alt=media";

            using (var dlReq = UnityWebRequest.Get(downloadUrl))
            {
                dlReq.timeout = DLL_DOWNLOAD_TIMEOUT;
                var op = dlReq.SendWebRequest();

                // Polls the request each frame instead of yielding the operation directly, so the
                // bar can follow downloadProgress.
                while (!op.isDone)
                {
                    SetProgress(dlReq.downloadProgress);
                    yield return null;
                }

                dllDownloadTimer.Stop($"result={dlReq.result} bytes={dlReq.downloadedBytes}");

                if (dlReq.result != UnityWebRequest.Result.Success)
                    yield break; // download failed → use cached/bundled

                // A failed download leaves the persistent DLL and its PlayerPrefs untouched, so
                // LoadHotUpdateDll still uses whatever was valid before.
                byte[] downloadedBytes = dlReq.downloadHandler.data;

                // Verify hash if provided
                if (!string.IsNullOrEmpty(manifest.hash))
                {
                    // ComputeMD5 returns lowercase hex and this check is an exact string match, so
                    // the manifest hash must be lowercase hex to pass. An empty or null manifest
                    // hash skips verification altogether.
                    string downloadedHash = ComputeMD5(downloadedBytes);
                    if (downloadedHash != manifest.hash)
                        yield break; // corrupt download, keep existing
                }

                // Save to persistent data
                try
                {
                    string savePath = Path.Combine(Application.persistentDataPath, DLL_FILENAME);
                    // Writing to a temporary file first means a failed write leaves the current
                    // DLL in place; the old file is replaced only after the new bytes are fully on
                    // disk.
                    string tempPath = savePath + ".download";
                    File.WriteAllBytes(tempPath, downloadedBytes);
                    if (File.Exists(savePath))
                    {
                        File.Delete(savePath);
                    }
                    File.Move(tempPath, savePath);

                    // Metadata is written only after the file move succeeds. These values must
                    // match what TryLoadCompatibleCachedDll checks, or the new DLL will be
                    // rejected on load.
                    PlayerPrefs.SetInt(PREF_DLL_VERSION, manifest.version);
                    // Null is stored as "", which TryLoadCompatibleCachedDll reads as "no hash to
                    // verify".
                    PlayerPrefs.SetString(PREF_DLL_HASH, manifest.hash ?? "");
                    PlayerPrefs.SetString(PREF_DLL_ENV, manifest.env ?? "");
                    PlayerPrefs.SetString(PREF_DLL_PLATFORM, manifest.platform ?? "");
                    PlayerPrefs.SetString(PREF_DLL_APP_VERSION, manifest.targetAppVersion ?? "");
                    PlayerPrefs.Save();

                    Debug.Log($"[HotUpdateBoot] DLL saved: v{manifest.version}");
                }
                catch (Exception e)
                {
                    // A save failure is logged and boot continues; LoadHotUpdateDll then uses
                    // whatever DLL and metadata are present.
                    Debug.LogError($"[HotUpdateBoot] DLL save failed: {e.Message}");
                }
            }
            SetProgress(1f);
        }
    }

    /// <summary>
    /// Decides whether the remote DLL should replace the local one. A higher remote version always
    /// wins and a lower one never does. At equal versions, a download happens only for a non-empty
    /// remote hash that differs from the local hash, ignoring case. Example: remote (3, "") against
    /// local (3, "abc") returns false.
    /// </summary>
    public static bool ShouldDownloadDllUpdate(
        int remoteVersion,
        string remoteHash,
        int localVersion,
        string localHash)
    {
        if (remoteVersion > localVersion)
            return true;

        if (remoteVersion < localVersion)
            return false;

        // Same remote version with a different hash is treated as an explicit
        // replacement. Downgrades are rejected above.
        return !string.IsNullOrEmpty(remoteHash) &&
               !string.Equals(remoteHash, localHash,
                              StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the entry type and calls its static Main, so the hot-update assembly starts itself.
    /// </summary>
    private void InvokeHotUpdateEntry(Assembly assembly)
    {
        // With throwOnError true, a missing entry type throws TypeLoadException, which the
        // caller's catch handles like any other load failure.
        Type entryType = assembly.GetType(HOT_UPDATE_ENTRY_TYPE, true);
        MethodInfo mainMethod = entryType.GetMethod(
            "Main",
            BindingFlags.Public | BindingFlags.Static);
        if (mainMethod == null)
            throw new MissingMethodException(
                HOT_UPDATE_ENTRY_TYPE,
                "Main");

        // Exceptions thrown inside Main come out wrapped in TargetInvocationException;
        // hotUpdateEntry is then not set, because the assignment below is skipped.
        mainMethod.Invoke(null, null);
        hotUpdateEntry = entryType;
    }

    /// <summary>
    /// Calls the hot-update entry's PrepareChartsForBoot(progress, done) by reflection and runs the
    /// IEnumerator it returns. The phase repeats after a tap or key press until done reports true.
    /// When the method does not exist, the phase is skipped.
    /// </summary>
    IEnumerator PrepareBootCharts()
    {
        // The method must be public and static; hotUpdateEntry is non-null here because Boot stops
        // earlier otherwise.
        MethodInfo prepare = hotUpdateEntry?.GetMethod(
            "PrepareChartsForBoot",
            BindingFlags.Public | BindingFlags.Static);
        if (prepare == null)
            yield break;

        while (true)
        {
            bool ready = false;
            // Tracks the highest fraction reported so far, so the bar never moves backward.
            // Reports of 0.6 then 0.3 leave the bar at 0.6 of the slice.
            float highest = 0f;
            Action<string, float> progress = (label, value) =>
            {
                // Writes the label directly, not through SetStatus, so frequent progress labels
                // are not logged.
                if (statusText != null)
                    statusText.text = label;
                highest = Mathf.Max(highest, value);
                SetProgress(highest);
            };
            // When done is never invoked, or is invoked with false, ready stays false and the
            // retry prompt follows.
            Action<bool> done = success => ready = success;

            // The returned object is cast to IEnumerator, so the method must return one; any other
            // return type throws InvalidCastException here.
            yield return (IEnumerator)prepare.Invoke(null, new object[] { progress, done });
            if (ready)
            {
                SetProgress(1f);
                yield break;
            }

            SetStatus("Chart pack unavailable. Tap to retry.");
            // Input polling starts on the next frame.
            yield return null;
            // Continues on any key press or on the first touch entering Began; a touch that is
            // held or moving does not count.
            while (!Input.anyKeyDown &&
                   (Input.touchCount <= 0 ||
                    Input.GetTouch(0).phase != TouchPhase.Began))
            {
                yield return null;
            }
        }
    }

    /// <summary>
    /// Downloads changed bundles into a staging directory, reusing unchanged persistent files and
    /// skipping bundles identical to the shipped ones, then swaps the staging set in as the active
    /// set. Any failed or mismatched download throws away the staging directory, leaving the
    /// previous bundles and manifest active.
    /// </summary>
    IEnumerator CheckAndDownloadBundleUpdates()
    {
        string platform = GetPlatformKey();
        // Must run before the local manifest is read, so an interrupted promotion from a previous
        // run is rolled back first.
        RecoverBundleDirectories();
        string manifestUrl = FIREBASE_DB_URL + "/hotupdate_bundles/" + platform + ".json";

        using (var req = UnityWebRequest.Get(manifestUrl))
        {
            req.timeout = UPDATE_CHECK_TIMEOUT;
            BootTrace.Timer netTimer = BootTrace.Begin("boot.bundle_manifest_request");
            yield return req.SendWebRequest();
            netTimer.Stop($"result={req.result} code={req.responseCode} bytes={req.downloadedBytes}");

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.Log("[HotUpdateBoot] Bundle update check failed: " + req.error);
                yield break;
            }

            string json = req.downloadHandler.text;
            if (string.IsNullOrEmpty(json) || json == "null")
                yield break;

            BundleManifest serverManifest;
            try { serverManifest = JsonUtility.FromJson<BundleManifest>(json); }
            catch { yield break; }

            if (serverManifest?.bundles == null)
                yield break;

            // Non-empty is required because a one-bundle environment must still
            // be activatable. An empty manifest leaves installed content intact.
            if (serverManifest.bundles.Count == 0)
                yield break;
            if (!IsRemoteManifestCompatible(
                    serverManifest.env, serverManifest.platform,
                    serverManifest.targetAppVersion, platform, "Bundle"))
                yield break;

            // Load local manifest
            BundleManifest localManifest = LoadLocalManifest();

            BundleManifest embeddedManifest = null;
            BootTrace.Timer embeddedTimer = BootTrace.Begin("boot.embedded_manifest_read(update)");
            yield return LoadEmbeddedManifest(m => embeddedManifest = m);
            embeddedTimer.Stop($"ok={embeddedManifest != null}");

            string bundleDir = Path.Combine(Application.persistentDataPath, BUNDLE_DIR);
            string stagingDir = Path.Combine(Application.persistentDataPath, BUNDLE_STAGING_DIR);

            var toDownload = new List<BundleManifest.BundleEntry>();
            var reuseFromPersistent = new List<string>();
            long totalDownloadSize = 0;

            for (int i = 0; i < serverManifest.bundles.Count; i++)
            {
                var entry = serverManifest.bundles[i];
                // Find is presumably a lookup by bundle name; a null local manifest makes every
                // entry count as unmatched locally.
                var local = localManifest?.Find(entry.name);
                // Reuse needs both the same hash in the local manifest and the file still on disk;
                // a deleted file with a matching hash is downloaded again.
                bool matchesLocalPersistent =
                    local != null &&
                    local.hash == entry.hash &&
                    File.Exists(Path.Combine(bundleDir, entry.name));
                var embedded = embeddedManifest?.Find(entry.name);
                // A bundle whose hash matches the shipped embedded manifest is neither downloaded
                // nor copied into staging. At load time LoadBundleWithFallback finds no persistent
                // file for it and opens the StreamingAssets copy.
                bool matchesEmbedded = embedded != null && embedded.hash == entry.hash;

                // Persistent reuse is checked first; a bundle matching both sources is copied from
                // persistent storage.
                if (matchesLocalPersistent)
                    reuseFromPersistent.Add(entry.name);
                else if (!matchesEmbedded)
                {
                    toDownload.Add(entry);
                    totalDownloadSize += entry.size;
                }
            }

            // Build the next generation privately. Only a complete successful run
            // below may replace the active generation.
            ResetDirectory(stagingDir);
            if (reuseFromPersistent.Count > 0)
                SetStatus("Preparing cached bundles...");
            double copyStartMs = BootTrace.NowMs;
            for (int i = 0; i < reuseFromPersistent.Count; i++)
            {
                string name = reuseFromPersistent[i];
                // Copying instead of moving keeps the active Bundles directory complete in case
                // this update fails.
                File.Copy(Path.Combine(bundleDir, name),
                          Path.Combine(stagingDir, name), overwrite: true);
                // Copies fill the first 20% of this phase; downloads use the remaining 80%.
                // Example: the 3rd of 6 copies sets 0.10.
                SetProgress(0.20f * (i + 1) / reuseFromPersistent.Count);
                // Yields a frame once the copy loop has used the frame budget, so the UI keeps
                // updating during long copy runs.
                if (BootTrace.NowMs - copyStartMs
                    >= BUNDLE_REGISTER_FRAME_BUDGET_MS)
                {
                    yield return null;
                    copyStartMs = BootTrace.NowMs;
                }
            }

            long downloadedSize = 0;
            bool downloadFailed = false;
            BootTrace.Mark(
                "boot.bundle_diff",
                $"download={toDownload.Count} ({totalDownloadSize / 1024f:F0}KB) reusePersistent={reuseFromPersistent.Count} server={serverManifest.bundles.Count}");

            BootTrace.Timer bundleDownloadTimer = BootTrace.Begin("boot.bundle_download_all");
            if (toDownload.Count == 0)
            {
                Debug.Log("[HotUpdateBoot] All bundles up to date");
            }
            else
            {
                Debug.Log($"[HotUpdateBoot] {toDownload.Count} bundles to update ({totalDownloadSize / 1024f:F1} KB)");
            }

            // Failed downloads do not stop the loop; every remaining bundle is still attempted,
            // and the whole set is discarded afterwards if any failed.
            for (int i = 0; i < toDownload.Count; i++)
            {
                var entry = toDownload[i];
                SetStatus($"Downloading {entry.name}... ({i + 1}/{toDownload.Count})");

                string encodedBundlePath = UnityWebRequest.EscapeURL(
                    "hotupdate_bundles/" + platform + "/" + entry.name);
                string downloadUrl = "https://firebasestorage.googleapis.com/v0/b/" +
                                     FIREBASE_STORAGE_BUCKET +
                                     "/o/" + encodedBundlePath + "?alt=media";

                using (var dlReq = UnityWebRequest.Get(downloadUrl))
                {
                    dlReq.timeout = BUNDLE_DOWNLOAD_TIMEOUT;
                    double downloadStartMs = BootTrace.NowMs;
                    var op = dlReq.SendWebRequest();

                    while (!op.isDone)
                    {
                        float currentProgress = dlReq.downloadProgress;
                        // Weighted by manifest sizes when they are known. Example: total 1000, 400
                        // already done, current entry 300 at 50% gives (400 + 150) / 1000 = 0.55,
                        // so the phase fraction is 0.2 + 0.8 × 0.55 = 0.64. With all sizes 0, the
                        // bundle count is used instead.
                        float overallProgress = totalDownloadSize > 0
                            ? (downloadedSize + currentProgress * entry.size) / totalDownloadSize
                            : (i + currentProgress) / toDownload.Count;
                        SetProgress(0.2f + 0.8f * overallProgress);
                        yield return null;
                    }
                    BootTrace.Add("boot.bundle_download_each",
                                  BootTrace.NowMs - downloadStartMs,
                                  $"{entry.name} {entry.size / 1024}KB");

                    if (dlReq.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning($"[HotUpdateBoot] Bundle download failed: {entry.name} — {dlReq.error}");
                        downloadFailed = true;
                        continue;
                    }

                    byte[] data = dlReq.downloadHandler.data;
                    // Bundle entries are always verified, and the match is exact against lowercase
                    // hex, so an entry with an empty hash always fails here.
                    if (ComputeMD5(data) != entry.hash)
                    {
                        Debug.LogError($"[HotUpdateBoot] Hash mismatch: {entry.name}");
                        downloadFailed = true;
                        continue;
                    }

                    // Written to staging only, never to the active directory; entry.name is used
                    // directly as the file name.
                    File.WriteAllBytes(Path.Combine(stagingDir, entry.name), data);
                    Debug.Log($"[HotUpdateBoot] Bundle saved: {entry.name} ({data.Length / 1024f:F1} KB)");
                    downloadedSize += entry.size;
                }
            }
            bundleDownloadTimer.Stop($"downloaded={downloadedSize / 1024}KB failed={downloadFailed}");

            // Deleting staging keeps the active directory and saved manifest exactly as they were,
            // so the next boot redoes the whole diff.
            if (downloadFailed)
            {
                DeleteDirectoryIfExists(stagingDir);
                SetStatus("Using previously available bundles...");
                Debug.LogWarning("[HotUpdateBoot] Bundle update incomplete; keeping previous manifest and cache");
                yield break;
            }

            // The manifest is written into staging before promotion, so the promoted directory
            // carries the manifest that describes it.
            File.WriteAllText(
                Path.Combine(stagingDir, MANIFEST_FILENAME),
                JsonUtility.ToJson(serverManifest));
            using (BootTrace.Measure("boot.bundle_promote_staged"))
            {
                // If promotion throws, the exception leaves this coroutine and SaveLocalManifest
                // is skipped, so PlayerPrefs keeps the previous manifest.
                PromoteStagedBundleSet(stagingDir, bundleDir);
                SaveLocalManifest(serverManifest);
            }
            SetProgress(1f);
            Debug.Log("[HotUpdateBoot] Bundle update complete");
        }
    }

    /// <summary>
    /// Opens bundles in three stages: graphic bundles one at a time with atlas registration, shared
    /// and prefab bundles in concurrent windows followed by synchronous registration, and then
    /// scene bundles. Each bundle is loaded from persistent storage only when a compatible local
    /// manifest lists it; otherwise the StreamingAssets copy is used.
    /// </summary>
    IEnumerator LoadAllBundles()
    {
        // Try persistent data first, then fall back to StreamingAssets
        string streamingBundlePath = GetStreamingPath(BUNDLE_DIR);
        string persistentBundlePath = Path.Combine(Application.persistentDataPath, BUNDLE_DIR);

        BundleManifest localManifest = LoadLocalManifest();
        BundleManifest embeddedManifest = null;
        BootTrace.Timer embeddedTimer = BootTrace.Begin("boot.embedded_manifest_read(load)");
        yield return LoadEmbeddedManifest(m => embeddedManifest = m);
        embeddedTimer.Stop($"ok={embeddedManifest != null}");

        // A remote/server manifest is an update source, not an activation source.
        // Persistent bundle names are available only after local bytes are verified.
        string platform = GetPlatformKey();
        bool localManifestCompatible = IsStoredBundleManifestCompatible(
            localManifest, platform, "Local");
        bool embeddedManifestCompatible = IsStoredBundleManifestCompatible(
            embeddedManifest, platform, "Embedded");
        // Cleared on every run so names from an incompatible or outdated manifest never allow a
        // persistent file to be used.
        persistentBundleNames.Clear();
        if (localManifestCompatible)
        {
            AddManifestBundleNames(localManifest, persistentBundleNames);
        }

        // Union of graphic_ names from both compatible manifests, with duplicates removed by the
        // set.
        var graphicBundleNameSet = new HashSet<string>(StringComparer.Ordinal);
        if (embeddedManifestCompatible)
        {
            AddManifestBundleNames(embeddedManifest, graphicBundleNameSet,
                                   GRAPHIC_BUNDLE_PREFIX);
        }
        if (localManifestCompatible)
        {
            AddManifestBundleNames(localManifest, graphicBundleNameSet,
                                   GRAPHIC_BUNDLE_PREFIX);
        }
        if (graphicBundleNameSet.Count == 0)
        {
            // A malformed metadata-only manifest must not suppress fallback
            // loading of the bundles that are actually present in the APK.
            foreach (string bundleName in DEFAULT_GRAPHIC_BUNDLE_NAMES)
                graphicBundleNameSet.Add(bundleName);
        }
        var sortedGraphicBundleNames = new List<string>(graphicBundleNameSet);
        // Ordinal sorting gives the same load order whatever the order of the manifest entries.
        sortedGraphicBundleNames.Sort(StringComparer.Ordinal);

        // Load Graphic bundles sequentially (contain atlases needed by UI prefabs)
        BeginPhase("Loading graphics bundles...", 0.50f, 0.62f);
        int loadedGraphicCount = 0;
        BootTrace.Timer graphicTimer = BootTrace.Begin("boot.graphic_bundles");

        foreach (string bundleName in sortedGraphicBundleNames)
        {

            AssetBundle bundle = null;
            bool loadedFromPersistent = false;
            yield return LoadBundleWithFallback(bundleName, persistentBundlePath, streamingBundlePath,
                b => bundle = b, fromPersistent => loadedFromPersistent = fromPersistent);
            // Graphic bundles are required: a bundle missing from both sources throws, which ends
            // the boot coroutine with the error status shown.
            if (bundle == null)
            {
                SetStatus($"ERROR: Required Graphic bundle missing ({bundleName})");
                throw new InvalidOperationException("Required Graphic bundle is missing: " + bundleName);
            }

            bool registered = false;
            double atlasStartMs = BootTrace.NowMs;
            yield return BundleManager.AddGraphicBundleAsync(bundle, success => registered = success);
            BootTrace.Add("boot.graphic_atlas_register",
                          BootTrace.NowMs - atlasStartMs, bundleName);
            // A persistent bundle that opens but fails atlas registration is unloaded and removed
            // from persistentBundleNames, so the retry opens the StreamingAssets copy, as do any
            // later loads of that name.
            if (!registered && loadedFromPersistent)
            {
                // Unload(true) also destroys assets already loaded from the bundle, so nothing
                // from the rejected copy stays in memory.
                bundle.Unload(true);
                bundle = null;
                persistentBundleNames.Remove(bundleName);
                yield return LoadBundleWithFallback(
                    bundleName, persistentBundlePath, streamingBundlePath,
                    b => bundle = b, null);
                if (bundle != null)
                {
                    yield return BundleManager.AddGraphicBundleAsync(
                        bundle, success => registered = success);
                }
            }
            // Reached when the StreamingAssets copy also failed to register, or when a
            // StreamingAssets bundle failed on the first attempt, since that case gets no retry.
            if (!registered)
            {
                if (bundle != null) bundle.Unload(true);
                SetStatus($"ERROR: Required Graphic Atlas invalid ({bundleName})");
                throw new InvalidOperationException(
                    "Required Graphic bundle has no valid SpriteAtlas: " + bundleName);
            }
            SetProgress((float)(++loadedGraphicCount) / sortedGraphicBundleNames.Count);
        }

        Debug.Log($"[HotUpdateBoot] Graphic bundles loaded: {loadedGraphicCount}");
        graphicTimer.Stop($"count={loadedGraphicCount}");

        // Load shared bundles before prefab_ bundles in a deterministic order.
        var prefabBundleNames = BuildPrefabBundleLoadOrder(
            localManifestCompatible ? localManifest : null,
            embeddedManifestCompatible ? embeddedManifest : null);
        int loadedCount = 0;
        BootTrace.Timer prefabTimer = BootTrace.Begin("boot.prefab_bundles");
        // Splits the ordered list into runs of consecutive names that agree on
        // IsSharedPrefabBundle; each run is opened concurrently and then registered before the
        // next run starts, so shared bundles are registered before prefab_ bundles.
        for (int start = 0; start < prefabBundleNames.Count;)
        {
            bool sharedStage = IsSharedPrefabBundle(prefabBundleNames[start]);
            int end = start;
            while (end < prefabBundleNames.Count &&
                   IsSharedPrefabBundle(prefabBundleNames[end]) == sharedStage)
                end++;

            var stageNames = prefabBundleNames.GetRange(start, end - start);
            var stageBundles = new AssetBundle[stageNames.Count];
            // Each run gets a share of 0.62–0.92 in proportion to its size. Example: 2 shared and
            // 3 prefab names give the shared run 0.62–0.74, opening over 0.62–0.716 and
            // registering over 0.716–0.74.
            float segmentStart = Mathf.Lerp(0.62f, 0.92f,
                (float)start / prefabBundleNames.Count);
            float segmentEnd = Mathf.Lerp(0.62f, 0.92f,
                (float)end / prefabBundleNames.Count);
            // Bundle opening and registration are separate phases. Progress
            // therefore stays moving while Unity opens multiple bundles
            // concurrently instead of appearing to freeze at the stage start.
            float opened = Mathf.Lerp(segmentStart, segmentEnd, 0.8f);
            string stageName = sharedStage ? "shared" : "prefab";
            BeginPhase(
                $"Opening {stageName} bundles ({stageNames.Count})...",
                segmentStart,
                opened);
            yield return LoadBundlesConcurrently(
                stageNames, persistentBundlePath, streamingBundlePath, stageBundles);

            BeginPhase($"Registering {stageName} bundles...", opened, segmentEnd);
            double registerStartMs = BootTrace.NowMs;
            for (int i = 0; i < stageBundles.Length; i++)
            {
                SetProgress((float)(i + 1) / stageBundles.Length);
                var bundle = stageBundles[i];
                // A bundle missing from both sources, or one whose open threw, stays null and is
                // skipped, so loadedCount can end up below the list count.
                if (bundle == null) continue;
                double entryStartMs = BootTrace.NowMs;
                BundleManager.AddPrefabBundle(bundle);
                BootTrace.Add("boot.prefab_bundle_register(sync)",
                              BootTrace.NowMs - entryStartMs, stageNames[i]);
                loadedCount++;
                // Checked after each registration, so one slow registration can still run past the
                // budget; the yield only spreads the remaining ones over later frames.
                if (BootTrace.NowMs - registerStartMs >= BUNDLE_REGISTER_FRAME_BUDGET_MS)
                {
                    // Asset object parsing remains synchronous, but keeping
                    // the boot UI alive makes the remaining cost explicit.
                    yield return null;
                    registerStartMs = BootTrace.NowMs;
                }
            }
            start = end;
        }

        Debug.Log($"[HotUpdateBoot] Prefab bundles loaded: {loadedCount}/{prefabBundleNames.Count}");
        prefabTimer.Stop($"loaded={loadedCount}/{prefabBundleNames.Count}");

        // Load Scene bundles
        BeginPhase("Loading scene bundles...", 0.92f, 0.95f);
        int sceneCount = 0;
        BootTrace.Timer sceneBundleTimer = BootTrace.Begin("boot.scene_bundles");
        // Scene bundles only need to be open for BundleManager.LoadSceneAsync to find their
        // scenes, so they are not registered.
        foreach (string bundleName in SCENE_BUNDLE_NAMES)
        {

            AssetBundle bundle = null;
            yield return LoadBundleWithFallback(bundleName, persistentBundlePath, streamingBundlePath,
                b => bundle = b, null);
            if (bundle != null)
            {
                Debug.Log($"[HotUpdateBoot] Scene bundle: {bundle.name} ({string.Join(", ", bundle.GetAllScenePaths())})");
            }
            SetProgress((float)(++sceneCount) / SCENE_BUNDLE_NAMES.Length);
        }
        sceneBundleTimer.Stop();
    }

    /// <summary>
    /// Ordinal prefix test, so "shared", "shared_ui" and "sharedX" all belong to the shared stage.
    /// </summary>
    static bool IsSharedPrefabBundle(string bundleName)
    {
        return bundleName.StartsWith("shared", StringComparison.Ordinal);
    }

    /// Open independent on-disk shards through a fixed-width window. Using the
    /// coroutine directly preserves the same fallback and persistence policy as
    /// the sequential loader while overlapping filesystem verification latency.
    IEnumerator LoadBundlesConcurrently(IList<string> names, string persistentDir,
                                        string streamingDir, AssetBundle[] results)
    {
        // running counts slots started but not finished; each slot's finally block decrements it
        // through done, even when its open threw.
        int running = 0;
        int next = 0;
        Action done = () => running--;
        while (next < names.Count || running > 0)
        {
            while (running < BUNDLE_LOAD_CONCURRENCY && next < names.Count)
            {
                // Copied into a local so each callback writes its own index; capturing next
                // directly would make the callbacks see its later value.
                int index = next++;
                running++;
                StartCoroutine(LoadBundleSlot(
                    names[index], persistentDir, streamingDir,
                    bundle => results[index] = bundle, done));
            }
            // next - running equals the number of finished slots. Example: 20 names with a window
            // of 8 show 0/20 on the first frame, and 12 started with 3 running show 9/20.
            SetProgress((float)(next - running) / names.Count);
            yield return null;
        }
        SetProgress(1f);
    }

    /// <summary>
    /// Drives LoadBundleWithFallback by hand with a stack of nested iterators so exceptions can be
    /// caught: C# does not allow yield return inside a try block that has a catch. A caught
    /// exception ends the slot without calling onComplete, so the result stays null.
    /// </summary>
    IEnumerator LoadBundleSlot(string bundleName, string persistentDir,
                               string streamingDir,
                               Action<AssetBundle> onComplete, Action onFinished)
    {
        var iterators = new Stack<IEnumerator>();
        iterators.Push(LoadBundleWithFallback(
            bundleName, persistentDir, streamingDir, onComplete));
        try
        {
            while (iterators.Count > 0)
            {
                var current = iterators.Peek();
                bool advanced;
                try
                {
                    advanced = current.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogError(
                        $"[HotUpdateBoot] Bundle open failed: {bundleName}\n{exception}");
                    yield break;
                }
                if (!advanced)
                {
                    iterators.Pop();
                    continue;
                }
                // Nested coroutines are run inline on the stack; any other yielded value, such as
                // an AssetBundleCreateRequest, is passed out to Unity to wait on.
                if (current.Current is IEnumerator nested)
                    iterators.Push(nested);
                else
                    yield return current.Current;
            }
        }
        finally
        {
            // Always releases the concurrency slot, whether the load finished, returned early or
            // threw.
            onFinished();
        }
    }

    /// Try persistent (updated) bundle first, fall back to StreamingAssets (base) bundle.
    IEnumerator LoadBundleWithFallback(string bundleName, string persistentDir,
                                      string streamingDir, Action<AssetBundle> onComplete,
                                      Action<bool> onLoadedFromPersistent = null)
    {
        // Try persistent data first only after the manifest's hash has been
        // verified. An unmanaged or stale file must not shadow the shipped
        // embedded bundle, especially for an older app build.
        string persistentPath = Path.Combine(persistentDir, bundleName);
        // Both conditions are required: listed in a compatible local manifest, which only
        // hash-checked downloads produce, and present on disk. An embedded-only bundle has no
        // persistent file and goes straight to StreamingAssets.
        if (persistentBundleNames.Contains(bundleName)
            && File.Exists(persistentPath))
        {
            AssetBundle bundle = null;
            yield return LoadAssetBundle(persistentPath, b => bundle = b);
            if (bundle != null)
            {
                Debug.Log($"[HotUpdateBoot] Loaded updated bundle: {bundleName}");
                onLoadedFromPersistent?.Invoke(true);
                onComplete(bundle);
                yield break;
            }
            // Persistent file exists but failed to load — fall through to StreamingAssets
        }

        // Fall back to StreamingAssets
        string streamingPath = Path.Combine(streamingDir, bundleName);
        // A missing StreamingAssets file reports null instead of throwing; callers decide whether
        // that is fatal.
        if (!File.Exists(streamingPath))
        {
            // Every exit calls onLoadedFromPersistent exactly once, with true only for the
            // persistent path.
            onLoadedFromPersistent?.Invoke(false);
            onComplete(null);
            yield break;
        }

        AssetBundle streamingBundle = null;
        yield return LoadAssetBundle(streamingPath, b => streamingBundle = b);
        if (streamingBundle != null)
        {
            onLoadedFromPersistent?.Invoke(false);
            onComplete(streamingBundle);
            yield break;
        }

        onLoadedFromPersistent?.Invoke(false);
        onComplete(null);
    }

    /// <summary>
    /// Reads the shipped manifest from StreamingAssets and hands it to onComplete, or null when the
    /// file is missing, unreadable, empty, "null" or unparseable.
    /// </summary>
    IEnumerator LoadEmbeddedManifest(Action<BundleManifest> onComplete)
    {
        string path = GetStreamingPath(Path.Combine(BUNDLE_DIR, MANIFEST_FILENAME));

        string json = null;
        if (File.Exists(path))
        {
            try { json = File.ReadAllText(path); }
            catch (Exception e)
            {
                Debug.LogWarning($"[HotUpdateBoot] Embedded manifest read failed: {e.Message}");
            }
        }

        // Yields one frame between the synchronous read and the parse.
        yield return null;

        if (string.IsNullOrEmpty(json) || json == "null")
        {
            // With no embedded manifest, no server entry can match an embedded hash, so
            // CheckAndDownloadBundleUpdates downloads every bundle that is not already reused from
            // persistent storage.
            Debug.LogWarning(
                $"[HotUpdateBoot] Embedded bundle manifest unavailable — " +
                $"bundles already shipped in the app may be re-downloaded");
            onComplete(null);
            yield break;
        }

        BundleManifest manifest = null;
        try { manifest = JsonUtility.FromJson<BundleManifest>(json); }
        catch (Exception e)
        {
            Debug.LogWarning($"[HotUpdateBoot] Embedded manifest parse failed: {e.Message}");
        }
        onComplete(manifest);
    }

    /// <summary>
    /// Prefers the manifest file inside the active Bundles directory, which was promoted together
    /// with the files it lists, and uses the PlayerPrefs copy only when that file is absent or
    /// fails to parse. Returns null when neither source gives a manifest.
    /// </summary>
    BundleManifest LoadLocalManifest()
    {
        string path = Path.Combine(Application.persistentDataPath, BUNDLE_DIR, MANIFEST_FILENAME);
        if (File.Exists(path))
        {
            try
            {
                return JsonUtility.FromJson<BundleManifest>(File.ReadAllText(path));
            }
            catch { /* ignore */ }
        }

        // Fall back to PlayerPrefs
        string saved = PlayerPrefs.GetString(PREF_LOCAL_MANIFEST, "");
        if (!string.IsNullOrEmpty(saved))
        {
            try
            {
                return JsonUtility.FromJson<BundleManifest>(saved);
            }
            catch { /* ignore */ }
        }
        return null;
    }

    /// <summary>
    /// A stored manifest counts only if it is non-empty and its env is "live" with platform and app
    /// version equal to this build. Unlike the remote check, null fields are not checked on their
    /// own here; they simply fail the equality tests.
    /// </summary>
    private static bool IsStoredBundleManifestCompatible(
        BundleManifest manifest, string localPlatform, string label)
    {
        if (manifest?.bundles == null || manifest.bundles.Count == 0)
            return false;
        if (!string.Equals(manifest.env, "live",
                           StringComparison.Ordinal) ||
            !string.Equals(manifest.platform, localPlatform, StringComparison.Ordinal) ||
            !string.Equals(manifest.targetAppVersion, Application.version,
                           StringComparison.Ordinal))
        {
            Debug.LogWarning(
                $"[HotUpdateBoot] {label} bundle manifest ignored: " +
                $"env='{manifest.env}', platform='{manifest.platform}', " +
                $"app='{manifest.targetAppVersion}'");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Builds the shared and prefab load list from both manifests: all names starting with
    /// "shared", sorted, then all names starting with "prefab_", sorted. Other names are left out.
    /// With no such names at all, PREFAB_BUNDLE_NAMES is used.
    /// </summary>
    private static List<string> BuildPrefabBundleLoadOrder(
        BundleManifest localManifest, BundleManifest embeddedManifest)
    {
        var sharedNames = new HashSet<string>(StringComparer.Ordinal);
        var prefabNames = new HashSet<string>(StringComparer.Ordinal);
        // Union of both manifests; a name listed in both appears once because of the sets.
        foreach (BundleManifest manifest in new[] { embeddedManifest, localManifest })
        {
            if (manifest == null) continue;
            AddManifestBundleNames(manifest, sharedNames, "shared");
            AddManifestBundleNames(manifest, prefabNames, "prefab_");
        }

        var ordered = new List<string>();
        if (sharedNames.Count == 0 && prefabNames.Count == 0)
        {
            ordered.AddRange(PREFAB_BUNDLE_NAMES);
            return ordered;
        }

        // Keep manifest registration independent of server listing order while
        // preserving the priority classes: shared UI, then prefab_*.
        var sharedList = new List<string>(sharedNames);
        sharedList.Sort(StringComparer.Ordinal);
        var prefabList = new List<string>(prefabNames);
        prefabList.Sort(StringComparer.Ordinal);
        ordered.AddRange(sharedList);
        ordered.AddRange(prefabList);
        return ordered;
    }

    /// <summary>
    /// Adds every non-empty bundle name, or only those starting with requiredPrefix when one is
    /// given, using an ordinal comparison. Null manifests, null entry lists and null entries are
    /// skipped.
    /// </summary>
    private static void AddManifestBundleNames(
        BundleManifest manifest, HashSet<string> destination,
        string requiredPrefix = null)
    {
        if (manifest?.bundles == null) return;
        for (int i = 0; i < manifest.bundles.Count; i++)
        {
            string name = manifest.bundles[i]?.name;
            if (!string.IsNullOrEmpty(name) &&
                (string.IsNullOrEmpty(requiredPrefix) ||
                 name.StartsWith(requiredPrefix, StringComparison.Ordinal)))
            {
                destination.Add(name);
            }
        }
    }

    /// <summary>
    /// Only the PlayerPrefs copy is written here; the manifest file was already written into
    /// staging and moved into Bundles during promotion.
    /// </summary>
    void SaveLocalManifest(BundleManifest manifest)
    {
        string json = JsonUtility.ToJson(manifest);

        // Save to PlayerPrefs
        PlayerPrefs.SetString(PREF_LOCAL_MANIFEST, json);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Restores a consistent layout before any update work. If Bundles is missing but a backup
    /// exists, the backup becomes the active set. Staging is always deleted. The backup is deleted
    /// only once an active directory exists, so the last good set is never thrown away.
    /// </summary>
    void RecoverBundleDirectories()
    {
        string activeDir = Path.Combine(Application.persistentDataPath, BUNDLE_DIR);
        string stagingDir = Path.Combine(Application.persistentDataPath, BUNDLE_STAGING_DIR);
        string backupDir = Path.Combine(Application.persistentDataPath, BUNDLE_BACKUP_DIR);
        // A crash between the two directory moves must restore the last known
        // good generation before load attempts to read the manifest.
        if (!Directory.Exists(activeDir) && Directory.Exists(backupDir))
        {
            Directory.Move(backupDir, activeDir);
            Debug.LogWarning("[HotUpdateBoot] Restored previous bundle set after interrupted promotion");
        }
        DeleteDirectoryIfExists(stagingDir);
        if (Directory.Exists(activeDir))
            DeleteDirectoryIfExists(backupDir);
    }

    /// <summary>
    /// Swaps staging in as the active set: the old active directory moves to backup, staging moves
    /// to active, and the backup is deleted. If the second move throws, the backup is moved back
    /// and the exception is rethrown to the caller.
    /// </summary>
    static void PromoteStagedBundleSet(string stagingDir, string bundleDir)
    {
        string backupDir = Path.Combine(Application.persistentDataPath, BUNDLE_BACKUP_DIR);
        // Clears a leftover backup first, because Directory.Move fails when the destination
        // already exists.
        DeleteDirectoryIfExists(backupDir);
        if (Directory.Exists(bundleDir)) Directory.Move(bundleDir, backupDir);
        try
        {
            Directory.Move(stagingDir, bundleDir);
            DeleteDirectoryIfExists(backupDir);
        }
        catch
        {
            // Restore is less risky than leaving no active bundle directory.
            if (!Directory.Exists(bundleDir) && Directory.Exists(backupDir))
                Directory.Move(backupDir, bundleDir);
            throw;
        }
    }

    /// <summary>
    /// Delete-then-create guarantees the directory exists and starts empty.
    /// </summary>
    static void ResetDirectory(string path)
    {
        DeleteDirectoryIfExists(path);
        Directory.CreateDirectory(path);
    }

    static void DeleteDirectoryIfExists(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }

    /// Runtime downloads currently target only iOS. Keeping the app-side
    /// platform constant here mirrors the Firebase manifest path without
    /// reading the build host's OS.
    static string GetPlatformKey()
    {
        return "ios";
    }

    /// OTA metadata and binaries must agree about the strict live namespace,
    /// the client platform, and the exact app shell they were validated
    /// against. Existing installed files are never changed when a remote
    /// manifest is rejected by this predicate.
    private static bool IsRemoteManifestCompatible(
        string env, string platform, string targetAppVersion,
        string localPlatform, string label)
    {
        if (string.IsNullOrEmpty(env) ||
            !string.Equals(env, "live",
                           StringComparison.Ordinal))
        {
            Debug.LogWarning(
                $"[HotUpdateBoot] {label} manifest env rejected: " +
                $"remote='{env}', local='live'");
            return false;
        }
        if (string.IsNullOrEmpty(platform) ||
            !string.Equals(platform, localPlatform, StringComparison.Ordinal))
        {
            Debug.LogWarning(
                $"[HotUpdateBoot] {label} manifest platform rejected: " +
                $"remote='{platform}', local='{localPlatform}'");
            return false;
        }
        if (string.IsNullOrEmpty(targetAppVersion) ||
            !string.Equals(targetAppVersion, Application.version,
                           StringComparison.Ordinal))
        {
            Debug.LogWarning(
                $"[HotUpdateBoot] {label} manifest app version rejected: " +
                $"remote='{targetAppVersion}', local='{Application.version}'");
            return false;
        }
        return true;
    }

    /// Treat a materialized cached DLL as active only when its metadata proves
    /// the same app/environment/platform and its bytes match the recorded MD5.
    private static void InvalidateIncompatibleCachedDll(string localPlatform)
    {
        string dllPath = Path.Combine(
            Application.persistentDataPath, DLL_FILENAME);
        if (!File.Exists(dllPath))
        {
            ClearCachedDllMetadata();
            return;
        }

        if (!TryLoadCompatibleCachedDll(dllPath, localPlatform, out _))
            InvalidateCachedDll(dllPath, "identity or hash mismatch");
    }

    /// <summary>
    /// Returns the cached DLL bytes only when all recorded metadata matches this build and, if a
    /// hash was recorded, the file's MD5 matches it ignoring case. An empty stored hash skips the
    /// byte check. Read errors return false instead of throwing.
    /// </summary>
    private static bool TryLoadCompatibleCachedDll(
        string dllPath, string localPlatform, out byte[] dllBytes)
    {
        dllBytes = null;
        if (!File.Exists(dllPath)) return false;

        int localVersion = PlayerPrefs.GetInt(PREF_DLL_VERSION, 0);
        string localHash = PlayerPrefs.GetString(PREF_DLL_HASH, "");
        string localEnv = PlayerPrefs.GetString(PREF_DLL_ENV, "");
        string localplatform = PlayerPrefs.GetString(PREF_DLL_PLATFORM, "");
        string localApp = PlayerPrefs.GetString(PREF_DLL_APP_VERSION, "");
        // A version of 0 or less means nothing was ever recorded, or ClearCachedDllMetadata
        // removed it.
        if (localVersion <= 0 ||
            string.IsNullOrEmpty(localEnv) ||
            !string.Equals(localEnv, "live", StringComparison.Ordinal) ||
            string.IsNullOrEmpty(localplatform) ||
            !string.Equals(localplatform, localPlatform, StringComparison.Ordinal) ||
            string.IsNullOrEmpty(localApp) ||
            !string.Equals(localApp, Application.version, StringComparison.Ordinal))
        {
            Debug.LogWarning(
                "[HotUpdateBoot] Cached DLL ignored: " +
                $"version={localVersion}, env='{localEnv}', " +
                $"platform='{localplatform}', app='{localApp}'");
            return false;
        }

        try
        {
            byte[] candidate = File.ReadAllBytes(dllPath);
            if (!string.IsNullOrEmpty(localHash) &&
                !string.Equals(ComputeMD5(candidate), localHash,
                               StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogWarning("[HotUpdateBoot] Cached DLL hash mismatch");
                return false;
            }
            dllBytes = candidate;
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[HotUpdateBoot] Cached DLL read failed: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Removes the cached DLL and any leftover temporary download, then clears the metadata even if
    /// a file deletion failed, so the PlayerPrefs state never claims a valid cached DLL.
    /// </summary>
    private static void InvalidateCachedDll(string dllPath, string reason)
    {
        try
        {
            if (File.Exists(dllPath))
                File.Delete(dllPath);
            string temporaryPath = dllPath + ".download";
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[HotUpdateBoot] Cached DLL cleanup failed: {e.Message}");
        }
        ClearCachedDllMetadata();
        Debug.LogWarning($"[HotUpdateBoot] Cached DLL invalidated: {reason}");
    }

    /// <summary>
    /// After these keys are removed, GetInt returns the default 0 and GetString returns "", which
    /// TryLoadCompatibleCachedDll rejects and ShouldDownloadDllUpdate treats as version 0.
    /// </summary>
    private static void ClearCachedDllMetadata()
    {
        PlayerPrefs.DeleteKey(PREF_DLL_VERSION);
        PlayerPrefs.DeleteKey(PREF_DLL_HASH);
        PlayerPrefs.DeleteKey(PREF_DLL_ENV);
        PlayerPrefs.DeleteKey(PREF_DLL_PLATFORM);
        PlayerPrefs.DeleteKey(PREF_DLL_APP_VERSION);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Produces 32 lowercase hex characters without separators; BitConverter gives "AB-CD-..." and
    /// this removes the dashes and lowercases the result.
    /// </summary>
    static string ComputeMD5(byte[] data)
    {
        using (MD5 md5 = MD5.Create())
        {
            byte[] hash = md5.ComputeHash(data);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }

    static string GetStreamingPath(string relativePath)
    {
        return Path.Combine(Application.streamingAssetsPath, relativePath);
    }

    // === Unity-version-safe AssetBundle/File loading (no UnityWebRequest dependency) ===

    IEnumerator LoadAssetBundle(string path, Action<AssetBundle> onComplete)
    {
        double startMs = BootTrace.NowMs;
        int startFrame = Time.frameCount;
        AssetBundle loaded = null;
        yield return LoadAssetBundleCore(path, b => loaded = b);
        double ms = BootTrace.NowMs - startMs;
        // An ordinal prefix test on the path only chooses the trace label; it does not change how
        // the bundle is opened.
        bool persistent = path.StartsWith(Application.persistentDataPath);
        string name = Path.GetFileName(path);
        BootTrace.Add(persistent ? "boot.bundle_open(persistent)" : "boot.bundle_open(streaming)",
                      ms, name);
        BootTrace.Add("boot.bundle_open_frames", Time.frameCount - startFrame, name);
        onComplete(loaded);
    }

    /// <summary>
    /// Both branches open the bundle with LoadFromFileAsync. A file that is not a valid bundle
    /// yields a null assetBundle, which is passed on as null.
    /// </summary>
    IEnumerator LoadAssetBundleCore(string path, Action<AssetBundle> onComplete)
    {
        // Persistent path: direct filesystem access
        if (path.StartsWith(Application.persistentDataPath))
        {
            var persistentReq = AssetBundle.LoadFromFileAsync(path);
            yield return persistentReq;
            onComplete(persistentReq.assetBundle);
            yield break;
        }

        var streamingReq = AssetBundle.LoadFromFileAsync(path);
        yield return streamingReq;
        onComplete(streamingReq.assetBundle);
    }

    /// <summary>
    /// Reads the file synchronously and returns null when it is missing. The coroutine form lets
    /// callers yield on it like the other loaders.
    /// </summary>
    IEnumerator LoadBytes(string path, Action<byte[]> onComplete)
    {
        onComplete(File.Exists(path) ? File.ReadAllBytes(path) : null);
        yield break;
    }

    /// <summary>
    /// Feeds each listed AOT metadata file from StreamingAssets to HybridCLR in SuperSet mode. A
    /// missing file is skipped quietly, and a failure on one assembly is logged before the loop
    /// moves on.
    /// </summary>
    IEnumerator LoadAOTMetadata()
    {
        int processed = 0;
        foreach (string dll in CrowAOTMetadataAssemblies.Names)
        {
            byte[] bytes = null;
            double readStartMs = BootTrace.NowMs;
            yield return LoadBytes(
                GetStreamingPath("AOTMetadata/" + dll + ".bytes"), b => bytes = b);
            BootTrace.Add("boot.aot_metadata_read",
                          BootTrace.NowMs - readStartMs, dll);

            if (bytes != null)
            {
                try
                {
                    double loadStartMs = BootTrace.NowMs;
                    // The returned code is only logged; a non-success code does not stop boot.
                    var code = RuntimeApi.LoadMetadataForAOTAssembly(
                        bytes, HomologousImageMode.SuperSet);
                    BootTrace.Add("boot.aot_metadata_load",
                                  BootTrace.NowMs - loadStartMs,
                                  $"{dll} {bytes.Length / 1024}KB");
                    Debug.Log($"[HotUpdateBoot] AOT [{dll}]: {code}");
                }
                catch (MissingMethodException)
                {
                    Debug.LogError("[HotUpdateBoot] HybridCLR runtime not installed! Run 'HybridCLR > Installer > Install' in Unity Editor and rebuild. Skipping AOT metadata loading.");
                    // A MissingMethodException here ends the loop, so later assemblies are neither
                    // loaded nor counted in the progress.
                    break;
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[HotUpdateBoot] AOT [{dll}] failed: {e.Message}");
                }
            }

            // Progress counts processed entries, including missing ones, so the bar reaches 1 when
            // all names have been visited.
            SetProgress((float)(++processed) / CrowAOTMetadataAssemblies.Names.Length);
        }
    }

    /// <summary>
    /// Loads the DLL from the compatible persistent cache when possible, otherwise from
    /// StreamingAssets, and invokes its entry. If that fails while a persistent file exists, the
    /// cache is invalidated and the StreamingAssets DLL is tried once more. Each fatal path sets a
    /// status and leaves hotUpdateEntry null.
    /// </summary>
    IEnumerator LoadHotUpdateDll()
    {
        byte[] dllBytes = null;
        string persistentPath = Path.Combine(Application.persistentDataPath, DLL_FILENAME);

        // Try updated DLL from persistent data first
        string platform = GetPlatformKey();
        BootTrace.Timer dllReadTimer;
        using (BootTrace.Measure("boot.dll_read_cached"))
        {
            // Uses the same identity and hash rules as the check before the download, so a DLL
            // saved during this boot is accepted right away.
            if (TryLoadCompatibleCachedDll(persistentPath, platform, out dllBytes))
            {
                Debug.Log($"[HotUpdateBoot] Updated DLL loaded ({dllBytes.Length / 1024f:F1} KB)");
            }
        }

        // Fallback to bundled DLL from StreamingAssets
        if (dllBytes == null)
        {
            dllReadTimer = BootTrace.Begin("boot.dll_read_streaming");
            yield return LoadBytes(GetStreamingPath(DLL_FILENAME), b => dllBytes = b);
            dllReadTimer.Stop($"bytes={dllBytes?.Length ?? 0}");
            Debug.Log("[HotUpdateBoot] Using bundled DLL");
        }

        if (dllBytes == null)
        {
            SetStatus("ERROR: HotUpdate DLL not found!");
            yield break;
        }

        bool usedFallback = false;

        try
        {
            Assembly assemblyForEntry;
            using (BootTrace.Measure("boot.dll_assembly_load", $"bytes={dllBytes.Length}"))
                assemblyForEntry = Assembly.Load(dllBytes);
            using (BootTrace.Measure("boot.dll_entry_invoke"))
                InvokeHotUpdateEntry(assemblyForEntry);
            using (BootTrace.Measure("boot.dll_get_types_log"))
                Debug.Log($"[HotUpdateBoot] Loaded: {assemblyForEntry.FullName} ({assemblyForEntry.GetTypes().Length} types)");
        }
        catch (Exception e)
        {
            Debug.LogError($"[HotUpdateBoot] DLL load failed: {e}");
            usedFallback = true;
        }

        // If updated DLL failed, try bundled DLL from StreamingAssets
        if (usedFallback)
        {
            // Deleting the cached DLL and its metadata first means the next boot will not retry
            // the DLL that failed here.
            if (File.Exists(persistentPath))
            {
                byte[] fallback = null;
                InvalidateCachedDll(persistentPath, "assembly load failed");
                yield return LoadBytes(GetStreamingPath(DLL_FILENAME), b => fallback = b);

                if (fallback != null)
                {
                    try
                    {
                        Assembly hotUpdateAssembly = Assembly.Load(fallback);
                        InvokeHotUpdateEntry(hotUpdateAssembly);
                    }
                    catch (Exception e)
                    {
                        SetStatus("FATAL: " + e.Message);
                        yield break;
                    }
                }
                else
                {
                    SetStatus("FATAL: No DLL available");
                    yield break;
                }
            }
            else
            {
                // Reached when no persistent file exists; in that case the DLL that failed was the
                // StreamingAssets one, so no other copy is left to try.
                SetStatus("Unable to load game code.");
                yield break;
            }
        }
    }
}
