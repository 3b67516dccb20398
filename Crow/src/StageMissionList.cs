
public class StageMissionList : CustomList<StageMissionList.Data>
{
    /// <summary>
    /// One stage mission row. Its progress decides whether the reward can be claimed.
    /// </summary>
    public class Data
    {
        public int idx;
        public int time;
        public int count;
        public int stage;
        public CostItem.Data reward;
        public User.MissionProgressType progress;
    }
}
