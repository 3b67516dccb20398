/*
 * One summon button, in free (ad) or paid mode. In free mode it shows the ad reward count and the
 * ads used today, and disables itself at the daily cap. While the cooldown since the last ad is
 * running, a coroutine counts down every frame and then re-enables the button. In paid mode the
 * cost is the price times the idx-th count, in CostumeMTL for costume gachas and Gem otherwise.
 * The button is enabled only when that cost can be paid.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class SummonButton : MonoBehaviour
{
	[SerializeField] bool isFree;
	[SerializeField] ButtonUtil button;
	[SerializeField] Text buttonNameText;
	[SerializeField] Text buttonPriceText;
	private SummonList.Data data;
	private Coroutine checkAdsRemainCoroutine;

	public bool isEnable => button.enable;

	public void SetData(SummonList.Data data, int idx)
	{
		this.data = data;
		if (this.isFree)
		{
			this.buttonNameText.text = string.Format(TextManager.Get("Gacha/Gem/Btn/Multiple_Count"), data.GetAdsRewardCount());
			this.buttonPriceText.text = string.Format(TextManager.Get("Gacha/Ads/Btn/Ramain_Count"), data.userInfo.adsCount, data.adsCountPerDay);
			// At the daily cap the button stays disabled and the cooldown is not checked.
			if (data.userInfo.adsCount >= data.adsCountPerDay)
			{
				this.button.Disable();
				return;
			}
			if (!string.IsNullOrEmpty(data.userInfo.adsPlayTime))
			{
				DateTime time = data.userInfo.adsPlayTime.ToDateTime();
				TimeSpan span = Singleton<ACManager>.Instance.dateTimeUtc - time;
				// Gives the seconds left as adsTime minus elapsed seconds. For example, adsTime
				// 300 with 120 s elapsed leaves 180, so the countdown runs.
				int remain = data.adsTime - (int)span.TotalSeconds;
				if (remain > 0)
				{
					if (this.checkAdsRemainCoroutine != null)
					{
						this.StopCoroutine(this.checkAdsRemainCoroutine);
					}
					this.checkAdsRemainCoroutine = this.StartCoroutine(this.CheckFreeRemain(remain));
					return;
				}
				this.button.Enable();
				return;
			}
			else
			{
				// An empty play time means no ad has been recorded, so the button is usable at
				// once.
				this.button.Enable();
			}
		}
		else
		{
			this.buttonNameText.text = string.Format(TextManager.Get("Gacha/Gem/Btn/Multiple_Count"), data.count[idx]);
			CostItem.Data costItemData = new CostItem.Data();
			costItemData.type = CostItem.Type.COST;
			costItemData.costType = data.type == Chart.GachaType.Costume ? Chart.CostType.CostumeMTL : Chart.CostType.Gem;
			// For example, price 50 with count[idx] 10 costs 500.
			costItemData.amount = data.price * data.count[idx];
			this.button.SetCost(costItemData);
			if (Singleton<DataManager>.Instance.HasCost(costItemData.costType, costItemData.amount))
			{
				this.button.Enable();
			}
			else
			{
				this.button.Disable();
			}
		}
	}

	private IEnumerator CheckFreeRemain(int remain)
	{
		button.Disable();
		while (remain > 0)
		{
			yield return Yielders.EndOfFrame;
			var last = data.userInfo.adsPlayTime.ToDateTime();
			// When the UTC date has moved past the day of the last play, the shared userInfo's
			// adsCount is reset to 0.
			if (last.ToDate() != Singleton<ACManager>.Instance.dateTimeUtc.ToDate())
			{
				data.userInfo.adsCount = 0;
			}
			var span = Singleton<ACManager>.Instance.dateTimeUtc - last;
			remain = data.adsTime - (int)span.TotalSeconds;
			// During the cooldown the name label shows the countdown. After the loop both labels
			// are restored to their normal text.
			buttonNameText.text = Util.GetTimeString(remain);
		}
		button.Enable();
		buttonNameText.text = string.Format(TextManager.Get("Gacha/Gem/Btn/Multiple_Count"), data.GetAdsRewardCount());
		buttonPriceText.text = string.Format(TextManager.Get("Gacha/Ads/Btn/Ramain_Count"), data.userInfo.adsCount, data.adsCountPerDay);
	}
}
