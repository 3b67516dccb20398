/*
 * Tracks one account's guild-boss attempts from entry to server settlement. Boss state is read
 * from the server, and a local ticket is spent before a battle starts in BattleManager. Results
 * are reconciled through GuildManager's boss command ledger. A normal entry starts a provisional
 * run at once, sends the start command in the background and later links the run to the server
 * session kept in a persisted GuildBossJournal. A chained entry may begin while the previous
 * frozen result is still being submitted. Timed waits for provisional, entry and submission work
 * advance from Update. Every asynchronous reply is checked against an identity counter, which
 * account changes and journal quarantine increase.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Crow.Guild;
using Newtonsoft.Json.Linq;
using UnityEngine;

public sealed class GuildBossManager : Singleton<GuildBossManager>
{
    /// <summary>
    /// The locally started run whose server start is not yet confirmed, or null. Once linked, it
    /// stays relevant only while its battle is still on screen (see ProvisionalActive).
    /// </summary>
    private ProvisionalRun provisional;
    /// <summary>
    /// Snapshot captured when a run is dispatched. ChainBaselineAllows may reuse it once to admit a
    /// chained entry that follows that run.
    /// </summary>
    private GuildBossSnapshot chainBaseline;
    /// <summary>
    /// Set when a chained entry consumes chainBaseline, so one baseline never admits two chains.
    /// </summary>
    private bool chainBaselineUsed;
    /// <summary>
    /// Bounds how long a chained run may wait for its predecessor to settle. It is also part of the
    /// week margin in ChainWeekOpen.
    /// </summary>
    private const double ChainPredecessorWaitSeconds = 150d;
    private const double ChainWeekMarginSeconds = 60d;
    /// <summary>
    /// Total time a provisional run may spend getting its start command confirmed before it ends
    /// uncounted.
    /// </summary>
    private const double ProvisionalWaitSeconds = 90d;
    private string uid;
    /// <summary>
    /// Incremented on every account change or journal quarantine. Callbacks capture it and compare
    /// it through Owns, so replies for a previous account are dropped.
    /// </summary>
    private long identity;
    /// <summary>
    /// Incremented per refresh and on account reset. Refresh callbacks compare it with their
    /// captured ticket so only the latest refresh applies.
    /// </summary>
    private long request;
    private long readVersion;
    /// <summary>
    /// Local clock time when Snapshot arrived. Negative infinity makes Fresh false until the next
    /// successful read.
    /// </summary>
    private double receivedAt;
    /// <summary>
    /// Local time the latest server call was sent. AcceptCommandResponse adds the time since then
    /// to the reported server time to form the upper anchor.
    /// </summary>
    private double operationStarted;
    /// <summary>
    /// Upper estimate of server time in milliseconds. With anchorAt in local seconds, current
    /// server time is anchor + (Now - anchorAt) * 1000. For example, anchor 1,000,000 ms, anchorAt
    /// 10 s and Now 12.5 s give 1,002,500 ms.
    /// </summary>
    private double serverAnchor;
    /// <summary>
    /// Lower estimate of server time, taken directly from the server's reported time. Checks that
    /// must not fire early, such as end-of-battle submission, use this value.
    /// </summary>
    private double serverLowerAnchor;
    private double anchorAt;
    /// <summary>
    /// Set when a timed-out result must wait until the server's battle end. Update submits once the
    /// lower estimate reaches BattleEndsAt.
    /// </summary>
    private bool submitWhenReady;
    /// <summary>
    /// Session id whose frozen result has been saved successfully. Chained entry and ReturnToNormal
    /// depend on it.
    /// </summary>
    private string durableFrozenSessionId;
    /// <summary>
    /// True while a submit or owner read is outstanding. It blocks new submissions, refreshes and
    /// retries.
    /// </summary>
    private bool submissionInFlight;
    /// <summary>
    /// Set when automatic submission stopped while the journal was still non-terminal. The battle
    /// view uses it.
    /// </summary>
    private bool submissionUnconfirmed;
    private SubmissionWait submissionWait;
    /// <summary>
    /// Ensures TickSubmissionWait looks for a resumable pending submit command only once per
    /// identity.
    /// </summary>
    private bool resumeSubmissionChecked;
    /// <summary>
    /// Session whose automatic submission was stopped. A later BeginSubmission for it gets one
    /// attempt, and chained entry and submit backoff are refused for it.
    /// </summary>
    private string stoppedSubmissionSessionId;
    /// <summary>
    /// Limits submit attempts per wait and also owner-read attempts while the owner is unverified.
    /// </summary>
    private const int SubmissionMaxAttempts = 6;
    private const double SubmissionWaitSeconds = 120d;
    private EntryWait entryWait;
    private const int EntryMaxAttempts = 4;
    private const double EntryWaitSeconds = 90d;
    /// <summary>
    /// Local time before which KeepFresh will not start another automatic refresh.
    /// </summary>
    private double nextAutoRefresh;
    private const double AutoRefreshAgeSeconds = 45d;
    private const double AutoRefreshRetrySeconds = 5d;
    private const long MaxWireNumber = 9007199254740991L;
    private const long AllStagesMask = 1073741823L;

    /// <summary>
    /// Raised by Notify after every message or state change, together with the ticket currency
    /// notification.
    /// </summary>
    public event Action Changed;
    public GuildBossSnapshot Snapshot { get; private set; }
    public GuildBossJournal Journal { get; private set; }
    public bool Corrupt { get; private set; }
    public bool Refreshing { get; private set; }
    /// <summary>
    /// True only when BattleManager is in guild-boss preview mode running the same id as the
    /// current provisional run or journal session.
    /// </summary>
    public bool InBattle => Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.IsGuildBossPreviewMode && CurrentRunId != null && Singleton<BattleManager>.Instance.CurrentGuildBossPreviewRunId == CurrentRunId;
    /// <summary>
    /// A provisional run's id takes precedence over the journal session, so an unlinked run is
    /// never matched with an older session.
    /// </summary>
    private string CurrentRunId => provisional?.RunId ?? Journal?.Session.SessionId;
    /// <summary>
    /// An unlinked run is always active. A linked run counts only while its battle is showing, and
    /// Update clears it afterwards.
    /// </summary>
    private bool ProvisionalActive => provisional != null && (!provisional.Linked || InBattle);
    public string Message { get; private set; } = Crow.Guild.GuildLocalization.T("길드 보스 정보를 불러와 주세요.");
    /// <summary>
    /// Starts at -1, the same value RuntimeAccount returns when no account is ready, so no reset
    /// happens until a real account appears.
    /// </summary>
    private int generation = -1;
    /// <summary>
    /// Identity of the account that owns the battle on screen, or -1 when this manager owns none.
    /// </summary>
    private long battleIdentity = -1;
    /// <summary>
    /// Every time, save, network and ticket side effect goes through the delegate fields below.
    /// </summary>
    private double Now => clock();
    private Func<double> clock = () => UnityEngine.Time.realtimeSinceStartupAsDouble;
    private Func<(string UserId, int Generation)> accountReader = RuntimeAccount;
    private Func<string, GuildBossJournal, bool> save = (user, journal) => journal.Save(user);
    /// <summary>
    /// Sends a named endpoint call through FirebaseFunctionsManager with a success or failure
    /// continuation.
    /// </summary>
    private Action<string, Dictionary<string, object>, Action<JObject>, Action<GuildTransportError>> transport = (endpoint, payload, success, failure) => Singleton<FirebaseFunctionsManager>.Instance.CallGuild(endpoint, payload, success, failure);
    private Func<bool> spendTicket = () => Singleton<GuildEconomyManager>.Instance.TrySpendTicket();
    private Action refundTicket = () => { if (Singleton<GuildEconomyManager>.HasInstance) Singleton<GuildEconomyManager>.Instance.RefundTicket(); };

    /// <summary>
    /// True whenever RuntimeAccount yields a user id, without touching per-account state.
    /// </summary>
    public static bool CanReadTicketCurrency => !string.IsNullOrEmpty(RuntimeAccount().UserId);

    /// <summary>
    /// Returns -1 when no account is ready, otherwise the current identity counter.
    /// </summary>
    internal long TicketCurrencyIdentity => EnsureAccount() ? identity : -1;
    public GuildTicketCurrencyState ReadTicketCurrency()
    {
        // Reports the unavailable state unless an account is ready and an economy manager exists.
        if (!EnsureAccount() || !Singleton<GuildEconomyManager>.HasInstance) return GuildTicketCurrencyState.Unavailable;
        return Singleton<GuildEconomyManager>.Instance.ReadTicketCurrency();
    }
    /// <summary>
    /// The snapshot counts as fresh for 60 seconds of local time. It must not be dated in the
    /// future, which guards against the clock going backwards. GuildManager must also still treat
    /// the economy read version as current.
    /// </summary>
    public bool Fresh => EnsureAccount() && Snapshot != null && Now >= receivedAt && Now - receivedAt < 60d && Singleton<GuildManager>.HasInstance && Singleton<GuildManager>.Instance.IsEconomyReadCurrent(readVersion);
    // Missing local currency remains unavailable.
    private int? LocalTickets => localTicketReader();
    /// <summary>
    /// Yields null when no economy manager exists. Then CanStart is false because the pattern needs
    /// a positive value, and CanShowTicketAcquisition is false because null is not 0.
    /// </summary>
    private Func<int?> localTicketReader = () => Singleton<GuildEconomyManager>.HasInstance ? Singleton<GuildEconomyManager>.Instance.LocalTickets : (int?)null;
    /// <summary>
    /// Entry needs either readiness path plus at least one local ticket.
    /// </summary>
    public bool CanStart => (ReadyForEntry || ReadyForChainedEntry) && LocalTickets is > 0;
    /// <summary>
    /// Offers ticket acquisition only when an entry would otherwise be possible and the ticket
    /// count is exactly zero.
    /// </summary>
    public bool CanShowTicketAcquisition => (ReadyForEntry || ReadyForChainedEntry) && LocalTickets == 0;
    /// <summary>
    /// Gates an ordinary entry. Nothing may be in progress, and the snapshot must be fresh and
    /// enabled with a catalog and guild. Fewer than 30 stages may be cleared, with under 4 attempts
    /// today and 16 this week. No live journal or started server session may exist. The snapshot's
    /// guild and membership epoch must equal GuildManager's current state. The battle scene must be
    /// normal and ready.
    /// </summary>
    private bool ReadyForEntry => !ProvisionalActive && entryWait == null && Fresh && !Refreshing && !Corrupt && Snapshot.Enabled && Snapshot.Catalog != null && Snapshot.GuildId != null && Snapshot.ClearedStage < 30 && Snapshot.AttemptsToday < 4 && Snapshot.AttemptsWeek < 16 && (Journal?.IsTerminal ?? true) && Snapshot.Session?.State != "started" && GuildBossAssets.Provider != null && Singleton<GuildManager>.Instance.HasFreshState && (Singleton<GuildManager>.Instance.State?.InGuild ?? false) && Snapshot.GuildId == Singleton<GuildManager>.Instance.State.Guild.GuildId && Snapshot.MembershipEpoch == Singleton<GuildManager>.Instance.State.MembershipEpoch && !Singleton<GuildManager>.Instance.Busy && Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal && Singleton<BattleManager>.Instance.IsInitialSceneReady;
    /// <summary>
    /// Gates a chained entry that starts while the predecessor's frozen result is still being
    /// delivered. It does not require a fresh snapshot, because chainBaseline is used to predict
    /// the predecessor's outcome.
    /// </summary>
    private bool ReadyForChainedEntry
    {
        get
        {
            if (!EnsureAccount() || ProvisionalActive || entryWait != null || Corrupt || GuildBossAssets.Provider == null || !Singleton<GuildManager>.HasInstance || !Singleton<BattleManager>.HasInstance || Singleton<BattleManager>.Instance.type != BattleManager.Type.Normal || !Singleton<BattleManager>.Instance.IsInitialSceneReady)
                return false;
            GuildBossJournal j = Journal;
            SubmissionWait wait = submissionWait;
            GuildManager guild = Singleton<GuildManager>.Instance;
            GuildBossSnapshot b = chainBaseline;
            // A chain may only follow a durably frozen predecessor whose submission is still
            // being delivered through the exact pending ledger command.
            if (j == null || j.IsTerminal || j.RecoveryOnly || j.Frozen == null || durableFrozenSessionId != j.Session.SessionId || stoppedSubmissionSessionId == j.Session.SessionId ||
                wait == null || wait.SessionId != j.Session.SessionId || wait.Command == null || wait.Command != guild.PendingBossCommand || !OwnsSubmission(wait) || guild.EconomyRecoveryCorrupt)
                return false;
            GuildMyState membership = guild.State;
            // Membership must still match the predecessor's session. The storage generation is
            // compared only when GuildManager knows its scope.
            if (membership == null || !membership.InGuild || membership.Guild.GuildId != j.Session.GuildId || membership.MembershipEpoch != j.Session.MembershipEpoch || guild.StorageScopeKnown && guild.StorageGeneration != j.StorageGeneration) return false;
            // The chain needs a usable baseline and a week window wide enough for the predecessor
            // wait plus margins.
            return ChainBaselineAllows(b, j) && ChainWeekOpen(j.Session.WeekId, ChainPredecessorWaitSeconds);
        }
    }
    // Reuse only an unused baseline whose next command is exactly the predecessor's start.
    private bool ChainBaselineAllows(GuildBossSnapshot b, GuildBossJournal journal)
    {
        if (b == null || chainBaselineUsed || !b.Enabled || b.Catalog == null || b.GuildId == null) return false;
        GuildBossSession session = journal.Session;
        try
        {
            if (b.LastCommandSeq != session.StartCommand.CommandSeq - 1 || b.Session?.State == "started" || b.GuildId != session.GuildId || b.MembershipEpoch != session.MembershipEpoch || b.Catalog.Generation != session.CatalogGeneration || b.ServerWeek != session.WeekId || b.ClearedStage + 1 != session.Stage.Stage || b.ServerDay != ServerDay(session.StartedAt) || b.AttemptsToday + 1 >= 4 || b.AttemptsWeek + 1 >= 16) return false;
            Dictionary<string, object> frozen = journal.Frozen;
            // Damage values are decimal strings compared as BigInteger. Any parse failure, missing
            // frozen key or null member lands in the catch and returns false.
            return BigInteger.Parse(b.TotalDamageUnits, CultureInfo.InvariantCulture) + BigInteger.Parse(Convert.ToString(frozen["damageUnits"], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) < BigInteger.Parse(session.Stage.Threshold, CultureInfo.InvariantCulture);
        }
        catch (Exception) { return false; }
    }
    /// <summary>
    /// Converts a millisecond Unix time to its UTC calendar day as yyyyMMdd, the format compared
    /// with the snapshot's ServerDay.
    /// </summary>
    private static string ServerDay(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Estimates server time from the upper anchor. It returns false without an anchor, when the
    /// local clock is behind anchorAt, or when weekId is not a yyyyMMdd date. The week ends seven
    /// UTC days after that date.
    /// </summary>
    private bool ChainWeekOpen(string weekId, double extraWaitSeconds)
    {
        if (serverAnchor <= 0 || Now < anchorAt || weekId == null || !DateTime.TryParseExact(weekId, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime week)) return false;
        double now = serverAnchor + (Now - anchorAt) * 1000;
        double end = new DateTimeOffset(week.AddDays(7), TimeSpan.Zero).ToUnixTimeMilliseconds();
        // Keep the chain comfortably inside the declared week, including the predecessor
        // wait and a safety margin.
        return now + (extraWaitSeconds + ChainPredecessorWaitSeconds + ChainWeekMarginSeconds) * 1000 < end;
    }
    /// <summary>
    /// Retry is offered only with no unlinked run, no entry or submission wait and nothing pending
    /// to submit. Either GuildManager can retry a boss command, or a live journal exists whose
    /// battle is over or already frozen.
    /// </summary>
    public bool CanRetry => EnsureAccount() && (provisional == null || provisional.Linked) && entryWait == null && submissionWait == null && !submissionInFlight && !submitWhenReady && !Corrupt && !Refreshing
        && (Singleton<GuildManager>.Instance.CanRetryBoss || (Journal != null && !Journal.IsTerminal && (!InBattle || Journal.Frozen != null) && !submissionInFlight && !Singleton<GuildManager>.Instance.Busy));
    public bool IsBattleViewCandidate => EnsureAccount() && battleIdentity == identity && InBattle;
    /// <summary>
    /// Builds the HUD model only for this account's battle. Retry is allowed unless work is
    /// pending, and an unlinked provisional run hides the journal, so stale session data is not
    /// shown for it.
    /// </summary>
    public bool TryGetBattleView(out GuildBossBattlePresentation view)
    {
        view = null;
        if (!EnsureAccount() || battleIdentity != identity || !InBattle) return false;
        bool retry = !Corrupt && !Refreshing && submissionWait == null && !submissionInFlight && !submitWhenReady && Singleton<GuildManager>.HasInstance && (Singleton<GuildManager>.Instance.CanRetryBoss || !Singleton<GuildManager>.Instance.Busy);
        // The last argument marks an unlinked run whose battle already finished and is waiting for
        // server confirmation.
        view = GuildBossBattlePresentation.Create(Singleton<BattleManager>.Instance.CurrentGuildBossPreviewProgress, provisional?.Linked == false ? null : Journal, Journal != null && durableFrozenSessionId == Journal.Session.SessionId, submissionUnconfirmed, retry, provisional?.RunId, provisional?.Stage, provisional != null && !provisional.Linked && provisional.Result != null);
        return view != null;
    }


    /// <summary>
    /// Saves the journal for the current uid. On success with a frozen result it records that
    /// session as durably frozen. Any exception counts as failure.
    /// </summary>
    private bool Persist(GuildBossJournal value)
    {
        try
        {
            if (!save(uid, value)) return false;
            if (value.Frozen != null) durableFrozenSessionId = value.Session.SessionId;
            return true;
        }
        catch (Exception) { return false; }
    }


    /// <summary>
    /// Returns (null, -1) until both Firebase managers exist, user data is complete and no account
    /// transition is running. It also returns (null, -1) when the default Firebase app's project id
    /// differs from the compared value.
    /// </summary>
    private static (string UserId, int Generation) RuntimeAccount()
    {
        if (!Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseUserDataManager>.HasInstance || !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData || Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress) return (null, -1);
        // Persistence stays disabled outside the shipped Firebase project.
        return Firebase.FirebaseApp.DefaultInstance?.Options.ProjectId != "your-firebase-project-id" ? (null, -1) : (Singleton<FirebaseAuthManager>.Instance.UserId, Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration);
    }

    /// <summary>
    /// Called at the start of almost every entry point. When the user id or generation changes, it
    /// clears all per-account state, bumps identity and request so in-flight callbacks are ignored,
    /// and reloads this user's journal. The message then reflects corrupt, unfinished or empty
    /// state.
    /// </summary>
    private bool EnsureAccount()
    {
        var account = accountReader();
        if (uid != account.UserId || generation != account.Generation)
        {
            uid = account.UserId;
            generation = account.Generation;
            identity++;
            request++;
            Refreshing = false;
            Snapshot = null;
            receivedAt = double.NegativeInfinity;
            Corrupt = false;
            Journal = null;
            submitWhenReady = false;
            serverLowerAnchor = 0;
            durableFrozenSessionId = null;
            submissionInFlight = submissionUnconfirmed = false;
            entryWait = null;
            submissionWait = null;
            resumeSubmissionChecked = false;
            stoppedSubmissionSessionId = null;
            battleIdentity = -1;
            provisional = null;
            chainBaseline = null;
            chainBaselineUsed = false;
            if (!string.IsNullOrEmpty(uid)) { Journal = GuildBossJournal.Load(uid, out bool corrupt); Corrupt = corrupt; }
            if (Journal?.Frozen != null) durableFrozenSessionId = Journal.Session.SessionId;
            Message = Corrupt ? Crow.Guild.GuildLocalization.T("보스 복구 기록을 읽을 수 없습니다. 고객지원에 문의해 주세요.") : Journal != null && !Journal.IsTerminal ? Crow.Guild.GuildLocalization.T("이전 보스 전투 결과를 확인해 주세요. 전투는 다시 실행되지 않습니다.") : Crow.Guild.GuildLocalization.T("길드 보스 정보를 불러와 주세요.");
        }
        // A journal saved under another storage generation is quarantined. If quarantine fails,
        // Corrupt blocks all further work. If it succeeds, the same per-account state is cleared
        // as on an account change.
        if (Journal != null && Singleton<GuildManager>.HasInstance && Singleton<GuildManager>.Instance.StorageScopeKnown && Journal.StorageGeneration != Singleton<GuildManager>.Instance.StorageGeneration)
        {
            if (!Journal.Quarantine(uid, Singleton<GuildManager>.Instance.StorageGeneration)) { Corrupt = true; return false; }
            Journal = null; identity++; request++; Refreshing = false; Snapshot = null; receivedAt = double.NegativeInfinity;
            submitWhenReady = false; durableFrozenSessionId = null; submissionInFlight = submissionUnconfirmed = false;
            entryWait = null; submissionWait = null; resumeSubmissionChecked = false; stoppedSubmissionSessionId = null;
            battleIdentity = -1; provisional = null; chainBaseline = null; chainBaselineUsed = false;
        }
        // True only with a non-empty user id and a non-negative generation.
        return !string.IsNullOrEmpty(uid) && generation >= 0;
    }
    /// <summary>
    /// True only if the account is still ready and the identity captured when the work began is
    /// still current.
    /// </summary>
    private bool Owns(long version) => this != null && EnsureAccount() && identity == version;
    /// <summary>
    /// A null message keeps the current text and only raises change notifications.
    /// </summary>
    private void Notify(string message = null) { if (message != null) Message = message; Crow.Guild.GuildTicketCurrency.NotifyChanged(); Changed?.Invoke(); }
    /// <summary>
    /// Runs once per frame. Without an account it hides the HUD and only updates currency.
    /// </summary>
    private void Update()
    {
        if (!EnsureAccount()) { GuildBossBattleHUD.Hide(this); Crow.Guild.GuildTicketCurrency.Update(); return; }
        // Uses the lower anchor, so a deferred timed-out result is submitted only after the server
        // has surely reached BattleEndsAt.
        if (submitWhenReady && Now >= anchorAt && serverLowerAnchor + (Now - anchorAt) * 1000 >= Journal.Session.BattleEndsAt) { submitWhenReady = false; SubmitFrozen(); }
        // The order matters. Waits are advanced first, a linked run whose battle has closed is
        // dropped, and then any unlinked run is advanced.
        TickSubmissionWait(); TickEntryWait(); if (provisional != null && !ProvisionalActive) provisional = null; TickProvisional();
        GuildBossBattleHUD.Sync(this, false); Crow.Guild.GuildTicketCurrency.Update();
    }
    // Load and Result Confirm share one authoritative refresh. UI must not infer an
    // attempt, star, error, or reward state from cached presentation alone.
    public void Refresh(string cursor = null) => RefreshBoss(cursor, false);
    // Keeps entry gates honest without rerunning the immediately preceding Refresh.
    // Soft read failures retry, while a busy guild phase waits for its normal terminal continuation.
    public void KeepFresh()
    {
        if (!EnsureAccount() || Refreshing || Corrupt || ProvisionalActive || entryWait != null || submissionWait != null || submissionInFlight || Now < nextAutoRefresh) return;
        if (!Singleton<GuildManager>.HasInstance) return;
        GuildManager guild = Singleton<GuildManager>.Instance;
        // A busy guild or a pending boss command means another flow will refresh when it finishes.
        if (guild.Busy || guild.HasPendingBossCommand || guild.EconomyRecoveryCorrupt) return;
        // A snapshot under 45 seconds old whose read version is still current is kept.
        if (Snapshot != null && Now >= receivedAt && Now - receivedAt < 45d && guild.IsEconomyReadCurrent(readVersion)) return;
        // The next automatic attempt is scheduled before refreshing, so a failed read is retried
        // five seconds later.
        nextAutoRefresh = Now + 5d;
        Refresh();
    }
    /// <summary>
    /// Reads guild membership and boss state together and accepts the boss state only when
    /// GuildManager ties it to the same economy read. forceGuildRead forces a fresh membership
    /// read.
    /// </summary>
    private void RefreshBoss(string cursor, bool forceGuildRead)
    {
        if (!EnsureAccount() || Refreshing || Corrupt) return;
        GuildManager guild = Singleton<GuildManager>.Instance;
        // A pending boss command must be settled first, because a refresh could hide its outcome.
        if (guild.HasPendingBossCommand)
        {
            Notify(submissionWait != null ? SubmissionPendingMessage : Crow.Guild.GuildLocalization.T("이전 보스 요청의 결과 확인을 눌러 주세요."));
            return;
        }
        if (guild.Busy || guild.EconomyRecoveryCorrupt)
        {
            Notify(Crow.Guild.GuildLocalization.T("진행 중인 길드 요청을 먼저 확인해 주세요."));
            return;
        }

        // Refreshing blocks overlapping refreshes and most other actions until a reply or Fail
        // clears it.
        Refreshing = true;
        Crow.Guild.GuildTicketCurrency.NotifyChanged();
        // The captured identity and ticket make every reply below ignore itself after an account
        // change or a newer refresh.
        long version = identity, ticket = ++request;

        // This call intentionally has no client-side snapshot cache. Guild membership
        // and boss state are valid only when their read versions agree.
        Func<Dictionary<string, object>> statePayload = () =>
        {
            Dictionary<string, object> response = new Dictionary<string, object> { ["contractVersion"] = 1 };
            if (cursor != null) response["cursor"] = cursor;
            return response;
        };
        // Returns false when the snapshot does not parse, the response's storage scope is not
        // ready for the current generation, or GuildManager rejects the read. A save failure still
        // returns true, because Fail has already been reported.
        Func<JObject, long, bool> applyBoss = (json, read) =>
        {
            GuildBossSnapshot bossSnapshot = GuildBossSnapshot.Parse(json);
            if (bossSnapshot == null || !GuildStorageScope.IsReadyResponse(json, guild.StorageGeneration) || !guild.SyncEconomyRead(read, bossSnapshot.MembershipEpoch, bossSnapshot.LastCommandSeq)) return false;

            Snapshot = bossSnapshot;
            receivedAt = Now;
            readVersion = read;
            // A state read has no known send time, so both anchors take the reported server time.
            serverAnchor = serverLowerAnchor = bossSnapshot.ServerNow; anchorAt = Now;

            if (bossSnapshot.Session != null)
            {
                // Adopts a session the server reports as started and unexpired when no live local
                // journal exists. It is marked launched so that session's battle is never run
                // again here.
                if ((Journal == null || Journal.IsTerminal) && bossSnapshot.Session.State == "started" && bossSnapshot.ServerNow < bossSnapshot.Session.ExpiresAt)
                {
                    GuildBossJournal linked = new GuildBossJournal(bossSnapshot.Session, guild.StorageGeneration);
                    linked.MarkLaunched();
                    if (!Persist(linked)) { Corrupt = true; Fail(Crow.Guild.GuildLocalization.T("전투 복구 기록을 저장하지 못했습니다.")); return true; }
                    Journal = linked;
                }
            }
            // Linking a server-recognized start must happen before the expired decision,
            // so a live server session is never left untracked.
            if (bossSnapshot.Session != null && Journal?.Session.SessionId == bossSnapshot.Session.SessionId && !Journal.IsTerminal && (bossSnapshot.Session.State == "expired" || bossSnapshot.Session.State == "started" && bossSnapshot.ServerNow >= bossSnapshot.Session.ExpiresAt))
            {
                // Record the expired session as an uncounted terminal status response.
                GuildBossJournal expired = GuildBossJournal.Parse(uid, Journal.Serialize(uid));
                expired.Complete(new JObject { ["ok"] = false, ["code"] = "SESSION_EXPIRED" });
                if (!Persist(expired)) { Corrupt = true; Fail(Crow.Guild.GuildLocalization.T("만료 결과를 저장하지 못했습니다.")); return true; }
                Journal = expired;
            }
            Refreshing = false;
            Notify(bossSnapshot.Enabled ? Crow.Guild.GuildLocalization.T("첫 유효 제출부터 참여합니다. 이미 완료된 이전 단계 보상은 소급되지 않습니다.") : Crow.Guild.GuildLocalization.T("새 보스 전투가 닫혀 있습니다. 기존 결과와 보상은 확인할 수 있습니다."));
            return true;
        };
        // Takes the guild read version before requesting boss state, so applyBoss checks the boss
        // reply against that exact membership read.
        Action<bool, string> readBoss = (ok, error) =>
        {
            if (!Owns(version) || request != ticket) return;
            if (!ok) { Fail(error); return; }
            long read = guild.EconomyReadVersion;
            transport("getGuildBossState", statePayload(), json =>
            {
                if (!Owns(version) || request != ticket) return;
                if (!applyBoss(json, read)) Fail(Crow.Guild.GuildLocalization.T("보스 정보를 검증하지 못했습니다. 다시 불러와 주세요."));
            }, _ => { if (Owns(version) && request == ticket) Fail(Crow.Guild.GuildLocalization.T("보스 정보를 불러오지 못했습니다.")); });
        };

        // Without a forced read, guild state younger than 30 seconds is reused. A forced
        // read fetches membership and boss state in parallel and falls back to a
        // sequential boss read when the parallel view does not validate.
        if (!forceGuildRead) { guild.RefreshIfOlderThan(30, readBoss); return; }
        // The read version is captured before either parallel request is sent.
        long parallelRead = guild.EconomyReadVersion;
        bool guildDone = false, guildOk = false, bossDone = false;
        string guildError = null;
        JObject bossJson = null;
        // Proceeds only after both replies arrive. The done flags make duplicate callbacks no-ops.
        Action settle = () =>
        {
            if (!guildDone || !bossDone || !Owns(version) || request != ticket) return;
            if (!guildOk) { Fail(guildError); return; }
            // If the parallel boss reply is missing or fails validation but the guild read
            // succeeded, a sequential boss read is made against the fresh membership.
            if (bossJson == null || !applyBoss(bossJson, parallelRead)) readBoss(true, null);
        };
        transport("getGuildBossState", statePayload(), json => { if (bossDone) return; bossDone = true; bossJson = json; settle(); }, _ => { if (bossDone) return; bossDone = true; settle(); });
        guild.Refresh((ok, error) => { if (guildDone) return; guildDone = true; guildOk = ok; guildError = error; settle(); });
    }
    /// <summary>
    /// Clears Refreshing and marks the snapshot stale, so entry gates close until the next good
    /// read.
    /// </summary>
    private void Fail(string message) { Refreshing = false; receivedAt = double.NegativeInfinity; Notify(message); }

    /// <summary>
    /// Starts a battle without waiting for the server. An ordinary entry spends a ticket now. A
    /// chained entry postpones the ticket to PrepareChainedDispatch and uses chainBaseline in place
    /// of Snapshot.
    /// </summary>
    public void StartBattle(Action<string> failed = null, Func<bool> isEntryOpen = null)
    {
        void fail(string message) { Notify(message); failed?.Invoke(message); }
        if (!CanStart) { fail(Crow.Guild.GuildLocalization.T("보스 정보와 전투 준비 상태를 확인해 주세요.")); return; }
        if (!GuildBossAssets.TryResolveHud(out GameObject hud, out string hudError)) { fail(hudError); return; }
        // CanStart passed, so if ordinary entry is not ready this entry came through the chained
        // gate.
        bool startsChain = !ReadyForEntry;
        GuildBossSnapshot sn = startsChain ? chainBaseline : Snapshot;

        // Do not spend a local ticket until every server-active stage family resolves.
        foreach (GuildBossStage candidate in sn.Catalog.Stages) if (!GuildBossAssets.TryResolve(candidate, sn.Catalog.Generation, out _, out _, out string missing)) { fail(missing); return; }
        // The stage to fight is the one after the last cleared stage, for example cleared 4 gives
        // stage 5.
        int stageNumber = sn.ClearedStage + 1;
        GuildBossStage row = sn.Catalog.Stages.FirstOrDefault(stage => stage.Stage == stageNumber);
        if (row == null) { fail(Crow.Guild.GuildLocalization.T("보스 정보와 전투 준비 상태를 확인해 주세요.")); return; }
        if (!GuildBossAssets.TryResolve(row, sn.Catalog.Generation, out GuildBossPreviewEncounter encounter, out GameObject prefab, out string error)) { fail(error); return; }
        // Assets are resolved before spending, so an asset failure costs no ticket.
        if (!startsChain && !spendTicket()) { fail(Crow.Guild.GuildLocalization.T("보스 정보와 전투 준비 상태를 확인해 주세요.")); return; }
        // An ordinary entry stores the current snapshot as the baseline a later chain may reuse. A
        // chained entry consumes the existing baseline.
        ProvisionalRun run = new ProvisionalRun { RunId = Guid.NewGuid().ToString("N"), Catalog = sn.Catalog.Generation, Week = sn.ServerWeek, Stage = stageNumber, StartedAt = Now, TicketSpent = !startsChain, Predecessor = startsChain ? Journal.Session.SessionId : null }; if (startsChain) { chainBaselineUsed = true; } else { chainBaseline = Snapshot; chainBaselineUsed = false; }
        long version = identity; operationStarted = Now;
        provisional = run;
        battleIdentity = version;
        // The encounter was resolved before the popup teardown; nothing after this point
        // needs another catalog/assetbundle lookup.
        if (!Singleton<BattleManager>.Instance.TryStartGuildBossAuthorized(encounter, prefab, run.RunId, Now, result => { if (Owns(version)) OnProvisionalFinished(run, result); }, out string startError))
        {
            provisional = null; battleIdentity = -1;
            if (run.TicketSpent) { refundTicket(); }
            fail(startError);
            return;
        }
        CloseBattleEntryPopups(version, run.RunId);
        // Closing popups may run other code, so ownership is checked again before the message is
        // posted.
        if (!Owns(version)) return;
        Notify(Crow.Guild.GuildLocalization.T("전투 중 · 종료 시 결과를 즉시 제출합니다. 입장권은 반환되지 않습니다."));
        // Ticking right away sends the start command in the same frame for an ordinary run.
        TickProvisional();
    }

    /// <summary>
    /// Sends the server start command for an unlinked run and retries it, one request at a time,
    /// with the delay set in NextAttemptAt. A chained run first waits in PrepareChainedDispatch
    /// until its predecessor settles and its ticket is spent.
    /// </summary>
    private void TickProvisional()
    {
        var run = provisional;
        if (run == null || run.Linked || run.Awaiting || Now < run.NextAttemptAt) return;
        GuildManager guild = Singleton<GuildManager>.Instance;
        if (run.Predecessor != null && !run.Dispatched && !PrepareChainedDispatch(run)) return;
        // A chained run budgets its wait from its dispatch rather than the battle's local start.
        double submitted = run.Predecessor != null ? run.DispatchedAt : run.StartedAt;
        // Past 90 seconds, or if the clock goes backwards, the run ends uncounted with the
        // pending-result message and no refund.
        if (Now < submitted || Now - submitted >= ProvisionalWaitSeconds) { EndUncounted(run, Error("BOSS_PENDING")); return; }
        // A run already sent waits until the ledger allows a retry. An unsent run waits until no
        // other guild command is pending.
        if (run.Sent ? !guild.CanRetryBoss : guild.HasPendingGuildCommand) return;
        run.Awaiting = true; run.Attempts++; operationStarted = Now; long version = identity;
        if (run.Sent) guild.RetryBossCommand((ok, error) => ResolveProvisionalAttempt(run, version, ok, error));
        else guild.SendBossCommand("startGuildBossBattle", new Dictionary<string, object> { ["weekId"] = run.Week, ["catalogGeneration"] = run.Catalog, ["localTicket"] = true }, (ok, error) => ResolveProvisionalAttempt(run, version, ok, error));
        // If the run is still current after sending, the new ledger command id is recorded right
        // away.
        if (provisional == run) CaptureStartCommand(run);
    }

    /// <summary>
    /// Handles one start attempt. Success links the run. BOSS_PENDING marks the command as sent and
    /// backs off min(attempts, 3) seconds, so 1, 2, then 3 s. BOSS_BUSY retries after 1 s. Any
    /// other error still links the run if a live journal exists, since LinkProvisional checks it.
    /// Otherwise the ticket is refunded if spent and the run ends.
    /// </summary>
    private void ResolveProvisionalAttempt(ProvisionalRun run, long version, bool ok, string error)
    {
        run.Awaiting = false;
        if (!Owns(version) || provisional != run) return;
        CaptureStartCommand(run);
        if (ok) LinkProvisional(run);
        else if (error == "BOSS_PENDING") { run.Sent = true; run.NextAttemptAt = Now + Math.Min(run.Attempts, 3); }
        else if (error == "BOSS_BUSY") run.NextAttemptAt = Now + 1;
        else if (Journal != null && !Journal.IsTerminal) LinkProvisional(run);
        else { if (run.TicketSpent) refundTicket(); EndUncounted(run, Error(error)); }
    }
    /// <summary>
    /// Records only the first pending startGuildBossBattle command. LinkProvisional later requires
    /// the journal's start command to carry this id.
    /// </summary>
    private void CaptureStartCommand(ProvisionalRun run)
    {
        var current = Singleton<GuildManager>.Instance.PendingBossCommand;
        if (run.StartCommandId == null && current != null && current.Endpoint == "startGuildBossBattle") run.StartCommandId = current.CommandId;
    }
    /// <summary>
    /// Returns true only once the predecessor succeeded, a forced refresh confirmed the next state
    /// and a ticket was spent. A false result either means keep waiting or that the run was just
    /// ended.
    /// </summary>
    private bool PrepareChainedDispatch(ProvisionalRun run)
    {
        string stopped = Crow.Guild.GuildLocalization.T("이번 전투는 기록되지 않았습니다.");
        // The predecessor has 150 seconds from the chained battle's local start to settle.
        if (Now < run.StartedAt || Now - run.StartedAt >= ChainPredecessorWaitSeconds) { EndUncounted(run, stopped); return false; }
        GuildBossJournal predecessor = Journal;
        GuildManager guild = Singleton<GuildManager>.Instance;
        if (predecessor == null || predecessor.Session.SessionId != run.Predecessor) { EndUncounted(run, stopped); return false; }
        // An unfinished predecessor keeps the chain waiting, unless it needs recovery or its
        // automatic submission was stopped.
        if (!predecessor.IsTerminal) { if (predecessor.RecoveryOnly || stoppedSubmissionSessionId == run.Predecessor) EndUncounted(run, stopped); return false; }
        JObject terminal = predecessor.Terminal;
        // Only a terminal response with a boolean ok of true allows the chain. Expiry or error
        // ends it.
        if (terminal == null || terminal["ok"]?.Type != JTokenType.Boolean || !(bool)terminal["ok"]) { EndUncounted(run, stopped); return false; }
        // Nothing is sent while a refresh or another guild command is in progress.
        if (Refreshing || guild.HasPendingGuildCommand || guild.Busy) return false;
        GuildMyState currentMember = guild.State;
        // A known membership that no longer matches the predecessor's guild and epoch ends the
        // run. An unknown membership is left to the refresh below.
        if (currentMember != null && (!currentMember.InGuild || currentMember.Guild.GuildId != predecessor.Session.GuildId || currentMember.MembershipEpoch != predecessor.Session.MembershipEpoch)) { EndUncounted(run, stopped); return false; }
        // Re-read the boss state after the predecessor's command. Start no transaction
        // until the server view's next sequence is directly verified.
        if (!Fresh || Snapshot.LastCommandSeq <= predecessor.Session.StartCommand.CommandSeq) { run.NextAttemptAt = Now + 2; RefreshBoss(null, true); return false; }
        GuildMyState latestMember = guild.State;
        // The refreshed state must still offer the exact catalog, week and stage the battle used,
        // under the attempt caps. No session may be started, and membership must be consistent
        // across snapshot, guild state and predecessor. At least 210 seconds of the week must
        // remain.
        if (!Snapshot.Enabled || Snapshot.Catalog?.Generation != run.Catalog || Snapshot.ServerWeek != run.Week || Snapshot.ClearedStage + 1 != run.Stage || Snapshot.AttemptsToday >= 4 || Snapshot.AttemptsWeek >= 16 || Snapshot.Session?.State == "started" || latestMember == null || !latestMember.InGuild || Snapshot.GuildId != latestMember.Guild.GuildId || Snapshot.MembershipEpoch != latestMember.MembershipEpoch || Snapshot.GuildId != predecessor.Session.GuildId || Snapshot.MembershipEpoch != predecessor.Session.MembershipEpoch || !ChainWeekOpen(run.Week, 0)) { EndUncounted(run, Crow.Guild.GuildLocalization.T("전투 중 단계가 바뀌어 이번 전투는 기록되지 않았습니다.")); return false; }
        if (!spendTicket()) { EndUncounted(run, stopped); return false; }
        run.TicketSpent = run.Dispatched = true;
        // DispatchedAt starts the 90-second provisional budget for a chained run.
        run.DispatchedAt = Now;
        // The verified snapshot becomes the baseline a further chain may reuse.
        chainBaseline = Snapshot;
        chainBaselineUsed = false;
        return true;
    }
    /// <summary>
    /// Binds a run to the server session the journal now holds. The journal must be live, must not
    /// be the predecessor's, and must carry the captured start command id.
    /// </summary>
    private void LinkProvisional(ProvisionalRun run)
    {
        if (Journal == null || Journal.IsTerminal || (run.Predecessor != null && Journal.Session.SessionId == run.Predecessor) || (run.StartCommandId != null && Journal.Session.StartCommand.CommandId != run.StartCommandId)) { EndUncounted(run, Crow.Guild.GuildLocalization.T("이번 전투는 기록되지 않았습니다.")); return; }
        // A session for a different stage or catalog is still an attempt on the server, so it is
        // frozen as aborted and submitted while the local run ends uncounted.
        if (Journal.Session.Stage.Stage != run.Stage || Journal.Session.CatalogGeneration != run.Catalog) { EndUncounted(run, Crow.Guild.GuildLocalization.T("전투 중 단계가 바뀌어 이번 전투는 기록되지 않았습니다.")); FreezeAborted(); return; }
        // Saves the launched mark on a copy. If the save fails the run still links, but the
        // journal stays unmarked.
        if (!Journal.Launched) { GuildBossJournal launched = GuildBossJournal.Parse(uid, Journal.Serialize(uid)); launched.MarkLaunched(); if (Persist(launched)) Journal = launched; }
        run.Linked = true;
        // A battle that finished before linking has its stored result frozen and submitted now.
        if (run.Result != null) FreezeResult(run.Result);
        GuildBossBattleHUD.Sync(this, true);
    }
    /// <summary>
    /// A result for an unlinked run is held in the run until linking, and a linked run freezes it
    /// at once. Results for replaced runs are ignored.
    /// </summary>
    private void OnProvisionalFinished(ProvisionalRun run, GuildBossPreviewResult result)
    {
        if (provisional != run) return;
        if (run.Linked) { FreezeResult(result); return; }
        run.Result = result;
        Notify(Crow.Guild.GuildLocalization.T("전투 결과를 서버에서 확인하고 있습니다. 자동으로 다시 확인합니다."));
    }
    /// <summary>
    /// Ends only the current run. If its battle is still showing, the battle is aborted and the
    /// scene returned before the message and popup appear.
    /// </summary>
    private void EndUncounted(ProvisionalRun run, string message)
    {
        if (provisional != run) return;
        provisional = null; battleIdentity = -1;
        if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.CurrentGuildBossPreviewProgress?.RunId == run.RunId) { Singleton<BattleManager>.Instance.AbortGuildBossPreview(); GuildBossBattleHUD.Hide(this); Singleton<BattleManager>.Instance.ReturnFromGuildBossPreview(); }
        Notify(message);
        if (Singleton<PopupManager>.HasInstance) Singleton<PopupManager>.Instance.SimpleMessage(message);
    }

    /// <summary>
    /// An entry wait stays valid only for its own identity and storage generation, the same guild
    /// and epoch, a normal battle scene and an entry view the caller reports as open.
    /// </summary>
    private bool OwnsEntry(EntryWait waiting)
    {
        if (entryWait != waiting || !Owns(waiting.Identity) || Corrupt || waiting.IsOpen != null && !waiting.IsOpen() || !Singleton<GuildManager>.HasInstance || !Singleton<BattleManager>.HasInstance || Singleton<BattleManager>.Instance.type != BattleManager.Type.Normal) return false;
        GuildManager guild = Singleton<GuildManager>.Instance;
        return guild.StorageGeneration == waiting.StorageGeneration && guild.State?.InGuild == true && guild.State.Guild.GuildId == waiting.GuildId && guild.State.MembershipEpoch == waiting.MembershipEpoch;
    }
    /// <summary>
    /// Matches only a start command with the same week, catalog, storage generation and epoch.
    /// After one is captured, only that same ledger object matches.
    /// </summary>
    private bool MatchesEntryCommand(EntryWait waiting, GuildCommandLedger.Command command) =>
        command != null && command.Endpoint == "startGuildBossBattle" && command.StorageGeneration == waiting.StorageGeneration && command.ExpectedEpoch == waiting.MembershipEpoch && (waiting.Command == null || ReferenceEquals(waiting.Command, command)) &&
        GuildCommandPayload.Equal(command.Payload, new Dictionary<string, object> { ["weekId"] = waiting.Week, ["catalogGeneration"] = waiting.Catalog });
    /// <summary>
    /// Ends the wait only if it is current. showFailure controls whether the caller's failure
    /// callback also runs.
    /// </summary>
    private void EndEntryWait(EntryWait waiting, string message, bool showFailure = true)
    {
        if (entryWait != waiting) return;
        entryWait = null; Notify(message);
        if (showFailure) waiting.Failed?.Invoke(message);
    }
    /// <summary>
    /// Handles one entry retry. The 90-second budget is checked first, success launches the
    /// confirmed session, and a still-pending matching command backs off min(attempts, 3) seconds,
    /// up to 4 attempts. Any other error ends the wait.
    /// </summary>
    private void CompleteEntryAttempt(EntryWait waiting, bool ok, string error)
    {
        if (entryWait != waiting) return;
        if (!OwnsEntry(waiting)) { EndEntryWait(waiting, Crow.Guild.GuildLocalization.T("입장 확인을 중단했습니다. 요청 결과는 결과 확인에서 확인해 주세요."), false); return; }
        waiting.Awaiting = false;
        if (Now < waiting.StartedAt || Now - waiting.StartedAt >= EntryWaitSeconds) { EndEntryWait(waiting, Error("BOSS_PENDING")); return; }
        if (ok) { entryWait = null; LaunchAuthorized(); return; }
        GuildCommandLedger.Command pending = Singleton<GuildManager>.Instance.PendingBossCommand;
        if (error == "BOSS_PENDING" && MatchesEntryCommand(waiting, pending))
        {
            waiting.Command = pending;
            if (waiting.Attempts >= EntryMaxAttempts) { EndEntryWait(waiting, Error("BOSS_PENDING")); return; }
            waiting.NextAttemptAt = Now + Math.Min(waiting.Attempts, 3); Notify(Crow.Guild.GuildLocalization.T("입장 결과를 확인하고 있습니다. 입장권은 추가로 사용되지 않습니다."));
        }
        else EndEntryWait(waiting, Error(error));
    }
    /// <summary>
    /// Per-frame driver for the entry wait. It stops when ownership or the 90-second budget lapses,
    /// or when the ledger's pending command no longer matches, and retries only when the ledger
    /// allows it.
    /// </summary>
    private void TickEntryWait()
    {
        EntryWait waiting = entryWait; if (waiting == null) return;
        if (!OwnsEntry(waiting)) { EndEntryWait(waiting, Crow.Guild.GuildLocalization.T("입장 확인을 중단했습니다. 요청 결과는 결과 확인에서 확인해 주세요."), false); return; }
        if (Now < waiting.StartedAt || Now - waiting.StartedAt >= EntryWaitSeconds) { EndEntryWait(waiting, Error("BOSS_PENDING")); return; }
        if (waiting.Awaiting || Now < waiting.NextAttemptAt) return;
        GuildManager guild = Singleton<GuildManager>.Instance;
        if (!MatchesEntryCommand(waiting, guild.PendingBossCommand)) { EndEntryWait(waiting, Error("BOSS_PENDING")); return; }
        if (!guild.CanRetryBoss) return;
        waiting.Awaiting = true; waiting.Attempts++; operationStarted = Now;
        guild.RetryBossCommand((ok, error) => CompleteEntryAttempt(waiting, ok, error));
    }

    /// <summary>
    /// Validates a ledger command response for boss endpoints and applies it to the journal. False
    /// means the response is refused. Any exception raised while reading the JSON also becomes
    /// false.
    /// </summary>
    public bool AcceptCommandResponse(GuildCommandLedger.Command command, JObject json)
    {
        if (!EnsureAccount() || Corrupt) return false;
        try
        {
            bool ok = GuildBossWire.Bool(json["ok"]);
            if (json["lastCommandSeq"] != null)
            {
                long last = GuildBossWire.Number(json["lastCommandSeq"], MaxWireNumber, 0);
                /* validated with lastCommandSeq */ GuildBossWire.Number(json["membershipEpoch"], MaxWireNumber, 0);
                // The reply must echo this command's id and sequence, and a successful reply's
                // lastCommandSeq must be at least that sequence.
                if ((string)json["commandId"] != command.CommandId || GuildBossWire.Number(json["commandSeq"], MaxWireNumber, 0) != command.CommandSeq || (ok && last < command.CommandSeq)) return false;
            }
            if (!ok)
            {
                GuildBossWire.Text(json["code"], 128);
                // These two submit codes stop automatic submission for the session and refuse the
                // response.
                if (((string)json["code"] == "SUBMIT_TOO_EARLY" || (string)json["code"] == "INVALID_ELAPSED") && command.Endpoint == "submitGuildBossBattle") { stoppedSubmissionSessionId = Journal?.Session.SessionId; return false; }
                // Record an error only when it can be attributed to this exact immutable
                // session/payload and not to a later, unrelated, retained member command.
                if (command.Endpoint == "submitGuildBossBattle" && Journal != null && Journal.Session.Accepts(command.Payload))
                {
                    GuildBossJournal exact = GuildBossJournal.Parse(uid, Journal.Serialize(uid));
                    string code = (string)json["code"];
                    // Command expiry or conflict is ambiguous; Recover decides the
                    // authoritative outcome for those codes.
                    if (code == "COMMAND_EXPIRED" || code == "COMMAND_CONFLICT" || code == "COMMAND_SEQUENCE_CONFLICT") exact.RequireRecovery();
                    else exact.Complete(json);
                    if (!Persist(exact)) return false;
                    Journal = exact;
                }
                // Other error replies are accepted even when they do not belong to the current
                // session, so they change no journal.
                return true;
            }
            // The server time must be at least 1. The upper anchor adds the time since the request
            // was sent, for example serverNow 5,000,000 ms sent 2 s ago gives 5,002,000.
            long lower = GuildBossWire.Number(json["serverNow"], MaxWireNumber, 1);
            serverLowerAnchor = lower; serverAnchor = lower + Math.Max(0, Now - operationStarted) * 1000; anchorAt = Now;
            // The returned session must echo this start command exactly. A repeat for the
            // journal's own session is accepted unchanged. A new session never replaces a live
            // journal.
            if (command.Endpoint == "startGuildBossBattle")
            {
                var session = GuildBossSession.Parse(json["session"] as JObject);
                if (session.StartCommand.CommandId != command.CommandId || session.StartCommand.CommandSeq != command.CommandSeq || session.StartCommand.ExpectedEpoch != command.ExpectedEpoch || !GuildCommandPayload.Equal(session.StartCommand.Payload, command.Payload)) return false;
                if (Journal?.Session.SessionId == session.SessionId) return true;
                if (Journal != null && !Journal.IsTerminal) return false;
                var journal = new GuildBossJournal(session, command.StorageGeneration);
                // A new session clears all submission state left from the previous one.
                if (!Persist(journal)) return false; Journal = journal; durableFrozenSessionId = null; submissionInFlight = submissionUnconfirmed = false;
            }
            else if (command.Endpoint == "submitGuildBossBattle")
            {
                // The submit reply must name the journal's session, week and catalog and repeat
                // the submitted damage units exactly. The remaining fields are then checked for
                // range.
                if (Journal == null || !Journal.Session.Accepts(command.Payload) || (string)json["sessionId"] != Journal.Session.SessionId || (string)json["weekId"] != Journal.Session.WeekId || (string)json["catalogGeneration"] != Journal.Session.CatalogGeneration || GuildBossWire.Units(json["damageUnits"], false) != (string)command.Payload["damageUnits"]) return false;
                GuildBossWire.Units(json["totalDamageUnits"], false);
                GuildBossWire.Number(json["clearedStage"], 30, 0);
                GuildBossWire.Number(json["earnedMask"], AllStagesMask, 0);
                var exact = GuildBossJournal.Parse(uid, Journal.Serialize(uid)); exact.Complete(json); if (!Persist(exact)) return false; Journal = exact;
            }
            else
            {
                // Other endpoints, such as reward claims, must echo the week. The claimed mask may
                // not contain bits missing from the earned mask, for example earned 7 with claimed
                // 8 gives 8 & ~7 = 8 and is refused.
                if ((string)json["weekId"] != (string)command.Payload["weekId"]) return false;
                GuildBossWire.Hash(json["catalogGeneration"]);
                long earned = GuildBossWire.Number(json["earnedMask"], AllStagesMask, 0), claimed = GuildBossWire.Number(json["claimedMask"], AllStagesMask, 0);
                if ((claimed & ~earned) != 0) return false;
                GuildBossWire.Number(json["creditedGuildMTL"], 2450, 0);
                GuildBossWire.Number(json["guildMTL"], MaxWireNumber, 0);
                GuildBossWire.Number(json["membershipVersion"], MaxWireNumber, 0);
                // The service's no-op path omits mailIds while proving the account is
                // still terminal.
                var mails = json["mailIds"];
                bool terminalNoOp = (mails == null || mails.Type == JTokenType.Null) && command.Endpoint == "claimGuildBossRewards" && GuildStorageScope.Valid(command.StorageGeneration) && GuildStorageScope.TryReadGeneration(json, out string responseGeneration) && responseGeneration == command.StorageGeneration && json["terminal"]?.Type == JTokenType.Boolean && (bool)json["terminal"];
                // A reply that is not a proven terminal no-op must carry at most 30 mail ids, all
                // strings.
                if (!terminalNoOp && !(mails is JArray ids && ids.Count <= 30 && !ids.Any(x => x.Type != JTokenType.String))) return false;
            }
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Starts the battle for a server-confirmed session that was never launched. The launched mark
    /// is saved before the battle starts, so the session cannot run twice.
    /// </summary>
    private void LaunchAuthorized()
    {
        if (Journal == null || Journal.IsTerminal || Journal.Launched) { Notify(Crow.Guild.GuildLocalization.T("이전 전투는 다시 실행되지 않습니다. 결과 확인을 눌러 주세요.")); return; }
        var session = Journal.Session;
        // Uses the upper anchor, so relaunch is refused as soon as the battle end might have
        // passed.
        double serverNow = serverAnchor + Math.Max(0, Now - anchorAt) * 1000;
        if (serverNow >= session.BattleEndsAt) { Notify(Crow.Guild.GuildLocalization.T("전투 시간이 지나 재실행할 수 없습니다. 중단 결과를 확인해 주세요.")); return; }
        if (!GuildBossAssets.TryResolve(session.Stage, session.CatalogGeneration, out GuildBossPreviewEncounter encounter, out GameObject prefab, out string missing)) { Notify(missing); return; }
        var launched = GuildBossJournal.Parse(uid, Journal.Serialize(uid)); launched.MarkLaunched();
        if (!Persist(launched)) { Notify(Crow.Guild.GuildLocalization.T("전투 시작 기록을 저장하지 못했습니다. 다시 시도해 주세요.")); return; }
        Journal = launched;
        long version = identity;
        battleIdentity = version;
        // Back-dates the local start by the server time already used. For example, 30,000 ms
        // elapsed with Now at 100 s gives startedAt 70 s.
        double startedAt = Now - Math.Max(0, (serverNow - session.StartedAt) / 1000d);
        if (!Singleton<BattleManager>.Instance.TryStartGuildBossAuthorized(encounter, prefab, session.SessionId, startedAt, result =>
        {
            if (Owns(version)) FreezeResult(result);
        }, out string startError))
        {
            battleIdentity = -1;
            Notify(startError + Crow.Guild.GuildLocalization.T(" 중단 결과 확인을 눌러 주세요."));
            return;
        }
        CloseBattleEntryPopups(version, session.SessionId);
        if (!Owns(version)) return;
        Notify(Crow.Guild.GuildLocalization.T("전투 중 · 종료 시 결과를 즉시 제출합니다. 입장권은 반환되지 않습니다."));
    }

    /// <summary>
    /// After a retried start command is confirmed with no battle, a live session without a result
    /// is frozen as aborted and submitted.
    /// </summary>
    private void SettleOrphanStart()
    {
        if (Journal == null || Journal.IsTerminal || Journal.Frozen != null)
        { Notify(Crow.Guild.GuildLocalization.T("요청 결과를 확인했습니다.")); return; }
        FreezeAborted();
        Notify(Crow.Guild.GuildLocalization.T("이번 전투는 기록되지 않았습니다."));
    }

    /// <summary>
    /// Ownership is checked again before each close, and each popup closes only if it is still the
    /// current popup of its type.
    /// </summary>
    private void CloseBattleEntryPopups(long version, string runId)
    {
        if (!OwnsBattle(version, runId) || !Singleton<PopupManager>.HasInstance) return;
        PopupManager popups = Singleton<PopupManager>.Instance;
        PopupGuildBoss boss = popups.GetCurrentPopup<PopupGuildBoss>();
        PopupGuild guild = popups.GetCurrentPopup<PopupGuild>();
        if (boss != null && OwnsBattle(version, runId) && popups.GetCurrentPopup<PopupGuildBoss>() == boss) boss.Close();
        if (guild != null && OwnsBattle(version, runId) && popups.GetCurrentPopup<PopupGuild>() == guild) guild.Close();
    }
    /// <summary>
    /// True only for this account's own battle showing the given run or session id.
    /// </summary>
    private bool OwnsBattle(long version, string runId) => Owns(version) && battleIdentity == version && InBattle && CurrentRunId == runId;

    /// <summary>
    /// Ignores results from an account change or from another run, catalog or stage. Otherwise it
    /// freezes the submit payload into the journal, saves it and starts submission.
    /// </summary>
    private void FreezeResult(GuildBossPreviewResult result)
    {
        if (Journal == null || result.Reason == GuildBossPreviewEndReason.AccountChanged || result.RunId != CurrentRunId || result.CatalogGeneration != Journal.Session.CatalogGeneration || result.Stage != Journal.Session.Stage.Stage) return;
        var payload = new Dictionary<string, object> { ["weekId"] = Journal.Session.WeekId, ["sessionId"] = Journal.Session.SessionId, ["endReason"] = result.Reason.ToString(), ["elapsedMs"] = ReportedElapsedMs(result.Reason, result.ElapsedSeconds, Journal.Session.StartedAt, serverLowerAnchor, anchorAt, Now), ["bossContributions"] = result.BossContributions.ToArray(), ["damageUnits"] = result.ContributionUnits };
        if (!Journal.Freeze(payload) || !Persist(Journal)) { Notify(Crow.Guild.GuildLocalization.T("결과 저장에 실패했습니다. 게임을 종료하지 말고 결과 확인을 눌러 주세요.")); return; }
        SubmitFrozen();
    }

    /// <summary>
    /// TimedOut always reports 120000. Any non-finite input, a missing server time or a local clock
    /// behind the anchor reports 0. Otherwise the lower of combat time and estimated server time
    /// since start is floored and clamped to 0–120000. For example, combat 50.4 s against server
    /// 40,000 ms plus 5 s local gives 45000.
    /// </summary>
    public static long ReportedElapsedMs(GuildBossPreviewEndReason reason, double combatElapsedSeconds, long startedAtMs, double confirmedServerNowMs, double receivedAtSeconds, double monotonicNowSeconds)
    {
        if (reason == GuildBossPreviewEndReason.TimedOut) return 120000;
        // Combat-local and monotonic local time remove pause distortion but are never a
        // security boundary. Anchor them to the last server observation without allowing
        // local elapsed time to exceed that very same observation's real server offset.
        if (double.IsNaN(combatElapsedSeconds) || double.IsInfinity(combatElapsedSeconds) ||
            double.IsNaN(confirmedServerNowMs) || double.IsInfinity(confirmedServerNowMs) || confirmedServerNowMs <= 0 ||
            double.IsNaN(receivedAtSeconds) || double.IsInfinity(receivedAtSeconds) ||
            double.IsNaN(monotonicNowSeconds) || double.IsInfinity(monotonicNowSeconds) || monotonicNowSeconds < receivedAtSeconds) return 0;
        double localServerMs = confirmedServerNowMs - startedAtMs + (monotonicNowSeconds - receivedAtSeconds) * 1000;
        return (long)Math.Clamp(Math.Floor(Math.Min(combatElapsedSeconds * 1000, localServerMs)), 0, 120000);
    }

    private static string SubmissionPendingMessage => Crow.Guild.GuildLocalization.T("전투 결과를 서버에서 확인하고 있습니다. 자동으로 다시 확인합니다.");

    /// <summary>
    /// The command must be a submit for the journal's storage generation and epoch whose payload
    /// equals the frozen result exactly.
    /// </summary>
    private bool MatchesSubmission(GuildCommandLedger.Command command)
        => command != null && Journal?.Frozen != null && command.Endpoint == "submitGuildBossBattle" && command.StorageGeneration == Journal.StorageGeneration && command.ExpectedEpoch == Journal.Session.MembershipEpoch && Journal.Session.Accepts(command.Payload) && GuildCommandPayload.Equal(command.Payload, Journal.Frozen);
    /// <summary>
    /// A submission wait stays valid only while its identity, session, storage generation and
    /// frozen payload still match a live, non-recovery journal, and membership, when known, still
    /// matches.
    /// </summary>
    private bool OwnsSubmission(SubmissionWait wait)
    {
        if (wait == null || submissionWait != wait || !Owns(wait.Identity) || Corrupt || Journal == null || Journal.IsTerminal || Journal.RecoveryOnly || Journal.Session.SessionId != wait.SessionId || Journal.StorageGeneration != wait.StorageGeneration || !GuildCommandPayload.Equal(Journal.Frozen, wait.Frozen) || !Singleton<GuildManager>.HasInstance || Singleton<GuildManager>.Instance.EconomyRecoveryCorrupt) return false;
        GuildManager guild = Singleton<GuildManager>.Instance;
        if (guild.StorageScopeKnown && guild.StorageGeneration != wait.StorageGeneration)
            return false;
        if (guild.State != null && (!guild.State.InGuild || guild.State.Guild.GuildId != Journal.Session.GuildId || guild.State.MembershipEpoch != Journal.Session.MembershipEpoch)) return false;
        // A captured command must still be the ledger's pending boss command object, with an
        // unchanged request envelope.
        try { return wait.Command == null || (ReferenceEquals(guild.PendingBossCommand, wait.Command) && MatchesSubmission(wait.Command) && GuildCommandPayload.Equal(wait.CommandEnvelope, wait.Command.ToRequest())); }
        catch (Exception) { return false; }
    }
    // A stop keeps the immutable frozen result and the validated exact command; a later
    // submission for the same session gets a single attempt, or Recover decides.
    private void StopSubmission(SubmissionWait wait, string message)
    {
        if (submissionWait != wait) return;
        submissionWait = null;
        resumeSubmissionChecked = true;
        stoppedSubmissionSessionId = wait.SessionId;
        // Marks the result unconfirmed unless the journal has already reached a terminal state.
        submissionUnconfirmed = Journal?.IsTerminal != true;
        Notify(message);
    }
    /// <summary>
    /// Opens a submission wait for the frozen result, optionally bound to an existing ledger
    /// command. A session stopped earlier gets one attempt, otherwise six. The owner counts as
    /// verified only if GuildManager already holds member state.
    /// </summary>
    private void BeginSubmission(GuildCommandLedger.Command command = null)
    {
        if (submissionWait != null || submissionInFlight || Journal?.Frozen == null || Journal.IsTerminal || Journal.RecoveryOnly || (command != null && !MatchesSubmission(command))) return;
        var wait = new SubmissionWait { Identity = identity, SessionId = Journal.Session.SessionId, StorageGeneration = Journal.StorageGeneration, Frozen = GuildCommandPayload.Copy(Journal.Frozen), StartedAt = Now, NextAttemptAt = Now, Command = command, CommandEnvelope = command?.ToRequest(), OwnerVerified = Singleton<GuildManager>.Instance.State != null, MaxAttempts = stoppedSubmissionSessionId == Journal.Session.SessionId ? 1 : SubmissionMaxAttempts };
        submissionWait = wait;
        resumeSubmissionChecked = true;
        if (!OwnsSubmission(wait)) { StopSubmission(wait, Error("BOSS_RECOVERY_UNAVAILABLE")); return; }
        TickSubmissionWait();
    }

    public void ResumePendingResult()
    {
        // Lets the UI advance any waiting submission right away instead of on the next frame.
        if (EnsureAccount()) TickSubmissionWait();
    }

    /// <summary>
    /// Per-frame driver for submission. It resumes a matching pending command once per identity. It
    /// stops after 120 seconds, after the attempt limit or when ownership lapses. Retries are
    /// spaced out, and the owner is verified before the first submit.
    /// </summary>
    private void TickSubmissionWait()
    {
        if (!EnsureAccount() || !Singleton<GuildManager>.HasInstance) return;
        GuildManager guild = Singleton<GuildManager>.Instance;
        guild.EnsureFreshness();
        if (!resumeSubmissionChecked)
        {
            resumeSubmissionChecked = true;
            if (!Corrupt && Journal?.Frozen != null && !Journal.IsTerminal && !Journal.RecoveryOnly && MatchesSubmission(guild.PendingBossCommand)) BeginSubmission(guild.PendingBossCommand);
        }
        SubmissionWait wait = submissionWait;
        if (wait == null || wait.Awaiting) return;
        if (!OwnsSubmission(wait)) { StopSubmission(wait, Error("BOSS_RECOVERY_UNAVAILABLE")); return; }
        // Treat every impossible clock value as already expired.
        double now = Now;
        // Stopping keeps the frozen result, so a later manual Retry can send the same request
        // again.
        if (double.IsNaN(now) || double.IsInfinity(now) || now < wait.StartedAt || now - wait.StartedAt >= SubmissionWaitSeconds || wait.Attempts >= wait.MaxAttempts || (!wait.OwnerVerified && wait.OwnerAttempts >= SubmissionMaxAttempts)) { StopSubmission(wait, Crow.Guild.GuildLocalization.T("자동 결과 확인을 잠시 멈췄습니다. 결과 확인을 누르면 저장한 같은 요청을 다시 확인합니다.")); return; }
        if (now < wait.NextAttemptAt || Refreshing || submissionInFlight) return;
        if (wait.Command != null && !guild.CanRetryBoss) return;
        if (!wait.OwnerVerified) { ReadSubmissionOwner(wait); return; }
        // Delays a retry until estimated server time since the session started reaches the
        // reported elapsedMs. For example, elapsedMs 60,000 with 55,000 plus 3 s local gives
        // 58,000 and waits.
        if (wait.Command != null && serverLowerAnchor > 0 && now >= anchorAt && serverLowerAnchor - Journal.Session.StartedAt + (now - anchorAt) * 1000 < Convert.ToInt64(wait.Frozen["elapsedMs"])) return;
        wait.Awaiting = true;
        int attempt = ++wait.Attempts;
        operationStarted = now;
        submissionInFlight = true;
        submissionUnconfirmed = false;
        Notify(SubmissionPendingMessage);
        if (!OwnsSubmission(wait)) { if (submissionWait == wait) { wait.Awaiting = false; submissionInFlight = false; StopSubmission(wait, Error("BOSS_RECOVERY_UNAVAILABLE")); } return; }
        Action<bool, string> completed = (ok, error) =>
        {
            // The attempt number makes replies from superseded attempts no-ops.
            if (!Owns(wait.Identity) || submissionWait != wait || !wait.Awaiting || wait.Attempts != attempt) return;
            wait.Awaiting = false; submissionInFlight = false;
            // A terminal journal means AcceptCommandResponse recorded the server outcome, so the
            // wait ends and rank and rewards are reloaded.
            if (ok && Journal?.IsTerminal == true) { submissionWait = null; submissionUnconfirmed = false; Notify(Crow.Guild.GuildLocalization.T("전투 결과가 반영되었습니다. 획득 보상을 확인해 주세요.")); RefreshBoss(null, true); return; }
            if (wait.Command == null && MatchesSubmission(guild.PendingBossCommand)) { wait.Command = guild.PendingBossCommand; wait.CommandEnvelope = wait.Command.ToRequest(); }
            if (!ok && OwnsSubmission(wait) && wait.Command != null && stoppedSubmissionSessionId != wait.SessionId)
            {
                // Back-off is min(8, 2^(attempts-1)) seconds, so 1, 2, 4, 8, 8.
                wait.NextAttemptAt = Now + Math.Min(8, Math.Pow(2, wait.Attempts - 1));
                Notify(SubmissionPendingMessage);
            }
            else StopSubmission(wait, Error(error));
        };
        if (wait.Command != null) guild.RetryBossCommand(completed);
        else guild.SendBossCommand("submitGuildBossBattle", wait.Frozen, completed);
        // If sending created a ledger command synchronously, it is captured now so later attempts
        // retry that exact command.
        if (submissionWait == wait && wait.Command == null && MatchesSubmission(guild.PendingBossCommand)) { wait.Command = guild.PendingBossCommand; wait.CommandEnvelope = wait.Command.ToRequest(); }
    }

    /// <summary>
    /// Reads current membership before the first submit. A ready owner with a matching guild and
    /// epoch unlocks submission, a mismatch or malformed reply stops it, and a failed or not-ready
    /// read backs off like submit attempts.
    /// </summary>
    private void ReadSubmissionOwner(SubmissionWait wait)
    {
        wait.Awaiting = true;
        int attempt = ++wait.OwnerAttempts;
        submissionInFlight = true;
        Notify(SubmissionPendingMessage);
        if (!OwnsSubmission(wait)) { if (submissionWait == wait) { wait.Awaiting = false; submissionInFlight = false; StopSubmission(wait, Error("BOSS_RECOVERY_UNAVAILABLE")); } return; }
        Action<JObject> completed = json =>
        {
            if (!Owns(wait.Identity) || submissionWait != wait || !wait.Awaiting || wait.OwnerAttempts != attempt || wait.OwnerVerified) return;
            wait.Awaiting = false; submissionInFlight = false;
            if (!OwnsSubmission(wait)) { StopSubmission(wait, Error("BOSS_RECOVERY_UNAVAILABLE")); return; }
            if (json != null)
            {
                // The current member read succeeded; a malformed or mismatching owner stops here.
                var owner = GuildMyState.Parse(json);
                if (owner == null || owner.StorageGeneration != wait.StorageGeneration ||
                    (owner.Ready && (!owner.InGuild || owner.Guild.GuildId != Journal.Session.GuildId || owner.MembershipEpoch != Journal.Session.MembershipEpoch))) { StopSubmission(wait, Error("BOSS_RECOVERY_UNAVAILABLE")); return; }
                if (owner.Ready) { wait.OwnerVerified = true; wait.NextAttemptAt = Now; TickSubmissionWait(); return; }
            }
            wait.NextAttemptAt = Now + Math.Min(8, Math.Pow(2, wait.OwnerAttempts - 1)); Notify(SubmissionPendingMessage);
        };
        transport("getMyGuild", new Dictionary<string, object> { ["contractVersion"] = 1 }, completed, _ => completed(null));
    }
    /// <summary>
    /// Chooses how a frozen result is delivered. It resumes a matching pending command, refuses
    /// while another guild command is pending, and sends to Recover without a server time or after
    /// expiry. A timed-out result is deferred until the battle end.
    /// </summary>
    private void SubmitFrozen()
    {
        if (!EnsureAccount() || Corrupt || Journal?.Frozen == null || Journal.IsTerminal || submissionInFlight || submissionWait != null) return;
        // The result is saved again before any network work, so it survives a restart.
        if (!Persist(Journal)) { Notify(Crow.Guild.GuildLocalization.T("결과 저장에 실패했습니다. 게임을 종료하지 말고 결과 확인을 눌러 주세요.")); return; }
        GuildManager guild = Singleton<GuildManager>.Instance;
        guild.EnsureFreshness();
        if (MatchesSubmission(guild.PendingBossCommand)) { BeginSubmission(guild.PendingBossCommand); return; }
        if (guild.HasPendingGuildCommand) { Notify(Error("BOSS_BUSY")); return; }
        // Without an authenticated server time, or once the session has expired, only
        // Recover can decide the outcome.
        if (Journal.RecoveryOnly || serverLowerAnchor <= 0 || Now < anchorAt || serverLowerAnchor + (Now - anchorAt) * 1000 >= Journal.Session.ExpiresAt) { Recover(); return; }
        if ((string)Journal.Frozen["endReason"] == GuildBossPreviewEndReason.TimedOut.ToString() && serverLowerAnchor + (Now - anchorAt) * 1000 < Journal.Session.BattleEndsAt) { submitWhenReady = true; Notify(Crow.Guild.GuildLocalization.T("저장한 시간 종료 결과를 서버 종료 시각에 제출합니다.")); return; }
        BeginSubmission();
    }

    /// <summary>
    /// Settles the ledger's pending boss command first. A submit is resumed only if it matches the
    /// frozen result. Otherwise a live frozen journal is submitted, a live unfrozen journal is
    /// recovered, and with nothing pending the state is refreshed.
    /// </summary>
    public void Retry()
    {
        if (!EnsureAccount() || Corrupt || Refreshing || entryWait != null || submissionWait != null || submissionInFlight) return;
        if (provisional != null && !provisional.Linked) return;
        GuildManager guild = Singleton<GuildManager>.Instance;
        if (guild.CanRetryBoss)
        {
            string endpoint = guild.PendingBossCommand.Endpoint;
            if (endpoint == "submitGuildBossBattle")
            {
                // This exact ledger command is the uncertain submit intent.
                if (MatchesSubmission(guild.PendingBossCommand)) BeginSubmission(guild.PendingBossCommand);
                else Notify(Error("BOSS_RECOVERY_UNAVAILABLE"));
                return;
            }
            long version = identity;
            operationStarted = Now;
            guild.RetryBossCommand((ok, error) =>
            {
                if (!Owns(version)) return;
                // A confirmed start with no battle attached is settled as an aborted attempt.
                if (ok && endpoint == "startGuildBossBattle") { SettleOrphanStart(); return; }
                Notify(ok ? Crow.Guild.GuildLocalization.T("요청 결과를 확인했습니다.") : Error(error));
                // A confirmed response means the unknown intent reached terminal
                // state. Explicitly reacquire current rank/ticket/result facts too.
                if (ok) RefreshBoss(null, true);
            });
            return;
        }
        if (Journal?.Frozen != null && !Journal.IsTerminal) { SubmitFrozen(); return; }
        if (Journal != null && !Journal.IsTerminal) { Recover(); return; }
        Refresh();
    }

    /// <summary>
    /// Asks the server for the journal session's outcome. A finished or expired session is recorded
    /// and the state reloaded. A still-running session with a frozen result is submitted. Anything
    /// else is left as it is.
    /// </summary>
    public void Recover()
    {
        if (!EnsureAccount() || Corrupt || Refreshing || Journal == null)
            return;
        if (Singleton<GuildManager>.Instance.HasPendingBossCommand)
        { if (MatchesSubmission(Singleton<GuildManager>.Instance.PendingBossCommand)) BeginSubmission(Singleton<GuildManager>.Instance.PendingBossCommand); return; }
        if (submissionInFlight || submissionWait != null) return;
        // Without a known storage generation, refresh membership once and retry.
        if (!Singleton<GuildManager>.Instance.StorageScopeKnown)
        {
            // If the membership refresh fails, nothing more happens until the next call.
            Singleton<GuildManager>.Instance.Refresh((ok, _) => { if (ok) Recover(); });
            return;
        }
        Refreshing = true; long version = identity; operationStarted = Now;
        transport("recoverGuildBossBattle", new Dictionary<string, object> { ["contractVersion"] = 1, ["weekId"] = Journal.Session.WeekId, ["sessionId"] = Journal.Session.SessionId }, json =>
        {
            if (!Owns(version)) return;
            Refreshing = false;
            try
            {
                if ((bool?)json["ok"] != true) { Notify(Error((string)json["code"])); return; }
                // A missing storage scope or a session that does not match throws into the catch,
                // which reports that the result could not be verified.
                if (!GuildStorageScope.IsReadyResponse(json, Journal.StorageGeneration)) throw new ArgumentException();
                var recovered = GuildBossSession.Parse(json["session"] as JObject);
                if (recovered.SessionId != Journal.Session.SessionId || recovered.CatalogGeneration != Journal.Session.CatalogGeneration) throw new ArgumentException();
                serverAnchor = serverLowerAnchor = GuildBossWire.Number(json["serverNow"], MaxWireNumber, 1); anchorAt = Now;
                if (recovered.State != "started" || serverLowerAnchor >= recovered.ExpiresAt)
                {
                    GuildBossJournal final = GuildBossJournal.Parse(uid, Journal.Serialize(uid));
                    final.Complete(json); if (!Persist(final)) throw new ArgumentException(); Journal = final;
                    Notify(recovered.State == "submitted" ? Crow.Guild.GuildLocalization.T("서버에 반영된 결과를 확인했습니다.") : Crow.Guild.GuildLocalization.T("전투가 만료되었습니다. 입장권은 반환되지 않습니다."));
                    RefreshBoss(null, true);
                }
                else if (Journal.Frozen != null && !Journal.RecoveryOnly) SubmitFrozen();
                else Notify(Crow.Guild.GuildLocalization.T("복구한 전투는 재실행하지 않습니다. 저장된 결과가 없다면 중단 처리하거나 만료를 기다려 주세요."));
            }
            catch (Exception) { Notify(Crow.Guild.GuildLocalization.T("복구 결과를 검증하지 못했습니다. 다시 확인해 주세요.")); }
        }, _ => { if (Owns(version)) { Refreshing = false; Notify(Crow.Guild.GuildLocalization.T("복구 요청 결과를 확인하지 못했습니다.")); } });
    }

    /// <summary>
    /// Lets the player give up on a live session that has no result and is not on screen. It is
    /// then submitted as aborted.
    /// </summary>
    public void AbandonInterrupted()
    {
        if (!EnsureAccount() || Corrupt || Journal == null || Journal.IsTerminal || Journal.Frozen != null || InBattle || Singleton<GuildManager>.Instance.Busy) return;
        FreezeAborted();
    }

    private void FreezeAborted()
    {
        // An abort reports zero elapsed time and zero damage for three boss contributions.
        var payload = new Dictionary<string, object> { ["weekId"] = Journal.Session.WeekId, ["sessionId"] = Journal.Session.SessionId, ["endReason"] = GuildBossPreviewEndReason.Aborted.ToString(), ["elapsedMs"] = (long)0, ["bossContributions"] = new[] { "0", "0", "0" }, ["damageUnits"] = "0" };
        if (Journal.Freeze(payload) && Persist(Journal)) SubmitFrozen();
    }

    /// <summary>
    /// Returns from this account's battle to the normal scene. An unlinked finished run just
    /// returns. A journal battle must have its result saved first, or the player stays in the
    /// battle.
    /// </summary>
    public void ReturnToNormal()
    {
        if (!EnsureAccount() || battleIdentity != identity || !InBattle) return;
        ProvisionalRun run = provisional;
        if (run != null && !run.Linked && run.Result != null)
        {
            Singleton<BattleManager>.Instance.AbortGuildBossPreview();
            GuildBossBattleHUD.Hide(this);
            if (Singleton<BattleManager>.Instance.ReturnFromGuildBossPreview()) Singleton<PopupManager>.Instance.OpenUnique<PopupGuildBoss>();
            return;
        }
        if (Journal == null) return;
        Singleton<BattleManager>.Instance.AbortGuildBossPreview();
        if (Journal.Frozen == null || durableFrozenSessionId != Journal.Session.SessionId && !Persist(Journal)) { Notify(Crow.Guild.GuildLocalization.T("전투 결과를 저장하지 못해 복귀할 수 없습니다. 결과 확인을 다시 눌러 주세요.")); return; }
        GuildBossBattleHUD.Hide(this); provisional = null;
        if (Singleton<BattleManager>.Instance.ReturnFromGuildBossPreview()) Singleton<PopupManager>.Instance.OpenUnique<PopupGuildBoss>();
    }
    /// <summary>
    /// Aborts only when the current battle view allows it.
    /// </summary>
    public void AbortCurrentBattle() { if (TryGetBattleView(out GuildBossBattlePresentation view) && view.CanAbort) Singleton<BattleManager>.Instance.AbortGuildBossPreview(); }

    /// <summary>
    /// Claims stage rewards for a week. ALREADY_CLAIMED counts as a stable outcome, and stable
    /// outcomes reload state unless refreshAfter is false.
    /// </summary>
    public void Claim(string week, int mask, Action<bool, string> done = null, bool refreshAfter = true)
    {
        if (!EnsureAccount() || Corrupt) { done?.Invoke(false, "BOSS_RECOVERY_UNAVAILABLE"); return; }
        long version = identity; operationStarted = Now;
        Singleton<GuildManager>.Instance.SendBossCommand("claimGuildBossRewards", new Dictionary<string, object> { ["weekId"] = week, ["stageMask"] = mask }, (ok, error) =>
        {
            if (!Owns(version)) return; bool stable = ok || error == "ALREADY_CLAIMED";
            Notify(ok ? Crow.Guild.GuildLocalization.T("길드 코인이 지급되었습니다.") : stable ? Crow.Guild.GuildLocalization.T("이미 수령한 보상입니다. 서버 지급 상태를 확인했습니다.") : Error(error));
            done?.Invoke(stable, stable ? null : error);
            if (stable && refreshAfter) RefreshBoss(null, true);
        });
    }

    /// <summary>
    /// BOSS_PENDING has its own text. Any other code is appended to a generic failure message, with
    /// a connection error shown for null.
    /// </summary>
    public static string Error(string code) => code == "BOSS_PENDING" ? Crow.Guild.GuildLocalization.T("요청 결과가 아직 확인되지 않았습니다. 결과 확인을 눌러 같은 요청을 확인하세요.") : Crow.Guild.GuildLocalization.T("길드 보스 요청을 완료하지 못했습니다: ") + (code ?? Crow.Guild.GuildLocalization.T("연결 오류"));

    /// <summary>
    /// Bumping identity and request makes any callback that arrives after destruction a no-op.
    /// </summary>
    protected override void OnDestroy()
    {
        identity++; request++;
        GuildBossBattleHUD.Hide(this);
        base.OnDestroy();
        Crow.Guild.GuildTicketCurrency.NotifyChanged();
    }

    /// <summary>
    /// Local state of one battle started before server confirmation. Predecessor is set only for
    /// chained runs, and StartCommandId ties it to its server session.
    /// </summary>
    private sealed class ProvisionalRun
    {
        public string RunId;
        public string Catalog;
        public string Week;
        public int Stage;
        public int Attempts;
        public double StartedAt;
        public double NextAttemptAt;
        public bool Sent;
        public bool Awaiting;
        public bool Linked;
        public GuildBossPreviewResult Result;
        public string Predecessor;
        public bool TicketSpent;
        public bool Dispatched;
        public double DispatchedAt;
        public string StartCommandId;
    }

    /// <summary>
    /// Created with Attempts 1 and Awaiting true, so a new wait stands for a request already in
    /// flight.
    /// </summary>
    private sealed class EntryWait
    {
        public long Identity;
        public long MembershipEpoch;
        public string StorageGeneration;
        public string GuildId;
        public string Week;
        public string Catalog;
        public double StartedAt;
        public double NextAttemptAt;
        public Func<bool> IsOpen;
        public Action<string> Failed;
        public GuildCommandLedger.Command Command;
        public int Attempts = 1;
        public bool Awaiting = true;
    }

    /// <summary>
    /// Holds a copy of the frozen payload and the captured command envelope, so OwnsSubmission can
    /// detect any later change.
    /// </summary>
    private sealed class SubmissionWait
    {
        public long Identity;
        public string SessionId;
        public string StorageGeneration;
        public Dictionary<string, object> Frozen;
        public Dictionary<string, object> CommandEnvelope;
        public GuildCommandLedger.Command Command;
        public double StartedAt;
        public double NextAttemptAt;
        public int Attempts;
        public int MaxAttempts;
        public int OwnerAttempts;
        public bool Awaiting;
        public bool OwnerVerified;
    }
}
