/*
 * Shows one summon reward as a list row that starts hidden and appears after a per-row delay with
 * a grade-based effect. SetData resets the row, fills either the skill view or the generic reward
 * view depending on the reward type, and starts DelayShow. SkipDelay sets a flag that ends the
 * wait early, so the effect and item appear on the next frame. Press and PressExit open and close
 * a cost tooltip at the row's screen position.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class GachaRewardListItem : ListItem<GachaRewardList.Data>
{
    [SerializeField]
    CostItem rewardItem;
    [SerializeField]
    SkillListItem skillItem;
    [SerializeField]
    Text skillAmountText;
    bool isSkip;

    [SerializeField]
    Animation effectAni;
    
    public override void SetData(GachaRewardList.Data data)
    {
        // Stops a reveal started for earlier data so it cannot finish over the new data.
        StopAllCoroutines();
        base.SetData(data);
        isSkip = false;
        skillItem.gameObject.SetActive(false);
        rewardItem.gameObject.SetActive(false);
        effectAni.gameObject.SetActive(false);

        if (data.rewardData.type == CostItem.Type.SKILL)
        {
            SkillList.Data skillData = Singleton<DataManager>.Instance.GetSkillData(data.rewardData.typeId);
            skillItem.SetData(skillData);
            // The amount text appears only above one: an amount of 3 gives "X3", and an amount of
            // 1 gives an empty text.
            skillAmountText.text = data.rewardData.amount > 1 ? "X" + data.rewardData.amount.ToString() : "";
        }
        else
        {
            rewardItem.SetData(data.rewardData);
        }
        StartCoroutine(DelayShow(data.delay));
    }
    IEnumerator DelayShow(float delay)
    {
        // Counts down by frame time, so a delay of 0 or less skips the wait, and isSkip ends the
        // wait on the next check.
        for (float time = delay; time > 0 && !isSkip; time -= Time.deltaTime)
            yield return Yielders.EndOfFrame;
        //이펙트 나오고
        effectAni.gameObject.SetActive(true);
        // Grades below 4 play the first effect, grade 4 the second, and grade 5 and above the
        // third.
        if (data.grade < 4)
        {
            effectAni.Play("SummonRewardEffect1");
        }
        else if (data.grade == 4)//레어 이펙트
        {
            effectAni.Play("SummonRewardEffect2");
        }
        else if (data.grade >= 5)
        {
            effectAni.Play("SummonRewardEffect3");
        }

        //그 다음 아이템 표기
        if (data.rewardData.type == CostItem.Type.SKILL)
        {
            skillItem.gameObject.SetActive(true);
        }
        else
        {
            rewardItem.gameObject.SetActive(true);
        }

    }
    public void SkipDelay()
    {
        isSkip = true;
    }

    public void Press()
    {
        // The world position is converted with UIManager's camera when the row sits under a
        // UIManager, and with PopupManager's camera otherwise.
        UIManager uiManager = transform.GetComponentInParent<UIManager>();
        if (uiManager != null)
            Singleton<PopupManager>.Instance.OpenCostTooltip(RectTransformUtility.WorldToScreenPoint(Singleton<UIManager>.Instance.GetCamera(), transform.position), data.rewardData);
        else
            Singleton<PopupManager>.Instance.OpenCostTooltip(RectTransformUtility.WorldToScreenPoint(Singleton<PopupManager>.Instance.GetCamera(), transform.position), data.rewardData);
    }
    public void PressExit()
    {
        Singleton<PopupManager>.Instance.CloseCostTooltip(null);
    }
}
