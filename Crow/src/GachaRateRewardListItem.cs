/*
 * Fills one gacha level-reward row. It first picks the step label by comparing the step with the
 * max level of the row's gacha type, then writes the reward name and amount. Costume rewards take
 * their name from the RandomBox chart, and other types take it from equipment data. A row without
 * a reward hides the reward item and the received marker and shows the no-reward text instead.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using static Chart;

public class GachaRateRewardListItem : ListItem<GachaRateRewardList.Data>
{
    [SerializeField] private Text stepText;
    [SerializeField] private Text rewardText;
    [SerializeField] private CostItem rewardItem;
    [SerializeField] private GameObject frameObj;
    [SerializeField] private GameObject receiveObj;

    public override void SetData(GachaRateRewardList.Data data)
    {
        base.SetData(data);

        // Any other gacha type keeps 0, so steps other than 0 get the plain level label.
        var maxLevel = 0;

        switch(data.type)
        {
            case GachaType.Weapon:
                // Each gacha type reads its own const key, and the cast to int drops any fraction
                // of the const value.
                maxLevel = (int)Singleton<DataManager>.Instance.GetConstValue("Weapon_Gacha_Max_Level");
                break;
            case GachaType.Core:
                maxLevel = (int)Singleton<DataManager>.Instance.GetConstValue("Core_Gacha_Max_Level");
                break;
            case GachaType.Ring:
                maxLevel = (int)Singleton<DataManager>.Instance.GetConstValue("Ring_Gacha_Max_Level");
                break;
            case GachaType.Costume:
                maxLevel = (int)Singleton<DataManager>.Instance.GetConstValue("Costume_Gacha_Max_Level");
                break;
        }
        
        // Only the step equal to the max level gets the alternate label.
        stepText.text = string.Format(maxLevel != data.step ? TextManager.Get("Gacha/Level_Reward/Desc/Gacha_Level") : TextManager.Get("Gacha/Level_Reward/Desc/Gacha_Level/Repect"), data.step);

        if(data.rewardData != null)
        {

            // Costume rewards are looked up as random boxes by typeId; all other types as
            // equipment.
            if (data.type == Chart.GachaType.Costume)
            {
                var randomBoxTable = Singleton<DataManager>.Instance.GetChart<RandomBoxTable>("RandomBox");
                // Exactly one RandomBox row is expected per typeId, because SingleOrDefault throws
                // when two rows share it.
                var randomBoxInfo = randomBoxTable.rows.SingleOrDefault(x => x.RandomBoxTable_Id == data.rewardData.typeId);
                // The localized box name and the reward amount are the two format arguments of the
                // shared reward label.
                rewardText.text = string.Format(TextManager.Get("Gacha/Level_Reward/Desc/Gacha_Level/Reward"), TextManager.Get(randomBoxInfo.RandomBox_Name), data.rewardData.amount);
            }
            else 
            {
                // The equipment type is derived from the typeId alone, and the same id then
                // selects the data within that type.
                var equipmentType = Singleton<DataManager>.Instance.GetEquipmentType(data.rewardData.typeId);
                var equipmentData = Singleton<DataManager>.Instance.GetEquipmentData(equipmentType, data.rewardData.typeId);

                // Equipment types other than these three leave rewardText unchanged.
                switch (equipmentType)
                {
                    case EquipmentList.Type.Weapon:
                        // limitInfo is cast to the info class that matches the switched type, so
                        // each case reads its own description key.
                        rewardText.text = string.Format(TextManager.Get("Gacha/Level_Reward/Desc/Gacha_Level/Reward"), TextManager.Get(((WeaponInfo)equipmentData.limitInfo).Weapon_Desc), data.rewardData.amount);
                        break;
                    case EquipmentList.Type.Core:
                        rewardText.text = string.Format(TextManager.Get("Gacha/Level_Reward/Desc/Gacha_Level/Reward"), TextManager.Get(((CoreInfo)equipmentData.limitInfo).Core_Desc), data.rewardData.amount);
                        break;
                    case EquipmentList.Type.Ring:
                        rewardText.text = string.Format(TextManager.Get("Gacha/Level_Reward/Desc/Gacha_Level/Reward"), TextManager.Get(((RingInfo)equipmentData.limitInfo).Ring_Desc), data.rewardData.amount);
                        break;
                }
            }

            rewardItem.gameObject.SetActive(true);
            // The reward icon is drawn from the same CostItem.Data that supplied the text above.
            rewardItem.SetData(data.rewardData);
            // The received marker is shown only on rows that carry a reward.
            receiveObj.SetActive(data.isReceive);
        }
        else
        {
            rewardItem.gameObject.SetActive(false);
            receiveObj.SetActive(false);

            rewardText.text = TextManager.Get("Gacha/Level_Reward/Desc/None_Reward");
        }
    }
}
