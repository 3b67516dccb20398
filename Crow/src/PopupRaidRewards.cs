/*
 * Builds the reward preview for one raid chapter. It takes every stage row of that chapter with a
 * step above zero, in table order, and pairs each step with its display rewards.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PopupRaidRewards : Popup
{
    [SerializeField] private RaidRewardList rewardList;

    public void SetData(int chapterInfo)
    {
        // Rows with step zero or below are left out of the list.
        var datas = Singleton<DataManager>.Instance.GetChart<Chart.RaidStageTable>("RaidKnightStage").rows
            .Where(x=>x.Chapter_Info == chapterInfo && x.Step > 0).ToArray();
        var listData = new RaidRewardList.Data[datas.Length];
        for (int i = 0; i < listData.Length; i++)
        {
            listData[i] = new RaidRewardList.Data();
            listData[i].step = datas[i].Step;
            listData[i].rewards = datas[i].GetShowRewardDatas();
        }
        
        rewardList.UpdateList(listData);
    }
}
