/*
 * Data for one event attendance entry: event and entry ids, date, date type, free and ad rewards,
 * reward flag.
 */
using System.Collections.Generic;
using UnityEngine;

public class EventAttendanceList : MonoBehaviour
{
    public class Data
	{
		public int eventId;
		public int id;

		public int    date;
		public AttendanceList.DateType dateType;
		public List<CostItem.Data> rewardFree;
		public List<CostItem.Data> rewardAds;
		public bool   isReward = false;
	}
}
