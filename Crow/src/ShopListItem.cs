/*
 * Renders one shop entry from a ShopList.Data and handles taps on it. SetData is the entry point.
 * For a product that belongs to a package, it first moves the entry to the current step of that
 * package. It then fills the labels, the icon and the reward list, and uses the price type to
 * choose which purchase widgets are shown. Coroutines count down ad cooldowns and time-limited
 * offers and refresh the UI when the count reaches zero. A guild gift badge follows the
 * GuildManager's StateChanged event; after the component is enabled, the refresh waits until
 * LateUpdate, and at other times it runs right away.
 */
using Crow;
using Crow.Guild;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using static Chart;

public class ShopListItem : ListItem<ShopList.Data>
{
	/// <summary>
	/// Sale label: {0} is the label value and {1} is the label type name. For example, 30 and a
	/// type named Sale give "30%" with a smaller "Sale" on the next line.
	/// </summary>
	const string saleFormat = "{0}%\n<size=25>{1}</size>";
	/// <summary>
	/// First-purchase label: {0} is the bonus multiple formatted with "0.#" and {1} is the
	/// localized label text.
	/// </summary>
	const string firstBonusFormat = "x{0}\n<size=20>{1}</size>";
	const string FirstBonusLabelKey = "Shop/Purchase/Desc/First_Bonus_Short";
	const string FirstBonusLegacyLabelKey = "Shop/Purchase/Desc/First_Bonus";

	[SerializeField] Text titleText;
	[SerializeField] CostItem costItem;
	[SerializeField] Image iconImage;
	[SerializeField] Text amountText;
	[SerializeField] Text descText1;
	[SerializeField] Text descText2;
	[SerializeField] Text rewardDescText;
	[SerializeField] CostList rewardList;
	[Header("default")]
	[SerializeField] GameObject defaultObj;
	[SerializeField] Text buyCountText;
	[SerializeField] ButtonUtil purchaseButton;
	[SerializeField] CostItem purchaseCostItem;
	[SerializeField] Text purchaseText;
	[SerializeField] ButtonUtil adButton;
	[Header("TimeEvent")]
	[SerializeField] GameObject timeEventObj;
	[SerializeField] Text timeEventOriginCostText;
	[SerializeField] Text timeEventCostText;
	[SerializeField] Text timeEventRemainTimeText;
	[SerializeField] GameObject lockObj;
	[SerializeField] Text lockDescText;
	[SerializeField] GameObject newObj;
	[SerializeField] GameObject alert;
	[SerializeField] GameObject saleObj;
	[SerializeField] Text saleText;
	[SerializeField] GameObject firstBonusObj;
	[SerializeField] Text firstBonusAmount;
	[SerializeField] Image packageIllust;
	[SerializeField] Text previewText;
	/// <summary>
	/// The gift badge Image is created or reused by GuildGiftBadge.Apply through a ref parameter,
	/// and this component only repositions and hides it.
	/// </summary>
	Image guildGiftBadge;
	/// <summary>
	/// The manager whose StateChanged event is currently subscribed. It is held so the same
	/// instance can be unsubscribed later.
	/// </summary>
	GuildManager observedGuildManager;
	/// <summary>
	/// Set in OnEnable so the first refresh runs in LateUpdate. While it is set, event and polling
	/// refreshes are skipped because LateUpdate will do the work.
	/// </summary>
	bool guildGiftRefreshPending;
	/// <summary>
	/// False until SetData has finished binding its data, so the badge is never drawn for the
	/// previous entry's product.
	/// </summary>
	bool guildGiftDataBound;
	/// <summary>
	/// The larger badge size, used when a newObj marker is assigned on this item. The smaller size
	/// is used otherwise.
	/// </summary>
	const float CardGiftBadgeSize = 88f;
	const float CostGiftBadgeSize = 56f;
	const float GiftBadgeInset = 8f;
	/// <summary>
	/// ShopTable_ID of the ad product that has a watch cooldown shown with a countdown.
	/// </summary>
	const int AdsStarterPack_ID = 3101;

	/// <summary>
	/// Returns null unless the first bonus amount is more than one times the first base amount. For
	/// example, Product_Value[0] = 100 and Product_First_Bonus_Value[0] = 300 give a rate of 3 and
	/// the label "x3" followed by the short label text.
	/// </summary>
	static string GetFirstBonusLabel(Chart.ShopInfo info)
	{
		if (info.Product_Value == null || info.Product_Value.Length == 0 || info.Product_Value[0] <= 0)
			return null;

		if (info.Product_First_Bonus_Value == null || info.Product_First_Bonus_Value.Length == 0)
			return null;

		var bonusRate = info.Product_First_Bonus_Value[0] / info.Product_Value[0];
		if (bonusRate <= 1)
			return null;

		// When the short key comes back unchanged, the lookup is treated as having no text for it,
		// and the longer key is used instead.
		var label = TextManager.Get(FirstBonusLabelKey);
		if (label == FirstBonusLabelKey)
			label = TextManager.Get(FirstBonusLegacyLabelKey);
		return string.Format(firstBonusFormat, bonusRate.ToString("0.#"), label);
	}

	/// <summary>
	/// Binds to the guild manager and hides the badge, but leaves the real refresh to LateUpdate so
	/// that data bound later in the same frame is used.
	/// </summary>
	void OnEnable()
	{
		BindGuildGiftState();
		if (guildGiftBadge != null)
			guildGiftBadge.gameObject.SetActive(false);
		guildGiftRefreshPending = true;
	}

	/// <summary>
	/// Runs the deferred badge refresh that OnEnable requested, at most once per enable.
	/// </summary>
	void LateUpdate()
	{
		if (!guildGiftRefreshPending)
			return;
		RefreshGuildGiftBadge();
	}

