/*
 * Runs the growth popup, with four tabs whose lists come from DataManager and whose row clicks
 * spend currency and raise levels. Tab 0 holds the levelup lists (normal and high), tab 1
 * upgrades, tab 2 runes and tab 3 options. Open wires tab and list callbacks through Initialize
 * once, picks the default tab from the ContentsLock chart, and on later opens only resyncs and
 * calls Refresh. Refresh sends currentTab to one Update method, which pushes the shared
 * x1/x10/x100/max step into its list. Click handlers resolve a count, spend with UseCost, level up
 * and then redraw only the affected rows. High-levelup and option-reroll spending builds up in
 * fields until the matching Complete method logs it to Firebase and resets it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using static Chart;
using UnityEngine.Events;

public class MainPopupGrowth : MainPopup
{
    private const string LevelupEffectPath = "UI/levelup_effect";
    private const string LevelupSoundPath = "SFX_Btn_Touch_Upgrade";
    /// <summary>
    /// Number of levelup bursts pre-instantiated by EffectManager.PreLoadAsync on every Open, so
    /// several fast taps can reuse pooled effects.
    /// </summary>
    private const int LevelupEffectPoolSize = 4;

    /// <summary>
    /// Indexed by currentMultiplierTab. Index 3 yields -1, which the click handlers test with
    /// ListMultiplierMode.IsMax before treating a step as a count. Any step above 1 replaces the
    /// count the row reports.
    /// </summary>
    private static readonly int[] MultiplierSteps = new int[] { 1, 10, 100, -1 };

    [SerializeField]
    private TabButtonParent tabButtons;
    [SerializeField]
    private GameObject[] tabObjs;
    [SerializeField]
    private GameObject alertUpgrade;
    [SerializeField]
    private GameObject alertRune;

    [SerializeField]
    TabButtonParent[] multiplierTabs;

    /// <summary>
    /// Single multiplier index shared by every group in multiplierTabs, so each tab section reads
    /// the same step through CurrentMultiplier.
    /// </summary>
    int currentMultiplierTab = 0;
    /// <summary>
    /// Guards the one-time Initialize and default-tab selection in Open, so click events are
    /// registered only once per popup instance.
    /// </summary>
    bool initDefault = false;
    /// <summary>
    /// 0 = levelup (with the sub-tab in currentLevelupTab), 1 = upgrade, 2 = rune, 3 = option,
    /// matching the switch in Refresh.
    /// </summary>
    int currentTab = 0;

    // Clamped read of the current multiplier step.
    int CurrentMultiplier =>
        MultiplierSteps[Mathf.Clamp(currentMultiplierTab, 0, MultiplierSteps.Length - 1)];

    // Switches back to the x1 step and refreshes the tab highlights and list.
    void ForceSingleMultiplier()
    {
        // Already at x1, so the tab resync and list rebuild are skipped.
        if (currentMultiplierTab == 0)
        {
            return;
        }

        currentMultiplierTab = 0;
        SyncMultiplierTabs();
        Refresh();
    }

    // Pushes the current multiplier index into every multiplier tab's
    // highlighted state without firing its click event.
    void SyncMultiplierTabs()
    {
        if (multiplierTabs == null)
        {
            return;
        }

        for (int i = 0; i < multiplierTabs.Length; i++)
        {
            if (multiplierTabs[i] != null)
            {
                // ClickSkip is used so the handlers registered in Initialize don't run again and
                // trigger a second Refresh.
                multiplierTabs[i].ClickSkip(currentMultiplierTab);
            }
        }
    }

    public override void Open()
    {
        base.Open();

        // Pre-warm the levelup burst so the first card doesn't pay for a
        // synchronous resource load.
        if (Singleton<EffectManager>.HasInstance)
        {
            StartCoroutine(Singleton<EffectManager>.Instance.PreLoadAsync(LevelupEffectPath, LevelupEffectPoolSize));
        }

        if (Singleton<SoundManager>.HasInstance)
        {
            StartCoroutine(Singleton<SoundManager>.Instance.PreLoadEffectAsync(LevelupSoundPath));
        }

        // First open only. Initialize must register the tab handlers before the Click calls below,
        // because those clicks are what activate the panel and run Refresh.
        if (!initDefault)
        {
            initDefault = true;
            Initialize();

            // 카테고리 내에서 기본 설정으로 단 하나만 존재하는 SubCategory를 추출
            var subCategory = Singleton<DataManager>.Instance
                .GetChart<ContentsLockTable>("ContentsLock").rows
                .Where(x => x.Category == ContentsCategory.Growth)
                .SingleOrDefault(x => x.Default)
                .Sub_Category;

            // A sub category outside these cases keeps currentTab at 0 and the serialized
            // currentLevelupTab. StatGrow and HighStatGrow share tab 0 and differ only in the
            // levelup sub-tab.
            switch (subCategory)
            {
                case Chart.ContentsSubCategory.StatGrow:
                    currentTab = 0;
                    currentLevelupTab = 0;
                    break;
                case Chart.ContentsSubCategory.HighStatGrow:
                    currentTab = 0;
                    currentLevelupTab = 1;
                    break;
                case Chart.ContentsSubCategory.LevelStatGrow:
                    currentTab = 1;
                    break;
                case Chart.ContentsSubCategory.Treasure:
                    currentTab = 2;
                    break;
                case Chart.ContentsSubCategory.Possesion:
                    currentTab = 3;
                    break;
            }

            // Push the current multiplier step into the tabs' highlight
            // state before the initial tab clicks.
            SyncMultiplierTabs();
            // These clicks run the handlers from Initialize, which set the active panel and call
            // Refresh. Refresh then reads currentLevelupTab, so the order only settles after both
            // clicks.
            tabButtons.Click(currentTab);
            levelupTab.Click(currentLevelupTab);
        }
        else
        {
            // Reopen path: the handlers already exist, so the current tab state only needs to be
            // redrawn with the retained multiplier step.
            SyncMultiplierTabs();
            Refresh();
        }

        // 가이드퀘가 수락되어 있는 경우 해당 퀘스트를 클리어하도록 스크롤
        // A guide mission that targets an upgrade row in this popup locks
        // the multiplier to x1 before scrolling to the target row.
        if (!DataManager.Instance.IsCompleteGuideMission())
        {
            var guide = DataManager.Instance.GetGuideMission();

            // Only StatGrow missions scroll, because ScrollLevelupListByID searches only the
            // normal levelup data. The other growth missions just drop the step to x1 so a single
            // tap advances one level.
            switch (guide.info.Mission_Type)
            {
                case MissionType.Growth_StatGrow_Level:
                case MissionType.Growth_StatGrow_Level_Count:
                    ForceSingleMultiplier();
                    // ForceSingleMultiplier runs first so the list is rebuilt at x1 before its
                    // scroll position is set.
                    ScrollLevelupListByID(guide.info.Mission_Id);
                    break;
                case MissionType.Growth_LevelStatGrow_Level:
                case MissionType.Growth_LevelStatGrow_Level_Count:
                case MissionType.Growth_High_Level:
                case MissionType.Growth_High_Level_Count:
                    ForceSingleMultiplier();
                    break;
            }
        }
    }

    void Initialize(){
        // Each tab click records the tab, shows only its panel and redraws. The same handler
        // serves user taps and the programmatic ClickTab and Open calls.
        tabButtons.SetClickEvent(delegate (int idx){
            currentTab = idx;
            for(int i = 0; i < tabObjs.Length; i++){
                tabObjs[i].SetActive(idx == i);
            }

            Refresh();
        });

        levelupTab.SetClickEvent(delegate (int idx) {
            currentLevelupTab = idx;
            Refresh();
        });

        if (multiplierTabs != null)
        {
            for (int i = 0; i < multiplierTabs.Length; i++)
            {
                if (multiplierTabs[i] == null)
                {
                    continue;
                }
                // Every group gets the same handler, so a tap in any section changes the step for
                // all sections.
                multiplierTabs[i].SetClickEvent(delegate (int idx)
                {
                    // Apply the step via a plain field assignment. Deliberately
                    // NOT calling ForceSingleMultiplier, which sets
                    // currentMultiplierTab back to 0.
                    currentMultiplierTab = Mathf.Clamp(idx, 0, MultiplierSteps.Length - 1);
                    SyncMultiplierTabs();
                    Refresh();
                });
            }
        }

        // The levelup, high and upgrade lists report a row plus a count, while runes and options
        // report only the row.
        levelupList.SetCountEvent(GrowthLevelClick);
        levelupHighList.SetCountEvent(GrowthHighLevelClick);
        upgradeList.SetCountEvent(GrowthUpgradeClick);
        runeList.SetEvent(GrowthRuneClick);
        optionTab.SetClickEvent(delegate (int idx) {
            DataManager.Instance.ChangeOptionPreset(idx);
            UpdateOption();
        });
        // Clicking with the stored preset index runs the handler above, so optionDatas is filled
        // from DataManager during initialization.
        optionTab.Click(DataManager.Instance.CurrentOptionPreset());
        optionList.SetEvent(GrowthOptionClick);
        // The option tab always shows the AvatarMTL balance, matching the currency charged in
        // Gacha.
        optionCostItem.Set(CostType.AvatarMTL);
    }

    public void ClickTab(int idx){
        tabButtons.Click(idx);
    }

    public void ClickLevelupTab(int idx) {
        // Switches to the levelup panel first, so the sub-tab click redraws a visible list.
        ClickTab(0);
        levelupTab.Click(idx);
    }

    public override void Refresh()
    {
        base.Refresh();

        // Only the active tab's list is rebuilt. The two alert badges below are refreshed whatever
        // tab is open.
        switch(currentTab){
            case 0:
                if (currentLevelupTab == 0)
                {
                    // The normal and high lists share one panel, so exactly one of them is shown
                    // at a time.
                    levelupList.gameObject.SetActive(true);
                    levelupHighList.gameObject.SetActive(false);
                    UpdateLevelup();
                }
                else
                {
                    levelupList.gameObject.SetActive(false);
                    levelupHighList.gameObject.SetActive(true);
                    UpdateHighLevelup();
                }
                break;
            case 1:
                UpdateUpgrade();
                break;
            case 2:
                UpdateRune();
                break;
            case 3:
                UpdateOption();
                break;
        }

        alertUpgrade.SetActive(AlertManager.Instance.IsGrowthUpgradeAlert());
        alertRune.SetActive(AlertManager.Instance.IsGrowthRuneAlert());
    }

    //-----------------------------------------
    // Levelup by lv
    //-----------------------------------------
    public void ScrollLevelupList(float scrollVal)
    {
        levelupScroll.verticalNormalizedPosition = scrollVal;
    }

    /// <summary>
    /// Positions are proportional: with 10 rows and the target at index 3, the value is 1 - 3/10 =
    /// 0.7. Index 0 gives 1, the top of a Unity ScrollRect. An id that is not found leaves the
    /// scroll unchanged.
    /// </summary>
    public void ScrollLevelupListByID(int id)
    {
        var datas = DataManager.Instance.GetGrowthLevelupDatas();
        var data = datas.SingleOrDefault(x => x.id == id);

        if (data != null)
        {
            var idx = datas.IndexOf(data);
            var scrollVal = 1f - (float)idx / datas.Count;
            ScrollLevelupList(scrollVal);
        }
    }

    [Header("Levelup")]
    [SerializeField]
    CostItem levelupCostItem;
    [SerializeField]
    GrowthLevelupList levelupList;
    [SerializeField]
    ScrollRect levelupScroll;

    void UpdateLevelup()
    {
        var datas = DataManager.Instance.GetGrowthLevelupDatas();

        if (datas.Count > 0)
        {
            // The first row's price type sets the header cost display, so all rows are assumed to
            // share one currency. An empty list leaves the previous display.
            levelupCostItem.Set(datas[0].info.StatGrow_Price_Type);
        }

        // The step is pushed before UpdateList so the rows are drawn with the step's count and
        // price.
        levelupList.SetMultiplier(CurrentMultiplier);
        levelupList.UpdateList(datas);
    }

    // One entry point for x1 / x10 / x100 / max.
    public void GrowthLevelClick(GrowthLevelupList.Data data, int count)
    {
        using (PerfMarkers.GrowthClick.Auto())
        {
            var mode = CurrentMultiplier;
            double needCoin;
            // Max mode ignores the incoming count and asks the row for the largest purchase and
            // its total cost. The row must be a GrowthLevelupListItem, or the click is dropped.
            if (ListMultiplierMode.IsMax(mode))
            {
                var maxRow = levelupList.GetItem(data) as GrowthLevelupListItem;
                if (maxRow == null)
                {
                    return;
                }

                count = maxRow.ResolveMaxPurchase(out needCoin);
                if (count <= 0 || !DataManager.Instance.HasCost(data.info.StatGrow_Price_Type, needCoin))
                {
                    if (!DataManager.Instance.HasCost(data.info.StatGrow_Price_Type, needCoin))
                    {
                        DataManager.Instance.UseCost(data.info.StatGrow_Price_Type, needCoin);
                    }
                    return;
                }
            }
            else
            {
                // With step 10, level 95 and a cap of 100, count becomes 10 and is then clamped to
                // 100 - 95 = 5. For x1, the count from the row is used as given.
                if (mode > 1)
                {
                    count = mode;
                }

                if (data.info.Max_Stat_Level_Count - data.level < count)
                {
                    count = data.info.Max_Stat_Level_Count - data.level;
                }

                if (count <= 0)
                {
                    return;
                }

                // needCoin is the total for all count levels, so a 5-level buy is charged once for
                // its summed price.
                needCoin = data.GetNeedCoin(count);
                if (!DataManager.Instance.HasCost(data.info.StatGrow_Price_Type, needCoin))
                {
                    if (mode > 1)
                    {
                        DataManager.Instance.UseCost(data.info.StatGrow_Price_Type, needCoin);
                        return;
                    }

                    // Single-level taps buy what the wallet actually covers.
                    count = data.GetAvailableLevel(DataManager.Instance.GetCurrentCost(data.info.StatGrow_Price_Type), count);
                    needCoin = count > 0 ? data.GetNeedCoin(count) : 0d;
                }
            }

            if (count <= 0)
            {
                return;
            }

            bool ok;
            using (PerfMarkers.GrowthUseCost.Auto())
            {
                // HasCost passing above does not skip this check, and only a true result from
                // UseCost applies the levels.
                ok = DataManager.Instance.UseCost(data.info.StatGrow_Price_Type, needCoin);
            }

            if (ok)
            {
                // The burst plays only on a successful spend so a declined
                // tap doesn't flash.
                ((GrowthLevelupListItem)levelupList.GetItem(data)).LevelupEffect();

                using (PerfMarkers.GrowthLevelup.Auto())
                {
                    // Levels are applied by the row's Passive_Skill, with count levels in one
                    // call.
                    DataManager.Instance.GrowthLevelLevelup(data.info.Passive_Skill, count);
                }

                using (PerfMarkers.GrowthRefreshRows.Auto())
                {
                    var datas = DataManager.Instance.GetGrowthLevelupDatas();
                    // Rows are matched by id. Only the clicked row and rows whose Unlock_Stat_Id
                    // points at it are redrawn, since a level change can unlock dependents. If the
                    // stable refresh reports false, the whole list is rebuilt.
                    if (!levelupList.TryRefreshStableItems(
                        datas,
                        (a, b) => a != null && b != null && a.id == b.id,
                        (row) => row.id == data.id || row.info.Unlock_Stat_Id == data.id))
                    {
                        UpdateLevelup();
                    }
                }
            }
        }
    }


    /// <summary>
    /// Completes the levelup in DataManager after a run of levelup clicks.
    /// </summary>
    public void GrowthLevelClickComplete()
    {
        DataManager.Instance.CompleteLevelup();
    }

    //-----------------------------------------
    // Levelup High by lv
    //-----------------------------------------
    void UpdateHighLevelup()
    {
        var datas = DataManager.Instance.GetGrowthHighDatas();

        if (datas.Count > 0)
        {
            // Shares levelupCostItem with the normal list, showing the high list's
            // Upgrade_Price_Type instead.
            levelupCostItem.Set(datas[0].info.Upgrade_Price_Type);
        }

        levelupHighList.SetMultiplier(CurrentMultiplier);
        levelupHighList.UpdateList(datas);
    }

    [Header("Levelup High")]
    [SerializeField]
    TabButtonParent levelupTab;
    /// <summary>
    /// Serialized, so its inspector value is the default sub-tab when the ContentsLock default
    /// doesn't set one.
    /// </summary>
    [SerializeField]
    int currentLevelupTab;
    [SerializeField]
    GrowthLevelupHighList levelupHighList;
    
    /// <summary>
    /// Tracking state for one log_char_up entry: the balance before the first spend, the running
    /// total spent, and the row id. GrowthHighLevelClickComplete reads it and then resets
    /// highFormerQuan.
    /// </summary>
    double highFormerQuan = 0d;
    double highUsedQuan = 0d;
    int highAfterLevel = 0;
    int highId = 0;

    // Mirrors GrowthLevelClick for the High tab. Sums needCoin across every
    // level paid so log_char_up (emitted by GrowthHighLevelClickComplete)
    // cites the total the player actually spent.
    public void GrowthHighLevelClick(GrowthLevelupHighList.Data data, int count)
    {
        var mode = CurrentMultiplier;
        double needCoin;
        if (ListMultiplierMode.IsMax(mode))
        {
            var maxRow = levelupHighList.GetItem(data) as GrowthLevelupHighListItem;
            if (maxRow == null)
            {
                return;
            }

            // Same max-purchase resolution as GrowthLevelClick, using the high row item and
            // Upgrade_Price_Type.
            count = maxRow.ResolveMaxPurchase(out needCoin);
            if (count <= 0 || !DataManager.Instance.HasCost(data.info.Upgrade_Price_Type, needCoin))
            {
                if (!DataManager.Instance.HasCost(data.info.Upgrade_Price_Type, needCoin))
                {
                    DataManager.Instance.UseCost(data.info.Upgrade_Price_Type, needCoin);
                }
                return;
            }
        }
        else
        {
            if (mode > 1)
            {
                count = mode;
            }

            // Same clamp as the normal list: a cap of 100 at level 98 turns a x10 request into 2.
            if (data.info.Max_Stat_Level_Count - data.level < count)
            {
                count = data.info.Max_Stat_Level_Count - data.level;
            }

            if (count <= 0)
            {
                return;
            }

            needCoin = data.GetNeedCoin(count);
            if (!DataManager.Instance.HasCost(data.info.Upgrade_Price_Type, needCoin))
            {
                if (mode > 1)
                {
                    DataManager.Instance.UseCost(data.info.Upgrade_Price_Type, needCoin);
                    return;
                }

                count = data.GetAvailableLevel(DataManager.Instance.GetCurrentCost(data.info.Upgrade_Price_Type), count);
                needCoin = count > 0 ? data.GetNeedCoin(count) : 0d;
            }
        }

        if (count <= 0)
        {
            DataManager.Instance.UseCost(data.info.Upgrade_Price_Type, data.GetNeedCoin());
            return;
        }

        // A zero highFormerQuan marks a new logging run. The starting balance and id are taken
        // from the first spending click, and highUsedQuan is cleared here and not in the Complete
        // method.
        if (highFormerQuan == 0d)
        {
            highFormerQuan = DataManager.Instance.GetCurrentCost(data.info.Upgrade_Price_Type);
            highUsedQuan = 0d;
            highAfterLevel = 0;
            highId = data.id;
        }

        bool ok = DataManager.Instance.UseCost(data.info.Upgrade_Price_Type, needCoin);
        if (ok)
        {
            // Added only after a successful spend, so used_quan counts only charges that went
            // through. With clicks costing 40 and 60, it reports 100.
            highUsedQuan += needCoin;

            ((GrowthLevelupHighListItem)levelupHighList.GetItem(data)).LevelupEffect();

            DataManager.Instance.GrowthHighLevelup(data.info.Passive_Skill, count);

            var datas = DataManager.Instance.GetGrowthHighDatas();
            // Only the clicked row is redrawn, because this predicate has no unlock-dependency
            // check.
            if (!levelupHighList.TryRefreshStableItems(
                datas,
                (a, b) => a != null && b != null && a.id == b.id,
                (row) => row.id == data.id))
            {
                UpdateHighLevelup();
            }

            // 뒤로가기 했을때 로그찍기 위해 변수에 적용시켜줌
            var highDatas = DataManager.Instance.GetTable<User.GrowthHighData>("GrowthHighData");
            highAfterLevel = highDatas.GetLevel(data.info.HighStatGrowTable_Id);
        }
    }

    /// <summary>
    /// Emits one log_char_up event per tracking run, then reopens tracking by zeroing
    /// highFormerQuan.
    /// </summary>
    public void GrowthHighLevelClickComplete()
    {
        // Nothing was spent since the last log.
        if (highFormerQuan == 0d)
        {
            return;
        }

        // keep_quan is read after the spends, so former_quan minus used_quan should match it
        // unless the balance changed elsewhere.
        var heroUsedType = DataManager.Instance.GetCostIdx(CostType.AvatarMTL).ToString();
        var heroFormer = highFormerQuan.ToString();
        var heroUsed = highUsedQuan.ToString();
        var heroKeep = DataManager.Instance.GetCurrentCost(CostType.AvatarMTL).ToString();
        var heroAfter = DataManager.Instance.GetTable<User.GrowthHighData>("GrowthHighData").GetLevel(highId).ToString();

        Debug.Log("log_char_up    \nidx : " + highId.ToString() +
                "\nused_type : " + heroUsedType +
                "\nformer_quan : " + heroFormer +
                "\nused_quan : " + heroUsed +
                "\nkeep_quan : " + heroKeep +
                "\nafter_lv : " + heroAfter);

        FirebaseManager.Instance.Log("log_char_up",
                new FirebaseManager.LogParam("idx", highId.ToString()),
                new FirebaseManager.LogParam("used_type", heroUsedType),
                new FirebaseManager.LogParam("former_quan", heroFormer),
                new FirebaseManager.LogParam("used_quan", heroUsed),
                new FirebaseManager.LogParam("keep_quan", heroKeep),
                new FirebaseManager.LogParam("after_lv", heroAfter));

        highFormerQuan = 0d;
    }

    //-----------------------------------------
    // Upgrade
    //-----------------------------------------
    [Header("Upgrade")]
    [SerializeField]
    CostItem upgradeCostItem;
    [SerializeField]
    CostItem resetCostItem;
    [SerializeField]
    GrowthUpgradeList upgradeList;

    void UpdateUpgrade()
    {
        var datas = DataManager.Instance.GetGrowthUpgradeDatas();

        if(datas.Count > 0)
        {
            upgradeCostItem.Set(datas[0].info.StatGrow_Price_Type);
        }

        // The reset cost display is always Gem, separate from the upgrade price type of the rows.
        resetCostItem.Set(CostType.Gem);
        upgradeList.SetMultiplier(CurrentMultiplier);
        upgradeList.UpdateList(datas);
    }

    void GrowthUpgradeClick(GrowthUpgradeList.Data data, int count)
    {
        // One entry point for x1 / x10 / x100 / max; mirrors GrowthLevelClick.
        var mode = CurrentMultiplier;
        if (ListMultiplierMode.IsMax(mode))
        {
            var maxRow = upgradeList.GetItem(data) as GrowthUpgradeListItem;
            if (maxRow == null)
            {
                return;
            }

            int max;
            double needCoin;
            // On this max path, ApplyUpgrade charges the total from the row rather than
            // recomputing it from data.
            max = maxRow.ResolveMaxPurchase(out needCoin);
            if (max <= 0 || !DataManager.Instance.HasCost(data.info.StatGrow_Price_Type, needCoin))
            {
                if (!DataManager.Instance.HasCost(data.info.StatGrow_Price_Type, needCoin))
                {
                    DataManager.Instance.UseCost(data.info.StatGrow_Price_Type, needCoin);
                }
                return;
            }

            ApplyUpgrade(data, max, needCoin);
            return;
        }

        if (mode > 1)
        {
            count = mode;
        }

        // The cap comes from GetMaxStatLevelStep() rather than a fixed Max_Stat_Level_Count field,
        // so the reachable level depends on the data's own step logic.
        if (data.GetMaxStatLevelStep() - data.level < count)
        {
            count = data.GetMaxStatLevelStep() - data.level;
        }

        if (count <= 0)
        {
            return;
        }

        if (count > 0 && !DataManager.Instance.HasCost(data.info.StatGrow_Price_Type, data.GetNeedCoin(count)))
        {
            if (mode > 1)
            {
                DataManager.Instance.UseCost(data.info.StatGrow_Price_Type, data.GetNeedCoin(count));
                return;
            }

            // A single tap buys as many levels as the balance covers at the flat
            // StatGrow_Price_Value. With a balance of 250 and a price of 100, that is floor(2.5) =
            // 2. The balance goes through float here.
            count = Mathf.FloorToInt((float)DataManager.Instance.GetCurrentCost(data.info.StatGrow_Price_Type) / data.info.StatGrow_Price_Value);
        }

        if (count <= 0)
        {
            DataManager.Instance.UseCost(data.info.StatGrow_Price_Type, data.info.StatGrow_Price_Value);
            return;
        }

        ApplyUpgrade(data, count, data.GetNeedCoin(count));
    }

    /// <summary>
    /// Shared by the max and counted paths. Levels, row refresh and the upgrade alert change only
    /// when UseCost succeeds.
    /// </summary>
    void ApplyUpgrade(GrowthUpgradeList.Data data, int count, double needCoin)
    {
        bool ok = DataManager.Instance.UseCost(data.info.StatGrow_Price_Type, needCoin);
        if (ok)
        {
            ((GrowthUpgradeListItem)upgradeList.GetItem(data)).LevelupEffect();

            DataManager.Instance.GrowthUpgradeLevelup(data.info.Passive_Skill, count);

            var datas = DataManager.Instance.GetGrowthUpgradeDatas();
            if (!upgradeList.TryRefreshStableItems(
                datas,
                (a, b) => a != null && b != null && a.id == b.id,
                (row) => row.id == data.id))
            {
                UpdateUpgrade();
            }

            // The alert is refreshed here because ApplyUpgrade does not go through Refresh.
            alertUpgrade.SetActive(AlertManager.Instance.IsGrowthUpgradeAlert());
        }
    }

    public void ClickUpgradeReset()
    {
        var datas = DataManager.Instance.GetGrowthUpgradeDatas();
        // Sums the stat spent across all upgrade rows. Only a positive total opens the reset
        // confirmation popup, otherwise a "nothing to reset" notice is shown.
        var value = datas.Sum(x => x.GetAllConsumeStat());
        if (value > 0)
        {
            PopupManager.Instance.Open<PopupCheckUpgradeReset>();
        }
        else
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/LevelStatGrow/Not_Reset"));
        }
    }

    //-----------------------------------------
    // Rune
    //-----------------------------------------
    [Header("Rune")]
    [SerializeField]
    GrowthRuneList runeList;

    void UpdateRune()
    {
        var datas = DataManager.Instance.GetGrowthRuneDatas();

        runeList.UpdateList(datas);
    }

    void GrowthRuneClick(GrowthRuneList.Data data)
    {
        // Max-level rows show a notice and spend nothing.
        if (data.level >= data.info.Treasure_Max_Level)
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Growth/Treasure/Max_Level_Achieve"));
            return;
        }

        // Each click spends exactly 1 of the rune type in TreasureTable_Price_Id and raises one
        // level.
        bool ok = DataManager.Instance.UseRune(data.info.TreasureTable_Price_Id, 1d);
        if (ok)
        {
            ((GrowthRuneListItem)runeList.GetItem(data)).LevelupEffect();

            DataManager.Instance.GrowthRuneLevelup(data);
            // Runes rebuild the whole list instead of refreshing only stable rows.
            UpdateRune();
            alertRune.SetActive(AlertManager.Instance.IsGrowthRuneAlert());
        }
    }
        
    //-----------------------------------------
    // Option
    //-----------------------------------------
    [Header("Option")]
    [SerializeField]
    CostItem optionCostItem;
    [SerializeField]
    GrowthOptionList optionList;
    [SerializeField]
    TabButtonParent optionTab;
    [SerializeField]
    ButtonUtil optionButton;

    double beforeGachaCost = 0d;
    double usedGachaCost = 0d;
    int gachaCount = 0;

    /// <summary>
    /// Cached by UpdateOption and read by ClickOption and Gacha. It only reflects the current
    /// preset after UpdateOption has run.
    /// </summary>
    List<GrowthOptionList.Data> optionDatas = new List<GrowthOptionList.Data>();

    void UpdateOption() {
        // ClickSkip only moves the highlight. A full Click would run the handler that calls
        // ChangeOptionPreset and UpdateOption again.
        optionTab.ClickSkip(DataManager.Instance.CurrentOptionPreset());
        optionDatas = DataManager.Instance.GetOptionDatas(DataManager.Instance.CurrentOptionPreset());
        optionList.UpdateList(optionDatas);

        var lockCount = optionDatas.Where(x => x.isLock).Count();
        var cost = new CostItem.Data();
        cost.type = CostItem.Type.COST;
        cost.costType = CostType.AvatarMTL;
        // The price depends on how many slots are locked. With 2 locked slots, the key is
        // Job_Possesion_Gacha_Price_Value_2.
        cost.amount = DataManager.Instance.GetConstValue(string.Format("Job_Possesion_Gacha_Price_Value_{0}", lockCount));
        optionButton.SetCost(cost);

        if (optionDatas.Count > 0)
        {
            Debug.Log("UpdateOption " + optionDatas[0].isClose.ToString());
            // 접힌 상태로 터치시 아무것도 뜨지 않음.
            if (optionDatas[0].isClose)
            {
                optionButton.Disable();
            }
            else
            {
                Debug.Log("UpdateOption " + optionDatas.Exists(x => !x.isLock && !x.isClose).ToString());
                if (optionDatas.Exists(x => !x.isLock && !x.isClose))
                {
                    Debug.Log("DataManager.Instance.HasCost(optionCost.costType, optionCost.amount) : " + DataManager.Instance.HasCost(cost.costType, cost.amount).ToString());
                    if (DataManager.Instance.HasCost(cost.costType, cost.amount))
                    {
                        optionButton.Enable();
                    }
                    else
                    {
                        optionButton.Disable();
                    }
                }
                else
                {
                    optionButton.Disable();                    
                }
            }
        }
    }

    void GrowthOptionClick(GrowthOptionList.Data data)
    {
        // 스탯 포인트가 0이면 아무것도 없는 슬롯
        if(data.stat == Stat.None)
        {
            return;
        }

        // The local flag is flipped before LockOption persists it by preset and slot index.
        // UpdateOption then reloads optionDatas from DataManager.
        data.isLock = !data.isLock;
        DataManager.Instance.LockOption(DataManager.Instance.CurrentOptionPreset(), data.idx);
        UpdateOption();
    }

    public void ClickOption()
    {
        // Any unlocked slot of grade 5 or more asks for confirmation first, and Gacha runs only if
        // the player confirms.
        if (optionDatas.Exists(x => x.grade >= 5 && !x.isLock))
        {
            PopupManager.Instance.Message(TextManager.Get("Popup/Job_Possesion/OptionChange/Desc/Grade_Check"), true, delegate (bool isConfirm) {
                if (isConfirm)
                {
                    Gacha();
                }
            });
        }
        else if (optionDatas.Exists(x => !x.isLock && !x.isClose))
        {
            Gacha();
        }
        else
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Growth/Job_Possesion/Slot_Lock"));
        }
    }

    void Gacha()
    {
        // The cost is recomputed from the cached lock count with the same key as the button label,
        // so the charge matches what UpdateOption showed.
        var lockCount = optionDatas.Where(x => x.isLock).Count();
        var cost = DataManager.Instance.GetConstValue(string.Format("Job_Possesion_Gacha_Price_Value_{0}", lockCount));

        // A zero usedGachaCost starts a new logging run, so beforeGachaCost is captured only
        // before the first successful reroll of the run.
        if (usedGachaCost == 0d)
        {
            beforeGachaCost = DataManager.Instance.GetCurrentCost(CostType.AvatarMTL);
        }

        if (DataManager.Instance.UseCost(CostType.AvatarMTL, cost))
        {
            usedGachaCost += cost;
            gachaCount++;

            // The reroll runs only after the cost is paid. UpdateOption then refreshes the slots,
            // the price and the button state.
            DataManager.Instance.GachaOption();
            UpdateOption();
        }
    }

    public void CompleteGacha()
    {
        // The event is logged only if a reroll succeeded. The counters are reset either way so the
        // next run starts clean.
        if (usedGachaCost > 0d)
        {
            FirebaseManager.Instance.Log("log_awake_change",
                                         new FirebaseManager.LogParam("slot", DataManager.Instance.CurrentOptionPreset().ToString()),
                                         new FirebaseManager.LogParam("count", gachaCount.ToString()),
                                         new FirebaseManager.LogParam("used_type", DataManager.Instance.GetCostIdx(CostType.AvatarMTL).ToString()),
                                         new FirebaseManager.LogParam("former_quan", beforeGachaCost.ToString()),
                                         new FirebaseManager.LogParam("used_quan", usedGachaCost.ToString()),
                                         new FirebaseManager.LogParam("keep_quan", DataManager.Instance.GetCurrentCost(CostType.AvatarMTL).ToString()));

        }

        gachaCount = 0;
        usedGachaCost = 0d;
        beforeGachaCost = 0d;

        DataManager.Instance.CompleteLevelup();
        var optionData = DataManager.Instance.GetTable<User.GrowthOptionData>("JobData");
        var playerData = DataManager.Instance.GetTable<User.PlayerData>("PlayerData");
        // Copies the currently selected preset from the JobData table into player data before
        // saving.
        playerData.SetOptionData(optionData.Preset[optionData.PresetNumber]);
        playerData.SaveData(false, true);
    }

    public void ClickLockOption()
    {
        // The const holds the guide mission that unlocks this feature. Its id is shown in the lock
        // message.
        var guideMissionId = (int)DataManager.Instance.GetConstValue("JobPossesion_Unlock_GuideMission");
        PopupManager.Instance.SimpleMessage($"Clear Guide Quest {guideMissionId}");
    }

    public void ClickOptionRate()
    {
        // Opens the popup listing option rates.
        PopupManager.Instance.Open<PopupOptionRate>();
    }
}
