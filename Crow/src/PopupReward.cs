/*
 * Shows a list of rewards that appear one after another. Every SetData overload sets the title
 * (given by the caller or a default text) and passes the rewards to SetRewardData. SetRewardData
 * merges the entries through Summary and gives each a staggered delay and a grade. It then starts
 * a coroutine that marks the reveal finished once the last delay has passed. Close either ends the
 * reveal early or closes the popup.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PopupReward : Popup
{
    [SerializeField] private GachaRewardList rewardList;
    /// <summary>
    /// The last item's delay, which is how long the reveal lasts.
    /// </summary>
    private float totalDelay;
    [SerializeField] private float delayPerOne = 0.25f;
    [SerializeField] private string defaultAniClip;
    [SerializeField] private ScrollRect scroll;

    [SerializeField] private Text title;

    List<GachaRewardList.Data> currentDatas;
    /// <summary>
    /// False while the reveal runs; Close reads this flag to decide what a close does.
    /// </summary>
    bool isSkip;

    public void SetData(CostItem.Data rewardData, string message)
    {
        title.text = message;

        List<CostItem.Data> rewardDatas = new List<CostItem.Data>();
        rewardDatas.Add(rewardData);
        SetRewardData(rewardDatas);
    }

    public void SetData(List<CostItem.Data> rewardDatas, string message)
    {
        title.text = message;

        SetRewardData(rewardDatas);
    }

    public void SetData(CostItem.Data data)
    {
        title.text = TextManager.Get("OfflineReward/Btn/Reward_Obtain");

        List<CostItem.Data> rewardDatas = new List<CostItem.Data>();
        rewardDatas.Add(data);

        SetRewardData(rewardDatas);
    }

    public void SetData(List<CostItem.Data> rewardDatas)
    {
        title.text = TextManager.Get("OfflineReward/Btn/Reward_Obtain");

        SetRewardData(rewardDatas);
    }

    public void SetRewardData(List<CostItem.Data> rewardDatas)
    {
        // The merged list replaces the caller's list before the delays are set, so indices and
        // delays follow the merged entries.
        rewardDatas = rewardDatas.Summary();

        List<GachaRewardList.Data> data = new List<GachaRewardList.Data>();
        for (int i = 0; i < rewardDatas.Count; i++)
        {
            GachaRewardList.Data rewardData = new GachaRewardList.Data();
            // Item i appears i × delayPerOne seconds in. With the default 0.25 and five items the
            // delays are 0, 0.25, 0.5, 0.75 and 1.0, and totalDelay is 1.0.
            rewardData.delay = i * delayPerOne;
            rewardData.id = i;
            rewardData.rewardData = rewardDatas[i];

            // Only equipment, skills and costumes look up a grade; every other reward type gets
            // grade 0.
            switch (rewardData.rewardData.type)
            {
                case CostItem.Type.EQUIPMENT:
                    rewardData.grade = Singleton<DataManager>.Instance.GetEquipmentGrade(rewardData.rewardData.typeId);
                    break;
                case CostItem.Type.SKILL:
                    SkillList.Data skillData = Singleton<DataManager>.Instance.GetSkillData(rewardData.rewardData.typeId);
                    rewardData.grade = skillData.limitInfo.Grade;
                    break;
                case CostItem.Type.COSTUME:
                    rewardData.grade = Singleton<DataManager>.Instance.GetCostumeData(rewardData.rewardData.typeId).info.Grade;
                    break;
                default:
                    rewardData.grade = 0;
                    break;
            }

            data.Add(rewardData);
        }

        // An empty list gives 0, so the coroutine ends at once and the first Close closes the
        // popup.
        totalDelay = data.Count > 0 ? data.Last().delay : 0f;
        isSkip = false;
        currentDatas = data;
        rewardList.UpdateList(data);
        // A new coroutine starts on every call, after isSkip has been reset above.
        StartCoroutine(CheckDelay());
    }

    private IEnumerator CheckDelay()
    {
        // Counts down by frame time until the time runs out or a skip happens. It then marks the
        // reveal done so the next Close closes the popup.
        for (float time = totalDelay; time > 0f && !isSkip; time -= Time.deltaTime)
        {
            yield return Yielders.EndOfFrame;
        }
        isSkip = true;
    }

    public override void Close()
    {
        // While the reveal runs, closing takes two steps: the first call finishes the reveal at
        // once, and the next call closes the popup.
        if (isSkip == false)
        {
            isSkip = true;
            rewardList.SkipDelay();
        }
        else
        {
            base.Close();
        }
    }

    public override int PopupCount()
    {
        return 0;
    }
}