	/// <summary>
	/// Polls for the guild manager each frame while none is observed. This covers a manager that is
	/// created after this item was enabled, or one that disappears.
	/// </summary>
	void Update()
	{
		if (observedGuildManager != null)
			return;
		// The held reference compares equal to null but is not a null reference, as happens with a
		// destroyed Unity object. It is unsubscribed and the badge is refreshed without it.
		if (!ReferenceEquals(observedGuildManager, null))
		{
			UnbindGuildGiftState();
			if (!guildGiftRefreshPending)
				RefreshGuildGiftBadge();
		}
		if (!Singleton<GuildManager>.HasInstance)
			return;
		BindGuildGiftState();
		if (!guildGiftRefreshPending)
			RefreshGuildGiftBadge();
	}

	/// <summary>
	/// Cancels any pending refresh and drops the subscription, so a disabled item receives no
	/// events and shows no badge.
	/// </summary>
	void OnDisable()
	{
		guildGiftRefreshPending = false;
		UnbindGuildGiftState();
		if (guildGiftBadge != null)
			guildGiftBadge.gameObject.SetActive(false);
	}

	void OnDestroy()
	{
		UnbindGuildGiftState();
	}

	/// <summary>
	/// Does nothing while the item is inactive, so subscriptions exist only between OnEnable and
	/// OnDisable. It also returns early when the same manager is already observed, so the handler
	/// is never added twice.
	/// </summary>
	void BindGuildGiftState()
	{
		if (!isActiveAndEnabled)
			return;
		var manager = Singleton<GuildManager>.HasInstance ? Singleton<GuildManager>.Instance : null;
		if (ReferenceEquals(observedGuildManager, manager))
			return;
		UnbindGuildGiftState();
		observedGuildManager = manager;
		if (observedGuildManager != null)
			observedGuildManager.StateChanged += OnGuildGiftStateChanged;
	}

	void UnbindGuildGiftState()
	{
		// ReferenceEquals is used so that a manager that compares equal to null but is still
		// referenced is still unsubscribed.
		if (!ReferenceEquals(observedGuildManager, null))
			observedGuildManager.StateChanged -= OnGuildGiftStateChanged;
		observedGuildManager = null;
	}

	/// <summary>
	/// Refreshes immediately on a guild state change, unless a LateUpdate refresh is already
	/// queued.
	/// </summary>
	void OnGuildGiftStateChanged(GuildMyState _)
	{
		if (!guildGiftRefreshPending)
			RefreshGuildGiftBadge();
	}

	/// <summary>
	/// Clears the pending flag first, so a refresh triggered from any path satisfies the deferred
	/// request.
	/// </summary>
	void RefreshGuildGiftBadge()
	{
		guildGiftRefreshPending = false;
		// The badge is hidden while the item is inactive, before SetData has completed, or when
		// there is no product info.
		if (!isActiveAndEnabled || !guildGiftDataBound || data?.info == null)
		{
			if (guildGiftBadge != null)
				guildGiftBadge.gameObject.SetActive(false);
			return;
		}

		var transform = (RectTransform)base.transform;
		// Depends only on whether a newObj is assigned, not on whether it is active. With one
		// assigned, the badge is 88 units and sits top-right; without one, it is 56 units and sits
		// top-left.
		var newBadgeVisible = newObj != null;
		GuildGiftBadge.Apply(transform, ref guildGiftBadge, data.info.ShopTable_ID, newBadgeVisible, newBadgeVisible ? CardGiftBadgeSize : CostGiftBadgeSize);
		if (guildGiftBadge == null)
			return;

		// A gem product with a mileage cost shows the badge beside the mileage cost item instead
		// of in a corner of the card.
		var gemBadge = guildGiftBadge.gameObject.activeSelf && costItem != null && data.info.Product_Category == ShopCategory.Cost && data.info.Product_Sub_Category == ShopSubCategory.Gem && data.info.Product_Mileage_Value > 0;
		var badge = guildGiftBadge.rectTransform;
		var parent = gemBadge ? costItem.transform : transform;
		if (badge.parent != parent)
			badge.SetParent(parent, false);
		badge.localScale = Vector3.one;
		if (gemBadge)
		{
			// Anchored at the middle of the cost item's right edge with a left pivot, so the badge
			// sits 8 units to the right of the cost item.
			badge.anchorMin = badge.anchorMax = new Vector2(1f, 0.5f);
			badge.pivot = new Vector2(0f, 0.5f);
			badge.anchoredPosition = new Vector2(GiftBadgeInset, 0f);
		}
		else
		{
			// The anchor and pivot are set to the chosen top corner, and the position is inset 8
			// units inward from both edges of that corner.
			badge.anchorMin = badge.anchorMax = badge.pivot = new Vector2(newBadgeVisible ? 1f : 0f, 1f);
			badge.anchoredPosition = new Vector2(newBadgeVisible ? -GiftBadgeInset : GiftBadgeInset, -GiftBadgeInset);
		}
		// Moved to the end of the sibling list so it draws above the item's other children.
		badge.SetAsLastSibling();
	}

