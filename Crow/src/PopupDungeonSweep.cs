/*
 * Lets the player choose how many sweeps to run on a dungeon stage and previews the multiplied
 * rewards. SetData caps the count at the amount of entry currency held and starts the count at
 * that maximum. The plus, minus, min and max handlers change currentCost, and each change reruns
 * UpdateRewards and UpdateButton. For costume stages, UpdateRewards reloads the stage data, and
 * Update calls it again whenever StatusManager's StatVersion differs from the version saved at the
 * last refresh. ClickSweep closes the popup, clears the stage currentCost times through
 * DataManager, shows any rewards and refreshes the dungeon detail popup.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PopupDungeonSweep : Popup
{
    [SerializeField] Text levelText;
    [SerializeField] CostList rewardList;
    [SerializeField] Text currentSweepCountText;

    BattleManager.Type dungeonType;
    int stage;
    StageSelectList.Data data;

    /// <summary>
    /// The entry currency held when SetData ran, used as the upper bound for the sweep count.
    /// </summary>
    double currentCostMax; 
    /// <summary>
    /// The chosen sweep count, kept between 0 and currentCostMax by the click handlers.
    /// </summary>
    double currentCost;

    [SerializeField] ButtonUtil sweepButton;

    public void SetData(BattleManager.Type type, StageSelectList.Data data)
    {
        this.data = data;

        dungeonType = type;
        stage = data.stage;

        levelText.text = string.Format(TextManager.Get("Dungeon/Skip/Desc/Current_Step"), data.stage);

        Chart.CostType costType = Singleton<DataManager>.Instance.GetDungeonEnterCostType(type);

        currentCostMax = Singleton<DataManager>.Instance.GetCurrentCost(costType);
        // The count starts at the maximum the player can afford.
        currentCost = currentCostMax;
        currentSweepCountText.text = currentCostMax.ToCurrencyString();

        UpdateRewards();
        UpdateButton();
    }

    void UpdateButton()
    {
        // The sweep button is disabled at zero sweeps.
        if (currentCost > 0)
            sweepButton.Enable();
        else
            sweepButton.Disable();
    }

    public override void Open()
    {
        base.Open();

    }

    /// <summary>
    /// -1 means no version has been recorded. It is also stored when no StatusManager exists.
    /// </summary>
    int rewardStatVersion = -1;

    // 스펙이 변경된 경우 갱신
    void Update()
    {
        // Only costume stages refresh, and only after SetData has run and while a StatusManager
        // exists.
        if (data == null || dungeonType != BattleManager.Type.CostumeStage || Singleton<StatusManager>.HasInstance == false) return;

        if (rewardStatVersion != Singleton<StatusManager>.Instance.StatVersion)
        {
            UpdateRewards();
        }
    }

    public void ClickMinus()
    {
        // Minus stops at zero.
        if (currentCost > 0)
        {
            currentCost -= 1;
            currentSweepCountText.text = currentCost.ToCurrencyString();
            UpdateRewards();
            UpdateButton();
        }
    }

    public void ClickPlus()
    {
        if (currentCost < currentCostMax)
        {
            currentCost += 1;
            currentSweepCountText.text = currentCost.ToCurrencyString();
            UpdateRewards();
            UpdateButton();
        }
    }

    /// <summary>
    /// Jumps to one sweep when at least one is affordable. With a maximum of 0, nothing changes.
    /// </summary>
    public void ClickMin()
    {
        if (currentCostMax > 0)
        {
            currentCost =  1;
            currentSweepCountText.text = currentCost.ToCurrencyString();
            UpdateRewards();
            UpdateButton();
        }
    }


    /// <summary>
    /// Has no guard. With a maximum of 0, the count becomes 0 and the button is disabled.
    /// </summary>
    public void ClickMax()
    {
        currentCost = currentCostMax;
        currentSweepCountText.text = currentCost.ToCurrencyString();
        UpdateRewards();
        UpdateButton();
    }

    void UpdateRewards()
    {
        // 의상 던전은 스펙이 변경될 수 있으므로 다시 갱신
        if (dungeonType == BattleManager.Type.CostumeStage)
        {
            var datax = Singleton<DataManager>.Instance.GetDungeonStageData(dungeonType, stage);
            // When fresh data is missing, the method returns before saving the version, so Update
            // keeps retrying every frame until data appears.
            if (datax == null) return;

            data = datax;
        }

        // Saves the version before building the list, so Update stops calling until the stats
        // change again.
        rewardStatVersion = (Singleton<StatusManager>.HasInstance == true) ? Singleton<StatusManager>.Instance.StatVersion : -1;

        List<CostItem.Data> datas = new List<CostItem.Data>();

        for (int i = 0; i < data.rewardDatas.Count; i++)
        {
            CostItem.Data costData = new CostItem.Data();

            costData.type = data.rewardDatas[i].type;
            costData.costType = data.rewardDatas[i].costType;
            costData.typeId = data.rewardDatas[i].typeId;
            // Per-clear amount times the sweep count. For example, 40 per clear with 3 sweeps
            // gives 120.
            costData.amount = data.rewardDatas[i].amount * currentCost;

            datas.Add(costData);
        }

        rewardList.UpdateList(datas);
    }

    public void ClickSweep()
    {
        Close();

        // The count is cast to int. If no rewards are returned, no reward popup opens, but the
        // detail refresh and table transaction still run.
        List<CostItem.Data> rewards = Singleton<DataManager>.Instance.ClearDungeon(dungeonType, stage, (int)currentCost);

        if (rewards != null)
        {
            Singleton<PopupManager>.Instance.Open<PopupReward>(
                delegate (PopupReward popup)
                {
                    popup.SetData(rewards);
                },
                false,
                null
            );
        }

        Singleton<PopupManager>.Instance.UpdatePopup<PopupDungeonDetail>();
        Singleton<BackendManager>.Instance.TransactionTable(false);
    }

}
