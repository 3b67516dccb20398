/*
 * A row in the event reward list, drawn in one of two layouts. Repeat rows show a repeat panel,
 * whose claimable count comes from the event's points left after every non-repeat target. Other
 * rows show the step index, the free and paid reward slots with claimed checks, a lock until the
 * season pass is bought, and a two-part gauge. The click handlers mark a reward received on
 * EventData, grant it, refresh PopupEvent and log it. ClickRepeat hands off to DataManager.
 */
#pragma warning disable 0649
using UnityEngine;
using UnityEngine.UI;
using User;
using static Chart;
using System.Text;

public class EventRewardListItem : ListItem<EventRewardList.Data>
{
    [SerializeField]
    private GameObject normalObj;
    [SerializeField]
    private Text idxText;
    [SerializeField]
    private EventPassStepGraphic stepGraphic;
    [SerializeField]
    private CostItem rewardFree;
    [SerializeField]
    private GameObject rewardFreeDisable;
    [SerializeField]
    private GameObject rewardFreeCheck;
    [SerializeField]
    private CostItem rewardPurchase;
    [SerializeField]
    private GameObject rewardPurchaseDisable;
    [SerializeField]
    private GameObject rewardPurchaseCheck;
    [SerializeField]
    private GameObject lockObj;
    [SerializeField]
    private Image gauge1;
    [SerializeField]
    private GameObject gaugeObj1;
    [SerializeField]
    private Image gauge2;
    [SerializeField]
    private GameObject gaugeObj2;

    // For Repeat RewardList Item
    [SerializeField]
    private GameObject repeatObj;
    [SerializeField]
    private Image repeatRewardIcon;
    [SerializeField]
    private Text repeatRewardAmountText;
    [SerializeField]
    private Text repeatProgressText;
    [SerializeField]
    private GameObject repeatRewardAvailbleObj;
    [SerializeField]
    private EventTextSetter eventTextSetter;

    // Methods

