/*
 * Lets the player combine costume items of one part into a randomly rolled result costume, either
 * five at a time through slots or in bulk across grades. SetData loads the owned costume list for
 * the part and empties the five slots. Clicking the list moves an item into a slot and lowers its
 * count in costumeDatas so the list shows what remains; clicking a slot puts it back. The All view
 * keeps its own selection, filled per grade by toggles, and ClickComposeAll turns each grade's
 * total supply into batches of five. Both paths roll a result grade from the CostumeCombine chart,
 * pick a costume id from a cached pool, consume materials and log the exchange.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PopupCostumeCompose : Popup
{
    /// <summary>
    /// The compose slots, five after SetData. They all hold items of currentGrade, and a null entry
    /// is an empty slot.
    /// </summary>
    private CostumeList.Data[] currentComposeDatas;
    /// <summary>
    /// The costume part being combined. Every chart lookup below filters on it together with a
    /// grade.
    /// </summary>
    private Chart.CostumeParts type;
    /// <summary>
    /// The grade shared by the slotted materials. It is not reset when the slots empty, so the
    /// result preview keeps showing the last grade used.
    /// </summary>
    private int currentGrade;
    /// <summary>
    /// Chooses between Pay_Percent, which costs Pay_Count, and the free Grade_Percent roll for
    /// single compose.
    /// </summary>
    private bool isRateUp = false;
    /// <summary>
    /// The same choice for the All view, read by ClickComposeAll and UpdateRateupAllCost.
    /// </summary>
    private bool isRateUpAll = false;

    [SerializeField] private CostItem currentCost;

    [Header("Top")]
    [SerializeField] private Image resultFrame;
    [SerializeField] private Image resultIcon;
    [SerializeField] private Sprite weaponSprite;
    [SerializeField] private Sprite headSprite;
    [SerializeField] private Sprite bodySprite;
    [SerializeField] private Text descText;

    [SerializeField] private CostumeList currentComposeList;
    [SerializeField] private GameObject composeDisable;

    [SerializeField] private ToggleButton rateUpToggle;
    [SerializeField] private CostItem rateUpCost;


    [SerializeField] private GameObject listObj;
    [SerializeField] private CostumeList costumeList;
    [SerializeField] private ButtonUtil composeButton;

    [Header("All")]
    [SerializeField] private GameObject allObj;
    [SerializeField] private ToggleButton toggleButton1;
    [SerializeField] private ToggleButton toggleButton2;
    [SerializeField] private ToggleButton toggleButton3;
    [SerializeField] private ToggleButton toggleButton4;
    [SerializeField] private ToggleButton toggleButton5;

    [SerializeField] private ToggleButton rateUpToggleAll;
    [SerializeField] private CostItem rateUpCostAll;

    [SerializeField] private GameObject listAllObj;
    [SerializeField] private CostumeList costumeListAll;

    /// <summary>
    /// CostumeCombine rows, one per (Costume_Type, Grade) recipe. The lookups use SingleOrDefault,
    /// which throws if a pair appears twice.
    /// </summary>
    private Chart.CostumeCombineTable table;


    private bool isInit = false;
    protected override void Init()
    {
        // The guard lets SetData call Init every time while event handlers are still registered
        // only once.
        if (isInit) return;
        isInit = true;

        table = Singleton<DataManager>.Instance.GetChart<Chart.CostumeCombineTable>("CostumeCombine");

        costumeList.SetEvent(ClickCostumeListItem);
        costumeListAll.SetEvent(ClickCostumeListItemAll);

        currentComposeList.SetEvent(ClickCurrentComposeListItem);

        currentCost.Set(Chart.CostType.Gem);

        rateUpToggle.AddEvent(ClickToggleRateUp);
        rateUpToggleAll.AddEvent(ToggleRateUpAll);

        toggleButton1.AddEvent(ToggleGrade1);
        toggleButton2.AddEvent(ToggleGrade2);
        toggleButton3.AddEvent(ToggleGrade3);
        toggleButton4.AddEvent(ToggleGrade4);
        toggleButton5.AddEvent(ToggleGrade5);

        // Starts in the single-slot view with the All panel hidden.
        ClosseAll();
    }

    public override void Open()
    {
        base.Open();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();
        RefreshKeepingSelection();
    }

    void RefreshKeepingSelection()
    {
        // The keep-selection path runs if either view holds state worth keeping; otherwise a plain
        // SetData reset is enough.
        bool hasComposeSelection = currentComposeDatas != null && currentComposeDatas.Any(x => x != null);
        bool isAllSceneVisible = allObj != null && allObj.activeSelf;

        if (!hasComposeSelection && !isAllSceneVisible)
        {
            SetData(type);
            return;
        }

        // Selections are saved as ids because the data objects are replaced below, and empty slots
        // are saved as 0.
        int[] selectedComposeIDs = currentComposeDatas != null
            ? currentComposeDatas.Select(x => (x != null) ? x.id : 0).ToArray()
            : new int[0];

        HashSet<int> selectedAllIDs = new HashSet<int>(
            currentComposeAllDatas.Select(x => x.id));

        // Fresh counts arrive without the slot reservations, so those are applied again below.
        costumeDatas = Singleton<DataManager>.Instance.GetCostumeListDatas(type, true);

        Dictionary<int, CostumeList.Data> dataLookup = new Dictionary<int, CostumeList.Data>();
        foreach (CostumeList.Data d in costumeDatas)
        {
            // The first entry wins for a repeated id, so each id maps to one shared object whose
            // count the slots draw from.
            if (d != null && !dataLookup.ContainsKey(d.id))
                dataLookup.Add(d.id, d);
        }

        // The array length is kept, so a slot's position survives the refresh.
        currentComposeDatas = new CostumeList.Data[currentComposeDatas != null ? currentComposeDatas.Length : 5];
        for (int i = 0; i < selectedComposeIDs.Length && i < currentComposeDatas.Length; i++)
        {
            if (selectedComposeIDs[i] == 0) continue;
            // Each restored slot takes one unit from the fresh count. If id 7 was in slots 0 and 1
            // but now has a count of 1, slot 0 is kept (count drops to 0) and slot 1 is left
            // empty.
            if (dataLookup.TryGetValue(selectedComposeIDs[i], out CostumeList.Data keep) &&
                keep.level != 0 && keep.count > 0)
            {
                currentComposeDatas[i] = keep;
                keep.count--;
            }
        }

        CostumeList.Data firstSelected = currentComposeDatas.FirstOrDefault(x => x != null);
        // When every slot was dropped, currentGrade keeps its previous value.
        if (firstSelected != null)
            currentGrade = firstSelected.info.Grade;

        costumeList.UpdateList(costumeDatas);
        costumeList.DisableCostume(6);
        if (firstSelected != null)
            costumeList.ActivateCostume(currentGrade);

        UpdateCurrentComposeList();

        // All-view items are kept only if they are still owned and have stock. Because they come
        // from a HashSet, their order may differ from before.
        currentComposeAllDatas.Clear();
        foreach (int id in selectedAllIDs)
        {
            if (dataLookup.TryGetValue(id, out CostumeList.Data keep) && keep.level != 0 && keep.count != 0)
                currentComposeAllDatas.Add(keep);
        }

        costumeListAll.UpdateList(costumeDatas);
        costumeListAll.DisableCostume(6);
        // Focus and cost are reapplied only while the All panel is open, following the toggles as
        // they stand.
        if (isAllSceneVisible)
        {
            ToggleButton[] toggles = new ToggleButton[] { toggleButton1, toggleButton2, toggleButton3, toggleButton4, toggleButton5 };
            for (int grade = 1; grade <= toggles.Length; grade++)
            {
                costumeListAll.FocusCostume(grade, toggles[grade - 1].isOn);
            }
            UpdateRateupAllCost();
        }
    }

    public void SetData(Chart.CostumeParts type)
    {
        this.type = type;
        Init();

        // A new array is used so that slot objects from an earlier part or an earlier compose are
        // not carried over.
        currentComposeDatas = new CostumeList.Data[5];

        // This runs before costumeDatas and isRateUp are reset, so the preview is redrawn again by
        // later clicks.
        UpdateCurrentComposeList();

        costumeDatas = Singleton<DataManager>.Instance.GetCostumeListDatas(type, true);

        costumeList.UpdateList(costumeDatas);
        costumeListAll.UpdateList(costumeDatas);
        costumeListAll.DisableCostume(6);

        costumeList.DisableCostume(6);

        for (int i = 0; i < currentComposeDatas.Length; i++)
        {
            currentComposeDatas[i] = null;
        }

        rateUpToggle.SetOn(false);
        isRateUp = false;

        // The rate list shows every recipe row for this part.
        rateList.UpdateList(table.rows.Where(x => x.Costume_Type == type).ToArray());
    }

    public void ClickToggleRateUp(bool isOn)
    {
        // Only the preview changes here. The flag is read again when ClickCompose runs.
        isRateUp = isOn;
        UpdateCurrentComposeList();
    }

    public void ClickAll()
    {
        // The All selection is rebuilt from scratch by the five grade toggles below.
        currentComposeAllDatas.Clear();

        // Shows the overlay over the single-compose area while the All view is open. ClosseAll
        // hides it again.
        composeDisable.SetActive(true);

        allObj.SetActive(true);
        listObj.SetActive(false);

        listAllObj.SetActive(true);
        costumeListAll.UpdateList(costumeDatas);
        costumeListAll.DisableCostume(6);

        toggleButton1.SetOn(true);
        toggleButton2.SetOn(true);
        toggleButton3.SetOn(true);
        toggleButton4.SetOn(true);
        toggleButton5.SetOn(true);
        // Each ToggleGrade call adds every owned item of its grade, so opening the All view starts
        // with grades 1 to 5 fully selected.
        ToggleGrade1(true);
        ToggleGrade2(true);
        ToggleGrade3(true);
        ToggleGrade4(true);
        ToggleGrade5(true);

        UpdateRateupAllCost();
    }

    public void ClosseAll()
    {
        composeDisable.SetActive(false);

        allObj.SetActive(false);
        listObj.SetActive(true);

        listAllObj.SetActive(false);
        costumeList.UpdateList(costumeDatas);
        costumeList.DisableCostume(6);
    }

    public void ClickGrade(int grade)
    {
    }

    public void ToggleGrade1(bool isOn) { ToggleGrade(1, isOn); }
    public void ToggleGrade2(bool isOn) { ToggleGrade(2, isOn); }
    public void ToggleGrade3(bool isOn) { ToggleGrade(3, isOn); }
    public void ToggleGrade4(bool isOn) { ToggleGrade(4, isOn); }
    public void ToggleGrade5(bool isOn) { ToggleGrade(5, isOn); }

    /// <summary>
    /// Turning a grade on adds its owned items (level above 0) without checking count. Turning it
    /// off removes every selected item of that grade, including ones picked one by one.
    /// </summary>
    private void ToggleGrade(int grade, bool isOn)
    {
        if (isOn)
        {
            CostumeList.Data[] addDatas = costumeDatas.Where(x => x.level > 0 && x.info.Grade == grade).ToArray();
            for (int i = 0; i < addDatas.Length; i++)
            {
                // The Contains check stops an item from being listed twice when a grade is
                // switched on again.
                if (!currentComposeAllDatas.Contains(addDatas[i]))
                {
                    currentComposeAllDatas.Add(addDatas[i]);
                }
            }
        }
        else
        {
            currentComposeAllDatas.RemoveAll(x =>
            {
                return x.info.Grade == grade;
            });
        }

        costumeListAll.FocusCostume(grade, isOn);

        UpdateRateupAllCost();
    }

    public void ToggleRateUpAll(bool isOn)
    {
        isRateUpAll = isOn;

        UpdateRateupAllCost();
    }

    public void ClickCostumeListItem(CostumeList.Data data)
    {
        // Grade 6 and above can only be a result, never a material.
        if (data.info.Grade >= 6) return;

        // Returns when all slots are full.
        if (!currentComposeDatas.Any(x => x == null)) return;
        // Once any slot is filled, only items of the same grade are accepted, so all five
        // materials share currentGrade.
        if (currentComposeDatas.Any(x => x != null) && currentGrade != data.info.Grade) return;

        if (data.level == 0 || data.count == 0 || data.info.Grade == 6)
            return;

        if (currentComposeDatas.Any(x => x == null))
        {
            for (int i = 0; i < currentComposeDatas.Length; i++)
            {
                if (currentComposeDatas[i] == null)
                {
                    currentComposeDatas[i] = data;
                    break;
                }
            }
            // The count is lowered on the costumeDatas entry to reserve the unit, so an item with
            // count 2 can fill at most two slots.
            CostumeList.Data subData = costumeDatas.SingleOrDefault(x => x.id == data.id);
            subData.count--;

            costumeList.UpdateList(costumeDatas);
            // ActivateCostume is passed the slotted grade and is called right after UpdateList
            // refreshes the list.
            costumeList.ActivateCostume(data.info.Grade);

            currentGrade = data.info.Grade;

            UpdateCurrentComposeList();
        }
    }

    public void ClickCurrentComposeListItem(CostumeList.Data data)
    {
        if (data == null) return;
        if (data.level == 0) return;

        // Finds the first slot holding this data and empties it.
        int index = System.Array.IndexOf(currentComposeDatas, data);
        currentComposeDatas[index] = null;

        CostumeList.Data subData = costumeDatas.SingleOrDefault(x => x.id == data.id);
        // Returns the reserved unit to the list, undoing the decrement made in
        // ClickCostumeListItem.
        subData.count++;

        costumeList.UpdateList(costumeDatas);

        // When the last slot is emptied, ActivateCostume is skipped and currentGrade keeps its
        // last value.
        if (currentComposeDatas.Any(x => x != null))
        {
            costumeList.ActivateCostume(data.info.Grade);

            currentGrade = data.info.Grade;
        }

        UpdateCurrentComposeList();
    }

    void UpdateCurrentComposeList()
    {
        currentComposeList.UpdateList(currentComposeDatas);

        // The result frame uses the next grade's look, which is the best outcome a roll at
        // currentGrade can show.
        GradeInfo info2 = Singleton<GameManager>.Instance.GetGradeInfo(currentGrade + 1);
        resultFrame.sprite = info2.bgSprite;

        switch (type)
        {
            case Chart.CostumeParts.Weapon:
                resultIcon.sprite = weaponSprite;
                break;
            case Chart.CostumeParts.Head:
                resultIcon.sprite = headSprite;
                break;
            case Chart.CostumeParts.Body:
                resultIcon.sprite = bodySprite;
                break;
        }
        resultIcon.SetNativeSize();

        Chart.CostumeCombineInfo info = table.rows.SingleOrDefault(x => x.Costume_Type == type && x.Grade == currentGrade);
        // Compose is enabled only when a recipe exists for (type, currentGrade) and all slots are
        // filled.
        if (info != null)
        {
            if (currentComposeDatas.Any(x => x == null))
            {
                composeButton.Disable();
            }
            else
            {
                composeButton.Enable();
            }
        }
        else
        {
            composeButton.Disable();
        }

        UpdateRateupCost();


        GradeInfo info1 = Singleton<GameManager>.Instance.GetGradeInfo(currentGrade);
        if (info1 != null)
        {
            // The percent arrays are indexed by result grade minus one, the same way Compose reads
            // them. With currentGrade 2 the text shows percent[1] as the chance to stay at grade 2
            // and percent[2] as the chance to reach grade 3.
            descText.text = string.Format(TextManager.Get("Bag/Equipment/Costume/Combine/Desc/Grade_Rate"),
                info1.text, currentComposeDatas.Where(x => x != null).Count(), currentComposeDatas.Length) +
                    (isRateUp
                        ? "\n" + string.Format(descFormat, ColorUtility.ToHtmlStringRGB(info1.color), info1.text, info.Pay_Percent[currentGrade - 1],
                            ColorUtility.ToHtmlStringRGB(info2.color), info2.text, info.Pay_Percent[currentGrade])
                        : "\n" + string.Format(descFormat, ColorUtility.ToHtmlStringRGB(info1.color), info1.text, info.Grade_Percent[currentGrade - 1],
                            ColorUtility.ToHtmlStringRGB(info2.color), info2.text, info.Grade_Percent[currentGrade]));
        }
        else
        {
            descText.text = "";
        }
    }

    void UpdateRateupCost()
    {
        // Shows the recipe's rate-up price, or 0 gems when no recipe exists for the current grade.
        Chart.CostumeCombineInfo info = table.rows.SingleOrDefault(x => x.Costume_Type == type && x.Grade == currentGrade);
        if (info != null)
        {
            CostItem.Data costData = new CostItem.Data();
            costData.type = CostItem.Type.COST;
            costData.costType = info.Pay_Type;
            costData.amount = info.Pay_Count;

            rateUpCost.SetData(costData);
        }
        else
        {
            CostItem.Data costData = new CostItem.Data();
            costData.type = CostItem.Type.COST;
            costData.costType = Chart.CostType.Gem;
            costData.amount = 0;

            rateUpCost.SetData(costData);
        }
    }

    /// <summary>
    /// The total is always the rate-up price, Pay_Count for each batch. isRateUpAll only decides
    /// whether each grade must pass the rate-up or the free CanCompose check, and which of the two
    /// overlays is shown.
    /// </summary>
    void UpdateRateupAllCost()
    {
        CostItem.Data costData = new CostItem.Data();
        costData.type = CostItem.Type.COST;
        costData.costType = Chart.CostType.Gem;

        for (int i = 1; i <= 5; i++)
        {
            // Repeated ids are merged first so that an item's count is added only once. For
            // example, grade 2 items with counts 7 and 4 give a total of 11, which is 2 batches;
            // with a Pay_Count of 30 that grade adds 60.
            int batch = BatchComposeCount(currentComposeAllDatas.Where(x => x.info.Grade == i)
                .GroupBy(x => x.id).Select(g => g.First()).ToArray());
            if (batch > 0 && CanCompose(i, isRateUpAll))
            {
                Chart.CostumeCombineInfo info = table.rows.SingleOrDefault(x => x.Costume_Type == type && x.Grade == i);
                costData.amount += info.Pay_Count * batch;
            }
        }

        rateUpCostAll.SetData(costData);
        rateDisableCost.SetActive(!isRateUpAll);
        rateDisableFree.SetActive(isRateUpAll);
    }

    public void ClickCostumeListItemAll(CostumeList.Data data)
    {
        // Clicking an item toggles it in the All selection. Only owned material grades with stock
        // can be picked.
        if (data.info.Grade >= 6) return;

        if (data.level == 0 || data.count == 0)
            return;

        if (currentComposeAllDatas.Contains(data))
        {
            currentComposeAllDatas.Remove(data);
        }
        else
        {
            currentComposeAllDatas.Add(data);
        }
        UpdateRateupAllCost();
    }


    #region Button commands
    public void ClickCompose()
    {
        // The count check comes first because the material loop below reads .id from every slot.
        if (currentComposeDatas.Any(x => x == null))
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Bag/Equipment/Costume/Combine/Impossibility/Material_Count"));
            return;
        }

        User.EquipmentData eqData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("CostumeData");

        // Groups the slots by costume id, so two slots of id 7 become {7: 2}.
        Dictionary<int, int> data = new Dictionary<int, int>();
        int i;
        for (i = 0; i < currentComposeDatas.Length; i++)
        {
            if (data.ContainsKey(currentComposeDatas[i].id))
            {
                data[currentComposeDatas[i].id] += 1;
            }
            else
            {
                data.Add(currentComposeDatas[i].id, 1);
            }
        }

        // Records the gem balance before anything is spent. format_used_type collects before-use
        // amounts and is sent as former_quan.
        string format_used_type = Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.Gem).ToString();

        Chart.CostumeCombineInfo info = table.rows.SingleOrDefault(x => x.Costume_Type == type && x.Grade == currentGrade);

        // Without enough gems, the cost-claim popup opens only during a Normal battle, but the
        // compose is cancelled in every case.
        if (isRateUp && !Singleton<DataManager>.Instance.HasCost(Chart.CostType.Gem, info.Pay_Count))
        {
            if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal)
                Singleton<PopupManager>.Instance.Open<PopupCostClaim>(x => x.SetData(Chart.CostType.Gem, info.Pay_Count));
            return;
        }

        if (!CanCompose(currentGrade, isRateUp))
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Bag/Equipment/Costume/Combine/Impossibility/Material_Count"));
            return;
        }

        // Materials are consumed only after Compose returns a reward, so a null result leaves the
        // slotted items in the inventory.
        CostItem.Data reward = Compose(isRateUp, currentGrade);
        if (reward != null)
        {
            i = Singleton<DataManager>.Instance.GetCostIdx(Chart.CostType.Gem);

            string format_used_id = i.ToString();
            string format_used_quan_2 = isRateUp ? info.Pay_Count.ToString() : "0";
            string format_leave_quan_2 = Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.Gem).ToString();

            // Each material adds its id, count before use, used amount and count after use to the
            // AddParam-joined strings. The gem entry written first keeps the four strings aligned.
            foreach (var check in data)
            {
                format_used_id = format_used_id.AddParam(check.Key.ToString());
                format_used_type = format_used_type.AddParam(eqData.GetCount(check.Key).ToString());
                format_used_quan_2 = format_used_quan_2.AddParam(check.Value.ToString());
                eqData.Use(check.Key, check.Value);
                format_leave_quan_2 = format_leave_quan_2.AddParam(eqData.GetCount(check.Key).ToString());
            }

            FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(new List<CostItem.Data> { reward });
            Singleton<FirebaseManager>.Instance.Log("log_equip_mix",
                new FirebaseManager.LogParam("used_type", format_used_id),
                new FirebaseManager.LogParam("former_quan", format_used_type),
                new FirebaseManager.LogParam("used_quan", format_used_quan_2),
                new FirebaseManager.LogParam("keep_quan", format_leave_quan_2),
                new FirebaseManager.LogParam("reward_type", rewardLog.types),
                new FirebaseManager.LogParam("before_quan", rewardLog.before),
                new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                new FirebaseManager.LogParam("after_quan", rewardLog.after)
            );

            Singleton<PopupManager>.Instance.Open<PopupCostumeReward>(x => x.SetData(reward));
            // SetData empties the slots and reloads counts from the now-reduced inventory.
            SetData(type);

            Singleton<UIManager>.Instance.RefreshPopup<MainPopupEquipment>();
        }
    }

    CostItem.Data Compose(bool rateUp, int grade)
    {
        Chart.CostumeCombineInfo info = table.rows.SingleOrDefault(x => x.Costume_Type == type && x.Grade == grade);

        // Rate-up spends Pay_Type/Pay_Count through UseCost before rolling. If UseCost fails, the
        // method falls through to return null.
        if (rateUp)
        {
            CostItem.Data costData = new CostItem.Data();
            costData.type = CostItem.Type.COST;
            costData.costType = info.Pay_Type;
            costData.amount = info.Pay_Count;

            if (Singleton<DataManager>.Instance.UseCost(costData.costType, costData.amount))
            {
                int reward = 0;
                // The roll is in [0, 100000) and each percent is scaled by 1000. Percents {70, 25,
                // 5} give bands 70000, 25000 and 5000; a roll of 80000 misses the first band,
                // becomes 10000 and lands in index 1, which is result grade 2.
                int randNum = UnityEngine.Random.Range(0, 100000);
                for (int i = 0; i < info.Pay_Percent.Length; i++)
                {
                    int rate = Mathf.FloorToInt(info.Pay_Percent[i] * 1000);
                    if (randNum < rate)
                    {
                        reward = i;
                        break;
                    }
                    // If the percents add up to less than 100, a roll past every band keeps reward
                    // at 0 and yields grade 1.
                    randNum -= rate;
                }

                return RewardCompose(reward + 1);
            }
        }
        else
        {
            // Same roll as above, but over the free Grade_Percent table with no charge.
            int reward = 0;
            int randNum = UnityEngine.Random.Range(0, 100000);
            for (int i = 0; i < info.Grade_Percent.Length; i++)
            {
                int rate = Mathf.FloorToInt(info.Grade_Percent[i] * 1000);
                if (randNum < rate)
                {
                    reward = i;
                    break;
                }
                randNum -= rate;
            }

            return RewardCompose(reward + 1);
        }

        return null;
    }

    // Compose result pool = Costume table rows matching (parts, grade),
    // excluding any Costume.CostumeTable_Id still listed in Shop.Product_Id at call time.
    const int MaxComposeResultGrade = 6;
    /// <summary>
    /// The chart instances the cache was built from. A different instance from DataManager empties
    /// the cache.
    /// </summary>
    static Chart.CostumeTable composePoolCostumeTable;
    static Chart.ShopTable composePoolShopTable;
    /// <summary>
    /// Pools are keyed by part and grade.
    /// </summary>
    static readonly Dictionary<int, int[]> composePools = new Dictionary<int, int[]>();

    static int[] GetComposePool(Chart.CostumeParts parts, int grade)
    {
        var costumeTable = Singleton<DataManager>.Instance.GetChart<Chart.CostumeTable>("Costume");
        var shopTable = Singleton<DataManager>.Instance.GetChart<Chart.ShopTable>("Shop");
        if (!ReferenceEquals(costumeTable, composePoolCostumeTable) || !ReferenceEquals(shopTable, composePoolShopTable))
        {
            composePools.Clear();
            composePoolCostumeTable = costumeTable;
            composePoolShopTable = shopTable;
        }
        // For example, a part value of 2 with grade 3 gives key 203. This assumes grade stays
        // below 100.
        int key = ((int)parts * 100) + grade;
        int[] cached;
        if (composePools.TryGetValue(key, out cached))
            return cached;

        // Every positive Product_Id across all shop rows is excluded from the pool.
        var sold = new System.Collections.Generic.HashSet<int>();
        if (shopTable != null && shopTable.rows != null)
        {
            for (int r = 0; r < shopTable.rows.Length; r++)
            {
                var pid = shopTable.rows[r].Product_Id;
                if (pid == null) continue;
                for (int x = 0; x < pid.Length; x++)
                    if (pid[x] > 0) sold.Add(pid[x]);
            }
        }

        var pool = new System.Collections.Generic.List<int>();
        if (costumeTable != null && costumeTable.rows != null)
        {
            for (int r = 0; r < costumeTable.rows.Length; r++)
            {
                var row = costumeTable.rows[r];
                if (row.Grade != grade || row.Costume_Type != parts) continue;
                if (sold.Contains(row.CostumeTable_Id)) continue;
                // Costume ids are deduplicated so that a repeated row does not make that result
                // more likely.
                if (pool.Contains(row.CostumeTable_Id)) continue;
                pool.Add(row.CostumeTable_Id);
            }
        }
        var result = pool.ToArray();
        composePools[key] = result;
        return result;
    }

    // True only if every grade this (type, resultGrade) recipe can actually roll into
    // has at least one eligible result item. Result grades are clamped to MaxComposeResultGrade.
    private bool CanCompose(int grade, bool rateUp)
    {
        Chart.CostumeCombineInfo info = table.rows.SingleOrDefault(x => x.Costume_Type == type && x.Grade == grade);
        if (info == null)
            return false;
        float[] percent = rateUp ? info.Pay_Percent : info.Grade_Percent;
        if (percent == null)
            return false;
        for (int i = 0; i < percent.Length; i++)
        {
            // Bands with zero or negative weight can never be rolled, so their pools are not
            // required.
            if (percent[i] <= 0f) continue;
            int resultGrade = Mathf.Min(i + 1, MaxComposeResultGrade);
            if (GetComposePool(type, resultGrade).Length == 0)
                return false;
        }
        return true;
    }

    CostItem.Data RewardCompose(int grade)
    {
        // Clamping matches CanCompose, so a percent array longer than six entries still maps onto
        // grade 6.
        grade = Mathf.Min(grade, MaxComposeResultGrade);
        var pool = GetComposePool(type, grade);
        if (pool.Length == 0)
        {
            Debug.LogError($"[CostumeCompose] empty result pool: {type} grade {grade}");
            return null;
        }

        CostItem.Data data = new CostItem.Data();
        data.type = CostItem.Type.COSTUME;
        // The result is picked uniformly from the pool, and each granted costume adds one to the
        // Costume_Combine_Count mission for this part.
        data.typeId = pool[UnityEngine.Random.Range(0, pool.Length)];
        data.amount = 1;

        Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Combine_Count, 1, (int)type, true);
        return data;
    }

    const int COMPOSE_COUNT = 5;
    const int MaxRollsPerGrade = 1000;

    // Batches per material grade, COMPOSE_COUNT materials each. Limited by the
    // grade's total material supply, capped at MaxRollsPerGrade.
    static int BatchComposeCount(CostumeList.Data[] items)
    {
        // The sum is kept in a long and negative counts are skipped. Counts of 3, 4 and 0 give a
        // total of 7, which is 1 batch.
        long total = 0;
        foreach (var d in items)
            if (d.count > 0) total += d.count;
        return (int)System.Math.Min(total / COMPOSE_COUNT, MaxRollsPerGrade);
    }

    public void ClickComposeAll()
    {
        if (currentComposeAllDatas.Count == 0)
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Bag/Equipment/Costume/Combine/Impossibility/Material_Count"));
            return;
        }

        // The work is planned per grade first, and inventory and gems are touched only after every
        // check has passed.
        User.EquipmentData eqData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("CostumeData");

        // total materials to consume per costume id
        Dictionary<int, int> idCounts = new Dictionary<int, int>();
        // batches per material grade
        Dictionary<int, int> batches = new Dictionary<int, int>();

        CostItem.Data cost = new CostItem.Data();
        cost.type = CostItem.Type.COST;
        cost.costType = Chart.CostType.Gem;

        for (int grade = 1; grade <= 5; grade++)
        {
            // Works on the same deduplicated grade group as UpdateRateupAllCost, so the shown
            // price and the charged batches agree.
            CostumeList.Data[] walked = currentComposeAllDatas.Where(x => x.info.Grade == grade)
                .GroupBy(x => x.id).Select(g => g.First()).ToArray();
            int batch = BatchComposeCount(walked);
            if (batch == 0 || !CanCompose(grade, isRateUpAll))
                continue;

            // Materials are taken in list order. With counts 7 and 4 and 2 batches, 10 units are
            // taken: 7 from the first item and 3 from the second.
            int toConsume = batch * COMPOSE_COUNT;
            for (int i = 0; i < walked.Length && toConsume > 0; i++)
            {
                int take = System.Math.Min(toConsume, walked[i].count);
                if (take <= 0) continue;
                // Add throws if an id repeats, which relies on an id appearing in only one grade
                // group.
                idCounts.Add(walked[i].id, take);
                toConsume -= take;
            }

            // The price is summed only when rate-up is on. Each Compose call below then spends one
            // batch's Pay_Count on its own.
            if (isRateUpAll)
            {
                Chart.CostumeCombineInfo info = table.rows.SingleOrDefault(x => x.Costume_Type == type && x.Grade == grade);
                cost.amount += info.Pay_Count * batch;
            }
            batches.Add(grade, batch);
        }

        if (batches.Count == 0)
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Bag/Equipment/Costume/Combine/Impossibility/Material_Count"));
            return;
        }

        List<string> format_former_quan = new List<string>();
        format_former_quan.Add(Singleton<DataManager>.Instance.GetCurrentCost(cost.costType).ToString());
        List<string> format_used_type = new List<string>();
        List<string> format_used_quan = new List<string>();
        List<string> format_keep_quan = new List<string>();

        // The balance is checked against the whole total before anything is consumed.
        if (isRateUpAll && !Singleton<DataManager>.Instance.HasCost(cost.costType, cost.amount))
        {
            if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal)
                Singleton<PopupManager>.Instance.Open<PopupCostClaim>(x => x.SetData(cost.costType, cost.amount));
            return;
        }

        List<CostItem.Data> reward = new List<CostItem.Data>();
        int j;

        // Index 0 of the four parallel lists is the gem entry and the remaining indexes are the
        // materials, so all four lists stay the same length.
        format_used_type.Add(Singleton<DataManager>.Instance.GetCostIdx(cost.costType).ToString());
        format_used_quan.Add(cost.amount.ToString());
        format_keep_quan.Add(Singleton<DataManager>.Instance.GetCurrentCost(cost.costType).ToString());

        foreach (var pair in idCounts)
        {
            format_used_type.Add(pair.Key.ToString());
            format_former_quan.Add(eqData.GetCount(pair.Key).ToString());
            format_used_quan.Add(pair.Value.ToString());
            // Unlike single compose, the materials are consumed before any roll, and rolls that
            // return null are dropped from the rewards.
            eqData.Use(pair.Key, pair.Value);
            format_keep_quan.Add(eqData.GetCount(pair.Key).ToString());
        }

        foreach (var pair in batches)
        {
            for (j = 0; j < pair.Value; j++)
            {
                CostItem.Data data = Compose(isRateUpAll, pair.Key);
                if (data != null)
                    reward.Add(data);
            }
        }

        reward = reward.Summary();

        // One tick stamp is shared by every log chunk so they can be grouped as one operation.
        string ticksFormat = Singleton<ACManager>.Instance.dateTime.Ticks.ToString();
        List<CostItem.Data> target = reward.GetRange(0, reward.Count);
        // The material lists and the rewards are split into chunks of up to FBTypeMax, which runs
        // until both are empty. For example, 13 material entries and 4 rewards give one log with
        // 10 entries and 4 rewards, then one with 3 entries and none.
        while (format_used_type.Count > 0 || target.Count > 0)
        {
            int count = format_used_type.Count > FBTypeMax ? FBTypeMax : format_used_type.Count;

            List<string> fsOftier = format_former_quan.GetRange(0, count);
            format_former_quan.RemoveRange(0, count);
            List<string> used_type = format_used_type.GetRange(0, count);
            format_used_type.RemoveRange(0, count);
            List<string> used_quan = format_used_quan.GetRange(0, count);
            format_used_quan.RemoveRange(0, count);
            List<string> keep_quan = format_keep_quan.GetRange(0, count);
            format_keep_quan.RemoveRange(0, count);

            count = target.Count > FBTypeMax ? FBTypeMax : target.Count;
            List<CostItem.Data> targetRe = target.GetRange(0, count);
            target.RemoveRange(0, count);

            FBLog(ticksFormat, fsOftier, used_type, used_quan, keep_quan, targetRe);
        }
        Singleton<PopupManager>.Instance.Open<PopupCostumeReward>(x => x.SetData(reward));

        // The inventory is reloaded and the All panel is closed, so the next use starts with an
        // empty selection.
        SetData(type);
        Singleton<UIManager>.Instance.RefreshPopup<MainPopupEquipment>();

        ClosseAll();
    }

    // Cap FB params to 10 per instance
    const int FBTypeMax = 10;

    /// <summary>
    /// Sends one log_equip_mix event for a chunk. The instance parameter ties the chunks of one
    /// bulk compose together.
    /// </summary>
    void FBLog(string ticks, List<string> formerQuan, List<string> usedType, List<string> usedQuan, List<string> keepQuan, List<CostItem.Data> reward)
    {
        FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(reward);
        Singleton<FirebaseManager>.Instance.Log("log_equip_mix",
            new FirebaseManager.LogParam("instance", ticks),
            new FirebaseManager.LogParam("used_type", GetString(usedType)),
            new FirebaseManager.LogParam("former_quan", GetString(formerQuan)),
            new FirebaseManager.LogParam("used_quan", GetString(usedQuan)),
            new FirebaseManager.LogParam("keep_quan", GetString(keepQuan)),
            new FirebaseManager.LogParam("reward_type", rewardLog.types),
            new FirebaseManager.LogParam("before_quan", rewardLog.before),
            new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
            new FirebaseManager.LogParam("after_quan", rewardLog.after)
        );
    }

    string GetString(List<string> list)
    {
        // Starts from an empty string and joins the items with AddParam, in the same format as the
        // single-compose log strings.
        string result = "";
        for (int i = 0; i < list.Count; i++)
        {
            result = result.AddParam(list[i]);
        }
        return result;
    }
    #endregion

    /// <summary>
    /// Placeholders {0} and {3} take hex colors, {1} and {4} grade names, and {2} and {5} percents.
    /// </summary>
    const string descFormat = "<color=#{0}>{1} : {2}% </color>" + "," + "<color=#{3}> {4} : {5}%</color>";

    /// <summary>
    /// Owned costumes for the current part. Counts here are lowered while items sit in slots.
    /// </summary>
    List<CostumeList.Data> costumeDatas = new List<CostumeList.Data>();
    /// <summary>
    /// The All-view selection. It may hold items whose count is 0 when added by a grade toggle, and
    /// BatchComposeCount skips those.
    /// </summary>
    List<CostumeList.Data> currentComposeAllDatas = new List<CostumeList.Data>();

    [SerializeField] private CostumeComposeRateList rateList;
    [SerializeField] private GameObject rateDisableFree;
    [SerializeField] private GameObject rateDisableCost;

    public override void Close()
    {
        base.Close();
        // CompleteLevelup is called on DataManager once the popup is closed.
        Singleton<DataManager>.Instance.CompleteLevelup();
    }

    private void OnDisable()
    {
        // When this popup is disabled, the equipment popup is told to show its costume list again.
        Singleton<UIManager>.Instance.GetPopup<MainPopupEquipment>().ShowCostumeList(true);
    }
}
