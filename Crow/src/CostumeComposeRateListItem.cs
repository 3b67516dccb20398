/*
 * Shows one costume-combine row: the grade name in its grade color, plus two lines that compare
 * the current grade with the next one. One line uses Grade_Percent and the other uses Pay_Percent.
 * Each line colors both grade names with their own grade colors.
 */
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class CostumeComposeRateListItem : ListItem<CostumeCombineInfo> {

    [SerializeField]
    private Text gradeText;

    [SerializeField]
    private Text resultText;

    [SerializeField]
    private Text payResultText;

    /// <summary>
    /// Placeholders {0}/{1}/{2} are the current grade's name, percent and hex color, and
    /// {3}/{4}/{5} are the same for the next grade.
    /// </summary>
    private const string resultFormat = "<color=#{2}>{0} : {1}%</color> <color=#{5}>{3} : {4}%</color>";

    public override void SetData(CostumeCombineInfo data) {
        base.SetData(data);

        // Grade is read as 1-based. For example, Grade 2 reads percent index 1 for itself and
        // index 2 for grade 3. Grade must be at least 1 and less than each percent array's length.
        GradeInfo gradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(data.Grade);
        GradeInfo nextGradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(data.Grade + 1);
        gradeText.text = gradeInfo.text;
        gradeText.color = gradeInfo.color;
        
        resultText.text = string.Format(resultFormat, gradeInfo.text, data.Grade_Percent[data.Grade-1], ColorUtility.ToHtmlStringRGB(gradeInfo.color), nextGradeInfo.text, data.Grade_Percent[data.Grade], ColorUtility.ToHtmlStringRGB(nextGradeInfo.color));
        payResultText.text = string.Format(resultFormat, gradeInfo.text, data.Pay_Percent[data.Grade-1], ColorUtility.ToHtmlStringRGB(gradeInfo.color), nextGradeInfo.text, data.Pay_Percent[data.Grade], ColorUtility.ToHtmlStringRGB(nextGradeInfo.color));
    }
}
