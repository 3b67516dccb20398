/*
 * Shows one artifact as an icon, a level label and an optional alert marker, and passes its Data
 * to a callback when clicked. The nested Data class pairs a chart row with the owned count and
 * level, and derives the stat value, success rate, upgrade price and alert state from them. Both
 * stat methods add a bonus that depends on the level of the Main artifact in the same category,
 * read from the user's ArtifactData table. SetEvent has to be called before ClickItem can forward
 * a click, and SetData before Focus can match an id.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using System.Linq;

public class ArtifactItem : MonoBehaviour
{
    [SerializeField] private GameObject focus;
    [SerializeField] private Image icon;
    [SerializeField] private Image blingEffectImage;
    [SerializeField] private Text levelText;
    [SerializeField] private GameObject alert;

    private Data data;
    private UnityAction<Data> clickAction;

    /// <summary>
    /// The icon sprite comes from "Graphic/Cost/" plus the chart's Res_Image, and the optional
    /// bling image reuses that same sprite. The alert object is optional and reflects Data.IsAlert.
    /// </summary>
    public void SetData(Data data)
    {
        this.data = data;

        icon.sprite = BundleManager.Load<Sprite>("Graphic/Cost/" + data.info.Res_Image);

        if(blingEffectImage != null)
        {
            blingEffectImage.sprite = icon.sprite;
        }

        levelText.text = "Lv." + data.level;

        if(alert != null)
        {
            alert.SetActive(data.IsAlert());
        }
    }

    public void SetEvent(UnityAction<Data> action)
    {
        clickAction = action;
    }

    /// <summary>
    /// Focus is shown only when data has been set and its id equals the given id, so passing 0
    /// clears focus on every item whose id is not 0.
    /// </summary>
    public void Focus(int id)
    {
        focus.SetActive(data != null && data.id == id);
    }

    public void ClickItem()
    {
        clickAction.Invoke(data);
    }

    public class Data
    {
        public int id;
        public Chart.ArtifactInfo info;
        public double count;
        public int level;

        public StatAbilityList.Data GetCurrentStat()
        {
            return new StatAbilityList.Data() { type = info.Passive_Skill, value = GetStatValue() };
        }

        public StatAbilityList.Data GetNextStat()
        {
            return new StatAbilityList.Data() { type = info.Passive_Skill, value = GetNextStatValue() };
        }

        /// <summary>
        /// The base value is level times Increase_Per_Traning, plus a bonus when the Main artifact
        /// of this category is above level 0. For example, level 3 with an increase of 2 gives 6;
        /// with Multiple, an up value of 1.5, a Main level of 4 and a rate of 2, the bonus is
        /// 1.5*4*2 = 12, for a total of 18.
        /// </summary>
        public double GetStatValue()
        {
            double result = level * info.Increase_Per_Traning;

            if (info.Next_Level_Rate_Type != Chart.CalculateType.None)
            {
                // SingleOrDefault expects at most one Main row for each category in the Artifact
                // chart.
                Chart.ArtifactInfo artifactInfo = Singleton<DataManager>.Instance.GetChart<Chart.ArtifactTable>("Artifact").rows.SingleOrDefault(x => x.Category == info.Category && x.Artifact_Type == Chart.ArtifactType.Main);
                // Inside this block, level means the Main artifact's level from the user table,
                // not this item's own level field.
                int level = Singleton<DataManager>.Instance.GetTable<User.ArtifactData>("ArtifactData").GetLevel(artifactInfo.ArtifactTable_Id);

                if (level > 0)
                {
                    if(info.Next_Level_Rate_Type == Chart.CalculateType.Root)
                    {
                        // Root raises the Main level to Next_Level_Rate_Value, for example 4^0.5 =
                        // 2 times the up value.
                        result += info.Next_Level_Up_Value * Mathf.Pow(level, info.Next_Level_Rate_Value);
                    }
                    else if (info.Next_Level_Rate_Type == Chart.CalculateType.Multiple)
                    {
                        result += info.Next_Level_Up_Value * level * info.Next_Level_Rate_Value;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// This mirrors GetStatValue with level+1 as the base. The Main-artifact bonus still uses
        /// the current Main level, so the preview differs only by one Increase_Per_Traning step.
        /// </summary>
        public double GetNextStatValue()
        {
            double result = (level + 1) * info.Increase_Per_Traning;

            if (info.Next_Level_Rate_Type != Chart.CalculateType.None)
            {
                Chart.ArtifactInfo artifactInfo = Singleton<DataManager>.Instance.GetChart<Chart.ArtifactTable>("Artifact").rows.SingleOrDefault(x => x.Category == info.Category && x.Artifact_Type == Chart.ArtifactType.Main);
                int level = Singleton<DataManager>.Instance.GetTable<User.ArtifactData>("ArtifactData").GetLevel(artifactInfo.ArtifactTable_Id);

                if (level > 0)
                {
                    if (info.Next_Level_Rate_Type == Chart.CalculateType.Root)
                    {
                        result += info.Next_Level_Up_Value * Mathf.Pow(level, info.Next_Level_Rate_Value);
                    }
                    else if (info.Next_Level_Rate_Type == Chart.CalculateType.Multiple)
                    {
                        result += info.Next_Level_Up_Value * level * info.Next_Level_Rate_Value;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The success chance in percent: 100 when Decrease_Percent is 0. Otherwise it drops by
        /// Decrease_Percent for each Decrease_Percent_Level_Count levels, and Decrease_Percent_Min
        /// is the floor. For example, level 10, a count of 5 and a percent of 10 give 100 - 20 =
        /// 80.
        /// </summary>
        public float GetCurrentRate()
        {
            if (info.Decrease_Percent == 0)
                return 100;

            float result = 100 - (level / info.Decrease_Percent_Level_Count * info.Decrease_Percent);
            result = result < info.Decrease_Percent_Min ? info.Decrease_Percent_Min : result;
            return result;
        }

        /// <summary>
        /// The price grows linearly with level, for example 100 + 3*20 = 160.
        /// </summary>
        public CostItem.Data GetUpgradePrice()
        {
            return new CostItem.Data() { type = CostItem.Type.COST, costType = info.Upgrade_Price_Type, amount = info.Upgrade_Price + (level * info.Upgrade_Price_Rate) };
        }

        /// <summary>
        /// A Main artifact alerts when every Sub artifact in its category has a level above its
        /// own, which is the same condition ClickLevelup checks. A Sub artifact alerts whenever any
        /// of its upgrade currency is held.
        /// </summary>
        public bool IsAlert()
        {
            if(info.Artifact_Type == Chart.ArtifactType.Main)
            {
                return Singleton<DataManager>.Instance.GetArtifactDatas().Where(x => x.info.Category == info.Category && x.info.Artifact_Type == Chart.ArtifactType.Sub).Min(x => x.level) > level;
            }
            else
            {
                return Singleton<DataManager>.Instance.GetCurrentCost(info.Upgrade_Price_Type) > 0;
            }
        }
    }
}
