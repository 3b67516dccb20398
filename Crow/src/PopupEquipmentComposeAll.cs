/*
 * Lets the player compose many equipment items of one type at once, picking them by grade toggles
 * or one at a time from the list. SetData loads the obtainable items, clears the selection and
 * turns on every grade toggle. The sixth grade is shown only when no maximum grade is reported or
 * the maximum reaches 6. Each ToggleGrade call adds or removes the composable items of that grade
 * from the selection and asks the list to highlight the grade, while list clicks toggle single
 * items. ClickCompose passes the selection to DataManager and turns the returned id-to-amount map
 * into equipment reward entries. Close then restores the main equipment list and calls
 * CompleteLevelup.
 */
using UnityEngine;
using UnityEngine.Events;
using System;
using System.Collections.Generic;
using System.Linq;

public class PopupEquipmentComposeAll : Popup
{
    [SerializeField] EquipmentList equipmentList;

    [SerializeField] ToggleButton toggleButton1;
    [SerializeField] ToggleButton toggleButton2;
    [SerializeField] ToggleButton toggleButton3;
    [SerializeField] ToggleButton toggleButton4;
    [SerializeField] ToggleButton toggleButton5;
    [SerializeField] ToggleButton toggleButton6;

    /// <summary>
    /// All obtainable items of the current type, filled by SetData. ToggleGrade picks its matches
    /// from this list.
    /// </summary>
    List<EquipmentList.Data> equipmentDatas = new List<EquipmentList.Data>();
    /// <summary>
    /// The items to compose. It holds no duplicates, because both ToggleGrade and
    /// ClickEquipmentListItem check Contains before adding.
    /// </summary>
    List<EquipmentList.Data> currentSelectedEquipmentDatas = new List<EquipmentList.Data>();

    EquipmentList.Type type;

    public void Start()
    {
        // The list's click callback is wired once, in Start.
        equipmentList.SetEvent(ClickEquipmentListItem);
    }

    public override void Open()
    {
        base.Open();
    }

    public void SetData(EquipmentList.Type type)
    {
        Debug.Log($"PopupEquipmentComposeAll   {type}");
        this.type = type;
        equipmentDatas = Singleton<DataManager>.Instance.GetObtainableEquipmentListDatas(type);

        equipmentList.UpdateList(equipmentDatas);

        currentSelectedEquipmentDatas.Clear();

        var maxGrade = Singleton<DataManager>.Instance.GetMaxObtainableEquipmentGrade();
        // A maximum grade of 0 or below also counts as access. For example, 5 hides the sixth
        // toggle, while 0 or 6 shows it.
        bool isSixGradeAccess = maxGrade <= 0 || maxGrade >= 6;

        toggleButton6.gameObject.SetActive(isSixGradeAccess);

        toggleButton1.SetOn(true);
        toggleButton2.SetOn(true);
        toggleButton3.SetOn(true);
        toggleButton4.SetOn(true);
        toggleButton5.SetOn(true);

        if (isSixGradeAccess)
        {
            toggleButton6.SetOn(true);
        }

        // The selection is filled by calling each ToggleGradeN directly after its toggle is set
        // on.
        ToggleGrade1(true);
        ToggleGrade2(true);
        ToggleGrade3(true);
        ToggleGrade4(true);
        ToggleGrade5(true);
        if (isSixGradeAccess)
        {
            ToggleGrade6(true);
        }
    }

    public void ClickGrade(int grade)
    {

    }

    public void ToggleGrade1(bool isOn)
    {
        ToggleGrade(1, isOn);
    }

    public void ToggleGrade2(bool isOn)
    {
        ToggleGrade(2, isOn);
    }

    public void ToggleGrade3(bool isOn)
    {
        ToggleGrade(3, isOn);
    }

    public void ToggleGrade4(bool isOn)
    {
        ToggleGrade(4, isOn);
    }

    public void ToggleGrade5(bool isOn)
    {
        ToggleGrade(5, isOn);
    }

    public void ToggleGrade6(bool isOn)
    {
        ToggleGrade(6, isOn);
    }

    /// <summary>
    /// Turning a grade on adds its composable items, meaning level above 0 with a nonzero compose
    /// target.
    /// </summary>
    void ToggleGrade(int grade, bool isOn)
    {
        Debug.Log($"ToggleGrade   {grade} || {isOn}");

        if (isOn)
        {
            var listDatas = (from x in equipmentDatas where x.level > 0 && x.limitInfo.Grade == grade && Singleton<DataManager>.Instance.GetComposeEquipmentId(x.type, x.limitInfo.Grade, x.limitInfo.Tier) > 0 select x);

            var datas = listDatas.ToArray();
            for (int i = 0; i < datas.Length; i++)
            {
                if (!currentSelectedEquipmentDatas.Contains(datas[i]))
                {
                    currentSelectedEquipmentDatas.Add(datas[i]);
                }
            }
        }
        else
        {
            // Turning a grade off removes every selected item of that grade, including ones picked
            // one at a time.
            currentSelectedEquipmentDatas.RemoveAll(x => x.limitInfo.Grade == grade);
        }

        // Asks the list to highlight or clear the grade, so the list view matches the selection.
        equipmentList.FocusEquipment(grade, isOn);
    }

    public void ClickEquipmentListItem(EquipmentList.Data data)
    {
        // 초월 행렬 1개 조합 불가 + 합성 불가 아이템 
        if (data.level == 0 || Singleton<DataManager>.Instance.GetComposeEquipmentId(data.type, data.limitInfo.Grade, data.limitInfo.Tier) == 0) return;

        if (currentSelectedEquipmentDatas.Contains(data))
        {
            currentSelectedEquipmentDatas.Remove(data);
        }
        else
        {
            currentSelectedEquipmentDatas.Add(data);
        }
    }

    public void ClickCompose()
    {
        // The returned map is keyed by equipment id, with the amount gained as the value. An empty
        // map means nothing was composed.
        Dictionary<int, double> rewards = Singleton<DataManager>.Instance.ComposeEquipment(type, currentSelectedEquipmentDatas);

        // 합성에 성공함
        if (rewards.Count > 0)
        {
            List<CostItem.Data> rewardDatas = new List<CostItem.Data>();
            foreach (KeyValuePair<int, double> pair in rewards)
            {
                CostItem.Data costData = new CostItem.Data();
                // Each entry becomes an equipment reward whose typeId is the map key.
                costData.type = CostItem.Type.EQUIPMENT;
                costData.typeId = pair.Key;
                costData.amount = pair.Value;

                rewardDatas.Add(costData);
            }

            Singleton<PopupManager>.Instance.Open<PopupReward>(
                delegate (PopupReward x)
                {
                    x.SetData(rewardDatas);
                },
                false,
                null
            );
        }

        // The refresh and close run even when nothing was composed.
        Singleton<UIManager>.Instance.RefreshPopup<MainPopupEquipment>();
        Close();
    }

    /// <summary>
    /// Closing always shows the main equipment list again and calls CompleteLevelup, on both the
    /// compose path and the plain close path.
    /// </summary>
    public override void Close()
    {
        base.Close();
        Singleton<UIManager>.Instance.GetPopup<MainPopupEquipment>().ShowList(true);
        Singleton<DataManager>.Instance.CompleteLevelup();
    }
}
