/*
 * Declares the event mission list and the row data it passes to each item.
 */
using UnityEngine;
using UnityEngine.UI;

public class EventMissionList : CustomList<EventMissionList.Data>
{
    public class Data
    {
        /// <summary>
        /// Mission id that ClickReward looks up in the user's event MissionIds to find its claim
        /// slot.
        /// </summary>
        public int id;
        public Chart.EventMissionInfo info;
        public double count;
        public bool isReceive;
        public bool isReceivePurchase;
    }
}
