/*
 * Quantity picker for an event shop item bought with in-game currency. SetData computes maxCount,
 * the units the current balance can pay for. It also computes remainCount, the purchase limit
 * still left, which equals maxCount when the item has no limit. The quantity starts at 1 if at
 * least one unit is affordable. The min, minus, plus and max buttons keep the quantity within the
 * smaller of the two counts, and each refreshes the cost display, buy button and scaled reward.
 * ClickPurchase checks the event date, handles a zero quantity, checks the limit again, then
 * spends, records, grants, logs and closes.
 */
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class PopupEventShopCheckNum : Popup
{
	[SerializeField]
	private CostItem hasCost;
	
	[SerializeField]
	private Text nameText;

	[SerializeField]
	private Text currentNumText;
	
	[SerializeField]
	private CostItem rewardItem;

	[SerializeField]
	private ButtonUtil buyButton;

	private int currentNum = 0;
	private Chart.EventShopInfo data;
	/// <summary>
	/// Units the balance can cover, rounded down. A balance of 250 at a price of 100 gives 2.
	/// </summary>
	private int maxCount;
	private int remainCount;
	private Chart.CostType costType;
	
	[SerializeField]
	private CostItem purchaseCostItem;
	
	// Event-specific texts in this popup auto-fill when the data is set.
	[SerializeField]
	private EventTextSetter[] eventTexts;

	private CostItem.Data purchaseData;
	
	// Set data
	public void SetData(Chart.EventShopInfo shopInfo)
	{
		data = shopInfo;
		// null-guard: the text slots may be unassigned.
		if (eventTexts != null)
		{
			for (int i = 0; i < eventTexts.Length; i++)
				eventTexts[i].eventId = data.Event_Id;
		}
		// 이름
		nameText.text = TextManager.Get(shopInfo.Product_Text);
		
		var table = Singleton<DataManager>.Instance.GetTable<User.EventData>(Singleton<DataManager>.Instance.GetEventTableName(shopInfo.Event_Id));
		costType = shopInfo.Price_Type;
		double current = Singleton<DataManager>.Instance.GetCurrentCost(shopInfo.Price_Type);
		hasCost.Set(costType);
		// 구입 가능 갯수
		maxCount = Mathf.FloorToInt((float)current / (float)shopInfo.Price_Value);
		// With a limit of 5 and 3 already bought, 2 remain. A limit of 0 means unlimited, so
		// affordability alone bounds the quantity.
		remainCount = shopInfo.Purchase_Limit_Count > 0 ? shopInfo.Purchase_Limit_Count - table.GetBuyCount(shopInfo) : maxCount;
		currentNum = current >= shopInfo.Price_Value ? 1 : 0;
		currentNumText.text = currentNum.ToString();
		purchaseData = new CostItem.Data();
		purchaseData.type = CostItem.Type.COST;
		purchaseData.costType = costType;
		purchaseData.amount = data.Price_Value * currentNum;
		purchaseCostItem.SetData(purchaseData);
		UpdatePurchaseButton();
		UpdateReward();
	}

	private void UpdateReward()
	{
		var rewardData = data.GetRewardData();
		// The per-unit reward is multiplied by the quantity, so 10 per unit at a quantity of 3
		// shows 30.
		rewardData.amount = rewardData.amount * currentNum;
		rewardItem.SetData(rewardData);
	}
	
	private void UpdatePurchaseButton()
	{
		// The buy button is enabled only for a positive quantity the player can currently pay for.
		if (currentNum > 0 && Singleton<DataManager>.Instance.HasCost(purchaseData.costType, purchaseData.amount))
		{
			buyButton.Enable();
		}
		else
		{
			buyButton.Disable();
		}
	}
	
	// Click Min Button
	public void ClickMin()
	{
		// currentNum 값 조절 : 1개로 설정
		if (maxCount > 0)
		{
			currentNum = 1;
		}
		currentNumText.text = currentNum.ToString();
		purchaseData.amount = data.Price_Value * currentNum;
		purchaseCostItem.SetData(purchaseData);
		UpdatePurchaseButton();
		UpdateReward();
	}
	
	// Click Minus Button
	public void ClickMinus()
	{
		// currentNum 값 조절 : 1개 감소
		if (currentNum > 0)
		{
			currentNum -= 1;
		}
		currentNumText.text = currentNum.ToString();
		purchaseData.amount = data.Price_Value * currentNum;
		purchaseCostItem.SetData(purchaseData);
		UpdatePurchaseButton();
		UpdateReward();
	}

	// Click Plus Button
	public void ClickPlus()
	{
		// currentNum 값 조절 : 1개 증가
		if (maxCount <= remainCount && currentNum < maxCount)
		{
			currentNum += 1;
		}
		if (remainCount < maxCount && currentNum < remainCount)
		{
			currentNum += 1;
		}
		currentNumText.text = currentNum.ToString();
		purchaseData.amount = data.Price_Value * currentNum;
		purchaseCostItem.SetData(purchaseData);
		UpdatePurchaseButton();
		UpdateReward();
	}
	
	// Click Max Button
	public void ClickMax()
	{
		// currentNum 값 조절 : 해당 상품 구매가능 최대개수만큼 증가
		currentNum = maxCount < remainCount ? maxCount : remainCount;
		currentNumText.text = currentNum.ToString();
		purchaseData.amount = data.Price_Value * currentNum;
		purchaseCostItem.SetData(purchaseData);
		UpdatePurchaseButton();
		UpdateReward();
	}

	public void ClickPurchase()
	{
		if (!Singleton<DataManager>.Instance.IsEventDate(data.Event_Id, Chart.EventType.Shop))
		{
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get(
				"Event/" + Singleton<DataManager>.Instance.GetEventName(data.Event_Id)
					+ "/Event_Pass/EventMission/Desc/Time_Over"));
			return;
		}

		// Total price, for example 3 units at 100 each cost 300.
		double currentCost = currentNum * data.Price_Value;
		// 구매불가 Check
		if (currentNum <= 0)
		{
			// 재화가 모자랄경우 재화추가처리
			if (!Singleton<DataManager>.Instance.HasCost(costType, data.Price_Value))
			{
				if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal)
				{
					Singleton<PopupManager>.Instance.Open<PopupCostClaim>((x) => { x.SetData(costType, data.Price_Value); });
				}
				Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Shop/Product/Purchase/Coin_Empty"));
			}
			return;
		}
		// 재화소비
		double currentCostValue = Singleton<DataManager>.Instance.GetCurrentCost(costType);
		User.EventData eventData = Singleton<DataManager>.Instance.GetTable<User.EventData>(Singleton<DataManager>.Instance.GetEventTableName(data.Event_Id));
		// For example, 3 bought plus 2 requested fits a limit of 5, and a limit of 0 always
		// passes. If the check fails, the click does nothing.
		if (eventData.GetBuyCount(data) + currentNum <= data.Purchase_Limit_Count || data.Purchase_Limit_Count == 0)
		{
			if (Singleton<DataManager>.Instance.UseCost(costType, currentCost))
			{
				// 상품지급
				var rewardData = data.GetRewardData();
				rewardData.amount *= currentNum;
				// The whole quantity is recorded at once, matching the GetBuyCount check above.
				eventData.AddBuyItem(data.EventShopTable_Id, currentNum);
				FirebaseManager.RewardLog rewardLog = Util.GrantRewardWithLog(new System.Collections.Generic.List<CostItem.Data> { rewardData });
				// 상품 보상 팝업 오픈
				Singleton<PopupManager>.Instance.Open<PopupReward>((x) => { x.SetData(rewardData); });
				Singleton<PopupManager>.Instance.UpdatePopup<PopupEvent>();
				// The popup closes before the log is sent; the log uses values captured earlier.
				Close();
				// 로그 전송
				Singleton<FirebaseManager>.Instance.Log("log_shop", new FirebaseManager.LogParam[]
				{
					new FirebaseManager.LogParam("count", currentNum.ToString()),
					new FirebaseManager.LogParam("used_type", Singleton<DataManager>.Instance.GetCostIdx(costType).ToString()),
					new FirebaseManager.LogParam("former_quan", currentCostValue.ToString()),
					new FirebaseManager.LogParam("used_quan", currentCost.ToString()),
					new FirebaseManager.LogParam("keep_quan", Singleton<DataManager>.Instance.GetCurrentCost(costType).ToString()),
					new FirebaseManager.LogParam("reward_type", rewardLog.types),
					new FirebaseManager.LogParam("before_quan", rewardLog.before),
					new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
					new FirebaseManager.LogParam("after_quan", rewardLog.after)
				});
			}
			else
			{
				Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Shop/Product/Purchase/Coin_Empty"));
			}
		}
	}
}
