/// <summary>
/// Row data for one mission bonus step: its chart info, whether it was claimed or can be claimed,
/// and whether it is the last step.
/// </summary>
public class NewMissionBonusList : CustomList<NewMissionBonusList.Data>
{
    public class Data
    {
        public int id;
        public bool isReceive;
        public Chart.NewMissionBonusInfo info;
        public bool isLast;
        public bool isRewardable;
    }
}
