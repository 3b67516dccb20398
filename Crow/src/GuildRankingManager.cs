/*
 * Loads weekly guild ranking snapshots for either the current or the previous week, caching one
 * copy of each, and passes reward claims and retries to GuildManager. Open and Select try the
 * cache first and otherwise run Refresh, which refreshes guild state and then calls
 * "getGuildRanking" through Read. Read learns the server's week; when the previous week was asked
 * for with that week still unknown, it asks a second time for the right one. Cached copies are
 * tied to account, storage generation, guild, membership epoch, economy read version and server
 * week. Seen settlement ids are kept per account in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using Crow.Guild;
using Firebase;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>Current and previous weekly ranking snapshots, rank rewards, and one-time retry handoff.</summary>
public sealed class GuildRankingManager : Singleton<GuildRankingManager>
{
    /// <summary>
    /// A loaded or cached snapshot counts as fresh for under this many seconds of the realtime
    /// clock.
    /// </summary>
    public const double FreshSeconds = 60;
    /// <summary>
    /// One week in milliseconds (7 × 24 × 3600 × 1000); a previous-week snapshot stays reusable
    /// until one week past its EndsAt.
    /// </summary>
    const long WeekMs = 604800000;
    /// <summary>
    /// Upper bound on stored seen settlement ids; older ids are dropped first.
    /// </summary>
    const int MaxSeen = 16;
    const string SeenPrefix = "GuildRankingSeen:v1:";

    public string Message { get; private set; } = GuildLocalization.T("길드 랭킹을 확인해 주세요.");

    public GuildRankingSnapshot Snapshot { get; private set; }

    public bool Refreshing { get; private set; }

    public bool Previous { get; private set; }

    public int CacheHits { get; private set; }

    /// <summary>
    /// Apart from EnsureAccount, this has no side effect. It also requires the economy read version
    /// recorded at load to still be current.
    /// </summary>
    public bool Fresh => EnsureAccount() && Snapshot != null && clock() >= receivedAt && clock() - receivedAt < FreshSeconds &&
        GuildManager.Instance.IsEconomyReadCurrent(readVersion);

    /// <summary>
    /// Claiming needs a fresh, completed week with an unclaimed reward of the player's own, while
    /// GuildManager is not busy.
    /// </summary>
    public bool CanClaim =>
        Fresh && Snapshot.Completed && Snapshot.OwnReward != null && !Snapshot.OwnReward.Claimed && !GuildManager.Instance.Busy;

    public bool CanRetry => EnsureAccount() && GuildManager.Instance.CanRetryRanking;

    public event Action Changed;

    static (string uid, int generation) RuntimeAccount()
    {
        if (!FirebaseAuthManager.HasInstance || !FirebaseUserDataManager.HasInstance || !FirebaseUserDataManager.Instance.HasCompleteUserData || FirebaseUserDataManager.Instance.IsAccountTransitionInProgress)
        {
            return (null, -1);
        }
        return FirebaseApp.DefaultInstance?.Options.ProjectId == FirebaseEnvironment.ProjectId ?
            (FirebaseAuthManager.Instance.UserId, FirebaseUserDataManager.Instance.AccountDataGeneration) : (null, -1);
    }

    /// <summary>
    /// serverWeek is the week id the server last reported as current; it defines which week
    /// "previous" means.
    /// </summary>
    string uid, serverWeek;
    long identity, request, readVersion;
    /// <summary>
    /// Lets CompleteClaim choose between reloading the ranking and only refreshing guild state.
    /// </summary>
    bool opened;
    int generation = -1;
    double receivedAt = double.NegativeInfinity;
    CachedRanking cachedCurrent, cachedPrevious;
    Func<double> clock = () => Time.realtimeSinceStartupAsDouble;
    Func<(string uid, int generation)> accountReader = RuntimeAccount;
    Action<string, Dictionary<string, object>, Action<JObject>, Action<GuildTransportError>> transport =
        (endpoint, payload, success, failure) => FirebaseFunctionsManager.Instance.CallGuild(endpoint, payload, success, failure);

    bool EnsureAccount()
    {
        var account = accountReader();
        if (uid != account.uid || generation != account.generation)
        {
            uid = account.uid; generation = account.generation; identity++; request++; Refreshing = false;
            Snapshot = null; serverWeek = null; receivedAt = double.NegativeInfinity; DropCache();
            Message = GuildLocalization.T("계정의 길드 랭킹을 새로 확인해 주세요.");
        }
        return !string.IsNullOrEmpty(uid) && account.generation >= 0;
    }

    /// <summary>
    /// Checks only the account token; callers compare ticket with request themselves.
    /// </summary>
    bool Owns(long version) => this != null && EnsureAccount() && identity == version;

    /// <summary>
    /// A null message keeps the current text and still raises Changed.
    /// </summary>
    void Notify(string message = null) { if (message != null) Message = message; Changed?.Invoke(); }

    public void Open()
    {
        // Opening always starts on the current week.
        opened = true; Previous = false;
        if (!TryReuse(false)) Refresh(reuseRecentAuthority: true);
    }

    public void Close()
    {
        opened = false; request++; Refreshing = false; Snapshot = null; receivedAt = double.NegativeInfinity;
    }

    public void Select(bool previous)
    {
        // Bumping request cancels an in-flight load for the other week before the cache is tried.
        Previous = previous; request++; Refreshing = false; Snapshot = null; receivedAt = double.NegativeInfinity;
        if (!TryReuse(previous)) Refresh(reuseRecentAuthority: true);
    }

    public void Refresh() => Refresh(reuseRecentAuthority: false);

    bool TryReuse(bool previous)
    {
        if (!EnsureAccount())
        {
            return false;
        }
        if (Refreshing)
        {
            return false;
        }
        var cache = previous ? cachedPrevious : cachedCurrent;
        if (cache == null)
        {
            return false;
        }
        var guild = GuildManager.Instance; var state = guild.State;
        var age = clock() - cache.ReceivedAt;
        // The current-week cache expires at EndsAt, the previous-week cache one WeekMs later.
        var expiry = previous ? cache.Snapshot.EndsAt + WeekMs : cache.Snapshot.EndsAt;
        // Every condition must hold, and any failure drops that cache slot. On the time check,
        // server time at load plus elapsed age must stay before expiry. Example: a current-week
        // cache loaded 10,000 ms before EndsAt and now 20 s old gives ServerNow + 20,000 ≥ EndsAt,
        // so it is rejected. The week id must equal serverWeek, or its previous week.
        bool reusable = !guild.HasUnresolvedCommand && !guild.EconomyRecoveryCorrupt && !guild.Busy && age >= 0 && age < FreshSeconds &&
            cache.Snapshot.ServerNow + (age * 1000.0) < expiry && guild.IsEconomyReadCurrent(cache.ReadVersion) &&
            state != null && state.InGuild && cache.StorageGeneration == guild.StorageGeneration && cache.StorageGeneration == state.StorageGeneration &&
            cache.GuildId == state.Guild.GuildId && cache.Epoch == state.MembershipEpoch && serverWeek != null &&
            cache.Snapshot.ServerWeek == serverWeek && cache.Snapshot.WeekId == (previous ? GuildRankingWire.PreviousWeek(serverWeek) : serverWeek);
        if (!reusable)
        {
            DropCache(previous); return false;
        }
        Snapshot = cache.Snapshot; receivedAt = cache.ReceivedAt; readVersion = cache.ReadVersion; CacheHits++;
        Notify(StatusMessage(cache.Snapshot));
        return true;
    }

    /// <summary>
    /// Returns null when not in a guild; Remember then caches nothing.
    /// </summary>
    static ReadScope CaptureScope()
    {
        var guild = GuildManager.Instance; var state = guild.State;
        return state != null && state.InGuild ?
            new ReadScope { StorageGeneration = guild.StorageGeneration, GuildId = state.Guild.GuildId, Epoch = state.MembershipEpoch } : null;
    }

    /// <summary>
    /// Caches only if the scope captured before the request still equals the scope now. ReceivedAt
    /// comes from the field Read has just set.
    /// </summary>
    void Remember(bool previous, GuildRankingSnapshot snapshot, long read, ReadScope scope)
    {
        var current = CaptureScope();
        if (scope == null || current == null || current.StorageGeneration != scope.StorageGeneration || current.GuildId != scope.GuildId || current.Epoch != scope.Epoch)
        {
            DropCache(previous); return;
        }
        var cached = new CachedRanking { Snapshot = snapshot, ReceivedAt = receivedAt, ReadVersion = read, StorageGeneration = scope.StorageGeneration, GuildId = scope.GuildId, Epoch = scope.Epoch };
        if (previous)
        {
            cachedPrevious = cached;
        }
        else
        {
            cachedCurrent = cached;
        }
    }

    void DropCache(bool previous)
    {
        if (previous)
        {
            cachedPrevious = null;
        }
        else
        {
            cachedCurrent = null;
        }
    }

    void DropCache()
    {
        cachedCurrent = null; cachedPrevious = null;
    }

    /// <summary>
    /// Any status other than the three named ones, null included, gets the in-progress text.
    /// </summary>
    static string StatusMessage(GuildRankingSnapshot snapshot)
    {
        switch (snapshot.Status)
        {
            case "preseason":
                return GuildLocalization.T("프리시즌 · 순위 보상 없이 랭킹을 확인할 수 있습니다.");
            case "sealing":
                return GuildLocalization.T("주간 정산 중입니다. 완료 후 보상을 확인해 주세요.");
            case "completed":
                return GuildLocalization.T("확정된 주간 결과입니다.");
            default:
                return GuildLocalization.T("이번 주 누적 기여도를 기준으로 표시합니다.");
        }
    }

    void Refresh(bool reuseRecentAuthority)
    {
        if (!EnsureAccount() || Refreshing)
        {
            return;
        }
        var guild = GuildManager.Instance;
        if (guild.HasUnresolvedCommand || guild.EconomyRecoveryCorrupt)
        {
            Notify(GuildLocalization.T("진행 중인 길드 요청을 먼저 확인해 주세요.")); return;
        }
        Refreshing = true; Snapshot = null;
        // The selected week's cache slot is dropped first, so a failed load leaves no old copy to
        // reuse.
        var version = identity; var ticket = ++request; bool previous = Previous; DropCache(previous);
        Notify(GuildLocalization.T("길드 랭킹을 불러오고 있습니다."));
        guild.RefreshIfOlderThan(reuseRecentAuthority ? 30 : 0, (ok, error) =>
        {
            if (!Owns(version) || ticket != request) return;
            if (!ok) { Fail(GuildLocalization.T("길드 정보를 확인하지 못했습니다. 새로고침해 주세요.")); return; }
            long read = guild.EconomyReadVersion;
            // For the previous week, a known serverWeek lets Read ask for that week directly.
            // Otherwise week is null, the server answers with its current week, and Read corrects
            // from there.
            Read(previous && serverWeek != null ? GuildRankingWire.PreviousWeek(serverWeek) : null, previous, version, ticket, read, CaptureScope());
        });
    }

    /// <summary>
    /// allowWeekCorrection is true on the first call and false on the repeat, so one Read makes at
    /// most two requests.
    /// </summary>
    void Read(string week, bool previous, long version, long ticket, long read, ReadScope scope, bool allowWeekCorrection = true)
    {
        var payload = new Dictionary<string, object> { ["contractVersion"] = 1 };
        if (week != null)
        {
            payload["weekId"] = week;
        }
        transport("getGuildRanking", payload, json =>
        {
            if (!Owns(version) || ticket != request) return;
            var model = GuildRankingSnapshot.Parse(json);
            // The reply must carry the requested week, or the server's current week when none was
            // requested. The economy read version captured before the call must also still be
            // current.
            if (model == null || !GuildStorageScope.IsReadyResponse(json, GuildManager.Instance.StorageGeneration) ||
                (week != null && model.WeekId != week) || (week == null && model.WeekId != model.ServerWeek) ||
                !GuildManager.Instance.IsEconomyReadCurrent(read))
            {
                Fail(GuildLocalization.T("랭킹 정보를 검증하지 못했습니다. 새로고침해 주세요.")); return;
            }
            // A changed server week empties both caches, since their week ids refer to the old
            // week.
            if (serverWeek != null && serverWeek != model.ServerWeek) { DropCache(); }
            serverWeek = model.ServerWeek;
            if (previous)
            {
                string expected = GuildRankingWire.PreviousWeek(serverWeek);
                // Example: serverWeek unknown, so the first request sends no weekId and gets the
                // current week. null ≠ expected, so Read repeats with the expected week and
                // correction off. If that reply shows the server week moved again, the load fails.
                if (week != expected)
                {
                    if (!allowWeekCorrection)
                    {
                        Fail(GuildLocalization.T("주간 집계가 바뀌었습니다. 새로고침해 주세요."));
                        return;
                    }
                    Read(expected, true, version, ticket, read, scope, false); return;
                }
            }
            Snapshot = model; receivedAt = clock(); readVersion = read; Refreshing = false;
            Remember(previous, model, read, scope);
            Notify(StatusMessage(model));
        }, error =>
        {
            if (Owns(version) && ticket == request)
            {
                Fail(GuildLocalization.T("랭킹을 불러오지 못했습니다. 새로고침해 주세요."));
            }
        });
    }

    /// <summary>
    /// Unlike a plain reload, a failure also empties both caches.
    /// </summary>
    void Fail(string message)
    {
        Refreshing = false; Snapshot = null; receivedAt = double.NegativeInfinity; DropCache(); Notify(message);
    }

    public void Claim(string settlementId, Action<bool, string> done = null, bool refreshAfter = true)
    {
        if (!EnsureAccount())
        {
            done?.Invoke(false, "NO_ACCOUNT");
            return;
        }
        var version = identity;
        // The account token is captured so that a result arriving after an account switch is
        // ignored.
        GuildManager.Instance.SendRankingClaim(settlementId, (ok, error) => CompleteClaim(version, ok, error, done, refreshAfter));
    }

    public void Retry()
    {
        if (!EnsureAccount())
        {
            return;
        }
        var version = identity;
        GuildManager.Instance.RetryRankingClaim((ok, error) => CompleteClaim(version, ok, error, null, true));
    }

    void CompleteClaim(long version, bool ok, string error, Action<bool, string> done, bool refreshAfter)
    {
        if (!Owns(version))
        {
            return;
        }
        // ALREADY_CLAIMED counts as received. Caches are dropped on either outcome, and done gets
        // the error only on failure.
        bool reward = ok || error == "ALREADY_CLAIMED";
        DropCache();
        Notify(reward ? GuildLocalization.T("주간 랭킹 보상 수령을 확인했습니다.") : GuildLocalization.T("요청 결과를 확인하지 못했습니다. 이전 요청 확인을 눌러 주세요."));
        done?.Invoke(reward, reward ? null : error);
        // After a reward, an open view reloads the ranking without the 30-second reuse; a closed
        // one only refreshes guild state.
        if (reward && refreshAfter && opened)
        {
            Refresh();
        }
        else if (reward && refreshAfter)
        {
            GuildManager.Instance.Refresh(null);
        }
    }

    /// <summary>
    /// Returns true with no account, so nothing shows as new, and false when the stored list cannot
    /// be read.
    /// </summary>
    public bool HasSeen(string settlementId)
    {
        if (!EnsureAccount())
        {
            return true;
        }
        try { return Seen().Contains(settlementId); }
        catch (Exception) { return false; }
    }

    public void MarkSeen(string settlementId)
    {
        // Only the settlement of the snapshot on screen can be marked.
        if (!EnsureAccount() || Snapshot?.SettlementId != settlementId)
        {
            return;
        }
        try
        {
            var list = Seen(); if (!list.Contains(settlementId)) list.Add(settlementId);
            while (list.Count > MaxSeen) list.RemoveAt(0);
            PlayerPrefs.SetString(SeenKey(), new JArray(list).ToString(Newtonsoft.Json.Formatting.None));
            PlayerPrefs.Save();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The key differs per uid through a content hash of uid and project.
    /// </summary>
    string SeenKey() => SeenPrefix + GuildBossWire.ContentHash(
        new JObject { ["uid"] = uid, ["project"] = "example-firebase-project" });

    List<string> Seen()
    {
        string raw = PlayerPrefs.GetString(SeenKey(), "[]");
        // Stored values over 4096 characters or over 16 entries read as empty; malformed JSON
        // throws to the callers' catch blocks.
        if (raw.Length > 4096)
        {
            return new List<string>();
        }
        var array = JArray.Parse(raw);
        if (array.Count > MaxSeen)
        {
            return new List<string>();
        }
        var list = new List<string>();
        foreach (var item in array)
        {
            // Each item goes through GuildRankingWire.Settlement before it is compared.
            list.Add(GuildRankingWire.Settlement(item));
        }
        return list;
    }

    protected override void OnDestroy()
    {
        identity++; request++; base.OnDestroy();
    }

    /// <summary>
    /// A snapshot plus the scope it was read under, which TryReuse compares against current state.
    /// </summary>
    sealed class CachedRanking
    {
        public GuildRankingSnapshot Snapshot; public double ReceivedAt; public long ReadVersion;
        public string StorageGeneration, GuildId; public long Epoch;
    }
    sealed class ReadScope { public string StorageGeneration, GuildId; public long Epoch; }
}