	/// <summary>
	/// Rebuilds the whole item for the given data. A null value hides the item.
	/// </summary>
	public override void SetData(ShopList.Data data)
	{
		// The badge is hidden and the bound flag cleared before the base stores the new data, so
		// nothing between here and the binding below shows the old product's badge.
		guildGiftDataBound = false;
		if (guildGiftBadge != null)
			guildGiftBadge.gameObject.SetActive(false);
		base.SetData(data);

		if (data == null)
		{
			gameObject.SetActive(false);
			return;
		}

		// Stops a countdown started for the previous data, so it cannot keep writing to this
		// item's texts or buttons.
		if (remainCoroutine != null)
			StopCoroutine(remainCoroutine);

		gameObject.SetActive(true);

		var userShopData = DataManager.Instance.GetTable<User.ShopData>("ShopData");

		// For a package, SetCurrentPackageData replaces info and buyCount on the passed data with
		// the first step that is not sold out. All lines after it therefore describe that step.
		if (data.info.PackageId > 0)
		{
			SetPackageLayout(true);
			SetCurrentPackageData(data, userShopData);
			SetPackageData();
		}
		else
		{
			SetPackageLayout(false);
		}

		if (lockObj != null)
		{
			if (data.info.Product_Category == ShopCategory.Pass)
			{
				lockObj.SetActive(!DataManager.Instance.IsUnlockPass(data.info.ShopTable_ID));
				lockDescText.text = TextManager.Get("Pass/Info/Purchase/before_Pass");
			}
			else
			{
				lockObj.SetActive(false);
			}
		}

		if (titleText != null)
			titleText.text = TextManager.Get(data.info.Product_Name);
		// The flag is set only after the title is set, so the badge refresh below uses the final
		// product info.
		guildGiftDataBound = true;
		BindGuildGiftState();
		RefreshGuildGiftBadge();
		if (costItem != null)
		{
			if (data.info.Product_Mileage_Value > 0)
			{
				costItem.gameObject.SetActive(true);
				costItem.Set(Chart.CostType.Mileage, data.info.Product_Mileage_Value);
			}
			else
			{
				costItem.gameObject.SetActive(false);
			}
		}

		data.info.FillRewardDatas(rewardBuffer);
		if (rewardList != null)
			rewardList.UpdateList(rewardBuffer);
		
		if (iconImage != null)
		{
			// Icon priority: gem products use their own resource name, knight parts use the first
			// reward's icon, other products use the first Product_Type entry under Graphic/Cost,
			// and the first reward icon is the last fallback.
			if (data.info.Product_Sub_Category == ShopSubCategory.Gem)
			{
				iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Shop/" + data.info.Res_Name);
			}
			else if (data.info.Product_Sub_Category == ShopSubCategory.KnightPartsMTL && rewardBuffer.Count > 0)
			{
				iconImage.sprite = BundleManager.Load<Sprite>(rewardBuffer[0].GetIconPath());
			}
			else if (data.info.Product_Type.Length != 0)
			{
				iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Cost/" + data.info.Product_Type[0].ToString());
			}
			else if (rewardBuffer.Count > 0)
			{
				iconImage.sprite = BundleManager.Load<Sprite>(rewardBuffer[0].GetIconPath());
			}

			if (iconImage.sprite != null)
				iconImage.SetNativeSize();
		}

		if (amountText != null)
		{
			// Shows the first Product_Value entry when there is one, otherwise the first reward
			// amount, otherwise 0.
			var rewardAmount = data.info.Product_Value.Length != 0 ? data.info.Product_Value[0] : (rewardBuffer.Count > 0 ? rewardBuffer[0].amount : 0.0);
			amountText.text = "x" + rewardAmount.ToCurrencyString(0, ExtensionMethods.CurrencyType.Default);
		}
		if (descText1 != null)
			descText1.text = TextManager.Get(data.info.Product_Desc1);

		if (descText2 != null)
			descText2.text = TextManager.Get(data.info.Product_Desc1);

		if (rewardDescText != null)
			rewardDescText.text = TextManager.Get(data.info.Product_Desc2);

		if (buyCountText != null)
		{
			// Each limit text is formatted with {0} as the number bought and {1} as the purchase
			// limit. Any other period leaves the text empty.
			switch(data.info.Purchase_Limit_Type)
			{
				//계정 구매 제한
				case ShopPeriod.Onetime:
					buyCountText.text = String.Format(TextManager.Get("Shop/Purchase/Limit_Count/Desc/Account"), data.buyCount, data.info.Purchase_Limit_Count);
					break;
				//일일 구매 제한
				case ShopPeriod.Daily:
					buyCountText.text = String.Format(TextManager.Get("Shop/Purchase/Limit_Count/Desc/Daily"), data.buyCount, data.info.Purchase_Limit_Count);
					break;
				case ShopPeriod.Weekly:
					buyCountText.text = String.Format(TextManager.Get("Shop/Purchase/Limit_Count/Desc/Weekly"), data.buyCount, data.info.Purchase_Limit_Count);
					break;
				case ShopPeriod.Monthly:
					buyCountText.text = String.Format(TextManager.Get("Shop/Purchase/Limit_Count/Desc/Monthly"), data.buyCount, data.info.Purchase_Limit_Count);
					break;
				default:
					buyCountText.text = "";
					break;
			}
		}

		var cost = new CostItem.Data();
		switch (data.info.Price_Type)
		{
			case ShopPriceType.Cash:
				// A cash product with Event_Time set is shown as a time-limited offer with a
				// strike-through origin price, but only when the prefab has a timeEventObj.
				if(data.info.Event_Time > 0 && timeEventObj != null)
				{
					//이벤트 구매 상품 추가
					if(defaultObj != null)
						defaultObj.SetActive(false);

					if (adButton != null)
						adButton.gameObject.SetActive(false);

					if (purchaseButton != null)
						purchaseButton.gameObject.SetActive(false);

					if (timeEventObj != null)
						timeEventObj.gameObject.SetActive(true);

					//이전 구매 상품이 같이 표시되는것 필요로 하여 이렇게 만듦
					var originProduct = DataManager.Instance.GetChart<ShopTable>("Shop").rows.SingleOrDefault(x => x.ShopTable_ID == data.info.Event_Link_StorePurchaseCode);

					// The iOS store code is the lookup key for both the offer and the origin
					// product. The origin is the row whose ShopTable_ID equals
					// Event_Link_StorePurchaseCode; SingleOrDefault throws if more than one row
					// matches. With no store product available, the lock overlay asks the player
					// to log in to the store.
					var iapProduct = IAPManager.Instance.GetProductInfo(data.info.StorePurchaseCode_iOS);
					var originIapProduct = originProduct != null ? IAPManager.Instance.GetProductInfo(originProduct.StorePurchaseCode_iOS) : null;

					if(iapProduct != null)
					{
						if(timeEventCostText != null)
							timeEventCostText.text = IAPManager.GetPriceString(data.info, iapProduct);

						if(timeEventOriginCostText != null)
							timeEventOriginCostText.text = IAPManager.GetPriceString(originProduct, originIapProduct);

						if(lockObj != null)
							lockObj.SetActive(false);
					}
					else
					{
						if (lockObj != null)
						{
							lockObj.SetActive(true);
							lockDescText.text = TextManager.Get("Shop/Product/Inapp/Purchase/Fail/Store_Login");
						}
					}

					// Remaining offer time in seconds, shown as days and time after the "remaining
					// time" label.
					var remainTime = DataManager.Instance.GetTable<User.ShopData>("ShopData").GetEventRemainTime(data.info);

					var builder = new StringBuilder();
					builder.Append(TextManager.Get("Event/FlowerDay/Event_Pass/EventReward/Desc/Remain_Time"));
					builder.Append(" ");

					builder.Append(Util.GetTimeDaySecString(remainTime));
					if(timeEventRemainTimeText != null)
						timeEventRemainTimeText.text = builder.ToString();

					// The countdown runs only while time is left. When it ends,
					// CheckTimeEventRemainTime asks the shop popup to refresh.
					if(remainTime > 0)
					{
						remainCoroutine = StartCoroutine(CheckTimeEventRemainTime(remainTime));
					}
				}
				else
				{
					if (defaultObj != null)
						defaultObj.SetActive(true);

					if (timeEventObj != null)
						timeEventObj.gameObject.SetActive(false);

					if (adButton != null)
						adButton.gameObject.SetActive(false);

					if (purchaseButton != null)
						purchaseButton.gameObject.SetActive(true);

					var iapProduct = IAPManager.Instance.GetProductInfo(data.info.StorePurchaseCode_iOS);

					if (purchaseCostItem != null)
						purchaseCostItem.gameObject.SetActive(false);

					if (purchaseText != null)
						purchaseText.gameObject.SetActive(true);

					if (iapProduct != null)
					{
						if (purchaseText != null)
							purchaseText.text = IAPManager.GetPriceString(data.info, iapProduct);

						if (lockObj != null)
							lockObj.SetActive(false);
					}
					else
					{
						if (lockObj != null)
						{
							lockObj.SetActive(true);
							lockDescText.text = TextManager.Get("Shop/Product/Inapp/Purchase/Fail/Store_Login");
						}
					}
				}
				break;
			case ShopPriceType.Ads:
				if (timeEventObj != null)
					timeEventObj.SetActive(false);

				if (defaultObj != null)
					defaultObj.SetActive(true);

				if (purchaseButton != null)
					purchaseButton.gameObject.SetActive(false);
				if (adButton != null)
				{
					adButton.gameObject.SetActive(true);
					var adsData = new CostItem.Data();
					adsData.type = CostItem.Type.ADVERTISE;
					adButton.SetCost(adsData);
				}

				if (lockObj != null)
					lockObj.SetActive(false);

				//구매 횟수 제한
				if (data.buyCount >= data.info.Purchase_Limit_Count && data.info.Purchase_Limit_Count > 0)
				{
					// The limit counts only when it is above zero. For example, with a limit of 3
					// and 3 bought, the ad button is disabled and the alert is hidden. A limit of
					// 0 never blocks.
					if(adButton != null)
						adButton.Disable();

					if (alert != null)
						alert.SetActive(false);
				}
				else
				{
					// Seconds left on the ad cooldown identified by Price_Value. Only the starter
					// pack ad shows this cooldown.
					var remainTime = userShopData.RemainAdvertiseTime(data.info.Price_Value);
					if (data.info.ShopTable_ID == AdsStarterPack_ID && remainTime > 0)
					{
						//remainTime 가 0이하일때는 조건 만족할때까지 안되보이면 됨
						if (alert != null)
							alert.SetActive(false);
						// The button stays disabled while CheckRemainTime ticks the text down, and
						// it is enabled again when the count reaches zero.
						remainTimeText.text = Util.GetTimeString(remainTime);
						if(adButton != null)
							adButton.Disable();
						remainCoroutine = StartCoroutine(CheckRemainTime(remainTime));
					}
					else
					{
						if(alert != null)
							alert.SetActive(true);
						if (adButton != null)
							adButton.Enable();
					}
					
				}
				break;
			case ShopPriceType.Mileage:
				if (purchaseButton != null)
					purchaseButton.gameObject.SetActive(true);
				if (adButton != null)
					adButton.gameObject.SetActive(false);
				// Paid currency types each fill a COST entry with their cost type and Price_Value
				// as the amount, then swap the text price for the cost item.
				cost.type = CostItem.Type.COST;
				cost.costType = CostType.Mileage;
				cost.amount = data.info.Price_Value;
				purchaseButton.SetCost(cost);
				if (lockObj != null)
					lockObj.SetActive(false);
				purchaseText.gameObject.SetActive(false);

				if (purchaseCostItem != null)
					purchaseCostItem.gameObject.SetActive(true);

				break;
			case ShopPriceType.Gem:
				if (purchaseButton != null)
					purchaseButton.gameObject.SetActive(true);
				if (adButton != null)
					adButton.gameObject.SetActive(false);
				cost.type = CostItem.Type.COST;
				cost.costType = CostType.Gem;
				cost.amount = data.info.Price_Value;
				purchaseButton.SetCost(cost);
				if (lockObj != null)
					lockObj.SetActive(false);
				purchaseText.gameObject.SetActive(false);
				if (purchaseCostItem != null)
					purchaseCostItem.gameObject.SetActive(true);
				break;
			case ShopPriceType.Friend_Point:
				if (purchaseButton != null)
					purchaseButton.gameObject.SetActive(true);
				if (adButton != null)
					adButton.gameObject.SetActive(false);
				cost.type = CostItem.Type.COST;
				cost.costType = CostType.FriendPoint;
				cost.amount = data.info.Price_Value;
				purchaseButton.SetCost(cost);
				if (lockObj != null)
					lockObj.SetActive(false);
				purchaseText.gameObject.SetActive(false);
				if (purchaseCostItem != null)
					purchaseCostItem.gameObject.SetActive(true);
				break;
			case ShopPriceType.KnightPartsMTL:
				if (purchaseButton != null)
					purchaseButton.gameObject.SetActive(true);
				if (adButton != null)
					adButton.gameObject.SetActive(false);
				cost.type = CostItem.Type.COST;
				cost.costType = CostType.KnightPartsMTL;
				cost.amount = data.info.Price_Value;
				purchaseButton.SetCost(cost);
				if (lockObj != null)
					lockObj.SetActive(false);
				purchaseText.gameObject.SetActive(false);
				if (purchaseCostItem != null)
					purchaseCostItem.gameObject.SetActive(true);
				break;
			default:
				if (purchaseButton != null)
					purchaseButton.gameObject.SetActive(true);
				if (adButton != null)
					adButton.gameObject.SetActive(false);
				if (lockObj != null)
					lockObj.SetActive(false);
				purchaseText.gameObject.SetActive(false);
				if (purchaseCostItem != null)
					purchaseCostItem.gameObject.SetActive(true);
				cost.amount = data.info.Price_Value;
				purchaseButton.SetCost(cost);
				break;
		}

		// Non-ad prices apply the purchase limit here, after the switch, so all of those branches
		// share one rule. Ad prices handled it inside their own case.
		if (data.info.Price_Type != ShopPriceType.Ads)
		{
			if (alert != null)
				alert.SetActive(false);

			//구매 횟수 제한
			if (data.buyCount >= data.info.Purchase_Limit_Count && data.info.Purchase_Limit_Count > 0)
			{
				purchaseButton.Disable();
			}
			else
			{
				purchaseButton.Enable();
			}
		}

		// A first-purchase bonus label takes priority over the product's sale label in the same
		// saleObj.
		var firstBonusLabel = firstBonusObj != null && userShopData.IsFirstBonus(data.info) ? GetFirstBonusLabel(data.info) : null;
		if (firstBonusLabel != null)
		{
			saleObj.SetActive(true);
			saleText.text = firstBonusLabel;
		}
		else if (data.info.Product_Label_Type != ShopLabelType.None)
		{
			saleObj.SetActive(true);
			// With a label value above 0, the sale format is used, for example "30%" plus the type
			// name. Otherwise only the type name is shown.
			saleText.text = data.info.Product_Label_Value > 0  ? string.Format(saleFormat, data.info.Product_Label_Value.ToString(), data.info.Product_Label_Type.ToString()) : data.info.Product_Label_Type.ToString(); 
		}
		else
			saleObj.SetActive(false); 
		
		// The first bonus amount is the first bonus reward's amount formatted with "n0", for
		// example "1,500" under an English culture, or 0 when there is no bonus reward.
		if (firstBonusObj != null)
		{
			if (userShopData.IsFirstBonus(data.info))
			{
				firstBonusObj.SetActive(true);
				var boxReward = data.info.GetFirstBonusRewardDatas();
				StringBuilder builder = new StringBuilder();

				builder.AppendFormat("{0:n0}", boxReward.Count > 0 ? boxReward[0].amount : 0);
				firstBonusAmount.text = builder.ToString();
			}
			else
				firstBonusObj.SetActive(false); 
		} 

		// The package illustration is hidden when no sprite exists for Res_Name, rather than
		// showing an empty image.
		if (packageIllust != null)
		{
			var sprite = BundleManager.Load<Sprite>("Graphic/Shop/" + data.info.Res_Name);
			if (sprite != null)
			{
				packageIllust.gameObject.SetActive(true);
				packageIllust.sprite = sprite;
				packageIllust.SetNativeSize();
			}
			else
			{
				packageIllust.gameObject.SetActive(false);
			}
		}
		
		// This block runs last, so it overrides the purchase button visibility set earlier. A
		// preview product stays unpurchasable until the linked product has been bought at least
		// once.
		if(data.info.Preview && data.info.Product_Link_StorePurchaseCode > 0){
			
			var product = DataManager.Instance.GetChart<ShopTable>("Shop").rows.SingleOrDefault(x => x.ShopTable_ID == data.info.Product_Link_StorePurchaseCode);
			var count = userShopData.GetBuyCount(product);
			if(count > 0){
				if(purchaseButton != null)
					purchaseButton.gameObject.SetActive(true);
				if(previewText != null)	
					previewText.gameObject.SetActive(false);
			}
			else {
				if(purchaseButton != null)
					purchaseButton.gameObject.SetActive(false);
				if(previewText != null)	{
					previewText.gameObject.SetActive(true);
					// Fills the NeedPurchase text with the linked product's localized name.
					previewText.text = new StringBuilder().AppendFormat(TextManager.Get("Shop/NeedPurchase"), TextManager.Get(product.Product_Name)).ToString();
				}
			}
		}
		else {
			if(previewText != null)	
				previewText.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// One reward list refilled by FillRewardDatas, here and in UpdatePackageRewardList. Each fill
	/// must be passed to its CostList before the next fill.
	/// </summary>
	readonly List<CostItem.Data> rewardBuffer = new List<CostItem.Data>();
	/// <summary>
	/// The steps of the current package in display order. It is empty until a package product is
	/// bound.
	/// </summary>
	Chart.ShopInfo[] packageInfos = Array.Empty<Chart.ShopInfo>();

	[SerializeField] Text remainTimeText;
	/// <summary>
	/// The running countdown coroutine, if any. SetData stops it before binding new data.
	/// </summary>
	Coroutine remainCoroutine;
	[SerializeField] GameObject infoDefaultObj;
	[SerializeField] GameObject packageTabObj;
	[SerializeField] CostList packageTabRewardList;
	[SerializeField] ButtonUtil packageTabPurchaseButtonObj;
	[SerializeField] Text packageTabCashText;
	[SerializeField] CostItem packageTabCostItem;
	[SerializeField] ButtonUtil packageTabAdButtonObj;
	[SerializeField] Text packageTabBuyCountText;
	[SerializeField] Text packageTabPreviewText;
	[SerializeField] Image packageProgressBar;
	[SerializeField] Text packageProgressText;
	[SerializeField] CostList packageNextRewardList;
	[SerializeField] Text packageNextNextText;
	[SerializeField] CostList packageNextNextRewardList;
	/// <summary>
	/// Index into packageInfos of the step being offered. When every step is sold out, it stays on
	/// the last step.
	/// </summary>
	int currentPackageIndex;
	/// <summary>
	/// The number of leading steps whose purchase limit has been reached. It drives the progress
	/// bar.
	/// </summary>
	int completedPackageCount;

	/// <summary>
	/// Counts whole seconds down, updating the text after each one. For example, 3 shows 2, 1 and 0
	/// and then re-enables the ad button.
	/// </summary>
	IEnumerator CheckRemainTime(int remain)
	{
		while (remain > 0)
		{
			yield return Yielders.Get(1f);
			--remain;
			remainTimeText.text = Util.GetTimeString(remain);
		}

		// When the cooldown ends, the ad cost is reapplied, the button is enabled, and the shop
		// alert is raised.
		var costData = new CostItem.Data();
		costData.type = CostItem.Type.ADVERTISE;
		adButton.SetCost(costData);
		adButton.Enable();

		alert.SetActive(true);
		Singleton<UIManager>.Instance.UpdateAlertShop();
	}
	
	/// <summary>
	/// Counts the offer time down once per second, with the same label format that SetData used.
	/// </summary>
	IEnumerator CheckTimeEventRemainTime(int remain)
	{
		while (remain > 0)
		{
			yield return Yielders.Get(1f);
			--remain;
			var builder = new StringBuilder();
			builder.Append(TextManager.Get("Event/FlowerDay/Event_Pass/EventReward/Desc/Remain_Time"));
			builder.Append(" ");
			builder.Append(Util.GetTimeDaySecString(remain));
			if(timeEventRemainTimeText != null)
				timeEventRemainTimeText.text = builder.ToString();
		}

		// Asks the shop popup to refresh once the offer has ended.
		Singleton<UIManager>.Instance.RefreshPopup<MainPopupShop>();
	}

	/// <summary>
	/// A disabled purchase button blocks every price type except ads, whose availability is
	/// controlled by adButton.
	/// </summary>
	public void ClickPurchase()
	{
		// Cash prices open the confirmation popup, ads play a rewarded video, and the remaining
		// price types open the quantity popup.
		if (purchaseButton.enable == false && data.info.Price_Type != ShopPriceType.Ads)
			return;

		if (data.info.Price_Type == ShopPriceType.Cash)
		{
			Singleton<PopupManager>.Instance.Open<PopupShopCheck>(x => x.SetData(data.info));
		}
		else if (data.info.Price_Type == ShopPriceType.Ads)
		{
			Singleton<ADManager>.Instance.ShowReward(success =>
			{
				if (success)
				{
					Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Ads_Watch_Count, 1, 4, true);
					Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Shop_Purchase_Count, 1, data.info.ShopTable_ID, true);
					// The first reward's balance is read before PurchaseShopItem, so the log can
					// record the balance before and after the purchase.
					var rewards = data.info.GetRewardDatas();
					var before = 0.0;
					CostType type = CostType.None;
					double cnt = 0.0;
					if(rewards.Count > 0)
					{
						before = Singleton<DataManager>.Instance.GetCurrentCost(rewards[0].costType);
						type = rewards[0].costType;
						cnt = rewards[0].amount;
					}
					Singleton<DataManager>.Instance.PurchaseShopItem(data.info);
					
					Singleton<UIManager>.Instance.RefreshPopup<MainPopupShop>();
					// skip_flag is "1" when IsRemoveAdvertise returns true and "2" otherwise.
					Singleton<FirebaseManager>.Instance.Log("log_shop", new FirebaseManager.LogParam("count", "1"), new FirebaseManager.LogParam("reward_type", Singleton<DataManager>.Instance.GetCostIdx(type).ToString()), new FirebaseManager.LogParam("before_quan", before.ToString()), new FirebaseManager.LogParam("reward_quan", cnt.ToString()), new FirebaseManager.LogParam("after_quan", Singleton<DataManager>.Instance.GetCurrentCost(type).ToString()), new FirebaseManager.LogParam("skip_flag", Singleton<DataManager>.Instance.IsRemoveAdvertise() ? "1" : "2"));

					if(data.info.Product_Open_Type == ContentsLockType.ChapterClear){
						if(rewards.Exists(g=>g.type == CostItem.Type.GACHA_RATE_UP)){
							Singleton<FirebaseManager>.Instance.Log("log_chap_bonus", new FirebaseManager.LogParam("idx", data.info.Product_Open_Value.ToString()), new FirebaseManager.LogParam("skip_flag", Singleton<DataManager>.Instance.IsRemoveAdvertise() ? "1" : "2"));
						}
					}

					// A package-open popup that is currently showing is closed after a successful
					// ad purchase.
					if (Singleton<PopupManager>.Instance.GetCurrentPopup<PopupPackageOpen>() != null)
						Singleton<PopupManager>.Instance.GetCurrentPopup<PopupPackageOpen>().Close();

					Singleton<UIManager>.Instance.UpdateAlertShop();
				}
			});
		}
		else
		{
			Singleton<PopupManager>.Instance.Open<PopupShopCheckNum>(x => x.SetData(data.info));
		}
	}

