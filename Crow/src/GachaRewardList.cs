/*
 * Holds the rows of a summon reward list and makes every shown row skip its reveal wait at once.
 */
using UnityEngine;

public class GachaRewardList : CustomList<GachaRewardList.Data>
{
    public class Data
    {
        public int id;
        public float delay;
        public int grade;

        public int tier;

        public CostItem.Data rewardData;
    }

    public void SkipDelay()
    {
        for (int i = 0; i < listItems.Count; i++)
        {
            // Each row is cast to GachaRewardListItem, so each row must be one.
            GachaRewardListItem item = (GachaRewardListItem)listItems[i];
            item.SkipDelay();
        }
    }
}
