/*
 * Shows the event daily ranking board: a refresh submits the player's daily score, queries the
 * ranking, caches an active result and applies it to the list, the player's own row, the reward
 * line and a countdown to reset. A generation counter, bumped by each new load, each failure and
 * each disable, lets pending callbacks and coroutines see that they are out of date. Update checks
 * the captured sync context every frame, so a change of user, generation or pool tears the board
 * down and reloads it. A watchdog coroutine starts the query if the submit is slow and fails the
 * load after a minute without a result, and a failure schedules an automatic retry ten seconds
 * later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Crow.Guild;
using UnityEngine;
using UnityEngine.UI;

public class EventDailyRankPanel : MonoBehaviour
{
    [SerializeField] private RankingList rankingList;
    [SerializeField] private RankingListItem myRankItem;
    [SerializeField] private Text remainText;
    [SerializeField] private Text rewardText;

    /// <summary>
    /// Incremented for every load attempt, failure and disable; callbacks compare their captured
    /// value to it and drop their work once it has moved on.
    /// </summary>
    private int loadGeneration;
    /// <summary>
    /// Set while a load is in progress and left set after a successful load, so non-forced Refresh
    /// calls return early until LoadFailed or OnDisable clears it.
    /// </summary>
    private bool loadRequested;
    /// <summary>
    /// serverOffsetMs is added to local Unix milliseconds to estimate the server clock that resetAt
    /// is measured against.
    /// </summary>
    private long resetAt, serverOffsetMs;
    private Coroutine remainCoroutine, loadWatchdog;
    /// <summary>
    /// Realtime-since-startup moment at which Update retries after a failure; zero means no retry
    /// is pending.
    /// </summary>
    private float retryAt;
    private RankingSyncContext loadContext;
    private FirebaseFunctionsManager.EventDailyRanking loaded;

    public void Refresh(bool force = false)
    {
        // Without force, a load already in progress or a backoff window that has not ended
        // suppresses the call.
        if (!force && (loadRequested || retryAt > Time.realtimeSinceStartup)) return;
        if (loadWatchdog != null) StopCoroutine(loadWatchdog);
        loadRequested = true;
        retryAt = 0f;
        var generation = ++loadGeneration;
        var context = RankingSyncContext.Capture();
        // A different user, generation or pool means the board on screen belongs to another
        // context, so it is cleared before anything new arrives.
        if (!loadContext.Matches(context.Uid, context.Generation, context.Pool) && loaded != null) ShowClosed();
        loadContext = context;
        if (!context.IsCurrent)
        {
            LoadFailed(force);
            return;
        }
        // A cached board that is still valid is shown without contacting the server; forced calls
        // skip this step to get fresh data.
        if (!force && TryReuseBoard(context)) return;
        bool queryStarted = false, queryCompleted = false, submitFinished = false;
        if (loaded == null && remainText != null) remainText.text = GuildLocalization.T("불러오는 중...");
        // If the submit has not answered within five seconds the watchdog starts the query anyway,
        // and it fails the load sixty seconds after starting if no result has come back.
        loadWatchdog = StartCoroutine(WatchLoad(generation, context, start, force));
        bool current() => generation == loadGeneration && context.IsCurrent && isActiveAndEnabled;
        void start()
        {
            if (!current() || queryStarted) return;
            queryStarted = true;
            queryCompleted = false;
            // Records whether the score submit had already finished when this query began; if the
            // submit finishes later, the callback below runs one more query so the board includes
            // the newly submitted score.
            var submitted = submitFinished;
            var cacheToken = FirebaseRankingManager.EventDailyBoardCache.Begin();
            Singleton<FirebaseFunctionsManager>.Instance.GetEventDailyRanking(result =>
            {
                if (!current()) return;
                StopLoadWatchdog();
                if (result != null && result.active)
                    FirebaseRankingManager.EventDailyBoardCache.Store(cacheToken,
                        FirebaseRankingManager.EventDailyBoardKey(context), result);
                Apply(result);
                queryCompleted = true;
                if (submitFinished && !submitted)
                {
                    queryStarted = false;
                    start();
                }
            }, error =>
            {
                if (current()) LoadFailed(force);
            });
        }
        // The submit runs first; when it finishes it starts the query, unless a query is already
        // in flight, in which case that query's callback runs the follow-up query.
        Singleton<FirebaseRankingManager>.Instance.SubmitEventDailyScore(() =>
        {
            if (!current()) return;
            submitFinished = true;
            if (queryStarted && !queryCompleted) return;
            queryStarted = false;
            start();
        });
        // Re-arms the countdown for a board that is already on screen, since OnDisable may have
        // stopped it.
        if (loaded != null && !force) StartRemain();
    }

    private IEnumerator WatchLoad(int generation, RankingSyncContext context, Action query, bool force)
    {
        // Gives the submit five seconds to finish; start ignores this call if the query has
        // already begun.
        yield return new WaitForSecondsRealtime(5f);
        if (generation != loadGeneration || !context.IsCurrent) yield break;
        query();
        yield return new WaitForSecondsRealtime(55f);
        if (generation == loadGeneration && context.IsCurrent) LoadFailed(force);
    }

    private void StopLoadWatchdog()
    {
        if (loadWatchdog != null) StopCoroutine(loadWatchdog);
        loadWatchdog = null;
    }

    private void LoadFailed(bool force)
    {
        // Bumping the generation makes any still-pending submit or query callback ignore its
        // result.
        loadGeneration++;
        StopLoadWatchdog();
        loadRequested = false;
        retryAt = Time.realtimeSinceStartup + 10f;
        // A board already on screen is kept through a failed background reload unless the caller
        // forced the load.
        if (loaded == null || force)
        {
            ShowClosed();
            if (remainText != null) remainText.text = GuildLocalization.T("랭킹 정보를 불러올 수 없습니다.");
        }
    }

    private void Update()
    {
        // The sync context changed while a board was shown or loading, so the coroutines are
        // stopped, the board is cleared and a new load begins.
        if ((loadRequested || loaded != null) && !loadContext.IsCurrent)
        {
            OnDisable();
            ShowClosed();
            Refresh();
        }
        else if (!loadRequested && retryAt > 0f && Time.realtimeSinceStartup >= retryAt)
        {
            // The backoff after a failure has elapsed, so the load is retried.
            Refresh();
        }
    }

    private void OnDisable()
    {
        loadGeneration++;
        loadRequested = false;
        retryAt = 0f;
        StopLoadWatchdog();
        if (remainCoroutine != null) StopCoroutine(remainCoroutine);
        remainCoroutine = null;
    }

    public void ClickRewardList()
    {
        if (loaded?.rewards == null || loaded.rewards.Count == 0)
        {
            Singleton<PopupManager>.Instance.SimpleMessage(GuildLocalization.T("진행 중인 일일 랭킹이 없습니다."));
            return;
        }
        var rows = ToRewardRows(loaded.rewards);
        // A player without a rank entry is passed as rank 0 with score 0.
        int rank = loaded.me?.rank ?? 0;
        double score = loaded.me?.score ?? 0;
        Singleton<PopupManager>.Instance.OpenUnique<PopupDungeonIdleRankReward>(popup => popup.SetEventDaily(rows, rank, score));
    }

    private static BackendCustom.RankRewardData[] ToRewardRows(List<FirebaseFunctionsManager.EventDailyReward> rewards)
    {
        // Flattens the tiers into one row per grant, each carrying its tier's rank range; a tier
        // for ranks 1 to 3 with two grants gives two rows, both covering 1 to 3.
        return rewards.SelectMany(reward => (reward.grants ?? new()).Select(grant => new BackendCustom.RankRewardData
        {
            startRank = reward.rank,
            endRank = reward.LastRank,
            rewardItemCount = grant.count,
            costType = Singleton<DataManager>.Instance.GetCostType(grant.coinTableId)
        })).ToArray();
    }

    private void ShowClosed()
    {
        loaded = null;
        if (remainCoroutine != null) StopCoroutine(remainCoroutine);
        remainCoroutine = null;
        string closed = GuildLocalization.T("진행 중인 일일 랭킹이 없습니다.");
        if (rewardText != null) rewardText.text = closed;
        if (remainText != null) remainText.text = closed;
        Bind(new List<FirebaseFunctionsManager.EventDailyRow>());
        myRankItem?.SetData(null);
    }

    private bool TryReuseBoard(RankingSyncContext context)
    {
        if (!Singleton<FirebaseRankingManager>.HasInstance ||
            !Singleton<FirebaseRankingManager>.Instance.CanReuseEventDailyBoard()) return false;
        var cached = FirebaseRankingManager.EventDailyBoardCache
            .TryGet(FirebaseRankingManager.EventDailyBoardKey(context),
                out var result, out var age);
        if (!cached) return false;
        // age is in seconds, so 2.5 becomes 2500 ms.
        long ageMs = (long)(age * 1000.0);
        // The cached entry is rejected if it is inactive, belongs to another event, or the
        // estimated server time has reached reset; for example serverNow 1,000,000 plus an age of
        // 2,500 ms is past a resetAt of 1,002,000.
        if (!result.active ||
            result.eventId != Singleton<DataManager>.Instance.EventDailyRankEventId ||
            result.serverNow + ageMs >= result.resetAt) return false;
        StopLoadWatchdog();
        Apply(result, ageMs);
        return true;
    }

    private void Apply(FirebaseFunctionsManager.EventDailyRanking result, long ageMs = 0)
    {
        if (result == null || !result.active) { ShowClosed(); return; }
        loaded = result;
        resetAt = result.resetAt;
        // Adding the cache age estimates the server clock at this moment; with serverNow 10,000,
        // age 0 and a local clock of 9,400 the offset is 600, so local time plus 600 approximates
        // server time.
        serverOffsetMs = result.serverNow + ageMs -
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        StartRemain();
        Bind(result.top ?? new());
        if (myRankItem != null)
        {
            myRankItem.SetData(result.me != null && result.me.rank > 0
                ? ToRankData(Singleton<FirebaseAuthManager>.Instance.UserId, Singleton<BackendManager>.Instance.nickName,
                    result.me.rank, result.me.score)
                : null);
        }
        if (rewardText != null) rewardText.text = RewardLine(result.rewards);
    }

    private void Bind(List<FirebaseFunctionsManager.EventDailyRow> rows)
    {
        // The player's uid goes into the gamerIndate slot of the shared rank-row format that the
        // list items read.
        rankingList?.UpdateList(rows.Select(row => ToRankData(row.uid, row.nickname, row.rank, row.score)).ToList());
    }

    private static BackendCustom.RankData ToRankData(string uid, string nickname, int rank, double score)
    {
        // Numbers are written with the invariant culture so the stored text does not change with
        // the device locale.
        return new BackendCustom.RankData
        {
            gamerIndate = new BackendCustom.Data { S = uid },
            nickname = new BackendCustom.Data { S = nickname },
            score = new BackendCustom.Data { N = score.ToString(CultureInfo.InvariantCulture) },
            rank = new BackendCustom.Data { N = rank.ToString(CultureInfo.InvariantCulture) }
        };
    }

    private static string RewardLine(List<FirebaseFunctionsManager.EventDailyReward> rewards)
    {
        var sb = new StringBuilder(GuildLocalization.T("순위 보상"));
        var coinTable = Singleton<DataManager>.Instance.GetChart<Chart.CoinTable>("Coin");
        // Each tier adds its rank, or a range with a tilde when LastRank is above rank, then for
        // each grant the coin name when the Coin chart has a matching row and the count grouped
        // with commas, so 1234 shows as 1,234.
        foreach (var reward in rewards ?? new())
        {
            sb.Append("  ").Append(GuildLocalization.T("{0}위", reward.rank));
            if (reward.LastRank > reward.rank) sb.Append('~').Append(GuildLocalization.T("{0}위", reward.LastRank));
            sb.Append(' ');
            foreach (var grant in reward.grants ?? new())
            {
                var coin = coinTable != null
                    ? coinTable.rows.FirstOrDefault(row => row.CoinTable_Id == grant.coinTableId)
                    : null;
                if (coin != null) sb.Append(TextManager.Get(coin.Coin_Name)).Append(' ');
                sb.Append(grant.count.ToString("N0", CultureInfo.InvariantCulture));
            }
        }
        return sb.ToString();
    }

    private void StartRemain()
    {
        if (remainCoroutine != null) StopCoroutine(remainCoroutine);
        remainCoroutine = StartCoroutine(TickRemain());
    }

    private IEnumerator TickRemain()
    {
        while (isActiveAndEnabled)
        {
            // Remaining milliseconds measured against the estimated server clock rather than the
            // local one.
            long ms = resetAt - (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + serverOffsetMs);
            // At reset the board is force-reloaded, and the Apply that follows starts a fresh
            // countdown.
            if (ms <= 0) { Refresh(true); yield break; }
            // Seconds are truncated, so 59,999 ms shows as 59.
            if (remainText != null)
                remainText.text = GuildLocalization.T("남은 시간 {0}", Util.GetTimeDaySecString((int)(ms / 1000)));
            yield return new WaitForSecondsRealtime(1f);
        }
    }
}
