/*
 * Keeps a per-account, client-side guild economy (wallet, attendance, missions, shop and stage
 * tickets) in step with the guild server state held by GuildManager. Each Update re-checks the
 * signed-in account, then runs a server drain that seeds the local tables and replays queued local
 * actions to the server as reports. It then rebuilds a cached snapshot only when its inputs
 * change, and raises Changed at most once per frame. Public actions mutate GuildLocalData through
 * GuildLocalEconomy, save, rebuild and notify. Asynchronous callbacks carry the session and
 * request counters captured at send time and are dropped if the account changed or a newer request
 * was issued.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crow.Guild;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;

public sealed class GuildEconomyManager : Singleton<GuildEconomyManager>
{
    /// <summary>
    /// Backing field for Message, which starts with the loading text; uid stays null until
    /// EnsureAccount accepts a valid account.
    /// </summary>
    private string uid, message = GuildLocalization.T("길드 정보를 불러오고 있습니다.");
    /// <summary>
    /// A generation of -1 means no account is loaded; a deliveryRevision of -1 never equals a real
    /// revision, so the first ObserveDelivery call always loads the delivery queue.
    /// </summary>
    private int generation = -1;
    private long deliveryRevision = -1;

    public event Action Changed;
    public GuildEconomySnapshot Snapshot { get; private set; }

    public string Message
    {
        get
        {
            // Delivery state overrides the stored text: a corrupt delivery queue wins first, then
            // a pending delivery, and only otherwise the stored message is returned.
            ObserveDelivery();
            return deliveryCorrupt
                ? GuildLocalization.T("상품 지급 복구 정보를 읽을 수 없습니다. 고객지원에서 확인해 주세요.")
                : deliveryPending
                ? GuildLocalization.T("구매한 상품을 지급하고 있습니다. 지급 확인으로 다시 확인할 수 있습니다.")
                : message;
        }
        private set { message = value; }
    }
    /// <summary>
    /// Pending and corrupt queues both count as an open delivery, but only a readable pending queue
    /// can be retried from here.
    /// </summary>
    public bool HasPendingShopDelivery { get { ObserveDelivery(); return deliveryPending || deliveryCorrupt; } }
    public bool CanRetryShopDelivery { get { ObserveDelivery(); return deliveryPending && !deliveryCorrupt; } }
    /// <summary>
    /// Incremented on every account switch and on destroy; asynchronous callbacks compare against
    /// the value they captured.
    /// </summary>
    public long SessionVersion { get; private set; }
    /// <summary>
    /// Covers both the wallet drain and a guild refresh, so callers can show one busy indicator.
    /// </summary>
    public bool Refreshing { get { return drainInFlight || refreshing; } }
    /// <summary>
    /// Without a valid account the wallet reads 0 instead of touching any table.
    /// </summary>
    public long Wallet { get { return EnsureAccount() ? GuildLocalEconomy.Wallet(Local) : 0; } }
    public bool AttendedToday { get { return EnsureAccount() && GuildLocalEconomy.AttendedOn(Local, CurrentDay); } }
    /// <summary>
    /// Each collaborator below is reached through a delegate field, so the rest of the class calls
    /// these instead of naming the singletons directly.
    /// </summary>
    private Action<string> missionNotice = text => { if (Singleton<PopupManager>.HasInstance) Singleton<PopupManager>.Instance.SimpleMessage(text); };
    /// <summary>
    /// One-entry cache for FormatUtcDay, shared across all instances because both fields are
    /// static.
    /// </summary>
    static DateTime formattedUtcDate = DateTime.MinValue;
    static string formattedUtcDay;
    private Action<Chart.CostType, long> presentReward = PresentReward;
    private Func<double> clock = () => Time.realtimeSinceStartupAsDouble;
    private Func<(string Uid, int Generation)> accountReader = ReadRuntimeAccount;
    /// <summary>
    /// Yields null while ACManager is missing or not on online time; a null day blocks Ready,
    /// snapshots, mission tracking and tickets.
    /// </summary>
    private Func<string> dayReader = () => Singleton<ACManager>.HasInstance && Singleton<ACManager>.Instance.isOnlineTime
        ? FormatUtcDay(Singleton<ACManager>.Instance.dateTimeUtc) : null;
    /// <summary>
    /// Each table reader returns null until DataManager reports that table as loaded.
    /// </summary>
    private Func<User.MissionData> progressReader = () => Singleton<DataManager>.HasInstance && Singleton<DataManager>.Instance.HasUserData("MissionData")
        ? Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData") : null;
    private Func<User.GuildLocalData> localReader = () => Singleton<DataManager>.HasInstance && Singleton<DataManager>.Instance.HasUserData("GuildLocalData")
        ? Singleton<DataManager>.Instance.GetTable<User.GuildLocalData>("GuildLocalData") : null;
    private Func<User.CoinData> coinReader = () => Singleton<DataManager>.HasInstance && Singleton<DataManager>.Instance.HasUserData("CoinData")
        ? Singleton<DataManager>.Instance.GetTable<User.CoinData>("CoinData") : null;
    /// <summary>
    /// Runs the mutation through ExecuteCriticalMutation and forwards only its success flag to
    /// done.
    /// </summary>
    private Action<Action, Action<bool>> criticalSave = (mutation, done) =>
        Singleton<FirebaseUserDataManager>.Instance.ExecuteCriticalMutation(mutation, ok => done(ok));
    private Action<string, Dictionary<string, object>, Action<JObject>, Action<GuildTransportError>> transport = (endpoint, payload, success, failure) =>
        Singleton<FirebaseFunctionsManager>.Instance.CallGuild(endpoint, payload, success, failure);
    /// <summary>
    /// Saves the guild table and, when given, the coin table; BuyTicket passes null because tickets
    /// cost no coin table.
    /// </summary>
    private Action<User.GuildLocalData, User.CoinData> saveTables = (data, coins) =>
    {
        data.SaveData(false, true);
        if (coins != null) coins.SaveData(false, true);
    };

    private double Now { get { return clock(); } }
    private string CurrentDay { get { return dayReader(); } }
    private User.MissionData ProgressData { get { return progressReader(); } }
    private User.GuildLocalData Local { get { return localReader(); } }
    /// <summary>
    /// Gate for every player action. Beyond local checks, the snapshot's guild id, membership epoch
    /// and server day must all match the live guild state and current day. When the UTC day rolls
    /// over, Ready stays false until the next RebuildSnapshot sees the new day in its key.
    /// </summary>
    public bool Ready
    {
        get
        {
            if (!EnsureAccount() || Snapshot == null || buyInFlight || seedSavePending || !Singleton<GuildManager>.HasInstance) return false;
            GuildManager guild = Singleton<GuildManager>.Instance;
            GuildMyState state = guild.State;
            User.GuildLocalData local = Local;
            return local != null && local.Seeded && !guild.EconomyRecoveryCorrupt
                && !HasLegacyPendingCommand && guild.HasFreshState && state != null && state.InGuild && Snapshot.Enabled
                && Snapshot.InGuild && state.Guild.GuildId == Snapshot.GuildId
                && state.MembershipEpoch == Snapshot.MembershipEpoch && CurrentDay == Snapshot.ServerDay;
        }
    }
    /// <summary>
    /// A pending economy command without the localEconomyClient payload flag, or one that cannot be
    /// captured, counts as legacy; it blocks Ready and Refresh.
    /// </summary>
    public bool HasLegacyPendingCommand
    {
        get
        {
            if (!Singleton<GuildManager>.HasInstance || !Singleton<GuildManager>.Instance.HasPendingEconomyCommand) return false;
            GuildCommandLedger.Command command = Singleton<GuildManager>.Instance.CapturePendingEconomyCommand();
            return command == null || command.Payload?.ContainsKey("localEconomyClient") != true;
        }
    }

    /// <summary>
    /// Every value that can alter the built snapshot, kept so RebuildSnapshot can skip rebuilding
    /// when none changed.
    /// </summary>
    private struct SnapshotInputs
    {
        public string Day, GuildId, MissionDay, ClaimedMissions, WeekId, WeekPurchases, MonthId, MonthPurchases;
        public string TicketRefillDay, TicketShopWeek;
        public int? Level;
        public long MembershipEpoch, MembershipVersion;
        public long? DailyExpUsed;
        public bool Enabled;
        public double Wallet, Tickets, TicketShopPurchased;
        /// <summary>
        /// Doubles are compared with Equals, so two NaN values count as equal; strings compare
        /// ordinally, so case differences count as a change.
        /// </summary>
        public bool SameAs(in SnapshotInputs other)
        {
            return MembershipEpoch == other.MembershipEpoch && MembershipVersion == other.MembershipVersion
                && Enabled == other.Enabled && Level == other.Level && DailyExpUsed == other.DailyExpUsed
                && Wallet.Equals(other.Wallet) && Tickets.Equals(other.Tickets)
                && TicketShopPurchased.Equals(other.TicketShopPurchased)
                && string.Equals(Day, other.Day, StringComparison.Ordinal)
                && string.Equals(GuildId, other.GuildId, StringComparison.Ordinal)
                && string.Equals(MissionDay, other.MissionDay, StringComparison.Ordinal)
                && string.Equals(ClaimedMissions, other.ClaimedMissions, StringComparison.Ordinal)
                && string.Equals(WeekId, other.WeekId, StringComparison.Ordinal)
                && string.Equals(WeekPurchases, other.WeekPurchases, StringComparison.Ordinal)
                && string.Equals(MonthId, other.MonthId, StringComparison.Ordinal)
                && string.Equals(MonthPurchases, other.MonthPurchases, StringComparison.Ordinal)
                && string.Equals(TicketRefillDay, other.TicketRefillDay, StringComparison.Ordinal)
                && string.Equals(TicketShopWeek, other.TicketShopWeek, StringComparison.Ordinal);
        }
    }
    private SnapshotInputs snapshotKey;
    private bool hasSnapshotKey;
    private bool refreshing, open, changed, drainInFlight, drainedThisSession, seedSavePending, buyInFlight, reporting;
    /// <summary>
    /// Refresh callbacks check requestId while drain callbacks check drainRequest, so starting a
    /// refresh does not invalidate a drain already in flight.
    /// </summary>
    private long requestId, drainRequest;
    /// <summary>
    /// Times on the Now clock, in seconds since startup, before which the drain and report pumps
    /// stay idle.
    /// </summary>
    private double nextDrain, nextReport;
    /// <summary>
    /// The GuildMyState object seen by the last successful drain; a different object showing
    /// GuildMTL above zero triggers another drain.
    /// </summary>
    private object drainedForState;
    private bool deliveryPending, deliveryCorrupt;

    /// <summary>
    /// Formats the UTC date as an eight-digit year-month-day string with the invariant culture,
    /// reformatting only when the date differs from the cached one.
    /// </summary>
    private static string FormatUtcDay(DateTime utc)
    {
        DateTime day = utc.Date;
        if (formattedUtcDay == null || day != formattedUtcDate)
        {
            formattedUtcDate = day;
            formattedUtcDay = day.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }
        return formattedUtcDay;
    }

    /// <summary>
    /// Normalises an empty uid or negative generation to no account. Any change of uid or
    /// generation resets all per-session state and bumps SessionVersion and requestId, so pending
    /// callbacks fail their ownership checks. It also marks a change so listeners see the reset.
    /// Returns whether a valid account is now loaded.
    /// </summary>
    private bool EnsureAccount()
    {
        var account = accountReader();
        string nextUid = account.Uid; int nextGeneration = account.Generation;
        if (string.IsNullOrEmpty(nextUid) || nextGeneration < 0) { nextUid = null; nextGeneration = -1; }
        if (uid != nextUid || generation != nextGeneration)
        {
            uid = nextUid; generation = nextGeneration; SessionVersion++; requestId++;
            Snapshot = null; hasSnapshotKey = false;
            refreshing = drainInFlight = drainedThisSession = seedSavePending = buyInFlight = reporting = false;
            nextDrain = nextReport = 0;
            drainedForState = null;
            deliveryRevision = -1;
            deliveryPending = deliveryCorrupt = false;
            Message = GuildLocalization.T("길드 정보를 불러오고 있습니다.");
            changed = true;
        }
        return !string.IsNullOrEmpty(uid) && generation >= 0;
    }

    /// <summary>
    /// The this != null test uses Unity's object equality, so a destroyed manager owns nothing.
    /// </summary>
    private bool Owns(long session, long request)
    {
        return this != null && EnsureAccount() && SessionVersion == session
            && requestId == request;
    }

    private bool OwnsDrain(long session, long request)
    {
        return this != null && EnsureAccount() && SessionVersion == session
            && drainRequest == request;
    }

    /// <summary>
    /// Reloads the delivery queue only when the global Revision has moved; a non-empty queue means
    /// pending, and changed is raised only when either flag actually flips.
    /// </summary>
    private void ObserveDelivery()
    {
        if (!EnsureAccount() || deliveryRevision == GuildShopDeliveryPending.Revision) return;
        deliveryRevision = GuildShopDeliveryPending.Revision;
        bool corrupt;
        var queue = GuildShopDeliveryPending.Load(uid, out corrupt);
        bool pending = queue != null && queue.Count > 0;
        if (pending != deliveryPending || corrupt != deliveryCorrupt) changed = true;
        deliveryPending = pending; deliveryCorrupt = corrupt;
    }

    /// <summary>
    /// Returns no account while the user data manager is missing, switching accounts or holding
    /// incomplete data, or while the default Firebase app's project id differs from the expected
    /// one.
    /// </summary>
    private static (string Uid, int Generation) ReadRuntimeAccount()
    {
        if (!Singleton<FirebaseUserDataManager>.HasInstance
            || Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress
            || !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData
            || Firebase.FirebaseApp.DefaultInstance?.Options.ProjectId != "your-firebase-project-id")
            return (null, -1);
        return (Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null,
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration);
    }

    /// <summary>
    /// Delivery, drain, reports and snapshot are all processed before Notify, so one Changed event
    /// covers every update made in the frame. The no-account branch still notifies, so a reset done
    /// by EnsureAccount reaches listeners.
    /// </summary>
    private void Update()
    {
        if (!EnsureAccount()) { Notify(); return; }
        ObserveDelivery();
        if (Singleton<GuildManager>.HasInstance) { PumpDrain(); PumpReports(); RebuildSnapshot(); }
        Notify();
    }
    private void Notify() { if (!changed) return; changed = false; Changed?.Invoke(); }

    /// <summary>
    /// Drops the snapshot when local data, guild state or the day is missing or the data is
    /// unseeded; otherwise rebuilds only when the input key differs from the last one.
    /// </summary>
    private void RebuildSnapshot()
    {
        User.GuildLocalData local = Local;
        GuildMyState state = Singleton<GuildManager>.Instance.State;
        string day = CurrentDay;
        if (local == null || state == null || day == null || !local.Seeded)
        {
            if (Snapshot != null) { Snapshot = null; hasSnapshotKey = false; changed = true; }
            return;
        }
        SnapshotInputs key = new SnapshotInputs { Day = day, GuildId = state.Guild?.GuildId,
            Level = state.Guild?.Level, MembershipEpoch = state.MembershipEpoch, MembershipVersion = state.MembershipVersion,
            Enabled = state.Enabled,
            DailyExpUsed = state.Guild?.DailyExpUsed, Wallet = local.Wallet, MissionDay = local.MissionDay,
            ClaimedMissions = local.ClaimedMissions, WeekId = local.WeekId, WeekPurchases = local.WeekPurchases,
            MonthId = local.MonthId, MonthPurchases = local.MonthPurchases, Tickets = local.Tickets,
            TicketRefillDay = local.TicketRefillDay, TicketShopWeek = local.TicketShopWeek,
            TicketShopPurchased = local.TicketShopPurchased };
        if (hasSnapshotKey && key.SameAs(in snapshotKey)) return;
        snapshotKey = key; hasSnapshotKey = true;
        Snapshot = GuildLocalEconomy.BuildSnapshot(local, state, day, state.Enabled);
        User.MissionData progress = ProgressData;
        // Mission progress is told the current day after each rebuild and saved only when it
        // reports a change.
        if (progress != null && progress.ObserveGuildMissionDay(day)) progress.SaveData(false, true);
        changed = true;
    }

    /// <summary>
    /// Starts at most one drain at a time, and skips during backoff, while storage or data is
    /// missing, or while a guild command is pending or recovery is corrupt.
    /// </summary>
    private void PumpDrain()
    {
        GuildManager manager = Singleton<GuildManager>.Instance;
        User.GuildLocalData local = Local;
        GuildMyState state = manager.State;
        if (drainInFlight || Now < nextDrain || local == null || state == null || manager.StorageGeneration == null) return;
        if (manager.HasPendingGuildCommand || manager.EconomyRecoveryCorrupt) return;
        // 무손실 경로로 보관함에 보낸 길드 코인은 홈을 나가거나 길드를 이동한 뒤에도 동기화해야 합니다.
        bool observedCoins = state.GuildMTL > 0 && drainedForState != state;
        // After the first successful drain in a session, another drain runs only if the data is
        // unseeded, a seed save is still pending, or new guild coins are observed.
        if (drainedThisSession && local.Seeded && !seedSavePending && !observedCoins) return;

        drainInFlight = true; changed = true;
        // Session and a fresh drain request id are captured so a late response for an older
        // account or drain is ignored.
        long session = SessionVersion, request = ++drainRequest;
        transport("drainGuildWallet", new Dictionary<string, object> { ["contractVersion"] = 1 }, json =>
        {
            if (!OwnsDrain(session, request)) return;
            long total;
            // The response needs a boolean ok that is true and an integer drainedTotal; anything
            // else, including a null body, goes to FailDrain.
            if (json == null || json["ok"]?.Type != JTokenType.Boolean || !(bool)json["ok"]
                || !GuildEconomyRules.Integer(json["drainedTotal"], out total)) { FailDrain(); return; }
            // The state passed on is the one captured when the request was sent, so
            // drainedForState records what this drain actually covered.
            InstallDrain(session, total, GuildEconomyRules.String(json["attendedDay"]),
                json["economy"] as JObject, json["tickets"] as JObject, json["ticketShop"] as JObject, state);
        }, error => { if (OwnsDrain(session, request)) FailDrain(); });
    }

    /// <summary>
    /// Schedules a retry 10 seconds later; only accounts that are not yet seeded see the migration
    /// message.
    /// </summary>
    private void FailDrain()
    {
        drainInFlight = false; nextDrain = Now + 10; changed = true;
        if (Local?.Seeded != true) Message = GuildLocalization.T("길드 코인 정보를 옮기고 있습니다. 잠시 후 다시 확인해 주세요.");
    }

    private void InstallDrain(long session, long total, string attendedDay, JObject economy,
                              JObject tickets, JObject ticketShop, object observedState)
    {
        User.GuildLocalData data = Local;
        if (data == null) { FailDrain(); return; }
        // 코인과 출석의 첫 합의는 same-document 원자 연산입니다. 실패 시 이용권·상점 상태도
        // 이전 로컬 상태로 남겨야 성공 플래그만 원격과 어긋나는 부분 이전을 막을 수 있습니다.
        seedSavePending = true;
        // The mutation throws if the account changed while waiting, so the drain result is never
        // applied to another account's data.
        criticalSave(() =>
        {
            if (session != SessionVersion) throw new InvalidOperationException("Guild wallet account changed.");
            GuildLocalEconomy.ApplyDrain(data, total, attendedDay, economy, tickets, ticketShop);
        }, saved =>
        {
            // A late completion for a previous account is ignored; EnsureAccount has already reset
            // the flags for the new one.
            if (this == null || !EnsureAccount() || session != SessionVersion) return;
            drainInFlight = false; changed = true;
            // On a failed save seedSavePending stays true, which keeps Ready, LocalTickets and
            // report sending blocked until a later drain succeeds.
            if (!saved) { nextDrain = Now + 10; return; }
            seedSavePending = false;
            drainedThisSession = true; drainedForState = observedState; Message = "";
            RebuildSnapshot();
            Notify();
        });
    }

    /// <summary>
    /// Attend returning false means today is already recorded; on success the table is saved before
    /// the snapshot is rebuilt, and done runs before Changed fires.
    /// </summary>
    public void AttendLocal(Action<bool, string> done)
    {
        if (!Ready) { done?.Invoke(false, GuildText.Error("SERVICE_DISABLED")); return; }
        User.GuildLocalData data = Local;
        if (!GuildLocalEconomy.Attend(data, CurrentDay)) { done?.Invoke(false, GuildText.Error("ALREADY_ATTENDED")); return; }
        data.SaveData(false, true); RebuildSnapshot(); changed = true; done?.Invoke(true, null); Notify();
    }

    public void Claim(GuildEconomyMission mission)
    {
        if (!CanClaim(mission)) return;
        User.GuildLocalData data = Local;
        // The claim is recorded against the snapshot's server day rather than a freshly read day.
        if (!GuildLocalEconomy.ClaimMission(data, mission.MissionId, Snapshot.ServerDay)) return;
        data.SaveData(false, true); RebuildSnapshot(); Message = GuildLocalization.T("미션 보상을 받았습니다.");
        missionNotice(Message); changed = true; Notify();
    }

    /// <summary>
    /// Needs the coin table as well as guild data; a rejected purchase is shown as a notice and
    /// leaves Message untouched.
    /// </summary>
    public void Buy(GuildEconomyOffer offer)
    {
        if (!CanBuy(offer)) return;
        User.GuildLocalData data = Local; User.CoinData coins = coinReader();
        if (coins == null) { Message = Error("UNKNOWN"); changed = true; Notify(); return; }
        string error;
        if (!GuildLocalEconomy.Buy(data, coins, offer.SkuId, Snapshot.ServerDay, out error)) { missionNotice(Error(error)); return; }
        saveTables(data, coins);
        // The reward popup is shown only after both tables have been saved.
        Message = ""; RebuildSnapshot(); changed = true; presentReward(offer.CostType, offer.Count); Notify();
    }

    /// <summary>
    /// Shows the reward popup only in the main scene with no scene transition and no fade running;
    /// otherwise nothing is displayed, though the purchase already stands.
    /// </summary>
    private static void PresentReward(Chart.CostType type, long count)
    {
        if (!Singleton<PopupManager>.HasInstance || !Singleton<CustomSceneManager>.HasInstance
            || Singleton<CustomSceneManager>.Instance.CurrentScene != CustomSceneManager.Scene.Main
            || Singleton<CustomSceneManager>.Instance.state != CustomSceneManager.State.None
            || Singleton<PopupManager>.Instance.isFade) return;
        Singleton<PopupManager>.Instance.Open<PopupReward>(popup => popup.SetData(new CostItem.Data
        { type = CostItem.Type.COST, costType = type, amount = count }));
    }

    /// <summary>
    /// Sends the head of the local outbox to the server. Entries split on '|' into a kind, a day,
    /// and for missions a mission id; kind "a" is attendance.
    /// </summary>
    private void PumpReports()
    {
        GuildManager guild = Singleton<GuildManager>.Instance;
        User.GuildLocalData data = Local;
        // A retry offered by GuildManager releases the reporting flag, so the retry can go out
        // even before Settled has run.
        if (reporting && (guild.CanRetryAttendanceReport || guild.CanRetryEconomy)) reporting = false;
        if (reporting || Now < nextReport || data == null || !data.Seeded || seedSavePending) return;
        string pending = GuildLocalEconomy.OutboxHead(data);
        if (pending == null || guild.EconomyRecoveryCorrupt) return;
        // True when GuildManager has an attendance report or a locally issued economy command to
        // retry.
        bool economyCommand = guild.CanRetryAttendanceReport
            || (guild.CanRetryEconomy && guild.CapturePendingEconomyCommand()?.Payload?.ContainsKey("localEconomyClient") == true);
        // New reports need fresh in-guild state; retries are sent without it.
        if (!economyCommand && (guild.State?.InGuild != true || !guild.HasFreshState)) return;
        if (guild.Busy && !economyCommand) { nextReport = Now + 2; return; }
        string[] parts = pending.Split('|'); string day = CurrentDay;
        // A new entry from an earlier day is dropped and saved without contacting the server;
        // retries skip this check.
        if (!economyCommand && parts[1] != day)
        {
            GuildLocalEconomy.OutboxRemoveHead(data); data.SaveData(false, true); return;
        }
        // Pushing nextReport 5 seconds ahead keeps repeated frames from sending the same entry
        // again.
        reporting = true; nextReport = Now + 5; long session = SessionVersion;
        if (guild.CanRetryAttendanceReport || (!economyCommand && parts[0] == "a"))
        {
            guild.ReportAttendance((ok, error) => Settled(session, guild, data, ok, error));
            return;
        }
        if (economyCommand)
        {
            guild.RetryEconomyCommand((ok, error) => Settled(session, guild, data, ok, error));
            return;
        }
        int missionId = int.Parse(parts[2], CultureInfo.InvariantCulture);
        // The reported progress is the mission's catalog target rather than the locally counted
        // value.
        long progress = Array.Find(GuildLocalEconomy.Missions,
            row => row.MissionId == missionId).Target;
        guild.SendEconomyCommand("claimGuildMission", new Dictionary<string, object> {
            ["catalogGeneration"] = GuildLocalEconomy.CatalogGeneration, ["serverDay"] = parts[1],
            ["missionId"] = missionId, ["progress"] = progress, ["localEconomyClient"] = true },
            (ok, error) => Settled(session, guild, data, ok, error));
    }

    /// <summary>
    /// A still-unresolved command or a busy or recovery-unavailable code leaves the head queued for
    /// another try. Any other result, success or explicit failure, removes it. Once the outbox is
    /// empty and no fresh state has arrived since the last command, a guild refresh is requested.
    /// </summary>
    private void Settled(long session, GuildManager guild, User.GuildLocalData data, bool ok, string code)
    {
        if (this == null || !EnsureAccount() || session != SessionVersion) return;
        reporting = false;
        if (guild.HasUnresolvedCommand || code == "ECONOMY_BUSY"
            || code == "ECONOMY_RECOVERY_UNAVAILABLE") return;
        // 명시적 실패나 만료는 Busy가 아니므로 성공과 동일하게 처리합니다.
        // 그러지 않으면 만료된 항목이 목록 맨 앞에서 서버 요청 없이 영구 정체됩니다.
        GuildLocalEconomy.OutboxRemoveHead(data); data.SaveData(false, true);
        if (GuildLocalEconomy.OutboxHead(data) == null
            && !guild.HasFreshStateSinceLastCommand) guild.Refresh(null);
    }
    /// <summary>
    /// For unseeded data the drain backoff is cleared so opening the screen retries the drain at
    /// once.
    /// </summary>
    public void OpenEconomy() { open = true; nextDrain = Local?.Seeded == true ? nextDrain : 0; changed = true;
        if (Singleton<GuildManager>.HasInstance) { PumpDrain(); RebuildSnapshot(); } Notify(); }
    public void CloseEconomy() { open = false; }
    /// <summary>
    /// Starts the drain and builds the snapshot ahead of opening, without notifying listeners.
    /// </summary>
    public void Prefetch() { if (EnsureAccount() && Singleton<GuildManager>.HasInstance) { PumpDrain(); RebuildSnapshot(); } }

    /// <summary>
    /// A legacy command or corrupt recovery only sets an explanatory message, and a busy guild
    /// returns silently. A new request id makes any earlier refresh callback stale.
    /// </summary>
    public void Refresh()
    {
        if (!EnsureAccount() || refreshing) return;
        GuildManager guild = Singleton<GuildManager>.Instance; if (HasLegacyPendingCommand) { Message = GuildLocalization.T(guild.EconomyCommandInFlight
            ? "요청 결과를 확인하고 있습니다." : "이전 요청 결과를 확인해야 합니다. 요청 확인을 눌러 주세요."); changed = true; return; }
        if (guild.EconomyRecoveryCorrupt) { Message = GuildLocalization.T("이전 요청의 복구 정보를 읽을 수 없습니다. 구매 우편과 고객지원에서 확인해 주세요."); changed = true; return; }
        if (guild.Busy) return;
        refreshing = true; changed = true; long session = SessionVersion, request = ++requestId;
        guild.Refresh((ok, error) =>
        {
            if (!Owns(session, request)) return;
            refreshing = false; changed = true; if (!ok) Message = error;
            RebuildSnapshot(); Notify();
        });
    }

    /// <summary>
    /// Events with no matching guild mission are ignored before any singleton is touched.
    /// </summary>
    public static void RecordProgress(Chart.MissionType type, double count, bool sum)
    {
        if (GuildEconomyRules.MissionIdForEvent(type) == 0) return;
        if (!Singleton<GuildEconomyManager>.HasInstance && ReadRuntimeAccount().Uid == null) return;
        Singleton<GuildEconomyManager>.Instance.Track(type, count, sum);
    }
    private void Track(Chart.MissionType type, double count, bool sum)
    {
        if (!EnsureAccount()) return;
        int missionId = GuildEconomyRules.MissionIdForEvent(type);
        string day = CurrentDay; User.MissionData progress = ProgressData;
        if (missionId == 0 || day == null || progress == null) return;
        // Progress is saved only when AddGuildMissionProgress reports a change; the sum flag is
        // passed through unchanged.
        if (progress.AddGuildMissionProgress(missionId, day, count, sum)) { progress.SaveData(false, true); changed = true; }
    }

    /// <summary>
    /// Capped at the target, so a target of 5 with 7 recorded returns 5; returns 0 with no mission
    /// or snapshot.
    /// </summary>
    public long Progress(GuildEconomyMission mission)
    { return mission != null && Snapshot != null ? Math.Min(mission.Target, ProgressData?.GuildMissionProgress(mission.MissionId, Snapshot.ServerDay) ?? 0) : 0; }
    /// <summary>
    /// The mission must be found among the current snapshot's missions, be unclaimed and have
    /// reached its target.
    /// </summary>
    public bool CanClaim(GuildEconomyMission mission)
    { return Ready && mission != null && Snapshot.Missions.Contains(mission) && !mission.Claimed && Progress(mission) >= mission.Target; }
    /// <summary>
    /// Purchases stay blocked while any shop delivery is pending or its queue is corrupt.
    /// </summary>
    public bool CanBuy(GuildEconomyOffer offer)
    { return Ready && !HasPendingShopDelivery && offer != null && Snapshot.Shop.Contains(offer) && offer.Available; }
    /// <summary>
    /// Always reports false, since Claim finishes synchronously.
    /// </summary>
    public bool IsMissionClaiming(GuildEconomyMission mission)
    { return false; }
    public bool IsMissionClaimed(GuildEconomyMission mission)
    { return mission != null && mission.Claimed; }
    /// <summary>
    /// The offer must be the current snapshot's ticket offer and still available.
    /// </summary>
    public bool CanBuyTicket(GuildTicketShopOffer offer)
    { return Ready && offer != null && Snapshot.GuildTicketOffer == offer && offer.Available; }

    public void BuyTicket(GuildTicketShopOffer offer)
    {
        if (!CanBuyTicket(offer)) return;
        User.GuildLocalData data = Local;
        // Any refusal from BuyTicket is shown as the sold-out text.
        if (!GuildLocalEconomy.BuyTicket(data, Snapshot.ServerDay)) { missionNotice(Error("SHOP_SOLD_OUT")); return; }
        saveTables(data, null);
        Message = ""; RebuildSnapshot(); changed = true; presentReward(Chart.CostType.GuildStageTicket, 1);
        GuildTicketCurrency.NotifyChanged();
        Notify();
    }

    /// <summary>
    /// Null during a pending seed save, without seeded data, or without a known day; otherwise the
    /// count for the current day.
    /// </summary>
    public int? LocalTickets
    {
        get
        {
            if (!EnsureAccount() || seedSavePending) return null;
            User.GuildLocalData data = Local; string day = CurrentDay;
            return data != null && data.Seeded && day != null ? GuildLocalEconomy.EffectiveTickets(data, day) : (int?)null;
        }
    }
    public bool TrySpendTicket()
    {
        // LocalTickets being null covers the account, seed, data and day checks before spending.
        if (LocalTickets == null) return false;
        User.GuildLocalData data = Local; if (!GuildLocalEconomy.SpendTicket(data, CurrentDay)) return false;
        data.SaveData(false, true); RebuildSnapshot(); GuildTicketCurrency.NotifyChanged(); return true;
    }
    public void DevFillTickets()
    {
        User.GuildLocalData data = Local;
        if (!EnsureAccount() || data == null) return;
        _ = CurrentDay;
    }
    /// <summary>
    /// Only needs an account and loaded data, not Ready, so a refund can still be saved when the
    /// economy is otherwise unavailable.
    /// </summary>
    public void RefundTicket()
    {
        User.GuildLocalData data = Local;
        if (!EnsureAccount() || data == null) return;
        GuildLocalEconomy.RefundTicket(data); data.SaveData(false, true); RebuildSnapshot();
        GuildTicketCurrency.NotifyChanged();
    }
    /// <summary>
    /// The reset time is the next UTC midnight after the current day, in Unix milliseconds; the
    /// current time comes from the server clock, or falls back to the day's start when it is
    /// offline.
    /// </summary>
    public GuildTicketCurrencyState ReadTicketCurrency()
    {
        int? tickets = LocalTickets; string day = CurrentDay;
        if (tickets == null || day == null) return GuildTicketCurrencyState.Unavailable;
        DateTimeOffset start = new DateTimeOffset(DateTime.ParseExact(day, "yyyyMMdd",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));
        return new GuildTicketCurrencyState(true, tickets.Value, start.AddDays(1).ToUnixTimeMilliseconds(),
            Singleton<ACManager>.HasInstance && Singleton<ACManager>.Instance.isOnlineTime
                ? new DateTimeOffset(Singleton<ACManager>.Instance.dateTimeUtc, TimeSpan.Zero).ToUnixTimeMilliseconds()
                : start.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// With no pending economy command but a retryable delivery, it only wakes mail delivery.
    /// Otherwise it retries the command, shows the result, and once nothing is pending refreshes
    /// and either wakes delivery on success or shows a notice.
    /// </summary>
    public void RetryPending()
    {
        if (!EnsureAccount()) return;
        if (!Singleton<GuildManager>.Instance.HasPendingEconomyCommand && CanRetryShopDelivery)
        { Singleton<FirebaseMailManager>.Instance.WakeGuildShopDelivery(); changed = true; return; }
        long session = SessionVersion;
        Singleton<GuildManager>.Instance.RetryEconomyCommand((ok, code) =>
        {
            if (!EnsureAccount() || session != SessionVersion) return;
            string text = ok ? GuildLocalization.T("이전 요청을 확인했습니다. 구매한 상품은 자동으로 지급됩니다.") : Error(code);
            Message = text; changed = true;
            if (!Singleton<GuildManager>.Instance.HasPendingEconomyCommand)
            {
                Refresh();
                if (ok)
                { Singleton<FirebaseMailManager>.Instance.WakeGuildShopDelivery(); return; }
                missionNotice(text);
            }
        });
    }

    /// <summary>
    /// Maps server result codes to localized text; unknown or null codes fall through to the
    /// generic refresh message.
    /// </summary>
    public static string Error(string code)
    {
        switch (code)
        {
            case "SHOP_DELIVERY_PENDING": return GuildLocalization.T("구매한 상품을 지급하고 있습니다. 지급 확인으로 다시 확인할 수 있습니다.");
            case "SHOP_DELIVERY_PERSIST_FAILED": return GuildLocalization.T("상품 지급 정보를 저장하지 못했습니다. 요청 확인을 다시 눌러 주세요.");
            case "ECONOMY_ARCHIVE_FAILED": return GuildLocalization.T("이전 요청 기록을 보관하지 못했습니다. 요청 확인을 다시 눌러 주세요.");
            case "ECONOMY_REQUEST_FAILED": return GuildLocalization.T("요청을 전송하지 못했습니다. 새로고침 후 다시 시도해 주세요.");
            case "ECONOMY_PENDING": return GuildLocalization.T("응답을 확인하지 못했습니다. 요청 확인으로 같은 요청의 결과를 확인해 주세요.");
            case "COMMAND_EXPIRED": return GuildLocalization.T("이전 요청의 응답 보관 기간이 지났습니다. 코인·구매 한도·우편함을 확인해 주세요. 자동으로 다시 구매하지 않습니다.");
            case "CATALOG_CHANGED": case "ECONOMY_PERIOD_CHANGED": return GuildLocalization.T("상품 또는 보상 기간이 바뀌었습니다. 새로고침 후 확인해 주세요.");
            case "MISSION_ALREADY_CLAIMED": return GuildLocalization.T("이미 받은 미션 보상입니다.");
            case "MISSION_NOT_COMPLETE": return GuildLocalization.T("미션 목표를 달성한 뒤 받아 주세요.");
            case "GUILD_EXP_CAP": return GuildLocalization.T("오늘의 길드 EXP 한도에 도달했습니다.");
            case "TICKET_CAP_REACHED": return GuildLocalization.T("입장권을 최대 4장까지 보유할 수 있습니다.");
            case "SHOP_LOCKED": return GuildLocalization.T("길드 레벨이 부족합니다.");
            case "SHOP_SOLD_OUT": return GuildLocalization.T("이번 기간의 구매 한도를 모두 사용했습니다.");
            case "INSUFFICIENT_GUILD_MTL": return GuildLocalization.T("길드 코인이 부족합니다.");
            case "REWARD_DELIVERY_BUSY": return GuildLocalization.T("보상 우편을 준비하고 있습니다. 잠시 후 다시 시도해 주세요.");
            case "ECONOMY_DISABLED": return GuildLocalization.T("길드 미션과 상점이 아직 열리지 않았습니다.");
            case "ECONOMY_BUSY": return GuildLocalization.T("진행 중인 요청을 먼저 확인해 주세요.");
            default: return GuildLocalization.T("요청을 처리하지 못했습니다. 길드 정보를 새로고침해 주세요.");
        }
    }
    /// <summary>
    /// Bumping both counters makes callbacks that arrive after destruction fail their ownership
    /// checks.
    /// </summary>
    protected override void OnDestroy()
    {
        // 파괴된 싱글톤은 이후 요청이 Equals(null) 검사로 안전하게 거부한다.
        requestId++; SessionVersion++; Snapshot = null; base.OnDestroy();
    }
}