    public override void SetData(EventRewardList.Data data)
    {
        base.SetData(data);

        // The repeat layout returns early, so the normal-row fields below are left untouched.
        if (data.info.Reward_Limit_Type == ShopPeriod.Repeat)
        {
            normalObj.SetActive(false);
            repeatObj.SetActive(true);

            var eventData = DataManager.Instance.GetTable<EventData>(DataManager.Instance.GetEventTableName(data.info.Event_Id));
            var eventRewardTable = DataManager.Instance.GetChart<EventRewardTable>("EventReward");

            // Repeat RewardInfo 미리 찾아두기.
            var sb = new StringBuilder();
            sb.Append("Graphic/Cost/");

            EventRewardInfo repeatRewardInfo = null;
            double sumReqNormalRewardPoints = 0;

            // Over this event's rows, keeps the single Repeat row and sums the Target_Value of all
            // the others. A second Repeat row throws.
            for (int i = 0; i < eventRewardTable.rows.Length; i++)
            {
                var eventRewardInfo = eventRewardTable.rows[i];
                if (data.info.Event_Id == eventRewardInfo.Event_Id)
                {
                    if (eventRewardInfo.Reward_Limit_Type == ShopPeriod.Repeat)
                    {
                        if (repeatRewardInfo != null)
                            throw new System.InvalidOperationException($"EventReward has two repeat rows for event {eventRewardInfo.Event_Id}");
                        repeatRewardInfo = eventRewardInfo;
                    }
                    else
                    {
                        sumReqNormalRewardPoints += eventRewardInfo.Target_Value;
                    }
                }
            }
            // The icon path is "Graphic/Cost/" followed by the repeat row's Target_Type name.
            sb.Append(repeatRewardInfo.Target_Type.ToString());

            repeatRewardIcon.sprite = BundleManager.Load<Sprite>(sb.ToString());

            if(eventTextSetter != null)
            {
                eventTextSetter.eventId = data.info.Event_Id;
            }

            if (eventData.Points >= sumReqNormalRewardPoints)
            {
                // With normal targets summing to 100, 350 points, a repeat target of 50 and 2
                // repeats already received: 350-100-100 = 150, so 3 can be claimed, and the
                // progress text shows 150.
                double calculatedPoints = eventData.Points - sumReqNormalRewardPoints - (repeatRewardInfo.Target_Value * eventData.RewardReceiveRepeatCount);

                var canClamedCount = Mathf.FloorToInt((float)(calculatedPoints / repeatRewardInfo.Target_Value));

                repeatRewardAvailbleObj.SetActive(canClamedCount > 0);

                repeatRewardAmountText.text = "x " + canClamedCount;
                repeatProgressText.text = calculatedPoints.ToString();
            }
            else
            {
                // Points still below the normal targets show zero and hide the available marker.
                repeatRewardAmountText.text = "x 0";
                repeatProgressText.text = "0";

                repeatRewardAvailbleObj.SetActive(false);
            }

            return;
        }

        normalObj.SetActive(true);
        repeatObj.SetActive(false);

        idxText.text = data.info.Sort_Index.ToString();

        if(stepGraphic != null)
        {
            stepGraphic.SetComplete(data.complete);
            // The index color changes only when a step graphic is assigned: white when complete,
            // dark gray otherwise.
            idxText.color = data.complete ? Color.white : new Color(0.28f, 0.28f, 0.25f);
        }

        CostItem.Data rewardFreeData = new CostItem.Data
        {
            type = data.info.Normal_Product_Type,
            costType = data.info.Normal_Reward_Type,
            typeId = data.info.Normal_Product_Id,
            amount = data.info.Normal_Reward_Value,
        };
        rewardFree.SetData(rewardFreeData);

        // The overlay covers a slot that is not reached yet or already claimed. The check shows
        // only when it is claimed. The paid slot below follows the same rule with
        // isReceivePurchase.
        rewardFreeDisable.SetActive(!data.complete || (data.complete && data.isReceive));
        rewardFreeCheck.SetActive(data.complete && data.isReceive);

        CostItem.Data rewardPurchaseData = new CostItem.Data
        {
            type = data.info.Purchase_Product_Type,
            costType = data.info.Purchase_Reward_Type,
            typeId = data.info.Purchase_Product_Id,
            amount = data.info.Purchase_Reward_Value,
        };
        rewardPurchase.SetData(rewardPurchaseData);

        rewardPurchaseDisable.SetActive(!data.complete || (data.complete && data.isReceivePurchase));
        rewardPurchaseCheck.SetActive(data.complete && data.isReceivePurchase);

        // Paid rewards stay locked until the season pass for this event is bought.
        lockObj.SetActive(!DataManager.Instance.IsSeasonPassEventPurchased(data.info.Event_Id));

        // The first step hides the left gauge segment and the last step hides the right one.
        // Middle steps show both.
        if (data.info.Sort_Index == 1)
        {
            gaugeObj1.SetActive(false);
            gaugeObj2.SetActive(true);
        }
        else if (data.isLast)
        {
            gaugeObj1.SetActive(true);
            gaugeObj2.SetActive(false);
        }
        else
        {
            gaugeObj1.SetActive(true);
            gaugeObj2.SetActive(true);
        }

        if (data.complete)
        {
            gauge1.fillAmount = 1;
            gauge2.fillAmount = data.progress;
        }
        else
        {
            // Incomplete rows fill only the left half. progress 0.25 gives 0.5, and 0.5 fills it
            // fully.
            gauge1.fillAmount = data.progress / 0.5f;
            gauge2.fillAmount = 0;
        }
    }

    /// <summary>
    /// Claims only a completed, unclaimed free reward, within the event date. ReceiveReward marks
    /// it before the grant. The grant data carries only type COST, cost type and amount, unlike the
    /// display data.
    /// </summary>
    public void ClickFree()
    {
        if(!DataManager.Instance.IsEventDate(data.info.Event_Id, Chart.EventType.Reward))
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Event/" + DataManager.Instance.GetEventName(data.info.Event_Id) + "/Event_Pass/EventMission/Desc/Time_Over"));
            return;
        }

