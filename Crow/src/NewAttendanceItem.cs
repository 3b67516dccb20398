/*
 * Shows one day of the new attendance board. A costume reward is drawn as a Spine figure wearing
 * that costume set, with its localized set name. Any other reward is shown as a CostItem. The
 * slot's look comes from comparing its day with the stored weekCount and weekReceive flag. Tapping
 * forwards the day to the open PopupNewAttendance.
 */
using UnityEngine;
using UnityEngine.UI;
using Spine;
using Spine.Unity;

public class NewAttendanceItem : ListItem<Chart.NewAttendanceInfo>
{
    [SerializeField]
    private SkeletonGraphic skeleton;
    [SerializeField]
    private Text nameText;
    [SerializeField]
    private CostItem rewardItem;
    [SerializeField]
    private Text dateText;
    [SerializeField]
    private GameObject disableObj;
    [SerializeField]
    private GameObject disableDateObj;
    [SerializeField]
    private GameObject checkObj;
    [SerializeField]
    private GameObject activateObj;
    [SerializeField]
    private GameObject effectObj;
    /// <summary>
    /// Costume set applied to the skeleton; at 0 ApplyCostumeSkin does nothing.
    /// </summary>
    private int costumeSetId;

    /// <summary>
    /// Called both directly and as the skeleton's OnRebuild handler, so the costume is put back
    /// after each rebuild. The skin is built from the "Default_Avatar" constant with the set id in
    /// its last three slots, then "idle" loops on track 0.
    /// </summary>
    private void ApplyCostumeSkin(SkeletonGraphic graphic)
    {
        if (costumeSetId <= 0 || graphic == null || !graphic.IsValid)
        {
            return;
        }

        int defaultAvatarId = (int)Singleton<DataManager>.Instance.GetConstValue("Default_Avatar");
        graphic.SetSkin(0, defaultAvatarId, 0, costumeSetId, costumeSetId, costumeSetId);
        graphic.AnimationState?.SetAnimation(0, "idle", true);
    }

    private void OnDestroy()
    {
        if (skeleton != null)
        {
            // Unhooks the handler added in SetData so the skeleton keeps no reference to this
            // item.
            skeleton.OnRebuild -= ApplyCostumeSkin;
        }
    }

    public override void SetData(Chart.NewAttendanceInfo data)
    {
        base.SetData(data);

        if (data.Reward_Type == Chart.NewAttendanceRewardType.Costume)
        {
            if (skeleton != null && skeleton.skeletonDataAsset != null)
            {
                costumeSetId = (int)data.Reward_Value;
                skeleton.gameObject.SetActive(true);
                // Removing before adding keeps a single subscription when the item is bound many
                // times.
                skeleton.OnRebuild -= ApplyCostumeSkin;
                skeleton.OnRebuild += ApplyCostumeSkin;
                // The skin is applied right after initializing, and again on any later rebuild
                // through the handler.
                skeleton.Initialize(false);
                ApplyCostumeSkin(skeleton);
            }

            if (nameText != null)
            {
                nameText.gameObject.SetActive(true);
                // The id is zero-padded to four digits: set 12 looks up "Costume_Set_Name_0012".
                nameText.text = TextManager.Get(string.Format("Costume_Set_Name_{0:0000}", data.Reward_Value));
            }

            if (rewardItem != null)
            {
                rewardItem.gameObject.SetActive(false);
            }
        }
        else
        {
            // Clearing the id makes a later rebuild of a reused skeleton skip the old costume.
            costumeSetId = 0;
            if (skeleton != null)
            {
                skeleton.gameObject.SetActive(false);
            }

            if (nameText != null)
            {
                nameText.gameObject.SetActive(false);
            }

            if (rewardItem != null)
            {
                CostItem.Data rewardData = new CostItem.Data(data.Reward_Type, data.Reward_Value);
                rewardItem.gameObject.SetActive(true);
                rewardItem.SetData(rewardData);
            }
        }

        dateText.text = string.Format(TextManager.Get("NewAttendance/Desc/Days"), data.date);

        User.AttendanceData attendanceData = Singleton<DataManager>.Instance.GetTable<User.AttendanceData>("AttendanceData");
        // A weekCount of 0 is written back as 1 on the fetched object, so day 1 counts as current
        // before any attendance.
        if(attendanceData.weekCount == 0)
            attendanceData.weekCount = 1;
        // With weekCount 3, day 3 stays active until claimed, days 1 and 2 show checked, and day 4
        // onward is dimmed without a check.
        if(attendanceData.weekCount == data.date)
        {
            if(attendanceData.weekReceive)
            {
                activateObj.SetActive(false);
                disableObj.SetActive(true);
                disableDateObj.SetActive(true);
                checkObj.SetActive(true);
                effectObj.SetActive(false);
            }
            else
            {
                activateObj.SetActive(true);
                disableObj.SetActive(false);
                disableDateObj.SetActive(false);
                checkObj.SetActive(false);
                effectObj.SetActive(true);
            }
        }
        else if (attendanceData.weekCount > data.date)
        {
            activateObj.SetActive(false);
            disableObj.SetActive(true);
            disableDateObj.SetActive(true);
            checkObj.SetActive(true);
            effectObj.SetActive(false);
        }
        else
        {
            // A future day is dimmed and not checked.
            activateObj.SetActive(false);
            disableObj.SetActive(true);
            disableDateObj.SetActive(true);
            checkObj.SetActive(false);
            effectObj.SetActive(false);
        }
    }
    public override void ClickItem()
    {
        base.ClickItem();
        // Acts only when PopupNewAttendance is the current popup.
        PopupNewAttendance popup = Singleton<PopupManager>.Instance.GetCurrentPopup<PopupNewAttendance>();
        if (popup != null)
        {
            popup.ClickItem(data);
        }
    }
}
