/*
 * Shows one potential chart row as a title with the stat name and its roll percent. Below it is
 * one text per grade showing that grade's value range, colored by grade.
 */
using System;
using System.Text;
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class KnightPartsPotenRateListItem : ListItem<Chart.KnightPartsPotenInfo>
{
    [SerializeField] private Text titleText;
    [SerializeField] private Text[] gradeTexts;

    private const string titleFormat = "{0} : {1}%";
    private const string valueFormat = "({0} ~ {1})";
    private const string valueFormatPercent = "({0}% ~ {1}%)";

    public override void SetData(Chart.KnightPartsPotenInfo data)
    {
        base.SetData(data);

        // The builder is reused for the title and every grade text, so it is cleared before each
        // grade.
        var sb = new StringBuilder();
        titleText.text = sb.AppendFormat(titleFormat, TextManager.Get($"{data.PossesionList}"), data.Possesion_Percent).ToString();

        var possesionList = Singleton<DataManager>.Instance.GetPossesionInfo(data.PossesionList);
        // Grade text i shows bounds i and i + 1 rounded to Data_Round decimals, so Possesion_Value
        // needs one more entry than gradeTexts; e.g. 1.234 and 2.5 with Data_Round 1 give "(1.2 ~
        // 2.5)".
        for (int i = 0; i < gradeTexts.Length; ++i)
        {
            sb.Clear();
            var grade = Singleton<GameManager>.Instance.GetGradeInfo(i + 1);

            if (possesionList != null && possesionList.Mark_Percent == true)
            {
                gradeTexts[i].text = sb.AppendFormat(valueFormatPercent, Math.Round(data.Possesion_Value[i], data.Data_Round).ToString(), Math.Round(data.Possesion_Value[i + 1], data.Data_Round).ToString()).ToString();
            }
            else
            {
                gradeTexts[i].text = sb.AppendFormat(valueFormat, Math.Round(data.Possesion_Value[i], data.Data_Round).ToString(), Math.Round(data.Possesion_Value[i + 1], data.Data_Round).ToString()).ToString();
            }
            
            gradeTexts[i].color = grade.color;
        }
    }
}
