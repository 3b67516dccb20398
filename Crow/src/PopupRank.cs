/*
 * Ranking popup with two tabs, battle score and idle stage. It shows the top three in their own
 * slots, the other ranks in a list and the player's own rank in a separate row. A tab change
 * starts a page load through BackendManager. Results come back through SetRankingData and
 * SetMyData, for backend rows or Firebase entries; Firebase results are dropped unless they match
 * the current tab and the latest load number. Clicking a row opens a profile popup after an
 * asynchronous lookup. profileLoadGeneration is raised on tab changes, list refreshes and disable,
 * so a late callback from an older click is ignored.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UniRx;
using UnityEngine;

public class PopupRank : Popup
{
    [SerializeField] private TabButtonParent tab;
    [SerializeField] private RankingList rankingList;
    [SerializeField] private RankingListItem myRankItem;
    /// <summary>
    /// The tab index is cast straight to BackendCustom.RankUUID.Type, so the tab order must match
    /// that enum's order.
    /// </summary>
    private int currentTab;

    [SerializeField] private GameObject remainObj;
    [SerializeField] private UnityEngine.UI.Text remainText;

    [SerializeField] private GameObject battleScoreDescObj;

    /// <summary>
    /// Set on the first Open, so the event wiring and the default tab choice run only once.
    /// </summary>
    private bool initDefault;
    /// <summary>
    /// Each click captures the incremented value, and each callback compares against it. Any later
    /// increment abandons lookups that are still pending.
    /// </summary>
    private int profileLoadGeneration;

    /// <summary>
    /// The row whose profile was last requested; callbacks check that this reference has not
    /// changed.
    /// </summary>
    public BackendCustom.RankData rankData;

    private Coroutine remainCoroutine;
    /// <summary>
    /// Raised for each page load in UpdatePopup; Firebase results that carry a different number are
    /// discarded.
    /// </summary>
    private int rankingLoadGeneration;

    [SerializeField] private RankingListItem rankCharacter1;
    [SerializeField] private RankingListItem rankCharacter2;
    [SerializeField] private RankingListItem rankCharacter3;

    private void Awake()
    {
    }

    public void ClickTab(int idx)
    {
        tab.Click(idx);
    }

    public override void Open()
    {
        if (initDefault == false)
        {
            initDefault = true;

            // A tab change drops any pending profile lookup before the new page loads.
            tab.SetClickEvent((x) =>
            {
                profileLoadGeneration++;
                currentTab = x;
                UpdatePopup();
            });

            Chart.ContentsLockInfo defaultTab = Singleton<DataManager>.Instance.GetChart<Chart.ContentsLockTable>("ContentsLock").rows.Where((x) => x.Category == Chart.ContentsCategory.Ranking).SingleOrDefault((x) => x.Default);

            // A default row of any other sub-category leaves currentTab at 0.
            switch (defaultTab.Sub_Category)
            {
                case Chart.ContentsSubCategory.BattleScore:
                    currentTab = 0;
                    break;
                case Chart.ContentsSubCategory.IdleRankStage:
                    currentTab = 1;
                    break;
            }

            // This click runs the handler set above, which starts the first page load.
            tab.Click(currentTab);

            rankingList.SetEvent(ClickListItem);

            rankCharacter1.SetEvent(ClickListItem);
            rankCharacter2.SetEvent(ClickListItem);
            rankCharacter3.SetEvent(ClickListItem);
        }

        base.Open();
        // Every Open clicks the current tab again to reload the page; on the first Open the tab is
        // therefore clicked twice.
        tab.Click(currentTab);
    }

    private void ClickListItem(BackendCustom.RankData rankData)
    {
        // Null rows and rows without a uid, such as an empty top-three slot, are ignored.
        if (rankData == null || string.IsNullOrEmpty(rankData.gamerIndate?.S))
        {
            return;
        }

        this.rankData = rankData;
        int loadGeneration = ++profileLoadGeneration;
        string requestedUid = rankData.gamerIndate.S;
        BackendCustom.RankUUID.Type requestedRankType = (BackendCustom.RankUUID.Type)currentTab;

        // For the player's own row, local PlayerData is used and no network call is made.
        if (requestedUid == Singleton<FirebaseAuthManager>.Instance.UserId)
        {
            User.PlayerData playerData = Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData");
            OpenRankProfile(rankData, playerData, requestedRankType, requestedUid, loadGeneration);
            return;
        }

        // The player data cached on the row serves as a fallback only if its inDate equals the
        // requested uid.
        User.PlayerData cachedPlayerData = IsMatchingPlayerData(rankData.playerData, requestedUid) ? rankData.playerData : null;
        Singleton<BackendManager>.Instance.GetUserData(requestedUid, (playerData) =>
        {
            // Fresh data is preferred when it matches the uid, then the cached copy. Nothing opens
            // if neither exists or the request has gone stale.
            User.PlayerData profileData = IsMatchingPlayerData(playerData, requestedUid) ? playerData : cachedPlayerData;

            if (!IsCurrentProfileRequest(rankData, requestedUid, loadGeneration) || profileData == null)
            {
                return;
            }

            rankData.playerData = profileData;
            OpenRankProfile(rankData, profileData, requestedRankType, requestedUid, loadGeneration);
        }, true);
    }

    private void OpenRankProfile(BackendCustom.RankData requestedRankData, User.PlayerData playerData, BackendCustom.RankUUID.Type requestedRankType, string requestedUid, int loadGeneration)
    {
        if (!IsCurrentProfileRequest(requestedRankData, requestedUid, loadGeneration) || playerData == null)
        {
            return;
        }

        // On the battle-score tab the row already carries the score and rank as strings. On other
        // tabs the battle score is fetched separately and the rank stays null.
        if (requestedRankType == BackendCustom.RankUUID.Type.BattleScore)
        {
            double? battleScore = ParseRankScore(requestedRankData);
            int? battleScoreRank = ParseRankPosition(requestedRankData);
            OpenProfilePopup(playerData, battleScore, battleScoreRank);
            return;
        }

        // The request is checked again here because this lookup is a second asynchronous step.
        Singleton<FirebaseRankingManager>.Instance.GetUserScore(FirebaseRankingManager.RankType.BattleScore, requestedUid, (battleScoreEntry) =>
        {
            if (!IsCurrentProfileRequest(requestedRankData, requestedUid, loadGeneration))
            {
                return;
            }

            double? battleScore = battleScoreEntry == null ? (double?)null : battleScoreEntry.score;
            OpenProfilePopup(playerData, battleScore, null);
        });
    }

    private void OpenProfilePopup(User.PlayerData playerData, double? battleScoreOverride, int? battleScoreRankOverride)
    {
        Singleton<PopupManager>.Instance.Open<PopupChatProfile>((popup) =>
        {
            popup.SetData(playerData, battleScoreOverride, battleScoreRankOverride);
        });
    }

    /// <summary>
    /// A request stays current only while all of these hold: no newer click, tab change, refresh or
    /// disable has happened; the same row object is selected with the same uid; and the popup is
    /// active.
    /// </summary>
    private bool IsCurrentProfileRequest(BackendCustom.RankData requestedRankData, string requestedUid, int loadGeneration)
    {
        return loadGeneration == profileLoadGeneration
            && ReferenceEquals(rankData, requestedRankData)
            && string.Equals(requestedRankData.gamerIndate?.S, requestedUid)
            && isActiveAndEnabled;
    }

    private static bool IsMatchingPlayerData(User.PlayerData playerData, string requestedUid)
    {
        return playerData != null && string.Equals(playerData.inDate, requestedUid);
    }

    private static double? ParseRankScore(BackendCustom.RankData rankData)
    {
        // Parsing with the invariant culture reads "1234.5" the same on any device locale. A
        // missing or unparsable value gives null.
        if (!double.TryParse(rankData.score?.N, NumberStyles.Float, CultureInfo.InvariantCulture, out double score))
        {
            return null;
        }

        return score;
    }

    private static int? ParseRankPosition(BackendCustom.RankData rankData)
    {
        if (!int.TryParse(rankData.rank?.N, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rank))
        {
            return null;
        }

        return rank;
    }

    /// <summary>
    /// Disabling invalidates both pending profile lookups and pending ranking loads.
    /// </summary>
    private void OnDisable()
    {
        profileLoadGeneration++;
        rankingLoadGeneration++;
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        // Tab 1 shows the reset countdown and restarts its once-per-second coroutine. The other
        // tab shows the battle-score description instead.
        if (currentTab == 1)
        {
            if (battleScoreDescObj != null)
            {
                battleScoreDescObj.SetActive(false);
            }
            remainObj.SetActive(true);
            UpdateRemainTime();

            if (remainCoroutine != null)
            {
                StopCoroutine(remainCoroutine);
            }
            remainCoroutine = StartCoroutine(CheckRemain());
        }
        else
        {
            if (battleScoreDescObj != null)
            {
                battleScoreDescObj.SetActive(true);
            }
            remainObj.SetActive(false);
        }

        BackendCustom.RankUUID.Type rankType = (BackendCustom.RankUUID.Type)currentTab;
        int requestGeneration = ++rankingLoadGeneration;
        Singleton<BackendManager>.Instance.LoadRankPage(rankType, requestGeneration);
    }

    /// <summary>
    /// Updates the countdown once per second while remainObj is active. The coroutine ends by
    /// itself when the tab switches or the popup hides, and it clears its handle so UpdatePopup
    /// does not stop a finished coroutine.
    /// </summary>
    private IEnumerator CheckRemain()
    {
        while (remainObj.activeInHierarchy)
        {
            yield return Singleton<ACManager>.Instance.wait1Sec;

            UpdateRemainTime();
        }
        remainCoroutine = null;
    }

    private void UpdateRemainTime()
    {
        // Non-live servers count down to the next UTC day; live servers count down to the next UTC
        // week.
        if (Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live)
        {
            int remainTime = Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextDayUtc();
            remainText.text = Util.GetTimeDaySecString(remainTime);
        }
        else
        {
            int remainTime = Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextWeekUtc();

            remainText.text = Util.GetTimeDaySecString(remainTime);
        }
    }

    public void SetRankingData(BackendCustom.RankListData rankingData)
    {
        if (rankingData != null)
        {
            profileLoadGeneration++;
            // The top three are found by their rank strings "1", "2" and "3"; a missing rank
            // leaves that slot null. All other rows go to the list.
            BackendCustom.RankData rank1 = rankingData.rows.SingleOrDefault((x) => x.rank.N == "1");
            BackendCustom.RankData rank2 = rankingData.rows.SingleOrDefault((x) => x.rank.N == "2");
            BackendCustom.RankData rank3 = rankingData.rows.SingleOrDefault((x) => x.rank.N == "3");

            List<BackendCustom.RankData> list = rankingData.rows.ToList();
            list.Remove(rank1);
            list.Remove(rank2);
            list.Remove(rank3);

            rankCharacter1.SetData(rank1);
            rankCharacter2.SetData(rank2);
            rankCharacter3.SetData(rank3);

            rankingList.UpdateList(list);
        }
    }

    public void SetMyData(BackendCustom.RankListData myRank)
    {
        // If the open profile request came from the player's own row, it is cancelled because that
        // row is about to be replaced.
        if (ReferenceEquals(rankData, myRankItem.GetData()))
        {
            profileLoadGeneration++;
        }
        // A null result clears the row; otherwise the first row of the result is shown.
        myRankItem.SetData(myRank == null ? null : myRank.rows[0]);
    }

    public bool SetRankingData(
        BackendCustom.RankUUID.Type requestedRankType,
        int requestGeneration,
        List<FirebaseRankingManager.RankEntry> list)
    {
        // A stale or null result returns false, so the caller can tell that nothing was shown.
        if (!IsCurrentRankingRequest(requestedRankType, requestGeneration) || list == null)
        {
            return false;
        }

        profileLoadGeneration++;
        BackendCustom.RankData rank1 = null;
        BackendCustom.RankData rank2 = null;
        BackendCustom.RankData rank3 = null;
        List<BackendCustom.RankData> remainingRanks = new List<BackendCustom.RankData>();

        foreach (FirebaseRankingManager.RankEntry entry in list)
        {
            BackendCustom.RankData data = ToRankData(entry);
            // Slots are filled by each entry's rank field, not by its position in the list. A
            // later entry with the same rank from 1 to 3 replaces an earlier one.
            if (entry.rank == 1)
            {
                rank1 = data;
            }
            else if (entry.rank == 2)
            {
                rank2 = data;
            }
            else if (entry.rank == 3)
            {
                rank3 = data;
            }
            else
            {
                remainingRanks.Add(data);
            }
        }

        rankCharacter1.SetData(rank1);
        rankCharacter2.SetData(rank2);
        rankCharacter3.SetData(rank3);
        rankingList.UpdateList(remainingRanks);
        return true;
    }

    public void SetMyFirebaseData(
        BackendCustom.RankUUID.Type requestedRankType,
        int requestGeneration,
        FirebaseRankingManager.RankEntry entry)
    {
        if (!IsCurrentRankingRequest(requestedRankType, requestGeneration))
        {
            return;
        }

        if (ReferenceEquals(rankData, myRankItem.GetData()))
        {
            profileLoadGeneration++;
        }

        myRankItem.SetData(entry == null ? null : ToRankData(entry));
    }

    private bool IsCurrentRankingRequest(
        BackendCustom.RankUUID.Type requestedRankType,
        int requestGeneration)
    {
        // A negative generation skips the number check, but the tab must still match and the popup
        // must still be active.
        return (requestGeneration < 0 || requestGeneration == rankingLoadGeneration)
            && requestedRankType == (BackendCustom.RankUUID.Type)currentTab
            && isActiveAndEnabled;
    }

    /// <summary>
    /// Converts a Firebase entry into the backend row shape so the same list items can show both.
    /// The score is written with the invariant culture so ParseRankScore can read it back.
    /// </summary>
    private BackendCustom.RankData ToRankData(FirebaseRankingManager.RankEntry e) => new BackendCustom.RankData
    {
        gamerIndate = new BackendCustom.Data { S = e.uid },
        nickname = new BackendCustom.Data { S = e.nickname },
        score = new BackendCustom.Data { N = e.score.ToString(CultureInfo.InvariantCulture) },
        rank = new BackendCustom.Data { N = e.rank.ToString() },
    };
}
