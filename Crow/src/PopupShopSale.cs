/*
 * Sale popup for a discounted product. SetData shows the name twice, the rewards, the sale price
 * beside the price of the row whose id matches Event_Link_StorePurchaseCode, and a countdown of
 * the event's remaining seconds. The countdown coroutine ticks once per second and closes the
 * popup at zero; SetData and OnEnable both restart it. While enabled, the popup follows guild
 * state changes to refresh a gift badge on the payment button's container.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System.Text;

public class PopupShopSale : Popup
{
    [SerializeField] private Text nameText1 = null;
	[SerializeField] private Text nameText2 = null;
    [SerializeField] private CostList rewardList = null;
    [SerializeField] private Text remainTime = null;
	[SerializeField] private GameObject lockObj;
	[SerializeField] private Text costText;
	[SerializeField] private Text originCostText;

	private Chart.ShopInfo info = null;

	// Guild gift badge on the package's payment button.
	private UnityEngine.UI.Image giftBadge;
	private const float GiftBadgeSize = 72f;

	/// <summary>
	/// Running countdown, stopped before a new one starts so that two never run at once.
	/// </summary>
	private Coroutine checkCoroutine;

	private void OnDisable()
	{
		if (Singleton<GuildManager>.HasInstance)
			Singleton<GuildManager>.Instance.StateChanged -= OnGuildStateChanged;
	}

	private void OnGuildStateChanged(Crow.Guild.GuildMyState _)
	{
		BindGiftBadge();
	}

	// The badge is attached to the container of the payment button.
	private void BindGiftBadge()
	{
		// The product id keys the badge; 0 is passed while no product is bound.
		Crow.Guild.GuildGiftBadge.Apply(costText.transform.parent as RectTransform, ref giftBadge,
			info != null ? info.ShopTable_ID : 0, true, GiftBadgeSize);
		}
		
		public void SetData(Chart.ShopInfo info)
		{
			this.info = info;
			BindGiftBadge();
			nameText1.text = TextManager.Get(info.Product_Name);
			nameText2.text = nameText1.text;
			this.rewardList.UpdateList(info.GetRewardDatas());

			// SingleOrDefault gives null when no row has that id and throws if several do.
			var saleInfo = Singleton<DataManager>.Instance.GetChart<Chart.ShopTable>("Shop").rows.SingleOrDefault(x => x.ShopTable_ID == info.Event_Link_StorePurchaseCode);

			if (info.Price_Type == Chart.ShopPriceType.Cash)
			{
				var pInfo = Singleton<IAPManager>.Instance.GetProductInfo(info.StorePurchaseCode_iOS);
				var pInfo2 = saleInfo != null ? Singleton<IAPManager>.Instance.GetProductInfo(saleInfo.StorePurchaseCode_iOS) : null;
				// Both prices are shown only when the product's own store info is loaded;
				// otherwise the lock object is shown.
				if (pInfo != null)
				{
					costText.text = IAPManager.GetPriceString(info, pInfo);
					originCostText.text = IAPManager.GetPriceString(saleInfo, pInfo2);
					lockObj.SetActive(false);
				}
				else
				{
					lockObj.SetActive(true);
				}
			}
			else
			{
				lockObj.SetActive(false);
				costText.text = info.Price_Value.ToString();
				originCostText.text = saleInfo.Price_Value.ToString();
			}
			if(checkCoroutine != null) StopCoroutine(checkCoroutine);
			// Coroutines can only start on an active object; when inactive, OnEnable starts the
			// countdown later.
			if(gameObject.activeSelf)
			{
				StringBuilder sb = new StringBuilder();
				var remain = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData").GetEventRemainTime(info);
				sb.Append(TextManager.Get("Event/FlowerDay/Event_Pass/EventReward/Desc/Remain_Time"));
				sb.Append(" ");
				sb.Append(Util.GetTimeDaySecString(remain));
				remainTime.text = sb.ToString();
				checkCoroutine = StartCoroutine(CheckRemain(remain));
			}
		}
    private void OnEnable()
    {
	    if (Singleton<GuildManager>.HasInstance)
		    Singleton<GuildManager>.Instance.StateChanged += OnGuildStateChanged;
	    
	    if (checkCoroutine != null) StopCoroutine(checkCoroutine);
	    // info is null before the first SetData, so no countdown starts then.
	    if (info == null) return;


	    var remain = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData").GetEventRemainTime(info);
	    StringBuilder sb = new StringBuilder();
	    sb.Append(TextManager.Get("Event/FlowerDay/Event_Pass/EventReward/Desc/Remain_Time"));
	    sb.Append(" ");
	    sb.Append(Util.GetTimeDaySecString(remain));
	    remainTime.text = sb.ToString();
	    checkCoroutine = StartCoroutine(CheckRemain(remain));
    }

    public void ClickTerms()
	{
	    Application.OpenURL(GameManager.URL(GameManager.URLType.Terms));
	}
	
	public void ClickPurchase()
	{
		Singleton<IAPManager>.Instance.Buy(info.StorePurchaseCode_iOS);
		Close();
	}

	/// <summary>
	/// Counts down locally from the value read at start, refreshing the text each second. A value
	/// of 0 or less skips the loop after one frame and closes the popup. Example: 3 closes after
	/// about three seconds.
	/// </summary>
	private System.Collections.IEnumerator CheckRemain(int remain)
	{
		if (remain <= 0)
			yield return null;

		while (remain > 0)
		{
			yield return Yielders.Get(1f);
			remain -= 1;

			StringBuilder sb = new StringBuilder();
			sb.Append(TextManager.Get("Event/FlowerDay/Event_Pass/EventReward/Desc/Remain_Time"));
			sb.Append(" ");
			sb.Append(Util.GetTimeDaySecString(remain));
			remainTime.text = sb.ToString();
		}
		Close();
	}
}
