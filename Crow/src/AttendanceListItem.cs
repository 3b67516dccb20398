/*
 * Fills one attendance row. SetData sets the day label, then uses the DateType and the claim flags
 * to choose which reward to show and which of the ad, fade, check and today markers are on.
 */
using UnityEngine;
using UnityEngine.UI;

public class AttendanceListItem : ListItem<AttendanceList.Data>
{
    [SerializeField]
    private Text dayText = default;

    [SerializeField]
    private CostItem rewardItem = default;

    [SerializeField]
    private GameObject advertiseObj = default;

    /// <summary>
    /// SetData turns this on for past, fully claimed and future days, and turns checkObj on only
    /// for past and fully claimed ones.
    /// </summary>
    [SerializeField]
    private GameObject fadeObj = default;

    [SerializeField]
    private GameObject checkObj = default;

    [SerializeField]
    private GameObject todayObj = default;

    // =========================
    // 🚩 UI implementation
    // =========================
    public override void SetData(AttendanceList.Data data)
    {
        base.SetData(data);

        // The day number goes into the localized format string fetched by key.
        this.dayText.text = string.Format(TextManager.Get("Attendance/Desc/Days"), data.date);

        // Each branch sets the reward and all four markers, so reusing an item for another day
        // leaves nothing from its earlier state.
        if (data.dateType == AttendanceList.DateType.Fast)
        {
            this.todayObj.SetActive(false);

            // Past day
            this.rewardItem.SetData(data.rewardFree);
            this.advertiseObj.SetActive(false);
            this.fadeObj.SetActive(true);
            this.checkObj.SetActive(true);
        }
        else if (data.dateType == AttendanceList.DateType.Current)
        {
            // The flags are read in order. An unclaimed free reward shows even when isRewardAds is
            // true. Once the free reward is claimed, the ad reward shows until isRewardAds is set,
            // and then the free reward shows faded and checked.
            this.todayObj.SetActive(true);

            // Today
            if (data.isRewardFree == false)
            {
                // Free reward not claimed yet
                this.rewardItem.SetData(data.rewardFree);
                this.advertiseObj.SetActive(false);
                this.fadeObj.SetActive(false);
                this.checkObj.SetActive(false);
            }
            else if (data.isRewardAds == true)
            {
                // Both rewards claimed
                this.rewardItem.SetData(data.rewardFree);
                this.advertiseObj.SetActive(false);
                this.fadeObj.SetActive(true);
                this.checkObj.SetActive(true);
            }
            else
            {
                // Ad reward still available
                this.rewardItem.SetData(data.rewardAds);
                this.advertiseObj.SetActive(true);
                this.fadeObj.SetActive(false);
                this.checkObj.SetActive(false);
            }
        }
        else if (data.dateType == AttendanceList.DateType.Future)
        {
            this.todayObj.SetActive(false);

            // Future day
            this.rewardItem.SetData(data.rewardFree);
            this.advertiseObj.SetActive(false);
            this.fadeObj.SetActive(true);
            this.checkObj.SetActive(false);
        }
    }
}
