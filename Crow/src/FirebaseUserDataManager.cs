/*
 * Keeps a player's user-data tables in step with the Firebase Realtime Database node
 * users/<uid>/data. A load coroutine reads that whole node, applies each table to DataManager, and
 * binds the loaded memory to an owner uid and to the saveSessionVersion generation. Saves then go
 * through one write lane: tables gather in a pending dictionary (or a waiting one while a batch is
 * in flight), are serialized and checked into a SaveBatch, and are sent with UpdateChildrenAsync
 * or SetValueAsync, with timed retries after a failure. Each batch is written to a per-owner
 * PlayerPrefs journal before it is sent and acknowledged there once Firebase confirms it. Raising
 * saveSessionVersion makes running loads and saves stale, and the transition, critical-mutation
 * and withdrawal flags decide which paths may stage or send tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Firebase;
using Firebase.Database;
using System.Threading.Tasks;
using UnityEngine.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Profiling;

/// <summary>
/// Most coroutines here record the owner uid and saveSessionVersion when they start and check them
/// again after each yield. If either has changed, the account was reset, reloaded or detached in
/// the meantime, and the coroutine stops without touching the newer state. All of this state is
/// changed only from Unity main-thread code: coroutines, LateUpdate and public calls.
/// </summary>
public class FirebaseUserDataManager : Singleton<FirebaseUserDataManager>
{
    /// <summary>
    /// BuildLoadTableNames puts these names first, then the selected event tables, then
    /// CoreTablesAfterEvents. The load applies tables in that list order, so a table's place here
    /// decides which other tables are already in DataManager when it is applied.
    /// </summary>
    private static readonly string[] CoreTablesBeforeEvents =
    {
        "PlayerData",
        "GrwothData",
        "GrowthLevelData",
        "TreasureData",
        "JobData",
        "CoinData",
        "StageData",
        "WeaponData",
        "CoreData",
        "RingData",
        "SkillData",
        "PeriodicData",
        "StageJudgmentData",
        "GachaData",
        "FlameData",
        "PassData",
        "ShopData",
        "AttendanceData",
        "AvatarData",
        "MissionData",
        "MailCouponHistory",
        "RankData",
        "EventDailyData",
        "GuildLocalData",
        "ArenaLocalData",
        "FirstScoutData",
        "CoinUseData",
        "CostumeData",
        "GrowthHighData"
    };

    /// <summary>
    /// These core tables are applied after every event table in the load order that
    /// BuildLoadTableNames builds.
    /// </summary>
    private static readonly string[] CoreTablesAfterEvents =
    {
        "BuffData",
        "ArtifactData",
        "KnightPartsData"
    };

    /// <summary>
    /// This is the time limit for applying tables in one frame. For example, with three tables that
    /// take 1.5 ms each, the time used reaches 4.5 ms after the third table, which is at least
    /// 0.004 s, so the loop yields one frame and resets its start time.
    /// </summary>
    private const float USER_TABLE_APPLY_FRAME_BUDGET_SECONDS = 0.004f;
    /// <summary>
    /// When false, the phases listed in IsRoutineStageMissionPhase are not traced. Timeout, failure
    /// and recovery phases are still logged.
    /// </summary>
    public static bool StageMissionRoutineTraceEnabled = false;
    private DatabaseReference dbRef;
    /// <summary>
    /// Tables staged for the next batch, keyed by tableName. Staging the same table again replaces
    /// the earlier entry, so each table is sent once per batch.
    /// </summary>
    private readonly Dictionary<string, UserData> pendingList = new Dictionary<string, UserData>();
    /// <summary>
    /// Tables staged while isSaving is true. MoveWaitingToPending moves them into pendingList once
    /// the batch in flight is acknowledged. Their waiting entries overwrite any pending entry with
    /// the same name.
    /// </summary>
    private readonly Dictionary<string, UserData> waitList = new Dictionary<string, UserData>();
    /// <summary>
    /// True from the moment a batch send starts until its Firebase result is handled. Loads,
    /// critical mutations, the account-exit save and WaitForWriteLane all wait on it or refuse to
    /// start while it is set.
    /// </summary>
    private bool isSaving;
    private bool isAccountExitSaving;
    /// <summary>
    /// The uid that the queued tables belong to. It is set by the first enqueue and cleared when
    /// the lane drains. Any enqueue for a different uid is rejected until this is cleared.
    /// </summary>
    private string queueOwnerUid;
    /// <summary>
    /// A generation counter. Load, reset, reload, detach and discard all increment it. Any
    /// coroutine or batch that recorded an older value is treated as stale.
    /// </summary>
    private int saveSessionVersion;
    /// <summary>
    /// The batch sent but not yet acknowledged. It stays set after a failed send so that
    /// RetrySaveCoroutine can resend the same payload. It is cleared only on acknowledgement, on
    /// rejection, or by the reset and detach paths.
    /// </summary>
    private SaveBatch inFlightBatch;
    /// <summary>
    /// While set, EnqueueAuthenticatedTable stores tables in accountTransitionDirtyList instead of
    /// the save queue, and FlushAsync sends nothing.
    /// </summary>
    private bool isAccountTransitionLocked;
    private string accountTransitionOwnerUid;
    /// <summary>
    /// Controls whether the transition delta is journaled. When false, forced-table journals are
    /// skipped, the transition journal is not written, and MaterializePendingSaveJournal does
    /// nothing while the lock is held.
    /// </summary>
    private bool persistAccountTransitionDirtyJournal = true;
    /// <summary>
    /// Set from just before the mutation runs until its full-snapshot write reports back. While it
    /// is set, FlushAsync sends nothing and a new load is refused.
    /// </summary>
    private bool isCriticalMutationActive;
    /// <summary>
    /// True only while the mutation delegate itself runs. EnqueueTable returns false during that
    /// time, because the full-snapshot write that follows covers every table.
    /// </summary>
    private bool isCriticalMutationApplying;
    private bool isLoadingUserData;
    /// <summary>
    /// Tables staged during an account transition, keyed by name. EndAccountTransition moves them
    /// into the save queue only if the same account can still save.
    /// </summary>
    private readonly Dictionary<string, UserData> accountTransitionDirtyList = new Dictionary<string, UserData>();
    /// <summary>
    /// Tables enqueued while a load is running. After a successful load, FinishLoadedTables moves
    /// into pendingList only those entries that are still the exact instance DataManager holds.
    /// </summary>
    private readonly Dictionary<string, UserData> loadingDirtyTables = new Dictionary<string, UserData>();
    /// <summary>
    /// Together with completeUserDataGeneration, this decides CanSaveLoadedMemory. Memory may be
    /// saved only when both match the current owner and generation.
    /// </summary>
    private string memoryOwnerUid;
    /// <summary>
    /// The value -1 means no complete load is bound. A successful load sets it to
    /// saveSessionVersion, so any later increment of the version revokes save permission at once.
    /// </summary>
    private int completeUserDataGeneration = -1;
    private bool transitionMemoryAuthorized;
    /// <summary>
    /// The root snapshot kept by DetachCurrentAccount during an authorized transition.
    /// BeginAccountTransition accepts a migration source only if it is this exact reference.
    /// </summary>
    private UserDataRootSnapshot detachedMigrationSource;
    private UserDataRootSnapshot accountTransitionMigrationSource;
    /// <summary>
    /// References to the table objects held when the data was loaded or the transition began.
    /// HasMigrationMemoryGraph requires DataManager to still hold every one of these same objects.
    /// </summary>
    private Dictionary<string, UserData> migrationMemoryTables;
    /// <summary>
    /// The root snapshot of the accepted load, taken from pendingLoadRootSnapshot only when that
    /// snapshot is bound to the owner and to the current generation.
    /// </summary>
    private UserDataRootSnapshot loadedRootSnapshot;
    private UserDataRootSnapshot pendingLoadRootSnapshot;

    public bool IsLoadingUserData => isLoadingUserData;

    /// <summary>
    /// True only when memory from a completed load for the current uid is bound to the current
    /// generation and no withdrawal fence blocks writes.
    /// </summary>
    public bool HasCompleteUserData => CanSaveLoadedMemory(Uid);

    public int AccountDataGeneration => saveSessionVersion;

    /// <summary>
    /// Callers use this to hold off account-level actions. It combines loading, the transition
    /// lock, a running account-exit save and a closed withdrawal admission for the current uid.
    /// </summary>
    public bool IsAccountTransitionInProgress => isLoadingUserData || isAccountTransitionLocked
                                                 || isAccountExitSaving || WithdrawalAdmissionClosed(Uid);

    /// <summary>
    /// Callbacks from FlushSync. They run once the write lane is fully acknowledged and the memory
    /// can still be saved. They are cleared on reset or rejection, so a write from an earlier
    /// account never releases them.
    /// </summary>
    private readonly List<UnityAction> flushSuccessWaiters = new List<UnityAction>();
    /// <summary>
    /// A non-forced enqueue starts a flush only when it brings pendingList to 10 tables. For
    /// example, the tenth distinct table triggers FlushAsync, while nine tables wait for an
    /// explicit or coalesced flush.
    /// </summary>
    private const int MaxBatchSize = 10;

    /// <summary>
    /// The same 20-second limit is used for the load read, the write-lane wait, the ranking cleanup
    /// wait, the timeout report on writes, the withdrawal drain and reads of other users' data.
    /// </summary>
    private const float SaveTaskTimeoutSeconds = 20f;
    /// <summary>
    /// HandleSaveFailure waits these delays in order after each failed send: 1, 2, 4, 8 and 16
    /// seconds. After the fifth retry also fails, the counter resets and no retry is scheduled, but
    /// the batch stays in flight.
    /// </summary>
    private static readonly float[] SaveRetryDelays = { 1f, 2f, 4f, 8f, 16f };
    private Coroutine pendingSaveRetry;
    private int saveRetryAttempt;
    /// <summary>
    /// An early read of the user's data node. LoadAllCoroutine uses it in place of a new read when
    /// _prefetchUid matches the uid being loaded.
    /// </summary>
    private Task<DataSnapshot> _prefetchTask;
    private string _prefetchUid;

    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>
    /// Legacy journal migration runs each time the database reference is set up. Callers invoke
    /// Initialize only while dbRef is null.
    /// </summary>
    public void Initialize()
    {
        dbRef = FirebaseDatabase.DefaultInstance.RootReference;
        MigrateLegacyPendingSaveIfSafe();
    }

    /// <summary>
    /// Returns an empty string when no FirebaseAuthManager exists. Callers treat an empty uid as
    /// "no signed-in user" and reject saves and loads.
    /// </summary>
    private string Uid
    {
        get
        {
            if (!Singleton<FirebaseAuthManager>.HasInstance) return string.Empty;
            return Singleton<FirebaseAuthManager>.Instance.UserId;
        }
    }

    /// <summary>
    /// Every table for an owner lives under users/&lt;ownerUid&gt;/data. Reads and full-root
    /// replacements go through this reference, while UpdateChildrenAsync writes paths relative to
    /// the root instead.
    /// </summary>
    private DatabaseReference GetUserDataRef(string ownerUid)
    {
        return dbRef.Child("users").Child(ownerUid).Child("data");
    }

    /// <summary>
    /// Starts reading the data node ahead of the load. A task that is still running or that
    /// completed for the same uid is kept. A faulted or canceled one, or one for a different uid,
    /// is replaced.
    /// </summary>
    public void PrefetchUserData()
    {
        if (dbRef == null)
            Initialize();
        string uid = Uid;
        if (string.IsNullOrEmpty(uid)) return;
        if (_prefetchTask != null &&
            !_prefetchTask.IsFaulted &&
            !_prefetchTask.IsCanceled &&
            _prefetchUid == uid)
            return;

        _prefetchUid = uid;
        _prefetchTask = GetUserDataRef(uid).GetValueAsync();
    }

    /// <summary>
    /// Refuses to start, calling onFail at once, if withdrawal admission is closed, no user is
    /// signed in, or any load, save, in-flight batch, critical mutation or transition is active.
    /// Otherwise it clears all queue state for a new generation.
    /// </summary>
    public void LoadAllUserData(UnityAction onComplete, UnityAction onFail)
    {
        if (WithdrawalAdmissionClosed(Uid))
        {
            onFail?.Invoke();
            return;
        }
        if (dbRef == null)
            Initialize();

        string ownerUid = Uid;
        if (string.IsNullOrEmpty(ownerUid) || isLoadingUserData || isSaving || inFlightBatch != null ||
            isCriticalMutationActive || isAccountTransitionLocked)
        {
            onFail?.Invoke();
            return;
        }

        if (pendingSaveRetry != null)
        {
            StopCoroutine(pendingSaveRetry);
            pendingSaveRetry = null;
        }

        // Writes the coalesced journal before the generation changes, because
        // MaterializePendingSaveJournal drops a dirty mark whose session version no longer
        // matches. Calling it after the increment would lose that write.
        MaterializePendingSaveJournal();

        saveSessionVersion++;
        InvalidateMemoryOwnership();
        loadedRootSnapshot = null;
        pendingLoadRootSnapshot = null;
        pendingList.Clear();
        waitList.Clear();
        queueOwnerUid = null;
        flushSuccessWaiters.Clear();
        saveRetryAttempt = 0;
        loadingDirtyTables.Clear();

        // The matching prefetch task is captured before AccountRuntimeState.Reset. Afterwards it
        // is restored if the signed-in uid is still the load owner, so whatever Reset does to
        // these fields, the early read is still used.
        Task<DataSnapshot> retainedPrefetchTask = string.Equals(_prefetchUid, ownerUid, StringComparison.Ordinal)
            ? _prefetchTask : null;

        AccountRuntimeState.Reset();
        if (retainedPrefetchTask != null && string.Equals(Uid, ownerUid, StringComparison.Ordinal))
        {
            _prefetchTask = retainedPrefetchTask;
            _prefetchUid = ownerUid;
        }

        // Set before the coroutine starts so that, from now on, EnqueueTable sends tables to
        // loadingDirtyTables and FlushAsync sends nothing until FinishLoadedTables runs.
        isLoadingUserData = true;
        StartCoroutine(LoadAccountGeneration(ownerUid, saveSessionVersion, onComplete, onFail));
    }

    /// <summary>
    /// Wraps LoadAllCoroutine so that the result is bound to memory exactly once for this
    /// generation. If the session changed during the load, neither callback runs.
    /// </summary>
    private IEnumerator LoadAccountGeneration(string ownerUid, int generation,
                                              UnityAction onComplete, UnityAction onFail)
    {
        bool succeeded = false;
        try
        {
            yield return LoadAllCoroutine(() => succeeded = true, () => succeeded = false);
            if (!IsCurrentSaveSession(ownerUid, generation)) yield break;
            FinishLoadedTables(succeeded, ownerUid);
            if (succeeded)
            {
                onComplete?.Invoke();
                // FlushAsync sends tables that FinishLoadedTables moved from loadingDirtyTables,
                // including any repaired tables. CompleteFlushWaitersIfIdle releases FlushSync
                // callers when there is nothing to send.
                FlushAsync();
                CompleteFlushWaitersIfIdle();
                Crow.Arena.ArenaResetTicketGemPurchaseCoordinator.ResumePending();
            }
            else
            {
                onFail?.Invoke();
            }
        }
        finally
        {
            // Covers exits where the body ended without calling FinishLoadedTables for this
            // generation, such as an exception. It treats them as a failed load. Once
            // FinishLoadedTables has run, isLoadingUserData is false and this does nothing.
            if (isLoadingUserData && generation == saveSessionVersion)
                FinishLoadedTables(false, null);
        }
    }

    /// <summary>
    /// On success, binds memory to ownerUid and the current generation, keeps the root snapshot
    /// only if it is bound to both, and records the loaded table references for migration checks.
    /// On failure, clears every queue and waiter and resets AccountRuntimeState. Either way, it
    /// clears the loading flag last.
    /// </summary>
    private void FinishLoadedTables(bool succeeded, string ownerUid)
    {
        UserDataRootSnapshot source = pendingLoadRootSnapshot;
        pendingLoadRootSnapshot = null;
        loadedRootSnapshot = succeeded && source != null && source.IsBoundTo(ownerUid, saveSessionVersion)
                           ? source : null;
        completeUserDataGeneration = succeeded ? saveSessionVersion : -1;
        memoryOwnerUid = succeeded ? ownerUid : null;
        migrationMemoryTables = succeeded ? CaptureCurrentTableReferences() : null;
        detachedMigrationSource = null;
        if (succeeded)
        {
            foreach (var pair in loadingDirtyTables)
            {
                // A table enqueued during the load is queued only if DataManager still holds that
                // exact object. Objects that the load replaced are dropped.
                if (Singleton<DataManager>.Instance.GetRawUserData(pair.Key) == pair.Value)
                    pendingList[pair.Key] = pair.Value;
            }
            if (pendingList.Count > 0) queueOwnerUid = ownerUid;
        }
        else
        {
            pendingList.Clear();
            waitList.Clear();
            flushSuccessWaiters.Clear();
            queueOwnerUid = null;
            AccountRuntimeState.Reset();
        }
        loadingDirtyTables.Clear();
        isLoadingUserData = false;
        if (succeeded && Singleton<DataManager>.HasInstance)
            Singleton<DataManager>.Instance.MarkEventBoundaryDirty();
    }

    /// <summary>
    /// Records every top-level child of the snapshot that is not among the loaded table names, so
    /// that a later full-root replacement can write those keys back. It returns null on any
    /// exception. In that case no loadedRootSnapshot is kept and FreezeRootSnapshot returns null.
    /// </summary>
    private static UserDataRootSnapshot CaptureRootSnapshot(DataSnapshot snapshot, string ownerUid,
                                                            int generation, ICollection<string> loadedTableNames)
    {
        try
        {
            var unknown = new List<KeyValuePair<string, object>>();
            if (snapshot != null && snapshot.Exists)
            {
                foreach (DataSnapshot child in snapshot.Children)
                {
                    if (!loadedTableNames.Contains(child.Key)) unknown.Add(new KeyValuePair<string, object>(child.Key, child.Value));
                }
            }
            return UserDataRootSnapshot.Capture(ownerUid, generation, unknown, loadedTableNames);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[FirebaseUserDataManager] Server key snapshot unavailable: " + exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Reads the data node, selects event tables by what the snapshot contains, pre-parses every
    /// table's JSON, applies the tables within a frame budget, captures the root snapshot and then
    /// runs corruption repair. Each failure calls onFail and stops. The session is checked again
    /// after each wait.
    /// </summary>
    private IEnumerator LoadAllCoroutine(UnityAction onComplete, UnityAction onFail)
    {
        string loadOwnerUid = Uid;
        int loadSessionVersion = saveSessionVersion;
        Singleton<DataManager>.Instance.ResetUserDataCorruptionRepairState();
        Singleton<DataManager>.Instance.EventTableLoadIsolation.Clear();
        // The first progress total counts the default table list plus one step for the read. With
        // 29 leading tables, 2 default event tables and 3 trailing tables, that is 35. It is
        // replaced once the event tables are chosen.
        var tableNames = new List<string>(GetAllTableNames());
        int loadProgressTotal = tableNames.Count + 1;
        if (Singleton<TitleManager>.HasInstance)
        {
            Singleton<TitleManager>.Instance.ResetProgress(loadProgressTotal);
        }

        // The prefetch fields are cleared whether or not the task was used, so the next load
        // always starts a fresh read.
        var task = _prefetchTask != null && _prefetchUid == loadOwnerUid
            ? _prefetchTask
            : GetUserDataRef(loadOwnerUid).GetValueAsync();
        _prefetchTask = null;
        _prefetchUid = null;

        // Only the wait is bounded. The Firebase task is not canceled, and a timeout is reported
        // as a failed load.
        float loadDeadline = Time.realtimeSinceStartup + SaveTaskTimeoutSeconds;
        while (!task.IsCompleted && Time.realtimeSinceStartup < loadDeadline)
        {
            yield return null;
        }

        if (!task.IsCompleted)
        {
            Debug.LogError("[FirebaseUserDataManager] LoadAllUserData timed out.");
            onFail?.Invoke();
            yield break;
        }

        if (!IsCurrentSaveSession(loadOwnerUid, loadSessionVersion)) yield break;

        if (task.IsFaulted || task.IsCanceled)
        {
            Debug.LogError("[FirebaseUserDataManager] LoadAllUserData failed: " + task.Exception);
            onFail?.Invoke();
            yield break;
        }

        if (Singleton<TitleManager>.HasInstance)
        {
            Singleton<TitleManager>.Instance.StepProgress(1);
        }

        DataSnapshot snapshot = task.Result;

        // Event tables are chosen by DataManager from a test of which children the snapshot has
        // and from ACManager's UTC time. The progress total is then reset to that list's length
        // plus one.
        tableNames = new List<string>(BuildLoadTableNames(Singleton<DataManager>.Instance.SelectEventTablesForLoad(
            name => snapshot.Exists && snapshot.HasChild(name), Singleton<ACManager>.Instance.dateTimeUtc)));
        if (Singleton<TitleManager>.HasInstance) Singleton<TitleManager>.Instance.SetProgress(1, tableNames.Count + 1);

        // Parallel to tableNames. A table missing from the snapshot gets an empty string, so every
        // name in the list is still applied in order.
        var rawJsonList = new (string tableSpecificRiskKey, string rawJson)[tableNames.Count];
        for (int i = 0; i < tableNames.Count; i++)
        {
            string tableName = tableNames[i];
            rawJsonList[i] = (tableName,
                snapshot.Exists && snapshot.HasChild(tableName)
                    ? ExtractJsonValue(snapshot.Child(tableName))
                    : "");
            if (IsStageMissionTable(tableName))
                GameLog.Diagnostic("StageMissionTrace",
                    $"phase=load-snapshot exists={!string.IsNullOrEmpty(rawJsonList[i].rawJson)} bytes={rawJsonList[i].rawJson.Length}");
        }

        // A by-name copy used only for the recovery audit checkpoint. If a name appeared twice in
        // the list, the later entry would win here.
        var rawJsonByTable = new Dictionary<string, string>();
        foreach (var entry in rawJsonList) rawJsonByTable[entry.tableSpecificRiskKey] = entry.rawJson;
        IosStartupCrashTrace.Mark("load_snapshot.begin");
        RecoveryAudit.Checkpoint(loadOwnerUid, loadSessionVersion, rawJsonByTable, "load_snapshot");
        IosStartupCrashTrace.Mark("load_snapshot.returned");

        // The parse task is polled once per frame. Results and Errors are read by the same index
        // as rawJsonList.
        var parseTask = DataManager.PreDeserializeBatchAsync(rawJsonList);
        while (!parseTask.IsCompleted)
            yield return null;

        if (parseTask.IsFaulted || parseTask.IsCanceled)
        {
            Debug.LogError("[FirebaseUserDataManager] User data parse batch failed: " + parseTask.Exception);
            onFail?.Invoke();
            yield break;
        }

        var parseBatch = parseTask.Result;
        float applyFrameStartTime = Time.realtimeSinceStartup;
        for (int i = 0; i < rawJsonList.Length; i++)
        {
            if (!IsCurrentSaveSession(loadOwnerUid, loadSessionVersion)) yield break;
            // A parse error is only logged. The core table is still passed to LoadedUserData with
            // a null pre-parsed result, and only an exception thrown there fails the load.
            if (parseBatch.Errors[i] != null)
                Debug.LogError($"[FirebaseUserDataManager] PreDeserialize failed ({rawJsonList[i].tableSpecificRiskKey}): {parseBatch.Errors[i]}");
            // Event tables go through TryLoadEventUserData. They have no failure path here, so a
            // bad event table never aborts the load.
            if (Singleton<DataManager>.Instance.IsKnownEventTable(rawJsonList[i].tableSpecificRiskKey))
            {
                Singleton<DataManager>.Instance.TryLoadEventUserData(rawJsonList[i].tableSpecificRiskKey, rawJsonList[i].rawJson);
            }
            else
            {
                bool failed = false;
                try
                {
                    Singleton<DataManager>.Instance.LoadedUserData(rawJsonList[i].tableSpecificRiskKey, rawJsonList[i].rawJson, 0L,
                                                                   parseBatch.Errors[i] == null ? parseBatch.Results[i] : null);
                    if (IsStageMissionTable(rawJsonList[i].tableSpecificRiskKey))
                    {
                        var applied = Singleton<DataManager>.Instance.GetRawUserData(rawJsonList[i].tableSpecificRiskKey)
                            as User.StageMissionData;
                        GameLog.Diagnostic("StageMissionTrace", "phase=load-applied " + (applied?.GetDiagnosticSummary() ?? "missing"));
                    }
                }
                catch (Exception exception)
                {
                    string tableName = rawJsonList[i].tableSpecificRiskKey;
                    Debug.LogError(
                        $"[FirebaseUserDataManager] Failed to apply user table '{tableName}': {exception}");
                    GameLog.Diagnostic("UserDataTrace",
                        $"Apply failed: table={tableName}, category={exception.GetType().Name}");
                    failed = true;
                }
                // The yield break sits outside the catch because C# does not allow a yield inside
                // a catch clause. Any exception from a core table aborts the whole load.
                if (failed)
                {
                    onFail?.Invoke();
                    yield break;
                }
            }
            if (Singleton<TitleManager>.HasInstance)
            {
                Singleton<TitleManager>.Instance.StepProgress(1);
            }

            if (Time.realtimeSinceStartup - applyFrameStartTime >= USER_TABLE_APPLY_FRAME_BUDGET_SECONDS)
            {
                yield return null;
                applyFrameStartTime = Time.realtimeSinceStartup;
            }
        }

        if (!IsCurrentSaveSession(loadOwnerUid, loadSessionVersion)) yield break;
        // Only the names that EventTableLoadIsolation.FilterLoaded returns count as known tables.
        // Every other top-level key is kept as unknown in the root snapshot.
        pendingLoadRootSnapshot = CaptureRootSnapshot(snapshot, loadOwnerUid, loadSessionVersion,
                                                      Singleton<DataManager>.Instance.EventTableLoadIsolation.FilterLoaded(tableNames));
        if (!IsCurrentSaveSession(loadOwnerUid, loadSessionVersion)) yield break;

        // The repair runs after every table is applied, so it sees the full loaded data. An
        // exception from it fails the load rather than binding memory that may be corrupt.
        UserDataCorruptionRepairResult repairResult;
        try
        {
            repairResult = Singleton<DataManager>.Instance.RepairClearlyCorruptedUserData();
        }
        catch (Exception exception)
        {
            Debug.LogError($"[FirebaseUserDataManager] ACTk array repair verification failed: {exception}");
            GameLog.Diagnostic("UserDataRepair", "AOT array repair failed: category=" + exception.GetType().Name);
            onFail?.Invoke();
            yield break;
        }
        // When repair reset any values, the changed tables are saved only after the server ranking
        // cleanup reports success within 20 seconds. Otherwise the whole load fails and nothing is
        // queued.
        if (repairResult.ResetValueCount > 0)
        {
            bool cleanupCompleted = false;
            bool cleanupSucceeded = false;
            Singleton<FirebaseFunctionsManager>.Instance.CleanupOwnContaminatedRankingState(result =>
            {
                cleanupSucceeded = result != null && result.success;
                cleanupCompleted = true;
            }, error =>
            {
                GameLog.Diagnostic("UserDataRepair", "Ranking cleanup failed: " + error);
                cleanupCompleted = true;
            });
            float cleanupDeadline = Time.realtimeSinceStartup + SaveTaskTimeoutSeconds;
            while (!cleanupCompleted && Time.realtimeSinceStartup < cleanupDeadline)
                yield return null;
            if (!cleanupCompleted || !cleanupSucceeded || !IsCurrentSaveSession(loadOwnerUid, loadSessionVersion))
            {
                Debug.LogError("[FirebaseUserDataManager] Contaminated ranking cleanup failed; repaired growth data was not persisted.");
                onFail?.Invoke();
                yield break;
            }
            // isLoadingUserData is still true at this point, so these Enqueue calls land in
            // loadingDirtyTables. FinishLoadedTables then moves them into pendingList for the
            // FlushAsync that LoadAccountGeneration issues after a successful load.
            for (int i = 0; i < repairResult.ChangedTables.Count; i++) Enqueue(repairResult.ChangedTables[i]);
            GameLog.Diagnostic("UserDataRepair", $"ACTk array corruption repaired: values={repairResult.ResetValueCount}, tables={repairResult.ChangedTables.Count}");
            FlushAsync();
        }
        if (IsCurrentSaveSession(loadOwnerUid, loadSessionVersion)) onComplete?.Invoke();
    }

    /// <summary>
    /// A single table that is forced writes its own journal entry and flushes at once. Otherwise it
    /// is only staged, and flushes once the batch reaches MaxBatchSize.
    /// </summary>
    public void Enqueue(UserData userData, bool force = false) => EnqueueTable(userData, force, false);

    /// <summary>
    /// Uses the non-short-circuit | so that both tables are staged even when the first one is
    /// rejected. A null playerData is rejected by EnqueueTable, but a null rankData rejects the
    /// whole call. Journaling and the flush are then done once, through CompleteBattleScoreEnqueue.
    /// </summary>
    public bool EnqueueBattleScore(User.PlayerData playerData, User.RankData rankData)
    {
        if (rankData == null) return false;
        if (!(EnqueueTable(playerData, true, true) | EnqueueTable(rankData, true, true))) return false;
        CompleteBattleScoreEnqueue(true);
        return true;
    }

    /// <summary>
    /// Stages every table as forced with persistence deferred. A null element is simply rejected.
    /// If at least one table is accepted, the journal and a coalesced flush are handled once for
    /// the group.
    /// </summary>
    public bool EnqueueTogether(params UserData[] tables)
    {
        if (tables == null) return false;
        bool accepted = false;
        for (int i = 0; i < tables.Length; i++) accepted |= EnqueueTable(tables[i], true, true);
        if (!accepted) return false;
        CompleteBattleScoreEnqueue(false);
        return true;
    }

    /// <summary>
    /// Runs the persistence step that deferred enqueues skipped. During a transition it journals
    /// the delta for the transition owner and stops. While a batch is busy it either marks the
    /// journal dirty or writes it now. Finally, it schedules a coalesced flush.
    /// </summary>
    private void CompleteBattleScoreEnqueue(bool deferBusyJournal)
    {
        if (isAccountTransitionLocked)
        {
            if (persistAccountTransitionDirtyJournal)
                WritePendingSaveBuffer(accountTransitionOwnerUid, CreateDurableTableSnapshot(accountTransitionOwnerUid));
            return;
        }
        if ((isSaving || inFlightBatch != null))
        {
            if (deferBusyJournal && !isAccountExitSaving) MarkPendingSaveJournalDirty(queueOwnerUid);
            else WriteDurableSnapshotNow(queueOwnerUid);
        }
        FlushAsyncCoalesced();
    }

    /// <summary>
    /// The checks run in this order: null, withdrawal hold, load capture, signed-in uid, whether
    /// the table can be staged, database setup, and critical mutation. A table that arrives during
    /// a load is recorded in loadingDirtyTables, but the call still returns false.
    /// </summary>
    private bool EnqueueTable(UserData userData, bool force, bool deferPersistence)
    {
        using var scope = PerfMarkers.SaveEnqueue.Auto();
        if (userData == null) return false;
        if (HoldWithdrawalTable(userData, Uid)) return false;
        if (isLoadingUserData)
        {
            if (!string.IsNullOrEmpty(userData.tableName))
            {
                UserData active = Singleton<DataManager>.HasInstance ? Singleton<DataManager>.Instance.GetRawUserData(userData.tableName) : null;
                // Records the table only if DataManager has no table under that name yet or holds
                // this same object, so stale objects from a previous generation are not replayed.
                if (active == null || ReferenceEquals(active, userData)) loadingDirtyTables[userData.tableName] = userData;
            }
            return false;
        }
        string ownerUid = Uid;
        if (string.IsNullOrEmpty(ownerUid)) { Debug.LogWarning("[FirebaseUserDataManager] Save ignored because there is no authenticated user."); return false; }
        if (!CanStageTable(userData, ownerUid)) return false;
        if (dbRef == null) Initialize();
        if (isCriticalMutationApplying) return false;
        return EnqueueAuthenticatedTable(userData, ownerUid, force, deferPersistence);
    }

    /// <summary>
    /// The withdrawal and staging checks are repeated because callers reach this method only
    /// through EnqueueTable. A forced, non-deferred table journals on its own first. The table then
    /// goes to the transition delta, the waiting list or the pending list, depending on the lane
    /// state.
    /// </summary>
    private bool EnqueueAuthenticatedTable(UserData userData, string ownerUid, bool force, bool deferPersistence)
    {
        if (HoldWithdrawalTable(userData, ownerUid)) return false;
        if (!CanStageTable(userData, ownerUid)) return false;
        TraceStageMissionQueue("enqueue", userData, force);
        // During a transition, the forced journal goes to the transition owner, and only when that
        // transition persists its journal.
        if (!deferPersistence && force && (!isAccountTransitionLocked || persistAccountTransitionDirtyJournal))
        {
            WriteForcedTableJournal(isAccountTransitionLocked ? accountTransitionOwnerUid : ownerUid, userData);
        }
        if (isAccountTransitionLocked)
        {
            accountTransitionDirtyList[userData.tableName] = userData;
            if (!deferPersistence && persistAccountTransitionDirtyJournal)
            {
                WritePendingSaveBuffer(accountTransitionOwnerUid, SerializeTablesBestEffort(accountTransitionDirtyList, "transition-journal"));
            }
            return true;
        }

        // The first enqueue claims the queue for this uid. The queue is released only when the
        // lane drains or is reset.
        if (string.IsNullOrEmpty(queueOwnerUid)) queueOwnerUid = ownerUid;
        else if (!string.Equals(queueOwnerUid, ownerUid, StringComparison.Ordinal))
        {
            // Firebase outcomes must remain with the account whose in-memory snapshot produced them.
            Debug.LogError("[FirebaseUserDataManager] Save queue owner changed before the previous account was detached.");
            return false;
        }

        if (isSaving)
        {
            waitList[userData.tableName] = userData;
            // While a batch is in flight, a waiting table is journaled if it is forced, if it
            // arrives during an account-exit save, or if CoinData is anywhere in the lane. Forced
            // and exit cases write now. Other cases use the coalesced dirty mark.
            if (!deferPersistence && RequiresDurableWaitingJournal(force, isAccountExitSaving, HasCoinDataInWriteLane()))
            {
                if (force || isAccountExitSaving) WriteDurableSnapshotNow(ownerUid);
                else MarkPendingSaveJournalDirty(ownerUid);
            }
            return true;
        }

        pendingList[userData.tableName] = userData;
        // Staging alone does not send anything. For example, a non-forced ninth table stays
        // pending, while a forced table or the tenth table starts FlushAsync.
        if (!deferPersistence && (force || pendingList.Count >= MaxBatchSize)) FlushAsync();
        return true;
    }

    /// <summary>
    /// Kept public and static so the rule can be checked without an instance. Any one of the three
    /// conditions is enough.
    /// </summary>
    public static bool RequiresDurableWaitingJournal(bool force, bool accountExitSaving, bool coinDataInWriteLane)
        => force || accountExitSaving || coinDataInWriteLane;

    /// <summary>
    /// Looks for the CoinData key in the in-flight batch, the pending list and the waiting list.
    /// </summary>
    private bool HasCoinDataInWriteLane() => inFlightBatch?.tableJson?.ContainsKey(nameof(User.CoinData)) == true
        || pendingList.ContainsKey(nameof(User.CoinData))
        || waitList.ContainsKey(nameof(User.CoinData));

    /// <summary>
    /// Only one coalescing coroutine runs at a time. Calls made during its half-second window join
    /// the flush that is already scheduled.
    /// </summary>
    private void FlushAsyncCoalesced()
    {
        if (!CanSaveLoadedMemory(Uid)) return;
        if (coalescedFlush != null) return;
        coalescedFlush = StartCoroutine(CoalescedFlushCoroutine());
    }

    private const float SaveCoalesceSeconds = 0.5f;
    private Coroutine coalescedFlush;

    /// <summary>
    /// Uses unscaled time so that a paused or slowed timeScale does not hold back the save.
    /// </summary>
    private IEnumerator CoalescedFlushCoroutine()
    {
        float due = Time.unscaledTime + SaveCoalesceSeconds;
        while (Time.unscaledTime < due) yield return null;
        coalescedFlush = null;
        FlushAsync();
    }

    /// <summary>
    /// Sends pendingList as a new batch only when nothing blocks the lane. If a batch is still in
    /// flight but not sending, because it failed and is waiting or its retries ran out, this
    /// schedules an immediate retry of that batch instead.
    /// </summary>
    public void FlushAsync()
    {
        if (isLoadingUserData || isAccountTransitionLocked) return;
        if (!CanSaveLoadedMemory(Uid)) return;
        if (isCriticalMutationActive) return;
        if (isSaving) return;
        if (inFlightBatch != null)
        {
            if (pendingSaveRetry == null)
                pendingSaveRetry = StartCoroutine(RetrySaveCoroutine(0f, null));
            return;
        }

        if (pendingList.Count == 0) return;
        StartCoroutine(SaveCoroutine(true));
    }

    /// <summary>
    /// Journals every table in the lane before the app is suspended, even during an account
    /// transition, because the send that follows may never finish. FlushAsync itself sends nothing
    /// while a transition is locked.
    /// </summary>
    public void FlushForAppSuspend()
    {
        if (isLoadingUserData) return;
        if (!isAccountTransitionLocked && !CanSaveLoadedMemory(Uid)) return;
        string ownerUid = ResolveQueueOwnerUid();
        WriteDurableSnapshotNow(ownerUid);
        FlushAsync();
    }

    /// <summary>
    /// Despite its name, this never blocks. It registers onComplete and starts a flush. The
    /// callback runs when the lane is fully acknowledged. During a load the callback is queued, and
    /// a failed load clears it without calling it.
    /// </summary>
    public void FlushSync(UnityAction onComplete = null)
    {
        if (isLoadingUserData)
        {
            if (onComplete != null) flushSuccessWaiters.Add(onComplete);
            return;
        }
        if (!isAccountTransitionLocked && !CanSaveLoadedMemory(Uid)) return;
        if (onComplete != null)
            flushSuccessWaiters.Add(onComplete);

        if (IsWriteLaneFullyAcknowledged())
        {
            CompleteFlushWaitersIfIdle();
            return;
        }

        FlushAsync();
    }

    /// <summary>
    /// Refuses when withdrawal admission is closed, during a load or transition, when memory cannot
    /// be saved, while a mail claim is pending, or while another exit save runs. Every refusal
    /// reports false through onDone.
    /// </summary>
    public void FlushForAccountExit(UnityAction<bool> onDone)
    {
        if (WithdrawalAdmissionClosed(Uid) || isLoadingUserData || isAccountTransitionLocked
            || !CanSaveLoadedMemory(Uid)
            || (Singleton<FirebaseMailManager>.HasInstance
                && Singleton<FirebaseMailManager>.Instance.HasPendingClaim))
        {
            onDone?.Invoke(false);
            return;
        }
        if (dbRef == null)
            Initialize();
        if (isAccountExitSaving)
        {
            onDone?.Invoke(false);
            return;
        }
        string ownerUid = Uid;
        if (string.IsNullOrEmpty(ownerUid))
        {
            onDone?.Invoke(false);
            return;
        }

        StartCoroutine(FlushForAccountExitCoroutine(ownerUid, onDone));
    }

    /// <summary>
    /// Returns the loaded root snapshot only for the signed-in owner, with savable memory and a
    /// snapshot bound to the current generation. Otherwise it returns null.
    /// </summary>
    public UserDataRootSnapshot FreezeRootSnapshot(string ownerUid)
    {
        if (!CanSaveLoadedMemory(ownerUid) || !string.Equals(Uid, ownerUid, StringComparison.Ordinal)) return null;
        var source = loadedRootSnapshot;
        return source != null && source.IsBoundTo(ownerUid, saveSessionVersion) ? source : null;
    }

    /// <summary>
    /// Allowed only inside an authorized transition whose migration source is exactly rootSource.
    /// In that case SetValueAsync replaces the whole data node with current memory plus the
    /// preserved keys from the snapshot.
    /// </summary>
    public void ReplaceAllUserDataDirect(UserDataRootSnapshot rootSource, UnityAction<bool> onDone)
    {
        if (isLoadingUserData || rootSource == null || !CanReplaceLoadedMemory(Uid, rootSource))
        {
            onDone?.Invoke(false);
            return;
        }
        if (dbRef == null)
            Initialize();
        StartCoroutine(WriteAllUserDataDirectCoroutine(rootSource, true, onDone));
    }

    /// <summary>
    /// Runs the mutation only after the write lane is free, then writes every loaded table in one
    /// atomic update. onDone reports whether that write succeeded.
    /// </summary>
    public void ExecuteCriticalMutation(System.Action mutation, UnityAction<bool> onDone)
    {
        if (WithdrawalAdmissionClosed(Uid) || isLoadingUserData || isAccountTransitionLocked || !CanSaveLoadedMemory(Uid))
        {
            onDone?.Invoke(false);
            return;
        }
        if (dbRef == null) Initialize();
        StartCoroutine(ExecuteCriticalMutationCoroutine(mutation, onDone));
    }

    private IEnumerator ExecuteCriticalMutationCoroutine(System.Action mutation, UnityAction<bool> onDone)
    {
        if (WithdrawalAdmissionClosed(Uid) || isLoadingUserData || isAccountTransitionLocked || isCriticalMutationActive || mutation == null || !CanSaveLoadedMemory(Uid))
        {
            onDone?.Invoke(false);
            yield break;
        }
        string ownerUid = Uid;
        int mutationSessionVersion = saveSessionVersion;
        bool writeLaneReady = false;
        // Waits up to 20 seconds for isSaving to clear. The account, generation and withdrawal
        // checks are repeated afterwards because they may have changed during the wait.
        yield return WaitForWriteLane(result => writeLaneReady = result);
        if (WithdrawalAdmissionClosed(ownerUid) || !writeLaneReady || mutationSessionVersion != saveSessionVersion || !string.Equals(Uid, ownerUid, StringComparison.Ordinal) || !CanSaveLoadedMemory(ownerUid))
        { onDone?.Invoke(false); yield break; }
        // Writes any coalesced journal before the mutation starts. MaterializePendingSaveJournal
        // does nothing while isCriticalMutationApplying is set.
        MaterializePendingSaveJournal();

        isCriticalMutationActive = true;
        isCriticalMutationApplying = true;
        try { mutation(); }
        catch (Exception exception)
        {
            Debug.LogError("[FirebaseUserDataManager] Critical mutation failed: " + exception.GetType().Name);
            isCriticalMutationApplying = false;
            isCriticalMutationActive = false;
            onDone?.Invoke(false);
            yield break;
        }
        isCriticalMutationApplying = false;
        // isCriticalMutationActive stays true until the direct write reports back, so no queued
        // flush can slip in between the mutation and its full-snapshot write.
        StartCoroutine(WriteAllUserDataDirectCoroutine(null, false, success =>
        {
            isCriticalMutationActive = false;
            onDone?.Invoke(success);
        }));
    }

    /// <summary>
    /// Writes every loaded table as one batch. With replaceRoot it replaces the whole data node
    /// using rootSource's preserved keys. Without it, it sends per-table path updates. The batch is
    /// registered as inFlightBatch, so a failed send is retried through DoSaveCoroutine with the
    /// same replaceRoot and rootSource.
    /// </summary>
    private IEnumerator WriteAllUserDataDirectCoroutine(UserDataRootSnapshot rootSource, bool replaceRoot,
                                                        UnityAction<bool> onDone)
    {
        string ownerUid = Uid;
        int directSessionVersion = saveSessionVersion;
        if (!CanWriteLoadedMemory(ownerUid, rootSource, replaceRoot))
        {
            onDone?.Invoke(false);
            yield break;
        }
        bool writeLaneReady = false;
        yield return WaitForWriteLane(result => writeLaneReady = result);
        if (!writeLaneReady)
        {
            onDone?.Invoke(false);
            yield break;
        }
        if (directSessionVersion != saveSessionVersion || !string.Equals(Uid, ownerUid, StringComparison.Ordinal) || !CanWriteLoadedMemory(ownerUid, rootSource, replaceRoot))
        {
            onDone?.Invoke(false);
            yield break;
        }
        if (pendingSaveRetry != null) { StopCoroutine(pendingSaveRetry); pendingSaveRetry = null; }

        Dictionary<string, string> tableJson;
        // Unlike the best-effort serializer used by the queue, one table that fails to serialize
        // throws here and aborts the whole direct write.
        try { tableJson = CreateAllUserDataSnapshot(); }
        catch (Exception exception)
        {
            ReportSaveFailure("snapshot", null, exception);
            onDone?.Invoke(false);
            yield break;
        }
        if (tableJson.Count == 0)
        {
            Debug.LogWarning("[FirebaseUserDataManager] Direct write: no user tables loaded.");
            onDone?.Invoke(false);
            yield break;
        }

        // The queues are cleared because the full snapshot already holds the current state of
        // every table.
        pendingList.Clear();
        waitList.Clear();
        queueOwnerUid = ownerUid;
        inFlightBatch = new SaveBatch { ownerUid = ownerUid, sessionVersion = directSessionVersion, tableJson = tableJson, replaceRoot = replaceRoot, rootSource = rootSource, auditTrace = RecoveryAudit.CaptureSave(ownerUid, directSessionVersion, tableJson, replaceRoot ? "replace_root" : "atomic_update") };
        SaveBatch directAuditBatch = inFlightBatch;
        isSaving = true;
        // The journal is written before the send, so the data survives if the app dies before
        // Firebase answers.
        WritePendingSaveBuffer(ownerUid, tableJson);

        Dictionary<string, object> updates;
        try
        {
            updates = replaceRoot
                ? BuildRootValue(tableJson, directAuditBatch.prepared, rootSource)
                : BuildUpdates(ownerUid, tableJson, directAuditBatch.prepared);
        }
        catch (Exception exception)
        {
            RecoveryAudit.SaveStage(directAuditBatch.auditTrace, "write_failed", directAuditBatch.auditAttempt);
            isSaving = false;
            inFlightBatch = null;
            queueOwnerUid = null;
            ReportSaveFailure(replaceRoot ? "build-replacement" : "build-updates", tableJson.Keys, exception);
            onDone?.Invoke(false);
            yield break;
        }

        Task task;
        try
        {
            // SetValueAsync overwrites the whole users/<uid>/data node. UpdateChildrenAsync writes
            // only the listed paths under the database root.
            task = replaceRoot
                ? GetUserDataRef(ownerUid).SetValueAsync(updates)
                : dbRef.UpdateChildrenAsync(updates);
        }
        catch
        {
            RecoveryAudit.SaveStage(directAuditBatch.auditTrace, "write_failed", directAuditBatch.auditAttempt);
            throw;
        }
        // Registers the task with the withdrawal fence until CompleteWithdrawalWrite marks it
        // settled. A withdrawal drain waits until no tracked write remains unsettled.
        var directWithdrawalWrite = TrackWithdrawalWrite(ownerUid, task);
        directAuditBatch.auditAttempt++;
        RecoveryAudit.SaveStage(directAuditBatch.auditTrace, "send", directAuditBatch.auditAttempt);
        // This wait has no limit. When the 20 seconds pass, the callback only logs once, and the
        // lane stays held until Firebase completes the task.
        yield return WaitForTaskCompletion(
            task,
            () =>
            {
                RecoveryAudit.SaveStage(directAuditBatch.auditTrace, "timeout_pending", directAuditBatch.auditAttempt);
                Debug.LogError("[FirebaseUserDataManager] Direct user data write timed out; retaining the write lane until Firebase completes.");
            });
        CompleteWithdrawalWrite(directWithdrawalWrite);
        bool fault = task.IsFaulted || task.IsCanceled;
        RecoveryAudit.SaveStage(directAuditBatch.auditTrace, fault ? "write_failed" : "ack", directAuditBatch.auditAttempt);

        // If the session changed while sending, a successful write is still acknowledged in the
        // journal, because the server has the data. The batch is then released without promoting
        // anything.
        if (directSessionVersion != saveSessionVersion || !string.Equals(Uid, ownerUid, StringComparison.Ordinal) || !CanWriteLoadedMemory(ownerUid, rootSource, replaceRoot))
        {
            if (!fault) AcknowledgePendingSaveBuffer(ownerUid, tableJson);
            ReleaseRejectedBatch(directAuditBatch);
            onDone?.Invoke(false);
            yield break;
        }
        isSaving = false;
        if (fault)
        {
            Debug.LogError("[FirebaseUserDataManager] Direct user data write failed: " + task.Exception);
            // inFlightBatch is still set, so HandleSaveFailure journals the lane and schedules a
            // timed retry of this same direct batch.
            HandleSaveFailure(null);
            onDone?.Invoke(false);
        }
        else
        {
            AcknowledgePendingSaveBuffer(ownerUid, tableJson);
            // After a successful root replacement, the migrated memory is bound to the new owner.
            if (replaceRoot) PromoteMigratedMemory(ownerUid, rootSource);
            inFlightBatch = null;
            MoveWaitingToPending();
            if (pendingList.Count > 0) FlushAsyncCoalesced();
            else queueOwnerUid = null;
            CompleteFlushWaitersIfIdle();
            onDone?.Invoke(true);
        }
    }

    /// <summary>
    /// Takes a snapshot of pendingList into a batch and sends it. It returns early if the lane is
    /// busy, if the owner can no longer save, or if pruning leaves nothing to send. Starting a new
    /// batch cancels any scheduled retry and resets the retry counter.
    /// </summary>
    private IEnumerator SaveCoroutine(bool async, UnityAction onComplete = null)
    {
        if (pendingList.Count == 0 || isSaving || inFlightBatch != null)
        {
            onComplete?.Invoke();
            yield break;
        }

        // Prefers the queue owner over the current uid, so that queued tables are sent for the
        // account that staged them.
        string ownerUid = ResolveQueueOwnerUid();
        if (!CanSaveLoadedMemory(ownerUid))
        {
            yield break;
        }
        RemoveInactiveQueuedTables(pendingList);
        if (pendingList.Count == 0) { yield break; }
        if (pendingSaveRetry != null)
        {
            StopCoroutine(pendingSaveRetry);
            pendingSaveRetry = null;
        }

        saveRetryAttempt = 0;
        var jsonPreparedPendingList = new Dictionary<string, PreparedTablePayload>();
        // Best-effort: tables that fail serialization are reported and left out. Only serialized
        // keys are removed from pendingList, so a failing table stays pending and is tried again
        // with the next batch.
        Dictionary<string, string> jsonPendingList = SerializeTablesBestEffort(pendingList, "serialize", jsonPreparedPendingList);

        // If every table failed to serialize, no batch is created and the tables remain pending.
        if (jsonPendingList.Count == 0) { onComplete?.Invoke(); yield break; }
        isSaving = true;
        inFlightBatch = new SaveBatch { ownerUid = ownerUid, sessionVersion = saveSessionVersion, tableJson = jsonPendingList, auditTrace = RecoveryAudit.CaptureSave(ownerUid, saveSessionVersion, jsonPendingList, "queued") };
        foreach (KeyValuePair<string, PreparedTablePayload> entry in jsonPreparedPendingList)
            inFlightBatch.prepared.Add(entry.Key, entry.Value);
        foreach (string k in jsonPendingList.Keys) pendingList.Remove(k);
        // The journal is written after the sent tables leave pendingList.
        // CreateDurableTableSnapshot still includes them through inFlightBatch.tableJson.
        WriteDurableSnapshotNow(ownerUid);
        TraceStageMissionBatch("send-start", jsonPendingList);
        yield return DoSaveCoroutine(inFlightBatch, onComplete);
    }

    /// <summary>
    /// Builds the Firebase write from the batch's stored JSON, reusing the prepared payloads. It
    /// sends the write, waits without a time limit, and either acknowledges the batch and promotes
    /// waiting tables or hands the failure to HandleSaveFailure. Initial sends and retries both
    /// come through here.
    /// </summary>
    private IEnumerator DoSaveCoroutine(SaveBatch batch, UnityAction onComplete)
    {
        // A batch from an older session, or one whose memory can no longer be written, is released
        // before any network call.
        if (batch == null || !IsCurrentSaveSession(batch.ownerUid, batch.sessionVersion) || !CanWriteLoadedMemory(batch.ownerUid, batch.rootSource, batch.replaceRoot))
        {
            ReleaseRejectedBatch(batch);
            yield break;
        }

        Task task;
        try
        {
            if (batch.replaceRoot)
            {
                Dictionary<string, object> root = BuildRootValue(batch.tableJson, batch.prepared, batch.rootSource);
                task = GetUserDataRef(batch.ownerUid).SetValueAsync(root);
            }
            else
            {
                Dictionary<string, object> updates = BuildUpdates(batch.ownerUid, batch.tableJson, batch.prepared);
                task = dbRef.UpdateChildrenAsync(updates);
            }
        }
        catch (Exception exception)
        {
            // A build failure is treated like a failed send. The batch stays in flight and the
            // timed retry builds it again.
            RecoveryAudit.SaveStage(batch.auditTrace, "write_failed", batch.auditAttempt);
            isSaving = false;
            ReportSaveFailure("build-updates", batch.tableJson.Keys, exception);
            HandleSaveFailure(onComplete);
            yield break;
        }
        var queuedWithdrawalWrite = TrackWithdrawalWrite(batch.ownerUid, task);
        batch.auditAttempt++;
        RecoveryAudit.SaveStage(batch.auditTrace, "send", batch.auditAttempt);
        yield return WaitForTaskCompletion(
            task,
            () =>
            {
                RecoveryAudit.SaveStage(batch.auditTrace, "timeout_pending", batch.auditAttempt);
                Debug.LogWarning("[FirebaseUserDataManager] Save timed out; retaining the write lane until Firebase completes.");
                TraceStageMissionBatch("send-timeout", batch.tableJson);
            });
        CompleteWithdrawalWrite(queuedWithdrawalWrite);
        RecoveryAudit.SaveStage(batch.auditTrace, task.IsFaulted || task.IsCanceled ? "write_failed" : "ack", batch.auditAttempt);

        // If the session changed during the send, a successful result is still acknowledged in the
        // journal, but the batch is released and any newer state is left alone.
        if (!IsCurrentSaveSession(batch.ownerUid, batch.sessionVersion) || !CanWriteLoadedMemory(batch.ownerUid, batch.rootSource, batch.replaceRoot))
        {
            if (!task.IsFaulted && !task.IsCanceled) AcknowledgePendingSaveBuffer(batch.ownerUid, batch.tableJson);
            ReleaseRejectedBatch(batch);
            yield break;
        }

        isSaving = false;
        if (task.IsFaulted || task.IsCanceled)
        {
            Debug.LogError("[FirebaseUserDataManager] Save failed: " + task.Exception);
            ReportSaveFailure(task.IsCanceled ? "firebase-canceled" : "firebase-write", batch.tableJson.Keys, task.Exception);
            TraceStageMissionBatch(task.IsCanceled ? "send-canceled" : "send-failed", batch.tableJson);
            HandleSaveFailure(onComplete);
        }
        else
        {
            AcknowledgePendingSaveBuffer(batch.ownerUid, batch.tableJson);
            if (batch.replaceRoot) PromoteMigratedMemory(batch.ownerUid, batch.rootSource);
            TraceStageMissionBatch("send-ack", batch.tableJson);
            saveRetryAttempt = 0;
            inFlightBatch = null;
            MoveWaitingToPending();
            if (pendingList.Count > 0)
            {
                // Tables that arrived during the send are journaled again now that they are
                // pending, and a coalesced flush is scheduled for them.
                WriteDurableSnapshotNow(batch.ownerUid);
                FlushAsyncCoalesced();
            }
            else
            {
                queueOwnerUid = null;
            }
            onComplete?.Invoke();
            CompleteFlushWaitersIfIdle();
        }
    }

    /// <summary>
    /// Writes the full lane to the journal, then schedules the next backoff retry. For example,
    /// with the counter at 0 it waits 1 second and sets the counter to 1. With the counter at 5 it
    /// resets to 0, schedules nothing, and leaves the batch for a later FlushAsync.
    /// </summary>
    private void HandleSaveFailure(UnityAction onComplete)
    {
        if (inFlightBatch == null)
        {
            onComplete?.Invoke();
            return;
        }

        WritePendingSaveBuffer(inFlightBatch.ownerUid, CreateDurableTableSnapshot(inFlightBatch.ownerUid));

        if (saveRetryAttempt >= SaveRetryDelays.Length)
        {
            saveRetryAttempt = 0;
            onComplete?.Invoke();
            return;
        }

        float delay = SaveRetryDelays[saveRetryAttempt];
        saveRetryAttempt++;
        pendingSaveRetry = StartCoroutine(RetrySaveCoroutine(delay, onComplete));
    }

    /// <summary>
    /// After the delay, it resends the held batch unless the batch was cleared or another send
    /// already started. In those cases it only calls onComplete.
    /// </summary>
    private IEnumerator RetrySaveCoroutine(float delay, UnityAction onComplete)
    {
        yield return new WaitForSeconds(delay);

        pendingSaveRetry = null;
        if (inFlightBatch == null || isSaving)
        {
            onComplete?.Invoke();
            yield break;
        }

        isSaving = true;
        WriteDurableSnapshotNow(inFlightBatch.ownerUid);
        yield return DoSaveCoroutine(inFlightBatch, onComplete);
    }

    /// <summary>
    /// Inactive tables are dropped first. Waiting entries then overwrite pending ones with the same
    /// name, because they are newer.
    /// </summary>
    private void MoveWaitingToPending()
    {
        RemoveInactiveQueuedTables(waitList);
        foreach (KeyValuePair<string, UserData> userData in waitList) pendingList[userData.Key] = userData.Value;
        waitList.Clear();
    }

    /// <summary>
    /// Sends full snapshots of every loaded table until one send completes with no new tables
    /// arriving meanwhile. It reports true only if the final round succeeded and no timeout was
    /// reported earlier. isAccountExitSaving journals every waiting table at once while this runs.
    /// </summary>
    private IEnumerator FlushForAccountExitCoroutine(string ownerUid, UnityAction<bool> onDone)
    {
        int exitSessionVersion = saveSessionVersion;
        isAccountExitSaving = true;
        bool timeoutReported = false;
        if (pendingSaveRetry != null)
        {
            StopCoroutine(pendingSaveRetry);
            pendingSaveRetry = null;
        }

        bool writeLaneReady = false;
        yield return WaitForWriteLane(result => writeLaneReady = result);
        if (!writeLaneReady)
        {
            isAccountExitSaving = false;
            onDone?.Invoke(false);
            yield break;
        }
        if (exitSessionVersion != saveSessionVersion || !string.Equals(Uid, ownerUid, StringComparison.Ordinal) || !CanSaveLoadedMemory(ownerUid))
        {
            isAccountExitSaving = false;
            onDone?.Invoke(false);
            yield break;
        }

        while (true)
        {
            if (!IsCurrentSaveSession(ownerUid, exitSessionVersion) || !CanSaveLoadedMemory(ownerUid))
            {
                isAccountExitSaving = false;
                onDone?.Invoke(false);
                yield break;
            }
            Dictionary<string, string> tableJson;
            try { tableJson = CreateAllUserDataSnapshot(); }
            catch (Exception exception)
            {
                ReportSaveFailure("snapshot", null, exception);
                isAccountExitSaving = false;
                if (!timeoutReported) onDone?.Invoke(false);
                yield break;
            }
            if (tableJson.Count == 0)
            {
                isAccountExitSaving = false;
                onDone?.Invoke(false);
                yield break;
            }
            pendingList.Clear();
            waitList.Clear();
            queueOwnerUid = ownerUid;
            inFlightBatch = new SaveBatch { ownerUid = ownerUid, sessionVersion = saveSessionVersion, tableJson = tableJson, auditTrace = RecoveryAudit.CaptureSave(ownerUid, saveSessionVersion, tableJson, "account_exit") };
            SaveBatch exitAuditBatch = inFlightBatch;
            isSaving = true;
            WritePendingSaveBuffer(ownerUid, tableJson);

            Task task;
            try
            {
                Dictionary<string, object> updates = BuildUpdates(ownerUid, tableJson, exitAuditBatch.prepared);
                task = dbRef.UpdateChildrenAsync(updates);
            }
            catch (Exception exception)
            {
                RecoveryAudit.SaveStage(exitAuditBatch.auditTrace, "write_failed", exitAuditBatch.auditAttempt);
                isSaving = false;
                inFlightBatch = null;
                queueOwnerUid = null;
                isAccountExitSaving = false;
                ReportSaveFailure("build-updates", tableJson.Keys, exception);
                if (!timeoutReported) onDone?.Invoke(false);
                yield break;
            }
            var exitWithdrawalWrite = TrackWithdrawalWrite(ownerUid, task);
            exitAuditBatch.auditAttempt++;
            RecoveryAudit.SaveStage(exitAuditBatch.auditTrace, "send", exitAuditBatch.auditAttempt);
            // On the first timeout the caller is told false straight away. timeoutReported then
            // stops the later completion paths from calling onDone a second time.
            yield return WaitForTaskCompletion(
                task,
                () =>
                {
                    RecoveryAudit.SaveStage(exitAuditBatch.auditTrace, "timeout_pending", exitAuditBatch.auditAttempt);
                    if (timeoutReported) return;
                    timeoutReported = true;
                    Debug.LogError("[FirebaseUserDataManager] Account-exit save timed out; retaining the write lane until Firebase completes.");
                    onDone?.Invoke(false);
                });
            CompleteWithdrawalWrite(exitWithdrawalWrite);
            RecoveryAudit.SaveStage(exitAuditBatch.auditTrace, task.IsFaulted || task.IsCanceled ? "write_failed" : "ack", exitAuditBatch.auditAttempt);
            if (!IsCurrentSaveSession(ownerUid, exitSessionVersion) || !CanSaveLoadedMemory(ownerUid))
            {
                if (!task.IsFaulted && !task.IsCanceled) AcknowledgePendingSaveBuffer(ownerUid, tableJson);
                ReleaseRejectedBatch(exitAuditBatch);
                if (!timeoutReported) onDone?.Invoke(false);
                yield break;
            }
            isSaving = false;
            if (task.IsFaulted || task.IsCanceled)
            {
                Debug.LogError("[FirebaseUserDataManager] Account-exit save failed: " + task.Exception);
                isAccountExitSaving = false;
                HandleSaveFailure(null);
                if (!timeoutReported) onDone?.Invoke(false);
                yield break;
            }

            AcknowledgePendingSaveBuffer(ownerUid, tableJson);
            inFlightBatch = null;
            MoveWaitingToPending();
            // Waiting tables that arrived during the send were moved to pending. If there are any,
            // the loop sends another full snapshot. Otherwise the exit save is complete.
            if (pendingList.Count == 0) break;
        }

        queueOwnerUid = null;
        saveRetryAttempt = 0;
        isAccountExitSaving = false;
        CompleteFlushWaitersIfIdle();
        if (!timeoutReported) onDone?.Invoke(true);
    }

    /// <summary>
    /// Serializes every non-null table that DataManager lists. It throws on the first table whose
    /// payload fails validation.
    /// </summary>
    private Dictionary<string, string> CreateAllUserDataSnapshot()
    {
        var tableJson = new Dictionary<string, string>();
        foreach (string tableName in Singleton<DataManager>.Instance.GetUserDataTableNames())
        {
            UserData userData = Singleton<DataManager>.Instance.GetRawUserData(tableName);
            if (userData == null) continue;

            tableJson[tableName] = SerializeTable(userData, tableName);
        }

        return tableJson;
    }

    /// <summary>
    /// Merges the lane for one owner in this order: the in-flight batch, pending, waiting, then the
    /// transition delta. Each part is included only if it belongs to that owner, and
    /// PendingUserSaveJournal.Merge decides how entries with the same name combine.
    /// </summary>
    private Dictionary<string, string> CreateDurableTableSnapshot(string ownerUid)
    {
        using var scope = PerfMarkers.SaveSnapshot.Auto();
        var latest = new Dictionary<string, string>();
        if (IsProfilingJournalDisabled) return latest;
        if (inFlightBatch != null && string.Equals(inFlightBatch.ownerUid, ownerUid, StringComparison.Ordinal))
            latest = PendingUserSaveJournal.Merge(latest, inFlightBatch.tableJson);
        if (string.Equals(queueOwnerUid, ownerUid, StringComparison.Ordinal))
        {
            latest = PendingUserSaveJournal.Merge(latest, SerializeTablesBestEffort(pendingList, "pending-journal"));
            latest = PendingUserSaveJournal.Merge(latest, SerializeTablesBestEffort(waitList, "waiting-journal"));
        }
        if (isAccountTransitionLocked && string.Equals(accountTransitionOwnerUid, ownerUid, StringComparison.Ordinal))
            latest = PendingUserSaveJournal.Merge(latest, SerializeTablesBestEffort(accountTransitionDirtyList, "transition-journal"));
        return latest;
    }

    /// <summary>
    /// Serializes each table on its own. A failure is reported and only that table is skipped.
    /// Converting the parsed root with JsonHelper.ToObject here makes a table that cannot be
    /// converted fail now, and the resulting graph is cached for MaterializeTable when a prepared
    /// map is given.
    /// </summary>
    private static Dictionary<string, string> SerializeTablesBestEffort(IEnumerable<KeyValuePair<string, UserData>> source, string phase,
        IDictionary<string, PreparedTablePayload> prepared = null)
    {
        using var scope = PerfMarkers.SaveSerialize.Auto();
        var result = new Dictionary<string, string>();
        foreach (KeyValuePair<string, UserData> entry in source)
        {
            try
            {
                JObject root;
                string json = SerializeTable(entry.Value, entry.Key, out root);
                object unusedGraph = JsonHelper.ToObject(root);
                result[entry.Key] = json;
                if (prepared != null)
                    prepared[entry.Key] = new PreparedTablePayload(json, root, unusedGraph);
            }
            catch (Exception exception)
            {
                // 테이블 하나의 직렬화 실패가 사용자의 전체 저장을 중단시키지 않도록 격리합니다.
                ReportSaveFailure(phase, new[] { entry.Key }, exception);
            }
        }
        return result;
    }

    /// <summary>
    /// Journals a single forced table immediately, using the same validation as a real send. Errors
    /// are reported, not thrown, so the enqueue still goes ahead.
    /// </summary>
    private static void WriteForcedTableJournal(string ownerUid, UserData userData)
    {
        if (IsProfilingJournalDisabled) return;
        try
        {
            JObject root;
            string json = SerializeTable(userData, userData != null ? userData.tableName : null, out root);
            JsonHelper.ToObject(root);
            WritePendingSaveBuffer(ownerUid, new Dictionary<string, string> { [userData.tableName] = json });
            if (StageMissionRoutineTraceEnabled && IsStageMissionTable(userData.tableName))
                GameLog.Diagnostic("StageMissionTrace", $"phase=journal-forced bytes={json.Length}");
        }
        catch (Exception exception)
        {
            ReportSaveFailure("forced-journal", new[] { userData.tableName }, exception);
        }
    }

    private static string SerializeTable(UserData data)
    {
        return SerializeTable(data, data != null ? data.tableName : null);
    }

    private static string SerializeTable(UserData data, string expectedTableName)
    {
        return SerializeTable(data, expectedTableName, out _);
    }

    /// <summary>
    /// StageMissionData uses its own Firebase serializer, and every other table goes through
    /// LegacyUserDataConverter. The result is then validated and its parsed root returned, so
    /// callers can reuse it without parsing again.
    /// </summary>
    private static string SerializeTable(UserData data, string expectedTableName, out JObject root)
    {
        if (data == null) throw new JsonSerializationException("User data is null.");
        string json = data is User.StageMissionData stageData
            ? stageData.SerializeForFirebase()
            : JsonConvert.SerializeObject(data, new LegacyUserDataConverter());
        root = ValidateSerializedTablePayload(data.tableName, expectedTableName, json,
            data is User.StageMissionData);
        return json;
    }

    /// <summary>
    /// Rejects a payload if either name is blank or the two names differ, if the JSON is invalid or
    /// is not an object, if the "tableName" property is not a string equal to the expected name, or
    /// if there is nothing besides it. For example, {"tableName":"CoinData"} alone fails, because
    /// its property count is 1.
    /// </summary>
    private static JObject ValidateSerializedTablePayload(string dataTableName, string expectedTableName,
        string json, bool requireStageMissionProgress, JObject parsedRoot = null)
    {
        if (string.IsNullOrWhiteSpace(expectedTableName) || string.IsNullOrWhiteSpace(dataTableName))
            throw new JsonSerializationException("User data table name is blank.");
        if (!string.Equals(expectedTableName, dataTableName, StringComparison.Ordinal))
            throw new JsonSerializationException("User data table name does not match the save path.");

        JToken root;
        try { root = parsedRoot ?? JToken.Parse(json); }
        catch (Exception exception) { throw new JsonSerializationException("User data payload is not valid JSON.", exception); }
        if (!(root is JObject rootObject))
            throw new JsonSerializationException("User data payload root must be an object.");

        JToken payloadTableName = rootObject["tableName"];
        if (payloadTableName == null || payloadTableName.Type != JTokenType.String ||
            !string.Equals((string)payloadTableName, expectedTableName, StringComparison.Ordinal))
            throw new JsonSerializationException("User data payload table name is invalid.");
        if (rootObject.Count <= 1)
            throw new JsonSerializationException("User data payload has no persistent fields.");
        // Stage mission tables must also carry an object-valued "progress" property.
        if (requireStageMissionProgress)
        {
            JToken progress = rootObject["progress"];
            if (progress == null || progress.Type != JTokenType.Object)
                throw new JsonSerializationException("Stage mission progress payload is invalid.");
        }
        return rootObject;
    }

    /// <summary>
    /// Runs the same serialization and graph check as a real save without queuing anything. It
    /// reports failure by exception type name rather than by throwing.
    /// </summary>
    public static bool TrySerializeForSave(UserData data, out string json, out string errorCategory)
    {
        json = null; errorCategory = null;
        if (data == null) { errorCategory = "NullUserData"; return false; }
        try { JObject root; json = SerializeTable(data, data.tableName, out root); JsonHelper.ToObject(root); return true; }
        catch (Exception exception) { json = null; errorCategory = exception.GetType().Name; return false; }
    }

    /// <summary>
    /// Logs a diagnostic line with the detail cut to 300 characters. It also sends that line to the
    /// server error report, but only when a user is logged in.
    /// </summary>
    private static void ReportSaveFailure(string phase, IEnumerable<string> tableNames, Exception exception)
    {
        string tables = tableNames == null ? "unknown" : string.Join(",", tableNames);
        string category = exception?.GetType().Name ?? "Unknown";
        string detail = exception?.GetBaseException()?.Message ?? "unknown";
        const int maxDetailLength = 300;
        if (detail.Length > maxDetailLength) detail = detail.Substring(0, maxDetailLength);
        string line = $"[UserSave] phase={phase}, tables={tables}, category={category}, detail={detail}";
        GameLog.Diagnostic("UserSaveTrace", line);
        if (Singleton<FirebaseFunctionsManager>.HasInstance && Singleton<FirebaseAuthManager>.HasInstance
            && Singleton<FirebaseAuthManager>.Instance.IsLoggedIn)
            Singleton<FirebaseFunctionsManager>.Instance.ReportClientError(line,
                exception?.StackTrace ?? string.Empty, LogType.Exception);
    }

    /// <summary>
    /// Builds paths relative to the database root, because dbRef is the root reference. For
    /// example, CoinData for owner abc becomes users/abc/data/CoinData.
    /// </summary>
    private static Dictionary<string, object> BuildUpdates(string ownerUid, Dictionary<string, string> tableJson,
                                                           IDictionary<string, PreparedTablePayload> prepared = null)
    {
        using var scope = PerfMarkers.SaveBuildUpdates.Auto();
        if (string.IsNullOrEmpty(ownerUid))
            throw new ArgumentException("Owner UID is required.", nameof(ownerUid));
        var updates = new Dictionary<string, object>();
        foreach (KeyValuePair<string, string> entry in tableJson)
            updates["users/" + ownerUid + "/data/" + entry.Key] = MaterializeTable(entry.Key, entry.Value, prepared);
        return updates;
    }

    /// <summary>
    /// For a root replacement, the preserved unknown keys come from rootSource. Without a source,
    /// the replacement contains only the known tables.
    /// </summary>
    private static Dictionary<string, object> BuildRootValue(Dictionary<string, string> tableJson,
                                                             IDictionary<string, PreparedTablePayload> prepared,
                                                             UserDataRootSnapshot rootSource)
    {
        var known = BuildReplacementValue(tableJson, prepared);
        return rootSource != null ? rootSource.BuildReplacementRoot(known) : known;
    }

    private static Dictionary<string, object> BuildReplacementValue(Dictionary<string, string> tableJson,
                                                                    IDictionary<string, PreparedTablePayload> prepared = null)
    {
        var table = new Dictionary<string, object>();
        foreach (KeyValuePair<string, string> entry in tableJson)
        {
            table[entry.Key] = MaterializeTable(entry.Key, entry.Value, prepared);
        }
        return table;
    }

    /// <summary>
    /// Reuses the cached parsed root when the cached JSON is identical, and validates it without
    /// parsing again. The cached graph is used only when validation returned that same root. The
    /// entry is then replaced by one without a graph, so a later call for the same table, such as a
    /// retry, builds a new graph rather than returning the same object again.
    /// </summary>
    private static object MaterializeTable(string tableName, string json, IDictionary<string, PreparedTablePayload> prepared)
    {
        JObject root;
        object unusedGraph = null;
        if (prepared != null && prepared.TryGetValue(tableName, out var cached) && string.Equals(cached.Json, json, StringComparison.Ordinal))
        {
            root = ValidateSerializedTablePayload(tableName, tableName, json,
                IsStageMissionTable(tableName), cached.Root);
            if (ReferenceEquals(root, cached.Root)) unusedGraph = cached.UnusedGraph;
        }
        else
        {
            root = ValidateSerializedTablePayload(tableName, tableName, json, IsStageMissionTable(tableName));
        }

        object graph = unusedGraph ?? JsonHelper.ToObject(root);
        if (prepared != null) prepared[tableName] = new PreparedTablePayload(json, root);
        return graph;
    }

    /// <summary>
    /// Holds everything needed to resend a batch: the owner and generation it belongs to, its table
    /// JSON, parsed payloads, the write mode, and audit tracking.
    /// </summary>
    private sealed class SaveBatch
    {
        public string ownerUid;
        public int sessionVersion;
        public Dictionary<string, string> tableJson;
        /// <summary>
        /// Filled by SaveCoroutine from best-effort serialization and refreshed by
        /// MaterializeTable, so retries can skip parsing again.
        /// </summary>
        public readonly Dictionary<string, PreparedTablePayload> prepared = new Dictionary<string, PreparedTablePayload>();
        public bool replaceRoot;
        public UserDataRootSnapshot rootSource;
        public RecoveryAudit.SaveTrace auditTrace;
        /// <summary>
        /// Counts send attempts for the audit trace. It is incremented just before each send.
        /// </summary>
        public int auditAttempt;
    }

    /// <summary>
    /// A parsed payload tied to the exact JSON string it came from. UnusedGraph is an object graph
    /// that has not been handed to Firebase yet.
    /// </summary>
    private sealed class PreparedTablePayload
    {
        public readonly string Json;
        public readonly JObject Root;
        public readonly object UnusedGraph;

        public PreparedTablePayload(string json, JObject root)
        {
            Json = json;
            Root = root;
        }

        public PreparedTablePayload(string json, JObject root, object unusedGraph)
        {
            Json = json;
            Root = root;
            UnusedGraph = unusedGraph;
        }
    }

    /// <summary>
    /// Checks only isSaving. A failed batch that is still held is not waited for. The result is
    /// true once the flag clears within 20 seconds.
    /// </summary>
    private IEnumerator WaitForWriteLane(Action<bool> onComplete)
    {
        float deadline = Time.realtimeSinceStartup + SaveTaskTimeoutSeconds;
        while (isSaving && Time.realtimeSinceStartup < deadline)
            yield return null;
        onComplete?.Invoke(!isSaving);
    }

    /// <summary>
    /// Fully acknowledged means that nothing is sending, held, scheduled for retry, pending or
    /// waiting.
    /// </summary>
    private bool IsWriteLaneFullyAcknowledged()
    {
        return !isSaving &&
               inFlightBatch == null &&
               pendingSaveRetry == null &&
               pendingList.Count == 0 &&
               waitList.Count == 0;
    }

    private bool IsCurrentSaveSession(string ownerUid, int sessionVersion)
    {
        return sessionVersion == saveSessionVersion &&
               string.Equals(Uid, ownerUid, StringComparison.Ordinal);
    }

    /// <summary>
    /// Memory may be saved only for a non-empty owner that matches the bound owner and generation,
    /// outside a load, and without a withdrawal write block.
    /// </summary>
    private bool CanSaveLoadedMemory(string ownerUid)
    {
        return !WithdrawalWritesBlocked(ownerUid) && !isLoadingUserData && !string.IsNullOrEmpty(ownerUid) &&
               completeUserDataGeneration == saveSessionVersion &&
               string.Equals(memoryOwnerUid, ownerUid, StringComparison.Ordinal);
    }

    /// <summary>
    /// The table must be the exact object DataManager holds under its name, so an object left over
    /// from an earlier load is never staged.
    /// </summary>
    private bool IsActiveTable(UserData table)
    {
        return table != null && !string.IsNullOrEmpty(table.tableName) && Singleton<DataManager>.HasInstance &&
               ReferenceEquals(Singleton<DataManager>.Instance.GetRawUserData(table.tableName), table);
    }

    /// <summary>
    /// During a transition, staging needs the authorization and an unchanged memory graph instead
    /// of CanSaveLoadedMemory, because the bound owner can differ from the signed-in uid there.
    /// </summary>
    private bool CanStageTable(UserData table, string ownerUid)
    {
        if (WithdrawalAdmissionClosed(ownerUid) || !IsActiveTable(table) || string.IsNullOrEmpty(ownerUid)) return false;
        if (isAccountTransitionLocked)
            return transitionMemoryAuthorized && !string.IsNullOrEmpty(accountTransitionOwnerUid) && HasMigrationMemoryGraph();
        return CanSaveLoadedMemory(ownerUid);
    }

    /// <summary>
    /// Root replacement needs an authorized transition for ownerUid, the exact migration source
    /// staged for it, memory bound to that source's owner, and an unchanged table graph.
    /// </summary>
    private bool CanReplaceLoadedMemory(string ownerUid, UserDataRootSnapshot rootSource)
    {
        return !WithdrawalAdmissionClosed(ownerUid) && !isLoadingUserData && isAccountTransitionLocked && transitionMemoryAuthorized &&
               rootSource != null && ReferenceEquals(accountTransitionMigrationSource, rootSource) &&
               string.Equals(accountTransitionOwnerUid, ownerUid, StringComparison.Ordinal) &&
               string.Equals(memoryOwnerUid, rootSource.OwnerUid, StringComparison.Ordinal) && HasMigrationMemoryGraph();
    }

    /// <summary>
    /// Update writes are refused during a transition. Root replacement is allowed only under
    /// CanReplaceLoadedMemory.
    /// </summary>
    private bool CanWriteLoadedMemory(string ownerUid, UserDataRootSnapshot rootSource, bool replaceRoot)
    {
        if (!replaceRoot) return !isAccountTransitionLocked && CanSaveLoadedMemory(ownerUid);
        return CanReplaceLoadedMemory(ownerUid, rootSource);
    }

    /// <summary>
    /// Once a replacement root is acknowledged, the new owner becomes the loaded owner for the
    /// current generation. Its root snapshot is rebuilt from rootSource with no table values and
    /// with every table name DataManager lists as known.
    /// </summary>
    private void PromoteMigratedMemory(string ownerUid, UserDataRootSnapshot rootSource)
    {
        loadedRootSnapshot = UserDataRootSnapshot.Capture(ownerUid, saveSessionVersion, rootSource.BuildReplacementRoot(null),
            new List<string>(Singleton<DataManager>.Instance.GetUserDataTableNames()));
        memoryOwnerUid = ownerUid; completeUserDataGeneration = saveSessionVersion;
        detachedMigrationSource = null;
        if (Singleton<DataManager>.HasInstance) Singleton<DataManager>.Instance.MarkEventBoundaryDirty();
    }

    /// <summary>
    /// Revokes save permission and every migration authorization. The caller is expected to raise
    /// saveSessionVersion alongside this.
    /// </summary>
    private void InvalidateMemoryOwnership()
    {
        memoryOwnerUid = null; completeUserDataGeneration = -1;
        transitionMemoryAuthorized = false; accountTransitionMigrationSource = null;
        detachedMigrationSource = null; migrationMemoryTables = null;
    }

    private Dictionary<string, UserData> CaptureCurrentTableReferences()
    {
        var references = new Dictionary<string, UserData>();
        if (!Singleton<DataManager>.HasInstance) return references;
        foreach (string name in Singleton<DataManager>.Instance.GetUserDataTableNames())
        {
            UserData data = Singleton<DataManager>.Instance.GetRawUserData(name);
            if (data != null) references[name] = data;
        }
        return references;
    }

    /// <summary>
    /// False when nothing was captured or when DataManager holds a different object for any
    /// captured table name.
    /// </summary>
    private bool HasMigrationMemoryGraph()
    {
        if (!Singleton<DataManager>.HasInstance || migrationMemoryTables == null || migrationMemoryTables.Count == 0)
            return false;
        foreach (var entry in migrationMemoryTables)
        {
            if (!ReferenceEquals(Singleton<DataManager>.Instance.GetRawUserData(entry.Key), entry.Value)) return false;
        }
        return true;
    }

    /// <summary>
    /// Does nothing unless this batch is still the one in flight, so a late, stale result cannot
    /// clear a newer batch.
    /// </summary>
    private void ReleaseRejectedBatch(SaveBatch batch)
    {
        if (batch == null || !ReferenceEquals(inFlightBatch, batch)) return;
        isSaving = false;
        isAccountExitSaving = false;
        inFlightBatch = null;
        pendingList.Clear();
        waitList.Clear();
        queueOwnerUid = null;
        // Rejected write predates a local reset/account change; its outcome must not release new waiters.
        flushSuccessWaiters.Clear();
    }

    /// <summary>
    /// Resets every queue and transition for a new generation. If a send is still running, the
    /// in-flight batch and retry state are kept so that the send can finish. Its stale-session
    /// check then releases the batch.
    /// </summary>
    public void NotifyUserDataReset()
    {
        MaterializePendingSaveJournal();
        saveSessionVersion++;
        InvalidateMemoryOwnership();
        loadedRootSnapshot = null;
        pendingLoadRootSnapshot = null;
        isLoadingUserData = false;
        loadingDirtyTables.Clear();
        pendingList.Clear();
        waitList.Clear();
        queueOwnerUid = null;
        flushSuccessWaiters.Clear();
        DiscardAccountTransition();
        if (Singleton<AccountLinkManager>.HasInstance)
            Singleton<AccountLinkManager>.Instance.CancelForUserDataReset();
        _prefetchTask = null;
        _prefetchUid = null;
        if (!isSaving)
        {
            if (pendingSaveRetry != null) StopCoroutine(pendingSaveRetry);
            pendingSaveRetry = null;
            inFlightBatch = null;
            isAccountExitSaving = false;
        }
    }

    private void RemoveInactiveQueuedTables(Dictionary<string, UserData> tables)
    {
        var inactive = new List<string>();
        foreach (var entry in tables) { if (!IsActiveTable(entry.Value)) inactive.Add(entry.Key); }
        for (int i = 0; i < inactive.Count; i++) tables.Remove(inactive[i]);
    }

    /// <summary>
    /// Copies and clears the list before calling the waiters, so a waiter that calls FlushSync
    /// again registers for the next idle point rather than being called in this pass.
    /// </summary>
    private void CompleteFlushWaitersIfIdle()
    {
        if (!CanSaveLoadedMemory(Uid) || !IsWriteLaneFullyAcknowledged() || flushSuccessWaiters.Count == 0)
            return;

        var waiters = flushSuccessWaiters.ToArray();
        flushSuccessWaiters.Clear();

        foreach (UnityAction waiter in waiters)
            waiter?.Invoke();
    }

    /// <summary>
    /// Waits for the task to complete without any limit. onTimeout runs at most once, after 20
    /// seconds.
    /// </summary>
    private static IEnumerator WaitForTaskCompletion(Task task, Action onTimeout)
    {
        float deadline = Time.realtimeSinceStartup + SaveTaskTimeoutSeconds;
        bool timeoutReported = false;
        while (!task.IsCompleted)
        {
            if (!timeoutReported && Time.realtimeSinceStartup >= deadline)
            {
                timeoutReported = true;
                onTimeout?.Invoke();
            }
            yield return null;
        }
    }

    /// <summary>
    /// Resolves the owner in this order: the queue owner, then the in-flight batch owner, then the
    /// signed-in uid.
    /// </summary>
    private string ResolveQueueOwnerUid()
    {
        if (!string.IsNullOrEmpty(queueOwnerUid)) return queueOwnerUid;
        if (inFlightBatch != null) return inFlightBatch.ownerUid;
        return Uid;
    }

    private static void WritePendingSaveBuffer(string ownerUid, Dictionary<string, string> latest)
    {
        TryWritePendingSaveBuffer(ownerUid, latest);
    }

    /// <summary>
    /// Reads the existing journal, merges the new entries into it, and stores the result under the
    /// owner's key. Empty input or a missing owner counts as success without writing.
    /// PlayerPrefs.Save is not called here, so the value reaches disk only at a later Save.
    /// </summary>
    private static bool TryWritePendingSaveBuffer(string ownerUid, Dictionary<string, string> latest)
    {
        using var scope = PerfMarkers.SaveJournal.Auto();
        if (IsProfilingJournalDisabled)
            return true;
        if (string.IsNullOrEmpty(ownerUid) || latest == null || latest.Count == 0)
            return true;

        try
        {
            Dictionary<string, string> current = ReadPendingSaveBuffer(ownerUid);
            Dictionary<string, string> combined = PendingUserSaveJournal.Merge(current, latest);
            PlayerPrefs.SetString(PendingUserSaveJournal.GetPrefsKey(ownerUid), PendingUserSaveJournal.Serialize(ownerUid, combined));
            TraceStageMissionBatch("journal-write", latest);
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[FirebaseUserDataManager] Failed to write pending-save journal: " + exception.GetType().Name);
            ReportSaveFailure("journal-write", latest.Keys, exception);
            return false;
        }
    }

    /// <summary>
    /// Materializes any coalesced journal first, so that the acknowledgement is applied to the
    /// latest stored entries. The key is deleted once nothing remains.
    /// </summary>
    private static void AcknowledgePendingSaveBuffer(string ownerUid, Dictionary<string, string> acknowledged)
    {
        if (string.IsNullOrEmpty(ownerUid) || acknowledged == null) return;
        PendingSaveJournalBarrier();
        try
        {
            string key = PendingUserSaveJournal.GetPrefsKey(ownerUid);
            Dictionary<string, string> remaining = PendingUserSaveJournal.Acknowledge(
                ReadPendingSaveBuffer(ownerUid), acknowledged);
            if (remaining.Count == 0) PlayerPrefs.DeleteKey(key);
            else PlayerPrefs.SetString(key, PendingUserSaveJournal.Serialize(ownerUid, remaining));
            TraceStageMissionBatch("journal-ack", acknowledged);
        }
        catch (Exception exception)
        {
            ReportSaveFailure("journal-ack", acknowledged.Keys, exception);
        }
    }

    /// <summary>
    /// A missing key or an envelope that fails to deserialize, including one whose owner does not
    /// match, returns an empty dictionary. The next write then replaces the stored value.
    /// </summary>
    private static Dictionary<string, string> ReadPendingSaveBuffer(string ownerUid)
    {
        string key = PendingUserSaveJournal.GetPrefsKey(ownerUid);
        if (string.IsNullOrEmpty(key) || !PlayerPrefs.HasKey(key))
            return new Dictionary<string, string>();
        return PendingUserSaveJournal.TryDeserialize(PlayerPrefs.GetString(key), ownerUid, out Dictionary<string, string> entries)
            ? entries : new Dictionary<string, string>();
    }

    /// <summary>
    /// Materializes the coalesced journal and then forces PlayerPrefs to disk.
    /// </summary>
    public static void FlushPendingSaveJournal()
    {
        PendingSaveJournalBarrier();
        try { PlayerPrefs.Save(); }
        catch (Exception exception) { Debug.LogWarning("[FirebaseUserDataManager] Pending-save journal flush failed: " + exception.GetType().Name); }
    }

    /// <summary>
    /// Moves the journal to the owner's quarantine key, deletes the live key and saves, so the
    /// entries are kept but never replayed.
    /// </summary>
    private static void QuarantinePendingSave(string ownerUid, string reason)
    {
        PendingSaveJournalBarrier();
        string key = PendingUserSaveJournal.GetPrefsKey(ownerUid);
        if (string.IsNullOrEmpty(key) || !PlayerPrefs.HasKey(key)) return;
        PlayerPrefs.SetString(PendingUserSaveJournal.GetQuarantinePrefsKey(ownerUid), PlayerPrefs.GetString(key));
        PlayerPrefs.DeleteKey(key);
        PlayerPrefs.Save();
        Debug.LogWarning("[FirebaseUserDataManager] Pending-save journal quarantined (" + reason + ").");
    }

    /// <summary>
    /// Locks saving into a transition for the signed-in owner, but only when the lane is fully
    /// acknowledged and the source is authorized. A non-null migrationSource must be the snapshot
    /// DetachCurrentAccount kept. Without one, the current table references are captured now.
    /// </summary>
    public bool BeginAccountTransition(string ownerUid, bool persistDirtyJournal = true,
                                       UserDataRootSnapshot migrationSource = null)
    {
        MaterializePendingSaveJournal();
        if (WithdrawalAdmissionClosed(ownerUid) || isLoadingUserData || string.IsNullOrEmpty(ownerUid) || !string.Equals(Uid, ownerUid, StringComparison.Ordinal) || !IsWriteLaneFullyAcknowledged())
            return false;
        if (!HasAuthorizedTransitionSource(ownerUid, migrationSource))
            return false;
        if (migrationSource == null)
            migrationMemoryTables = CaptureCurrentTableReferences();
        isAccountTransitionLocked = true;
        accountTransitionOwnerUid = ownerUid;
        persistAccountTransitionDirtyJournal = persistDirtyJournal;
        transitionMemoryAuthorized = true;
        accountTransitionMigrationSource = migrationSource;
        accountTransitionDirtyList.Clear();
        return true;
    }

    /// <summary>
    /// With a migration source, the source must be the detached snapshot and the memory graph must
    /// be unchanged. Without one, the owner must be able to save the loaded memory.
    /// </summary>
    private bool HasAuthorizedTransitionSource(string ownerUid, UserDataRootSnapshot migrationSource)
    {
        if (string.IsNullOrEmpty(ownerUid)) return false;
        if (migrationSource != null)
            return ReferenceEquals(detachedMigrationSource, migrationSource) &&
                   string.Equals(memoryOwnerUid, migrationSource.OwnerUid, StringComparison.Ordinal) &&
                   HasMigrationMemoryGraph();
        return CanSaveLoadedMemory(ownerUid);
    }

    /// <summary>
    /// Ends the lock. If the same account can still save, its transition delta is moved into the
    /// waiting or pending list and flushed. Otherwise the delta is dropped.
    /// </summary>
    public void EndAccountTransition()
    {
        MaterializePendingSaveJournal();
        string transitionOwnerUid = accountTransitionOwnerUid;
        bool authorize = !string.IsNullOrEmpty(transitionOwnerUid) &&
                         string.Equals(Uid, transitionOwnerUid, StringComparison.Ordinal) &&
                         CanSaveLoadedMemory(transitionOwnerUid);
        isAccountTransitionLocked = false;
        accountTransitionOwnerUid = null;
        persistAccountTransitionDirtyJournal = true;
        transitionMemoryAuthorized = false;
        accountTransitionMigrationSource = null;
        detachedMigrationSource = null;
        migrationMemoryTables = null;
        if (authorize && accountTransitionDirtyList.Count > 0)
        {
            if (string.IsNullOrEmpty(queueOwnerUid)) queueOwnerUid = transitionOwnerUid;
            Dictionary<string, UserData> destination = isSaving ? waitList : pendingList;
            foreach (KeyValuePair<string, UserData> entry in accountTransitionDirtyList)
            {
                if (IsActiveTable(entry.Value)) destination[entry.Key] = entry.Value;
            }
        }
        accountTransitionDirtyList.Clear();
        if (authorize) FlushAsync();
    }

    /// <summary>취소된 전환을 되돌리지 않고 잠금과 delta만 폐기한다.</summary>
    public void DiscardAccountTransition()
    {
        // Runs while the transition flags are still set, so a transition begun with
        // persistDirtyJournal false writes no journal here.
        MaterializePendingSaveJournal();
        isAccountTransitionLocked = false;
        accountTransitionOwnerUid = null;
        persistAccountTransitionDirtyJournal = true;
        transitionMemoryAuthorized = false;
        accountTransitionMigrationSource = null;
        detachedMigrationSource = null;
        migrationMemoryTables = null;
        accountTransitionDirtyList.Clear();
    }

    /// <summary>
    /// Refuses during a load, a critical mutation, a send or while a batch is held, or when
    /// ownerUid is not the signed-in user. Otherwise it starts a new generation with empty queues,
    /// so a following LoadAllUserData can run.
    /// </summary>
    public bool PrepareCurrentAccountReload(string ownerUid)
    {
        if (isLoadingUserData || isCriticalMutationActive || string.IsNullOrEmpty(ownerUid) ||
            !string.Equals(Uid, ownerUid, StringComparison.Ordinal) || isSaving || inFlightBatch != null)
            return false;
        if (pendingSaveRetry != null) { StopCoroutine(pendingSaveRetry); pendingSaveRetry = null; }
        MaterializePendingSaveJournal();
        saveSessionVersion++; InvalidateMemoryOwnership(); loadedRootSnapshot = null; pendingLoadRootSnapshot = null;
        pendingList.Clear(); waitList.Clear(); queueOwnerUid = null; isAccountExitSaving = false;
        saveRetryAttempt = 0; flushSuccessWaiters.Clear();
        DiscardAccountTransition(); _prefetchTask = null; _prefetchUid = null;
        return true;
    }

    /// <summary>
    /// Journals the lane for every owner that has queued or transition state, then resets
    /// everything for a new generation. During an authorized transition with a valid loaded
    /// snapshot and an unchanged graph, it keeps the memory owner, the snapshot and the table
    /// references, so BeginAccountTransition can accept that snapshot as a migration source.
    /// </summary>
    public void DetachCurrentAccount(string ownerUid)
    {
        if (string.IsNullOrEmpty(ownerUid)) return;
        LocalNotificationManager.CancelScoutNotification();
        MaterializePendingSaveJournal();
        // The detaching owner's lane is not journaled while a load is running.
        if (!isLoadingUserData) WriteDurableSnapshotNow(ownerUid);
        if (!string.IsNullOrEmpty(queueOwnerUid) && !string.Equals(queueOwnerUid, ownerUid, StringComparison.Ordinal))
            WriteDurableSnapshotNow(queueOwnerUid);
        if (isAccountTransitionLocked && !string.IsNullOrEmpty(accountTransitionOwnerUid) &&
            !string.Equals(accountTransitionOwnerUid, ownerUid, StringComparison.Ordinal) &&
            !string.Equals(accountTransitionOwnerUid, queueOwnerUid, StringComparison.Ordinal))
            WriteDurableSnapshotNow(accountTransitionOwnerUid);
        if (pendingSaveRetry != null) { StopCoroutine(pendingSaveRetry); pendingSaveRetry = null; }

        UserDataRootSnapshot migrationSource = isAccountTransitionLocked && transitionMemoryAuthorized &&
                                               CanSaveLoadedMemory(ownerUid) &&
                                               string.Equals(accountTransitionOwnerUid, ownerUid, StringComparison.Ordinal) &&
                                               loadedRootSnapshot != null && loadedRootSnapshot.IsBoundTo(ownerUid, saveSessionVersion) &&
                                               HasMigrationMemoryGraph()
            ? loadedRootSnapshot : null;
        Dictionary<string, UserData> migrationMemory = migrationMemoryTables;
        saveSessionVersion++;
        InvalidateMemoryOwnership();
        if (migrationSource != null)
        {
            memoryOwnerUid = ownerUid;
            detachedMigrationSource = migrationSource;
            migrationMemoryTables = migrationMemory;
        }
        loadedRootSnapshot = null;
        pendingLoadRootSnapshot = null;
        isLoadingUserData = false;
        loadingDirtyTables.Clear();
        _prefetchTask = null;
        _prefetchUid = null;
        pendingList.Clear();
        waitList.Clear();
        inFlightBatch = null;
        queueOwnerUid = null;
        isSaving = false;
        isAccountExitSaving = false;
        saveRetryAttempt = 0;
        flushSuccessWaiters.Clear();
        isAccountTransitionLocked = false;
        accountTransitionOwnerUid = null;
        persistAccountTransitionDirtyJournal = true;
        accountTransitionDirtyList.Clear();
    }

    /// <summary>서버에 저장된 계정 데이터는 건드리지 않고 로컬 큐·저널만 폐기한다.</summary>
    public void DiscardAccountState(string ownerUid)
    {
        if (string.IsNullOrEmpty(ownerUid)) return;
        LocalNotificationManager.CancelScoutNotification();
        if (pendingSaveRetry != null) { StopCoroutine(pendingSaveRetry); pendingSaveRetry = null; }
        // The dirty journal mark is dropped before the generation changes.
        // DeletePendingSaveForUser then removes the stored journal itself.
        CancelPendingSaveJournal(ownerUid);
        saveSessionVersion++;
        InvalidateMemoryOwnership();
        loadedRootSnapshot = null; pendingLoadRootSnapshot = null; isLoadingUserData = false; loadingDirtyTables.Clear();
        _prefetchTask = null; _prefetchUid = null;
        pendingList.Clear(); waitList.Clear(); inFlightBatch = null; queueOwnerUid = null;
        isSaving = false; isAccountExitSaving = false; saveRetryAttempt = 0; flushSuccessWaiters.Clear();
        isAccountTransitionLocked = false; accountTransitionOwnerUid = null; persistAccountTransitionDirtyJournal = true;
        accountTransitionDirtyList.Clear();
        DeletePendingSaveForUser(ownerUid);
    }

    /// <summary>
    /// Deletes the owner's journal and quarantine keys, and also the two global legacy keys
    /// regardless of which owner they belonged to, then saves.
    /// </summary>
    public static void DeletePendingSaveForUser(string ownerUid)
    {
        if (Singleton<FirebaseUserDataManager>.HasInstance)
            Singleton<FirebaseUserDataManager>.Instance.CancelPendingSaveJournal(ownerUid);
        string uidKey = PendingUserSaveJournal.GetPrefsKey(ownerUid);
        if (!string.IsNullOrEmpty(uidKey)) PlayerPrefs.DeleteKey(uidKey);
        string uidQuarantineKey = PendingUserSaveJournal.GetQuarantinePrefsKey(ownerUid);
        if (!string.IsNullOrEmpty(uidQuarantineKey)) PlayerPrefs.DeleteKey(uidQuarantineKey);
        PlayerPrefs.DeleteKey("PENDING_SAVE");
        PlayerPrefs.DeleteKey("PENDING_SAVE_QUARANTINE");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// A legacy global journal moves into the current user's journal only when
    /// PendingUserSaveJournal.CanMigrateLegacy accepts it. Otherwise it moves to the quarantine
    /// key. The legacy key is removed either way.
    /// </summary>
    private void MigrateLegacyPendingSaveIfSafe()
    {
        if (!PlayerPrefs.HasKey("PENDING_SAVE")) return;
        string currentUid = Uid;
        bool signOut = PlayerPrefs.GetInt("IS_SIGN_OUT", 0) == 1;
        string legacy = PlayerPrefs.GetString("PENDING_SAVE");
        if (PendingUserSaveJournal.CanMigrateLegacy(currentUid, signOut, legacy, out var entries))
        {
            WritePendingSaveBuffer(currentUid, entries);
        }
        else
        {
            PlayerPrefs.SetString("PENDING_SAVE_QUARANTINE", legacy);
            Debug.LogWarning("[FirebaseUserDataManager] Unowned legacy pending-save data was quarantined.");
        }
        PlayerPrefs.DeleteKey("PENDING_SAVE");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Never replays the journal. Any stored journal is quarantined and onComplete runs, so the
    /// server data loads next. onFail is called only when no user is signed in.
    /// </summary>
    public void RecoverPendingSaveIfAny(UnityAction onComplete, UnityAction onFail)
    {
        if (dbRef == null)
            Initialize();

        string ownerUid = Uid;
        if (string.IsNullOrEmpty(ownerUid))
        {
            onFail?.Invoke();
            return;
        }

        PendingSaveJournalBarrier();
        string key = PendingUserSaveJournal.GetPrefsKey(ownerUid);
        if (!PlayerPrefs.HasKey(key))
        {
            onComplete?.Invoke();
            return;
        }

        bool identifiable = PendingUserSaveJournal.TryDeserialize(PlayerPrefs.GetString(key), ownerUid,
            out Dictionary<string, string> quarantinedEntries);
        if (identifiable)
        {
            // Readable entries are traced and checkpointed for audit before quarantine. Unreadable
            // ones are quarantined without being inspected.
            TraceStageMissionBatch("recovery-quarantined", quarantinedEntries);
            RecoveryAudit.Checkpoint(ownerUid, saveSessionVersion, quarantinedEntries, "quarantined_journal");
        }
        QuarantinePendingSave(ownerUid, identifiable
            ? "automatic replay disabled until server CAS metadata is available"
            : "invalid envelope or owner mismatch");
        GameLog.Diagnostic("UserSaveTrace", "Legacy pending-save journal quarantined; authoritative server data will be loaded.");
        onComplete?.Invoke();
    }

    private static bool IsStageMissionTable(string tableName)
    {
        return string.Equals(tableName, "StageJudgmentData", StringComparison.Ordinal);
    }

    /// <summary>
    /// Logs only StageMissionData tables. The lane it reports reflects isSaving at that moment.
    /// </summary>
    private void TraceStageMissionQueue(string phase, UserData userData, bool force)
    {
        if (!StageMissionRoutineTraceEnabled && IsRoutineStageMissionPhase(phase)) return;
        if (!(userData is User.StageMissionData stageMissionData)) return;
        string lane = isSaving ? "waiting" : "pending";
        GameLog.Diagnostic("StageMissionTrace", $"phase={phase} force={force} lane={lane} {stageMissionData.GetDiagnosticSummary()}");
    }

    /// <summary>
    /// Logs only batches that contain StageJudgmentData. It reports that table's length and the
    /// total table count.
    /// </summary>
    private static void TraceStageMissionBatch(string phase, Dictionary<string, string> tableJson)
    {
        if (!StageMissionRoutineTraceEnabled && IsRoutineStageMissionPhase(phase)) return;
        if (tableJson == null || !tableJson.TryGetValue("StageJudgmentData", out string stageMissionJson)) return;
        GameLog.Diagnostic("StageMissionTrace", $"phase={phase} bytes={(stageMissionJson?.Length ?? 0)} tables={tableJson.Count}");
    }

    /// <summary>
    /// Succeeded is false when the read or classification failed. HasData is meaningful only when
    /// Succeeded is true.
    /// </summary>
    public sealed class LinkedAccountDataInspection
    {
        public bool Succeeded { get; }
        public bool HasData { get; }
        public LinkedAccountDataInspection(bool succeeded, bool hasData) { Succeeded = succeeded; HasData = hasData; }
    }

    /// <summary>
    /// Valid only inside a transition locked for ownerUid at the current generation. If that
    /// context has changed, onCanceled is called instead of onDone.
    /// </summary>
    public void InspectLinkedAccountData(string ownerUid, UnityAction<LinkedAccountDataInspection> onDone, UnityAction onCanceled = null)
    {
        int generation = saveSessionVersion;
        if (!IsCurrentLinkedAccountInspection(ownerUid, generation))
        {
            onCanceled?.Invoke();
            return;
        }
        try
        {
            if (dbRef == null)
                Initialize();
        }
        catch
        {
            if (IsCurrentLinkedAccountInspection(ownerUid, generation)) onDone?.Invoke(new LinkedAccountDataInspection(false, false));
            else onCanceled?.Invoke();
            return;
        }
        StartCoroutine(InspectLinkedAccountDataCoroutine(ownerUid, generation, onDone, onCanceled));
    }

    /// <summary>
    /// Discards the transition only when it belongs to ownerUid at this generation and source is
    /// either the staged migration source or, with none staged, the loaded snapshot bound to this
    /// generation.
    /// </summary>
    public bool CancelLinkedAccountInspection(string ownerUid, int generation, UserDataRootSnapshot source)
    {
        if (string.IsNullOrEmpty(ownerUid) || source == null || generation != saveSessionVersion ||
            !isAccountTransitionLocked || !string.Equals(accountTransitionOwnerUid, ownerUid, StringComparison.Ordinal))
            return false;
        bool staged = ReferenceEquals(accountTransitionMigrationSource, source);
        bool current = accountTransitionMigrationSource == null && ReferenceEquals(loadedRootSnapshot, source)
                       && source.IsBoundTo(ownerUid, generation);
        if (!staged && !current) return false;
        DiscardAccountTransition();
        return true;
    }

    private bool IsCurrentLinkedAccountInspection(string ownerUid, int generation)
    {
        return IsLinkedAccountInspectionContextCurrent(ownerUid, generation, Uid, saveSessionVersion,
                                                       accountTransitionOwnerUid, isAccountTransitionLocked,
                                                       isLoadingUserData);
    }

    /// <summary>
    /// A pure check over the passed state. Inspection is current only outside a load, while locked,
    /// with a matching generation, and with the signed-in and transition owners both equal to
    /// ownerUid.
    /// </summary>
    public static bool IsLinkedAccountInspectionContextCurrent(string ownerUid, int generation,
        string authenticatedUid, int currentGeneration, string transitionOwnerUid,
        bool transitionLocked, bool loading)
    {
        return !loading && transitionLocked && !string.IsNullOrEmpty(ownerUid) &&
               generation == currentGeneration &&
               string.Equals(authenticatedUid, ownerUid, StringComparison.Ordinal) &&
               string.Equals(transitionOwnerUid, ownerUid, StringComparison.Ordinal);
    }

    private IEnumerator InspectLinkedAccountDataCoroutine(string ownerUid, int generation,
                                                          UnityAction<LinkedAccountDataInspection> onDone,
                                                          UnityAction onCanceled)
    {
        if (!IsCurrentLinkedAccountInspection(ownerUid, generation))
        {
            onCanceled?.Invoke();
            yield break;
        }
        Task<DataSnapshot> task = null;
        try { task = GetUserDataRef(ownerUid).GetValueAsync(); }
        catch { }
        if (task == null)
        {
            if (IsCurrentLinkedAccountInspection(ownerUid, generation)) onDone?.Invoke(new LinkedAccountDataInspection(false, false));
            else onCanceled?.Invoke();
            yield break;
        }
        float deadline = Time.realtimeSinceStartup + SaveTaskTimeoutSeconds;
        // The wait stops early if the context changes, and that case is then reported as canceled
        // rather than as a failure.
        while (!task.IsCompleted && Time.realtimeSinceStartup < deadline && IsCurrentLinkedAccountInspection(ownerUid, generation))
            yield return null;
        if (!IsCurrentLinkedAccountInspection(ownerUid, generation))
        {
            onCanceled?.Invoke();
            yield break;
        }
        if (!task.IsCompleted || task.IsFaulted || task.IsCanceled)
        {
            onDone?.Invoke(new LinkedAccountDataInspection(false, false));
            yield break;
        }
        bool succeeded = false;
        bool hasData = false;
        try
        {
            DataSnapshot snapshot = task.Result;
            succeeded = snapshot != null && TryClassifyLinkedAccountData(
                snapshot.Exists, snapshot.Exists ? snapshot.GetRawJsonValue() : null, out hasData);
        }
        catch { }
        if (IsCurrentLinkedAccountInspection(ownerUid, generation)) onDone?.Invoke(new LinkedAccountDataInspection(succeeded, hasData));
        else onCanceled?.Invoke();
    }

    /// <summary>
    /// A missing node succeeds with no data. An existing node with empty JSON fails. A PlayerData
    /// child, stored either as a string or as an object, must parse to an object and deserialize,
    /// or the result is false. For example, {} succeeds with hasData false, and {"CoinData":{}}
    /// succeeds with hasData true.
    /// </summary>
    public static bool TryClassifyLinkedAccountData(bool exists, string rawJson, out bool hasData)
    {
        hasData = false;
        if (!exists) return true;
        if (string.IsNullOrEmpty(rawJson)) return false;
        try
        {
            if (!(JToken.Parse(rawJson) is JObject root)) return false;
            if (root.TryGetValue(nameof(User.PlayerData), out JToken playerToken))
            {
                string playerJson = playerToken.Type == JTokenType.String
                    ? playerToken.Value<string>() : playerToken.ToString(Formatting.None);
                if (string.IsNullOrEmpty(playerJson) || !(JToken.Parse(playerJson) is JObject) ||
                    JsonConvert.DeserializeObject<User.PlayerData>(playerJson, new LegacyUserDataConverter()) == null)
                    return false;
            }
            hasData = root.Count > 0;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Failure and a missing table both produce an empty string here. Use the bool overload to tell
    /// them apart.
    /// </summary>
    public void GetOtherUserData(string uid, string tableName, UnityAction<string> callback)
    {
        GetOtherUserData(uid, tableName, (success, rawJson) => callback?.Invoke(success ? rawJson : string.Empty));
    }

    public void GetOtherUserData(string uid, string tableName, UnityAction<bool, string> callback)
    {
        StartCoroutine(GetOtherUserDataCoroutine(uid, tableName, callback));
    }

    /// <summary>
    /// Reads one table of any user directly from dbRef, with no session or ownership checks. A
    /// missing table reports success with an empty string.
    /// </summary>
    private IEnumerator GetOtherUserDataCoroutine(string uid, string tableName, UnityAction<bool, string> callback)
    {
        Task<DataSnapshot> task = dbRef.Child("users").Child(uid).Child("data").Child(tableName).GetValueAsync();
        float deadline = Time.realtimeSinceStartup + SaveTaskTimeoutSeconds;
        while (!task.IsCompleted && Time.realtimeSinceStartup < deadline)
            yield return null;

        if (!task.IsCompleted)
        {
            Debug.LogWarning("[FirebaseUserDataManager] GetOtherUserData timed out.");
            callback?.Invoke(false, string.Empty);
        }
        else if (task.IsFaulted || task.IsCanceled)
        {
            callback?.Invoke(false, string.Empty);
        }
        else if (!task.Result.Exists)
        {
            callback?.Invoke(true, string.Empty);
        }
        else
        {
            callback?.Invoke(true, ExtractJsonValue(task.Result));
        }
    }

    /// <summary>
    /// A table stored as a JSON string comes back as its string value. A table stored as an object
    /// comes back as its raw JSON. A missing node gives an empty string.
    /// </summary>
    private string ExtractJsonValue(DataSnapshot snap)
    {
        if (!snap.Exists) return string.Empty;
        if (snap.Value is string s) return s;
        return snap.GetRawJsonValue() ?? string.Empty;
    }

    /// <summary>
    /// Core tables come first, then the event tables in the order given, then the trailing core
    /// tables. Null event tables add nothing.
    /// </summary>
    public static List<string> BuildLoadTableNames(IEnumerable<string> eventTables)
    {
        var names = new List<string>(CoreTablesBeforeEvents);
        if (eventTables != null) names.AddRange(eventTables);
        names.AddRange(CoreTablesAfterEvents);
        return names;
    }

    /// <summary>
    /// Uses two default event table names. This list only sets the first progress total. The real
    /// event list is chosen from the snapshot.
    /// </summary>
    public IEnumerable<string> GetAllTableNames()
    {
        return BuildLoadTableNames(new[] { "EventData", "HalloweenEvent" });
    }

    /// <summary>
    /// These phases happen on every normal save, so they are traced only when
    /// StageMissionRoutineTraceEnabled is set.
    /// </summary>
    private static bool IsRoutineStageMissionPhase(string phase)
    {
        return phase == "enqueue" || phase == "send-start" || phase == "send-ack" ||
               phase == "journal-write" || phase == "journal-ack" || phase == "journal-forced";
    }

    /// <summary>
    /// Stages both tables without forcing, using the non-short-circuit |. It then journals and
    /// flushes once if at least one was accepted.
    /// </summary>
    public bool EnqueueEventDailyGain(User.CoinData coin, User.EventDailyData daily)
    {
        if (coin == null || daily == null) return false;
        bool accepted = EnqueueTable(coin, false, true) | EnqueueTable(daily, false, true);
        if (accepted) CompleteBattleScoreEnqueue(true);
        return accepted;
    }

    /// <summary>
    /// The coalesced journal mark. While the owner is set, a write of that owner's lane is due at
    /// journalDirtyDueTime.
    /// </summary>
    private string journalDirtyOwnerUid;
    private int journalDirtySessionVersion;
    /// <summary>
    /// Incremented on every mark. A write clears the mark only if the revision it captured is still
    /// current, so a mark made during that write survives.
    /// </summary>
    private int journalDirtyRevision;
    private bool isMaterializingJournal;
    private float journalDirtyDueTime;
    private const float JournalCoalesceSeconds = 0.5f;

    /// <summary>
    /// A mark for a different owner or generation first writes the previous one. The due time is
    /// set only when no mark is active. For example, marks at 0, 0.3 and 0.6 seconds produce one
    /// write at the first LateUpdate at or after 0.5 seconds.
    /// </summary>
    private void MarkPendingSaveJournalDirty(string ownerUid)
    {
        if (string.IsNullOrEmpty(ownerUid) || IsProfilingJournalDisabled) return;
        if (journalDirtyOwnerUid != null &&
            (!string.Equals(journalDirtyOwnerUid, ownerUid, StringComparison.Ordinal) ||
             journalDirtySessionVersion != saveSessionVersion))
            MaterializePendingSaveJournal();
        if (journalDirtyOwnerUid == null)
            journalDirtyDueTime = Time.unscaledTime + JournalCoalesceSeconds;
        journalDirtyOwnerUid = ownerUid;
        journalDirtySessionVersion = saveSessionVersion;
        journalDirtyRevision++;
    }

    private void LateUpdate()
    {
        if (journalDirtyOwnerUid != null && Time.unscaledTime >= journalDirtyDueTime)
            MaterializePendingSaveJournal();
    }

    /// <summary>
    /// Skipped during a load, while a critical mutation applies, and during a transition that does
    /// not persist its journal. The mark stays set in these cases and is tried again later. A mark
    /// from an older generation is dropped without writing.
    /// </summary>
    private void MaterializePendingSaveJournal()
    {
        if (journalDirtyOwnerUid == null || isMaterializingJournal) return;
        if (isLoadingUserData || isCriticalMutationApplying ||
            (isAccountTransitionLocked && !persistAccountTransitionDirtyJournal))
            return;
        if (journalDirtySessionVersion != saveSessionVersion) { journalDirtyOwnerUid = null; return; }
        using var scope = JournalMaterializeMarker.Auto();
        string ownerUid = journalDirtyOwnerUid;
        int revision = journalDirtyRevision;
        // Guards against re-entry, because the snapshot and journal write can trigger further
        // journal calls.
        isMaterializingJournal = true;
        try
        {
            if (TryWritePendingSaveBuffer(ownerUid, CreateDurableTableSnapshot(ownerUid)) &&
                revision == journalDirtyRevision)
                journalDirtyOwnerUid = null;
        }
        finally { isMaterializingJournal = false; }
    }

    /// <summary>
    /// Writes the owner's lane immediately. It clears the coalesced mark only if that mark is for
    /// the same owner and generation and was not renewed during the write.
    /// </summary>
    private void WriteDurableSnapshotNow(string ownerUid)
    {
        int revision = journalDirtyRevision;
        if (TryWritePendingSaveBuffer(ownerUid, CreateDurableTableSnapshot(ownerUid)) &&
            revision == journalDirtyRevision && journalDirtySessionVersion == saveSessionVersion &&
            string.Equals(journalDirtyOwnerUid, ownerUid, StringComparison.Ordinal)) journalDirtyOwnerUid = null;
    }

    private void CancelPendingSaveJournal(string ownerUid)
    {
        if (string.Equals(journalDirtyOwnerUid, ownerUid, StringComparison.Ordinal)) journalDirtyOwnerUid = null;
    }

    /// <summary>
    /// Rejected during a load, transition, critical mutation or account-exit save. StatusManager is
    /// notified before staging, so it is notified even when EnqueueTable then rejects the table.
    /// While a send is running, the journal is marked dirty instead of written at once.
    /// </summary>
    public bool EnqueueCombatRewardCoin(UserData coinData)
    {
        if (coinData == null || isLoadingUserData || isAccountTransitionLocked || isCriticalMutationActive || isAccountExitSaving)
            return false;
        StatusManager.NotifyUserDataSaved(coinData);
        if (!EnqueueTable(coinData, false, true)) return false;
        if (isSaving) MarkPendingSaveJournalDirty(queueOwnerUid);
        FlushAsyncCoalesced();
        return true;
    }

    /// <summary>
    /// Lets the static journal helpers write any coalesced journal from the live instance first.
    /// </summary>
    private static void PendingSaveJournalBarrier()
    {
        if (Singleton<FirebaseUserDataManager>.HasInstance)
            Singleton<FirebaseUserDataManager>.Instance.MaterializePendingSaveJournal();
    }

    /// <summary>
    /// The journal writers check this switch first and skip their work when it is true.
    /// </summary>
    private static bool IsProfilingJournalDisabled => false;

    private static readonly ProfilerMarker JournalMaterializeMarker = new ProfilerMarker("Save.JournalMaterialize");

    // ── 개발 탈퇴 통합 경계 ───────────────────────────────────────
    internal static bool SupportsDevWithdrawal => Crow.Arena.ArenaEnvironment.Current == Crow.Arena.ArenaEnvironmentStatus.Ready;
    /// <summary>
    /// Created on first use with the marker reader and writer below, so its state persists through
    /// PlayerPrefs.
    /// </summary>
    private DevAccountWithdrawalFence withdrawalFence;
    private int withdrawalHeldSaveCount;
    /// <summary>
    /// Tables enqueued while withdrawal admission was closed. They are put back into the queue if
    /// the withdrawal is aborted, and cleared once it finishes successfully.
    /// </summary>
    private readonly Dictionary<string, UserData> withdrawalHeldTables = new Dictionary<string, UserData>();
    private string withdrawalHeldOwnerUid;
    private int withdrawalHeldGeneration;
    /// <summary>
    /// An in-memory cache of the per-owner PlayerPrefs markers, so each owner's key is read at most
    /// once.
    /// </summary>
    private readonly Dictionary<string, int> withdrawalMarkers = new Dictionary<string, int>();
    private DevAccountWithdrawalFence WithdrawalFence => withdrawalFence ??
        (withdrawalFence = new DevAccountWithdrawalFence(ReadWithdrawalMarker, PersistWithdrawalMarker));
    private static string WithdrawalMarkerKey(string owner) => "account_withdrawal_v1:YOUR_FIREBASE_PROJECT_ID:https://game-rtdb.example:" + owner;
    /// <summary>
    /// A key that is absent reads as 0, and that value is then cached.
    /// </summary>
    private int ReadWithdrawalMarker(string owner)
    {
        if (!withdrawalMarkers.TryGetValue(owner, out int marker)) { marker = PlayerPrefs.GetInt(WithdrawalMarkerKey(owner), 0); withdrawalMarkers[owner] = marker; }
        return marker;
    }
    /// <summary>
    /// Saves PlayerPrefs immediately, so the marker is on disk before the fence goes ahead.
    /// </summary>
    private void PersistWithdrawalMarker(string owner, int marker) { withdrawalMarkers[owner] = marker; PlayerPrefs.SetInt(WithdrawalMarkerKey(owner), marker); PlayerPrefs.Save(); }
    internal int PendingWithdrawalMarker(string owner) => WithdrawalFence.Marker(owner);
    public bool HasUnconfirmedAccountWithdrawal => PendingWithdrawalMarker(Uid) == 1;
    internal bool WithdrawalAdmissionClosed(string owner) => WithdrawalFence.AdmissionClosed(owner);
    private bool WithdrawalWritesBlocked(string owner) => WithdrawalFence.WritesBlocked(owner);
    /// <summary>
    /// Returns null when there is no owner or task. CompleteWithdrawalWrite accepts that null.
    /// </summary>
    internal DevAccountWithdrawalFence.Write TrackWithdrawalWrite(string owner, Task task)
        => string.IsNullOrEmpty(owner) || task == null ? null : WithdrawalFence.Track(owner, task);
    internal static void CompleteWithdrawalWrite(DevAccountWithdrawalFence.Write write) { if (write != null) write.Settled = true; }
    /// <summary>
    /// Returns true, rejecting the enqueue, whenever admission is closed for the owner. The table
    /// is kept for later restore and journaled only when the fence marker is not 2, the fence is
    /// bound to this owner and generation, the table is active, and memory belongs to this owner.
    /// </summary>
    private bool HoldWithdrawalTable(UserData table, string owner)
    {
        if (!WithdrawalAdmissionClosed(owner)) return false;
        if (WithdrawalFence.Marker(owner) != 2
            && withdrawalFence != null && string.Equals(withdrawalFence.Owner, owner, StringComparison.Ordinal)
            && withdrawalFence.Generation == saveSessionVersion && IsActiveTable(table) && string.Equals(memoryOwnerUid, owner, StringComparison.Ordinal))
        {
            BindWithdrawalHeldScope(owner, saveSessionVersion);
            withdrawalHeldTables[table.tableName] = table;
            withdrawalHeldSaveCount++;
            WriteWithdrawalHeldJournal(owner);
        }
        return true;
    }

    /// <summary>
    /// Binding to a new owner or generation discards tables held for the previous scope.
    /// </summary>
    private void BindWithdrawalHeldScope(string owner, int generation)
    {
        if (string.Equals(withdrawalHeldOwnerUid, owner, StringComparison.Ordinal) && withdrawalHeldGeneration == generation) return;
        withdrawalHeldTables.Clear();
        withdrawalHeldOwnerUid = owner;
        withdrawalHeldGeneration = generation;
    }

    /// <summary>
    /// Journals the held tables merged with the owner's durable lane, but only for the current
    /// generation's held scope.
    /// </summary>
    private void WriteWithdrawalHeldJournal(string owner)
    {
        if (withdrawalHeldTables.Count == 0 || withdrawalHeldGeneration != saveSessionVersion ||
            !string.Equals(withdrawalHeldOwnerUid, owner, StringComparison.Ordinal)) return;
        WritePendingSaveBuffer(owner, PendingUserSaveJournal.Merge(CreateDurableTableSnapshot(owner),
            SerializeTablesBestEffort(withdrawalHeldTables, "withdrawal-held")));
    }

    /// <summary>
    /// Refuses while another account-level operation or a mail claim is busy, or when the fence
    /// cannot begin. It journals and saves PlayerPrefs before draining. If that storage step fails,
    /// the fence is aborted before anything is dispatched.
    /// </summary>
    internal void PrepareAccountWithdrawal(string owner, UnityAction<int, int> onReady, UnityAction<string> onFail)
    {
        if (!SupportsDevWithdrawal || !string.Equals(Uid, owner, StringComparison.Ordinal) || isLoadingUserData || isAccountTransitionLocked || isAccountExitSaving || isCriticalMutationActive || (Singleton<FirebaseMailManager>.HasInstance && Singleton<FirebaseMailManager>.Instance.HasPendingClaim)) { onFail?.Invoke("withdrawal_busy"); return; }
        if (!WithdrawalFence.Begin(owner, saveSessionVersion, out int attempt)) { onFail?.Invoke("withdrawal_busy"); return; }
        BindWithdrawalHeldScope(owner, saveSessionVersion);
        try { MaterializePendingSaveJournal(); WriteDurableSnapshotNow(owner); PlayerPrefs.Save(); }
        catch (Exception exception)
        {
            WithdrawalFence.AbortBeforeDispatch(attempt);
            Debug.LogWarning("[FirebaseUserDataManager] Withdrawal preflight storage failed: " + exception.GetType().Name);
            onFail?.Invoke("withdrawal_storage_unavailable");
            return;
        }
        StartCoroutine(DrainAccountWithdrawal(owner, saveSessionVersion, attempt, onReady, onFail));
    }

    /// <summary>
    /// Flushes each frame until the lane is fully acknowledged with no critical mutation and no
    /// unsettled tracked writes. It then seals the fence and reports the attempt. An account
    /// change, a failure to seal, or 20 seconds passing aborts the drain.
    /// </summary>
    private IEnumerator DrainAccountWithdrawal(string owner, int generation, int attempt, UnityAction<int, int> onReady, UnityAction<string> onFail)
    {
        float deadline = Time.realtimeSinceStartup + SaveTaskTimeoutSeconds;
        while (true)
        {
            if (!SupportsDevWithdrawal || !IsCurrentSaveSession(owner, generation) || !WithdrawalFence.Matches(attempt, owner, generation))
            { AbortWithdrawalDrain(owner, generation, attempt, "withdrawal_account_changed", onFail); yield break; }
            if (IsWriteLaneFullyAcknowledged() && !isCriticalMutationActive && !WithdrawalFence.HasUnsettledWrites(owner))
            {
                bool sealed_ = false;
                try { WriteWithdrawalHeldJournal(owner); sealed_ = WithdrawalFence.Seal(attempt, owner, generation, true); }
                catch (Exception exception) { Debug.LogWarning("[FirebaseUserDataManager] Withdrawal marker persistence failed: " + exception.GetType().Name); }
                if (!sealed_) { AbortWithdrawalDrain(owner, generation, attempt, "withdrawal_not_ready", onFail); yield break; }
                onReady?.Invoke(attempt, generation);
                yield break;
            }
            if (Time.realtimeSinceStartup >= deadline) { AbortWithdrawalDrain(owner, generation, attempt, "withdrawal_save_timeout", onFail); yield break; }
            // Flushing stops once the fence blocks writes. The loop then only waits for tracked
            // writes to settle.
            if (!WithdrawalFence.WritesBlocked(owner)) FlushAsync();
            yield return null;
        }
    }

    /// <summary>
    /// Aborts the fence first. If the session is still current and writes are not blocked, the held
    /// tables are put back, journaled and flushed before the failure is reported.
    /// </summary>
    private void AbortWithdrawalDrain(string owner, int generation, int attempt, string error, UnityAction<string> onFail)
    {
        WithdrawalFence.AbortBeforeDispatch(attempt);
        if (IsCurrentSaveSession(owner, generation) && !WithdrawalFence.WritesBlocked(owner))
        {
            RestoreWithdrawalHeld(owner, generation);
            WriteDurableSnapshotNow(owner);
            PlayerPrefs.Save();
            FlushAsync();
        }
        onFail?.Invoke(error);
    }

    /// <summary>
    /// Restores held tables into the waiting or pending list only for the same owner and
    /// generation, with memory still bound and writes not blocked. Inactive tables are dropped.
    /// </summary>
    private void RestoreWithdrawalHeld(string owner, int generation)
    {
        if (!string.Equals(withdrawalHeldOwnerUid, owner, StringComparison.Ordinal) || withdrawalHeldGeneration != generation || generation != saveSessionVersion || !string.Equals(memoryOwnerUid, owner, StringComparison.Ordinal) || WithdrawalFence.WritesBlocked(owner)) return;
        foreach (KeyValuePair<string, UserData> entry in withdrawalHeldTables)
        {
            if (IsActiveTable(entry.Value))
                (isSaving ? waitList : pendingList)[entry.Key] = entry.Value;
        }
        if (withdrawalHeldTables.Count != 0) queueOwnerUid = owner;
        withdrawalHeldTables.Clear();
    }

    /// <summary>
    /// The held tables are cleared only after a successful completion that the fence accepts as the
    /// current attempt.
    /// </summary>
    internal bool FinishAccountWithdrawal(int attempt, string owner, bool success)
    {
        bool current = WithdrawalFence.Complete(attempt, owner, success);
        if (current && success) withdrawalHeldTables.Clear();
        return current;
    }
}
