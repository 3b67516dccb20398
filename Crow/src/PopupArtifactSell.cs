/*
 * Converts held units of an artifact's upgrade currency into gems. SetData takes the currency type
 * from the artifact's upgrade price and sets the count to everything held. The minus, plus, min
 * and max buttons keep currentCount between 0 and the amount held, and each change redraws through
 * UpdatePopup. ClickBreak checks the amount held again, spends currentCount, logs the trade, opens
 * a reward popup for currentCount times Reward_Gem_Per_Count gems, refreshes the equipment popup
 * and closes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PopupArtifactSell : Popup
{
    [SerializeField] private CostItem artifactItem;
    [SerializeField] private Text nextBreakCountText;
    [SerializeField] private Text nextResultCountText;
    [SerializeField] private Text currentCountText;
    [SerializeField] private CostItem resultItem;
    [SerializeField] private GameObject leftObj;
    [SerializeField] private GameObject rightObj;
    [SerializeField] private ButtonUtil breakButton;

    private ArtifactItem.Data data;

    private const string constCountFormat = "SkillProductMTL_Per_Skill_Grade_{0}";

    /// <summary>
    /// Gems given for each unit sold, from the artifact's Reward_Gem_Per_Count.
    /// </summary>
    private int breakProductCount;
    /// <summary>
    /// Units chosen to sell; starts at the full amount held.
    /// </summary>
    private double currentCount;

    public void SetData(ArtifactItem.Data data)
    {
        this.data = data;

        var costData = data.GetUpgradePrice();
        artifactItem.SetData(costData);
        breakProductCount = data.info.Reward_Gem_Per_Count;
        currentCount = Singleton<DataManager>.Instance.GetCurrentCost(costData.costType);
        UpdatePopup();
    }

    /// <summary>
    /// With 4 units and 10 gems each, this shows "-4", "+40" and a 40-gem result item. The break
    /// button is disabled at 0.
    /// </summary>
    public override void UpdatePopup()
    {
        nextBreakCountText.text = "-" + currentCount;
        nextResultCountText.text = "+" + (currentCount * breakProductCount).ToString();
        currentCountText.text = currentCount.ToString();

        CostItem.Data costData = new CostItem.Data();
        costData.type = CostItem.Type.COST;
        costData.costType = Chart.CostType.Gem;
        costData.amount = currentCount * breakProductCount;

        resultItem.SetData(costData);

        if (currentCount > 0)
        {
            breakButton.Enable();
        }
        else
        {
            breakButton.Disable();
        }
    }

    public void ClickBreak()
    {
        var costData = data.GetUpgradePrice();

        // The amount held is read again because the choice was made against the balance at SetData
        // time.
        if (currentCount > Singleton<DataManager>.Instance.GetCurrentCost(costData.costType))  
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Skill_Disassemble/Not_Enough"));
            return;
        }

        double beforeCount = Singleton<DataManager>.Instance.GetCurrentCost(costData.costType);
        Singleton<DataManager>.Instance.UseCost(costData.costType, currentCount);

        CostItem.Data rewardData = new CostItem.Data();
        rewardData.type = CostItem.Type.COST;
        rewardData.costType = Chart.CostType.Gem;
        rewardData.amount = currentCount * breakProductCount;

        FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(new List<CostItem.Data>() { rewardData });
        Singleton<FirebaseManager>.Instance.Log("log_relic_sell",
                new FirebaseManager.LogParam("used_type", data.id.ToString()),
                new FirebaseManager.LogParam("former_quan", beforeCount.ToString()),
                new FirebaseManager.LogParam("used_quan", currentCount.ToString()),
                new FirebaseManager.LogParam("keep_quan", Singleton<DataManager>.Instance.GetCurrentCost(costData.costType).ToString()),
                new FirebaseManager.LogParam("reward_type", rewardLog.types),
                new FirebaseManager.LogParam("before_quan", rewardLog.before),
                new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                new FirebaseManager.LogParam("after_quan", rewardLog.after));

        Singleton<PopupManager>.Instance.Open<PopupReward>((x) => 
        {
            x.SetData(new List<CostItem.Data>() { rewardData });
        });

        Singleton<UIManager>.Instance.RefreshPopup<MainPopupEquipment>();
        Close();
    }

    /// <summary>
    /// Stops at 0, while ClickPlus stops at the amount held.
    /// </summary>
    public void ClickMinus()
    {
        if(currentCount > 0)
        {
            currentCount--;
            UpdatePopup();
        }
    }

    public void ClickMax()
    {
        var costData = data.GetUpgradePrice();
        currentCount = Singleton<DataManager>.Instance.GetCurrentCost(costData.costType);
        UpdatePopup();
    }

    public void ClickPlus()
    {
        var costData = data.GetUpgradePrice();

        if (currentCount < Singleton<DataManager>.Instance.GetCurrentCost(costData.costType))
        {
            currentCount++;
            UpdatePopup();
        }
    }

    /// <summary>
    /// Sets the count to 1 only when at least one unit is held.
    /// </summary>
    public void ClickMin()
    {
        var costData = data.GetUpgradePrice();

        if (Singleton<DataManager>.Instance.GetCurrentCost(costData.costType) > 0)
        {
            currentCount = 1;
            UpdatePopup();
        }
    }
}
