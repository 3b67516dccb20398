/*
 * Declares a list of reward rows, each with a gacha type, step, reward item data and isReceive
 * flag.
 */
using static Chart;

public class GachaRateRewardList : CustomList<GachaRateRewardList.Data>
{
    public class Data
    {
        public GachaType type;
        public int step;
        public CostItem.Data rewardData;
        public bool isReceive;
    }
}
