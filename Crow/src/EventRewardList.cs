/*
 * Row model for event reward lists: reward info, claim flags, progress and position, filled by the
 * caller.
 */
using static Chart;

public class EventRewardList : CustomList<EventRewardList.Data>
{
    public class Data
    {
        public int id;
        public EventRewardInfo info;
        public int count;
        public bool isReceive;
        public bool isReceivePurchase;
        public bool complete;
        public float progress;
        public bool isLast;
        public int rewardCount;
    }
}
