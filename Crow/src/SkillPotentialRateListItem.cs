using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fills one potential-rate row: frame color and label come from the grade info, the min–max range
/// is formatted for its stat, the rate gets a "%" with no scaling (12.5 shows "12.5%"), and the
/// value and rate texts take the grade color.
/// </summary>
public class SkillPotentialRateListItem : ListItem<SkillPotentialRateList.Data>
{
    [SerializeField]
    private Image gradeFrameImage;
    [SerializeField]
    private Text gradeText;
    [SerializeField]
    private Text valueText;
    [SerializeField]
    private Text rateText;

    public override void SetData(SkillPotentialRateList.Data data)
    {
        base.SetData(data);

        var gradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(data.grade);
        gradeFrameImage.color = gradeInfo.color;
        gradeText.text = gradeInfo.text;
        valueText.text = data.minVal.ToStatString(data.stat) + " ~ " + data.maxVal.ToStatString(data.stat);
        rateText.text = data.rate.ToString() + "%";
        valueText.color = gradeInfo.color;
        rateText.color = gradeInfo.color;
    }
}
