/*
 * Fills a popup with one rate row per grade of a potential step. Grades number from 1 in the order
 * of Potential_Passive_Skill_Rate; each row's range comes from GetGradeRange and is divided by
 * div. Stats with no possession info get no row.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PopupSkillPotentialRate : Popup
{
    [SerializeField]
    private Text skillNameText;
    [SerializeField]
    private Text idxText;
    [SerializeField]
    private Text typeText;
    [SerializeField]
    private SkillPotentialRateList list;

    public void SetData(SkillPotentialList.Data data)
    {
        var skillData = DataManager.Instance.GetSkillData(data.skillId);

        skillNameText.text = TextManager.Get(skillData.limitInfo.Skill_Name);
        // idx is zero-based, so step 1 shows for idx 0.
        idxText.text = string.Format(TextManager.Get("Skill/Potential/Name/Step_Number"), data.idx + 1);
        typeText.text = TextManager.Get(data.info.Potential_Passive_Skill_Type.ToString());

        var list = new List<SkillPotentialRateList.Data>();

        for (int i = 0; i < data.info.Potential_Passive_Skill_Rate.Length; i++)
        {
            var d = new SkillPotentialRateList.Data();
            d.grade = i + 1;

            d.stat = data.info.Potential_Passive_Skill_Type;
            d.rate = data.info.Potential_Passive_Skill_Rate[i];

            var possessionInfo = DataManager.Instance.GetPossesionInfo(d.stat);

            if (possessionInfo != null)
            {
                int minVal;
                int maxVal;
                float div;

                SkillPotentialList.Data.GetGradeRange(data.info, i + 1, possessionInfo.Data_Round, out minVal, out maxVal, out div);

                // The integer bounds are divided by div to give the displayed values.
                d.minVal = minVal / div;
                d.maxVal = maxVal / div;

                list.Add(d);
            }
        }

        this.list.UpdateList(list);
    }
}