        if (data.complete && !data.isReceive)
        {
            var eventData = DataManager.Instance.GetTable<EventData>(DataManager.Instance.GetEventTableName(data.info.Event_Id));
            eventData.ReceiveReward(data.id);

            CostItem.Data rewardFreeData = new CostItem.Data
            {
                type = CostItem.Type.COST,
                costType = data.info.Normal_Reward_Type,
                amount = data.info.Normal_Reward_Value,
            };

            var rewardLog = Util.GrantRewardWithLog(new() { rewardFreeData });
            PopupManager.Instance.Open<PopupReward>(x => { x.SetData(rewardFreeData); });
            // Refreshes PopupEvent so the rows rebind with the new received flags.
            PopupManager.Instance.UpdatePopup<PopupEvent>();

            // Logged with type "1" for the free slot; the paid slot logs "3".
            FirebaseManager.Instance.Log("log_pass",
                new FirebaseManager.LogParam("idx", $"Season_{data.info.Event_Id}"),
                new FirebaseManager.LogParam("type", "1"),
                new FirebaseManager.LogParam("stage", data.info.Sort_Index.ToString()),
                new FirebaseManager.LogParam("reward_type", rewardLog.types),
                new FirebaseManager.LogParam("before_quan", rewardLog.before),
                new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                new FirebaseManager.LogParam("after_quan", rewardLog.after),
                new FirebaseManager.LogParam("slot", "1"));
        }
    }

    public void ClickPurchase()
    {
        if (!DataManager.Instance.IsEventDate(data.info.Event_Id, Chart.EventType.Reward))
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Event/" + DataManager.Instance.GetEventName(data.info.Event_Id) + "/Event_Pass/EventMission/Desc/Time_Over"));
            return;
        }

        // Without the pass, it grants nothing. It opens the season pass popup, or shows time-over
        // when no pass shop info exists.
        if (!DataManager.Instance.IsSeasonPassEventPurchased(data.info.Event_Id))
        {
            if (DataManager.Instance.GetSeasonPassShopInfo(data.info.Event_Id) == null)
            {
                PopupManager.Instance.SimpleMessage(TextManager.Get("Event/" + DataManager.Instance.GetEventName(data.info.Event_Id) + "/Event_Pass/EventMission/Desc/Time_Over"));
                return;
            }

            PopupManager.Instance.Open<PopupEventSeasonPass>(x => { x.SetEventId(data.info.Event_Id); });
            return;
        }

        if (data.complete && !data.isReceivePurchase)
        {
            var eventData = DataManager.Instance.GetTable<EventData>(DataManager.Instance.GetEventTableName(data.info.Event_Id));
            eventData.ReceiveRewardPurchase(data.id);

            CostItem.Data rewardPurchaseData = new CostItem.Data
            {
                type = CostItem.Type.COST,
                costType = data.info.Purchase_Reward_Type,
                amount = data.info.Purchase_Reward_Value,
            };

            var rewardLog = Util.GrantRewardWithLog(new() { rewardPurchaseData });
            PopupManager.Instance.Open<PopupReward>(x => { x.SetData(rewardPurchaseData); });
            PopupManager.Instance.UpdatePopup<PopupEvent>();

            FirebaseManager.Instance.Log("log_pass",
                new FirebaseManager.LogParam("idx", $"Season_{data.info.Event_Id}"),
                new FirebaseManager.LogParam("type", "3"),
                new FirebaseManager.LogParam("stage", data.info.Sort_Index.ToString()),
                new FirebaseManager.LogParam("reward_type", rewardLog.types),
                new FirebaseManager.LogParam("before_quan", rewardLog.before),
                new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                new FirebaseManager.LogParam("after_quan", rewardLog.after),
                new FirebaseManager.LogParam("slot", "1"));
        }
    }

    /// <summary>
    /// Checks the event date, then lets DataManager grant the repeat reward, and refreshes the
    /// event popup.
    /// </summary>
    public void ClickRepeat()
    {
        if (!DataManager.Instance.IsEventDate(data.info.Event_Id, Chart.EventType.Reward))
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Event/" + DataManager.Instance.GetEventName(data.info.Event_Id) + "/Event_Pass/EventMission/Desc/Time_Over"));
            return;
        }

        DataManager.Instance.RewardEventRepeat(data.info.Event_Id);
        PopupManager.Instance.UpdatePopup<PopupEvent>();
    }
}
