/*
 * Loads the game's chart tables from a versioned ChartPack or, on the JSON path, from a Firebase
 * Realtime Database snapshot. It then stages them into a DataManager chart generation and commits
 * that generation together with its String table text. GetAllCharts checks the pack identity and
 * Firebase project, then GetAllChartsCoroutine tries pack candidates in a fixed fallback order.
 * Each candidate is decoded on a worker task through ReadPack, and the first candidate that yields
 * a prepared generation is committed by CommitPreparedChartGeneration and finished by
 * FinishChartLoad. Static identity fields, the memoized cache paths and bootChartPack are shared
 * by the boot path and the instance path. TryInitializeChartPackIdentity must run before
 * ChartPackCacheDir is first read.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using Firebase;
using Firebase.Database;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
/// <summary>
/// Firebase Realtime Database(JSON)에서 차트 데이터를 다운로드하고,
/// 읽기 전용 운영 ChartPack을 우선 사용합니다.
///
///   - ChartPack 다운로드는 단일 active 포인터가 아닌 생성된 release 포인터를 따릅니다.
///   - 원격 변경을 평문 완성 차트로 독립 적용하지 않고 Generation을 구축/검증 후 원자적으로 커밋합니다.
///
/// GetAllCharts()로 모든 차트를 다운로드하고
/// 각 차트 데이터는 DataManager에 저장됩니다.
/// </summary>
public partial class FirebaseChartManager : Singleton<FirebaseChartManager>
{
    const int MAX_CONCURRENT_TABLE_DOWNLOADS = 4;
    const int MAX_CONCURRENT_CHART_PREPARE = 6;
    /// <summary>
    /// These identity values are passed to every manifest validation, generation computation and
    /// pack cache path below, so a manifest built for another env, project or platform fails
    /// validation.
    /// </summary>
    const string EXPECTED_CHART_ENV = "live";
    const string EXPECTED_CHART_PROJECT_ID = "your-firebase-project-id";
    const string EXPECTED_CHART_PLATFORM = "ios";
    /// <summary>
    /// Filled by TryInitializeChartPackIdentity from Application.version and null until then; the
    /// version key is what separates pack directories and release pointers per app version.
    /// </summary>
    static string expectedChartAppVersion;
    static string expectedChartVersionKey;
    const string EMBEDDED_CHART_MANIFEST_FILENAME = "current.manifest.json";
    /// <summary>
    /// Receives a progress phase key (ChartCheck, ChartRead or ChartDownload), a percent from 0 to
    /// 100 and an optional detail suffix such as "cache · 12/40".
    /// </summary>
    delegate void PackProgress(string key, int percent, string detail = null);
    /// <summary>
    /// Outcome of one pack candidate: a non-null prepared means success, otherwise error carries
    /// the reason; source is set only on the candidate that is finally chosen.
    /// </summary>
    sealed class ChartPackLoadResult
    {
        public DataManager.PreparedChartGeneration prepared;
        public string error;
        public string source;
    }

    /// <summary>
    /// Pairs a table name with the JSON returned by the Realtime Database, before any conversion.
    /// </summary>
    sealed class RawFirebaseTable
    {
        public string name;
        public string rawJson;
    }

    /// <summary>
    /// Per-table result of background parsing: DeserializeChart sets either chartData or error,
    /// ApplyPreparedChart sets applySucceeded, and the last four fields carry PrepareCachedTable's
    /// binary-cache decision to the caller.
    /// </summary>
    sealed class PreparedChartData
    {
        public string name;
        public string rawData;
        public object chartData;
        public Exception error;
        public bool applySucceeded;
        public bool fromBinary;
        public bool needsBinaryWrite;
        public string binPath;
        public string gameDataHash;
    }

    /// <summary>
    /// Holds the boot-time ResolveChartPack result only when it produced a prepared generation;
    /// CommitLoadedChartPack clears it once that same object has been committed.
    /// </summary>
    static ChartPackLoadResult bootChartPack;
    // ─── DB 참조 ───

    DatabaseReference dbRef;
    /// <summary>
    /// Set only after a successful commit and FinishChartLoad; once true, GetAllCharts skips
    /// loading and only replays the title completion.
    /// </summary>
    bool chartsLoaded;

    // ─── 하이브리드 차트 캐싱 (changelist) ───
    const string CACHE_DIR_NAME = "ChartCache";
    const string CACHE_MANIFEST_FILENAME = "manifest.json";
    /// <summary>
    /// The format marker is stored as an extra key in the same dictionary as the table hashes, so a
    /// manifest without it or with another value makes LoadValidCacheEntries ignore the whole
    /// cache.
    /// </summary>
    const string CACHE_FORMAT_VERSION = "1";
    const string MANIFEST_VERSION_KEY = "__cacheFormatVersion";

    /// <summary>
    /// Both paths are computed lazily and memoized; the pack path is also reset when the app
    /// version changes.
    /// </summary>
    static string cacheDirPath;
    static string chartPackCacheDirPath;

    /// <summary>
    /// Chooses the ChartPack branch in GetAllCharts, GetAllChartsCoroutine and
    /// PrepareChartsForBoot; with false, those methods take the Realtime Database JSON path
    /// instead.
    /// </summary>
    static bool ShouldUseChartPackLoading => true;

    /// <summary>
    /// Binary caches sit next to the JSON caches in CacheDir, for example table "Item" becomes
    /// ChartCache/Item.bin.
    /// </summary>
    static string TableBinaryPath(string tableName)
    {
        return Path.Combine(CacheDir, tableName + ".bin");
    }

    /// <summary>
    /// Prefers the binary cache: it is accepted only when the codec is available, a path is given,
    /// and TryReadTable accepts it for the same gameDataHash with non-null data. Otherwise the
    /// cached JSON is parsed, and a successful parse is flagged so the caller rewrites the binary
    /// under that hash.
    /// </summary>
    static PreparedChartData PrepareCachedTable(string table, string json, string binPath, string gameDataHash)
    {
        if (ChartBinaryCodec.IsAvailable && !string.IsNullOrEmpty(binPath))
        {
            try
            {
                if (ChartBinaryCodec.TryReadTable(binPath, table, gameDataHash, out object chartData) && chartData != null)
                    return new PreparedChartData { name = table, chartData = chartData, fromBinary = true };
            }
            catch
            {
                // 캐시 바이너리 읽기 실패는 치명적이지 않습니다. JSON 파싱으로 폴백합니다.
            }
        }

        // False because cached JSON is already in the converted form DataManager expects, so no
        // Firebase conversion is applied again.
        PreparedChartData jsonPrepared = PrepareChart(new RawFirebaseTable { name = table, rawJson = json }, false);
        if (jsonPrepared.error == null)
        {
            jsonPrepared.needsBinaryWrite = true;
            jsonPrepared.binPath = binPath;
            jsonPrepared.gameDataHash = gameDataHash;
        }
        return jsonPrepared;
    }

    /// <summary>캐시 루트 디렉토리 경로 (쓰기 가능)</summary>
    static string CacheDir
    {
        get
        {
            // Application.persistentDataPath persists across launches; warming this on the main
            // thread lets worker tasks read the memoized value later.
            if (cacheDirPath == null)
                cacheDirPath = Path.Combine(Application.persistentDataPath, CACHE_DIR_NAME);
            return cacheDirPath;
        }
    }

    /// <summary>캐시 매니페스트 파일 경로</summary>
    static string ManifestPath => Path.Combine(CacheDir, CACHE_MANIFEST_FILENAME);

    /// <summary>캐시된 테이블 json 파일 경로</summary>
    static string TableCachePath(string tableName)
    {
        return Path.Combine(CacheDir, tableName + ".json");
    }

    static string ChartPackCacheDir
    {
        get
        {
            // The directory is keyed by env, platform, app version key and schema fingerprint, so
            // each app version and schema gets its own pack cache.
            if (chartPackCacheDirPath == null)
            {
                // expectedChartVersionKey must already be set; Path.Combine throws
                // ArgumentNullException for a null segment.
                chartPackCacheDirPath = Path.Combine(
                    Application.persistentDataPath,
                    "ChartPack",
                    EXPECTED_CHART_ENV, EXPECTED_CHART_PLATFORM, expectedChartVersionKey, ChartBinaryCodec.SchemaFingerprint);
            }

            return chartPackCacheDirPath;
        }
    }

    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>
    /// Firebase 초기화 후 호출. RootReference를 이 클래스가 보유합니다.
    /// </summary>
    public void Initialize()
    {
        // GetAllCharts calls this lazily when dbRef is still null, so calling it first is
        // optional.
        dbRef = FirebaseDatabase.DefaultInstance.RootReference;
    }

    /// <summary>
    /// Firebase를 통해 모든 차트를 릴리즈 ChartPack의 자동 복구 체인,
    /// 원격 변경분, 마지막 정상 로컬 Generation 순서로 준비한 뒤 원자적으로 커밋합니다.
    /// 타이틀 씬의 LoadingUI를 진행 상황과 함께 표시합니다.
    /// </summary>
    public void GetAllCharts(UnityAction onComplete, UnityAction onError)
    {
        // Identity comes first because the version key it sets feeds the cache path, pointer paths
        // and validations.
        if (ShouldUseChartPackLoading && !TryInitializeChartPackIdentity(out string identityError))
        {
            Debug.LogError($"[FirebaseChartManager] ChartPack identity rejected: {identityError}");
            onError?.Invoke();
            return;
        }

        // Rejects loading when the running Firebase app's project ID differs from the expected
        // project.
        if (ShouldUseChartPackLoading && !IsVerifiedFirebaseProject(out string projectError))
        {
            Debug.LogError($"[FirebaseChartManager] ChartPack loading rejected: {projectError}");
            GameLog.Diagnostic("ChartTrace", "ChartPack Firebase verification FAILED");
            onError?.Invoke();
            return;
        }

        // A second call in the same process reuses the committed charts but still prefetches user
        // data and advances the title UI.
        if (chartsLoaded)
        {
            GameLog.Diagnostic("ChartTrace", "Reusing charts already loaded in this process");
            Singleton<FirebaseUserDataManager>.Instance.PrefetchUserData();
            StartCoroutine(CompleteFromMemory(onComplete));
            return;
        }

        if (dbRef == null)
            Initialize();

        if (ShouldUseChartPackLoading)
        {
            // Touching the memoized path here computes it on the main thread, because worker tasks
            // in ReadPack read ChartPackCacheDir and Application.persistentDataPath is a Unity API
            // restricted to the main thread.
            _ = ChartPackCacheDir;
        }
        else
        {
            // Same warm-up for the JSON cache directory that LoadValidCacheEntries and
            // SaveCacheAsync use from worker tasks.
            _ = CacheDir;
        }

        GameLog.Diagnostic("ChartTrace", "Chart loading started");
        BootTrace.Mark("chart.loading_started");
        // The error callback is wrapped so every failure path inside the coroutine is also logged
        // once here.
        StartCoroutine(GetAllChartsCoroutine(onComplete, () =>
        {
            GameLog.Diagnostic("ChartTrace", "Chart loading failed");
            onError?.Invoke();
        }));
    }

    /// <summary>
    /// These localization keys mark the three progress phases; PrepareChartsForBoot maps them back
    /// to plain labels.
    /// </summary>
    const string ChartCheck = "MainTitle/SeverAccess/Desc/GameData_Check";
    const string ChartRead = "MainTitle/SeverAccess/Desc/GameData_Loading";
    const string ChartDownload = "MainTitle/AdditionDownloading/Desc";

    /// <summary>
    /// Adds 2 title steps, the same total a fresh load adds (one after commit and one in
    /// FinishChartLoad), then waits one frame before calling onComplete.
    /// </summary>
    static IEnumerator CompleteFromMemory(UnityAction onComplete)
    {
        if (Singleton<TitleManager>.HasInstance)
        {
            Singleton<TitleManager>.Instance.AddStep(2);
            Singleton<TitleManager>.Instance.StartIntro();
            GameLog.Diagnostic("ChartTrace", "Replayed title completion after chart reuse");
        }

        yield return null;
        onComplete?.Invoke();
    }

    /// <summary>
    /// Firebase 차트 다운로드를 진행합니다.
    /// </summary>
    IEnumerator GetAllChartsCoroutine(UnityAction onComplete, UnityAction onError)
    {
        if (ShouldUseChartPackLoading)
        {
            ReportPack(ChartCheck, 0);
            ChartPackLocalCache.Manifest remoteManifest = null;
            // ReadReleasePointer passes null on a network, parse or canonical-path failure, which
            // skips straight to the rollback pointer.
            yield return ReadReleasePointer("current", value => remoteManifest = value);
            string failureTrail = null;
            ChartPackLoadResult loadResult = null;
            string source = null;
            if (remoteManifest != null)
            {
                yield return TryLoadRemotePackCandidate(remoteManifest, ReportPack,
                    result => loadResult = result);
                if (loadResult?.prepared != null) source = "remote-current";
                else failureTrail = AppendFailure(failureTrail, "remote current rejected: " + loadResult?.error);
            }
            if (loadResult?.prepared == null)
            {
                // Rebuild a topology lost by a partial or older pointer migration
                // before falling back to a cached pack. The remote pointer remains
                // authoritative and the manifest is still validated below.
                ChartPackLocalCache.Manifest remoteRollback = null;
                ReportPack(ChartCheck, 5, "rollback");
                yield return ReadReleasePointer("rollback", value => remoteRollback = value);
                // The rollback pointer is tried only when its generation differs from current,
                // since that generation was just rejected; with no current pointer, any rollback
                // generation is tried.
                if (remoteRollback != null &&
                    !string.Equals(remoteRollback.generation, remoteManifest?.generation, StringComparison.Ordinal))
                {
                    yield return TryLoadRemotePackCandidate(remoteRollback, ReportPack,
                        result => loadResult = result);
                    if (loadResult?.prepared != null) source = "remote-rollback";
                    else failureTrail = AppendFailure(failureTrail, "remote rollback rejected: " + loadResult?.error);
                }
            }
            if (loadResult?.prepared == null)
            {
                // No expected generation here, so whatever verified generation the local current
                // slot holds is accepted.
                yield return ReadPack(
                    report => PrepareLocalPackCandidate(false, null, report),
                    "cache", 10, ReportPack, result => loadResult = result);
                if (loadResult?.prepared != null) source = "last-known-good";
                else failureTrail = AppendFailure(failureTrail, "local current unavailable: " + loadResult?.error);
            }
            if (loadResult?.prepared == null)
            {
                yield return ReadPack(
                    report => PrepareLocalPackCandidate(true, null, report),
                    "rollback", 10, ReportPack, result => loadResult = result);
                if (loadResult?.prepared != null) source = "rollback";
                else failureTrail = AppendFailure(failureTrail, "local rollback unavailable: " + loadResult?.error);
            }
            if (loadResult?.prepared == null)
            {
                // A null expectedGeneration accepts the generation the embedded manifest declares,
                // after identity validation.
                yield return ReadEmbeddedPack(null, ReportPack, result => loadResult = result);
                if (loadResult?.prepared != null) source = "embedded-current";
                else failureTrail = AppendFailure(failureTrail, "embedded unavailable: " + loadResult?.error);
            }
            if (loadResult?.prepared == null)
            {
                Debug.LogError($"[FirebaseChartManager] ChartPack loading failed: {failureTrail}");
                onError?.Invoke();
                yield break;
            }
            // The winning source is recorded on the result before commit so logs can name it.
            loadResult.source = source;
            yield return CommitLoadedChartPack(loadResult, source, onComplete, onError);
            yield break;
        }

        // JSON path: chartMeta gives the per-table hashes and sizes, then GameData is downloaded
        // in full.
        Dictionary<string, string> serverMeta = null;
        Dictionary<string, long> serverSizes = null;
        Dictionary<string, string> cachedData = new Dictionary<string, string>();

        // 서버 메타를 받은 뒤, 서버 hash와 일치하는 캐시 항목을 백그라운드에서 읽습니다.
        var metaTask = dbRef.Child("chartMeta").GetValueAsync();
        yield return WaitWithFakeProgress(() => metaTask.IsCompleted);
        // ParseServerMeta returns null when the request failed or chartMeta is empty; sizes are
        // still returned as an empty dictionary.
        serverMeta = ParseServerMeta(metaTask, out serverSizes);

        // Cache files are read on a worker task and keep only entries whose stored hash matches
        // the server hash.
        Task readTask = Task.Run(() => LoadValidCacheEntries(serverMeta, cachedData));
        if (!readTask.IsCompleted)
            yield return WaitWithFakeProgress(() => readTask.IsCompleted);

        // A faulted read is logged and its partial entries are cleared; the full download below
        // reads every table from GameData either way.
        if (readTask.IsFaulted)
        {
            Debug.LogWarning($"[FirebaseChartManager] Failed to load chart cache: {readTask.Exception?.InnerException?.Message}");
            cachedData.Clear();
        }

        Dictionary<string, string> clientMeta = null;
        Dictionary<string, long> clientSizes = null;
        // With null serverMeta the filter is skipped and clientMeta stays null, so the download
        // runs without hashes and uses a fixed generation label.
        if (serverMeta != null && !TryFilterClientMeta(serverMeta, serverSizes, out clientMeta, out clientSizes))
        {
            onError?.Invoke();
            yield break;
        }

        // 전체 다운로드(ChartPack 로딩을 쓰지 않을 때의 JSON 경로)
        GameLog.Diagnostic("UserDataTrace", "Chart game-data-read complete");
        yield return FullDownloadCoroutine(clientMeta, onComplete, onError);
    }

    /// <summary>
    /// DB에서 모든 차트를 다운로드하고 파싱하여 DataManager에 저장합니다.
    /// </summary>
    IEnumerator FullDownloadCoroutine(Dictionary<string, string> serverMeta, UnityAction onComplete, UnityAction onError)
    {
        GameLog.Diagnostic("ChartTrace",
            $"full download path (meta {(serverMeta == null ? "null" : serverMeta.Count.ToString())})");

        var task = dbRef.Child("GameData").GetValueAsync();
        yield return WaitWithFakeProgress(() => task.IsCompleted);

        // The fake progress only reaches 95, so the bar is forced to 100 once the request
        // finishes.
        if (Singleton<TitleManager>.HasInstance)
            Singleton<TitleManager>.Instance.SetProgress(100, 100);

        if (task.IsFaulted || task.IsCanceled)
        {
            Debug.LogError($"[FirebaseChartManager] GetAllCharts failed: {task.Exception}");
            onError?.Invoke();
            yield break;
        }

        var snapshot = task.Result;
        // A missing or childless GameData node counts as failure, not as an empty chart set.
        if (!snapshot.Exists || snapshot.ChildrenCount == 0)
        {
            Debug.LogError("[FirebaseChartManager] GameData is empty");
            onError?.Invoke();
            yield break;
        }

        var snapshotByName = new Dictionary<string, DataSnapshot>(StringComparer.Ordinal);
        // Children without a codec are server-only tables and are dropped here.
        foreach (var child in snapshot.Children)
        {
            if (ChartBinaryCodec.GetCodec(child.Key) != null)
                snapshotByName[child.Key] = child;
        }

        // Any client table missing from GameData rejects the whole load, so partial data is never
        // committed.
        List<string> missingTables = ChartBinaryCodec.TableNames
            .Where(tableName => !snapshotByName.ContainsKey(tableName))
            .ToList();
        if (missingTables.Count > 0)
        {
            Debug.LogError($"[FirebaseChartManager] Dev full chart download rejected; missing client tables: {string.Join(", ", missingTables)}");
            onError?.Invoke();
            yield break;
        }

        // Tables are processed in TableNames order, not in snapshot order.
        var rawTables = ChartBinaryCodec.TableNames
            .Select(tableName => snapshotByName[tableName])
            .ToArray();

        int totalCount = ChartBinaryCodec.TableNames.Count;
        var titleManager = Singleton<TitleManager>.HasInstance ? Singleton<TitleManager>.Instance : null;

        if (titleManager != null)
        {
            titleManager.AddStep(1);
            // The progress total is the table count; each PrepareAndApplyChart call advances it by
            // one.
            titleManager.ResetProgress(totalCount);
        }

        Dictionary<string, string> convertedTables = new Dictionary<string, string>();
        var stagedCharts = new Dictionary<string, object>(ChartBinaryCodec.TableNames.Count, StringComparer.Ordinal);

        foreach (var table in rawTables)
        {
            bool chartSucceeded = false;
            // A non-null stagedCharts makes each table staged instead of applied; a table hash
            // also triggers its binary cache write. A failed table stops the loop after onError
            // has already been raised inside.
            yield return PrepareAndApplyChart(ExtractRawTable(table), true,
                convertedTables, onError, success => chartSucceeded = success,
                serverMeta != null && serverMeta.TryGetValue(table.Key, out string tableHash) ? tableHash : null,
                stagedCharts);
            if (!chartSucceeded) yield break;
        }
        bool generationCommitted = false;
        // The generation is computed from the per-table hashes when metadata exists, otherwise a
        // fixed label is used.
        yield return PrepareAndCommitChartGeneration(
            stagedCharts,
            serverMeta != null && serverMeta.Count > 0 ? ComputeChartGeneration(serverMeta) : "live-json-full-download",
            success => generationCommitted = success);
        if (!generationCommitted)
        {
            onError?.Invoke();
            yield break;
        }

        // 모든 차트가 파싱되고 Generation이 커밋된 완전한 원격 snapshot만 캐시합니다.
        if (serverMeta != null && serverMeta.Count > 0)
            SaveCacheAsync(serverMeta, convertedTables);

        yield return FinishChartLoad();
        // Set after FinishChartLoad so the reuse shortcut applies only to a fully finished load.
        chartsLoaded = true;
        GameLog.Diagnostic("ChartTrace", "Chart loading completed");
        onComplete?.Invoke();
    }

    /// <summary>
    /// Advances the title by one step, then initializes the chat filter from the ForbiddenWord
    /// table when that chart exists, waiting for it to finish.
    /// </summary>
    IEnumerator FinishChartLoad()
    {
        if (Singleton<TitleManager>.HasInstance)
        {
            Singleton<TitleManager>.Instance.AddStep(1);
            Singleton<TitleManager>.Instance.StartIntro();
        }

        Chart.ForbiddenWordTable forbiddenWordTable =
            Singleton<DataManager>.Instance.GetChart<Chart.ForbiddenWordTable>("ForbiddenWord");
        if (forbiddenWordTable != null)
            yield return Singleton<ChatFilterManager>.Instance.InitializeAsync(forbiddenWordTable);
    }

    /// <summary>
    /// Task가 완료될 때까지 대기하면서 UI에 가짜 진행률(점근적)을 보냅니다.
    /// Firebase SDK가 진행률을 제공하지 않으므로, 95%까지 서서히 차오릅니다.
    /// </summary>
    IEnumerator WaitWithFakeProgress(System.Func<bool> isCompleted)
    {
        float fakeProgress = 0f;
        const float maxFake = 95f;
        const float speed = 0.2f;
        const float slowSpeed = 0.5f;

        // If the task is already complete, the loop never runs and no progress is sent.
        while (!isCompleted())
        {
            yield return Yielders.EndOfFrame;

            // 점근적 가짜 진행률: 95%에 가까워질수록 느려짐
            fakeProgress += (maxFake - fakeProgress) * Time.deltaTime * speed + Time.deltaTime * slowSpeed;
            fakeProgress = Mathf.Min(fakeProgress, maxFake);

            if (Singleton<TitleManager>.HasInstance)
                Singleton<TitleManager>.Instance.SetProgress(
                    Mathf.RoundToInt(fakeProgress), 100);
        }
    }

    /// <summary>
    /// Firebase Realtime Database용 원본 InnerJson 문자열을 추출합니다.
    /// </summary>
    static RawFirebaseTable ExtractRawTable(DataSnapshot snapshot)
    {
        string rawJson = snapshot.GetRawJsonValue() ?? "{}";
        return new RawFirebaseTable { name = snapshot.Key, rawJson = rawJson };
    }

    /// <summary>
    /// Runs on a worker task. Conversion and deserialization errors are returned in the result's
    /// error field instead of being thrown, so the caller reports them per table.
    /// </summary>
    static PreparedChartData PrepareChart(RawFirebaseTable table, bool requiresFirebaseConversion)
    {
        if (!requiresFirebaseConversion)
        {
            // 로컬 캐시와 로컬 차트 파일은 DataManager가 기대하는 Newtonsoft 형식으로 유지합니다.
            return DeserializeChart(table.name, table.rawJson);
        }

        try
        {
            string convertedJson = ChartJsonSourceConverter.ConvertFlatTable(table.name, table.rawJson);
            return DeserializeChart(table.name, convertedJson);
        }
        catch (Exception exception)
        {
            return new PreparedChartData { name = table.name, error = exception };
        }
    }

    /// <summary>
    /// Prepares one table on a worker task, then either stages it into stagedCharts or applies it
    /// directly. It optionally writes its binary cache, records its converted JSON for the cache
    /// and advances progress. Every failure raises onError and then calls onComplete(false).
    /// </summary>
    IEnumerator PrepareAndApplyChart(RawFirebaseTable table, bool requiresFirebaseConversion,
        Dictionary<string, string> convertedTables, UnityAction onError,
        System.Action<bool> onComplete, string gameDataHash, Dictionary<string, object> stagedCharts)
    {
        Task<PreparedChartData> prepareTask = Task.Run(() => PrepareChart(table, requiresFirebaseConversion));
        // WaitUntil checks the task once per frame, so the main thread is not blocked while JSON
        // is converted.
        yield return new WaitUntil(() => prepareTask.IsCompleted);

        // PrepareChart returns its own errors in result.error; this branch covers a task that
        // failed or was canceled as a whole.
        if (prepareTask.IsFaulted || prepareTask.IsCanceled)
        {
            Debug.LogError($"[FirebaseChartManager] Failed to prepare table '{table.name}': {prepareTask.Exception?.GetBaseException()?.Message}");
            onError?.Invoke();
            onComplete?.Invoke(false);
            yield break;
        }

        PreparedChartData result = prepareTask.Result;
        if (stagedCharts != null)
        {
            // Staging rejects a table that failed to parse, has null data or was already staged.
            if (!TryStagePreparedChart(result, stagedCharts, out string stageError))
            {
                Debug.LogError($"[FirebaseChartManager] Failed to stage chart: {stageError}");
                onError?.Invoke();
                onComplete?.Invoke(false);
                yield break;
            }
        }
        else
        {
            yield return ApplyPreparedChart(result, onError);
            if (!result.applySucceeded)
            {
                onComplete?.Invoke(false);
                yield break;
            }
        }

        // A failed binary write ends this table with failure, even though WriteChangedTableBinary
        // itself only logs a warning.
        if (!string.IsNullOrEmpty(gameDataHash))
        {
            bool binaryWriteSucceeded = false;
            yield return WriteChangedTableBinary(result, gameDataHash, success => binaryWriteSucceeded = success);
            if (!binaryWriteSucceeded)
            {
                onError?.Invoke();
                onComplete?.Invoke(false);
                yield break;
            }
        }

        // rawData holds the converted JSON, so the saved cache can later be parsed by
        // PrepareCachedTable without conversion.
        if (convertedTables != null)
            convertedTables[result.name] = result.rawData;

        if (Singleton<TitleManager>.HasInstance)
            Singleton<TitleManager>.Instance.StepProgress(1);

        onComplete?.Invoke(true);
        yield return null;
    }

    /// <summary>
    /// CacheDir and the binary path are read on the main thread before Task.Run, so the worker
    /// never touches Application.persistentDataPath. The table is written with gameDataHash so a
    /// later TryReadTable can reject a stale file.
    /// </summary>
    static IEnumerator WriteChangedTableBinary(PreparedChartData result, string gameDataHash, System.Action<bool> onComplete)
    {
        string cacheDirectory = CacheDir;
        string binaryPath = TableBinaryPath(result.name);
        Task<bool> writeTask = Task.Run(() =>
        {
            Directory.CreateDirectory(cacheDirectory);
            return ChartBinaryCodec.TryWriteTable(binaryPath, result.name, gameDataHash, result.chartData);
        });
        yield return new WaitUntil(() => writeTask.IsCompleted);
        // A false result means the codec declined to write the table; it is reported as a failure
        // with its own reason text.
        if (writeTask.IsCanceled || writeTask.IsFaulted || !writeTask.Result)
        {
            string reason = writeTask.IsFaulted
                ? writeTask.Exception?.GetBaseException()?.Message
                : (writeTask.IsCanceled ? "canceled" : "codec rejected the table");
            Debug.LogWarning($"[FirebaseChartManager] Failed to write chart binary cache '{result.name}': {reason}");
            GameLog.Diagnostic("ChartTrace", $"Chart binary cache write FAILED: table={result.name}, reason={reason}");
            onComplete?.Invoke(false);
            yield break;
        }

        GameLog.Diagnostic("ChartTrace", $"Chart binary cache written: table={result.name}");
        onComplete?.Invoke(true);
    }

    /// <summary>
    /// rawData is kept on both outcomes, so a failed table still carries the text it was parsed
    /// from.
    /// </summary>
    static PreparedChartData DeserializeChart(string chartName, string rawData)
    {
        try
        {
            object chartData = DataManager.DeserializeChartData(chartName, rawData);
            return new PreparedChartData { name = chartName, rawData = rawData, chartData = chartData };
        }
        catch (Exception exception)
        {
            return new PreparedChartData { name = chartName, rawData = rawData, error = exception };
        }
    }

    /// <summary>
    /// 준비된 차트 하나를 TextManager 또는 DataManager에 바로 적용합니다.
    /// </summary>
    static IEnumerator ApplyPreparedChart(PreparedChartData result, UnityAction onError)
    {
        // Reset first so a reused result never keeps a stale success from an earlier apply.
        result.applySucceeded = false;

        if (result.error != null)
        {
            Debug.LogError($"[FirebaseChartManager] Failed to prepare table '{result.name}': {result.error.Message}");
            onError?.Invoke();
            yield break;
        }

        if (result.name == "String")
        {
            bool textApplied = false;
            yield return Singleton<TextManager>.Instance.SetTextAsync((Chart.StringTable)result.chartData,
                success => textApplied = success);
            if (!textApplied)
            {
                onError?.Invoke();
                yield break;
            }

            result.applySucceeded = true;
            yield break;
        }

        try
        {
            Singleton<DataManager>.Instance.ApplyLoadedChartData(result.name, result.chartData);
            result.applySucceeded = true;
        }
        catch (Exception exception)
        {
            Debug.LogError($"[FirebaseChartManager] Failed to apply table '{result.name}': {exception.Message}");
            onError?.Invoke();
        }
    }

    /// <summary>
    /// For example, staging two results named "Item" fails on the second with "duplicate or missing
    /// staging collection for table Item", and nothing is overwritten.
    /// </summary>
    static bool TryStagePreparedChart(PreparedChartData result, Dictionary<string, object> stagedCharts, out string error)
    {
        if (result == null || result.error != null || result.chartData == null)
        {
            error = result?.error?.Message ?? "prepared chart is null";
            return false;
        }
        if (stagedCharts == null || stagedCharts.ContainsKey(result.name))
        {
            error = $"duplicate or missing staging collection for table {result.name}";
            return false;
        }

        stagedCharts.Add(result.name, result.chartData);
        error = null;
        return true;
    }

    /// <summary>
    /// Boot-time variant: it validates identity, warms the pack cache path on the main thread and
    /// resolves a pack candidate without committing it. complete receives true only when a prepared
    /// candidate was kept; without ChartPack loading it completes at once.
    /// </summary>
    internal static IEnumerator PrepareChartsForBoot(System.Action<string, float> progress, System.Action<bool> complete)
    {
        bootChartPack = null;
        if (ShouldUseChartPackLoading)
        {
            if (!TryInitializeChartPackIdentity(out string identityError))
            {
                Debug.LogError("[FirebaseChartManager] " + identityError);
                complete(false);
                yield break;
            }
            _ = ChartPackCacheDir;
            yield return ResolveChartPack((key, percent, detail) =>
            {
                string phase = key == ChartDownload ? "Downloading chart pack"
                    : (key == ChartCheck ? "Checking chart pack" : "Reading chart pack");
                // Example: key ChartDownload, percent 35 and detail "50%" become "Downloading
                // chart pack · 50%" with progress 0.35.
                progress(phase + (detail == null ? "..." : " · " + detail), percent / 100f);
            }, value => bootChartPack = value?.prepared != null ? value : null);
            complete(bootChartPack != null);
            yield break;
        }
        complete(true);
    }

    /// <summary>
    /// Does nothing when no TitleManager exists, so the pack loaders also run without a title UI.
    /// </summary>
    static void ReportPack(string key, int percent, string detail = null)
    {
        if (Singleton<TitleManager>.HasInstance)
            Singleton<TitleManager>.Instance.ShowChartPackProgress(key, percent, detail);
    }

    /// <summary>
    /// Runs read on the thread pool. read reports its decoded table count through a callback stored
    /// with Volatile.Write, and the main thread polls it each frame, reporting only on change. The
    /// count maps into startPercent to 94; total (table count × passes) must be non-zero.
    /// </summary>
    static IEnumerator ReadPack(
        Func<Action<int>, ChartPackLoadResult> read,
        string source,
        int startPercent,
        PackProgress progress,
        Action<ChartPackLoadResult> done,
        int passes = 1)
    {
        int total = ChartBinaryCodec.TableNames.Count * passes;
        int decoded = 0;
        var task = Task.Run(() => read(count => Volatile.Write(ref decoded, count)));
        int shown = -1;
        while (!task.IsCompleted)
        {
            int count = Volatile.Read(ref decoded);
            if (count != shown)
            {
                shown = count;
                // Integer example: startPercent 60, 50 tables, passes 2, so total is 100; at count
                // 50 the percent is 60 + 34·50/100 = 77.
                progress(ChartRead, startPercent + (94 - startPercent) * count / total,
                    $"{source} · {count}/{total}");
            }
            yield return null;
        }
        // A failed or canceled task becomes an error result, so done always receives a non-null
        // result.
        done(task.IsFaulted || task.IsCanceled
            ? new ChartPackLoadResult { error = task.Exception?.GetBaseException()?.Message ?? "canceled" }
            : task.Result);
    }

    /// <summary>
    /// Maps download bytes against the manifest's compressed size onto 10 to 59 percent, then 60 on
    /// success. Example: size 2,000,000 with 1,000,000 received gives 50, shown as 35 with detail
    /// "50%". The caller checks request.result afterwards.
    /// </summary>
    static IEnumerator ReadPackBytes(
        UnityWebRequest request, int size, string key, PackProgress progress)
    {
        progress(key, 10, "0%");
        var operation = request.SendWebRequest();
        int shown = 0;
        while (!operation.isDone)
        {
            // The clamp keeps the value below 100 until success is confirmed, and Mathf.Max(1,
            // size) keeps a size of 0 from dividing by zero.
            int value = Mathf.Clamp((int)(100d * request.downloadedBytes / Mathf.Max(1, size)), 0, 99);
            if (shown != value)
            {
                shown = value;
                progress(key, 10 + value / 2, $"{value}%");
            }
            yield return null;
        }
        if (request.result == UnityWebRequest.Result.Success) progress(key, 60, "100%");
    }

    /// <summary>
    /// Builds per-table metadata from the server hashes with size fixed at 0 and hashes it together
    /// with the pack identity and schema fingerprint. It returns null as soon as any client table
    /// has no hash.
    /// </summary>
    static string ComputeChartGeneration(IReadOnlyDictionary<string, string> serverMeta)
    {
        var manifestTables = new Dictionary<string, ChartPackCodec.TableMetadata>(
            ChartBinaryCodec.TableNames.Count, StringComparer.Ordinal);
        for (int i = 0; i < ChartBinaryCodec.TableNames.Count; i++)
        {
            string table = ChartBinaryCodec.TableNames[i];
            if (!serverMeta.TryGetValue(table, out string hash)) return null;
            manifestTables.Add(table, new ChartPackCodec.TableMetadata(hash, 0));
        }
        return ChartPackCodec.ComputeGeneration(
            EXPECTED_CHART_ENV, EXPECTED_CHART_PROJECT_ID, EXPECTED_CHART_PLATFORM,
            expectedChartAppVersion, ChartBinaryCodec.SchemaFingerprint, manifestTables);
    }

    /// <summary>
    /// Stages the tables into a DataManager generation on a worker task and commits only when
    /// staging succeeded with a non-null result.
    /// </summary>
    IEnumerator PrepareAndCommitChartGeneration(IReadOnlyDictionary<string, object> tables,
        string generation, Action<bool> onComplete)
    {
        DataManager.PreparedChartGeneration prepared = null;
        string prepareError = null;
        // prepared and prepareError are assigned inside the task and read only after it completes.
        Task<bool> prepareTask = Task.Run(() =>
            DataManager.TryPrepareChartGeneration(tables, generation, out prepared, out prepareError));
        yield return new WaitUntil(() => prepareTask.IsCompleted);
        if (prepareTask.IsCanceled || prepareTask.IsFaulted || !prepareTask.Result || prepared == null)
        {
            string reason = prepareTask.IsFaulted
                ? prepareTask.Exception?.GetBaseException()?.Message
                : (prepareTask.IsCanceled ? "canceled" : prepareError);
            Debug.LogError($"[FirebaseChartManager] Chart generation staging failed: {reason}");
            GameLog.Diagnostic("ChartTrace", $"Chart generation staging FAILED before commit: {reason}");
            onComplete?.Invoke(false);
            yield break;
        }

        yield return CommitPreparedChartGeneration(prepared, onComplete);
    }

    /// <summary>
    /// Prepares the String table text and checks it before anything is committed, so a text failure
    /// leaves the current charts and text in place. After that, the data commit, text commit,
    /// publish and text refresh run in this order with no failure check between them.
    /// </summary>
    IEnumerator CommitPreparedChartGeneration(DataManager.PreparedChartGeneration prepared, Action<bool> onComplete)
    {
        TextManager textManager = Singleton<TextManager>.Instance;
        TextManager.PreparedRemoteText preparedText = null;
        yield return textManager.PrepareRemoteTextAsync(prepared.StringTable, result => preparedText = result);
        if (!textManager.CanCommitPreparedRemoteText(preparedText, out string textError))
        {
            Debug.LogError($"[FirebaseChartManager] Chart text generation staging failed: {textError}");
            GameLog.Diagnostic("ChartTrace", $"Chart text staging FAILED before commit: {textError}");
            onComplete?.Invoke(false);
            yield break;
        }

        DataManager dataManager = Singleton<DataManager>.Instance;
        BackendManager backendManager = Singleton<BackendManager>.Instance;
        dataManager.CommitPreparedChartGeneration(prepared, backendManager);
        textManager.CommitPreparedRemoteText(preparedText);
        dataManager.PublishPreparedChartGeneration(prepared);
        textManager.RefreshAfterChartCommit();
        GameLog.Diagnostic("ChartTrace", $"Chart generation committed: generation={prepared.Generation}, tables={prepared.TableCount}");
        onComplete?.Invoke(true);
    }

    /// <summary>
    /// Fetches the "current" or "rollback" release pointer with a 5-second timeout. It passes the
    /// manifest on only when download, parse and canonical validation all pass; error keeps the
    /// last failure message for the warning.
    /// </summary>
    static IEnumerator ReadReleasePointer(string slot, Action<ChartPackLocalCache.Manifest> done)
    {
        string url = "https://chartdb.example/" +
            $"chartPack/live/releases/{EXPECTED_CHART_PLATFORM}/{expectedChartVersionKey}/{slot}.json";
        using var request = UnityWebRequest.Get(url);
        request.timeout = 5;
        yield return request.SendWebRequest();
        string error = request.error;
        if (request.result == UnityWebRequest.Result.Success &&
            ChartPackLocalCache.TryParseManifest(request.downloadHandler.text, out var manifest, out error) &&
            IsCanonicalRemoteManifest(manifest, out error))
        {
            done(manifest);
            yield break;
        }
        Debug.LogWarning($"[FirebaseChartManager] ChartPack {slot} pointer unavailable: {error}");
        done(null);
    }

    /// <summary>
    /// Static resolver used at boot, with the same fallback order as GetAllChartsCoroutine and
    /// progress sent to the given callback. done always receives the last candidate's result, so
    /// callers must test prepared rather than null.
    /// </summary>
    static IEnumerator ResolveChartPack(
        PackProgress progress, Action<ChartPackLoadResult> done)
    {
        // Always resolve the remote release pointer before choosing cache vs
        // embedded, so the app does not silently lag behind the remote publisher.
        progress(ChartCheck, 0);
        ChartPackLocalCache.Manifest remoteManifest = null;
        yield return ReadReleasePointer("current", value => remoteManifest = value);

        string failureTrail = null;
        ChartPackLoadResult loadResult = null;
        string source = null;
        if (remoteManifest != null)
        {
            yield return TryLoadRemotePackCandidate(
                remoteManifest, progress, result => loadResult = result);
            if (loadResult?.prepared != null) source = "remote-current";
            else failureTrail = AppendFailure(failureTrail, "remote current rejected: " + loadResult?.error);
        }
        if (loadResult?.prepared == null)
        {
            ChartPackLocalCache.Manifest remoteRollback = null;
            progress(ChartCheck, 5, "rollback");
            yield return ReadReleasePointer("rollback", value => remoteRollback = value);
            if (remoteRollback != null &&
                !string.Equals(remoteRollback.generation, remoteManifest?.generation, StringComparison.Ordinal))
            {
                yield return TryLoadRemotePackCandidate(
                    remoteRollback, progress, result => loadResult = result);
                if (loadResult?.prepared != null) source = "remote-rollback";
                else failureTrail = AppendFailure(failureTrail, "remote rollback rejected: " + loadResult?.error);
            }
        }
        if (loadResult?.prepared == null)
        {
            yield return ReadPack(report => PrepareLocalPackCandidate(false, null, report),
                "cache", 10, progress, result => loadResult = result);
            if (loadResult?.prepared != null) source = "last-known-good";
            else failureTrail = AppendFailure(failureTrail, "local current unavailable: " + loadResult?.error);
        }
        if (loadResult?.prepared == null)
        {
            yield return ReadPack(report => PrepareLocalPackCandidate(true, null, report),
                "rollback", 10, progress, result => loadResult = result);
            if (loadResult?.prepared != null) source = "rollback";
            else failureTrail = AppendFailure(failureTrail, "local rollback unavailable: " + loadResult?.error);
        }
        if (loadResult?.prepared == null)
        {
            yield return ReadEmbeddedPack(null, progress, result => loadResult = result);
            if (loadResult?.prepared != null) source = "embedded-current";
            else failureTrail = AppendFailure(failureTrail, "embedded unavailable: " + loadResult?.error);
        }
        if (loadResult?.prepared == null)
            Debug.LogError($"[FirebaseChartManager] ChartPack loading failed: {failureTrail}");
        else
            loadResult.source = source;
        done(loadResult);
    }

    static IEnumerator ReadEmbeddedPack(string expectedGeneration, PackProgress progress,
        Action<ChartPackLoadResult> done)
    {
        // A plain file path is turned into a file URI so UnityWebRequest can read it; a root that
        // already contains "://" is left as is.
        string root = Application.streamingAssetsPath.TrimEnd('/') +
            $"/ChartPack/{EXPECTED_CHART_ENV}/{EXPECTED_CHART_PLATFORM}/{expectedChartVersionKey}/";
        if (!root.Contains("://"))
            root = new Uri(root).AbsoluteUri;
        using (var pointer = UnityWebRequest.Get(root + EMBEDDED_CHART_MANIFEST_FILENAME))
        {
            yield return pointer.SendWebRequest();
            string parseError = pointer.error;
            if (pointer.result != UnityWebRequest.Result.Success ||
                !ChartPackLocalCache.TryParseManifest(pointer.downloadHandler.text, out var manifest, out parseError) ||
                !ChartPackLocalCache.TryValidateManifest(
                    manifest, EXPECTED_CHART_ENV, EXPECTED_CHART_PROJECT_ID,
                    EXPECTED_CHART_PLATFORM, expectedChartAppVersion,
                    ChartBinaryCodec.SchemaFingerprint, out parseError) ||
                (expectedGeneration != null && manifest.generation != expectedGeneration))
            {
                // If no check supplied a message, the generation mismatch text is used.
                done(new ChartPackLoadResult { error = parseError ?? "embedded generation differs" });
                yield break;
            }
            using (var packRequest = UnityWebRequest.Get(root + manifest.artifact))
            {
                // The artifact is read at the size declared by the validated manifest, and its
                // tables are decoded from 60 percent onward.
                yield return ReadPackBytes(packRequest, manifest.compressedSize, ChartRead, progress);
                if (packRequest.result != UnityWebRequest.Result.Success)
                {
                    done(new ChartPackLoadResult { error = packRequest.error });
                    yield break;
                }
                byte[] bytes = packRequest.downloadHandler.data;
                yield return ReadPack(report => PrepareExternalPackCandidate(bytes, manifest, report),
                    "embedded", 60, progress, done);
            }
        }
    }

    /// <summary>
    /// After a successful commit it adds a title step, finishes loading, sets chartsLoaded, and
    /// drops bootChartPack when it is the object just committed so the generation is not held
    /// twice.
    /// </summary>
    IEnumerator CommitLoadedChartPack(ChartPackLoadResult loadResult, string source,
        UnityAction onComplete, UnityAction onError)
    {
        bool committed = false;
        ReportPack(ChartRead, 95, "String");
        yield return CommitPreparedChartGeneration(loadResult.prepared, success => committed = success);
        if (!committed)
        {
            onError?.Invoke();
            yield break;
        }

        if (Singleton<TitleManager>.HasInstance)
        {
            Singleton<TitleManager>.Instance.AddStep(1);
            ReportPack(ChartRead, 98);
        }
        yield return FinishChartLoad();
        ReportPack("MainTitle/SeverAccess/Desc/Load_Complete", 100);
        chartsLoaded = true;
        if (bootChartPack == loadResult) bootChartPack = null;
        Debug.Log($"[FirebaseChartManager] ChartPack-only committed: source={source}, " +
            $"generation={loadResult.prepared.Generation}, tables={loadResult.prepared.TableCount}");
        GameLog.Diagnostic("ChartTrace", $"ChartPack-only committed: source={source}, generation={loadResult.prepared.Generation}");
        onComplete?.Invoke();
    }

    /// <summary>
    /// Tries the cheapest copy of the wanted generation first: a verified local install, then the
    /// embedded pack, and only then downloads the artifact from Storage with a 60-second timeout.
    /// </summary>
    static IEnumerator TryLoadRemotePackCandidate(
        ChartPackLocalCache.Manifest manifest, PackProgress progress,
        Action<ChartPackLoadResult> onComplete)
    {
        ChartPackLoadResult result = null;
        // A verified install of the same generation avoids redownloading the
        // compressed artifact.
        yield return ReadPack(report => PrepareLocalPackCandidate(false, manifest.generation, report),
            "cache", 10, progress, value => result = value);
        if (result?.prepared == null)
            yield return ReadEmbeddedPack(manifest.generation, progress, value => result = value);
        if (result?.prepared != null) { onComplete?.Invoke(result); yield break; }

        string artifactUrl = BuildStorageDownloadUrl(manifest.storagePath);
        using (var artifact = UnityWebRequest.Get(artifactUrl))
        {
            artifact.timeout = 60;
            yield return ReadPackBytes(artifact, manifest.compressedSize, ChartDownload, progress);
            if (artifact.result != UnityWebRequest.Result.Success)
            { onComplete?.Invoke(new ChartPackLoadResult { error = "artifact download failed: " + artifact.error }); yield break; }
            byte[] compressed = artifact.downloadHandler.data;
            // Two passes because the install step reports after validation, so the count runs up
            // to twice the table count.
            yield return ReadPack(report => InstallAndPrepareRemotePack(compressed, manifest, report),
                "cache", 60, progress, onComplete, 2);
        }
    }

    /// <summary>
    /// Runs on a worker task and loads either the rollback or the current slot from the pack cache.
    /// The generation is checked again here when one is expected. prepared is set to null on any
    /// staging failure, so callers test prepared alone.
    /// </summary>
    static ChartPackLoadResult PrepareLocalPackCandidate(
        bool rollback, string expectedGeneration, Action<int> report)
    {
        var result = new ChartPackLoadResult();
        bool loaded = rollback
            ? ChartPackLocalCache.TryLoadRollback(
                ChartPackCacheDir, EXPECTED_CHART_ENV, EXPECTED_CHART_PROJECT_ID,
                EXPECTED_CHART_PLATFORM, expectedChartAppVersion, ChartBinaryCodec.SchemaFingerprint,
                out var tables, out var metadata, out result.error, report)
            : ChartPackLocalCache.TryLoadCurrent(
                ChartPackCacheDir, EXPECTED_CHART_ENV, EXPECTED_CHART_PROJECT_ID,
                EXPECTED_CHART_PLATFORM, expectedChartAppVersion, ChartBinaryCodec.SchemaFingerprint,
                out tables, out metadata, out result.error, report, expectedGeneration);
        if (!loaded) return result;
        if (!string.IsNullOrEmpty(expectedGeneration) &&
            !string.Equals(metadata.Generation, expectedGeneration, StringComparison.Ordinal))
        {
            result.error = "local generation differs from remote current";
            return result;
        }
        if (!DataManager.TryPrepareChartGeneration(tables, metadata.Generation,
                out result.prepared, out result.error))
        {
            result.prepared = null;
        }
        return result;
    }

    /// <summary>
    /// Validates the downloaded pack first, then installs it into the pack cache; a pack that
    /// validates but fails to install is not used.
    /// </summary>
    static ChartPackLoadResult InstallAndPrepareRemotePack(
        byte[] compressedPack, ChartPackLocalCache.Manifest manifest, Action<int> report)
    {
        var result = PrepareExternalPackCandidate(compressedPack, manifest, report);
        if (result.prepared == null) return result;

        // Install progress continues after the already verified tables.
        int verifiedTables = ChartBinaryCodec.TableNames.Count;
        if (!ChartPackLocalCache.TryInstall(
                ChartPackCacheDir, compressedPack, manifest, out result.error,
                count => report(verifiedTables + count)))
        {
            result.prepared = null;
        }
        return result;
    }

    /// <summary>
    /// Validates compressed bytes against the manifest and this build's identity, then stages the
    /// decoded tables as a generation; used for both embedded and downloaded packs.
    /// </summary>
    static ChartPackLoadResult PrepareExternalPackCandidate(
        byte[] compressedPack, ChartPackLocalCache.Manifest manifest, Action<int> report)
    {
        var result = new ChartPackLoadResult();
        if (!ChartPackLocalCache.TryValidateExternalPack(
                compressedPack, manifest, EXPECTED_CHART_ENV, EXPECTED_CHART_PROJECT_ID,
                EXPECTED_CHART_PLATFORM, expectedChartAppVersion, ChartBinaryCodec.SchemaFingerprint,
                out var tables, out var metadata, out result.error, report))
        {
            return result;
        }
        if (!DataManager.TryPrepareChartGeneration(tables, metadata.Generation,
                out result.prepared, out result.error))
            result.prepared = null;
        return result;
    }

    /// <summary>
    /// After identity validation, storagePath must equal the exact path built from this build's
    /// version key, schema fingerprint and the manifest's own generation. A pointer can therefore
    /// only name the artifact of its own generation for this build.
    /// </summary>
    static bool IsCanonicalRemoteManifest(ChartPackLocalCache.Manifest manifest, out string error)
    {
        error = null;
        if (!ChartPackLocalCache.TryValidateManifest(manifest, EXPECTED_CHART_ENV, EXPECTED_CHART_PROJECT_ID,
                EXPECTED_CHART_PLATFORM, expectedChartAppVersion,
                ChartBinaryCodec.SchemaFingerprint, out error))
        {
            return false;
        }
        string expected = "chart_pack/live/ios/" + expectedChartVersionKey + "/" +
            ChartBinaryCodec.SchemaFingerprint + "/" + manifest.generation + ".cpack.bytes";
        if (!string.Equals(manifest.storagePath, expected, StringComparison.Ordinal))
        {
            error = "non-canonical storage path";
            return false;
        }
        return true;
    }

    static string BuildStorageDownloadUrl(string storagePath)
    {
        // The whole path is escaped as one segment, so its slashes become %2F as the Storage
        // object URL form expects.
        string encoded = Uri.EscapeDataString(storagePath);
        return "https://firebasestorage.googleapis.com/v0/b/your-storage-bucket/o/" +
            encoded + "?alt=media";
    }

    /// <summary>
    /// Examples: (null, "a") gives "a", ("a", "b") gives "a | b", and an empty next leaves current
    /// unchanged.
    /// </summary>
    static string AppendFailure(string current, string next)
    {
        if (string.IsNullOrEmpty(next)) return current;
        return string.IsNullOrEmpty(current) ? next : (current + " | " + next);
    }

    /// <summary>
    /// Derives the version key from Application.version and rejects versions it cannot key. A
    /// changed version clears the memoized pack directory so ChartPackCacheDir is rebuilt for it;
    /// repeated calls with the same version change nothing.
    /// </summary>
    static bool TryInitializeChartPackIdentity(out string error)
    {
        string appVersion = Application.version;
        if (!ChartPackLocalCache.TryGetVersionKey(appVersion, out string versionKey))
        {
            error = "Application.version is not a supported numeric version: " + appVersion;
            return false;
        }
        if (!string.Equals(expectedChartAppVersion, appVersion, StringComparison.Ordinal))
            chartPackCacheDirPath = null;
        expectedChartAppVersion = appVersion;
        expectedChartVersionKey = versionKey;
        error = null;
        return true;
    }

    static bool IsVerifiedFirebaseProject(out string error)
    {
        if (!string.Equals(EXPECTED_CHART_ENV, EXPECTED_CHART_ENV, StringComparison.Ordinal) ||
            !string.Equals(EXPECTED_CHART_PROJECT_ID, EXPECTED_CHART_PROJECT_ID, StringComparison.Ordinal))
        {
            error = "compiled endpoint mismatch (live/your-firebase-project-id)";
            return false;
        }
        // Any exception while reading the Firebase app options becomes a rejection rather than
        // propagating.
        try
        {
            string projectId = FirebaseApp.DefaultInstance.Options.ProjectId;
            if (!string.Equals(projectId, EXPECTED_CHART_PROJECT_ID, StringComparison.Ordinal))
            {
                error = "Firebase app project mismatch (" + (projectId ?? "<null>") + ")";
                return false;
            }
        }
        catch (Exception exception)
        {
            error = "Firebase app project unavailable: " + exception.Message;
            return false;
        }
        error = null;
        return true;
    }


    // Dev 로더는 이 빌드의 ``ChartBinaryCodec.TableNames``에 있는 테이블만 사용합니다.
    // 클라이언트 테이블이 ``chartMeta``에 하나라도 없으면 거부하고, 서버에만 있는 테이블은 무시합니다.
    static bool TryFilterClientMeta(
        Dictionary<string, string> serverMeta, Dictionary<string, long> serverSizes,
        out Dictionary<string, string> clientMeta, out Dictionary<string, long> clientSizes)
    {
        // Both outputs stay null on every rejection.
        clientMeta = null;
        clientSizes = null;
        if (ChartBinaryCodec.TableNames == null || ChartBinaryCodec.TableNames.Count == 0)
        {
            Debug.LogError("[FirebaseChartManager] Dev chart loading rejected: client table registry is empty");
            return false;
        }

        var missingTables = ChartBinaryCodec.TableNames
            .Where(tableName => serverMeta == null || !serverMeta.ContainsKey(tableName))
            .ToList();
        if (missingTables.Count > 0)
        {
            Debug.LogError($"[FirebaseChartManager] Dev chart metadata rejected; missing client tables: {string.Join(", ", missingTables)}");
            return false;
        }

        clientMeta = new Dictionary<string, string>(StringComparer.Ordinal);
        clientSizes = new Dictionary<string, long>(StringComparer.Ordinal);
        // Sizes are copied only for tables that had a positive size in chartMeta, so clientSizes
        // may hold fewer entries than clientMeta.
        foreach (string tableName in ChartBinaryCodec.TableNames)
        {
            clientMeta[tableName] = serverMeta[tableName];
            if (serverSizes != null && serverSizes.TryGetValue(tableName, out long byteSize))
                clientSizes[tableName] = byteSize;
        }

        // Example: 40 server entries and 35 client tables log serverOnlyIgnored=5.
        int serverOnlyIgnored = serverMeta.Count - clientMeta.Count;
        GameLog.Diagnostic("ChartTrace",
            $"Dev metadata filtered: client={clientMeta.Count}, serverOnlyIgnored={serverOnlyIgnored}");
        return true;
    }

    // 바이트 크기를 프로그래스 UI에 보일 다운로드 용량 문자열로 만듭니다.
    static string FormatDownloadSize(long bytes)
    {
        if (bytes <= 0) return "-";
        if (bytes >= 1024L * 1024L) return $"{bytes / (1024f * 1024f):0.0} MB";
        if (bytes >= 1024L) return $"{bytes / 1024f:0} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Database chartMeta/{key}/hash 를 파싱합니다. 문자열이 아닌 ``{hash: "..."}`` 객체를 지원하며
    /// 레거시 ``{chartName: hashString}`` 문자열 엔트리도 폴백으로 허용합니다.
    /// </summary>
    static Dictionary<string, string> ParseServerMeta(
        Task<DataSnapshot> metaTask, out Dictionary<string, long> sizes)
    {
        sizes = new Dictionary<string, long>();
        if (metaTask.IsFaulted || metaTask.IsCanceled)
            return null;
        if (!metaTask.Result.Exists || metaTask.Result.ChildrenCount == 0)
            return null;

        var result = new Dictionary<string, string>();
        foreach (var child in metaTask.Result.Children)
        {
            string hash = child.HasChild("hash")
                ? child.Child("hash").Value?.ToString()
                : child.Value?.ToString();
            if (string.IsNullOrEmpty(hash))
                continue;
            result[child.Key] = hash;
            // chartMeta/<name>/size 가 양수이면 테이블별 바이트 크기로 기록합니다.
            if (child.HasChild("size") && long.TryParse(child.Child("size").Value?.ToString(), out long byteSize) && byteSize > 0)
                sizes[child.Key] = byteSize;
        }
        return result;
    }

    /// <summary>
    /// Runs on a worker task. The whole cache is ignored unless the format marker matches, and a
    /// table is used only when its stored hash equals the server hash and its file exists and is
    /// not empty. Per-file read errors are logged and skipped, while manifest read or parse errors
    /// fault the task.
    /// </summary>
    static void LoadValidCacheEntries(Dictionary<string, string> serverMeta, Dictionary<string, string> cachedData)
    {
        if (!File.Exists(ManifestPath)) return;

        string manifestJson = File.ReadAllText(ManifestPath);
        var localCache = JsonConvert.DeserializeObject<Dictionary<string, string>>(manifestJson);
        if (localCache == null ||
            !localCache.TryGetValue(MANIFEST_VERSION_KEY, out string version) ||
            version != CACHE_FORMAT_VERSION)
        {
            return;
        }

        foreach (var kvp in serverMeta)
        {
            string tableHash;
            if (!localCache.TryGetValue(kvp.Key, out tableHash) || tableHash != kvp.Value)
                continue;

            string cachePath = TableCachePath(kvp.Key);
            if (!File.Exists(cachePath)) continue;

            try
            {
                string json = File.ReadAllText(cachePath);
                if (string.IsNullOrEmpty(json)) continue;
                cachedData[kvp.Key] = json;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[FirebaseChartManager] Failed to read cache '{kvp.Key}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Fire-and-forget: table files are written first, then .json files without a server entry are
    /// deleted, and the manifest is written last. An interrupted save therefore leaves the previous
    /// manifest in place.
    /// </summary>
    static void SaveCacheAsync(
        Dictionary<string, string> serverMeta,
        Dictionary<string, string> newTables)
    {
        Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(CacheDir);

                foreach (var kvp in newTables)
                {
                    string cachePath = TableCachePath(kvp.Key);
                    File.WriteAllText(cachePath, kvp.Value);
                }

                // Only .json files are matched, so the .bin caches are not touched by this
                // cleanup.
                foreach (string file in Directory.GetFiles(CacheDir, "*.json"))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    if (name == Path.GetFileNameWithoutExtension(CACHE_MANIFEST_FILENAME)) continue;
                    if (serverMeta.ContainsKey(name)) continue;
                    File.Delete(file);
                }

                // The stored hashes are the ones compared against chartMeta by
                // LoadValidCacheEntries on the next load.
                var cacheWithVersion = new Dictionary<string, string>(serverMeta);
                cacheWithVersion[MANIFEST_VERSION_KEY] = CACHE_FORMAT_VERSION;
                string manifestJson = JsonConvert.SerializeObject(cacheWithVersion);
                File.WriteAllText(ManifestPath, manifestJson);

                GameLog.Diagnostic("ChartTrace",
                    $"cache saved: {newTables.Count} tables -> {CacheDir}");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[FirebaseChartManager] Failed to save chart cache: {ex.Message}");
                GameLog.Diagnostic("ChartTrace", $"cache save FAILED: {ex.Message}");
            }
        });
    }
}
