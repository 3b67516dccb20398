/*
 * Shows one offline reward level row. The table id serves as the level, followed by the localized
 * condition and a rate line of "x" plus the enemies-per-minute value. Last comes a possession
 * reward whose label is the localized type name and whose value is formatted by ToStatString for
 * that type.
 */
using UnityEngine;
using UnityEngine.UI;

public class OfflineLevelItem : ListItem<Chart.OfflineRewardInfo>
{
    [SerializeField]
    private Text levelText;
    [SerializeField]
    private Text conditionText;
    [SerializeField]
    private Text rewardTypeText1;
    [SerializeField]
    private Text rewardValueText1;
    [SerializeField]
    private Text rewardTypeText2;
    [SerializeField]
    private Text rewardValueText2;

    public override void SetData(Chart.OfflineRewardInfo data)
    {
        base.SetData(data);

        levelText.text = data.OfflineRewardTable_ID.ToString();
        conditionText.text = TextManager.Get(data.OfflineMission_Desc);

        rewardTypeText1.text = TextManager.Get("offline_reward_rate");
        rewardValueText1.text = "x" + data.OfflineReward_Enemy_Per_Minute.ToString();

        rewardTypeText2.text = TextManager.Get(data.OfflineReward_Possesion_Type.ToString());
        rewardValueText2.text = data.OfflineReward_Possesion_Value.ToStatString(data.OfflineReward_Possesion_Type);
    }
}