	public void Press()
	{
		// First() throws if the product has no rewards.
		var reward = data.info.GetRewardDatas().First();
		// Uses the UIManager camera when this item sits under a UIManager, otherwise the
		// PopupManager camera. The tooltip position is the item's world position converted to
		// screen space.
		if (GetComponentInParent<UIManager>() != null)
			Singleton<PopupManager>.Instance.OpenCostTooltip(RectTransformUtility.WorldToScreenPoint(Singleton<UIManager>.Instance.GetCamera(), transform.position), reward);
		else
			Singleton<PopupManager>.Instance.OpenCostTooltip(RectTransformUtility.WorldToScreenPoint(Singleton<PopupManager>.Instance.GetCamera(), transform.position), reward);
	}

	public void PressExit()
	{
		Singleton<PopupManager>.Instance.CloseCostTooltip();
	}

	/// <summary>
	/// Switches between the normal layout and the package tab layout.
	/// </summary>
	void SetPackageLayout(bool isPackage)
	{
		if (infoDefaultObj != null)
			infoDefaultObj.SetActive(!isPackage);

		if (packageTabObj != null)
			packageTabObj.SetActive(isPackage);
	}

	/// <summary>
	/// Collects every shop row with the same PackageId and category, sorted by Category_Sort_Index,
	/// then Sort_Index, then ID. The current step is the first one that is not sold out.
	/// </summary>
	void SetCurrentPackageData(ShopList.Data shopData, User.ShopData userShopData)
	{
		var packageId = shopData.info.PackageId;
		var productCategory = shopData.info.Product_Category;
		packageInfos = DataManager.Instance.GetChart<ShopTable>("Shop").rows
			.Where(x => x.PackageId == packageId && x.Product_Category == productCategory)
			.OrderBy(x => x.Category_Sort_Index)
			.ThenBy(x => x.Sort_Index)
			.ThenBy(x => x.ShopTable_ID)
			.ToArray();

		currentPackageIndex = 0;
		completedPackageCount = 0;
		for (var i = 0; i < packageInfos.Length; i++)
		{
			// A limit of 0 or less means the step can always be bought. For example, with steps
			// limited to 1 and bought 1, 0 and 0, the current index is 1 and the completed count
			// is 1.
			if (packageInfos[i].Purchase_Limit_Count <= 0 || userShopData.GetBuyCount(packageInfos[i]) < packageInfos[i].Purchase_Limit_Count)
			{
				currentPackageIndex = i;
				break;
			}

			// A sold-out step moves the index forward, so with every step sold out the index ends
			// on the last step and the completed count equals Length.
			completedPackageCount++;
			currentPackageIndex = i;
		}

		if (packageInfos.Length > 0)
		{
			var currentPackageInfo = packageInfos[currentPackageIndex];
			// The caller's data is rewritten to describe the chosen step.
			shopData.info = currentPackageInfo;
			shopData.buyCount = userShopData.GetBuyCount(currentPackageInfo);
		}

		UpdatePackageProgress();
		UpdatePackageFutureRewards();
	}

