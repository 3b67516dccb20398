/*
 * Shows growth runes, which the code calls treasures. Data pairs a GrowthRuneInfo row with a level
 * and derives the current and next stat and a decaying rate from it. GrowthRuneListItem.SetData
 * fills the icon, texts and stat item from Data. It enables the buy button from the held count of
 * the price material and the max level. It locks the item while a prerequisite treasure is below
 * its required level in the user's "TreasureData" table. LevelupEffect and PressComplete are
 * separate entry points for the level-up effect and completion.
 */
using static Chart;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class GrowthRuneList : CustomList<GrowthRuneList.Data>
{
    public class Data
    {

        /// <summary>
        /// Every method below reads this row, so it has to be set before any of them is called.
        /// </summary>
        public Chart.GrowthRuneInfo info;
        public int level;
        public int id;
        public double count;
        public int idx;
        public float GetStatValue()
        {
            // The stat grows linearly, by Increase_Per_Treasure per level.
            return level * info.Increase_Per_Treasure;
        }

        public float GetNextStatValue()
        {
            // One level ahead of GetStatValue. GetStat puts both into the stat item so the UI can
            // show the gain.
            return (level + 1) * info.Increase_Per_Treasure;
        }

        public float GetCurrentRate()
        {
            // The rate starts at 100 and drops by Decrease_Percent per
            // Decrease_Percent_Level_Count levels, floored at Decrease_Percent_Min. For example,
            // level 20 with count 10 and percent 5 gives 90.
            float rate = 100 - ((level / info.Decrease_Percent_Level_Count) * info.Decrease_Percent);
            // Clamp to the floor. For example, a minimum of 80 and a computed 70 return 80.
            rate = rate < info.Decrease_Percent_Min ? info.Decrease_Percent_Min : rate;
            return rate;
        }
        public StatAbilityList.Data GetStat()
        {
            return new StatAbilityList.Data() { type = info.Passive_Skill, 
                value = GetStatValue(), nextValue = GetNextStatValue() };
        }
    }
}

public class GrowthRuneListItem : ListItem<GrowthRuneList.Data>
{
    /// <summary>
    /// Passed to TryPlayPooledEffect as the minimum gap between level-up effects.
    /// </summary>
    const float LevelupEffectMinimumInterval = 0.1f;
    
    [SerializeField] Image iconImage;

    [SerializeField] Text levelText;

    [SerializeField] Text nameText;

    [SerializeField] Text maxLevelText;

    [SerializeField] Text currentStatText;

    [SerializeField] Text nextStatText;

    [SerializeField] StatAbilityListItem statItem;
    [SerializeField] Text rateText;
    [SerializeField] ButtonUtil buttonObj;

    [SerializeField] Text costText;

    [SerializeField] GameObject buttonMaxObj;

    [SerializeField] GameObject lockObj;

    [SerializeField] Text unlockText;

    [SerializeField] Image priceIcon;

    const string currentStatFormat = "{0}  <size=26>(<color=#4dff30>+{1}</color>)</size>";
    const string unlockConditionFormat = "<color=#ffc790>{0}</color> 레벨 <color=#FFD75C>{1}</color>이상 달성시 오픈";

    /// <summary>
    /// When this is empty, LevelupEffect plays nothing.
    /// </summary>
    [SerializeField] string levelupEffectPath;
    public override void SetData(GrowthRuneList.Data data)
    {
        base.SetData(data);
        iconImage.sprite = BundleManager.Load<Sprite>(
            $"Graphic/Cost/{data.info.Res_Image}");
        levelText.text = data.level.ToString();
        nameText.text = TextManager.Get(data.info.Treasure_Name);
        // The n0 format adds group separators of the current culture and no decimals.
        maxLevelText.text = $"Max Lv.{string.Format("{0:n0}",data.info.Treasure_Max_Level)}";
        statItem.SetData(data.GetStat());
        rateText.text = data.GetCurrentRate().ToString() + "%";

        // This method always hides the max marker.
        buttonMaxObj.SetActive(false);
        // Count held of the material rune named by TreasureTable_Price_Id.
        var coinData = DataManager.Instance.GetRuneCount(data.info.TreasureTable_Price_Id);
        // The material is another treasure row, found by TreasureTable_Price_Id.
        priceIcon.sprite = BundleManager.Load<Sprite>(
            $"Graphic/Cost/{DataManager.Instance.GetChart<GrowthRuneTable>("Treasure").rows.SingleOrDefault(x => data.info.TreasureTable_Price_Id == x.TreasureTable_Id).Res_Image}");
        // Each level costs one material, so the label reads "held / 1". Buying requires at least
        // one material and a level below the maximum.
        if(coinData > 0)
        {
            if (data.level < data.info.Treasure_Max_Level)
            {
                buttonObj.Enable();
            }
            else
            {
                // At max level the button is disabled even when material is held. The cost label
                // still shows the held count.
                buttonObj.Disable();
            }
            costText.text = coinData.ToString() + " / " + 1;
        }
        else
        {
            buttonObj.Disable();
            costText.text = "0 / " + 1;
        }

        // An Unlock_Treasure_Id of zero or less means there is no prerequisite, so the item is
        // never locked.
        if (data.info.Unlock_Treasure_Id > 0)
        {
            var growthLevelTable = DataManager.Instance.GetTable<User.GrowthRuneData>("TreasureData");
            // Stays locked while the required treasure's saved level is below
            // Unlock_Treasure_Level. Reaching that level unlocks it.
            if (growthLevelTable.GetLevel(data.info.Unlock_Treasure_Id) < data.info.Unlock_Treasure_Level)
            {
                lockObj.SetActive(true);
                var needInfo = DataManager.Instance.GetChart<GrowthRuneTable>("Treasure").rows.SingleOrDefault(x => x.TreasureTable_Id == data.info.Unlock_Treasure_Id);

                // This local shadows the levelText field. It fills the required treasure's name
                // and level into the localized unlock message.
                var levelText = string.Format(TextManager.Get("Growth/Treasure/Unlock/Info_Level"), TextManager.Get(needInfo.Treasure_Name), data.info.Unlock_Treasure_Level);
                unlockText.text = levelText;
            }
            else
            {
                lockObj.SetActive(false);
            }
        }
        else
        {
            lockObj.SetActive(false);

        }
    }
    public void PressComplete()
    {
        // Only forwards to DataManager, as the option item does.
        DataManager.Instance.CompleteLevelup();
    }

    /// <summary>
    ///   升等時在圖示位置播放一次特效，兩次之間至少間隔 LevelupEffectMinimumInterval 秒。
    /// </summary>
    public void LevelupEffect()
    {
        if (!string.IsNullOrEmpty(levelupEffectPath))
            Singleton<EffectManager>.Instance.TryPlayPooledEffect(levelupEffectPath, transform, iconImage.transform.position, 1, 0, LevelupEffectMinimumInterval);
    }

    public override void ClickItem()
    {
        base.ClickItem();
    }
}
