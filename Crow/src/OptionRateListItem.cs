/*
 * Shows one stat's value range per grade: the localized stat name, then for each text i the grade
 * i+1 label and the range from Possesion_Value[i] to Possesion_Value[i+1].
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionRateListItem : ListItem<Chart.GrowthOptionInfo>
{
    [SerializeField] private Text statNameText;
    [SerializeField] private Text[] statValueTexts;

    const string valueFormat = "{0} : {1}~{2}";

    public override void SetData(Chart.GrowthOptionInfo data)
    {
        base.SetData(data);

        statNameText.text = TextManager.Get(data.PossesionList.ToString());
        for (int i = 0; i < statValueTexts.Length; ++i)
        {
            GradeInfo gradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(i + 1);
            // The last slot reuses its own value when no next one exists: with three values, text
            // 2 reads "label : v2~v2".
            statValueTexts[i].text = string.Format(valueFormat, gradeInfo.text, data.Possesion_Value[i].ToStatString(data.PossesionList), data.Possesion_Value[(i + 1 < data.Possesion_Value.Length) ? i + 1 : i].ToStatString(data.PossesionList));
        }
    }
}
