/*
 * Coordinates one player's guild state and guild commands against server functions reached through
 * a replaceable transport. Reads go through Refresh, which calls getMyGuild, parses a
 * GuildMyState, syncs the command ledger and feeds the state cache. Membership, boss, economy and
 * ranking commands each pass their own gates and then converge on Dispatch, which persists durable
 * intent, sends the command and either completes it or keeps it pending as uncertain.
 * EnsureAccount runs at the start of most calls and resets the ledger, cache and waiters whenever
 * the uid or data generation changes, and callbacks compare a captured ledgerAccount so responses
 * meant for an earlier owner are dropped. Only one command is pending at a time, and a Refresh
 * requested while a command holds the ledger is queued until the command settles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Crow;
using Crow.Guild;
using DG.Tweening;
using Firebase.Functions;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class GuildManager : Singleton<GuildManager> {
    /// <summary>
    /// Snapshot of owner key, guild id, membership epoch and read version taken when a UI
    /// interaction starts; IsInteractionOwner compares the first three, and IsInteractionCurrent
    /// also requires the read version to be unchanged.
    /// </summary>
    public sealed class Interaction {
        internal string Account;
        internal string GuildId;
        internal long Epoch;
        internal long ReadVersion;
    }

    /// <summary>
    /// Compared with the Firebase default app's project id by CanShowEntry and ReadRuntimeAccount;
    /// on a mismatch the guild entry is hidden and the account is treated as absent.
    /// </summary>
    private const string FirebaseProjectId = "your-firebase-project-id";
    /// <summary>
    /// Used in seconds both as the gap Refresh sets before the next poll and as the largest maxAge
    /// GetAuthoritativeRefreshDelay accepts.
    /// </summary>
    private const double PollSeconds = 300d;
    /// <summary>
    /// Unscaled-time backoff shared by Prefetch reads and lobby page prefetches; the next attempt
    /// time is set before the request, so failures also wait.
    /// </summary>
    private const float PrefetchRetrySeconds = 30f;
    private const float LobbyPageTtlSeconds = 1800f;
    /// <summary>
    /// A raced read is retried at most four times, each retry waiting the delay below times the
    /// retry number: 0.75, 1.5, 2.25 and 3 seconds.
    /// </summary>
    private const int TransientRefreshRetryLimit = 4;
    private const float TransientRefreshDelaySeconds = 0.75f;

    /// <summary>
    /// Used only to compare against the pending command's intent in CanRetryAttendance and
    /// CanRetryAttendanceReport; the local variant matches the fields ReportAttendance sends.
    /// </summary>
    private static readonly Dictionary<string, object> AttendancePayload = new Dictionary<string, object> { ["op"] = "attend" };
    private static readonly Dictionary<string, object> LocalAttendancePayload = new Dictionary<string, object> {
        ["op"] = "attend", ["localEconomyClient"] = true };
    /// <summary>
    /// Holds the single pending command, whether it is in flight, the last command sequence and the
    /// storage generation; EnsureAccount, QuarantineCommand, OnDestroy and a generation change seen
    /// by Refresh reset it.
    /// </summary>
    private readonly GuildCommandLedger ledger = new GuildCommandLedger(null);
    /// <summary>
    /// Commands whose server outcome is unknown; membership makes Dispatch require terminal
    /// sequence metadata, keeps a create reservation when it is not yet confirmed, and makes any
    /// transport error count as ambiguous.
    /// </summary>
    private readonly HashSet<GuildCommandLedger.Command> uncertainCommands = new HashSet<GuildCommandLedger.Command>();
    private readonly GuildStateCache stateCache = new GuildStateCache();
    /// <summary>
    /// Clock, account reader, shop delivery persistence and transport are fields rather than direct
    /// calls, so each defaults to the Unity or singleton implementation written beside it.
    /// </summary>
    private Func<double> clock = () => Time.realtimeSinceStartupAsDouble;
    private Func<(string Uid, int Generation)> accountReader = ReadRuntimeAccount;
    private Func<string, GuildShopDelivery, bool> persistShopDelivery = GuildShopDeliveryPending.Add;
    private Action<string, Dictionary<string, object>, Action<JObject>, Action<GuildTransportError>> transport =
        (endpoint, payload, success, failure) => Singleton<FirebaseFunctionsManager>.Instance
            .CallGuild(endpoint, payload, success, failure);
    /// <summary>
    /// -1 with a null accountUid is the same pair EnsureAccount normalizes a missing account to, so
    /// the first call without an account is not treated as an owner change.
    /// </summary>
    private int accountGeneration = -1;
    /// <summary>
    /// Dispatch time of the last read accepted for the fast path; negative infinity together with a
    /// null recentReadState means no usable read.
    /// </summary>
    private double recentReadStartedAt = double.NegativeInfinity;
    /// <summary>
    /// Callbacks gathered across overlapping Refresh calls; FinishRefresh answers all of them once
    /// with the same result.
    /// </summary>
    private readonly List<Action<bool, string>> refreshWaiters = new List<Action<bool, string>>();
    private static Func<string> entryProjectReader = ReadEntryProject;
    private static readonly HashSet<Type> GuildPopupTypes = new HashSet<Type> {
        typeof(PopupGuild), typeof(PopupGuildLobby), typeof(PopupGuildCreate),
        typeof(PopupGuildSettings), typeof(PopupGuildChat), typeof(PopupGuildEconomy),
        typeof(PopupGuildBoss), typeof(PopupGuildRanking)
    };

    /// <summary>
    /// Each dispatched read takes the next serial; its callbacks compare it with
    /// activeRefreshRequest, so a response from a superseded or finished read is ignored.
    /// </summary>
    private long refreshRequestSerial;
    private long activeRefreshRequest;
    private string accountUid;
    /// <summary>
    /// Last cache revisions seen; ObserveStateRevision turns a change into the pending flags that
    /// Update consumes.
    /// </summary>
    private int observedStateRevision;
    private int observedBuffRevision;
    private bool notifyStatePending;
    private bool refreshStatsPending;
    /// <summary>
    /// Set when Refresh is asked for while a command holds the ledger, or when a create needs a
    /// fresh ownership read; RunQueuedRefresh starts the read after the command finishes.
    /// </summary>
    private bool refreshQueued;
    private double nextPoll;
    /// <summary>
    /// Identity of the last qualifying read, written by RememberRecentRead and checked field by
    /// field in GetAuthoritativeRefreshDelay.
    /// </summary>
    private GuildMyState recentReadState;
    private string recentReadAccount;
    private string recentReadGeneration;
    private string recentReadGuild;
    private long recentReadVersion;
    private long recentReadEpoch;
    private long recentReadSequence;
    /// <summary>
    /// ResetAt value that already triggered a refresh, so each distinct reset time causes one read.
    /// </summary>
    private long resetRefreshRequestedFor;
    /// <summary>
    /// Owner key in the form uid#generation; every asynchronous callback compares a captured copy
    /// of it before touching state.
    /// </summary>
    private string ledgerAccount;
    /// <summary>
    /// True only after a getMyGuild for the current owner confirmed the storage generation;
    /// Dispatch reads the scope first while it is false.
    /// </summary>
    private bool storageScopeValidated;
    private bool refreshing;
    private float nextPrefetch;
    /// <summary>
    /// Lobby search page cache, tied to the owner key and the unscaled time it was stored.
    /// </summary>
    private GuildSearchPage lobbyPage;
    private string lobbyPageAccount;
    private float lobbyPageAt;
    private float nextLobbyPrefetch;
    private bool lobbyPrefetching;
    private int transientRefreshRetries;
/// <summary>
/// A boss command is the ledger's pending command when its endpoint is one GuildBossWire
/// recognizes.
/// </summary>
public bool HasPendingBossCommand {
        get { return ledger.Pending != null && GuildBossWire.IsCommand(ledger.Pending.Endpoint); }
    }
    public GuildCommandLedger.Command PendingBossCommand { get { return HasPendingBossCommand ? ledger.Pending : null; } }
    public bool CanRetryBoss { get { return HasPendingBossCommand && !refreshing && !ledger.InFlight; } }

    /// <summary>
    /// Rejects at once without an account, for a non-boss endpoint or while economy recovery is
    /// corrupt. If the ledger is unsynced, or a battle submit arrives during a refresh, and nothing
    /// is pending or in flight, it refreshes first and re-enters with a copied payload.
    /// </summary>
    public void SendBossCommand(string endpoint, Dictionary<string, object> payload, Action<bool, string> done) {
        if (!EnsureAccount() || !GuildBossWire.IsCommand(endpoint) || EconomyRecoveryCorrupt) {
            done?.Invoke(false, "BOSS_RECOVERY_UNAVAILABLE");
            return;
        }
        if (!ledger.Synced || (refreshing && endpoint == "submitGuildBossBattle")) {
            if (ledger.Pending == null && !ledger.InFlight) {
                string account = ledgerAccount;
                Dictionary<string, object> waitingPayload = GuildCommandPayload.Copy(payload ?? new Dictionary<string, object>());
                Refresh((ok, error) => {
                    // The continuation is dropped if the manager was destroyed or the owner
                    // changed during the refresh.
                    if (this == null || account != ledgerAccount) return;
                    if (ok) SendBossCommand(endpoint, waitingPayload, done);
                    else done?.Invoke(false, error);
                });
                return;
            }
        }
        // Reports busy while a read or send runs, while the ledger is still unsynced, or when a
        // different command is pending; an identical pending intent passes on to Begin.
        if (refreshing || ledger.InFlight || !ledger.Synced ||
            (ledger.Pending != null && !ledger.IsPendingIntent(endpoint, payload))) {
            done?.Invoke(false, "BOSS_BUSY");
            return;
        }
        // Begin can still refuse and return null, which is reported as busy.
        GuildCommandLedger.Command command = ledger.Begin(endpoint, payload);
        if (command == null) done?.Invoke(false, "BOSS_BUSY");
        else DispatchBoss(command, done);
    }

    public void RetryBossCommand(Action<bool, string> done) {
        if (!EnsureAccount() || !CanRetryBoss) {
            done?.Invoke(false, "BOSS_BUSY");
            return;
        }
        // ResumePending returns the command left pending so the same identity is sent again.
        DispatchBoss(ledger.ResumePending(), done);
    }

    /// <summary>
    /// For a failed result or any endpoint other than startGuildBossBattle, callers get the ok flag
    /// and the result code, or BOSS_PENDING when no result came back. A successful start is
    /// reported at once only if local state and the boss journal already show this command;
    /// otherwise a refresh runs and success depends on the match afterwards.
    /// </summary>
    private void DispatchBoss(GuildCommandLedger.Command command, Action<bool, string> done) {
        string account = ledgerAccount;
        Dispatch(command, (result, message) => {
            if (result?.Ok != true || command.Endpoint != "startGuildBossBattle") {
                done?.Invoke(result?.Ok == true, result == null ? "BOSS_PENDING" : result.Ok ? null : result.Code);
                return;
            }
            if (HasMatchingBossStartGrowth(command, result)) {
                done?.Invoke(true, null);
                // A background read follows the immediate success, skipped when the owner changed
                // in between.
                if (this != null && EnsureAccount() && account == ledgerAccount) Refresh();
                return;
            }
            Refresh((ok, error) => {
                if (this == null || !EnsureAccount() || account != ledgerAccount) return;
                bool started = ok && HasMatchingBossStartGrowth(command, result);
                done?.Invoke(started, started ? null : "BOSS_RECOVERY_UNAVAILABLE");
            });
        });
    }

    /// <summary>
    /// True only when the cache is still fresh, the player is in a growth-enabled guild, and the
    /// boss journal's session belongs to the same guild and epoch with a start command carrying
    /// this command's id, sequence and epoch; the result's epoch must match too. Dispatch also uses
    /// it to skip a resync after a start.
    /// </summary>
    private bool HasMatchingBossStartGrowth(GuildCommandLedger.Command command, GuildCommandResult result) {
        if (command.Endpoint != "startGuildBossBattle" || result == null || !result.Ok || !stateCache.Observe(Now)) {
            return false;
        }
        GuildMyState state = State;
        GuildBossSession session = Singleton<GuildBossManager>.HasInstance
            ? Singleton<GuildBossManager>.Instance.Journal?.Session : null;
        return state != null && state.Enabled && state.HasGrowthState && state.InGuild && session != null
            && state.Guild.GuildId == session.GuildId && state.MembershipEpoch == command.ExpectedEpoch
            && result.MembershipEpoch == command.ExpectedEpoch && session.MembershipEpoch == command.ExpectedEpoch
            && session.StartCommand.CommandId == command.CommandId
            && session.StartCommand.CommandSeq == command.CommandSeq
            && session.StartCommand.ExpectedEpoch == command.ExpectedEpoch;
    }

    public event Action<GuildMyState> StateChanged;
    public GuildMyState State { get { return stateCache.State; } }
    public string StorageGeneration { get { return ledger.StorageGeneration; } }
    public bool StorageScopeKnown { get { return storageScopeValidated; } }
    /// <summary>
    /// A shop id counts as a gift only while the current state shows the player in a guild.
    /// </summary>
    public bool IsGiftProduct(int shopTableId) {
        return State != null && State.InGuild && State.GiftShopIds.Contains(shopTableId);
    }
    /// <summary>
    /// Reading it runs EnsureFreshness, which can switch owner or age the cache and so raise
    /// pending events.
    /// </summary>
    public bool HasFreshState { get { EnsureFreshness(); return stateCache.IsFresh; } }
    public bool HasFreshStateSinceLastCommand {
        get { return HasFreshState && stateCache.AppliedSinceLastCommand; }
    }
    /// <summary>
    /// Attendance is retryable only when the pending command is exactly the plain attend intent and
    /// nothing else runs.
    /// </summary>
    public bool CanRetryAttendance {
        get { return !refreshing && !ledger.InFlight && ledger.IsPendingIntent("guildMemberCommand", AttendancePayload); }
    }
    /// <summary>
    /// Busy covers a pending command or a read; HasPendingGuildCommand covers a pending or
    /// in-flight command but not reads.
    /// </summary>
    public bool Busy { get { return ledger.Pending != null || refreshing; } }
    public bool HasPendingGuildCommand { get { return ledger.Pending != null || ledger.InFlight; } }
    public long EconomyReadVersion { get { EnsureAccount(); return stateCache.ReadVersion; } }
    public long CommandSequence { get { EnsureAccount(); return ledger.LastCommandSeq; } }
    public bool HasPendingEconomyCommand {
        get { return ledger.Pending != null && GuildEconomyPending.IsEconomic(ledger.Pending.Endpoint); }
    }
    public bool EconomyCommandInFlight { get { return HasPendingEconomyCommand && ledger.InFlight; } }
    public bool CanRetryEconomy {
        get { return HasPendingEconomyCommand && !ledger.InFlight && !refreshing; }
    }
    /// <summary>
    /// Set from GuildEconomyPending.Load on each owner change; while true, Send and the economy,
    /// boss and ranking entry points refuse to start commands.
    /// </summary>
    public bool EconomyRecoveryCorrupt { get; private set; }

    private double Now { get { return clock(); } }

    /// <summary>
    /// Any exception while looking up the default Firebase app yields null, which then fails every
    /// project comparison.
    /// </summary>
    private static string ReadEntryProject() {
        try {
            return Firebase.FirebaseApp.GetInstance(Firebase.FirebaseApp.DefaultName)?.Options.ProjectId;
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// Popup types outside the guild set always pass; guild popups need CanShowEntry.
    /// </summary>
    public static bool CanOpenPopup(Type popupType) {
        return !GuildPopupTypes.Contains(popupType) || CanShowEntry();
    }

    /// <summary>
    /// Requires the data manager, a matching project, a lock-info entry for the Guild main
    /// category, and that category to be unlocked.
    /// </summary>
    public static bool CanShowEntry() {
        // Fail closed before Firebase/Data initialize.
        if (!Singleton<DataManager>.HasInstance || entryProjectReader() != FirebaseProjectId) return false;
        return Singleton<DataManager>.Instance.GetContentsLockInfo(
                Chart.ContentsCategory.Guild, Chart.ContentsSubCategory.Main) != null
            && Singleton<DataManager>.Instance.CheckUnlock(
                Chart.ContentsCategory.Guild, Chart.ContentsSubCategory.Main);
    }

    /// <summary>
    /// With a known state only the lobby page is prefetched; without one a read starts at most once
    /// per backoff period and, if it succeeds, prefetches the lobby page.
    /// </summary>
    public void Prefetch() {
        if (!EnsureAccount()) return;
        if (State != null) {
            PrefetchLobbyPage();
            return;
        }
        if (Busy || ledger.InFlight || Time.unscaledTime < nextPrefetch) return;
        nextPrefetch = Time.unscaledTime + PrefetchRetrySeconds;
        Refresh((ok, _) => {
            if (ok) PrefetchLobbyPage();
        });
    }

    /// <summary>
    /// Returns the page only for the owner that stored it and for 1800 seconds: stored at unscaled
    /// time 100, it is returned up to just before 1900 and null from 1900 on.
    /// </summary>
    public GuildSearchPage CachedLobbyPage {
        get {
            if (lobbyPage == null || lobbyPageAccount == null || lobbyPageAccount != ledgerAccount
                || Time.unscaledTime - lobbyPageAt >= LobbyPageTtlSeconds) {
                return null;
            }
            return lobbyPage;
        }
    }

    /// <summary>
    /// A null page is ignored, so a failed search leaves any earlier page in place.
    /// </summary>
    public void StoreLobbyPage(GuildSearchPage page) {
        if (page == null || ledgerAccount == null) return;
        lobbyPage = page;
        lobbyPageAccount = ledgerAccount;
        lobbyPageAt = Time.unscaledTime;
    }

    /// <summary>
    /// Runs only for an enabled player outside a guild, and not while lobbyPageAccount equals the
    /// current owner key; lobbyPrefetching blocks overlapping searches and is cleared in the
    /// callback whatever the result.
    /// </summary>
    private void PrefetchLobbyPage() {
        if (lobbyPrefetching || State == null || State.InGuild || !State.Enabled) return;
        if (lobbyPageAccount == ledgerAccount || Time.unscaledTime < nextLobbyPrefetch) return;
        nextLobbyPrefetch = Time.unscaledTime + PrefetchRetrySeconds;
        lobbyPrefetching = true;
        Search(string.Empty, null, (page, _) => {
            lobbyPrefetching = false;
            StoreLobbyPage(page);
        });
    }

    /// <summary>
    /// Shows a loading popup, settles any pending command and reads state before opening, unless a
    /// known state with no pending or in-flight command allows opening at once.
    /// </summary>
    public void OpenEntry() {
        if (!CanShowEntry()) return;
        // A known membership state opens immediately and is refreshed when it
        // is older than the open threshold. Otherwise settle and read first.
        if (EnsureAccount() && State != null && ledger.Pending == null && !ledger.InFlight) {
            ShowEntry(true, null);
            // Opens from cached state and reads again only when the fast-path delay for 30 seconds
            // has run out.
            RefreshIfOlderThan(30d);
            return;
        }
        Singleton<PopupManager>.Instance.Loading(GuildText.Get("Lobby/Searching"), false, 2f);
        SettlePending((settled, settleError) => {
            if (!settled) {
                Singleton<PopupManager>.Instance.CloseLoading();
                Singleton<PopupManager>.Instance.SimpleMessage(settleError);
                return;
            }
            Refresh((ok, error) => {
                Singleton<PopupManager>.Instance.CloseLoading();
                ShowEntry(ok, error);
            });
        });
    }

    /// <summary>
    /// Rechecks CanShowEntry because it runs after asynchronous work. A member opens the guild
    /// popup even when the service is disabled; a disabled non-member gets SERVICE_DISABLED instead
    /// of the lobby.
    /// </summary>
    private void ShowEntry(bool ok, string error) {
        if (!CanShowEntry()) return;
        if (!ok) {
            Singleton<PopupManager>.Instance.SimpleMessage(error);
            return;
        }
        if (!State.Enabled && !State.InGuild) {
            Singleton<PopupManager>.Instance.SimpleMessage(GuildText.Error("SERVICE_DISABLED"));
            return;
        }
        if (State.InGuild) Singleton<PopupManager>.Instance.OpenUnique<PopupGuild>();
        else Singleton<PopupManager>.Instance.OpenUnique<PopupGuildLobby>();
    }

    /// <summary>
    /// Returns (null, -1) while a Firebase singleton is missing, user data is incomplete, an
    /// account transition is running or the project differs; EnsureAccount treats that as no
    /// account.
    /// </summary>
    private static (string Uid, int Generation) ReadRuntimeAccount() {
        if (!Singleton<FirebaseAuthManager>.HasInstance ||
            !Singleton<FirebaseUserDataManager>.HasInstance ||
            !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData ||
            Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress ||
            ReadEntryProject() != FirebaseProjectId) {
            return (null, -1);
        }
        return (Singleton<FirebaseAuthManager>.Instance.UserId,
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration);
    }

    public Interaction CaptureInteraction() {
        // Null unless the account exists, state is fresh and the player is in a guild.
        if (!EnsureAccount() || !HasFreshState || State?.InGuild != true) return null;
        return new Interaction {
            Account = ledgerAccount, GuildId = State.Guild.GuildId,
            Epoch = State.MembershipEpoch, ReadVersion = stateCache.ReadVersion
        };
    }

    public bool IsInteractionOwner(Interaction interaction) {
        return interaction != null && EnsureAccount() && interaction.Account == ledgerAccount
            && State?.Guild?.GuildId == interaction.GuildId
            && State.MembershipEpoch == interaction.Epoch;
    }

    public bool IsInteractionCurrent(Interaction interaction) {
        return IsInteractionOwner(interaction) && HasFreshState
               && stateCache.ReadVersion == interaction.ReadVersion;
    }

    /// <summary>
    /// Retry is offered only for a pending guildMemberCommand whose op is updateSettings, owned by
    /// the same interaction, with no read or send running.
    /// </summary>
    public bool CanRetrySettings(Interaction interaction) {
        if (!IsInteractionOwner(interaction) || refreshing || ledger.InFlight) return false;
        object op;
        return ledger.Pending?.Endpoint == "guildMemberCommand"
            && ledger.Pending.Payload.TryGetValue("op", out op) && op as string == "updateSettings";
    }

    /// <summary>
    /// Success waits for a refresh before reporting; a rejection reports the mapped code and
    /// triggers a read when that code requires resync.
    /// </summary>
    public void RetrySettings(Interaction interaction, Action<bool, string> done) {
        if (!CanRetrySettings(interaction)) {
            done?.Invoke(false, GuildText.Get("Error/Busy"));
            return;
        }
        Dispatch(ledger.ResumePending(), (result, message) => {
            if (result == null) done?.Invoke(false, message);
            else if (result.Ok) Refresh((_, __) => done?.Invoke(true, null));
            else {
                done?.Invoke(false, GuildText.Error(result.Code));
                RefreshIfStale(result.Code);
            }
        });
    }

    /// <summary>
    /// Normalizes an empty uid or negative generation to (null, -1). Any ordinal difference in uid
    /// or a different generation is an owner change: the fast-path read, ledger, uncertain set,
    /// waiters and poll schedule are dropped and the cache is pointed at the new key. For a real
    /// uid a persisted economic command is reloaded and, if restored, marked uncertain. Returns
    /// whether an account exists.
    /// </summary>
    private bool EnsureAccount() {
        (string Uid, int Generation) account = accountReader();
        string uid = account.Uid;
        int generation = account.Generation;
        if (string.IsNullOrEmpty(uid) || generation < 0) {
            uid = null;
            generation = -1;
        }
        if (!string.Equals(uid, accountUid, StringComparison.Ordinal) || generation != accountGeneration) {
            InvalidateRecentRead();
            accountUid = uid;
            accountGeneration = generation;
            ledger.Reset();
            storageScopeValidated = false;
            initialReadMetadataValid = false;
            uncertainCommands.Clear();
            // The key joins uid and generation, so the same uid with a new data generation is a
            // separate owner.
            ledgerAccount = uid == null ? null : uid + "#" + generation;
            stateCache.SetAccount(ledgerAccount);
            EconomyRecoveryCorrupt = false;
            if (uid != null) {
                bool corrupt;
                GuildCommandLedger.Command recovered = GuildEconomyPending.Load(uid, out corrupt);
                EconomyRecoveryCorrupt = corrupt;
                // A restored command is added to the uncertain set so Dispatch accepts only a
                // terminal result with sequence metadata for it.
                if (recovered != null && ledger.RestorePending(recovered)) uncertainCommands.Add(recovered);
                stateCache.SetStorageGeneration(ledger.StorageGeneration);
            }
            refreshing = refreshQueued = false;
            activeRefreshRequest = 0;
            // Waiters from the previous owner are discarded without being called.
            refreshWaiters.Clear();
            nextPrefetch = 0f;
            nextPoll = 0;
            resetRefreshRequestedFor = 0;
            // Makes Update publish the switched cache's state on the next frame.
            ObserveStateRevision();
        }
        return uid != null;
    }

    public void EnsureFreshness() {
        EnsureAccount();
        // Observing with the current clock lets the cache age its state, which may bump the
        // revisions checked next.
        stateCache.Observe(Now);
        ObserveStateRevision();
    }

    public double GetPassiveStat(Chart.Stat stat) {
        EnsureAccount();
        double value = stateCache.GetStat(stat, Now);
        ObserveStateRevision();
        return value;
    }

    /// <summary>
    /// A buff revision change invalidates StatusManager at once but defers the level-up recompute
    /// to Update, where the required managers are checked.
    /// </summary>
    private void ObserveStateRevision() {
        if (observedStateRevision != stateCache.Revision) {
            observedStateRevision = stateCache.Revision;
            notifyStatePending = true;
        }
        if (observedBuffRevision != stateCache.BuffRevision) {
            observedBuffRevision = stateCache.BuffRevision;
            StatusManager.InvalidateIfPresent();
            refreshStatsPending = true;
        }
    }

    /// <summary>
    /// Each frame: publish state changes, reapply guild stats, resume a boss result, then, when
    /// idle, prefetch, handle a passed reset time, or poll.
    /// </summary>
    private void Update() {
        EnsureFreshness();
        if (notifyStatePending) {
            notifyStatePending = false;
            StateChanged?.Invoke(State);
        }
        // The stat flag stays set until the title screen is gone and player data is loaded, then
        // CompleteLevelup applies the changed guild stats.
        if (refreshStatsPending && accountUid != null && !Singleton<TitleManager>.HasInstance
            && Singleton<DataManager>.HasInstance && Singleton<StatusManager>.HasInstance
            && Singleton<FirebaseUserDataManager>.HasInstance
            && Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData
            && !Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress
            && Singleton<DataManager>.Instance.HasUserData("PlayerData")) {
            refreshStatsPending = false;
            // Apply the changed guild stats through the normal level-up pipeline.
            Singleton<DataManager>.Instance.CompleteLevelup();
        }
        if (accountUid != null && ledger.Pending?.Endpoint == "submitGuildBossBattle"
            && !Singleton<GuildBossManager>.HasInstance) {
            // Resume a pending boss result once its manager is available again.
            Singleton<GuildBossManager>.Instance.ResumePendingResult();
        }
        // No background reads while a command is pending or in flight, a read runs, or there is no
        // account.
        if (accountUid == null || Busy || ledger.InFlight) return;
        if (State == null) {
            if (CanShowEntry()) Prefetch();
            return;
        }
        // A player outside any guild with no open applications is not polled.
        if (!State.InGuild && State.MyApplications.Count == 0) return;
        if (State.InGuild && HasFreshState && !Singleton<TitleManager>.HasInstance
            && CanShowEntry()) {
            Singleton<GuildEconomyManager>.Instance.Prefetch();
        }
        // ResetAt is compared with the UTC time in Unix milliseconds; with ResetAt 1000 and now
        // 1001 a read starts and resetRefreshRequestedFor becomes 1000, so later frames skip until
        // ResetAt changes.
        if (State.ResetAt > 0 && State.ResetAt != resetRefreshRequestedFor) {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now >= State.ResetAt) {
                resetRefreshRequestedFor = State.ResetAt;
                Refresh();
                return;
            }
        }
        // Regular poll once the time set by the last read dispatch has passed.
        if (Now >= nextPoll) Refresh();
    }

    /// <summary>
    /// Completes with true without reading while the fast-path delay is positive; otherwise joins
    /// or starts a read.
    /// </summary>
    public void RefreshIfOlderThan(double maxAgeSeconds, Action<bool, string> done = null) {
        EnsureFreshness();
        if (GetAuthoritativeRefreshDelay(maxAgeSeconds) > 0d) {
            done?.Invoke(true, null);
        } else {
            Refresh(done);
        }
    }

    // Returns the remaining fresh-TTL, or 0 when a bounded authoritative read
    // must be issued now. Cached-but-stale State is never reported as current.
    public double GetAuthoritativeRefreshDelay(double maxAgeSeconds) {
        (string Uid, int Generation) account = accountReader();
        // The account is read directly rather than through EnsureAccount, so this query never
        // resets state; a changed account just fails the comparison and yields 0.
        double now = Now;
        // maxAge must be finite, positive and at most 300, and every identity recorded by
        // RememberRecentRead must still match the live ledger, cache and state, with no read,
        // queued read, command or corrupt recovery outstanding.
        bool valid = !double.IsNaN(maxAgeSeconds) && !double.IsInfinity(maxAgeSeconds)
            && maxAgeSeconds > 0d && maxAgeSeconds <= PollSeconds && !double.IsNaN(now)
            && !double.IsInfinity(now) && now >= recentReadStartedAt
            && account.Uid == accountUid && account.Generation == accountGeneration
            && !string.IsNullOrEmpty(account.Uid) && !refreshing && !refreshQueued
            && ledger.Pending == null && !ledger.InFlight && !stateCache.CommandInFlight
            && !EconomyRecoveryCorrupt && storageScopeValidated && stateCache.IsFresh
            && recentReadState != null && ReferenceEquals(State, recentReadState)
            && State.Ready && State.Enabled && State.HasGrowthState && State.InGuild
            && ledgerAccount == recentReadAccount
            && ledger.StorageGeneration == recentReadGeneration
            && State.StorageGeneration == recentReadGeneration
            && GuildStorageScope.Valid(recentReadGeneration)
            && State.Guild.GuildId == recentReadGuild
            && State.MembershipEpoch == recentReadEpoch
            && stateCache.ReadVersion == recentReadVersion
            && ledger.LastCommandSeq == recentReadSequence;
        // Example: read dispatched at 100, maxAge 30 and now 120 give 10; at now 135 the result
        // clamps to 0, and maxAge 600 fails validation and gives 0.
        return valid
            ? Math.Max(0d, recentReadStartedAt + Math.Min(maxAgeSeconds, PollSeconds) - now)
            : 0d;
    }

    // Clear the recent-read fast path before a new read, a command or an
    // owner change.
    private void InvalidateRecentRead() {
        recentReadState = null;
        recentReadStartedAt = double.NegativeInfinity;
    }

    // Store only the dispatch instant: immediate reopening is cheap, while a
    // long-lived popup eventually refreshes at the existing five-minute cadence.
    private void RememberRecentRead(GuildMyState state, double dispatchedAt) {
        // Only ready, enabled, in-guild states with growth and a valid storage generation qualify;
        // any other state leaves the fast path cleared, as Refresh invalidated it before dispatch.
        if (state == null || !state.Ready || !state.Enabled || !state.HasGrowthState
            || !state.InGuild || !GuildStorageScope.Valid(state.StorageGeneration)) {
            return;
        }
        recentReadState = state;
        recentReadStartedAt = dispatchedAt;
        recentReadAccount = ledgerAccount;
        recentReadGeneration = state.StorageGeneration;
        recentReadGuild = state.Guild.GuildId;
        recentReadVersion = stateCache.ReadVersion;
        recentReadEpoch = state.MembershipEpoch;
        recentReadSequence = ledger.LastCommandSeq;
    }

    // The flag is also cleared by EnsureAccount on owner transitions, covering
    // reconnect/auth changes that occur between two Unity frames.
    private bool initialReadMetadataValid;

    /// <summary>
    /// Besides a fresh, ready cache, this needs the read's raw JSON to have had typed membership
    /// fields, a validated storage scope, a matching storage generation and no pending, queued or
    /// in-flight work.
    /// </summary>
    public bool InitialStateReady {
        get {
            EnsureFreshness();
            return accountUid != null && initialReadMetadataValid && storageScopeValidated && !refreshing
                && !refreshQueued && ledger.Pending == null && !ledger.InFlight
                && !EconomyRecoveryCorrupt && stateCache.IsFresh && State != null
                && State.Ready && State.HasGrowthState
                && State.StorageGeneration == ledger.StorageGeneration;
        }
    }

    /// <summary>
    /// The finishing callback ignores the refresh's ok flag and derives readiness from
    /// InitialStateReady, also failing when a storage generation known at the start has changed.
    /// </summary>
    public void LoadInitialState(Action<bool, string> done) {
        if (!EnsureAccount()) {
            done?.Invoke(false, GuildText.Get("Error/Connection"));
            return;
        }
        string owner = ledgerAccount;
        string startingStorage = StorageGeneration;
        Action<bool, string> finish = (_, error) => {
            if (this == null || !EnsureAccount() || owner != ledgerAccount) return;
            bool ready = InitialStateReady && (startingStorage == null || startingStorage == StorageGeneration);
            done?.Invoke(ready, ready ? null : error ?? GuildText.Get("Error/Connection"));
        };
        if (ledger.Pending != null && !ledger.InFlight && !refreshing) {
            // Settle a command left pending by an earlier session before this
            // account reads or spends again.
            SettlePending((settled, settleError) => {
                if (!EnsureAccount() || owner != ledgerAccount) return;
                if (settled) Refresh(finish);
                else finish(false, settleError);
            });
        } else {
            Refresh(finish);
        }
    }

    /// <summary>
    /// Joins a running read, queues behind a pending command, or starts a getMyGuild. An accepted
    /// state syncs the ledger, validates the storage scope and may enable the fast path; a rejected
    /// one marks the cache stale and either retries after a delay or fails all waiters.
    /// </summary>
    public void Refresh(Action<bool, string> done = null) {
        if (!EnsureAccount()) {
            done?.Invoke(false, GuildText.Get("Error/Connection"));
            return;
        }
        // The waiter is registered before any early return so a joined or queued read still
        // answers it.
        if (done != null) refreshWaiters.Add(done);
        if (refreshing) {
            return;
        }
        InvalidateRecentRead();
        if (ledger.Pending != null || ledger.InFlight) {
            refreshQueued = true;
            return;
        }
        refreshQueued = false;
        refreshing = true;
        // The next poll is scheduled from the dispatch time, not the response time.
        initialReadMetadataValid = false; double dispatchedAt = Now; nextPoll = dispatchedAt + PollSeconds;
        string account = ledgerAccount;
        long readVersion = stateCache.ReadVersion;
        // The create-charge acknowledgement is captured before the read so ReconcileServer can
        // compare it with what the response shows.
        GuildCreateCharge.Acknowledgement chargeAcknowledgement = GuildCreateCharge.CaptureAcknowledgement(
            accountUid, accountGeneration, ledger.StorageGeneration);
        long request = ++refreshRequestSerial;
        activeRefreshRequest = request;
        transport("getMyGuild", Versioned(), json => {
            // Responses for another owner or a superseded request are ignored.
            if (this == null || account != ledgerAccount || request != activeRefreshRequest) return;
            GuildMyState state = GuildMyState.Parse(json);
            // A different server storage generation resets the ledger and moves the cache;
            // readVersion is re-taken so TryApply compares against the moved cache.
            if (state != null && state.StorageGeneration != ledger.StorageGeneration) {
                ledger.Reset();
                stateCache.SetStorageGeneration(state.StorageGeneration);
                readVersion = stateCache.ReadVersion;
            }
            // The state is rejected when parsing fails, its sequence is behind the ledger, or the
            // cache refuses it.
            if (state == null || state.LastCommandSeq < ledger.LastCommandSeq ||
                !stateCache.TryApply(state, readVersion, Now)) {
                bool monotonicStale = state != null && state.LastCommandSeq < ledger.LastCommandSeq;
                // A race means a parsed state that is behind the ledger, or a cache whose version
                // moved or which started a command during the read.
                bool raced = state != null && (monotonicStale || readVersion != stateCache.ReadVersion ||
                    stateCache.CommandInFlight);
                stateCache.MarkStale();
                ObserveStateRevision();
                // Retrying needs the component enabled to run a coroutine; refreshing is cleared
                // so the later Refresh starts a new request, while waiters stay registered for the
                // eventual FinishRefresh.
                if (raced && transientRefreshRetries < TransientRefreshRetryLimit && isActiveAndEnabled) {
                    transientRefreshRetries++;
                    refreshing = false;
                    activeRefreshRequest = 0;
                    StartCoroutine(RetryRefreshAfter(TransientRefreshDelaySeconds * transientRefreshRetries, account));
                    return;
                }
                transientRefreshRetries = 0;
                FinishRefresh(false, monotonicStale ? GuildText.Get("Error/Busy") : ErrorFrom(json));
                return;
            }
            transientRefreshRetries = 0;
            ledger.Sync(state.LastCommandSeq, state.MembershipEpoch, state.StorageGeneration, state.Ready);
            storageScopeValidated = true;
            // Valid only when the raw JSON has a boolean enabled, a null or object guild, and
            // integer membershipEpoch, membershipVersion and lastCommandSeq whose parsed values
            // are not negative.
            initialReadMetadataValid = json["enabled"]?.Type == JTokenType.Boolean &&
                (json["guild"]?.Type == JTokenType.Null || json["guild"] is JObject) &&
                json["membershipEpoch"]?.Type == JTokenType.Integer && state.MembershipEpoch >= 0 &&
                json["membershipVersion"]?.Type == JTokenType.Integer && state.MembershipVersion >= 0 &&
                json["lastCommandSeq"]?.Type == JTokenType.Integer && state.LastCommandSeq >= 0;
            // ReconcileServer's check compares against this version, so a later read or command
            // makes its decision obsolete.
            long acceptedVersion = stateCache.ReadVersion;
            RememberRecentRead(state, dispatchedAt);
            ObserveStateRevision();
            FinishRefresh(state.Ready, state.Ready ? null : GuildText.Get("Error/Busy"));
            // The first callback tells ReconcileServer whether this exact state is still current;
            // the second requests another read, queued when one is already running.
            GuildCreateCharge.ReconcileServer(accountUid, accountGeneration, state,
                PendingCreateCommandId(), chargeAcknowledgement,
                () => this != null && EnsureAccount() && account == ledgerAccount && ReferenceEquals(State, state) &&
                    stateCache.ReadVersion == acceptedVersion && ledger.StorageGeneration == state.StorageGeneration,
                () => {
                    if (this == null || !EnsureAccount() || account != ledgerAccount ||
                        ledger.StorageGeneration != state.StorageGeneration) return;
                    if (refreshing) refreshQueued = true; else Refresh();
                });
            RunQueuedRefresh();
        }, error => {
            // A transport failure fails every waiter with a connection error and then runs any
            // queued read.
            if (this == null || account != ledgerAccount || request != activeRefreshRequest) return;
            EnsureFreshness();
            FinishRefresh(false, GuildText.Get("Error/Connection"));
            RunQueuedRefresh();
        });
    }

    /// <summary>
    /// Waits in real time, unaffected by timeScale; if the owner changed meanwhile, the retry count
    /// is reset and no read starts.
    /// </summary>
    private IEnumerator RetryRefreshAfter(float seconds, string account) {
        yield return new WaitForSecondsRealtime(seconds);
        if (this == null || account != ledgerAccount) {
            transientRefreshRetries = 0;
            yield break;
        }
        Refresh();
    }

    /// <summary>
    /// Waiters are copied and cleared before being called, so a waiter that calls Refresh registers
    /// for the next read.
    /// </summary>
    private void FinishRefresh(bool ok, string error) {
        refreshing = false;
        activeRefreshRequest = 0;
        Action<bool, string>[] waiters = refreshWaiters.ToArray();
        refreshWaiters.Clear();
        foreach (Action<bool, string> waiter in waiters) waiter(ok, error);
    }

    /// <summary>
    /// Reads the storage scope first when it is unknown. Each attempt takes a number, and a
    /// response is used only if it belongs to the latest attempt for the same owner; a page is
    /// returned only if the read version and storage generation are unchanged and the response is
    /// ready for that generation.
    /// </summary>
    public void Search(string prefix, string cursor, Action<GuildSearchPage, string> done) {
        if (!EnsureAccount()) {
            done?.Invoke(null, GuildText.Get("Error/Connection"));
            return;
        }
        if (!StorageScopeKnown) {
            Refresh((ok, error) => {
                if (ok) Search(prefix, cursor, done);
                else done?.Invoke(null, error);
            });
            return;
        }
        string account = ledgerAccount;
        long readVersion = stateCache.ReadVersion;
        string generation = StorageGeneration;
        var payload = Versioned();
        payload["prefix"] = prefix ?? string.Empty;
        if (!string.IsNullOrEmpty(cursor)) payload["cursor"] = cursor;
        int attempt = 0;
        Action<bool> run = null;
        run = includeSummary => {
            int current = ++attempt;
            // The first attempt asks for a summary; a retry without it removes the key from the
            // shared payload.
            if (includeSummary) payload["includeSummary"] = true; else payload.Remove("includeSummary");
            transport("searchGuilds", payload, json => {
                if (this == null || !EnsureAccount() || account != ledgerAccount || current != attempt) return;
                // Older Functions builds reject the optional request key even
                // though their public response payload is otherwise identical.
                if (includeSummary && json?["ok"]?.Type == JTokenType.Boolean &&
                    !(bool)json["ok"] && (string)json["code"] == "INVALID_REQUEST") {
                    run(false);
                    return;
                }
                // Bumping the counter after handling makes a repeated callback for this attempt
                // fail the current check.
                attempt++;
                GuildSearchPage page = readVersion == stateCache.ReadVersion &&
                    generation == StorageGeneration &&
                    GuildStorageScope.IsReadyResponse(json, generation) ?
                    GuildSearchPage.Parse(json) : null;
                done?.Invoke(page, page == null ? ErrorFrom(json) : null);
            }, error => {
                if (this == null || !EnsureAccount() || account != ledgerAccount || current != attempt) return;
                attempt++;
                done?.Invoke(null, GuildText.Get("Error/Connection"));
            });
        };
        run(true);
    }

    public void Create(string name, string intro, int emblem, Action<bool, string> done) {
        // The emblem is clamped and null text becomes empty before the command is sent.
        Send("createGuild", new Dictionary<string, object> {
            ["name"] = name ?? string.Empty, ["intro"] = intro ?? string.Empty,
            ["emblem"] = GuildContract.ClampEmblem(emblem)
        }, done);
    }

    public void Join(string guildId, Action<bool, string> done) {
        Send("joinGuild", new Dictionary<string, object> { ["guildId"] = guildId ?? string.Empty }, done);
    }

    public void Leave(Action<bool, string> done) {
        Send("leaveGuild", new Dictionary<string, object>(), done);
    }

    /// <summary>
    /// A pending attend command is retried through the server; otherwise attendance needs fresh
    /// in-guild growth state and is applied by the economy manager.
    /// </summary>
    public void Attend(Action<bool, string> done) {
        EnsureFreshness();
        if (CanRetryAttendance) {
            SendMember("attend", done);
        } else if (!HasFreshState || State == null || !State.Enabled || !State.InGuild || !State.HasGrowthState) {
            done?.Invoke(false, GuildText.Error("SERVICE_DISABLED"));
        } else {
            Singleton<GuildEconomyManager>.Instance.AttendLocal(done);
        }
    }

    // Reports a locally applied attendance to the server.
    public void ReportAttendance(Action<bool, string> done) {
        SendMember("attend", done, ("localEconomyClient", true));
    }

    public bool CanRetryAttendanceReport {
        get {
            return !refreshing && !ledger.InFlight && ledger.IsPendingIntent("guildMemberCommand", LocalAttendancePayload);
        }
    }

    public void Apply(string guildId, Action<bool, string> done) {
        SendMember("apply", done, ("guildId", guildId));
    }

    public void CancelApplication(GuildApplication application, Action<bool, string> done) {
        SendMember("cancelApplication", done, ("guildId", application?.GuildId), ("applicationId", application?.ApplicationId));
    }

    public void AcceptApplication(GuildApplication application, Action<bool, string> done) {
        SendMember("acceptApplication", done, ("targetUid", application?.Uid), ("applicationId", application?.ApplicationId));
    }

    public void RejectApplication(GuildApplication application, Action<bool, string> done) {
        SendMember("rejectApplication", done, ("targetUid", application?.Uid), ("applicationId", application?.ApplicationId));
    }

    public void Kick(GuildMember member, Action<bool, string> done) {
        SendMember("kick", done, ("targetUid", member?.Uid), ("expectedTargetEpoch", member?.Epoch ?? 0));
    }

    public void SetRole(GuildMember member, string role, Action<bool, string> done) {
        SendMember("setRole", done, ("targetUid", member?.Uid), ("expectedTargetEpoch", member?.Epoch ?? 0), ("role", role));
    }

    public void TransferMaster(GuildMember member, Action<bool, string> done) {
        SendMember("transferMaster", done, ("targetUid", member?.Uid), ("expectedTargetEpoch", member?.Epoch ?? 0));
    }

    public void UpdateSettings(string intro, string notice, string joinType, int? emblem, Action<bool, string> done) {
        var fields = new List<(string Key, object Value)>();
        if (intro != null) fields.Add(("intro", intro));
        if (notice != null) fields.Add(("notice", notice));
        if (joinType != null) fields.Add(("joinType", joinType));
        if (emblem != null) fields.Add(("emblem", GuildContract.ClampEmblem(emblem)));
        SendMember("updateSettings", done, fields.ToArray());
    }

    /// <summary>
    /// Any null field value stops before sending with Error/Unknown, which is what a null
    /// application or member produces here; expectedTargetEpoch falls back to 0 and is never null.
    /// </summary>
    private void SendMember(string op, Action<bool, string> done, params (string Key, object Value)[] fields) {
        var payload = new Dictionary<string, object> { ["op"] = op };
        foreach ((string key, object value) in fields) {
            if (value == null) {
                done?.Invoke(false, GuildText.Get("Error/Unknown"));
                return;
            }
            payload[key] = value;
        }
        Send("guildMemberCommand", payload, done);
    }

    public bool HasUnresolvedCommand { get { return ledger.Pending != null; } }

    /// <summary>
    /// A null state counts as ready; the version must match and the ledger must be idle.
    /// </summary>
    public bool IsEconomyReadCurrent(long version) {
        return EnsureAccount() && (State?.Ready ?? true) && version == stateCache.ReadVersion &&
            ledger.Pending == null && !ledger.InFlight;
    }

    /// <summary>
    /// Advances the ledger from an economy read only when the read version and epoch match and the
    /// sequence does not go backwards.
    /// </summary>
    public bool SyncEconomyRead(long version, long epoch, long sequence) {
        if (!IsEconomyReadCurrent(version) || State == null || State.MembershipEpoch != epoch ||
            sequence < ledger.LastCommandSeq) return false;
        ledger.Sync(sequence, epoch);
        return true;
    }

    // Capture a copy of the pending economic command before opening its
    // owner popup.
    public GuildCommandLedger.Command CapturePendingEconomyCommand() {
        // Returns a new Command holding the pending command's identity, epoch and a copied
        // payload.
        if (!EnsureAccount() || !HasPendingEconomyCommand) return null;
        GuildCommandLedger.Command command = ledger.Pending;
        return new GuildCommandLedger.Command {
            Endpoint = command.Endpoint, CommandId = command.CommandId,
            CommandSeq = command.CommandSeq, ExpectedEpoch = command.ExpectedEpoch,
            Payload = GuildCommandPayload.Copy(command.Payload)
        };
    }

    /// <summary>
    /// Besides the common busy checks, a shop purchase is refused while earlier shop deliveries
    /// wait, unless a command is already pending, and refused outright when the delivery store
    /// reads as corrupt.
    /// </summary>
    public void SendEconomyCommand(string endpoint, Dictionary<string, object> payload,
                                   Action<bool, string> done, Action<GuildCommandResult> onConfirmed = null) {
        if (!EnsureAccount() || !GuildEconomyPending.IsEconomic(endpoint) || EconomyRecoveryCorrupt) {
            done?.Invoke(false, "ECONOMY_RECOVERY_UNAVAILABLE");
            return;
        }
        if (endpoint == "buyGuildShopItem") {
            // Do not buy again while an earlier shop delivery is still pending.
            bool deliveryCorrupt;
            List<GuildShopDelivery> deliveries = GuildShopDeliveryPending.Load(accountUid, out deliveryCorrupt);
            if (deliveryCorrupt) {
                done?.Invoke(false, "SHOP_DELIVERY_PERSIST_FAILED");
                return;
            } else if (deliveries.Count > 0 && ledger.Pending == null) {
                done?.Invoke(false, "SHOP_DELIVERY_PENDING");
                return;
            }
        }
        // An identical pending intent passes to Begin; a different one or any running work reports
        // ECONOMY_BUSY.
        if (refreshing || ledger.InFlight || !ledger.Synced ||
            (ledger.Pending != null && !ledger.IsPendingIntent(endpoint, payload))) {
            done?.Invoke(false, "ECONOMY_BUSY");
            return;
        }
        GuildCommandLedger.Command command = ledger.Begin(endpoint, payload);
        if (command == null) done?.Invoke(false, "ECONOMY_BUSY");
        else DispatchEconomy(command, done, onConfirmed);
    }

    public void RetryEconomyCommand(Action<bool, string> done, Action<GuildCommandResult> onConfirmed = null) {
        if (!EnsureAccount() || !CanRetryEconomy) {
            done?.Invoke(false, "ECONOMY_BUSY");
            return;
        }
        DispatchEconomy(ledger.ResumePending(), done, onConfirmed);
    }

    /// <summary>
    /// Without a result, archive and delivery persistence failures keep their own codes; other
    /// cases report ECONOMY_PENDING while the ledger still holds a command, else
    /// ECONOMY_REQUEST_FAILED.
    /// </summary>
    private void DispatchEconomy(GuildCommandLedger.Command command, Action<bool, string> done,
                                 Action<GuildCommandResult> onConfirmed = null) {
        string account = ledgerAccount;
        Dispatch(command, (result, message) => {
            if (result == null) done?.Invoke(false,
                message == "ECONOMY_ARCHIVE_FAILED" || message == "SHOP_DELIVERY_PERSIST_FAILED"
                    ? message : ledger.Pending != null ? "ECONOMY_PENDING" : "ECONOMY_REQUEST_FAILED");
            else {
                // Let the owner apply the terminal result before refreshing.
                onConfirmed?.Invoke(result);
                // onConfirmed runs even after an owner change, but the follow-up read and final
                // callback only for the same owner.
                if (this == null || !EnsureAccount() || account != ledgerAccount) return;
                Refresh((_, __) => done?.Invoke(result.Ok, result.Ok ? null : result.Code));
            }
        });
    }

    /// <summary>
    /// Gates run in order: account, recovery state, persistable membership intent, in-flight send,
    /// running read, different pending command, unsynced ledger. The last three wait for a read or
    /// settlement and then re-enter Send.
    /// </summary>
    private void Send(string endpoint, Dictionary<string, object> payload, Action<bool, string> done) {
        if (!EnsureAccount()) {
            done?.Invoke(false, GuildText.Get("Error/Connection"));
            return;
        }
        if (EconomyRecoveryCorrupt) {
            done?.Invoke(false, GuildText.Get("Error/Connection"));
            return;
        }
        // Membership commands are refused when their intent cannot be persisted for this account.
        if (GuildCommandPayload.IsMembership(endpoint) &&
            !GuildEconomyPending.CanPersistIntent(accountUid, endpoint, payload)) {
            done?.Invoke(false, GuildText.Error("INVALID_REQUEST"));
            return;
        }
        if (ledger.InFlight) {
            done?.Invoke(false, GuildText.Get("Error/Busy"));
            return;
        }
        if (refreshing) {
            Refresh((ok, message) => {
                if (ok) Send(endpoint, payload, done);
                else done?.Invoke(false, message);
            });
            return;
        }
        // A different pending command is settled first so only one command identity is ever
        // outstanding.
        if (ledger.Pending != null && !ledger.IsPendingIntent(endpoint, payload)) {
            SettlePending((ok, message) => {
                if (ok) Send(endpoint, payload, done);
                else done?.Invoke(false, message);
            });
            return;
        }
        if (ledger.Pending == null && !ledger.Synced) {
            // Refresh already owns bounded busy retries. Starting more nested
            // retries here would generate unrelated server traffic.
            Refresh((ok, message) => {
                if (ok) Send(endpoint, payload, done);
                else done?.Invoke(false, message);
            });
            return;
        }
        GuildCommandLedger.Command command = ledger.Begin(endpoint, payload);
        if (command == null) {
            done?.Invoke(false, GuildText.Get("Error/Busy"));
            return;
        }
        // Success waits for a refresh before reporting; a rejection reports the mapped code and
        // reads again when the code requires resync.
        Dispatch(command, (result, message) => {
            if (result == null) {
                done?.Invoke(false, message);
            } else if (!result.Ok) {
                done?.Invoke(false, GuildText.Error(result.Code));
                RefreshIfStale(result.Code);
            } else {
                Refresh((_, __) => done?.Invoke(true, null));
            }
        });
    }

    /// <summary>
    /// Resends the pending command if there is one. Any result, including a rejection, counts as
    /// settled; only a missing result, meaning the outcome is still unknown, fails.
    /// </summary>
    private void SettlePending(Action<bool, string> done) {
        if (!EnsureAccount()) {
            done?.Invoke(false, GuildText.Get("Error/Connection"));
            return;
        }
        if (ledger.InFlight) {
            done?.Invoke(false, GuildText.Get("Error/Busy"));
            return;
        }
        if (refreshing) {
            Refresh((ok, message) => {
                if (ok) SettlePending(done);
                else done?.Invoke(false, message);
            });
            return;
        }
        GuildCommandLedger.Command command = ledger.ResumePending();
        if (command == null) {
            done?.Invoke(true, null);
            return;
        }
        Dispatch(command, (result, message) => {
            if (result == null) done?.Invoke(false, message);
            else {
                if (!result.Ok) RefreshIfStale(result.Code);
                done?.Invoke(true, null);
            }
        });
    }

    /// <summary>
    /// Uses the pending create command, or else the create id that GuildEconomyPending kept
    /// quarantined for this account.
    /// </summary>
    private string PendingCreateCommandId() {
        return ledger.Pending?.Endpoint == "createGuild" ? ledger.Pending.CommandId
            : GuildEconomyPending.QuarantinedCreateCommandId(accountUid);
    }

    /// <summary>
    /// Sends one command through up to four stages: storage scope validation, create and durability
    /// preconditions, the chat pause, and the endpoint call. Each asynchronous step rechecks owner,
    /// pending command and read version, and every outcome other than a confirmed terminal result
    /// keeps the command pending as uncertain.
    /// </summary>
    private void Dispatch(GuildCommandLedger.Command command, Action<GuildCommandResult, string> done) {
        InvalidateRecentRead();
        string account = ledgerAccount;
        if (!storageScopeValidated) {
            // Never write against a storage generation loaded from a pending
            // command or cache. Refresh first, then send only the exact same
            // command identity if its owner/storage scope is still current.
            transport("getMyGuild", Versioned(), json => {
                // The validation response is ignored when the owner changed or another command
                // became pending.
                if (this == null || !EnsureAccount() || account != ledgerAccount || ledger.Pending != command) return;
                string generation;
                // Only contract version 1 with ok true and a readable generation validates the
                // scope; a different generation moves the command to it first.
                if ((int?)json?["contractVersion"] == 1 && json["ok"]?.Type == JTokenType.Boolean &&
                    (bool)json["ok"] && GuildStorageScope.TryReadGeneration(json, out generation)) {
                    if (generation != command.StorageGeneration) {
                        QuarantineCommand(command, generation, done);
                        return;
                    }
                    storageScopeValidated = true;
                    Dispatch(command, done);
                } else {
                    ledger.Unresolved(command);
                    done?.Invoke(null, GuildText.Get("Error/Connection"));
                }
            }, error => {
                if (this == null || !EnsureAccount() || account != ledgerAccount || ledger.Pending != command) return;
                ledger.Unresolved(command);
                done?.Invoke(null, GuildText.Get("Error/Connection"));
            });
            return;
        }
        // A create with a known generation and not already uncertain is abandoned unless the state
        // advertises the create-charge protocol.
        if (command.Endpoint == "createGuild" && command.StorageGeneration != null &&
            !uncertainCommands.Contains(command) && State?.HasCreateChargeProtocol != true) {
            // A command already marked uncertain may still resume for reconciliation.
            ledger.Abandon(command);
            done?.Invoke(null, GuildText.Get("Error/Busy"));
            return;
        }
        // A fresh create must already hold, or now obtain, a gem reservation for its command id.
        if (command.Endpoint == "createGuild" && !uncertainCommands.Contains(command) &&
            !GuildCreateCharge.IsReservedFor(accountUid, command.CommandId) &&
            !GuildCreateCharge.Reserve(accountUid, command.CommandId, command.StorageGeneration)) {
            // The creation cost can no longer be reserved before the first send.
            ledger.Abandon(command);
            done?.Invoke(null, GuildText.Error("INSUFFICIENT_GEMS"));
            return;
        }
        // Durable endpoints are persisted before anything is sent; if that fails, nothing is sent
        // and the command stays unresolved.
        if (GuildEconomyPending.IsDurable(command.Endpoint)) {
            if (!GuildEconomyPending.Save(accountUid, command)) {
                ledger.Unresolved(command);
                done?.Invoke(null, "ECONOMY_PERSIST_FAILED");
                return;
            }
        }
        // commandVersion lets every later callback detect a read or owner change that happened
        // while the command was out.
        stateCache.BeginCommand();
        long commandVersion = stateCache.ReadVersion;
        try {
            // An exception from pausing chat leaves the command uncertain and ends the cache's
            // command phase.
            if (Singleton<GuildChatManager>.HasInstance) Singleton<GuildChatManager>.Instance.PauseForGuildCommand();
        } catch (Exception) {
            uncertainCommands.Add(command);
            ledger.Unresolved(command);
            stateCache.EndCommand(true);
            ObserveStateRevision();
            done?.Invoke(null, GuildText.Get("Error/Connection"));
            return;
        }
        // The pause call may run other code, so owner, pending command and read version are
        // checked again before sending.
        if (this == null || !EnsureAccount() || account != ledgerAccount || command != ledger.Pending || commandVersion != stateCache.ReadVersion) return;
        transport(command.Endpoint, command.ToRequest(), json => {
            if (this == null || !EnsureAccount() || account != ledgerAccount || commandVersion != stateCache.ReadVersion) return;
            GuildCommandResult result;
            try { result = GuildCommandResult.Parse(json); } catch (Exception) { result = null; }
            // A non-terminal STORAGE_GENERATION_CHANGED naming this exact command moves it to the
            // new generation instead of failing it.
            if (result != null && !result.Ok && !result.Terminal &&
                result.Code == "STORAGE_GENERATION_CHANGED" && result.StorageGeneration != null &&
                result.StorageGeneration != command.StorageGeneration &&
                result.CommandId == command.CommandId && result.CommandSeq == command.CommandSeq) {
                // Preserve the exact command and resend the same identity once
                // the replacement generation is confirmed.
                QuarantineCommand(command, result.StorageGeneration, done);
                return;
            }
            // A terminal result without lastCommandSeq cannot settle a command that is already
            // uncertain.
            if (result != null && result.Terminal && !result.LastCommandSeq.HasValue && uncertainCommands.Contains(command)) {
                // An uncertain command needs terminal command metadata to settle.
                result = null;
            }
            if (result != null && !HasMatchingCommandIdentity(command, result, json)) {
                result = null;
            }
            // A matched non-terminal result leaves the command pending and uncertain and reports
            // busy.
            if (result != null && !result.Terminal) {
                uncertainCommands.Add(command);
                ledger.Unresolved(command);
                stateCache.EndCommand(true);
                ObserveStateRevision();
                done?.Invoke(null, GuildText.Get("Error/Busy"));
                RunQueuedRefresh();
                return;
            }
            // Boss, ranking and ticket shop responses must pass their wire checks; a failure is
            // treated as an unknown outcome.
            if (result != null && GuildBossWire.IsCommand(command.Endpoint) &&
                !Singleton<GuildBossManager>.Instance.AcceptCommandResponse(command, json)) {
                // Invalid boss wire metadata follows the uncertain-result path
                // below: retain the exact intent and let server lookup settle it.
                result = null;
            }
            if (result != null && GuildRankingWire.IsCommand(command.Endpoint) &&
                !GuildRankingWire.ValidClaimResponse(command, json)) {
                result = null;
            }
            if (result != null && command.Endpoint == "buyGuildBossTicket" &&
                !GuildTicketShopWire.ValidResponse(command, json)) {
                result = null;
            }
            // Unknown outcome: the command stays pending and uncertain, the cache leaves its
            // command phase needing a resync, and any queued read runs.
            if (result == null) {
                uncertainCommands.Add(command);
                ledger.Unresolved(command);
                stateCache.EndCommand(true);
                ObserveStateRevision();
                done?.Invoke(null, GuildText.Get("Error/Connection"));
                RunQueuedRefresh();
                return;
            }
            // A response for a command that is no longer pending changes nothing.
            if (command != ledger.Pending) return;
            // A successful purchase must carry a delivery that is persisted before the command
            // completes; otherwise both stay pending.
            if (command.Endpoint == "buyGuildShopItem" && result.Ok) {
                // Persist the sealed receipt before marking the economy command
                // complete. If archival fails, keep both records pending.
                if (result.ShopDelivery == null || !persistShopDelivery(accountUid, result.ShopDelivery)) {
                    uncertainCommands.Add(command);
                    ledger.Unresolved(command);
                    stateCache.EndCommand(true);
                    ObserveStateRevision();
                    done?.Invoke(null, "SHOP_DELIVERY_PERSIST_FAILED");
                    RunQueuedRefresh();
                    return;
                }
            }
            // An expired durable command is archived before completing; if archiving fails, it
            // stays pending with ECONOMY_ARCHIVE_FAILED.
            if (GuildEconomyPending.IsDurable(command.Endpoint) &&
                result.Code == "COMMAND_EXPIRED" &&
                !GuildEconomyPending.TryArchiveExpired(accountUid, command)) {
                // Keep the exact payload if archiving fails.
                uncertainCommands.Add(command);
                ledger.Unresolved(command);
                stateCache.EndCommand(true);
                ObserveStateRevision();
                done?.Invoke(null, "ECONOMY_ARCHIVE_FAILED");
                RunQueuedRefresh();
                return;
            }
            // Release only a server-confirmed create reservation.
            bool createConfirmed = command.Endpoint == "createGuild" && result.Ok ||
                command.Endpoint == "createGuild" && result.Code == "COMMAND_EXPIRED" &&
                json["createApplied"]?.Type == JTokenType.Boolean && (bool)json["createApplied"];
            // If the confirmed reservation cannot be recorded, the command stays uncertain and
            // reports ECONOMY_PERSIST_FAILED.
            if (createConfirmed && !GuildCreateCharge.Confirm(accountUid, command.CommandId, command.StorageGeneration)) {
                uncertainCommands.Add(command);
                ledger.Unresolved(command);
                stateCache.EndCommand(true);
                ObserveStateRevision();
                done?.Invoke(null, "ECONOMY_PERSIST_FAILED");
                RunQueuedRefresh();
                return;
            }
            // When the ledger refuses to complete this command, the method stops without further
            // changes.
            if (!ledger.Complete(command, result)) return;
            uncertainCommands.Remove(command);
            // A confirmed create without a generation settles the charge, a confirmed create with
            // one queues an ownership read, and an unconfirmed create releases its reservation.
            if (command.Endpoint == "createGuild") {
                if (createConfirmed && command.StorageGeneration == null) {
                    GuildCreateCharge.Settle(accountUid, command.CommandId, null);
                } else if (createConfirmed) {
                    // Force a fresh ownership read after a confirmed create.
                    refreshQueued = true;
                } else {
                    // Release only the exact pending command's reservation.
                    GuildCreateCharge.Release(accountUid, command.CommandId);
                }
            }
            if (GuildEconomyPending.IsDurable(command.Endpoint)) {
                GuildEconomyPending.Clear(accountUid);
            }
            // Leaving, or a code that ends membership, removes guild buffs from the cache at once.
            if ((command.Endpoint == "leaveGuild" && result.Ok) || GuildCodes.EndsMembership(result.Code)) {
                stateCache.ClearBuffs();
            }
            // Success forces a resync unless it was a boss start already reflected locally; listed
            // codes also force one, and some codes require reading storage scope again.
            bool resync = (result.Ok && !HasMatchingBossStartGrowth(command, result)) ||
                GuildCodes.RequiresResync(result.Code);
            bool refreshStorage = result.Code == "SERVICE_DISABLED" || result.Code == "CLIENT_UPDATE_REQUIRED" ||
                result.Code == "GUILD_NOT_FOUND" || result.Code == "ROUTING_CHANGED";
            stateCache.EndCommand(resync || refreshStorage);
            ObserveStateRevision();
            done?.Invoke(result, null);
            RunQueuedRefresh();
        }, error => {
            // Transport failures for another owner or after the read version moved are ignored.
            if (this == null || !EnsureAccount() || account != ledgerAccount || commandVersion != stateCache.ReadVersion) return;
            // An ambiguous failure, or any failure of an already uncertain command, keeps the
            // command; a definite failure abandons it and releases its create reservation and
            // durable record.
            bool ambiguous = error.Ambiguous || uncertainCommands.Contains(command);
            if (ambiguous) { uncertainCommands.Add(command); ledger.Unresolved(command); }
            else ledger.Abandon(command);
            // Release only when this transport failure cannot have committed the create.
            if (!ambiguous && command.Endpoint == "createGuild") GuildCreateCharge.Release(accountUid, command.CommandId);
            if (!ambiguous && GuildEconomyPending.IsDurable(command.Endpoint)) GuildEconomyPending.Clear(accountUid);
            // These reasons make the cache leave its command phase needing a resync even when the
            // command itself was abandoned.
            bool refreshStorage = error.Reason == "PermissionDenied" || error.Reason == "Unauthenticated" ||
                error.Reason == "FailedPrecondition" || error.Reason == "RESPONSE" || error.Reason == "STORAGE_GENERATION_CHANGED";
            stateCache.EndCommand(ambiguous || refreshStorage);
            ObserveStateRevision();
            done?.Invoke(null, GuildText.Get("Error/Connection"));
            RunQueuedRefresh();
        });
    }

    /// <summary>
    /// The result must name the command's storage generation. Non-terminal results must be
    /// rejections with the exact id and sequence; terminal results without lastCommandSeq must be
    /// rejections naming no command.
    /// </summary>
    private static bool HasMatchingCommandIdentity(GuildCommandLedger.Command command, GuildCommandResult result, JObject json) {
        if (result.StorageGeneration != command.StorageGeneration) return false;
        if (!result.Terminal) {
            // Non-terminal rejections must still name the exact command.
            return !result.Ok && result.CommandId == command.CommandId &&
                   result.CommandSeq == command.CommandSeq;
        }
        if (!result.LastCommandSeq.HasValue) return !result.Ok && json["commandId"] == null && json["commandSeq"] == null;
        try {
            // Any exception while reading the numeric fields through GuildRankingWire.Number makes
            // the identity fail rather than propagate.
            long terminalSequence = GuildRankingWire.Number(json["lastCommandSeq"], 9007199254740991L, 0);
            GuildRankingWire.Number(json["membershipEpoch"], 9007199254740991L, 0);
            // Success also requires the server's last sequence to reach this command: command
            // sequence 7 with lastCommandSeq 6 fails, with 7 or more it passes.
            return json["commandId"]?.Type == JTokenType.String && result.CommandId == command.CommandId &&
                   GuildRankingWire.Number(json["commandSeq"], 9007199254740991L, 1) == command.CommandSeq &&
                   (!result.Ok || terminalSequence >= command.CommandSeq);
        } catch (Exception) {
            return false;
        }
    }

    // Move a pending command to a replacement storage generation and read
    // the new scope before it is sent again.
    private void QuarantineCommand(GuildCommandLedger.Command command, string generation, Action<GuildCommandResult, string> done) {
        // Persist the resume point before resetting the memory ledger.
        if (!GuildEconomyPending.Quarantine(accountUid, command, generation)) {
            ledger.Unresolved(command);
            uncertainCommands.Add(command);
            stateCache.EndCommand(true);
            ObserveStateRevision();
            done?.Invoke(null, "ECONOMY_PERSIST_FAILED");
            return;
        }
        // After persisting, the ledger and uncertain set are cleared and the scope invalidated, so
        // the read below must confirm the new generation before anything is sent again.
        ledger.Reset();
        uncertainCommands.Clear();
        storageScopeValidated = false;
        stateCache.SetStorageGeneration(generation);
        ObserveStateRevision();
        done?.Invoke(null, GuildText.Get("Error/Busy"));
        Refresh();
    }

    /// <summary>
    /// Waits while a command is still in flight; the next command completion calls it again.
    /// </summary>
    private void RunQueuedRefresh() {
        if (refreshQueued && !ledger.InFlight) Refresh();
    }

    private void RefreshIfStale(string code) {
        if (GuildCodes.RequiresResync(code)) Refresh();
    }

    /// <summary>
    /// Every request carries contractVersion 1, which Dispatch also expects back when validating
    /// storage scope.
    /// </summary>
    private static Dictionary<string, object> Versioned() {
        return new Dictionary<string, object> { ["contractVersion"] = 1 };
    }

    /// <summary>
    /// A missing or non-string code maps to Error/Unknown.
    /// </summary>
    private static string ErrorFrom(JObject json) {
        string code = json?["code"]?.Type == JTokenType.String ? (string)json["code"] : null;
        return string.IsNullOrEmpty(code) ? GuildText.Get("Error/Unknown") : GuildText.Error(code);
    }

    protected override void Awake() {
        base.Awake();
        // Only the active singleton at the scene root is kept across scene loads, since Unity's
        // DontDestroyOnLoad applies to root objects.
        if (Application.isPlaying && Instance == this && transform.parent == null) {
            DontDestroyOnLoad(gameObject);
        }
    }

    /// <summary>
    /// Clears owner, ledger and waiters without calling them; callbacks still in flight then fail
    /// their this == null or owner checks.
    /// </summary>
    protected override void OnDestroy() {
        ledgerAccount = accountUid = null;
        accountGeneration = -1;
        activeRefreshRequest = 0;
        refreshing = refreshQueued = false;
        refreshWaiters.Clear();
        ledger.Reset();
        uncertainCommands.Clear();
        stateCache.SetAccount(null);
        StatusManager.InvalidateIfPresent();
        base.OnDestroy();
    }

    /// <summary>
    /// On resume, recheck the account and read again when state exists or the entry can be shown.
    /// </summary>
    private void OnApplicationPause(bool paused) {
        if (paused) return;
        EnsureFreshness();
        if (accountUid != null && (State != null || CanShowEntry())) Refresh();
    }
public bool HasPendingRankingCommand {
        get { return ledger.Pending != null && GuildRankingWire.IsCommand(ledger.Pending.Endpoint); }
    }
    public bool CanRetryRanking { get { return HasPendingRankingCommand && !refreshing && !ledger.InFlight; } }

    /// <summary>
    /// The settlement id must pass GuildRankingWire.Settlement, which is expected to throw on bad
    /// input. An unsynced, idle ledger is refreshed first and the claim re-entered, while any other
    /// running or different pending work reports RANKING_BUSY.
    /// </summary>
    public void SendRankingClaim(string settlementId, Action<bool, string> done) {
        if (!EnsureAccount() || EconomyRecoveryCorrupt) {
            done?.Invoke(false, "RANKING_RECOVERY_UNAVAILABLE");
            return;
        }
        try { GuildRankingWire.Settlement(settlementId); }
        catch (Exception) { done?.Invoke(false, "INVALID_REQUEST"); return; }
        if (!ledger.Synced && ledger.Pending == null && !ledger.InFlight) {
            string account = ledgerAccount;
            Refresh((ok, error) => {
                if (this == null || account != ledgerAccount) return;
                if (ok) SendRankingClaim(settlementId, done); else done?.Invoke(false, error);
            });
            return;
        }
        var payload = new Dictionary<string, object> { ["settlementId"] = settlementId };
        if (refreshing || ledger.InFlight || !ledger.Synced ||
            (ledger.Pending != null && !ledger.IsPendingIntent("claimGuildRankingReward", payload))) {
            done?.Invoke(false, "RANKING_BUSY");
            return;
        }
        GuildCommandLedger.Command command = ledger.Begin("claimGuildRankingReward", payload);
        if (command == null) done?.Invoke(false, "RANKING_BUSY");
        else DispatchRanking(command, done);
    }

    public void RetryRankingClaim(Action<bool, string> done) {
        if (!EnsureAccount() || !CanRetryRanking) { done?.Invoke(false, "RANKING_BUSY"); return; }
        DispatchRanking(ledger.ResumePending(), done);
    }

    /// <summary>
    /// A missing result reports the message, or RANKING_PENDING when there is none; a rejection
    /// reports its code.
    /// </summary>
    private void DispatchRanking(GuildCommandLedger.Command command, Action<bool, string> done) {
        Dispatch(command, (result, message) => {
            done?.Invoke(result?.Ok == true, result == null ? (message ?? "RANKING_PENDING") : result.Ok ? null : result.Code);
        });
    }
}