	void UpdatePackageProgress()
	{
		var packageCount = packageInfos.Length;
		// The displayed step is one-based. For example, index 1 of 3 steps reads "2/3", and the
		// bar fill is completed divided by total, here 1/3.
		var currentPackageStep = packageCount > 0 ? currentPackageIndex + 1 : 0;
		if (packageProgressBar != null)
			packageProgressBar.fillAmount = packageCount > 0 ? (float)completedPackageCount / packageCount : 0f;

		if (packageProgressText != null)
			packageProgressText.text = currentPackageStep.ToString() + "/" + packageCount.ToString();
	}

	/// <summary>
	/// Shows the rewards of the next two steps. When a step is missing, its list is empty and the
	/// second label reads "ShopNoStep".
	/// </summary>
	void UpdatePackageFutureRewards()
	{
		var nextInfo = GetPackageInfo(currentPackageIndex + 1);
		var nextNextInfo = GetPackageInfo(currentPackageIndex + 2);

		UpdatePackageRewardList(packageNextRewardList, nextInfo);
		UpdatePackageRewardList(packageNextNextRewardList, nextNextInfo);

		// The step label is formatted with the Category_Sort_Index of the step after next.
		if (packageNextNextText != null)
			packageNextNextText.text = nextNextInfo != null ? string.Format(TextManager.Get("ShopRewardStep"), nextNextInfo.Category_Sort_Index) : TextManager.Get("ShopNoStep");
	}

