/*
 * Draws one mission bonus step in one of two layouts. Last steps use the "last" objects and all
 * others use the "normal" objects, and both layouts follow the same rules for step text, reward
 * icon, completion mark and claim prompt. The step text comes from Target_Value, and the reward
 * icon is built from the same chart row.
 */
using UnityEngine;
using UnityEngine.UI;

public class NewMissionBonusListItem : ListItem<NewMissionBonusList.Data>
{
    [Header("normal")]
    [SerializeField] GameObject normalObj;                          // normal obj
    [SerializeField] Text stepText;                                 // 단계
    [SerializeField] CostItem rewardItem;                           // 보상 아이템
    [SerializeField] GameObject completeObj;                        // 완료
    [SerializeField] GameObject alert;                              // 보상 받을 수 있는
    [SerializeField] GameObject rewardableObj;                      // rewardable 전용 obj

    [Header("last")] 
    [SerializeField] GameObject lastObj;                            // last obj
    [SerializeField] Text lastStepText;                             // 단계
    [SerializeField] CostItem lastRewardItem;                       // 보상 아이템
    [SerializeField] GameObject lastCompleteObj;                    // 완료
    [SerializeField] GameObject lastAlert;                          // 보상 받을 수 있는
    [SerializeField] GameObject lastRewardableObj;                  // rewardable 전용 obj

    /// <summary>
    /// Whichever layout is chosen, the other root is deactivated, so a recycled item that switches
    /// between last and normal never shows both.
    /// </summary>
    public override void SetData(NewMissionBonusList.Data data)
    {
        base.SetData(data);

        //종착역이 다른 형태인 경우
        if(data.isLast)
        {
            normalObj.SetActive(false);
            lastObj.SetActive(true);

            //단계 설정
            lastStepText.text = data.info.Target_Value.ToString();

            //보상 아이템 설정
            var costumeData = new CostItem.Data(data.info);
            lastRewardItem.SetData(costumeData);                       

            lastCompleteObj.SetActive(data.isReceive);
            // Example: with isReceive false and isRewardable true, the alert and the rewardable
            // object are shown and the completion mark is hidden. Once the step is received, only
            // the completion mark is shown.
            lastAlert.SetActive(data.isReceive == false && data.isRewardable == true);
            lastRewardableObj.SetActive(data.isReceive == false && data.isRewardable == true);
            // Returning here keeps the normal-layout setup below from running for the last step.
            return;
        }

        //기본 세팅
        normalObj.SetActive(true);
        // Hiding lastObj here undoes an earlier last-step layout on a reused item.
        lastObj.SetActive(false);

        //단계 설정
        stepText.text = data.info.Target_Value.ToString();

        //보상 아이템 설정
        var costumeData1 = new CostItem.Data(data.info);
        rewardItem.SetData(costumeData1);

        completeObj.SetActive(data.isReceive);
        // The alert and the rewardable object share one condition: the step is claimable but not
        // yet received.
        alert.SetActive(data.isReceive == false && data.isRewardable == true);
        rewardableObj.SetActive(data.isReceive == false && data.isRewardable == true);
    }
}
