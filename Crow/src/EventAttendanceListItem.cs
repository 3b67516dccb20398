/*
 * Fills one row of an event attendance list with a localized date caption, the reward to display
 * and the state overlays. The row's date type picks the case. Fast rows offer the ad reward until
 * rewarded. Current rows show the free reward with a check once rewarded. Future rows are faded
 * and locked.
 */
using UnityEngine;
using UnityEngine.UI;

public class EventAttendanceListItem : ListItem<EventAttendanceList.Data>
{
	[SerializeField] private Text     dayText       = null;
	[SerializeField] private CostItem rewardItem    = null;
	[SerializeField] private CostList rewardList    = null;
	[SerializeField] private GameObject[] advertiseObj   = null;
	[SerializeField] private GameObject fadeObj       = null;
	[SerializeField] private GameObject checkObj      = null;
	[SerializeField] private GameObject todayObj      = null;
	[SerializeField] private GameObject lockObj       = null;

	/// <summary>
	/// Switches every object in advertiseObj together; only an unrewarded Fast row turns them on.
	/// </summary>
	void ShowAdvertiseObj(bool show)
	{
		for (int i = 0; i < advertiseObj.Length; i++)
		{
			advertiseObj[i].SetActive(show);
		}
	}

	public override void SetData(EventAttendanceList.Data data)
	{
		base.SetData(data);

		// The caption key contains the event's name, so each event needs its own Date text, and
		// data.date is passed as the first format argument.
		dayText.text = string.Format(TextManager.Get("Event/" + Singleton<DataManager>.Instance.GetEventName(data.eventId) + "/Event_Attendance/Desc/Date"), data.date);

		// Only these three date types are handled; any other value updates the caption but leaves
		// the reward and every state object as they were.
		if (data.dateType == AttendanceList.DateType.Fast)
        {
            if (data.isReward)
            {
                // rewardItem takes priority over rewardList and shows only rewardFree[0], so
                // rewardFree needs at least one entry.
                if(rewardItem != null)
                {
                    rewardItem.SetData(data.rewardFree[0]);
				}
                else if (rewardList != null)
				{
					rewardList.UpdateList(data.rewardFree);
				}

                ShowAdvertiseObj(false);
                fadeObj.SetActive(true);
                checkObj.SetActive(true);
            }
            else
            {
                if (rewardItem != null)
                {
                    // An unrewarded Fast row shows the ad reward when one exists and falls back to
                    // the free reward when rewardAds is null or empty.
                    if(data.rewardAds != null && data.rewardAds.Count > 0)
					{
                        rewardItem.SetData(data.rewardAds[0]);

					}
                    else
					{
                        rewardItem.SetData(data.rewardFree[0]);
                    }
                }
                else if (rewardList != null)
				{
					if (data.rewardAds != null && data.rewardAds.Count > 0)
					{
						rewardList.UpdateList(data.rewardAds);
					}
					else
					{
						rewardList.UpdateList(data.rewardFree);
					}
				}

                ShowAdvertiseObj(true);
                fadeObj.SetActive(false);
                checkObj.SetActive(false);
            }

            lockObj.SetActive(false);
        }
        else if(data.dateType == AttendanceList.DateType.Current)
        {
            if (rewardItem != null)
            {
                rewardItem.SetData(data.rewardFree[0]);
            }
            else if (rewardList != null)
            {
                rewardList.UpdateList(data.rewardFree);
            }

            ShowAdvertiseObj(false);

            if (data.isReward)
            {
                fadeObj.SetActive(true);
                checkObj.SetActive(true);
            }
            else
            {
                fadeObj.SetActive(false);
                checkObj.SetActive(false);
            }

            lockObj.SetActive(false);
        }
		else if(data.dateType == AttendanceList.DateType.Future)
		{
			if (rewardItem != null)
			{
				rewardItem.SetData(data.rewardFree[0]);
			}
			else if (rewardList != null)
			{
				rewardList.UpdateList(data.rewardFree);
			}

			// Future rows are faded and locked but never checked, whatever isReward says.
			ShowAdvertiseObj(false);
			fadeObj.SetActive(true);
			checkObj.SetActive(false);
			lockObj.SetActive(true);
        }
	}
}
