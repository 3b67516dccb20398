/*
 * Quantity picker for buying a shop product with gem, mileage, friend points or knight parts
 * material. SetData refuses anything IsCurrencyPurchasable rejects, works out how many units the
 * player can afford and may still buy, and starts at one unit when one is affordable. The Min,
 * Minus, Plus and Max buttons move currentNum and refresh the total cost, the reward preview and
 * the buy button. ClickPurchase debits the currency locally and grants the rewards, except for
 * products that grant an arena reset ticket. Those go through
 * ArenaResetTicketGemPurchaseCoordinator and answer by callback, which a generation counter
 * discards if the popup was rebound or hidden in the meantime.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class PopupShopCheckNum : Popup
{
	[SerializeField] private CostItem hasCost = null;
	[SerializeField] private Text nameText = null;
	[SerializeField] private Text currentNumText = null;
	[SerializeField] private CostItem rewardItem = null;
	[SerializeField] private ButtonUtil buyButton = null;

	/// <summary>
	/// Chosen quantity; it starts at 0 when even one unit is unaffordable.
	/// </summary>
	private int currentNum = 0;
	private Chart.ShopInfo data = null;
	/// <summary>
	/// Units affordable with the current balance, clamped to 0..int.MaxValue and capped at 1 for
	/// arena ticket products.
	/// </summary>
	private int maxCount;
	/// <summary>
	/// Units still allowed by the purchase limit, or maxCount when the product has no limit.
	/// </summary>
	private int remainCount;
	private Chart.CostType costType;

	[SerializeField] private CostItem purchaseCostItem = null;
	private CostItem.Data purchaseData;

    /// <summary>
    /// Incremented on every SetData, OnEnable and OnDisable. An arena purchase callback compares it
    /// with the value captured at start, so a result arriving after a rebind or hide is ignored.
    /// </summary>
    private int arenaPurchaseViewGeneration = 0;

    /// <summary>
    /// Accepts only products priced in one of the four handled currencies, with a positive price,
    /// no mileage payout and no cash gem in Product_Type; null gives false. SetData and
    /// ClickPurchase both call it, so no product reaches the local debit path without passing.
    /// </summary>
    private static bool IsCurrencyPurchasable(Chart.ShopInfo shopInfo)
    {
        if (shopInfo == null) return false;
        var priceType = shopInfo.Price_Type;
        if (priceType != Chart.ShopPriceType.Gem && priceType != Chart.ShopPriceType.Mileage &&
            priceType != Chart.ShopPriceType.Friend_Point && priceType != Chart.ShopPriceType.KnightPartsMTL) return false;
        if (shopInfo.Price_Value <= 0) return false;
        if (shopInfo.Product_Mileage_Value > 0d) return false;
        if (shopInfo.Product_Type != null && Array.IndexOf(shopInfo.Product_Type, Chart.CostType.Gem_Cash) >= 0) return false;
        return true;
    }

    public void SetData(Chart.ShopInfo shopInfo)
	{
        // Bumped before validation, so a purchase in flight for the previous product is discarded
        // even when this product is refused.
        arenaPurchaseViewGeneration++;
        if (!IsCurrencyPurchasable(shopInfo))
        {
            Debug.LogError("[Shop] Currency purchase refused for product " + (shopInfo != null ? shopInfo.ShopTable_ID.ToString() : "null"));
            Close();
            return;
        }
        data = shopInfo;
		nameText.text = TextManager.Get(shopInfo.Product_Name);
		var shopData = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData");
		double currentHasCost = 0;
		if(shopInfo.Price_Type == Chart.ShopPriceType.Mileage)
		{
			currentHasCost = Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.Mileage);
			costType = Chart.CostType.Mileage;
		}
		else if(shopInfo.Price_Type == Chart.ShopPriceType.Gem)
		{
			currentHasCost = Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.Gem);
			costType = Chart.CostType.Gem;
		}
		else if(shopInfo.Price_Type == Chart.ShopPriceType.Friend_Point)
		{
			currentHasCost = Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.FriendPoint);
			costType = Chart.CostType.FriendPoint;
		}
		else if(shopInfo.Price_Type == Chart.ShopPriceType.KnightPartsMTL)
		{
			currentHasCost = Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.KnightPartsMTL);
			costType = Chart.CostType.KnightPartsMTL;
		}

		hasCost.Set(costType);
		// Example: a balance of 1050 at price 100 gives floor(10.5) = 10. The Min keeps a huge
		// balance from overflowing the int cast. The price is already known to be positive, so
		// there is no division by zero.
		maxCount = (int)Math.Max(0, Math.Min(int.MaxValue, Math.Floor(currentHasCost / shopInfo.Price_Value)));
        // Arena reset ticket products are bought one at a time.
        if (GrantsArenaResetTicket(shopInfo))
            maxCount = Math.Min(maxCount, 1);
        // With a limit of 5 and 3 already bought, remainCount is 2.
        remainCount = (shopInfo.Purchase_Limit_Count > 0) ? shopInfo.Purchase_Limit_Count - shopData.GetBuyCount(shopInfo) : maxCount;
		currentNum = currentHasCost >= shopInfo.Price_Value ? 1 : 0;
		currentNumText.text = currentNum.ToString();

		//버튼 잠그고 풀고
		purchaseData = new CostItem.Data();
		// purchaseData holds the total shown by purchaseCostItem; the click handlers only rewrite
		// its amount, and UpdatePurchaseButton reads it for the balance check.
		purchaseData.type = CostItem.Type.COST;
		purchaseData.costType = costType;
		purchaseData.amount = data.Price_Value * currentNum;
		purchaseCostItem.SetData(purchaseData);
		UpdatePurchaseButton();
		UpdateReward();
	}

	private void UpdateReward()
	{
		// The preview shows only the first reward entry multiplied by currentNum; an empty reward
		// list throws on the index.
		var reward = data.GetRewardDatas()[0];
		reward.amount = reward.amount * currentNum;
		rewardItem.SetData(reward);
	}

	private void UpdatePurchaseButton()
	{
        // A pending arena ticket purchase can be retried while no purchase is running.
        if (data != null && GrantsArenaResetTicket(data))
        {
            // While any arena purchase is running the button stays disabled. A pending purchase
            // for this product enables it without the quantity and balance check below.
            if (Crow.Arena.ArenaResetTicketGemPurchaseCoordinator.IsBusy)
            {
                buyButton.Disable();
                return;
            }
            if (Crow.Arena.ArenaResetTicketGemPurchaseCoordinator.HasPendingFor(data.ShopTable_ID))
            {
                buyButton.Enable();
                return;
            }
        }
        // Otherwise at least one unit and enough balance for the current total are needed.
        if (currentNum > 0 && Singleton<DataManager>.Instance.HasCost(purchaseData.costType, purchaseData.amount))
			buyButton.Enable();
		else
			buyButton.Disable();
	}

	public void ClickMin()
	{
		// With maxCount 0 the quantity is left unchanged.
		if (maxCount > 0) currentNum = 1;
		currentNumText.text = currentNum.ToString();
		purchaseData.amount = data.Price_Value * currentNum;
		purchaseCostItem.SetData(purchaseData);
		UpdatePurchaseButton();
		UpdateReward();
	}

	public void ClickMinus()
	{
		if (currentNum > 0) currentNum--;
		currentNumText.text = currentNum.ToString();
		purchaseData.amount = data.Price_Value * currentNum;
		purchaseCostItem.SetData(purchaseData);
		UpdatePurchaseButton();
		UpdateReward();
	}

	public void ClickPlus()
	{
		// At most one of the two lines applies, capping Plus at the smaller limit. Example:
		// maxCount 3 and remainCount 2 skip the first line, and the second stops the count at 2.
		if (maxCount <= remainCount && currentNum < maxCount) currentNum++;
		if (remainCount < maxCount && currentNum < remainCount) currentNum++;
			
		currentNumText.text = currentNum.ToString();
		purchaseData.amount = data.Price_Value * currentNum;
		purchaseCostItem.SetData(purchaseData);
		UpdatePurchaseButton();
		UpdateReward();
	}
	
	public void ClickMax()
	{
		currentNum = maxCount < remainCount ? maxCount : remainCount;
		currentNumText.text = currentNum.ToString();
		purchaseData.amount = data.Price_Value * currentNum;
		purchaseCostItem.SetData(purchaseData);
		UpdatePurchaseButton();
		UpdateReward();
	}

	public void ClickPurchase()
    {
        if (!IsCurrencyPurchasable(data))
        {
            Debug.LogError("[Shop] Currency purchase refused for product " + (data != null ? data.ShopTable_ID.ToString() : "null"));
            Close();
            return;
        }
        // ArenaResetTicket-granting products are authorized only through
        // the isolated Arena purchase path; never local debit and reward.
        if (GrantsArenaResetTicket(data) && Crow.Arena.ArenaResetTicketGemPurchaseCoordinator.HasPendingFor(data.ShopTable_ID))
        {
            PurchaseArenaResetTicket();
            return;
        }
        // The total is computed in double so that quantity times price cannot overflow; a positive
        // quantity with a NaN, infinite or non-positive total is refused.
        var total = data.Price_Value * (double)currentNum;
        if (currentNum > 0 && (total <= 0 || double.IsNaN(total) || double.IsInfinity(total)))
        {
            Debug.LogError("[Shop] Currency purchase refused, invalid total " + total + " for product " + data.ShopTable_ID);
            return;
        }
        // With quantity 0 nothing is bought. If one unit is unaffordable, the empty-currency
        // message is shown, plus the cost-claim popup during a normal battle.
        if (currentNum <= 0)
		{
            if(!Singleton<DataManager>.Instance.HasCost(costType, data.Price_Value))
			{
				if(Singleton<BattleManager>.HasInstance)
				{
					if(Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal)
					{
						Singleton<PopupManager>.Instance.Open<PopupCostClaim>((x) => x.SetData(costType, data.Price_Value)); 
					}
				}
				Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Shop/Product/Purchase/Coin_Empty"));
			}
            return;
        }
		// Arena ticket products never reach the local debit below; they are bought only through
		// the coordinator.
		if (GrantsArenaResetTicket(data))
		{
			PurchaseArenaResetTicket();
			return;
		}

		// Read before the debit for the log's former amount.
		var originalCost = Singleton<DataManager>.Instance.GetCurrentCost(costType);
        var shopData = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData");

        // A limit of 0 means unlimited; otherwise past buys plus this quantity must fit. Example:
        // with limit 5 and 3 bought, a quantity of 2 passes and 3 does nothing.
        if (shopData.GetBuyCount(data) + currentNum <= data.Purchase_Limit_Count || data.Purchase_Limit_Count == 0)
        {
			// When UseCost returns false, only the empty-currency message is shown and nothing is
			// granted.
			if(Singleton<DataManager>.Instance.UseCost(costType, total))
			{
				Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Shop_Purchase_Count, currentNum, data.ShopTable_ID);
	            var rewards = data.GetRewardDatas();
	            for (int i = 0; i < rewards.Count; i++)
					rewards[i].amount *= currentNum;
	
	            shopData.AddBuyItem(data, currentNum);
	
	            var rewardLog = Util.GetFBRewardLog(rewards);
	            Singleton<UIManager>.Instance.RefreshPopup<MainPopupShop>();
	            Singleton<PopupManager>.Instance.Open<PopupReward>((x) => x.SetData(rewards));
				this.Close();
				
				Singleton<FirebaseManager>.Instance.Log("log_shop", new FirebaseManager.LogParam("count", currentNum.ToString())
				, new FirebaseManager.LogParam("used_type", Singleton<DataManager>.Instance.GetCostIdx(costType).ToString())
				, new FirebaseManager.LogParam("former_quan", originalCost.ToString())
				, new FirebaseManager.LogParam("used_quan", total.ToString())
				, new FirebaseManager.LogParam("keep_quan", Singleton<DataManager>.Instance.GetCurrentCost(costType).ToString())
				, new FirebaseManager.LogParam("reward_type", rewardLog.types) 
				, new FirebaseManager.LogParam("before_quan", rewardLog.before) 
				, new FirebaseManager.LogParam("reward_quan", rewardLog.amount)
				, new FirebaseManager.LogParam("after_quan", rewardLog.after));	

				// Shop data is saved last, after the buy count, rewards popup and log.
				shopData.SaveData();
			}
			else
			{
				Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Shop/Product/Purchase/Coin_Empty"));
			}
		}
    }

    // Products whose rewards include an arena reset ticket.
    private static bool GrantsArenaResetTicket(Chart.ShopInfo shopInfo)
        => shopInfo.Product_Type != null && Array.IndexOf(shopInfo.Product_Type, Chart.CostType.ArenaResetTicket) >= 0;

    /// <summary>
    /// Listens to coordinator changes only while visible, so the button tracks busy and pending
    /// state; OnDisable unsubscribes.
    /// </summary>
    private void OnEnable()
    {
        arenaPurchaseViewGeneration++;
        Crow.Arena.ArenaResetTicketGemPurchaseCoordinator.Changed += RefreshArenaPurchaseButton;
    }

    private void OnDisable()
    {
        arenaPurchaseViewGeneration++;
        Crow.Arena.ArenaResetTicketGemPurchaseCoordinator.Changed -= RefreshArenaPurchaseButton;
    }

    private void RefreshArenaPurchaseButton()
    {
        // These checks skip refreshes after destruction and before SetData has bound a product.
        if (this != null && gameObject.activeInHierarchy && data != null && purchaseData != null)
            UpdatePurchaseButton();
    }

    // True while this view still shows the same product it started the purchase for.
    private bool IsCurrentArenaPurchaseView(Chart.ShopInfo info, int viewGeneration)
        => this != null && gameObject.activeInHierarchy && viewGeneration == arenaPurchaseViewGeneration && ReferenceEquals(data, info);

    /// <summary>
    /// Captures the product, view generation, user id and account data generation before the async
    /// call. The callback acts only if the popup still shows that product in the same generation
    /// and the identity is still current. The rewards for the reward popup are built up front.
    /// </summary>
    private void PurchaseArenaResetTicket()
    {
        var info = data;
        var viewGeneration = arenaPurchaseViewGeneration;
        var uid = Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null;
        var accountGeneration = Singleton<FirebaseUserDataManager>.HasInstance
            ? Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
        var rewards = Crow.Arena.ArenaResetTicketGemPurchaseCoordinator.RewardPresentation(info);
        // Stays disabled until the callback; if the callback is dropped, a later Changed event
        // re-evaluates the button.
        buyButton.Disable();
        Crow.Arena.ArenaResetTicketGemPurchaseCoordinator.Purchase(info, (ok, error) =>
        {
            if (!IsCurrentArenaPurchaseView(info, viewGeneration)
                || !Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, accountGeneration))
                return;
            if (ok)
            {
                Singleton<UIManager>.Instance.RefreshPopup<MainPopupShop>();
                Singleton<PopupManager>.Instance.Open<PopupReward>((x) => x.SetData(rewards));
                Close();
                return;
            }
            // The daily-limit and insufficient-gem codes get their own messages and any other
            // error gets the generic failure message; the button is then re-evaluated so a pending
            // purchase can be retried.
            var message = error == "ARENA_GEM_REJECTED:DAILY_LIMIT"
                ? "Popup/Notice/Shop/Product/Limit_Count/Desc/Daily"
                : error == "ARENA_GEM_INSUFFICIENT"
                    ? "Popup/Notice/Shop/Product/Purchase/Coin_Empty"
                    : "Popup/Notice/Shop/Product/Purchase/Fail";
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get(message));
            UpdatePurchaseButton();
        });
    }
}
