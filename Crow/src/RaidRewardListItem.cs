/*
 * Shows one reward row: the step number placed in a localized label, and that step's rewards
 * passed to a nested cost list.
 */
using Spine.Unity;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class RaidRewardListItem : ListItem<RaidRewardList.Data>
{
    [SerializeField]
    private Text stepText;
    [SerializeField]
    private CostList rewardList;

    public override void SetData(RaidRewardList.Data data)
    {
        base.SetData(data);

        var builder = new StringBuilder();
        builder.AppendFormat(TextManager.Get("RaidKnight/RewardInfo/Step"), data.step);
        stepText.text = builder.ToString();
        rewardList.UpdateList(data.rewards);
    }
}
