/*
 * Formats one stat row with its current and next values. SetData fills the index and name texts,
 * then picks one of three layouts. Both values appear with the gain when showAll is set or both
 * values are positive. Only the current value appears when next is zero, and only the next value
 * when current is zero. Rounding and the percent sign come from GetDisplayInfo, which merges chart
 * info with per-row overrides. FormatSingleValue formats the single-value layouts, and preview
 * rows are recolored with previewColor.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Globalization;
using System.Text;

public class StatAbilityListItem : ListItem<StatAbilityList.Data>
{
    
    [SerializeField] private Text indexText;
    [SerializeField] private Text typeText;
    [SerializeField] private Text valueText;
    [SerializeField] private Text nextText;

    [SerializeField] private Color indexColor;
    [SerializeField] private Color typeColor;
    [SerializeField] private Color valueColor;
    [SerializeField] private Color nextColor;

    private bool isInit;
    [SerializeField] private Color previewColor;
    [SerializeField] private GameObject arrowObj;
    [SerializeField] private GameObject newObj;
    [SerializeField] private bool showAll;
    /// <summary>
    /// {0} is the current value and {1} the gain, shown smaller in green with a plus sign, such as
    /// "10 (+2)".
    /// </summary>
    private const string currentNextFormat = "{0} <size=24>(<color=#1CFE0C>+{1}</color>)</size>";

    private void Init()
    {
        if (isInit)
            return;

        isInit = true;
    }

    public override void SetData(StatAbilityList.Data data)
    {
        Init();

        base.SetData(data);

        if(indexText != null)
        {
            // Checked before setNum, so when both are positive the set label wins; setNum 3 gives
            // "3set". When neither is positive, the text is left unchanged.
            if (data.idx > 0)
            {
                indexText.text = string.Format(TextManager.Get("Bag/Avatar/Desc/Limit_Step"), data.idx);
            }

            if (data.setNum > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(data.setNum.ToString());
                sb.Append("set");
                indexText.text = sb.ToString();
            }
        }

        if (typeText != null)
        {
            // Name priority: explicit displayName, then an event shop key built from the event
            // name for EventCoin_Up_Val, then the stat enum name as a localization key.
            if (!string.IsNullOrEmpty(data.displayName))
            {
                typeText.text = data.displayName;
            }
            else if (data.type == Chart.Stat.EventCoin_Up_Val)
            {
                typeText.text = TextManager.Get("Event/" + DataManager.Instance.GetEventName(data.eventId) + "/Event_Shop/Desc/Set_Skill_Type");
            }
            else
            {
                typeText.text = TextManager.Get(data.type.ToString());
            }

        }

        // When none of the three conditions holds, for example a negative value with a nonzero
        // next value, the value texts and arrow keep their previous content.
        if (showAll || ((data.nextValue > 0 && data.value > 0) ))
        {
            if (arrowObj != null)
            {
                arrowObj.SetActive(true);
            }

            var posInfo = GetDisplayInfo(data);
            // Without display info, values round to whole numbers.
            var roundValue = posInfo != null ? posInfo.Data_Round : 0;

            var value = System.Math.Round(data.value, roundValue);
            var nextValue = System.Math.Round(data.nextValue, roundValue);
            // The gain comes from already rounded values. At 2 decimals, 1.234 and 1.567 become
            // 1.23 and 1.57, giving 0.34.
            var nextDifferenceValue = System.Math.Round(nextValue - value, roundValue);

            StringBuilder sb = new StringBuilder();
            StringBuilder currentValueSb = new StringBuilder();
            StringBuilder currentNextValueSb = new StringBuilder();

            // Values below 1 print with invariant-culture digits instead of ToCurrencyString.
            if (value < 1)
            {
                currentValueSb.Append(value.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                if (posInfo != null)
                {
                    currentValueSb.Append(value.ToCurrencyString(posInfo.Data_Round));
                }
                else
                {
                    currentValueSb.Append(value.ToCurrencyString());
                }
            }

            if (posInfo != null && posInfo.Mark_Percent)
            {
                currentValueSb.Append("%");
            }

            if (nextText != null)
            {
                // The gain is built only when nextText exists, because only that layout shows it.
                currentNextValueSb.Append(nextDifferenceValue.ToString(CultureInfo.InvariantCulture));
                if (posInfo != null && posInfo.Mark_Percent)
                {
                    currentNextValueSb.Append("%");
                }
            }


            if (nextText != null)
            {
                sb.AppendFormat(currentNextFormat, currentValueSb.ToString(), currentNextValueSb.ToString());
            }
            else
            {
                sb.Append(currentValueSb.ToString());
            }

            if(valueText != null)
            {
                valueText.text = sb.ToString();
            }
            // The builder is reused for the next-value text.
            sb.Clear();

            if (nextValue < 1)
            {
                sb.Append(nextValue.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                if (posInfo != null)
                {
                    sb.Append(nextValue.ToCurrencyString(posInfo.Data_Round));
                }
                else
                {
                    sb.Append(nextValue.ToCurrencyString());
                }
            }

            if (posInfo != null && posInfo.Mark_Percent)
            {
                sb.Append("%");
            }

            if (nextText != null)
            {
                nextText.text = sb.ToString();
            }
        }
        else if(data.nextValue == 0)
        {
            if (arrowObj != null)
            {
                arrowObj.SetActive(false);
            }

            if(valueText != null)
            {
                valueText.text = FormatSingleValue(data, data.value);
            }

            if(nextText != null)
            {
                nextText.text = "";
            }
        }
        else if(data.value == 0)
        {
            if (arrowObj != null)
            {
                arrowObj.SetActive(false);
            }
            if (nextText != null)
            {
                nextText.text = FormatSingleValue(data, data.nextValue);
            }
            if(valueText != null)
            {
                valueText.text = "";
            }
        }



        if (indexText != null)
        {
            indexText.color = data.isPreview ? previewColor : indexColor;
        }

        if (typeText != null)
        {
            typeText.color = data.isPreview ? previewColor : typeColor;
        }

        if(valueText != null)
        {
            valueText.color = data.isPreview ? previewColor : valueColor;
        }

        if(nextText != null)
        {
            nextText.color = data.isPreview ? previewColor : nextColor;
        }

        if(newObj != null)
        {
            newObj.SetActive(data.isNew);
        }
    }

    /// <summary>
    /// Without overrides, returns the chart's possession info unchanged, which may be null. With
    /// either override, it builds new info: decimals come from the override, then the chart, then
    /// 0. The percent flag comes from the override, else the chart's flag, else false. For example,
    /// displayDecimals 1 with chart Mark_Percent true gives 1 decimal with a percent sign.
    /// </summary>
    private static Chart.PossesionListInfo GetDisplayInfo(StatAbilityList.Data data)
    {
        var info = DataManager.Instance.GetPossesionInfo(data.type);
        if (!data.displayDecimals.HasValue && !data.displayPercent.HasValue)
        {
            return info;
        }

        return new Chart.PossesionListInfo
        {
            Data_Round = data.displayDecimals ?? info?.Data_Round ?? 0,
            Mark_Percent = data.displayPercent ?? info != null && info.Mark_Percent
        };
    }

    /// <summary>
    /// displayCurrency takes precedence over everything else. Without overrides, the stat type's
    /// own ToStatString format is used.
    /// </summary>
    private static string FormatSingleValue(StatAbilityList.Data data, double value)
    {
        if (data.displayCurrency)
        {
            return value.ToCurrencyString();
        }

        if (!data.displayDecimals.HasValue && !data.displayPercent.HasValue)
        {
            return value.ToStatString(data.type);
        }

        // Overrides are present here, so GetDisplayInfo returns a new object and never null.
        var info = GetDisplayInfo(data);
        // Percent uses "N" with fixed decimals, so 1.5 at 2 decimals gives "1.50%". Otherwise
        // "0.##" drops trailing zeros, so 1.5 gives "1.5".
        var valueFormat = info.Mark_Percent ? "N" + info.Data_Round.ToString() : (info.Data_Round > 0 ? "0." + new string('#', info.Data_Round) : "0");
        return System.Math.Round(value, info.Data_Round).ToString(valueFormat, CultureInfo.InvariantCulture) + (info.Mark_Percent ? "%" : string.Empty);
    }
}
