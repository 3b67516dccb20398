/*
 * Drives the skill popup's four tabs: active, passive, skill bonus and skill production. The first
 * Open runs Initialize, which registers handlers on the tab bars and lists and then clicks the
 * default tab; later opens call Refresh directly. Refresh rebuilds the data of the shown tab and
 * keeps the selected skill by id. RefreshAfterLevelup instead updates rows in place when all the
 * lists still hold the same items. currentDatas and currentSelectData, set by these refreshes, are
 * read by the next/previous helpers and by the equip and unequip actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
///  200_UI_메인(스킬_상단)
/// </summary>
public class MainPopupSkill : MainPopup
{
    [SerializeField]
    TabButtonParent tab;
    [SerializeField]
    GameObject[] tabObjs;
    /// <summary>
    /// Main tab index: 0 active, 1 passive, 2 bonus, 3 production.
    /// </summary>
    int currentTab;

    [SerializeField]
    GameObject activeSkillSetObj;

    [SerializeField]
    GameObject activeAlert;
    [SerializeField]
    GameObject passiveAlert;
    [SerializeField]
    GameObject bonusAlert;
    [SerializeField]
    GameObject produceAlert;
    /// <summary>
    /// Skill set number last applied; a set-tab click made outside the active tab is reverted to
    /// this value.
    /// </summary>
    int currentActiveSetTab;

    [Header("Active")]
    [SerializeField]
    MainPopupSkillDetail activeDetail;
    [SerializeField]
    SkillList activeList;
    [SerializeField]
    TabButtonParent activeSetTab;
    [SerializeField]
    SkillList activeSetList;
    [SerializeField]
    GameObject skillSetEquipObj;
    [SerializeField]
    SkillList skillSetEquipList;

    [Header("Passive")]
    [SerializeField]
    MainPopupSkillDetail passiveDetail;
    [SerializeField]
    SkillList passiveList;

    [Header("Bonus")]
    [SerializeField]
    SkillBonusList bonusList;

    [Header("Produce")]
    [SerializeField]
    CostItem produceCostItem;
    [SerializeField]
    SkillProduceList produceList;
    
    /// <summary>
    /// Sorted skills of the shown active or passive tab; the next/previous helpers walk this list.
    /// </summary>
    List<SkillList.Data> currentDatas;

    /// <summary>
    /// Skill shown in the detail panel. Equip and unequip act on it, and Refresh re-points it to
    /// the rebuilt object with the same id.
    /// </summary>
    SkillList.Data currentSelectData;

    bool initDefault = false;
    /// <summary>
    /// All handlers are registered before the tab.Click at the end, so the default tab is clicked
    /// with every handler in place.
    /// </summary>
    private void Initialize()
    {
        tab.SetClickEvent((x) =>
        {
            // Shows only the panel whose index matches the clicked tab.
            for (int i = 0; i < tabObjs.Length; i++)
            {
                tabObjs[i].SetActive(x == i);
            }
            currentTab = x;
            Refresh();
        });
        activeSetTab.SetClickEvent((x) =>
        {
            // Skill sets can only be switched from the active tab. Elsewhere the set tab is put
            // back on currentActiveSetTab and a notice is shown.
            if(currentTab != 0)
            {
                activeSetTab.ClickSkip(currentActiveSetTab);
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Skill/Passive/Impossible/Slot_Select"));
                return;
            }

            currentActiveSetTab = x;
            // The chosen set is stored for normal battles. The battle character and the main UI
            // skill set are then updated to match.
            Singleton<DataManager>.Instance.SetSkillSetNum(BattleManager.Type.Normal, x);
            Refresh();
            Singleton<BattleManager>.Instance.UpdatePlayerCharacterSkill();
            Singleton<UIManager>.Instance.UpdateSkillSet();
        });

        skillSetEquipList.SetEvent((x) =>
        {
            skillSetEquipObj.SetActive(false);
            // Equips the selected skill into the slot whose idx was clicked, then rebuilds
            // everything that shows the set.
            Singleton<DataManager>.Instance.EquipActiveSkill(currentSelectData.id, x.idx);

            Refresh();
            Singleton<BattleManager>.Instance.UpdatePlayerCharacterSkill();
            Singleton<UIManager>.Instance.UpdateSkillSet();
        });
        activeList.SetEvent((x) =>
        {
            currentSelectData = x;
            activeDetail.SetData(x);
            Singleton<UIManager>.Instance.UpdateGuideMission();

            // Refresh runs only when a new-skill flag was actually cleared, so a plain selection
            // does not rebuild the list.
            if (Singleton<DataManager>.Instance.IsNewSkill(x.id))
            {
                Singleton<DataManager>.Instance.DeleteNewSkill(x.id);
                Refresh();
            }
        });
        passiveList.SetEvent((x) =>
        {
            currentSelectData = x;
            passiveDetail.SetData(x);

            if (Singleton<DataManager>.Instance.IsNewSkill(x.id))
            {
                Singleton<DataManager>.Instance.DeleteNewSkill(x.id);
                Refresh();
            }
        });

        // Picks the starting tab from the Skill row of the ContentsLock chart marked Default;
        // SingleOrDefault throws if several rows are marked.
        switch (Singleton<DataManager>.Instance.GetChart<Chart.ContentsLockTable>("ContentsLock").rows.Where(x => x.Category == Chart.ContentsCategory.Skill).SingleOrDefault(x => x.Default).Sub_Category)
        {
            case Chart.ContentsSubCategory.Active:
                currentTab = 0;
                break;

            case Chart.ContentsSubCategory.Passive:
                currentTab = 1;
                break;

            case Chart.ContentsSubCategory.SkillBonus:
                currentTab = 2;
                break;

            case Chart.ContentsSubCategory.Skill_Produce:
                currentTab = 3;
                break;
        }

        tab.Click(currentTab);
    }
    public void Start()
    {
    }
    public void ClickTab(int idx)
    {
        tab.Click(idx);
    }
    public int CurrentTab()
    {
        return currentTab;
    }
    public SkillList.Data GetCurrentSkill()
    {
        return currentSelectData;
    }
    public void ScrollToActiveSkill(int idx)
    {
        activeList.ScrollToItem(idx);
    }
    public override void Open()
    {
        base.Open();

        // Initialize runs once and ends by clicking the default tab, so only later opens call
        // Refresh here.
        if (!initDefault)
        {
            initDefault = true;
            Initialize();
        }
        else
        {
            Refresh();
        }
    }
    public void RefreshSkillSet()
    {
        Singleton<DataManager>.Instance.GetSkillSet();

        // Keeps currentActiveSetTab and the set tab bar in step with the stored set number. The
        // set list and the equip picker both receive the same slot data.
        int idx = Singleton<DataManager>.Instance.GetSkillSetNum();
        currentActiveSetTab = idx;
        activeSetTab.ClickSkip(idx);

        var datas = Singleton<DataManager>.Instance.GetCurrentSkillDatas(idx);
        activeSetList.UpdateList(datas);
        skillSetEquipList.UpdateList(datas);
    }
    public override void Refresh()
    {
        base.Refresh();

        var temp = Singleton<DataManager>.Instance.GetSkillListDatas();

        switch (currentTab)
        {
            case 0:
                currentDatas = temp.Where(x => x.limitInfo.Skill_Type == Chart.SkillType.Active).ToList();
                // Sorts ascending by Sort_Index: 3 against 5 returns -1, 5 against 3 returns 1,
                // and equal values return 0.
                currentDatas.Sort((a, b) => { return a.limitInfo.Sort_Index >= b.limitInfo.Sort_Index ? (a.limitInfo.Sort_Index <= b.limitInfo.Sort_Index ? 0 : 1) : -1; }); // 기본형 정렬

                RefreshSkillSet();
                activeList.UpdateList(currentDatas);

                // The rebuilt list holds new objects, so the selection is carried over by id.
                // Otherwise the first skill is taken, which needs at least one skill of this type.
                if (currentSelectData != null && currentDatas.Exists(x => x.id == currentSelectData.id))
                {
                    currentSelectData = currentDatas.SingleOrDefault(x => x.id == currentSelectData.id);
                    var idx = currentDatas.IndexOf(currentSelectData);
                    activeList.Focus(idx);
                }
                else
                {
                    currentSelectData = currentDatas[0];
                    activeList.Focus(0);
                }

                activeDetail.SetData(currentSelectData);
                activeSkillSetObj.SetActive(true);
                break;

            case 1:
                currentDatas = temp.Where(x => x.limitInfo.Skill_Type == Chart.SkillType.Passive).ToList();
                currentDatas.Sort((a, b) => { return a.limitInfo.Sort_Index >= b.limitInfo.Sort_Index ? (a.limitInfo.Sort_Index <= b.limitInfo.Sort_Index ? 0 : 1) : -1; }); // 기본형 정렬

                // The passive tab also refreshes the skill set and keeps the set panel visible.
                RefreshSkillSet();
                passiveList.UpdateList(currentDatas);

                if (currentSelectData != null && currentDatas.Exists(x => x.id == currentSelectData.id))
                {
                    currentSelectData = currentDatas.SingleOrDefault(x => x.id == currentSelectData.id);
                    var idx = currentDatas.IndexOf(currentSelectData);
                    passiveList.Focus(idx);
                }
                else
                {
                    currentSelectData = currentDatas[0];
                    passiveList.Focus(0);
                }

                passiveDetail.SetData(currentSelectData);
                activeSkillSetObj.SetActive(true);
                break;

            case 2:
                var bonuses = Singleton<DataManager>.Instance.GetSkillBonusListData();
                bonusList.UpdateList(bonuses);
                // The bonus and production tabs hide the skill set panel and leave currentDatas
                // and the selection unchanged.
                activeSkillSetObj.SetActive(false);
                break;

            case 3:
                produceCostItem.Set(Chart.CostType.SkillProduceMTL);
                produceList.UpdateList(Singleton<DataManager>.Instance.GetSkillProduceListData());
                activeSkillSetObj.SetActive(false);
                break;

        }

        RefreshAlerts();
    }

    public void RefreshAfterLevelup(SkillList.Data changed)
    {
        // Falls back to a full Refresh when there is no changed skill, the tab is neither active
        // nor passive, or nothing is selected.
        if (changed == null || ((currentTab != 0 && currentTab != 1) || currentSelectData == null))
        {
            Refresh();
            return;
        }

        var type = currentTab == 0 ? Chart.SkillType.Active : Chart.SkillType.Passive;
        var datas = Singleton<DataManager>.Instance.GetSkillListDatas()
            .Where(x => x.limitInfo.Skill_Type == type)
            .ToList();
        // Uses the same ascending Sort_Index order as Refresh, so the stability checks compare
        // against the order already on screen.
        datas.Sort((a, b) => { return a.limitInfo.Sort_Index.CompareTo(b.limitInfo.Sort_Index); });

        int setIdx = Singleton<DataManager>.Instance.GetSkillSetNum();
        var setDatas = Singleton<DataManager>.Instance.GetCurrentSkillDatas(setIdx);
        var skillList = currentTab == 0 ? activeList : passiveList;
        // Two rows count as the same when both id and idx match.
        Func<SkillList.Data, SkillList.Data, bool> sameSkill = (a, b) => a != null && b != null && a.id == b.id && a.idx == b.idx;
        // A full Refresh is forced by any of these: a new set number, a changed item lineup in the
        // skill list, set list or equip picker, or the selected skill no longer being present.
        if (setIdx != currentActiveSetTab
            || !skillList.HasStableItems(datas, sameSkill)
            || !activeSetList.HasStableItems(setDatas, sameSkill)
            || !skillSetEquipList.HasStableItems(setDatas, sameSkill)
            || !datas.Exists(x => x.id == currentSelectData.id))
        {
            Refresh();
            return;
        }

        // Only the base refresh runs here; each list then updates just the rows whose id matches
        // the changed skill.
        base.Refresh();
        Predicate<SkillList.Data> sameChanged = (row) => row.id == changed.id;
        skillList.TryRefreshStableItems(datas, sameSkill, sameChanged);
        activeSetList.TryRefreshStableItems(setDatas, sameSkill, sameChanged);
        skillSetEquipList.TryRefreshStableItems(setDatas, sameSkill, sameChanged);
        currentDatas = datas;
        // Re-points the selection at the fresh object with the same id; the Exists check above
        // guarantees it is present.
        currentSelectData = datas.Single(x => x.id == currentSelectData.id);
        if (currentTab == 0)
            activeDetail.SetData(currentSelectData);
        else
            passiveDetail.SetData(currentSelectData);
        RefreshAlerts();
    }

    private void RefreshAlerts()
    {
        activeAlert.SetActive(Singleton<AlertManager>.Instance.IsSkillActiveAlert());
        passiveAlert.SetActive(Singleton<AlertManager>.Instance.IsSkillPassiveAlert());
        bonusAlert.SetActive(Singleton<AlertManager>.Instance.IsSkillBonusAlert());
        produceAlert.SetActive(Singleton<AlertManager>.Instance.IsSkillProduceAlert());
    }

    // 액티브 스킬 슬롯 변경
    public void ClickEquip()
    {
        skillSetEquipObj.SetActive(true);
        // The guide mission update runs only when a UIManager instance exists.
        if (Singleton<UIManager>.HasInstance)
        {
            Singleton<UIManager>.Instance.UpdateGuideMission();
        }
    }

    public void CloseSkillSetEuqipObj()
    {
        skillSetEquipObj.SetActive(false);
        if (Singleton<UIManager>.HasInstance)
        {
            Singleton<UIManager>.Instance.UpdateGuideMission();
        }
    }

    public void ClickUnEquip()
    {
        // Removes the selected skill from its slot, then rebuilds the popup and the main UI skill
        // set.
        Singleton<DataManager>.Instance.UnEquipActiveSkill(currentSelectData.id);

        Refresh();
        Singleton<UIManager>.Instance.UpdateSkillSet();
    }
    // 다음/이전 데이터 가져오기
    public SkillList.Data GetLevelupSkillData(SkillList.Data data, bool right)
    {
        // Cycles through owned skills below Max_Level and wraps at both ends; with three entries,
        // moving right from index 2 returns index 0. Array.IndexOf gives -1 when data is not in
        // the list, so right then yields the first entry and left the last.
        var allData = currentDatas.Where(x => x.level > 0 && x.level < x.limitInfo.Max_Level);

        if (allData.Count() == 0)
        {
            return data;
        }
        else
        {
            var arr = allData.ToArray();

            var idx = System.Array.IndexOf(arr, data);

            if (right)
            {
                idx++;
                if (idx >= arr.Length)
                {
                    idx = 0;
                }
            }
            else
            {
                idx--;
                if (idx < 0)
                {
                    idx = arr.Length - 1;
                }
            }

            return arr[idx];
        }
    }

    // 다음/이전 데이터 가져오기
    public SkillList.Data GetLimitSkillData(SkillList.Data data, bool right)
    {
        // Same wrap-around walk as GetLevelupSkillData, but over owned skills at or above
        // Max_Level.
        var allData = currentDatas.Where(x => x.level > 0 && x.level >= x.limitInfo.Max_Level);

        if (allData.Count() == 0)
        {
            return data;
        }
        else
        {
            var arr = allData.ToArray();

            var idx = System.Array.IndexOf(arr, data);

            if (right)
            {
                idx++;
                if (idx >= arr.Length)
                {
                    idx = 0;
                }
            }
            else
            {
                idx--;
                if (idx < 0)
                {
                    idx = arr.Length - 1;
                }
            }

            return arr[idx];
        }
    }

    public SkillList.Data GetBreakSkillData(SkillList.Data data, bool right = false)
    {
        // Walks skills with a positive count. right defaults to false, so a call without it steps
        // backward.
        var all_data = currentDatas.Where(x => x.count > 0);

        if (all_data.Count() == 0)
        {
            return data;
        }
        else
        {
            var arr = all_data.ToArray();

            var idx = System.Array.IndexOf(arr, data);

            if (right)
            {
                idx++;
                if (idx >= arr.Length)
                {
                    idx = 0;
                }
            }
            else
            {
                idx--;
                if (idx < 0)
                {
                    idx = arr.Length - 1;
                }
            }

            return arr[idx];
        }
    }

    /// <summary>
    /// Unlike the Get methods, this does not wrap: it is true only if a neighbour exists in that
    /// direction. For data not in the list (idx -1), right returns true and left returns false.
    /// </summary>
    public bool HasLevelupSkillData(SkillList.Data data, bool right)
    {
        var all_data = currentDatas.Where(x => x.level > 0 && x.level < x.limitInfo.Max_Level);

        if (all_data.Count() == 0)
        {
            return false;
        }
        else
        {
            var arr = all_data.ToArray();

            var idx = System.Array.IndexOf(arr, data);

            if (right)
            {
                return idx < arr.Length - 1;
            }
            else
            {
                return idx > 0;
            }
        }
    }

    public bool HasLimitSkillData(SkillList.Data data, bool right)
    {
        // Same neighbour test, over owned skills at or above Max_Level.
        var all_data = currentDatas.Where(x => x.level > 0 && x.level >= x.limitInfo.Max_Level);


        if (all_data.Count() == 0)
        {
            return false;
        }
        else
        {
            var arr = all_data.ToArray();

            var idx = System.Array.IndexOf(arr, data);

            if (right)
            {
                return idx < arr.Length - 1;
            }
            else
            {
                return idx > 0;
            }
        }
    }

    public bool HasBreakSkillData(SkillList.Data data, bool right)
    {
        // Same neighbour test, over skills with a positive count.
        var all_data = currentDatas.Where(x => x.count > 0);


        if (all_data.Count() == 0)
        {
            return false;
        }
        else
        {
            var arr = all_data.ToArray();

            var idx = System.Array.IndexOf(arr, data);

            if (right)
            {
                return idx < arr.Length - 1;
            }
            else
            {
                return idx > 0;
            }
        }
    }

    public void ClickSkillBonusTip()
    {
        // Opens a tooltip whose title and description come from the skill bonus text keys.
        Singleton<PopupManager>.Instance.Open<PopupTip>(x =>
        {
            x.SetData(TextManager.Get("Popup/Tooltip/SkillBonus/Title"), TextManager.Get("Popup/Tooltip/SkillBonus/Desc"));
        });
    }
    public void ClickSkillProduceTip()
    {
        // Same tooltip popup, filled from the skill production text keys.
        Singleton<PopupManager>.Instance.Open<PopupTip>(x =>
        {
            x.SetData(TextManager.Get("Popup/Tooltip/SkillProduce/Title"), TextManager.Get("Popup/Tooltip/SkillProduce/Desc"));
        });
    }
    public void ClickSkillProduceItem(SkillProduceList.Data data)
    {
    }
}
