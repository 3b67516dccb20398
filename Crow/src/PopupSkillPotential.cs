/*
 * Shows a skill's limit level, its potential steps, and the step the next limit unlocks. SetData
 * stores the skill, marks available potential as seen, builds one list entry per potential chart
 * row for the skill, and refreshes the main skill popup and alerts if anything became seen. It
 * then sets the limit texts and arrows. UpdatePopup reloads the skill by id and reruns SetData, so
 * data must already be set. Navigation walks skills of the same type with level above zero,
 * ordered by Sort_Index.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PopupSkillPotential : Popup
{
    [SerializeField]
    private Text nameText;
    [SerializeField]
    private CostItem costItem;
    [SerializeField]
    private SkillListItem skillItem;
    [SerializeField]
    private Text currentLimitText;
    [SerializeField]
    private Text nextLimitText;
    [SerializeField]
    private Text limitDescText;
    [SerializeField]
    private SkillPotentialList potentialList;

    SkillList.Data data;
    [SerializeField]
    private GameObject leftObj;
    [SerializeField]
    private GameObject rightObj;

    public override void Open()
    {
        base.Open();

        costItem.Set(Chart.CostType.SkillMTL);
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        // Reloads by the current id so changes made elsewhere appear.
        data = DataManager.Instance.UpdateSkillData(data.id);

        SetData(data);
    }

    public void SetData(SkillList.Data data)
	{
		this.data = data;

		// Its result decides whether the main popup and skill alerts are refreshed further down.
		bool viewedAvailablePotential = data.MarkAvailablePotentialAsSeen();

		nameText.text = TextManager.Get(data.limitInfo.Skill_Name);
        skillItem.SetData(data);

        var infos = DataManager.Instance.GetChart<Chart.SkillPotentialTable>("SkillPotential").rows.Where(x => x.Skill_Id == data.id).ToArray();
        var list = new List<SkillPotentialList.Data>();
        var skillPotentialData = DataManager.Instance.GetTable<User.SkillData>("SkillData");

		for (int i = 0; i < infos.Length; i++)
        {
            var x = new SkillPotentialList.Data();
            x.skillId = data.id;
            // idx is the row's position among this skill's chart rows and is what GetPotential
            // looks up.
            x.idx = i;
            x.info = infos[i];
            x.data = skillPotentialData.GetPotential(data.id, i);
			// The alert shows only for grade 0 steps whose alert is still unseen.
			x.showAlert = x.data.grade == 0 && skillPotentialData.IsPotentialAlertUnseen(data.id, infos[i].Potential_Step);

			list.Add(x);
        }

		potentialList.UpdateList(list);

		if (viewedAvailablePotential && UIManager.HasInstance)
		{
			UIManager.Instance.RefreshPopup<MainPopupSkill>();
			UIManager.Instance.UpdateAlertSkill();
		}

		currentLimitText.text = data.limitInfo.Limit.ToString();

        // The predicted limit is the next one if the limit can still rise, else the current one:
        // limit 3 of max 5 gives 4.
        var predictionLimitLevel = data.maxLimit > data.limitInfo.Limit ? data.limitInfo.Limit + 1 : data.limitInfo.Limit;
        nextLimitText.text = data.maxLimit <= data.limitInfo.Limit ? data.limitInfo.Limit.ToString() : (data.limitInfo.Limit + 1).ToString();

        Chart.SkillPotentialInfo info = null;
		// Among rows unlocking at the predicted limit, the one with the lowest Potential_Step is
		// kept.
		foreach(var i in infos)
        {
            if (i == null)
                continue;

            if (i.Potential_Skill_Limit_Value == predictionLimitLevel)
            {
                if (info == null || i.Potential_Step < info.Potential_Step)
                    info = i;
            }
        }

        // At max limit the description is left empty.
        if (info != null && data.maxLimit > data.limitInfo.Limit)
	    {
            limitDescText.text = string.Format(TextManager.Get("Skill/Potential/Desc/Present/Limit_Level/Step_Unlock"), info.Potential_Step);
	    }
	    else
	    {
            limitDescText.text = "";
        }

        
        UpdateNaviButton();
    }

    public void ClickLeft()
    {
        var skillDatas = DataManager.Instance.GetSkillListDatas().Where(x => x.limitInfo.Skill_Type == data.limitInfo.Skill_Type && x.level > 0).OrderBy(x => x.limitInfo.Sort_Index).ToArray();
        var index = System.Array.FindIndex(skillDatas, skill => skill.id == data.id);

        // No move from the first skill or when the current skill is not in the filtered list.
        if (index <= 0)
            return;

        SetData(skillDatas[index - 1]);
    }

    public void ClickRight()
    {
        var skillDatas = DataManager.Instance.GetSkillListDatas().Where(x => x.limitInfo.Skill_Type == data.limitInfo.Skill_Type && x.level > 0).OrderBy(x => x.limitInfo.Sort_Index).ToArray();
        var index = System.Array.FindIndex(skillDatas, skill => skill.id == data.id);

        // No move from the last skill or when the current skill is not found.
        if (index < 0 || index >= skillDatas.Length - 1)
            return;

        SetData(skillDatas[index + 1]);
    }

    private void UpdateNaviButton()
    {
        var skillDatas = DataManager.Instance.GetSkillListDatas().Where(x => x.limitInfo.Skill_Type == data.limitInfo.Skill_Type && x.level > 0).OrderBy(x => x.limitInfo.Sort_Index).ToArray();
        var index = System.Array.FindIndex(skillDatas, skill => skill.id == data.id);

        // A skill outside the filtered list, for example at level 0, hides both arrows.
        if (index < 0)
        {
            leftObj.SetActive(false);
            rightObj.SetActive(false);
            return;
        }

        leftObj.SetActive(index > 0);
        rightObj.SetActive(index < skillDatas.Length - 1);
    }
}
