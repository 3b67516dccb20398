/*
 * Holds one damage-milestone reward row: the damage threshold, the reward, and three flags that
 * pick the row's button state.
 */
using UnityEngine;

public class IdleRankDamageRewardList : CustomList<IdleRankDamageRewardList.Data>
{
    public class Data
    {
        public int idx;
        public double damage;
        public CostItem.Data rewardData;
        public bool isRewardable;
        public bool isAchieve;
        public bool isReceive;
    }
}
