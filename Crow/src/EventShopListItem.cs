/*
 * Displays one event shop entry from an EventShopList.Data row and gates its purchase. SetData
 * fills the title, the reward, the limit line and the price. It enables the purchase button only
 * while the bought count is below Purchase_Limit_Count. ClickPurchase checks the shop event date
 * and then hands the item's info to a PopupEventShopCheckNum popup, which does the purchase
 * itself.
 */
#pragma warning disable 0649
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static Chart;
using User;

public class EventShopListItem : ListItem<EventShopList.Data>
{
    [SerializeField]
    private Text titleText;
    [SerializeField]
    private CostItem rewardItem;
    [SerializeField]
    private Text limitText;
    [SerializeField]
    private CostItem costItem;
    [SerializeField]
    private ButtonUtil purchaseButton;

    /// <summary>
    /// titleText and limitText may be left unassigned, but costItem and purchaseButton are called
    /// without a check, so they must be set in the inspector.
    /// </summary>
    public override void SetData(EventShopList.Data data)
    {
        base.SetData(data);

        if (titleText != null)
        {
            titleText.text = TextManager.Get(data.info.Product_Text);
        }
        
        if (costItem != null)
        {
            // The reward is shown as a plain cost entry built from Product_Type and Product_Value.
            CostItem.Data rewardData = new CostItem.Data
            {
                type = CostItem.Type.COST,
                costType = data.info.Product_Type,
                amount = data.info.Product_Value,
            };
            rewardItem.SetData(rewardData);
        }

        // The button is disabled once the bought count reaches the limit.
        if (data.count >= data.info.Purchase_Limit_Count)
        {
            // With a count of 5 and a limit of 5 the button is disabled, and at a count of 4 it is
            // enabled; a limit of 0 disables it from the start.
            purchaseButton.Disable();
        }
        else
        {
            purchaseButton.Enable();
        }

        if(limitText != null)
        {
            // Period picks the text key. Any other period type shows an empty limit line.
            switch (data.info.Purchase_Limit_Type)
            {
                case ShopPeriod.Onetime:
                    // The first placeholder takes the bought count and the second the limit, so 2
                    // bought of 5 fills them as 2 and 5.
                    limitText.text = string.Format(TextManager.Get("Shop/Purchase/Limit_Count/Desc/Account"), data.count, data.info.Purchase_Limit_Count);
                    break;
                case ShopPeriod.Daily:
                    limitText.text = string.Format(TextManager.Get("Shop/Purchase/Limit_Count/Desc/Daily"), data.count, data.info.Purchase_Limit_Count);
                    break;
                case ShopPeriod.Weekly:
                    limitText.text = string.Format(TextManager.Get("Shop/Purchase/Limit_Count/Desc/Weekly"), data.count, data.info.Purchase_Limit_Count);
                    break;
                case ShopPeriod.Monthly:
                    limitText.text = string.Format(TextManager.Get("Shop/Purchase/Limit_Count/Desc/Monthly"), data.count, data.info.Purchase_Limit_Count);
                    break;
                default:
                    limitText.text = "";
                    break;
            }
        }

        // The price is shown whether or not the limit is reached.
        CostItem.Data price = new CostItem.Data
        {
            type = CostItem.Type.COST,
            costType = data.info.Price_Type,
            amount = data.info.Price_Value,
        };
        costItem.SetData(price);
    }

    /// <summary>
    /// Only the event date is checked here; the purchase itself is left to the popup opened below.
    /// </summary>
    public void ClickPurchase()
    {
        if(!DataManager.Instance.IsEventDate(data.info.Event_Id, Chart.EventType.Shop))
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Event/" + DataManager.Instance.GetEventName(data.info.Event_Id) + "/Event_Pass/EventMission/Desc/Time_Over"));
            return;
        }

        // The lambda reads the data field when it runs, so it uses whatever row is bound at that
        // moment.
        PopupManager.Instance.Open<PopupEventShopCheckNum>(x =>
        {
            x.SetData(data.info);
        });
    }
}
