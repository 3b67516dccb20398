/*
 * Row model for the pass reward list. It holds the step index, pass type and category, and
 * progress toward the step target. For each of four reward tracks (free, ad, purchase, second
 * purchase) it holds the reward and whether it was claimed, and for the purchase tracks whether
 * the pass was bought.
 */
using UnityEngine;

public class PassList : CustomList<PassList.Data>
{
    public class Data
    {
        public int idx;
        public Chart.PassType type;
        public int category;
        public float progress;
        public int stepValue;
        public bool complete;
        public CostItem.Data rewardFree;
        public CostItem.Data rewardAds;
        public CostItem.Data rewardPurchase;
        public CostItem.Data rewardPurchase2;
        public bool isRewardFree;
        public bool isRewardAds;
        public bool isRewardPurchase;
        public bool isRewardPurchase2;
        public bool isPurchase;
        public bool isPurchase2;
    }
}
