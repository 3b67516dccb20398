/*
 * Shows one time-limited shop offer and keeps its remaining time current. For ShopTable_ID
 * 987654321, SetData shows only the devil and costume objects and returns before any timer starts,
 * and ClickItem opens no popup. Other offers choose costume or timer art from their rewards and
 * display ShopData's remaining time. A coroutine then re-reads that time each second until it
 * reaches zero and asks UIManager to update the time-event object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TimeEventListItem : ListItem<Chart.ShopInfo>
{
	[SerializeField] private GameObject timeObj;
	[SerializeField] private GameObject costumeObj;
	[SerializeField] private Text nameText;
	[SerializeField] private Text timeText;
	[SerializeField] private GameObject devilObj;
	private Coroutine coroutine;
	
	public override void SetData(Chart.ShopInfo _data)
	{
		base.SetData(_data);

		if(data.ShopTable_ID == 987654321)
		{
			devilObj.SetActive(true);
			timeObj.SetActive(false);
			costumeObj.SetActive(true);

			nameText.gameObject.SetActive(false);
			timeText.gameObject.SetActive(false);

			return;
		}

		devilObj.SetActive(false);
		nameText.gameObject.SetActive(true);
		timeText.gameObject.SetActive(true);
		List<CostItem.Data> rewardDatas = data.GetRewardDatas();
		// Any COSTUME entry among the rewards swaps the timer art for the costume art.
		if(rewardDatas.Exists(x => x.type ==CostItem.Type.COSTUME))
		{

			timeObj.SetActive(false);
			costumeObj.SetActive(true);
		}
		else
		{
			timeObj.SetActive(true);
			costumeObj.SetActive(false);
		}
		//set time
		User.ShopData shopData = DataManager.Instance.GetTable<User.ShopData>("ShopData");
		int time = shopData.GetEventRemainTime(data);
		timeText.text = Util.GetTimeDaySecString(time);

		// Stopping the old coroutine keeps a reused row from running two countdowns at once.
		if(coroutine != null)
			StopCoroutine(coroutine);

		coroutine = StartCoroutine(CheckTimeEventRemainTime());
	}

	private IEnumerator CheckTimeEventRemainTime()
	{
		int time = DataManager.Instance.GetTable<User.ShopData>("ShopData").GetEventRemainTime(data);
		// The time is re-read from ShopData every second instead of counted down locally; a time
		// already at or below zero skips the loop and triggers the update at once.
		while(time > 0)
		{
			yield return Yielders.Get(1);
			time = DataManager.Instance.GetTable<User.ShopData>("ShopData").GetEventRemainTime(data);
			timeText.text = Util.GetTimeDaySecString(time);
		}

		//complete
		UIManager.Instance.UpdateTimeEventObj();
	}

	public override void ClickItem()
	{
		base.ClickItem();
		if(data.ShopTable_ID != 987654321)
		{
			PopupManager.Instance.Open<PopupShopSale>(x => 
			{
				x.SetData(data);
			});
		}
	}
}
