/*
 * A list row for one event shop offer. SetData fills in the name, the step, the lock, the purchase
 * limit, the reward list (plus mileage) and which of the ad, purchase or complete buttons shows. A
 * guild gift badge is rebuilt on bind and on each guild state change, and the row listens for
 * those changes only while it is enabled. The click handlers grant an ad-reward offer in place,
 * open the purchase popup or show a "can't buy" notice. All of them read the bound
 * EventPurchaseInfo through DataManager.
 */
#pragma warning disable 0649
using User;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using static Chart;
using Crow.Guild;

public class EventPurchaseListItem : ListItem<EventPurchaseInfo>
{
    [SerializeField]
    private Text purchaseLimitText;
    [SerializeField]
    private CostList rewardList;
    [SerializeField]
    private Text packageNameText;
    [SerializeField]
    private Text stepText;
    [SerializeField]
    private Text purchasePriceText;
    [SerializeField]
    private GameObject adsButton;
    [SerializeField]
    private GameObject purchaseButton;
    [SerializeField]
    private GameObject completeButton;
    [SerializeField]
    private GameObject lockObj;

    /// <summary>
    /// Passed by ref to GuildGiftBadge.Apply, so the badge image it creates or replaces persists on
    /// this row between binds.
    /// </summary>
    private Image giftBadge;
    private const float GiftBadgeSize = 72.0f;

    /// <summary>
    /// Subscription is paired with OnDisable. Both guard on HasInstance, so without a GuildManager
    /// nothing is added or removed.
    /// </summary>
    private void OnEnable()
    {
        if (GuildManager.HasInstance)
            GuildManager.Instance.StateChanged += OnGuildStateChanged;
    }

    private void OnDisable()
    {
        if (GuildManager.HasInstance)
            GuildManager.Instance.StateChanged -= OnGuildStateChanged;
    }

    private void OnGuildStateChanged(Crow.Guild.GuildMyState _) { BindGiftBadge(); }

    /// <summary>
    /// Uses the ShopTable_ID of the first shop info that GuildManager reports as a gift product. It
    /// stays 0 when there is no data, no manager or no match, and is then passed to Apply.
    /// </summary>
    private void BindGiftBadge()
    {
        int resolvedShopTableId = 0;
        if (data != null && GuildManager.HasInstance)
        {
            foreach (var shopInfo in data.GetShopInfos())
            {
                if (GuildManager.Instance.IsGiftProduct(shopInfo.ShopTable_ID))
                {
                    resolvedShopTableId = shopInfo.ShopTable_ID;
                    break;
                }
            }
        }
        Crow.Guild.GuildGiftBadge.Apply((RectTransform)transform, ref giftBadge, resolvedShopTableId, true, GiftBadgeSize);
    }
    // Methods

    public override void SetData(EventPurchaseInfo data)
    {
        base.SetData(data);
        var shopInfo = data.GetShopInfo();
        BindGiftBadge();

        var eventData = DataManager.Instance.GetTable<EventData>(DataManager.Instance.GetEventTableName(data.Event_Id));
        var purchaseList = DataManager.Instance.GetChart<EventPurchaseTable>("EventShopList");

        if(packageNameText != null)
            packageNameText.text = (shopInfo != null) ? TextManager.Get(shopInfo.Product_Name) : string.Empty;
        
        // Current step over the number of rows for the same event. For example, Sort_Index 2 with
        // five matching rows gives "2/5".
        if(stepText != null)
            stepText.text = data.Sort_Index.ToString() + "/" + purchaseList.rows.Count(row => row.Event_Id == data.Event_Id).ToString();

        // The prerequisite offer, whose id equals Product_Unlock. It is null when no row matches,
        // and SingleOrDefault throws if more than one matches.
        EventPurchaseInfo reqPurchaseInfo = purchaseList.rows.SingleOrDefault(x => data.Product_Unlock == x.EventshopListTable_Id);

        // On the test server, or when both review checks pass, the row is never locked, whatever
        // the prerequisite.
        bool review = GameManager.Instance.serverType == GameManager.ServerType.Test ||
            (DataManager.Instance.CanReviewPurchaseChristmasProduct(data.Event_Id, shopInfo, Chart.EventType.ShopList) &&
             DataManager.Instance.IsSeasonEventTabUnlocked(data.Event_Id, Chart.EventType.Shop));
        if (review)
        {
            lockObj.SetActive(false);
        }
        else if (reqPurchaseInfo != null && reqPurchaseInfo.IsPurchased() == false)
        {
            lockObj.SetActive(true);
        }
        else
        {
            lockObj.SetActive(false);
        }

        if (shopInfo != null)
        {
            var currentCount = data.GetBuyCount();
            // Reads lockObj, so it must run after the lock state above is set. The limit text
            // hides while the row is locked.
            purchaseLimitText.gameObject.SetActive(!lockObj.activeSelf);
            purchaseLimitText.text = string.Format(TextManager.Get("Popup/Purchase/Event/" + DataManager.Instance.GetEventName(data.Event_Id) + "/Desc/Limit_Count"), currentCount, shopInfo.Purchase_Limit_Count);

            var list = shopInfo.GetRewardDatas();
            // A positive mileage value is appended to the list from GetRewardDatas as an extra
            // COST entry before display.
            if(shopInfo.Product_Mileage_Value > 0.0)
            {
                var data_mileage = new CostItem.Data
                {
                    type = CostItem.Type.COST,
                    costType = CostType.Mileage,
                    amount = shopInfo.Product_Mileage_Value,
                };
                list.Add(data_mileage);
            }
            rewardList.UpdateList(list);

            // With a limit of 3 and 3 bought, only the complete button shows. Otherwise Price_Type
            // decides between the ad button and the purchase button.
            if (currentCount >= shopInfo.Purchase_Limit_Count)
            {
                adsButton.SetActive(false);
                purchaseButton.SetActive(false);
                completeButton.SetActive(true);
            }
            else
            {
                completeButton.SetActive(false);

                if (shopInfo.Price_Type == ShopPriceType.Ads)
                {
                    adsButton.SetActive(true);
                    purchaseButton.SetActive(false);
                }
                else
                {
                    adsButton.SetActive(false);
                    purchaseButton.SetActive(true);
                }
            }

            UpdatePurchasePrice(shopInfo);
        }
    }

