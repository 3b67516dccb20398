/*
 * Shows one reward history entry with its localized title, its date string and a single reward
 * icon. The icon uses the first element of rewardDatas when present. Otherwise it builds cost data
 * from the entry's own type, id and amount.
 */
using UnityEngine;
using UnityEngine.UI;
using User;
using static Chart;

    public class RewardHistoryListItem : ListItem<RewardHistoryInfo>
    {
        [SerializeField] private Text titleText;
        [SerializeField] private Text rewardDateText;
        [SerializeField] private CostItem rewardItem;

        public override void SetData(RewardHistoryInfo data)
        {
            base.SetData(data);

            titleText.text = TextManager.Get(data.title);
            rewardDateText.text = data.date;

            if (data.rewardDatas != null && data.rewardDatas.Length > 0)
            {
                rewardItem.SetData(data.rewardDatas[0]);
            }
            else
            {
                // In this fallback, the entry's numeric id is cast directly to a CostType value.
                var info = new CostItem.Data();
                info.type = data.type;
                info.costType = (CostType)data.id;
                info.amount = data.amount;

                rewardItem.SetData(info);
            }
        }
    }
