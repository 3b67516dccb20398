/*
 * Lists an event's purchase offers under its banner, with a countdown or a closed marker.
 * SetEventId binds the texts and art, fills the list and starts a coroutine. Each second, that
 * coroutine refreshes the time label and closes both this popup and any open PopupEventPurchase
 * once the event's shop window is no longer visible.
 */
using System.Collections;
using System.Linq;
using static Chart;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

public class PopupEventPurchaseList : Popup
{
	[SerializeField]
	private Image topBanner;
	
	[SerializeField]
	private EventBannerCaption bannerCaption;

	[SerializeField]
	private GameObject remainTimeObj;

	[SerializeField]
	private Text remainText;
	
	[SerializeField]
	private GameObject closedObj;
	
	[SerializeField]
	private EventPurchaseList list;

	private int eventId;
	
	// Event-specific texts in this popup auto-fill when eventId is set.
	[SerializeField]
	private EventTextSetter[] eventTexts;

	public override void Open()
	{
		base.Open();
	}

	public void SetEventId(int eventId)
	{
		this.eventId = eventId;
		for (int i = 0; i < eventTexts.Length; i++)
			eventTexts[i].eventId = eventId;
		EventArt.TryApply(topBanner, eventId, "purchase_header");
		topBanner.color = Color.white;
		if (bannerCaption != null)
		{
			bannerCaption.SetEventId(eventId);
		}
		UpdatePopup();
		UpdateRemainTimeLabel();
		
		this.StartCoroutine(CheckRemainTime());
	}

	private IEnumerator CheckRemainTime()
	{
		// The loop stops once this object is inactive.
		while (gameObject.activeSelf)
		{
			yield return Yielders.Get(1.0f);
			UpdateRemainTimeLabel();
			if (!Singleton<DataManager>.Instance.IsSeasonEventWindowVisible(eventId, Chart.EventType.ShopList))
			{
				Singleton<PopupManager>.Instance.GetCurrentPopup<PopupEventPurchase>()?.Close();
				Close();
			}
		}
	}

	private void UpdateRemainTimeLabel()
	{
		bool review = Singleton<DataManager>.Instance.IsSeasonEventReviewPreview(eventId, Chart.EventType.ShopList);
		int remainTime = Singleton<DataManager>.Instance.GetEventRemainTime(eventId, Chart.EventType.ShopList);
		if (remainTimeObj != null)
		{
			// The timer and the closed marker are mutually exclusive. During review the timer is
			// shown even when no time remains.
			remainTimeObj.SetActive(review || remainTime > 0);
		}
		if (closedObj != null)
		{
			closedObj.SetActive(!review && remainTime <= 0);
		}
		// During shop review, show the preview label instead of a live timer.
		remainText.text = review ? DataManager.GetSeasonEventReviewLabel() : Util.GetTimeDaySecString(remainTime);
	}

	public override void UpdatePopup()
	{
		base.UpdatePopup();
		// Keeps only this event's rows that have at least one shop row, since
		// PopupEventPurchase.SetData closes itself on an offer with none.
		list.UpdateList(Singleton<DataManager>.Instance.GetChart<Chart.EventPurchaseTable>("EventShopList").rows
			.Where((x) => x.Event_Id == eventId && x.GetShopInfo() != null && x.GetShopInfos().Length > 0).ToArray());
	}
}
