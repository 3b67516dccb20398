/*
 * Composes copies of one owned equipment item into the item DataManager maps it to, using a count
 * the player picks. SetData shows the current and resulting items and sets the maximum to the
 * owned count divided by equipmentComposeCount, rounded down. It starts the count at that maximum
 * and builds the list of composable items that the left and right arrows step through. UpdatePopup
 * redraws the consumed and gained counts after every change. ClickCompose runs the composition,
 * shows the reward, reloads the item and refreshes the main equipment popup before closing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Linq;

public class PopupEquipmentCompose : Popup
{
    /// <summary>
    /// Owned items (level above 0) of the same type that have a nonzero compose target. This is the
    /// order the arrows step through.
    /// </summary>
    EquipmentList.Data[] composeEquipmentDatas;
    EquipmentList.Data equipmentData;
    [SerializeField] EquipmentListItem equipmentItem;
    [SerializeField] EquipmentListItem equipmentItemNext;
    [SerializeField] Text composeCountText;
    [SerializeField] Text nextComposeCountText;
    [SerializeField] Text currentCountText;
    [SerializeField] GameObject leftObj;
    [SerializeField] GameObject rightObj;
    [SerializeField] ButtonUtil composeButton;

    double currentCount;
    double maxCount;

    public void SetData(EquipmentList.Data data)
    {
        equipmentData = data;
        equipmentItem.SetData(data);

        // The resulting item is looked up from the type, grade and tier of the current item.
        EquipmentList.Data nextData = Singleton<DataManager>.Instance.GetEquipmentData(data.type, Singleton<DataManager>.Instance.GetComposeEquipmentId(data.type, data.limitInfo.Grade, data.limitInfo.Tier));
        Debug.Log($"PopupEquipmentCompose.SetData    {data.id} | {nextData.id}");
        equipmentItemNext.SetData(nextData);

        // Owned count divided by the compose count, rounded down: 23 owned with a compose count of
        // 5 gives 4.
        maxCount = Mathf.FloorToInt((float)equipmentData.count / (float)Singleton<DataManager>.Instance.equipmentComposeCount);

        // Starts at the maximum. Fewer owned copies than one composition needs gives 0, which
        // disables the button.
        if (equipmentData.count >= Singleton<DataManager>.Instance.equipmentComposeCount)
        {
            currentCount = Mathf.FloorToInt((float)equipmentData.count / (float)Singleton<DataManager>.Instance.equipmentComposeCount);
        }
        else
        {
            currentCount = 0;
        }

        var totalList = Singleton<DataManager>.Instance.GetObtainableEquipmentListDatas(equipmentData.type);
        composeEquipmentDatas = (from x in totalList where x.level > 0 && Singleton<DataManager>.Instance.GetComposeEquipmentId(equipmentData.type, x.limitInfo.Grade, x.limitInfo.Tier) > 0 select x).ToArray();

        // The position of the current item in the list. The right arrow shows unless it is last,
        // and the left arrow shows unless it is first.
        int listIndex = System.Array.IndexOf(composeEquipmentDatas, equipmentData);

        rightObj.SetActive(listIndex < composeEquipmentDatas.Length - 1);
        leftObj.SetActive(listIndex > 0);

        UpdatePopup();
    }

    
    public override void UpdatePopup()
    {
        // With currentCount 4 and a compose count of 5, this shows "-20" consumed and "+4" gained.
        composeCountText.text = $"-{currentCount * Singleton<DataManager>.Instance.equipmentComposeCount}";
        nextComposeCountText.text = $"+{currentCount}";
        currentCountText.text = currentCount.ToString();

        if (currentCount > 0)
        {
            composeButton.Enable();
        }
        else
        {
            composeButton.Disable();
        }
    }

    /// <summary>
    /// Composition is skipped when no item is set, but CompleteLevelup runs either way.
    /// </summary>
    public void ClickCompose()
    {
        // 합성 갯수는 currentCount

        if (equipmentData != null)
        {
            var reward = Singleton<DataManager>.Instance.ComposeEquipment(equipmentData, currentCount);

            Singleton<PopupManager>.Instance.Open<PopupReward>(
                delegate (PopupReward x)
                {
                    x.SetData(new List<CostItem.Data>() { reward});
                },
                false,
                null
            );

            // Reloads the item's fresh data and reapplies it, so the popup's counts match the new
            // totals.
            var newData = Singleton<DataManager>.Instance.GetEquipmentData(equipmentData.type, equipmentData.id);
            SetData(newData);
            Singleton<UIManager>.Instance.RefreshPopup<MainPopupEquipment>();
            Close();
        }

        Singleton<DataManager>.Instance.CompleteLevelup();
    }

    public void ClickMinus()
    {
        if (currentCount > 0)
        {
            currentCount--;
            UpdatePopup();
        }
    }

    public void ClickMax()
    {
        currentCount = maxCount;
        UpdatePopup();
    }

    public void ClickPlus()
    {
        // Plus stops at the maximum.
        if (currentCount < maxCount)
        {
            currentCount++;
            UpdatePopup();
        }
    }

    /// <summary>
    /// Jumps to one composition when at least one is possible. With a maximum of 0, nothing
    /// changes.
    /// </summary>
    public void ClickMin()
    {
        if (maxCount > 0)
        {
            currentCount = 1;
            UpdatePopup();
        }
    }

    /// <summary>
    /// Relies on the left arrow being shown only when a previous entry exists (listIndex &gt; 0 in
    /// SetData). The right arrow below relies on a next entry in the same way.
    /// </summary>
    public void ClickLeft()
    {
        if (equipmentData != null)
        {
            var index = System.Array.IndexOf(composeEquipmentDatas, equipmentData);

            SetData(composeEquipmentDatas[index - 1]);
        }
    }

    public void ClickRight()
    {
        if (equipmentData != null)
        {
            var index = System.Array.IndexOf(composeEquipmentDatas, equipmentData);

            SetData(composeEquipmentDatas[index + 1]);
        }
    }
}
