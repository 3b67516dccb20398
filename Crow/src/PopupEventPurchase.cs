/*
 * Shows an event offer with up to two purchase options. SetData reads the offer's shop rows and
 * fills one reward list and one price button per option. It keeps the first two rows in shopInfo1
 * and shopInfo2 for the two click handlers, then places guild gift badges on the buttons. While
 * the popup is enabled, the badges are placed again on every GuildManager state change.
 * ClickPurchase checks the event window and purchase eligibility, then either hands cash products
 * to IAPManager or spends in-game currency and grants the rewards plus any mileage. On every path
 * that passes the first two checks, it refreshes all popups and closes.
 */
using System;
using System.Linq;
using static Chart;
using Crow.Guild;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

public class PopupEventPurchase : Popup
{
	[SerializeField]
	private CostItem costItem;

	[SerializeField]
	private CostList[] rewardLists;

	[SerializeField]
	private ButtonUtil[] purchaseButtons;

	private Chart.ShopInfo shopInfo1;
	private Chart.ShopInfo shopInfo2;
	/// <summary>
	/// One badge slot per purchase button. Each slot is passed by ref so GuildGiftBadge.Apply can
	/// fill or replace the image.
	/// </summary>
	private readonly Image[] giftBadges = new Image[2];
	private const float GiftBadgeSize = 72f;

	private Chart.EventPurchaseInfo data;
	private User.EventData boundUser;

	// Event-specific texts in this popup auto-fill when the data is set.
	[SerializeField]
	private EventTextSetter[] eventTexts;

	/// <summary>
	/// Subscribes only if a GuildManager exists at enable time; OnDisable unsubscribes under the
	/// same check.
	/// </summary>
	private void OnEnable()
	{
		// Rebind the gift badges whenever the guild state changes.
		if (Singleton<GuildManager>.HasInstance)
		{
			Singleton<GuildManager>.Instance.StateChanged += OnGuildStateChanged;
		}
	}

	private void OnDisable()
	{
		if (Singleton<GuildManager>.HasInstance)
		{
			Singleton<GuildManager>.Instance.StateChanged -= OnGuildStateChanged;
		}
	}

	private void OnGuildStateChanged(GuildMyState _) => BindGiftBadge();

	private void BindGiftBadge()
	{
		// Bounded by both arrays. A missing option passes 0 as its shop id.
		for (int i = 0; i < giftBadges.Length && i < purchaseButtons.Length; i++)
		{
			ShopInfo shop = i == 0 ? shopInfo1 : shopInfo2;
			GuildGiftBadge.Apply(
				purchaseButtons[i].transform.parent as RectTransform,
				ref giftBadges[i], shop != null ? shop.ShopTable_ID : 0,
				rightCorner: true, size: GiftBadgeSize);
		}
	}

	public override void Open()
	{
		base.Open();
	}

	public void SetData(Chart.EventPurchaseInfo data)
	{
		for (int i = 0; i < eventTexts.Length; i++)
			eventTexts[i].eventId = data.Event_Id;

		this.data = data;
		// Kept so ClickPurchase can check eligibility against the same event table.
		boundUser = Singleton<DataManager>.Instance.GetTable<User.EventData>(Singleton<DataManager>.Instance.GetEventTableName(data.Event_Id));
		Chart.ShopInfo[] shopInfos = data.GetShopInfos();
		// An offer with no shop rows logs an error and closes the popup without filling anything.
		if (shopInfos.Length == 0)
		{
			Debug.LogError($"PopupEventPurchase.SetData: no Shop rows for event offer {data.EventshopListTable_Id}");
			Close();
			return;
		}
		// Cleared before refilling, so a one-option offer does not keep the second option from an
		// earlier call.
		shopInfo1 = null;
		shopInfo2 = null;
		// The currency display follows the first row's price type only.
		costItem.Set(Singleton<DataManager>.Instance.ShopPriceTypeToCostType(shopInfos.First().Price_Type));
		for (int i = 0; i < shopInfos.Length; i++)
		{
			// Rows are remembered before the slot check, so shopInfo2 can be set even when no
			// second button exists.
			if (i == 0) shopInfo1 = shopInfos[i];
			if (i == 1) shopInfo2 = shopInfos[i];
			// No matching display slot or button for this option — stop before
			// indexing arrays past their length.
			if (rewardLists.Length <= i || purchaseButtons.Length <= i)
			{
				break;
			}
			var rewardDatas = shopInfos[i].GetRewardDatas();
			// Product_Mileage_Value adds mileage to the same purchase.
			if (shopInfos[i].Product_Mileage_Value > 0.0)
			{
				var mileage = new CostItem.Data
				{
					type = CostItem.Type.COST,
					costType = CostType.Mileage,
					amount = shopInfos[i].Product_Mileage_Value
				};
				rewardDatas.Add(mileage);
			}
			rewardLists[i].UpdateList(rewardDatas);
			if (shopInfos[i].Price_Type == ShopPriceType.Cash)
			{
				// The price comes from the store product looked up by the iOS purchase code. If
				// that product is not found, the button shows an empty price.
				var product = Singleton<IAPManager>.Instance.GetProductInfo(shopInfos[i].StorePurchaseCode_iOS);
				if (product != null)
				{
					purchaseButtons[i].SetCash(IAPManager.GetPriceString(shopInfos[i], product));
				}
				else
				{
					purchaseButtons[i].SetCash("");
				}
			}
			else
			{
				purchaseButtons[i].SetCost(shopInfos[i].GetPurchaseData());
			}
		}
		// Rebind the badges after the purchase buttons have been set.
		BindGiftBadge();
	}

