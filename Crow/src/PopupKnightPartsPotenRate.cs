/*
 * Shows the potential option rates for one part type. The list gets that type's rows from the
 * KnightPartsPoten chart, and one text label per grade shows that grade's percentage in the
 * grade's color.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class PopupKnightPartsPotenRate : Popup
{
    [SerializeField] private KnightPartsPotenRateList rateList;
    [SerializeField] private Text[] rateTexts;

    private const string rateFormat = "{0} : {1}%";

    public override void Open()
    {
        base.Open();
    }

    public void SetType(Chart.KnightPartsType type)
    {
        rateList.UpdateList(Singleton<DataManager>.Instance.GetChart<Chart.KnightPartsPotenTable>("KnightPartsPoten").rows.Where((x) => x.Parts_Type == type).ToArray());

        // The grade percentages come from the chart's first row whatever type is passed in.
        Chart.KnightPartsPotenInfo info = Singleton<DataManager>.Instance.GetChart<Chart.KnightPartsPotenTable>("KnightPartsPoten").rows.First();

        // Label i shows grade i+1, for example "<grade text> : 12.5%". rateTexts needs at least as
        // many entries as Possesion_Value_Percent.
        for (int i = 0; i < info.Possesion_Value_Percent.Length; i++)
        {
            GradeInfo grade = Singleton<GameManager>.Instance.GetGradeInfo(i + 1);

            rateTexts[i].text = new StringBuilder().AppendFormat(rateFormat, grade.text, info.Possesion_Value_Percent[i]).ToString();
            rateTexts[i].color = grade.color;
        }
    }
}
