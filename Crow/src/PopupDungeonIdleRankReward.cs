/*
 * Shows idle-rank rewards in two tabs: ranking rewards by rank range (tab 0) and damage milestone
 * rewards (tab 1). Event-daily mode shows a single ranking tab built from injected rows. Awake
 * wires the tab click to store the index and rerun UpdatePopup. It also wires the damage reward
 * click to check, claim, show, log and refresh. The ranking tab reads the cached reward list,
 * shows "updating" and requests the player's rank. SetRankRewardList and SetMyRank fill in the
 * list and rank, but both are ignored in event mode. SetEventDaily supplies rows, rank and score
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Crow.Guild;

public class PopupDungeonIdleRankReward : Popup
{
    [SerializeField]
    private TabButtonParent tab;
    [SerializeField]
    private GameObject rankingObj;
    [SerializeField]
    private Text myRankText;
    [SerializeField]
    private Text myScoreText;
    [SerializeField]
    private CostItem myRewardItem;
    [SerializeField]
    private IdleRankRewardList rankRewardList;
    [SerializeField]
    private GameObject damageObj;
    [SerializeField]
    private IdleRankDamageRewardList damageRewardList;
    [SerializeField]
    private ScrollRect damageRewardScroll;
    [SerializeField]
    private Text scheduleText;

    /// <summary>
    /// Remembered across reopenings; Open reselects this tab through tab.Click.
    /// </summary>
    private int currentTab;
    /// <summary>
    /// When true, only one tab is shown and backend updates through SetRankRewardList and SetMyRank
    /// are ignored; Open clears it.
    /// </summary>
    bool isEventDaily;
    double eventDailyScore;
    private BackendCustom.RankRewardListData rankRewardDatas;
    private int myRank;
    /// <summary>
    /// Lets UpdateMyReward tell "still updating" apart from "no record" while myRank is zero or
    /// less.
    /// </summary>
    private bool isRankLoading;
    private void Awake()
    {
        tab.SetClickEvent(x =>
        {
            currentTab = x;
            UpdatePopup();
        });

        damageRewardList.SetEvent(x =>
        {
            // Achievement is checked before isRewardable, and a reward is granted only when both
            // are true; each failure shows its own message.
            if (x.isAchieve == false)
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Dungeon/IdleRankStage/Reward/Damage"));
                return;
            }
            if (x.isRewardable == false)
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Dungeon/IdleRankStage/Reward/Before_Obtain"));
                return;
            }
            //Log
            Singleton<DataManager>.Instance.RewardIdleRankDamage(x.idx);
            Singleton<PopupManager>.Instance.Open<PopupReward>(popup => { popup.SetData(x.rewardData); });

            // The Firebase reward log is built from this single reward and logged with the dungeon
            // id, using the reward idx as the stage.
            FirebaseManager.RewardLog rewardLogs = Util.GetFBRewardLog(new List<CostItem.Data>() { x.rewardData });
            string dungeonId = Singleton<DataManager>.Instance.GetDungeonTableId(BattleManager.Type.IdleRankStage).ToString();
            Singleton<FirebaseManager>.Instance.Log("log_dg_bonus",
                new FirebaseManager.LogParam("idx", dungeonId),
                new FirebaseManager.LogParam("stage", x.idx.ToString()),
                new FirebaseManager.LogParam("reward_type", rewardLogs.types),
                new FirebaseManager.LogParam("before_quan", rewardLogs.before),
                new FirebaseManager.LogParam("reward_quan", rewardLogs.amount),
                new FirebaseManager.LogParam("after_quan", rewardLogs.after));


            // Refreshes the popup after the claim so the list shows the new state.
            UpdatePopup();
        });
    }
    public override void Open()
    {
        //로비에서 다시 팝업 열 경우 원래대로 돌리기 위함
        isEventDaily = false;
        base.Open();
        // Reselects the remembered tab.
        tab.Click(currentTab);
    }
    public void ClickTab(int idx)
    {
        tab.Click(idx);
    }
    public override void UpdatePopup()
    {
        base.UpdatePopup();
        // Event mode hides the damage tab by allowing only one tab.
        tab.SetTabCount(isEventDaily ? 1 : 2);
        if (isEventDaily)
        {
            ShowEventDaily();
            return;
        }
        if (currentTab == 0)
        {
            rankingObj.SetActive(true);
            damageObj.SetActive(false);

            if (scheduleText != null)
            {
                // Event mode writes the schedule text directly, so the normal path lets a
                // TextSetter on it rewrite the text.
                if (scheduleText.TryGetComponent<TextSetter>(out var textSetter))
                    textSetter.UpdateText();
            }

            rankRewardDatas = Singleton<BackendManager>.Instance.GetRankRewardListData();
            // Rank is reset and marked loading so an old rank is not shown while GetMyRank is
            // pending; the score comes from local data.
            myRank = 0;
            isRankLoading = true;
            myRankText.text = TextManager.Get("Dungeon/IdleRankStage/Desc/Rank/Updating");
            myScoreText.text = Singleton<DataManager>.Instance.GetIdleRankDamage().ToCurrencyString(0);
            myRewardItem.gameObject.SetActive(false);

            if (rankRewardDatas != null)
            {
                rankRewardList.UpdateList(rankRewardDatas.rows);
                UpdateMyReward();
            }
            else
            {
                // With no cached reward list, the list is cleared with an empty array and the
                // player's reward stays hidden.
                rankRewardList.UpdateList(Array.Empty<BackendCustom.RankRewardData>());
            }
            Singleton<BackendManager>.Instance.GetMyRank(BackendCustom.RankUUID.Type.IdleRank);
        }
        else
        {
            rankingObj.SetActive(false);
            damageObj.SetActive(true);

            var list = Singleton<DataManager>.Instance.GetIdleRankDamageRewardDatas();
            damageRewardList.UpdateList(list);

            //아직 보상받지 않은 최하단의 데이터로 이동
            var data = list.Where(x => x.isReceive == false).ToArray();
            if (data != null && data.Length > 0)
            {
                var target = data.First();
                if (target != null)
                {
                    int index = list.IndexOf(target);
                    float value = 1f - (float)index / (list.Count - 2);
                    damageRewardScroll.verticalNormalizedPosition = value;
                }
            }
        }
    }
    public void SetEventDaily(BackendCustom.RankRewardData[] rows, int rank, double score)
    {
        isEventDaily = true;
        // Wraps the given rows as the reward list and marks the rank as loaded, so the player's
        // reward is shown right away without a backend rank request.
        rankRewardDatas = new BackendCustom.RankRewardListData { rows = rows };
        myRank = rank;
        isRankLoading = false;
        eventDailyScore = score;
        currentTab = 0;
        // Focuses tab 0 before UpdatePopup, since event mode has only that tab.
        tab.Focus(0);
        UpdatePopup();
    }
    void ShowEventDaily()
    {
        rankingObj.SetActive(true);
        damageObj.SetActive(false);
        if (scheduleText != null)
            scheduleText.text = Crow.Guild.GuildLocalization.T("매일 UTC 00:00에 정산되며 보상은 우편으로 지급됩니다.");
        myScoreText.text = eventDailyScore.ToCurrencyString(0);
        rankRewardList.UpdateList(rankRewardDatas.rows);
        UpdateMyReward();
    }
    public void SetRankRewardList(BackendCustom.RankRewardListData datas)
    {
        // Ignored in event mode so backend data cannot replace the injected rows.
        if (isEventDaily) return;
        rankRewardDatas = datas;
        rankRewardList.UpdateList(datas.rows);
        UpdateMyReward();
    }
    public void SetMyRank(int rank)
    {
        // Ignored in event mode so the injected rank is kept.
        if (isEventDaily) return;
        myRank = rank;
        isRankLoading = false;
        UpdateMyReward();
    }
    void UpdateMyReward()
    {
        // A rank of zero or less shows "updating" while loading and "no record" otherwise, and
        // hides the reward item.
        if (myRank <= 0)
        {
            myRankText.text = TextManager.Get(isRankLoading ? "Dungeon/IdleRankStage/Desc/Rank/Updating" : "Dungeon/IdleRankStage/Ranking/Desc/My_Rank/None_Record");
            myRewardItem.gameObject.SetActive(false);
            return;
        }
        myRankText.text = string.Format(TextManager.Get("Dungeon/IdleRankStage/Ranking/Desc/User_Rank"), myRank);

        if (rankRewardDatas == null)
        {
            myRewardItem.gameObject.SetActive(false);
            return;
        }
        // Picks the first row whose inclusive range holds the rank; rank 7 matches a row from 4 to
        // 10, and if no row matches, the item is hidden.
        var myReward = rankRewardDatas.rows.FirstOrDefault(x => x.startRank <= myRank && x.endRank >= myRank);
        if (myReward != null)
        {
            myRewardItem.gameObject.SetActive(true);
            // The matched row is shown as a COST-type item with the row's cost type and reward
            // count.
            var cItem = new CostItem.Data();
            cItem.type = CostItem.Type.COST;
            cItem.costType = myReward.costType;
            cItem.amount = myReward.rewardItemCount;
            myRewardItem.SetData(cItem);
        }
        else
        {
            myRewardItem.gameObject.SetActive(false);
        }
    }


}
