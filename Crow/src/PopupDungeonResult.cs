/*
 * Shows the end-of-battle result popup for dungeon stages and sends the player on from there.
 * SetData picks one of three panels: the idle-rank panel for IdleRankStage, or else the success or
 * fail panel, and fills in the stage text, rewards, cost icons and button group. For idle rank,
 * the rank and reward rows can arrive later through SetIdleRankDamage, SetIdleRankMyRank and
 * SetRankRewardList, and each of these reruns UpdateIdleRankReward. While the popup is shown, two
 * coroutines can run: a countdown that calls ClickNext for gate stages, and a once-per-second
 * refresh of the ranking reset timer. The Close override sends the player back to the normal
 * stage, while the retry and next handlers call base.Close after starting the new stage so that
 * this jump does not happen.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class PopupDungeonResult : Popup
{
    [Header("Success")]
    [SerializeField] GameObject successObj;
    [SerializeField] Text stageText;
    [SerializeField] CostList rewardList;
    [SerializeField] GameObject normalSuccessButtons;
    [SerializeField] Text retryButtonText;
    [SerializeField] Text retryCostText;
    [SerializeField] Text nextButtonText;
    [SerializeField] Text nextCostText;
    [SerializeField] GameObject gateSuccessButtons;
    [SerializeField] ButtonUtil normalNextButton;
    [SerializeField] ButtonUtil gateNextButton;
    [SerializeField] string successBGM;

    [Header("Fail")]
    [SerializeField] GameObject failObj;
    [SerializeField] Text failStageText;
    [SerializeField] GameObject normalFailButtons;
    [SerializeField] Text failRetryButtonText;
    [SerializeField] Text failRetryCostText;
    [SerializeField] GameObject gateFailButtons;
    [SerializeField] Image[] costIcons;
    [SerializeField] string failBGM;

    [Header("Idle")]
    [SerializeField] GameObject idleObj;
    [SerializeField] Text idleRankTitleText;
    [SerializeField] Text currentDamageText;
    [SerializeField] Text recordDamageText;
    [SerializeField] Text myRankText;
    [SerializeField] CostItem idleRankRewardItem;
    [SerializeField] GameObject idleRankRewardNone;
    [SerializeField] Text idleRemainText;

    BattleManager.Type type;
    int stage;
    /// <summary>
    /// Length of the gate-stage countdown in seconds. SetData uses it for the first text and
    /// AutoNextStage uses it as the starting value.
    /// </summary>
    int autoNextStageTime = 5;

    [SerializeField] Text autoNextStageText;
    /// <summary>
    /// Holds the running countdown so that a repeated SetData can stop it before starting a new
    /// one. AutoNextStage sets it back to null when it finishes.
    /// </summary>
    Coroutine nextStageCoroutine = null;

    /// <summary>
    /// Together with rank, this is the input to UpdateIdleRankReward. A rank of 0 or a null list
    /// means no reward is shown.
    /// </summary>
    BackendCustom.RankRewardListData rankRewardData;
    int rank;

    public override void Open()
    {
        base.Open();

        // Opening the result closes any current PopupDungeonExit. The null-conditional call skips
        // this when no such popup is open.
        Singleton<PopupManager>.Instance.GetCurrentPopup<PopupDungeonExit>()?.Close();
    }

    public void SetData(bool success, Chart.DungeonInfo info, StageSelectList.Data data, List<CostItem.Data> reward = null)
    {
        // The dungeon type is kept so that ClickRetry and ClickNext can choose their rules later.
        type = info.Reference_Data;

        // The idle-rank branch never reads data or reward. It forces stage to 1 and seeds rank
        // from the saved PlayerData.IdleRank.
        if (type == BattleManager.Type.IdleRankStage)
        {
            successObj.SetActive(false);
            failObj.SetActive(false);
            idleObj.SetActive(true);

            var playerData = Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData");
            rank = playerData.IdleRank;
            stage = 1;

            idleRankTitleText.text = TextManager.Get(info.Dungeon_Name);

            // Stopping the old timer first keeps only one once-per-second refresh running after
            // repeated SetData calls.
            if (remainCoroutine != null)
            {
                StopCoroutine(remainCoroutine);
            }

            remainCoroutine = StartCoroutine(CheckRemain());

            // Called right away so the remaining time is shown without waiting for the coroutine's
            // first one-second tick.
            UpdateRemainTime();

            autoNextStageText.text = "";
            idleRankRewardItem.gameObject.SetActive(false);
            idleRankRewardNone.SetActive(true);

            // Shows an "updating" rank text until ranking data arrives. UpdateIdleRankReward below
            // replaces it with the no-record text when rank is 0 or no cached reward list exists.
            myRankText.text = TextManager.Get("Dungeon/IdleRankStage/Desc/Rank/Updating");
            rankRewardData = Singleton<BackendManager>.Instance.GetRankRewardListData();
            UpdateIdleRankReward();

            // Idle rank always plays the success sound, because there is no fail outcome on this
            // path.
            if ( ! string.IsNullOrEmpty( successBGM)) Singleton<SoundManager>.Instance.PlayEffect(successBGM);
        }
        else
        {
            successObj.SetActive(success);
            failObj.SetActive(!success);
            idleObj.SetActive(false);

            stage = data.stage;

            // The dungeon's entry cost type sets the icon sprite, loaded from
            // Graphic/Cost/{costType}, and the amount shown in the cost texts.
            Chart.CostType costType = Singleton<DataManager>.Instance.GetDungeonEnterCostType(info.Reference_Data);

            Sprite costSprite = BundleManager.Load<Sprite>($"Graphic/Cost/{costType}");
            for (int i = 0; i < costIcons.Length; i++)
            {
                costIcons[i].sprite = costSprite;
                costIcons[i].SetNativeSize();
            }

            if (success)
            {
                // Probes stage + 1. A null result means this is the last stage, so the next button
                // is disabled below.
                var nextData = Singleton<DataManager>.Instance.GetDungeonStageData(info.Reference_Data, stage + 1);

                // Three lines: dungeon name, stage number and the success label.
                stageText.text = $"{TextManager.Get(info.Dungeon_Name)}\n{data.stage.ToString()}\n{TextManager.Get("Dungeon/Result/Desc/Success")}";
                rewardList.UpdateList(reward.Summary());

                // Job and gate stages use their own button group with no cost text, matching
                // ClickRetry and ClickNext, which skip the cost check for them.
                if (info.Reference_Data == BattleManager.Type.JobStage || info.Reference_Data == BattleManager.Type.GateStage)
                {
                    normalSuccessButtons.SetActive(false);
                    gateSuccessButtons.SetActive(true);

                    if (nextData != null)
                    {
                        gateNextButton.Enable();
                    }
                    else
                    {
                        gateNextButton.Disable();
                    }
                }
                else
                {
                    normalSuccessButtons.SetActive(true);
                    gateSuccessButtons.SetActive(false);

                    // Retry and next both show the current amount of the entry currency followed
                    // by " / 1".
                    retryCostText.text = $"{Singleton<DataManager>.Instance.GetCurrentCost(costType).ToCurrencyString()} / 1";
                    nextCostText.text = $"{Singleton<DataManager>.Instance.GetCurrentCost(costType).ToCurrencyString()} / 1";

                    if (nextData != null)
                    {
                        normalNextButton.Enable();
                    }
                    else
                    {
                        normalNextButton.Disable();
                    }
                }

                // Only gate stages auto-advance. The text starts at autoNextStageTime, which is 5
                // seconds.
                if (info.Reference_Data == BattleManager.Type.GateStage)
                {
                    autoNextStageText.text = string.Format(TextManager.Get("GateStage/Clear/CountDown/Next_Stage"), autoNextStageTime);

                    if (nextStageCoroutine != null)
                    {
                        StopCoroutine(nextStageCoroutine);
                    }

                    nextStageCoroutine = StartCoroutine(AutoNextStage());
                }
                else
                {
                    autoNextStageText.text = "";
                }

                if ( ! string.IsNullOrEmpty( successBGM)) Singleton<SoundManager>.Instance.PlayEffect(successBGM);
            }
            else
            {
                if (info.Reference_Data == BattleManager.Type.JobStage || info.Reference_Data == BattleManager.Type.GateStage)
                {
                    normalFailButtons.SetActive(false);
                    gateFailButtons.SetActive(true);
                }
                else
                {
                    normalFailButtons.SetActive(true);
                    gateFailButtons.SetActive(false);

                    failRetryCostText.text = $"{Singleton<DataManager>.Instance.GetCurrentCost(costType).ToCurrencyString()} / 1";
                }

                failStageText.text = $"{TextManager.Get(info.Dungeon_Name)}\n{data.stage.ToString()}\n{TextManager.Get("Dungeon/Result/Desc/Fail")}";

                autoNextStageText.text = "";

                if ( ! string.IsNullOrEmpty( failBGM)) Singleton<SoundManager>.Instance.PlayEffect(failBGM);
            }
        }
    }

    /// <summary>
    /// Ticks once per second while the popup object is active. Starting from 5, the text shows 4,
    /// 3, 2, 1, 0 and then ClickNext runs. If the object is deactivated, the loop ends and
    /// ClickNext is skipped.
    /// </summary>
    IEnumerator AutoNextStage()
    {
        int remainTime = autoNextStageTime;
        while (gameObject.activeSelf && remainTime > 0)
        {
            yield return Singleton<ACManager>.Instance.wait1Sec;
            remainTime--;
            autoNextStageText.text = string.Format(TextManager.Get("GateStage/Clear/CountDown/Next_Stage"), remainTime);
        }

        // Cleared before ClickNext so the handle never points at a finished coroutine.
        nextStageCoroutine = null;

        if (gameObject.activeSelf)
        {
            ClickNext();
        }
    }
    /// <summary>
    /// The record text shows the larger of the two values: current 120 with record 100 shows 120
    /// twice. The backend rank request is sent only when current does not exceed record.
    /// </summary>
    public void SetIdleRankDamage(double current, double record)
    {
        currentDamageText.text = current.ToCurrencyString();
        recordDamageText.text = current > record ? current.ToCurrencyString() : record.ToCurrencyString();

        if (current <= record)
        {
            Singleton<BackendManager>.Instance.GetMyRank(BackendCustom.RankUUID.Type.IdleRank);
        }
    }

    /// <summary>
    /// Each setter stores its value and then recomputes. Rank and reward list can therefore arrive
    /// in either order.
    /// </summary>
    public void SetIdleRankMyRank(int rank)
    {
        this.rank = rank;
        UpdateIdleRankReward();
    }

    public void SetRankRewardList(BackendCustom.RankRewardListData data)
    {
        rankRewardData = data;
        UpdateIdleRankReward();
    }

    /// <summary>
    /// Falls back to the no-record state until both a nonzero rank and a reward list exist.
    /// </summary>
    void UpdateIdleRankReward()
    {
        Debug.Log($"Result.UpdateIdleRankReward   rank : {rank} | {rankRewardData?.ToString()}");

        if (rank == 0 || rankRewardData == null)
        {
            myRankText.text = TextManager.Get("Dungeon/IdleRankStage/Ranking/Desc/My_Rank/None_Record");
            idleRankRewardItem.gameObject.SetActive(false);
            idleRankRewardNone.SetActive(true);
            return;
        }

        idleRankRewardItem.gameObject.SetActive(true);
        idleRankRewardNone.SetActive(false);

        myRankText.text = rank.ToString();
        // Matches the row whose range contains rank, so startRank <= rank <= endRank. For example,
        // rank 23 matches a row covering 11 to 50. Ranges must not overlap, because
        // SingleOrDefault throws when two rows match.
        var data = rankRewardData.rows.SingleOrDefault(x => (x.startRank <= rank) && ! (x.endRank < rank));

        if (data != null)
        {
            idleRankRewardItem.gameObject.SetActive(true);

            // The reward is always shown as a Gem cost item, with the row's rewardItemCount as the
            // amount.
            CostItem.Data costData = new CostItem.Data();
            costData.type = CostItem.Type.COST;
            costData.costType = Chart.CostType.Gem;
            costData.amount = data.rewardItemCount;

            idleRankRewardItem.SetData(costData);
        }
        else
        {
            // A rank outside every row keeps the rank number on screen but hides the reward item.
            idleRankRewardItem.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Every close through this override sends the player back to the normal stage at DataManager's
    /// current normal index.
    /// </summary>
    public override void Close()
    {
        base.Close();

        Singleton<BattleManager>.Instance.GoStage(BattleManager.Type.Normal, Singleton<DataManager>.Instance.GetNormalStageIdx());
    }

    /// <summary>
    /// A job stage that can no longer be entered closes the popup, which returns the player to the
    /// normal stage. Job, gate and idle-rank stages retry the same stage without a cost check.
    /// Other stages need at least one unit of entry currency, or else a coin-empty message appears
    /// and the popup stays open.
    /// </summary>
    public void ClickRetry()
    {
        if (type == BattleManager.Type.JobStage && !Singleton<DataManager>.Instance.CanEnterJobStage(stage))
        {
            Close();
            return;
        }

        if (type == BattleManager.Type.JobStage || type == BattleManager.Type.GateStage || type == BattleManager.Type.IdleRankStage)
        {
            Singleton<BattleManager>.Instance.GoStage(type, stage);
            // base.Close skips the override, so the normal-stage jump does not replace the stage
            // just started.
            base.Close();
            return;
        }

        if (Singleton<DataManager>.Instance.GetCurrentCost(Singleton<DataManager>.Instance.GetDungeonEnterCostType(type)) > 0)
        {
            Singleton<BattleManager>.Instance.GoStage(type, stage);
            base.Close();
            return;
        }

        Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Shop/Product/Purchase/Coin_Empty"));
    }

    /// <summary>
    /// Follows the same rules as ClickRetry but for stage + 1. If stage + 1 has no data, a
    /// max-stage message is shown and the popup stays open.
    /// </summary>
    public void ClickNext()
    {
        if (type == BattleManager.Type.JobStage && !Singleton<DataManager>.Instance.CanEnterJobStage(stage + 1))
        {
            Close();
            return;
        }

        var data = Singleton<DataManager>.Instance.GetDungeonStageData(type, stage + 1);
        if (data == null)
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Dungeon/GateStage/Enter/Impossible/Max_Stage"));
            return;
        }

        if (type == BattleManager.Type.JobStage || type == BattleManager.Type.GateStage)
        {
            Singleton<BattleManager>.Instance.GoStage(type, stage + 1);
            base.Close();
            return;
        }

        if (Singleton<DataManager>.Instance.GetCurrentCost(Singleton<DataManager>.Instance.GetDungeonEnterCostType(type)) > 0)
        {
            Singleton<BattleManager>.Instance.GoStage(type, stage + 1);
            base.Close();
            return;
        }

        Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Shop/Product/Purchase/Coin_Empty"));
    }

    Coroutine remainCoroutine = null;

    /// <summary>
    /// Runs only while the idle panel is active in the hierarchy, so hiding the panel or the popup
    /// ends the loop.
    /// </summary>
    IEnumerator CheckRemain()
    {
        while (idleObj.activeInHierarchy)
        {
            yield return Singleton<ACManager>.Instance.wait1Sec;

            UpdateRemainTime();
        }

        remainCoroutine = null;
    }

    void UpdateRemainTime()
    {
        // Gets the remaining seconds until the next weekly UTC boundary. Util.GetTimeDaySecString
        // formats it for display.
        int remainTime = Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextWeekUtc();

        // 서버가 Live 타입이 아닌 경우에만 하루 단위로 초기화 처리.
        if (Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live)
        {
            remainTime = Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextDayUtc();
        }

        idleRemainText.text = Util.GetTimeDaySecString(remainTime);

        // A negative value means the reset boundary has passed. Closing then returns the player to
        // the normal stage.
        if (remainTime < 0)
        {
            Close();
        }
    }
}
