/*
 * Shows an event's season pass offer with its banner, reward icons, store price and label.
 * SetEventId uses the display shop row: it keeps that row's id for the guild gift badge and closes
 * the popup if no row exists. ClickPurchase looks up a separate purchase row, which can be null
 * even after the display succeeded. In that case it shows the time-over message instead of buying.
 * Otherwise it passes the iOS purchase code to IAPManager and closes right away, so the popup does
 * not wait for the purchase result.
 */
using static Chart;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

public class PopupEventSeasonPass : Popup
{
	[SerializeField]
	private Image topBanner;

	[SerializeField]
	private Text labelText;
	
	[SerializeField]
	private Text costText;

	[SerializeField]
	private Image rewardIcon1;
	
	[SerializeField]
	private Image rewardIcon2;

	private int eventId;

	/// <summary>
	/// Kept so that guild state changes place the badge again using the last displayed row.
	/// </summary>
	private int giftShopTableId;
	private Image giftBadge;
	private const float GiftBadgeSize = 56f;

	// Event-specific texts in this popup auto-fill when eventId is set.
	[SerializeField]
	private EventTextSetter[] eventTexts;

	public override void Open()
	{
		base.Open();
	}

	private void OnEnable()
	{
		// Rebind the gift badge whenever the guild state changes.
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

	private void OnGuildStateChanged(Crow.Guild.GuildMyState _) => BindGiftBadge();

	private void BindGiftBadge() => Crow.Guild.GuildGiftBadge.Apply(
		costText.transform.parent as RectTransform, ref giftBadge, giftShopTableId,
		rightCorner: true, size: GiftBadgeSize);

	public void SetEventId(int eventId)
	{
		Debug.Log("POpupEventSeasonPurchase   eventId : " + eventId);
		this.eventId = eventId;
		for (int i = 0; i < eventTexts.Length; i++)
			eventTexts[i].eventId = eventId;
		Chart.ShopInfo info = Singleton<DataManager>.Instance.GetSeasonPassShopInfoForDisplay(eventId);
		if (info == null)
		{
			Debug.LogWarning($"PopupEventSeasonPass.SetEventId: no season pass shop row for event {eventId}");
			Close();
			return;
		}
		giftShopTableId = info.ShopTable_ID;
		BindGiftBadge();
		EventArt.TryApply(topBanner, eventId, "purchase_header");
		topBanner.color = Color.white;
		// The tints are set whether or not the art loads. The second icon takes the first icon's
		// sprite only when the reward art was applied.
		rewardIcon1.color = Color.black;
		rewardIcon2.color = Color.white;
		if (EventArt.TryApply(rewardIcon1, eventId, "reward_icon"))
		{
			rewardIcon2.sprite = rewardIcon1.sprite;
			rewardIcon1.SetNativeSize();
			rewardIcon2.SetNativeSize();
		}
		Product product = null;
		product = Singleton<IAPManager>.Instance.GetProductInfo(info.StorePurchaseCode_iOS);
		if (product != null)
		{
			costText.text = IAPManager.GetPriceString(info, product);
		}
		else
		{
			// The product is not known to the store yet, so the price stays blank.
			costText.text = "";
		}
		// The localized label is a format string, and its placeholder is filled with the row's
		// Product_Label_Value.
		labelText.text = string.Format(TextManager.Get("Event/"
			+ Singleton<DataManager>.Instance.GetEventName(eventId)
			+ "/Event_Pass/Desc/Purchase/Label"), info.Product_Label_Value);
	}

	public void ClickPurchase()
	{
		Chart.ShopInfo info = Singleton<DataManager>.Instance.GetSeasonPassShopInfoForPurchase(eventId);
		if (info == null)
		{
			// No season pass can be purchased for this event any more.
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get(
				"Event/" + Singleton<DataManager>.Instance.GetEventName(eventId)
					+ "/Event_Pass/EventMission/Desc/Time_Over"));
			Close();
			return;
		}

		Singleton<IAPManager>.Instance.Buy(info.StorePurchaseCode_iOS);
		Close();
	}

	public void ClickTerms()
	{
		Application.OpenURL(GameManager.URL(GameManager.URLType.Terms));
	}
}