	public void ClickPurchase1()
	{
		ClickPurchase(shopInfo1);
	}

	public void ClickPurchase2()
	{
		ClickPurchase(shopInfo2);
	}

	private void ClickPurchase(Chart.ShopInfo info)
	{
		// Nothing has been bound yet, so the click is ignored.
		if (data == null)
		{
			return;
		}

		// A purchase passes this check if the event's date is current or the review check allows
		// this product.
		if (!Singleton<DataManager>.Instance.IsEventDate(data.Event_Id, Chart.EventType.ShopList)
			&& !Singleton<DataManager>.Instance.CanReviewPurchaseChristmasProduct(data.Event_Id, info, Chart.EventType.ShopList))
		{
			Singleton<PopupManager>.Instance.SimpleMessage(
				TextManager.Get("Event/" + Singleton<DataManager>.Instance.GetEventName(data.Event_Id)
					+ "/Event_Pass/EventMission/Desc/Time_Over"));
			return;
		}

		// Block before any store or cost call when the product can't be purchased.
		if (!Singleton<DataManager>.Instance.CanPurchaseEventProduct(data, info, boundUser))
		{
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get(
				"Popup/Notice/Event/" + Singleton<DataManager>.Instance.GetEventName(data.Event_Id) + "/Desc/Impossible/Purchase"
			));
			Close();
			return;
		}

		// A null option, such as ClickPurchase2 on a one-option offer, buys nothing but still
		// refreshes and closes below.
		if (info != null)
		{
			if (info.GetPurchaseData().type == CostItem.Type.CASH)
			{
				// Cash purchases are only handed to the store here; no reward is granted in this
				// method.
				Singleton<IAPManager>.Instance.Buy(info.StorePurchaseCode_iOS);
			}
			else
			{
				var cost = info.GetPurchaseData();

				// The balance is captured before spending so the log can report it as former_quan.
				double currentCost = Singleton<DataManager>.Instance.GetCurrentCost(cost.costType);
				// If spending fails, no purchase is recorded and no reward is granted, but the
				// popup still closes.
				if (Singleton<DataManager>.Instance.UseCost(cost.costType, cost.amount))
				{
					Singleton<DataManager>.Instance.GetTable<User.EventData>(Singleton<DataManager>.Instance.GetEventTableName(data.Event_Id))
						.AddBuyItem(info.ShopTable_ID);
					var rewards = info.GetRewardDatas();
					if (info.Product_Mileage_Value > 0.0)
					{
						rewards.Add(new CostItem.Data
						{
							type = CostItem.Type.COST,
							costType = CostType.Mileage,
							amount = info.Product_Mileage_Value
						});
					}
					// Grants the rewards and returns the before, amount and after values used in
					// the log.
					FirebaseManager.RewardLog rewardLog = Util.GrantRewardWithLog(rewards);
					Singleton<PopupManager>.Instance.Open<PopupReward>((x) =>
					{
						x.SetData(rewards);
					});
					Singleton<FirebaseManager>.Instance.Log("log_shop", new FirebaseManager.LogParam[]
					{
						new("count", "1"),
						new("used_type", Singleton<DataManager>.Instance.GetCostIdx(cost.costType).ToString()),
						new("former_quan", currentCost.ToString()),
						new("used_quan", cost.amount.ToString()),
						new("keep_quan", Singleton<DataManager>.Instance.GetCurrentCost(cost.costType).ToString()),
						new("reward_type", rewardLog.types),
						new("before_quan", rewardLog.before),
						new("reward_quan", rewardLog.amount),
						new("after_quan", rewardLog.after)
					});
					Singleton<DataManager>.Instance.CompleteLevelup();
				}
			}
		}

		// Reached after a cash request, a successful spend or a failed spend alike.
		Singleton<PopupManager>.Instance.UpdateAllPopup();
		Close();
	}

	public void ClickTerms()
	{
		Application.OpenURL(GameManager.URL(GameManager.URLType.Terms));
	}
}
