/*
 * Row type for the raid reward list: a step number and its rewards.
 */
using Spine.Unity;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class RaidRewardList : CustomList<RaidRewardList.Data>
{
    public class Data
    {
        public int step;
        public List<CostItem.Data> rewards;
    }
}
