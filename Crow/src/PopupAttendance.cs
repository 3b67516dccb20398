/*
 * Attendance popup. Start registers a click handler on the list. Open and UpdatePopup reload the
 * list from DataManager and restart a coroutine that shows the time left until the next UTC day.
 * Only the current day's entry reacts: the free reward is claimed first, and after that the ad
 * reward is offered through a rewarded ad. Each claim updates missions, records attendance, opens
 * PopupReward, refreshes this popup and the alert badges, and logs a log_attend event.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PopupAttendance : Popup
{
    [SerializeField]
    private Text remainTimeText;

    [SerializeField]
    private AttendanceList list;

    private void Start()
    {
        list.SetEvent((data) =>
        {
            // Clicks on past or future entries are ignored.
            if (data.dateType == AttendanceList.DateType.Current)
            {
                // Both rewards are taken, so nothing is left to claim today.
                if (data.isRewardFree && data.isRewardAds)
                {
                    return;
                }

                if (data.isRewardFree == false)
                {
                    // The mission count is updated before RewardAttendance records the claim.
                    Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Attendance_Reward, 1);
                    Singleton<DataManager>.Instance.RewardAttendance();

                    PopupManager.Instance.Open<PopupReward>((popup) =>
                    {
                        popup.SetData(data.rewardFree);
                    });
                    UpdatePopup();

                    UIManager.Instance.UpdateAlertAttendance();
                    UIManager.Instance.UpdateAlertMenu();

					var attendanceData = Singleton<DataManager>.Instance.GetTable<User.AttendanceData>("AttendanceData");
					var maxDate = Singleton<DataManager>.Instance.GetChart<Chart.AttendanceTable>("Attendance").rows.Last().date;
					// count is the running attendance number across cycles: with repeat 2, last
					// chart date 7 and date 3 it is 2*7+3 = 17.
					var rewardLog = Util.GetFBRewardLog(new() { data.rewardFree });
					FirebaseManager.Instance.Log("log_attend",
						new FirebaseManager.LogParam("count", (attendanceData.repeat * maxDate + data.date).ToString()),
						new FirebaseManager.LogParam("reward_type", rewardLog.types),
						new FirebaseManager.LogParam("before_quan", rewardLog.before),
						new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
						new FirebaseManager.LogParam("after_quan", rewardLog.after),
						new FirebaseManager.LogParam("type", "Basic"),
						new FirebaseManager.LogParam("slot", "1"));
				}
                else if (data.isRewardAds == false)
                {
                    // Nothing is granted unless the ad is watched fully; a false result leaves the
                    // ad reward claimable.
                    ADManager.Instance.ShowReward((adResult) =>
                    {
                        // 광고 완전 시청 시 보상
                        if (adResult)
                        {
                            Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Ads_Watch_Count, 1, 6);
                            Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Attendance_Reward, 1);
                            Singleton<DataManager>.Instance.RewardAttendance();

                            PopupManager.Instance.Open<PopupReward>((popup) =>
                            {
                                popup.SetData(data.rewardAds);
                            });
                            UpdatePopup();

                            UIManager.Instance.UpdateAlertAttendance();
                            UIManager.Instance.UpdateAlertMenu();

                            var attendanceData = Singleton<DataManager>.Instance.GetTable<User.AttendanceData>("AttendanceData");
                            var maxDate = Singleton<DataManager>.Instance.GetChart<Chart.AttendanceTable>("Attendance").rows.Last().date;
                            var rewardLog = Util.GetFBRewardLog(new() { data.rewardAds });
							// Same event as the free claim, plus skip_flag, which is 1 when ads
							// are removed and 2 otherwise.
							FirebaseManager.Instance.Log("log_attend",
								new FirebaseManager.LogParam("count", (attendanceData.repeat * maxDate + data.date).ToString()),
								new FirebaseManager.LogParam("reward_type", rewardLog.types),
								new FirebaseManager.LogParam("before_quan", rewardLog.before),
								new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
								new FirebaseManager.LogParam("after_quan", rewardLog.after),
								new FirebaseManager.LogParam("skip_flag", Singleton<DataManager>.Instance.IsRemoveAdvertise() ? "1" : "2"),
								new FirebaseManager.LogParam("type", "Basic"),
								new FirebaseManager.LogParam("slot", "1"));
                        }
                    });
                }
            }
        });
    }

    public override void Open()
    {
        base.Open();

        UpdatePopup();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        // The list is refreshed even while inactive; the countdown starts only when the object is
        // active.
        list.UpdateList(Singleton<DataManager>.Instance.GetAttendanceDatas());

        if (!gameObject.activeSelf)
        {
            return;
        }

        // Stops the previous countdown so only one coroutine writes the text.
        if (remainRoutine is not null)
        {
            StopCoroutine(remainRoutine);
        }

        remainRoutine = StartCoroutine(CheckRemainTime());
    }

    private Coroutine remainRoutine;

    private IEnumerator CheckRemainTime()
    {
        int shownSeconds = -1;
        // The loop ends when the object deactivates, and the text is rewritten only when the
        // seconds value changes.
        while (gameObject.activeSelf)
        {
            int remainSecs = ExtensionMethods.GetRemainTimeNextDayUtc(Singleton<ACManager>.Instance.dateTimeUtc);
            if (remainSecs != shownSeconds)
            {
                shownSeconds = remainSecs;
                remainTimeText.text = Util.GetTimeHourString(remainSecs);
            }
            yield return Yielders.EndOfFrame;
        }
    }
}