	/// <summary>
	/// Returns null for any index outside packageInfos instead of throwing.
	/// </summary>
	Chart.ShopInfo GetPackageInfo(int index)
	{
		if (index < 0 || index >= packageInfos.Length)
			return null;

		return packageInfos[index];
	}

	/// <summary>
	/// A missing reward list is skipped. A missing step shows the shared empty list.
	/// </summary>
	void UpdatePackageRewardList(CostList rewardList, Chart.ShopInfo info)
	{
		if (rewardList == null)
			return;

		if (info == null)
		{
			rewardList.UpdateList(emptyPackageRewards);
			return;
		}

		info.FillRewardDatas(rewardBuffer);
		rewardList.UpdateList(rewardBuffer);
	}

	/// <summary>
	/// A shared empty list, passed when a step has no next reward.
	/// </summary>
	static readonly List<CostItem.Data> emptyPackageRewards = new List<CostItem.Data>();

	/// <summary>
	/// Fills the package tab for the current step. Call it after SetCurrentPackageData so that
	/// data.info is that step.
	/// </summary>
	void SetPackageData()
	{
		if (packageTabBuyCountText != null)
		{
			switch (data.info.Purchase_Limit_Type)
			{
				case ShopPeriod.Onetime:
					packageTabBuyCountText.text = String.Format(TextManager.Get("Shop/Purchase/Limit_Count/Desc/Account"), data.buyCount, data.info.Purchase_Limit_Count);
					break;
				case ShopPeriod.Daily:
					packageTabBuyCountText.text = String.Format(TextManager.Get("Shop/Purchase/Limit_Count/Desc/Daily"), data.buyCount, data.info.Purchase_Limit_Count);
					break;
				case ShopPeriod.Weekly:
					packageTabBuyCountText.text = String.Format(TextManager.Get("Shop/Purchase/Limit_Count/Desc/Weekly"), data.buyCount, data.info.Purchase_Limit_Count);
					break;
				case ShopPeriod.Monthly:
					packageTabBuyCountText.text = String.Format(TextManager.Get("Shop/Purchase/Limit_Count/Desc/Monthly"), data.buyCount, data.info.Purchase_Limit_Count);
					break;
				default:
					packageTabBuyCountText.text = "";
					break;
			}
		}

		if (packageTabRewardList != null)
			packageTabRewardList.UpdateList(data.info.GetRewardDatas());

		// While buyCount is below the limit, a linked product that has not been pre-purchased
		// hides both buttons and shows the requirement text instead.
		if (data.buyCount < data.info.Purchase_Limit_Count)
		{
			if (data.info.Product_Link_StorePurchaseCode > 0 && !DataManager.Instance.GetTable<User.ShopData>("ShopData").IsPrePurchased(data.info))
			{
				packageTabPreviewText.gameObject.SetActive(true);
				packageTabPurchaseButtonObj.gameObject.SetActive(false);
				packageTabAdButtonObj.gameObject.SetActive(false);
				
				packageTabPreviewText.text = new StringBuilder().AppendFormat(
				TextManager.Get("Shop/NeedPurchase"),
				TextManager.Get(DataManager.Instance.GetChart<ShopTable>("Shop").rows.SingleOrDefault(x => x.ShopTable_ID == data.info.Product_Link_StorePurchaseCode).Product_Name)).ToString();
				
				// Returns early so the purchase buttons stay hidden.
				return;
			}
			packageTabPreviewText.gameObject.SetActive(false);
			SetPackageTabPurchaseButton();
			packageTabPurchaseButtonObj.Enable();
		}
		else
		{
			// A sold-out step still shows the purchase button with its price, but disabled.
			packageTabPreviewText.gameObject.SetActive(false);
			packageTabPurchaseButtonObj.gameObject.SetActive(true);
			packageTabAdButtonObj.gameObject.SetActive(false);

			SetPackageTabPurchaseButton();
			packageTabPurchaseButtonObj.Disable();
		}
	}

