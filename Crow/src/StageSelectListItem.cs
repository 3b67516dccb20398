/*
 * Binds one stage button on the stage select screen. The serialized isNormal flag chooses the
 * rule. Normal items compute lock, clear and boss marks live from DataManager and the player's
 * battle score. Other items copy the flags precomputed in data. The alert shows only for unlocked
 * stage missions on a normal non-boss stage that has a claimable reward.
 */
using UnityEngine;
using UnityEngine.UI;


public class StageSelectListItem : ListItem<StageSelectList.Data>
{
    [SerializeField] private Text[] stageText;
    [SerializeField] private GameObject lockObj;
    [SerializeField] private GameObject bossObj;
    [SerializeField] private GameObject lockIconObj;
    [SerializeField] private bool isNormal;
    [SerializeField] private GameObject clearedObj;
    [SerializeField] private GameObject buttonObj;
    [SerializeField] private GameObject alert;

    public override void SetData(StageSelectList.Data data)
    {
        base.SetData(data);

        // Every text in stageText shows the same stage number.
        for(int i = 0; i < stageText.Length; i++)
        {
            stageText[i].text = data.stage.ToString();
        }


        if (isNormal)
        {
            // The branch below sets all three of these objects again for both boss and non-boss
            // stages, so the branch decides their final state.
            lockObj.SetActive((data.stageType != Chart.StageType.Boss && DataManager.Instance.GetLastNormalStage() < data.stage));
            lockIconObj.SetActive((DataManager.Instance.GetLastNormalStage() < data.stage));
            bossObj.SetActive(data.stageType == Chart.StageType.Boss);

            if (data.stageType == Chart.StageType.Boss)
            {
                // A boss stage shows lockObj when its required score exceeds the player's, for
                // example 5000 against 4000, or when it is already cleared.
                lockObj.SetActive((data.battleScore > StatusManager.Instance.BattleScore.Value || DataManager.Instance.IsCleardNormalBossStage(data.stage)));
                clearedObj.SetActive(false);
                lockIconObj.SetActive(false);
                bossObj.SetActive(true);
            }
            else
            {
                // Non-boss stage: the cleared mark shows when all its missions are received. The
                // lock shows when its number is past the last reached normal stage; with a last
                // stage of 12, stage 13 shows the lock.
                clearedObj.SetActive(DataManager.Instance.IsAllReceiveStageMission(data.stage));
                lockObj.SetActive((DataManager.Instance.GetLastNormalStage() < data.stage));
                lockIconObj.SetActive((DataManager.Instance.GetLastNormalStage() < data.stage));
                bossObj.SetActive(false);
            }
        }
        else
        {
            lockObj.SetActive(data.isLock);
            lockIconObj.SetActive(data.isLock);
            bossObj.SetActive(data.isBoss);
            // clearedObj is optional on items that are not normal.
            if(clearedObj != null)
            {
                clearedObj.SetActive(data.isClear);
            }
        }

        if(alert)
        {
            alert.SetActive(DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Stage, Chart.ContentsSubCategory.StageMission) && isNormal && data.stageType != Chart.StageType.Boss && DataManager.Instance.HasRewardableStageMissionData(data.chapter, data.stage));
        }


    }

    public override void Focus(ListItem<StageSelectList.Data> focusItem)
    {
        base.Focus(focusItem);
        if(buttonObj != null)
        {
            // The button is hidden while the base focus object is active, so only unfocused items
            // show it.
            buttonObj.SetActive(!focusObj.activeSelf);
        }
    }


    public override void ClickItem()
    {
        // Only data.isLock is checked here, not the live lock state that normal items compute for
        // display.
        if (data.isLock)
            return;

        base.ClickItem();
    }
}
