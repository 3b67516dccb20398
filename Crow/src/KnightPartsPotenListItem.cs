/*
 * Fills one potential option row. The grade info gives the frame color and grade name sprite, and
 * the option gives the stat name and formatted value. An optional range text shows the grade's
 * value bounds, and the lock state switches the lock icons and the frame color.
 */
using System.Linq;
using System.Text;
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class KnightPartsPotenListItem : ListItem<KnightPartsPotenList.Data>
{
    [SerializeField] private Image gradeFrame;
    [SerializeField] private Image gradeImage;
    [SerializeField] private Text typeText;
    [SerializeField] private Text valueText;
    [SerializeField] private Text rangeText;
    [SerializeField] private GameObject lockObj;
    [SerializeField] private GameObject unlockObj;

    [SerializeField] private Image listFrame;
    [SerializeField] private Color frameColorDefault;
    [SerializeField] private Color frameColorLock;
    
    private const string rangeFormat = "({0}~{1})";
    private const string rangeFormatPercent = "({0}%~{1}%)";

    public override void SetData(KnightPartsPotenList.Data data)
    {
        base.SetData(data);

        // data.grade must be 1 or more, since the range text below indexes Possesion_Value at
        // grade - 1.
        var grade = Singleton<GameManager>.Instance.GetGradeInfo(data.grade);
        gradeFrame.color = grade.color;
        gradeImage.sprite = grade.nameSprite;
        gradeImage.SetNativeSize();
        typeText.text = TextManager.Get(data.stat.ToString());
        valueText.text = data.value.ToStatString(data.stat);
        if (rangeText != null)
        {
            // Shows this grade's bound and the next bound. E.g. grade 2 with [1, 3, 6] shows "(3~6)".
            // The top grade has no next bound and shows its own bound on both ends.
            var potenInfo = Singleton<DataManager>.Instance.GetChart<KnightPartsPotenTable>("KnightPartsPoten").rows.Where(x => x.KnightPartsPotenTable_Id == data.potenId).SingleOrDefault();
            // Stats whose PossesionList row has Mark_Percent set get percent signs on both bounds,
            // and a stat without a row uses the plain format; when rangeText is assigned, a
            // KnightPartsPoten row must exist for data.potenId.
            var possesion = Singleton<DataManager>.Instance.GetChart<PossesionListTable>("PossesionList").rows.Where(x => x.PossesionList == data.stat).SingleOrDefault();
            if (possesion != null && possesion.Mark_Percent == true)
            {
                rangeText.text = new StringBuilder().AppendFormat(rangeFormatPercent, potenInfo.Possesion_Value[data.grade - 1], potenInfo.Possesion_Value[data.grade < potenInfo.Possesion_Value.Length ? data.grade : data.grade - 1]).ToString();
            }
            else
            {
                rangeText.text = new StringBuilder().AppendFormat(rangeFormat, potenInfo.Possesion_Value[data.grade - 1], potenInfo.Possesion_Value[data.grade < potenInfo.Possesion_Value.Length ? data.grade : data.grade - 1]).ToString();
            }
        }

        // lockObj and unlockObj are toggled opposite each other, so exactly one shows when both
        // are assigned.
        if (lockObj != null)
        {
            lockObj.SetActive(data.isLock);
        }

        if (unlockObj != null)
        {
            unlockObj.SetActive(!data.isLock);
        }

        if (listFrame != null)
        {
            listFrame.color = data.isLock ? frameColorLock : frameColorDefault;
        }
    }

    /// <summary>
    /// Forwards to DataManager.CompleteLevelup without using this row's data.
    /// </summary>
    public void PressComplete()
    {
        Singleton<DataManager>.Instance.CompleteLevelup();
    }
}
