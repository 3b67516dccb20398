/*
 * Reads and submits player rankings kept in Firebase Realtime Database under
 * rankings/<pool>/<type>, and runs a separate, gated submission of a daily event score through
 * FirebaseFunctionsManager. Top lists are fetched in score order and re-ranked locally, while a
 * player's own rank comes from a query starting at their score, passed to
 * RankingScorePolicy.CalculateRank. Every submission first flushes local user data with
 * FirebaseUserDataManager.FlushSync and then calls the Functions endpoint; work is skipped or
 * abandoned once RankingSyncContext shows the user, generation or pool has changed. Two static TTL
 * caches hold display data and are invalidated around submissions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections;
using Firebase.Database;
using UnityEngine;
using UnityEngine.Events;
using Debug = UnityEngine.Debug;

public class FirebaseRankingManager : Singleton<FirebaseRankingManager>
{
    /// <summary>
    /// Root database reference, null until Initialize runs; GetTopRank, GetMyRank and GetUserScore
    /// initialize it on demand before querying.
    /// </summary>
    private DatabaseReference dbRef;

    /// <summary>
    /// Holds the event score's dirty, in-flight and token state; PrepareEventDailyContext resets it
    /// whenever the user, generation or pool differs from eventDailyContext.
    /// </summary>
    private readonly EventDailySubmissionState eventDailySubmit =
        new EventDailySubmissionState();

    private const int DefaultTopN = 100;

    private const string KeySeparator = "|";
    /// <summary>
    /// First segment of every key built by RankPageKey and EventDailyBoardKey.
    /// </summary>
    private const string FirebaseProjectId = "your-firebase-project-id";
    private const double RankPageCacheSeconds = 60d;
    private const double EventDailyBoardCacheSeconds = 60d;

    /// <summary>
    /// Timed by realtimeSinceStartupAsDouble, so expiry is unaffected by Time.timeScale;
    /// UpdateScore invalidates it both when a submission starts and when it ends.
    /// </summary>
    public static readonly DisplayTtlCache<RankPage> RankPageCache =
        new DisplayTtlCache<RankPage>(
            () => Time.realtimeSinceStartupAsDouble,
            RankPageCacheSeconds);

    /// <summary>
    /// Same 60-second lifetime; invalidated on each noted gain and at the start and finish of each
    /// event submission.
    /// </summary>
    public static readonly DisplayTtlCache<FirebaseFunctionsManager.EventDailyRanking>
        EventDailyBoardCache =
            new DisplayTtlCache<FirebaseFunctionsManager.EventDailyRanking>(
                () => Time.realtimeSinceStartupAsDouble,
                EventDailyBoardCacheSeconds);

    /// <summary>
    /// Session the event state belongs to, compared with a fresh capture on every
    /// PrepareEventDailyContext call.
    /// </summary>
    private RankingSyncContext eventDailyContext;
    /// <summary>
    /// Callbacks waiting on the current event submission; FinishEventDailySubmission runs them once
    /// and clears the list.
    /// </summary>
    private UnityAction eventDailyCompleted;

    protected override void Awake()
    {
        base.Awake();
    }

    public void Initialize()
    {
        dbRef = FirebaseDatabase.DefaultInstance.RootReference;
    }

    public enum RankType
    {
        BattleScore,
        IdleRank
    }

    public class RankEntry
    {
        public string uid;
        public string nickname;
        public double score;
        public int avatarIdx;
        public string server;
        public int rank;
        [NonSerialized] public bool scoreVerified;
    }

    public sealed class RankPage
    {
        public List<RankEntry> Top;
        public RankEntry Mine;
    }

    private string Uid => Singleton<FirebaseAuthManager>.Instance.UserId;

    /// <summary>
    /// The pool id is read at call time, so a pool switch between two calls points the later query
    /// at a different node.
    /// </summary>
    private DatabaseReference GetRankingRef(RankType type)
    {
        return dbRef.Child("rankings")
                    .Child(CommunityServerRouter.CurrentRankingPoolId)
                    .Child(type.ToString());
    }

    /// <summary>
    /// Joins project id, rank type name, uid, generation (invariant culture) and pool with '|', so
    /// a change in any one of them produces a different key.
    /// </summary>
    public static string RankPageKey(RankType type, RankingSyncContext context)
    {
        return string.Join(
            KeySeparator,
            FirebaseProjectId,
            type.ToString(),
            context.Uid,
            context.Generation.ToString(CultureInfo.InvariantCulture),
            context.Pool);
    }

    /// <summary>
    /// Derives the caller's rank from a top list already fetched, without another query. Returns
    /// null when the list or uid is missing, the uid isn't in the list, or any entry is null or
    /// lacks scoreVerified, so only a fully verified list is ranked.
    /// </summary>
    public static RankEntry FindOwnInTop(List<RankEntry> top, string ownUid)
    {
        if (top == null || string.IsNullOrEmpty(ownUid)) return null;
        var own = top.Find(entry => entry != null && string.Equals(
            entry.uid, ownUid, StringComparison.Ordinal));
        if (own == null) return null;
        foreach (var entry in top)
        {
            if (entry == null || !entry.scoreVerified)
                return null;
        }
        // Hands every uid/score pair to the same policy GetMyRankCoroutine uses, so both paths
        // rank by one rule rather than by list position.
        var scores = new List<KeyValuePair<string, double>>(top.Count);
        foreach (var entry in top)
        {
            scores.Add(new KeyValuePair<string, double>(
                entry == null ? null : entry.uid,
                entry == null ? double.NaN : entry.score));
        }
        var visibleRank = RankingScorePolicy.CalculateRank(
            ownUid, own.score, scores);
        // Returns a copy carrying the policy's rank instead of the positional rank set by
        // ParseRankSnapshot; null when the policy gives none.
        return visibleRank.HasValue ? new RankEntry
        {
            uid = own.uid,
            score = own.score,
            nickname = own.nickname,
            avatarIdx = own.avatarIdx,
            server = own.server,
            rank = visibleRank.Value
        } : null;
    }

    /// <summary>
    /// Count of UpdateScore calls not yet ended; clamped at zero when decremented.
    /// </summary>
    public static int RankSubmissionsInFlight { get; private set; }

    public void UpdateScore(RankType type, double score, int avatarIdx,
        string server, UnityAction onComplete = null)
    {
        // Invalidated before sending, so no cached page showing the old score is served while the
        // submission runs.
        RankPageCache.Invalidate();
        RankSubmissionsInFlight++;
        // ended makes the counter drop and the cache clear once per call even if the wrapper runs
        // again; the caller's callback still runs on each invocation.
        var ended = false;
        var caller = onComplete;
        onComplete = () =>
        {
            if (!ended)
            {
                ended = true;
                RankSubmissionsInFlight =
                    Math.Max(0, RankSubmissionsInFlight - 1);
                RankPageCache.Invalidate();
            }
            caller?.Invoke();
        };
        // Captured before any async work; on a stale session nothing is sent, but the wrapper
        // still runs, so the counter is released.
        var context = RankingSyncContext.Capture();
        if (!context.IsCurrent)
        {
            onComplete?.Invoke();
            return;
        }
        // Settle any local data first, then let Functions submit the
        // already committed score.
        Singleton<FirebaseUserDataManager>.Instance.FlushSync(() =>
        {
            // Checked again after the flush, because the user or pool can change while it runs.
            if (!context.IsCurrent)
            {
                onComplete?.Invoke();
                return;
            }
            Singleton<FirebaseFunctionsManager>.Instance.SubmitRanking(
                type.ToString(),
                result => onComplete?.Invoke(),
                err =>
                {
                    Debug.LogError("[FirebaseRankingManager] SubmitRanking failed: " + err);
                    // Release the gate rather than pinning it at capacity.
                    onComplete?.Invoke();
                }
            );
        });
    }

    /// <summary>
    /// The callback gets an empty list, not null, when the read fails or the node is missing.
    /// </summary>
    public void GetTopRank(RankType type, int topN, UnityAction<List<RankEntry>> callback)
    {
        if (dbRef == null) Initialize();
        StartCoroutine(GetTopRankCoroutine(type, topN, callback));
    }

    private IEnumerator GetTopRankCoroutine(RankType type, int topN, UnityAction<List<RankEntry>> callback)
    {
        var task = GetRankingRef(type)
            .OrderByChild("score")
            .LimitToLast(topN)
            .GetValueAsync();

        // Polls once per frame until the task ends; this wait has no timeout.
        yield return new WaitUntil(() => task.IsCompleted);

        if (task.IsFaulted || task.IsCanceled || !task.Result.Exists)
        {
            callback?.Invoke(new List<RankEntry>());
            yield break;
        }

        // ParseRankSnapshot sorts the returned children by score descending before assigning
        // ranks.
        var list = ParseRankSnapshot(task.Result, topN);

        callback?.Invoke(list);
    }

    public void GetMyRank(RankType type, UnityAction<RankEntry> callback)
    {
        if (dbRef == null) Initialize();
        StartCoroutine(GetMyRankCoroutine(type, callback));
    }

    public void GetUserScore(RankType type, string uid, UnityAction<RankEntry> callback)
    {
        if (dbRef == null) Initialize();
        // An empty uid answers null at once, without a query.
        if (string.IsNullOrEmpty(uid)) { callback?.Invoke(null); return; }
        StartCoroutine(GetUserScoreCoroutine(type, uid, callback));
    }

    private IEnumerator GetUserScoreCoroutine(RankType type, string uid, UnityAction<RankEntry> callback)
    {
        var userTask = GetRankingRef(type).Child(uid).GetValueAsync();
        yield return new WaitUntil(() => userTask.IsCompleted);

        if (userTask.IsFaulted || userTask.IsCanceled || !userTask.Result.Exists)
        {
            callback?.Invoke(null);
            yield break;
        }

        // Uses raw conversions with no policy check, and rank stays 0 because no ordering query is
        // made.
        var snap = userTask.Result;
        bool hasScore = snap.HasChild("score");
        var entry = new RankEntry
        {
            uid      = uid,
            score    = hasScore ? Convert.ToDouble(snap.Child("score").Value) : 0.0,
            nickname = snap.HasChild("nickname") ? snap.Child("nickname").Value.ToString() : "",
            avatarIdx= snap.HasChild("avatarIdx") ? Convert.ToInt32(snap.Child("avatarIdx").Value) : 0,
            server   = snap.HasChild("server") ? snap.Child("server").Value.ToString() : "",
            rank     = 0
        };

        callback?.Invoke(entry);
    }

    private IEnumerator GetMyRankCoroutine(RankType type, UnityAction<RankEntry> callback)
    {
        // Uid and pool are captured up front; after each await, a change in either ends the
        // coroutine without calling back, so a late answer never reaches a different session.
        var ownUid = Uid;
        var rankingPool = CommunityServerRouter.CurrentRankingPoolId;
        if (string.IsNullOrEmpty(ownUid))
        {
            callback?.Invoke(null);
            yield break;
        }

        var rankingRef = GetRankingRef(type);
        var myTask = rankingRef.Child(ownUid).GetValueAsync();
        yield return new WaitUntil(() => myTask.IsCompleted);
        if (ownUid != Uid || rankingPool != CommunityServerRouter.CurrentRankingPoolId)
            yield break;

        if (myTask.IsFaulted || myTask.IsCanceled || !myTask.Result.Exists)
        {
            callback?.Invoke(null);
            yield break;
        }

        var mySnap = myTask.Result;
        // A score the policy cannot read, or for which it gives no query lower bound, answers
        // null.
        if (!RankingScorePolicy.TryReadScore(
                mySnap.Child("score").Value, out var myScore) ||
            !RankingScorePolicy.TryGetQueryLowerBound(
                myScore, out var queryLowerBound))
        {
            callback?.Invoke(null);
            yield break;
        }

        // Query from the player's own score and let the ordered UID policy
        // count all players ahead, ties included.
        var aboveTask = rankingRef.OrderByChild("score").StartAt(queryLowerBound).GetValueAsync();
        yield return new WaitUntil(() => aboveTask.IsCompleted);
        if (ownUid != Uid || rankingPool != CommunityServerRouter.CurrentRankingPoolId)
            yield break;

        if (aboveTask.IsFaulted || aboveTask.IsCanceled || !aboveTask.Result.Exists)
        {
            callback?.Invoke(null);
            yield break;
        }

        // The rank is computed only from entries at or above the lower bound; a null from the
        // policy answers null rather than a guessed rank.
        var myRank = RankingScorePolicy.CalculateRank(
            ownUid, myScore, ReadRankScores(aboveTask.Result));
        if (!myRank.HasValue)
        {
            callback?.Invoke(null);
            yield break;
        }

        var entry = new RankEntry
        {
            uid     = ownUid,
            score   = myScore,
            nickname = mySnap.HasChild("nickname") ? mySnap.Child("nickname").Value.ToString() : "",
            avatarIdx= mySnap.HasChild("avatarIdx") ? Convert.ToInt32(mySnap.Child("avatarIdx").Value) : 0,
            server  = mySnap.HasChild("server") ? mySnap.Child("server").Value.ToString() : "",
            rank    = myRank.Value
        };

        callback?.Invoke(entry);
    }

    /// <summary>
    /// Lazily maps each child to its key and score, using NaN for an unreadable score so the policy
    /// still sees that entry.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, double>> ReadRankScores(
        DataSnapshot snapshot)
    {
        foreach (DataSnapshot child in snapshot.Children)
        {
            var valid = RankingScorePolicy.TryReadScore(
                child.Child("score").Value, out var score);
            yield return new KeyValuePair<string, double>(
                child.Key, valid ? score : double.NaN);
        }
    }

    /// <summary>
    /// Builds entries with raw conversions, sorts by score descending and numbers them by position,
    /// so ties get distinct ranks: scores 500, 800, 800 become 800, 800, 500 with ranks 1, 2, 3,
    /// and List.Sort does not fix which 800 comes first. scoreVerified is true only when the policy
    /// reads the score and it equals the raw conversion.
    /// </summary>
    private List<RankEntry> ParseRankSnapshot(DataSnapshot snapshot, int topN)
    {
        var list = new List<RankEntry>();

        foreach (DataSnapshot child in snapshot.Children)
        {
            var entry = new RankEntry
            {
                uid      = child.Key,
                score    = child.HasChild("score")    ? Convert.ToDouble(child.Child("score").Value)  : 0.0,
                nickname = child.HasChild("nickname") ? child.Child("nickname").Value.ToString() : "",
                avatarIdx= child.HasChild("avatarIdx")? Convert.ToInt32(child.Child("avatarIdx").Value): 0,
                server   = child.HasChild("server")   ? child.Child("server").Value.ToString() : "",
                scoreVerified = RankingScorePolicy.TryReadScore(
                    child.Child("score").Value, out var verifiedScore) &&
                    child.HasChild("score") &&
                    verifiedScore == Convert.ToDouble(child.Child("score").Value)
            };
            list.Add(entry);
        }

        list.Sort((a, b) => b.score.CompareTo(a.score));

        for (int i = 0; i < list.Count; i++)
        {
            list[i].rank = i + 1;
        }

        // Trims only when the snapshot holds more than topN children.
        if (list.Count > topN)
        {
            list = list.GetRange(0, topN);
        }

        return list;
    }

    // Server clock when available; falls back to the device's UTC time.
    private static DateTime EventDailyUtc
    {
        get
        {
            return Singleton<ACManager>.HasInstance
                ? Singleton<ACManager>.Instance.dateTimeUtc
                : DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Same scheme as RankPageKey without the rank type.
    /// </summary>
    public static string EventDailyBoardKey(RankingSyncContext context)
    {
        return string.Join(
            KeySeparator,
            FirebaseProjectId,
            context.Uid,
            context.Generation.ToString(CultureInfo.InvariantCulture),
            context.Pool);
    }

    /// <summary>
    /// True only when caching is enabled, the session is ready, and no gain is pending or being
    /// sent; a dirty or in-flight score means the cached board may be behind.
    /// </summary>
    public bool CanReuseEventDailyBoard()
    {
        return DisplayTtlCache<
            FirebaseFunctionsManager.EventDailyRanking>.Enabled &&
            PrepareEventDailyContext() &&
            !eventDailySubmit.Dirty &&
            !eventDailySubmit.InFlight;
    }

    /// <summary>
    /// Gate for every event path: false when the feature is off, user data is incomplete,
    /// DataManager is absent or the session is stale. On the first call in a new session it resets
    /// submission state, drops waiting callbacks and re-reads the stored scores, which may mark the
    /// state dirty.
    /// </summary>
    private bool PrepareEventDailyContext()
    {
        if (!AppRuntimeConfig.EventDailyRankingEnabled ||
            !Singleton<FirebaseUserDataManager>.HasInstance ||
            !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData ||
            !Singleton<DataManager>.HasInstance)
        {
            return false;
        }

        var context = RankingSyncContext.Capture();
        if (!context.IsCurrent)
            return false;

        if (!eventDailyContext.Matches(context.Uid, context.Generation,
                context.Pool))
        {
            eventDailySubmit.Reset();
            eventDailyCompleted = null;
            eventDailyContext = context;
            RecoverEventDailyScore();
        }
        return true;
    }

    // Reads the stored event data once; only on a recoverable score does
    // it schedule the usual gated submission.
    private void RecoverEventDailyScore()
    {
        var data = Singleton<DataManager>.Instance
            .GetTable<User.EventDailyData>("EventDailyData");
        var now = EventDailyUtc;
        // Both the current and the previous day records are checked, so a score from the day just
        // closed can still be recovered.
        if (data != null && (EventDailySubmissionState.CanRecover(
                data.CurDay, data.CurEventId, data.CurCoin, now) ||
            EventDailySubmissionState.CanRecover(
                data.PrevDay, data.PrevEventId, data.PrevCoin, now)))
        {
            eventDailySubmit.NoteGain(Time.realtimeSinceStartup, now);
        }
    }

    // Drops the cached board and schedules the bounded submission.
    public void NoteEventDailyGain(DateTime utc)
    {
        // The cache is dropped even when the context check that follows fails.
        EventDailyBoardCache.Invalidate();
        if (!PrepareEventDailyContext())
            return;
        eventDailySubmit.NoteGain(Time.realtimeSinceStartup, utc);
    }

    private void Update()
    {
        if (!PrepareEventDailyContext())
            return;
        // Runs every frame: moves the close-of-day deadline forward, then tries an unforced
        // submission, leaving TryBegin to decide whether timing allows it.
        eventDailySubmit.AdvanceCloseDeadline(
            Time.realtimeSinceStartup, EventDailyUtc);
        TrySubmitEventDailyScore(false, null);
    }

    // On resume the stored score is checked again; a dirty score is
    // submitted right away.
    private void OnApplicationPause(bool paused)
    {
        if (!PrepareEventDailyContext())
            return;
        // On pause no re-read happens; a dirty score is still sent with force set.
        if (!paused)
            RecoverEventDailyScore();
        if (eventDailySubmit.Dirty)
            TrySubmitEventDailyScore(true, null);
    }

    // Forced submission; skipped when nothing changed since the last one.
    public void SubmitEventDailyScore(UnityAction onComplete = null)
    {
        if (!PrepareEventDailyContext())
        {
            onComplete?.Invoke();
            return;
        }

        if (eventDailySubmit.CanSkipForcedSubmit(
                EventDailySubmissionState.SkipUnchangedForcedSubmitEnabled,
                Time.realtimeSinceStartup,
                EventDailyUtc))
        {
            // Callers skipped here still get onComplete.
            onComplete?.Invoke();
            return;
        }

        TrySubmitEventDailyScore(true, onComplete);
    }

    private void TrySubmitEventDailyScore(
        bool force, UnityAction onComplete)
    {
        // While a submission is in flight, new callers join eventDailyCompleted and run when it
        // finishes, instead of starting another.
        if (eventDailySubmit.InFlight)
        {
            if (onComplete != null)
                eventDailyCompleted += onComplete;
            return;
        }

        // TryBegin issues a token for this attempt; every later callback checks it with IsCurrent,
        // so answers for an older attempt are ignored.
        if (!eventDailySubmit.TryBegin(
                Time.realtimeSinceStartup, EventDailyUtc, force,
                out var token))
        {
            return;
        }

        eventDailyCompleted += onComplete;
        // The starting session is kept for the closures, so a switch during the flush or the call
        // abandons the result.
        var context = eventDailyContext;
        EventDailyBoardCache.Invalidate();
        Singleton<FirebaseUserDataManager>.Instance.FlushSync(() =>
        {
            // On a stale session or token the flush callback ends here without running the queued
            // callbacks.
            if (!context.IsCurrent || !eventDailySubmit.IsCurrent(token))
                return;
            Singleton<FirebaseFunctionsManager>.Instance.SubmitEventDailyScore(
                result => FinishEventDailySubmission(
                    token, context, result != null && result.success,
                    result != null && (result.reason == "DISABLED" ||
                        result.reason == "NO_SCORE")),
                error =>
                {
                    if (!context.IsCurrent ||
                        !eventDailySubmit.IsCurrent(token)) return;
                    // No automatic retry: a failed exchange must not
                    // become a repeating request burst.
                    Debug.LogWarning("[FirebaseRankingManager] " +
                        "SubmitEventDailyScore failed: " + error);
                    FinishEventDailySubmission(token, context, false, false);
                });
        });
    }

    // A submission from a stale session or token is abandoned.
    private void FinishEventDailySubmission(
        int token, RankingSyncContext context, bool accepted,
        bool terminal)
    {
        // Only the current token updates state. The queue is taken and cleared before it runs, so
        // a callback that starts a new submission adds to a fresh list.
        if (!context.IsCurrent || !eventDailySubmit.IsCurrent(token))
            return;
        EventDailyBoardCache.Invalidate();
        eventDailySubmit.Complete(
            token, accepted, terminal, Time.realtimeSinceStartup);
        var completed = eventDailyCompleted;
        eventDailyCompleted = null;
        completed?.Invoke();
    }
}