	/// <summary>
	/// Ads show the ad button, cash shows the store price (or the store-login lock when no store
	/// product is available), and the remaining price types show a cost item built from the product
	/// info.
	/// </summary>
	void SetPackageTabPurchaseButton()
	{
		if (data.info.Price_Type == ShopPriceType.Ads)
		{
			packageTabPurchaseButtonObj.gameObject.SetActive(false);
			packageTabAdButtonObj.gameObject.SetActive(true);

			// The ad button is enabled only while buyCount is below the purchase limit.
			if (data.buyCount < data.info.Purchase_Limit_Count)
			{
				packageTabAdButtonObj.Enable();
			}
			else
			{
				packageTabAdButtonObj.Disable();
			}
		}
		else if (data.info.Price_Type == ShopPriceType.Cash)
		{
			packageTabPurchaseButtonObj.gameObject.SetActive(true);
			packageTabAdButtonObj.gameObject.SetActive(false);

			// The store price is looked up by the iOS store code, the same key SetData uses.
			var iapProduct = IAPManager.Instance.GetProductInfo(data.info.StorePurchaseCode_iOS);

			if (packageTabCostItem != null)
				packageTabCostItem.gameObject.SetActive(false);

			if (packageTabCashText != null)
				packageTabCashText.gameObject.SetActive(true);

			if (iapProduct != null)
			{
				if (packageTabCashText != null)
					packageTabCashText.text = IAPManager.GetPriceString(data.info, iapProduct);

				if (lockObj != null)
					lockObj.SetActive(false);
			}
			else
			{
				if (lockObj != null)
				{
					lockObj.SetActive(true);
					lockDescText.text = TextManager.Get("Shop/Product/Inapp/Purchase/Fail/Store_Login");
				}
			}
		}
		else
		{
			packageTabPurchaseButtonObj.gameObject.SetActive(true);
			packageTabAdButtonObj.gameObject.SetActive(false);

			// The cost item for non-cash, non-ad prices is built from the whole product info.
			var cost = new CostItem.Data(data.info);
			if (packageTabCostItem != null)
			{
				packageTabCostItem.gameObject.SetActive(true);
				packageTabCostItem.SetData(cost);
			}

			if (packageTabCashText != null)
				packageTabCashText.gameObject.SetActive(false);
		}
	}
}