    /// <summary>
    /// Sets the purchase button label from the event's localized key. It does nothing when no text
    /// is assigned.
    /// </summary>
    private void UpdatePurchasePrice(ShopInfo info)
    {
        if (purchasePriceText == null)
            return;

        purchasePriceText.text = TextManager.Get("Popup/Purchase/Event/" + DataManager.Instance.GetEventName(data.Event_Id) + "/Btn/Purchase");
    }

    /// <summary>
    /// Checks the event date and purchasability before the ad. The purchasability check repeats in
    /// the callback, so the grant reflects the state when the ad ends.
    /// </summary>
    public void ClickAdvertise()
    {
        var offer = data;
        if (offer == null)
            return;

        if (!DataManager.Instance.IsEventDate(offer.Event_Id, Chart.EventType.ShopList))
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Event/" + DataManager.Instance.GetEventName(data.Event_Id) + "/Event_Pass/EventMission/Desc/Time_Over"));
            return;
        }

        var product = offer.GetShopInfo();
        var userData = DataManager.Instance.GetTable<EventData>(DataManager.Instance.GetEventTableName(offer.Event_Id));

        if (!DataManager.Instance.CanPurchaseEventProduct(offer, product, userData))
            return;

        ADManager.Instance.ShowReward(x =>
        {
            if (x)
            {
                if (!DataManager.Instance.CanPurchaseEventProduct(offer, product, userData))
                    return;

                // Bumps the ad-watch and shop-purchase mission counters before the buy is recorded
                // and the rewards granted.
                DataManager.Instance.UpdateMissionCount(MissionType.Ads_Watch_Count, 1, 8);
                DataManager.Instance.UpdateMissionCount(MissionType.Shop_Purchase_Count, 1, product.ShopTable_ID);

                userData.AddBuyItem(product.ShopTable_ID);

                // The before, amount and after values in rewardLog feed the analytics entry below.
                var rewardLog = Util.GrantRewardWithLog(product.GetRewardDatas());

                PopupManager.Instance.Open<PopupReward>(popup => { popup.SetData(product.GetRewardDatas()); });
                PopupManager.Instance.UpdateAllPopup();

                FirebaseManager.Instance.Log("log_shop", new FirebaseManager.LogParam("count", "1"),                                        // 구매 개수
                                            new FirebaseManager.LogParam("reward_type", product.ShopTable_ID.ToString()),                // 상품 종류
                                            new FirebaseManager.LogParam("before_quan", rewardLog.before),                               // 구매 전 수량
                                            new FirebaseManager.LogParam("reward_quan", rewardLog.amount),                               // 구매 수량
                                            new FirebaseManager.LogParam("after_quan", rewardLog.after),                                 // 구매 후 수량
                                            new FirebaseManager.LogParam("skip_flag", DataManager.Instance.IsRemoveAdvertise() ? "1" : "2")); // 광고 제거 여부
            }
        });
    }

    /// <summary>
    /// Checks window visibility rather than the event date. When the window is closed, it shows the
    /// time-over message and closes the list popup too.
    /// </summary>
    public void ClickPurchase()
    {
        if (!DataManager.Instance.IsSeasonEventWindowVisible(data.Event_Id, Chart.EventType.ShopList))
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Event/" + DataManager.Instance.GetEventName(data.Event_Id) + "/Event_Pass/EventMission/Desc/Time_Over"));
            PopupManager.Instance.GetCurrentPopup<PopupEventPurchaseList>()?.Close();
            return;
        }

        var offer = data;
        // Captures data in a local so the popup callback gets this offer.
        PopupManager.Instance.OpenUnique<PopupEventPurchase>(x => { x.SetData(offer); });
    }

    /// <summary>
    /// Reached only through the complete button, which shows once the purchase limit is hit. It
    /// just shows a notice.
    /// </summary>
    public void ClickComplete()
    {
        PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Event/" + DataManager.Instance.GetEventName(data.Event_Id) + "/Desc/Impossible/Purchase"));
    }
}
