/*
 * Drives a tabbed mailbox popup with four panes (mail, notices, coupons, reward history), each
 * filled from a different source: backend or Firebase mail lists, shop purchase mail, local coupon
 * data, and a merged reward history. On first open, Open wires the list click handlers and picks
 * the starting tab from the ContentsLock chart; UpdatePopup then shows the chosen pane and
 * requests or rebuilds its data. Mail and notice contents arrive later through SetMailData,
 * SetData and SetNoticeData, which convert the records into list rows. Coupon and Firebase notice
 * claims go through ExecuteCriticalMutation, with busy flags against double taps and checks that
 * discard a completion once the signed-in account or data generation has changed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

using static Chart;
using Crow.Guild;

public class PopupMailbox : Popup
{
	[SerializeField]
	private TabButtonParent tab;
	[Header("Mail")]
	[SerializeField]
	private GameObject mailObj;
	[SerializeField]
	private MailList mailList;
	[SerializeField]
	private ButtonUtil receiveAllButton;
	[SerializeField]
	private GameObject noMailObj;

	[Header("Notice")]
	[SerializeField]
	private GameObject noticeObj;
	[SerializeField]
	private NoticeList noticeList;

	[Header("Coupon")]
	[SerializeField]
	private GameObject couponObj;
	[SerializeField]
	private CouponList couponList;
	[SerializeField]
	private GameObject noCouponObj;

	[Header("History")]
	[SerializeField]
	private GameObject historyObj;
	[SerializeField]
	private RewardHistoryList historyList;

	[SerializeField]
	private GameObject mailAlert;
	/// <summary>
	/// Shown only when the regular mail alert is off, so the two mail badges never appear together.
	/// </summary>
	[SerializeField]
	private GameObject mailAdvertiseAlert;
	[SerializeField]
	private GameObject noticeAlert;
	[SerializeField]
	private GameObject couponAlert;

		/// <summary>
		/// 0 shows no pane; 1 to 4 select mail, notice, coupon and history, matching the checks in
		/// UpdatePopup.
		/// </summary>
		private int currentTab = 0;
		/// <summary>
		/// Busy flags for coupon and shop-mail claims. They are set before an asynchronous call and
		/// cleared in its callback, so repeated taps are ignored while a claim is in flight.
		/// </summary>
		private bool isReceivingCoupon;
		private bool isReceivingShopMail;

		/// <summary>
		/// Makes the event wiring and default-tab choice in Open run once per popup instance.
		/// </summary>
		private bool initDefault = false;

	/// <summary>
	/// Re-reads each badge state from AlertManager. Call it after anything that claims or marks
	/// mail, notices or coupons as seen.
	/// </summary>
	public void UpdateAlert()
	{
		mailAlert.SetActive(Singleton<AlertManager>.Instance.IsMailAlert());
		mailAdvertiseAlert.SetActive(!mailAlert.activeSelf && Singleton<AlertManager>.Instance.IsMainMailAdvertiseAlert());
		noticeAlert.SetActive(Singleton<AlertManager>.Instance.IsNoticeAlert());
		couponAlert.SetActive(Singleton<AlertManager>.Instance.IsCouponAlert());
	}

		/// <summary>
		/// Mails with a non-empty inDate come from the server list and are claimed through
		/// BackendManager. Rows with an empty inDate come from shop data and are claimed locally by
		/// author, sent date and index.
		/// </summary>
		public override void Open()
	{
		if (!initDefault)
		{
			initDefault = true;

			mailList.SetEvent((MailList.Data x) =>
			{
				Debug.Log($"[MAILDBG] mail clicked inDate='{x.inDate}' author='{x.author}' title='{x.title}' items={(x.items != null ? x.items.Length : -1)}");
				if (!string.IsNullOrEmpty(x.inDate))
				{
					Debug.Log("[MAILDBG] -> Firebase mail branch (ReceiveMail)");
					Singleton<AlertManager>.Instance.ResetMailAlert();

					Singleton<BackendManager>.Instance.ReceiveMail(x.inDate, x.title);
				}
				else
				{
					Debug.Log("[MAILDBG] -> Shop mail branch (ReceivePurchase)");
					if (isReceivingShopMail)
						return;

					isReceivingShopMail = true;
					Singleton<DataManager>.Instance.ReceiveShopMail(x.author, x.sentDate, x.idx, _ =>
					{
						// The callback can arrive after the popup is destroyed. Unity's overloaded
						// null check stops it from touching UI that no longer exists.
						if (this == null)
							return;

						isReceivingShopMail = false;
						UpdateMailList();
						UpdateAlert();
					});
				}
			});

			// Switching tabs always closes an open notice detail first, so its state does not
			// carry over to another pane.
			tab.SetClickEvent(x =>
			{
				CloseNotice();
				currentTab = x;
				UpdatePopup();
			});

			noticeList.SetEvent(x =>
			{
				ViewNotice(x);
			});

				couponList.SetEvent(x =>
				{
					ReceiveCoupon(x);
				});

				// Expects at most one Default row in the Mail category, since SingleOrDefault
				// throws on duplicates. Its sub-category maps Mailbox, Notice, Coupon and History
				// to tabs 1 to 4, and any other value leaves the tab at 0.
				var table = Singleton<DataManager>.Instance.GetChart<ContentsLockTable>("ContentsLock");

				var def = table.rows.Where(x => x.Category == ContentsCategory.Mail).SingleOrDefault(x => x.Default);

			switch (def.Sub_Category)
			{
				case ContentsSubCategory.Mailbox:
					currentTab = 1;
					break;
				case ContentsSubCategory.Notice:
					currentTab = 2;
					break;
				case ContentsSubCategory.Coupon:
					currentTab = 3;
					break;
				case ContentsSubCategory.History:
					currentTab = 4;
					break;
				default:
					break;
			}

			tab.Click(currentTab);
		}

		base.Open();

		// With tab 0, no pane is shown and no request is made.
		if (currentTab != 0)
			UpdatePopup();
	}

		/// <summary>
		/// Turns on only the pane for currentTab. The mail and notice tabs only start a server
		/// request here; their rows are filled when SetMailData, SetData or SetNoticeData is
		/// called.
		/// </summary>
		public override void UpdatePopup()
	{
		base.UpdatePopup();

		mailObj.SetActive(currentTab == 1);
		noticeObj.SetActive(currentTab == 2);
		couponObj.SetActive(currentTab == 3);
		historyObj.SetActive(currentTab == 4);

		if (currentTab == 1)
			Singleton<BackendManager>.Instance.GetMailList();

		if (currentTab == 2)
			Singleton<BackendManager>.Instance.GetNoticeList();

		if (currentTab == 3)
		{
			var coupouDatas = Singleton<DataManager>.Instance.GetCouponDatas();

			couponList.UpdateList(coupouDatas);

			noCouponObj.SetActive(coupouDatas.Count == 0);
		}

		// Local history is drawn right away with no Firebase mails. When the mail fetch returns,
		// the list is redrawn only if the popup still exists, is visible and is still on the
		// history tab.
		if (currentTab == 4)
		{
			UpdateRewardHistory(null);
			Singleton<FirebaseMailManager>.Instance.GetMailList(false, delegate (List<FirebaseMailManager.MailItem> mails)
			{
				if (this != null && gameObject.activeInHierarchy && currentTab == 4)
					UpdateRewardHistory(mails);
			});
		}
		UpdateAlert();
	}

	/// <summary>
	/// Merges three sources into one history list: the stored mail/coupon history (copied, so
	/// adding rows leaves the table untouched), received shop purchases, and received Firebase
	/// purchase mails.
	/// </summary>
	private void UpdateRewardHistory(List<FirebaseMailManager.MailItem> mails)
	{
		var list = new List<User.RewardHistoryInfo>(Singleton<DataManager>.Instance.GetTable<User.RewardHistoryData>("MailCouponHistory").history);

		var data = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData");

		var table = Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop");
		// Collects fulfillment grant ids of purchases already listed, so a Firebase mail for the
		// same purchase is not listed twice.
		var purchaseHistoryKeys = new HashSet<string>(System.StringComparer.Ordinal);

		foreach (var item in data.purchasedDatas)
		{
			if (!string.IsNullOrEmpty(item.receiveTime))
			{
				// Shop rows are matched by comparing the numeric id as a string against storeId.
				// Purchases with no matching row or no receiveTime are left out.
				var shopData = table.rows.SingleOrDefault(x => x.ShopTable_ID.ToString() == item.storeId);

				if (shopData != null)
				{
					list.Add(new User.RewardHistoryInfo(shopData, item, data.firstPurchase.Contains(item.purchaseTime)));
					if (!string.IsNullOrEmpty(item.fulfillmentGrantId))
						purchaseHistoryKeys.Add(item.fulfillmentGrantId);
				}
			}
		}

		if (mails != null)
		{
			foreach (var mail in mails)
			{
				if (!mail.received || !FirebaseMailManager.IsPurchaseHistoryMail(mail)
					|| FirebaseMailManager.IsPurchaseReceiptRepresented(mail, purchaseHistoryKeys))
					continue;

				// The timestamp in milliseconds is shown at UTC+9 in a zero-padded format. When it
				// is 0 or less, the mail's own date string is used instead.
				var rewardData = mail.isV2
					? ConvertStructuredMailGrants(mail.grants)
					: ConvertFirebaseMailItems(mail.items);

				list.Add(new User.RewardHistoryInfo
				{
					title = mail.title,
					date = mail.fulfilledAt > 0
						? System.DateTimeOffset.FromUnixTimeMilliseconds(mail.fulfilledAt)
							.ToOffset(System.TimeSpan.FromHours(9))
							.ToString("yyyy-MM-dd HH:mm:ss")
						: mail.date,
					rewardDatas = rewardData.Select(x => new CostItem.Data(x)).ToArray()
				});
			}
		}

	// The sort is an ordinal descending string sort. For zero-padded "yyyy-MM-dd HH:mm:ss" values
	// this is newest first, because each field is compared digit by digit from the left.
	historyList.UpdateList(list.OrderByDescending(x => x.date, System.StringComparer.Ordinal).ToList());
}

	/// <summary>
	/// Rebuilds the mail pane from currentMailDatas plus shop mail. The ad slot counts as content,
	/// so receive-all stays enabled even with no mail while ad quota remains.
	/// </summary>
	private void UpdateMailList()
	{
		var mailAdsCount = Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData").MailBoxAdsCount;
		var maxMailAdsCount = Singleton<DataManager>.Instance.GetConstValue("Mail_Reward_Ads_Daily_Count");

		// For example, with a daily count of 2 and 1 ad watched, the gem slot shows the configured
		// reward amount; at 2 it is hidden.
		if (mailAdsCount < maxMailAdsCount)
		{
			adRewardObj.SetActive(true);

			var adRewardData = new CostItem.Data();
			adRewardData.type = CostItem.Type.COST;
			adRewardData.costType = CostType.Gem;
			adRewardData.amount = Singleton<DataManager>.Instance.GetConstValue("Mail_Reward_Ads_Reward_Count");

			adRewardItem.SetData(adRewardData);
		}
		else
		{
			adRewardObj.SetActive(false);
		}

			var datas = new List<MailList.Data>();
			datas.AddRange(currentMailDatas);

			var shopData = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData");

		datas.AddRange(shopData.GetMailList());

		mailList.UpdateList(datas);

		if (datas.Count > 0 || adRewardObj.activeSelf)
		{
			receiveAllButton.Enable();
			noMailObj.SetActive(false);
		}
		else
		{
			receiveAllButton.Disable();
			noMailObj.SetActive(true);
		}
	}

	/// <summary>
	/// Returns false when mission data is missing, so the ad path then just refreshes.
	/// </summary>
	private bool HasMailAdsQuota()
	{
		User.MissionData missionData = Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData");
		return missionData != null && missionData.MailBoxAdsCount < Singleton<DataManager>.Instance.GetConstValue("Mail_Reward_Ads_Daily_Count");
	}

	/// <summary>
	/// Quota is checked before the ad and again after it succeeds, because the count may change
	/// while the ad is playing. The count is incremented and saved only after a successful view.
	/// </summary>
	public void ClickAdvertiseMailList()
	{
		if (!HasMailAdsQuota())
		{
			UpdatePopup();
			return;
		}

		Singleton<ADManager>.Instance.ShowReward(delegate(bool x)
		{
			if (x)
			{
				if (!HasMailAdsQuota())
				{
					UpdatePopup();
					return;
				}

				// advertise reward update

				Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Ads_Watch_Count, 1.0, 2);

				User.MissionData table = Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData");
				table.MailBoxAdsCount++;
				table.SaveData(false, true);

				var adsRewardData = new CostItem.Data();
				adsRewardData.type = CostItem.Type.COST;
				adsRewardData.costType = CostType.Gem;
				adsRewardData.amount = Singleton<DataManager>.Instance.GetConstValue("Mail_Reward_Ads_Reward_Count");

				Singleton<PopupManager>.Instance.Open<PopupReward>(delegate(PopupReward a)
				{
					a.SetData(adsRewardData);
				});

				// logging

				var rewardLog = Util.GetFBRewardLog(new List<CostItem.Data>() { adsRewardData });

				// Log type "1" marks the advertise source. skip_flag is "1" when ads are removed,
				// otherwise "2".
				Singleton<FirebaseManager>.Instance.Log("log_mail", new FirebaseManager.LogParam("type", "1")
									, new FirebaseManager.LogParam("message", "Advertise")
									, new FirebaseManager.LogParam("reward_type", rewardLog.types)
									, new FirebaseManager.LogParam("before_quan", rewardLog.before)
									, new FirebaseManager.LogParam("reward_quan", rewardLog.amount)
									, new FirebaseManager.LogParam("after_quan", rewardLog.after)
									, new FirebaseManager.LogParam("skip_flag", Singleton<DataManager>.Instance.IsRemoveAdvertise() ? "1" : "2"));

				UpdatePopup();
			}
		});
	}

	/// <summary>
	/// Latest server mail rows, replaced as a whole by SetData and read by UpdateMailList and
	/// ClickReceiveAll.
	/// </summary>
	private List<MailList.Data> currentMailDatas = new List<MailList.Data>();

		/// <summary>
		/// For each mail item that carries a ShopTable_Id, the mail's whole items array is replaced
		/// by the items built from the matching Shop row. This expands a shop reference into its
		/// concrete contents before the list is rendered.
		/// </summary>
		public void SetData(List<MailList.Data> postData)
	{
		currentMailDatas = postData;

		for (int i = 0; i < currentMailDatas.Count; i++)
		{
			for (int j = 0; j < currentMailDatas[i].items.Length; j++)
			{
				// shop data chk

				if (currentMailDatas[i].items[j].item.ShopTable_Id > 0)
				{
					// data manager item info

					var itemData = new MailList.Data(Singleton<DataManager>.Instance.GetChart<Chart.ShopTable>("Shop").rows.SingleOrDefault(x => x.ShopTable_ID == currentMailDatas[i].items[j].item.ShopTable_Id), Singleton<ACManager>.Instance.dateTime.ToAll(), 0);

					currentMailDatas[i].items = itemData.items;
				}
			}
		}

		UpdateMailList();
	}

	/// <summary>
	/// If any server mail (non-empty inDate) is present, claiming is handed to the backend
	/// receive-all. Otherwise all shop mail is claimed locally and the popup is redrawn at once.
	/// </summary>
	public void ClickReceiveAll()
	{
		Singleton<AlertManager>.Instance.ResetMailAlert();

		if (currentMailDatas.Exists(x => !string.IsNullOrEmpty(x.inDate)))
		{
			Singleton<BackendManager>.Instance.ReceiveMailAll();
		}
		else
		{
			Singleton<DataManager>.Instance.ReceiveAllShopMailData("", new List<CostItem.Data>());
			UpdatePopup();
		}
	}

	public MailList GetCurrentMailList()
	{
		return mailList;
	}

	// Firebase Mail
	public void SetMailData(List<FirebaseMailManager.MailItem> list)
		{
			Debug.Log($"[MAILDBG] SetMailData count={list?.Count ?? -1}");
			var datas = new List<MailList.Data>();
			foreach (var item in list)
			{
				var visibleAt = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				if (!FirebaseMailManager.IsMailboxVisible(item, visibleAt))
					continue;
				MailList.Data d = new MailList.Data
				{
					inDate = item.mailId,
					title = item.title,
					content = item.content,
					sentDate = item.date,
					expiresAt = item.expiresAt,
					items = item.isV2 ? ConvertStructuredMailGrants(item.grants) : ConvertFirebaseMailItems(item.items),
					isReceive = item.received
				};
				// Protocol 5 and 6 mails show no item icons. When the guild payload reads for the
				// current user, title and content are rebuilt from its stage or rank and coin
				// amount; otherwise the server title stays.
				if (item.claimProtocolVersion == 5)
				{
					d.items = System.Array.Empty<MailList.ItemData>();
					if (GuildBossMailProtocol.TryRead(
						item,
						Singleton<FirebaseAuthManager>.Instance.UserId,
						out GuildBossMailReward bossReward))
					{
						d.title = $"길드 보스 {bossReward.Stage}단계 보상";
						d.content = $"길드 코인 {bossReward.GuildMTL} · 수령 시 서버 지갑에 지급";
					}
				}
				if (item.claimProtocolVersion == 6)
				{
					d.items = System.Array.Empty<MailList.ItemData>();
					if (GuildRankingMailProtocol.TryRead(
						item,
						Singleton<FirebaseAuthManager>.Instance.UserId,
						out GuildRankingReward rankingReward))
					{
						d.title = $"길드 주간 랭킹 {rankingReward.Rank}위 보상";
						d.content = $"길드 코인 {rankingReward.GuildMTL} · 수령 시 서버 지갑에 지급";
					}
				}
				// Gift and event-rank overrides run after the protocol checks, so their localized
				// text wins when several flags are set on one mail.
				if (item.IsGuildGiftMail)
				{
					d.title = Crow.Guild.GuildLocalization.T("길드 선물");
					d.content = Crow.Guild.GuildLocalization.T(
						"길드원이 보낸 선물입니다. 7일 안에 받아 주세요.");
				}
				if (item.IsEventDailyRankMail)
				{
					d.title = Crow.Guild.GuildLocalization.T("이벤트 일일 랭킹 보상");
					d.content = Crow.Guild.GuildLocalization.T(
						"이벤트 일일 랭킹 순위 보상입니다. 7일 안에 받아 주세요.");
				}
				datas.Add(d);
			}
			SetData(datas);
		}

	/// <summary>
	/// Converts legacy reward entries: COST ids become a CostType, SKILL and COSTUME keep their
	/// ids, and every other type is stored as a weapon id. Counts are cast to int. Null or empty
	/// input gives an empty array.
	/// </summary>
	private MailList.ItemData[] ConvertFirebaseMailItems(List<FirebaseMailManager.RewardItem> items)
	{
		if (items == null || items.Count == 0)
			return new MailList.ItemData[0];

		var datas = new MailList.ItemData[items.Count];
		for (int i = 0; i < items.Count; i++)
		{
			datas[i] = new MailList.ItemData();
			datas[i].item = new MailList.ItemInfo();
			datas[i].item.RewardType = (CostItem.Type)items[i].type;

			switch ((CostItem.Type)items[i].type)
			{
				case CostItem.Type.COST:
					datas[i].item.CoinTable_Title = (CostType)items[i].id;
					break;
				case CostItem.Type.SKILL:
					datas[i].item.SkillTable_Id = items[i].id;
					break;
				case CostItem.Type.COSTUME:
					datas[i].item.CostumeTable_Id = items[i].id;
					break;
				default:
					datas[i].item.WeaponTable_Id = items[i].id;
					break;
			}
			datas[i].itemCount = (int)items[i].count;
		}
		return datas;
	}

	/// <summary>
	/// Only two grant kinds produce rows. "shop" grants need purchaseRecovery and an existing Shop
	/// row, and are expanded into that row's items. "coin" grants need a Coin row whose title sets
	/// the cost type. Any other kind is dropped.
	/// </summary>
	private MailList.ItemData[] ConvertStructuredMailGrants(List<FirebaseMailManager.GrantItem> grants)
	{
		if (grants == null || grants.Count == 0)
			return new MailList.ItemData[0];
		var coinTable = Singleton<DataManager>.Instance.GetChart<CoinTable>("Coin");
		var result = new List<MailList.ItemData>();
		foreach (var grant in grants)
		{
			if (grant.kind == "shop")
			{
				if (!grant.purchaseRecovery)
					continue;
				var shopTable = Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop");
				var shopInfo = shopTable.rows.SingleOrDefault(x => x.ShopTable_ID == grant.shopTableId);
				if (shopInfo == null)
					continue;
				var converted = new MailList.Data(shopInfo, Singleton<ACManager>.Instance.dateTime.ToAll(), 0);
				result.AddRange(converted.items);
				continue;
			}
			var data = new MailList.ItemData
			{
				item = new MailList.ItemInfo()
			};
			if (grant.kind == "coin")
			{
				var coinInfo = coinTable.rows.SingleOrDefault(x => x.CoinTable_Id == grant.coinTableId);
				if (coinInfo == null)
					continue;
				data.item.RewardType = CostItem.Type.COST;
				data.item.CoinTable_Title = coinInfo.CoinTable_Title;
				data.itemCount = (int)grant.count;
			}
			else
			{
				continue;
			}
			result.Add(data);
		}
		return result.ToArray();
	}

	/// <summary>
	/// Stores the latest Firebase snapshot, refreshes or closes an open Firebase detail, then
	/// converts the notices into backend-shaped rows so one list can show both kinds.
	/// </summary>
	public void SetNoticeData(List<FirebaseNoticeManager.NoticeItem> list)
	{
		// 화면에 공지 상세가 열려 있었다면, 서버 스냅샷을 반영해 최신 본문으로 교체한다.
		currentFirebaseNoticeList = list;
		if (currentFirebaseNoticeItem != null)
		{
			// noticeId 로 다시 찾아, 상세 화면의 본문을 갱신한다. 사라졌다면 상세 화면을 닫는다.
			var refreshed = list.Find(n => n.noticeId == currentFirebaseNoticeItem.noticeId);
			if (refreshed == null)
				CloseNotice();
			else
				ViewFirebaseNotice(refreshed);
		}
		var converted = new BackendCustom.NoticeData[list.Count];
		for (int i = 0; i < list.Count; i++)
		{
			var item = list[i];
			converted[i] = new BackendCustom.NoticeData
			{
				title = new BackendCustom.Data { S = item.title },
				content = new BackendCustom.Data { S = item.content },
				inDate = new BackendCustom.Data { S = item.noticeId },
				postingDate = new BackendCustom.Data { S = item.startDate ?? "" },
				isFirebaseNotice = true,
				summary = item.summary,
				firebaseReward = item.hasReward && item.reward != null ? ConvertFirebaseNoticeReward(item.reward) : null
			};
		}
			noticeList.UpdateList(converted);
			// Replaces the click handler set in Open. A row whose id is in the Firebase snapshot
			// opens the Firebase detail; any other row falls back to ViewNotice.
			noticeList.SetEvent(x =>
			{
				var firebaseItem = currentFirebaseNoticeList?.Find(n => n.noticeId == x.inDate.S);
				if (firebaseItem != null)
					ViewFirebaseNotice(firebaseItem);
				else
					ViewNotice(x);
			});
	}

	private FirebaseNoticeManager.NoticeItem currentFirebaseNoticeItem;
	// Firebase 공지 목록을 보관해, 목록이 비동기로 갱신됐을 때 상세 화면도 최신 본문으로 맞춘다.
	private List<FirebaseNoticeManager.NoticeItem> currentFirebaseNoticeList;

	/// <summary>
	/// Firebase notices are shown with rich text off, and the scroll view is reset to the top so a
	/// new notice does not open mid-scroll. A notice without a reward is recorded as rewarded on
	/// view, which clears its badge.
	/// </summary>
	private void ViewFirebaseNotice(FirebaseNoticeManager.NoticeItem item)
	{
		if (item != null && Singleton<FirebaseNoticeManager>.HasInstance)
			Singleton<FirebaseNoticeManager>.Instance.MarkNoticeSeen(item.noticeId);

		currentFirebaseNoticeItem = item;
		currentNoticeData = null;

		noticeDetaileObj.SetActive(true);
		noticeTitle.supportRichText = false;
		noticeContent1.supportRichText = false;
		noticeTitle.text = TextManager.Get(item.title);
		noticeDate.text = item.startDate ?? "";
		noticeContent1.text = TextManager.Get(item.content);
		noticeContent2.text = "";
		var contentScroll = noticeDetaileObj.GetComponentInChildren<ScrollRect>();
		if (contentScroll != null)
		{
			contentScroll.StopMovement();
			contentScroll.verticalNormalizedPosition = 1f;
		}

		if (item.hasReward && item.reward != null)
		{
			noticeReward.SetActive(true);
			noticeRewardItem.SetData(ConvertFirebaseNoticeReward(item.reward));
			noticeRewardCheck.SetActive(Singleton<DataManager>.Instance.IsRewardedNotice(item.noticeId));
			UpdateNoticeClaimLabel(item.noticeId);
		}
		else
		{
			noticeReward.SetActive(false);
			Singleton<DataManager>.Instance.AddRewardNotice(item.noticeId);
			Singleton<AlertManager>.Instance.ResetMailAlert();
			UpdateAlert();
		}
	}
	/// <summary>
	/// COST rewards put the id into costType; every other type puts it into typeId.
	/// </summary>
	private CostItem.Data ConvertFirebaseNoticeReward(FirebaseNoticeManager.RewardData reward)
	{
		var data = new CostItem.Data();
		data.type = (CostItem.Type)reward.type;
		if (data.type == CostItem.Type.COST)
			data.costType = (Chart.CostType)reward.id;
		else
			data.typeId = reward.id;
		data.amount = reward.count;
		return data;
	}

	/// <summary>
	/// Keeps the backend list so ClickRewardNotice can redraw it after a claim.
	/// </summary>
	public void SetData(BackendCustom.NoticeListData noticeData)
	{
		currentNoticeListData = noticeData;

		noticeList.UpdateList(noticeData.rows);
	}
	/// <summary>
	/// Label priority: claiming in progress, then already claimed, then unclaimed. A Firebase
	/// reward with type 1 and id 2 gets its own unclaimed label. For backend notices
	/// currentFirebaseNoticeItem is null, so they get the generic label.
	/// </summary>
	private void UpdateNoticeClaimLabel(string noticeId)
	{
		if (noticeClaimLabel == null)
			return;

		var reward = currentFirebaseNoticeItem?.reward;
		var gemReward = reward != null && reward.type == 1 && reward.id == 2;
		noticeClaimLabel.text = isReceivingNotice
			? "수령 중…"
			: Singleton<DataManager>.Instance.IsRewardedNotice(noticeId)
				? "수령 완료"
				: (gemReward ? "별보석 받기" : "보상 받기");
	}

	//=== Notice===
	[Header("Notice Detail")]
	[SerializeField]
	private GameObject noticeDetaileObj;

	[SerializeField]
	private Text noticeTitle;

	[SerializeField]
	private Text noticeDate;

	[SerializeField]
	private Text noticeContent1;
	[SerializeField]
	private Text noticeContent2;

	[SerializeField]
	private GameObject noticeReward;

	[SerializeField]
	private CostItem noticeRewardItem;

	[SerializeField]
	private GameObject noticeRewardCheck;
	[SerializeField]
	private Text noticeClaimLabel;

	/// <summary>
	/// At most one of currentNoticeData and currentFirebaseNoticeItem is set at a time; each View
	/// method clears the other, and ClickRewardNotice uses whichever is set.
	/// </summary>
	private BackendCustom.NoticeData currentNoticeData;
	private BackendCustom.NoticeListData currentNoticeListData;
	private bool isReceivingNotice;

	/// <summary>
	/// Backend notices allow rich text and parse their posting date. A notice without reward data
	/// is recorded as rewarded immediately, the same way as in the Firebase path.
	/// </summary>
	public void ViewNotice(BackendCustom.NoticeData data)
	{
		currentNoticeData = data;
		currentFirebaseNoticeItem = null;

		noticeDetaileObj.SetActive(true);

		noticeTitle.supportRichText = true;
		noticeContent1.supportRichText = true;

		noticeTitle.text = TextManager.Get(data.title.S);

		var date = data.postingDate.S.ToDateTime();
		noticeDate.text = date.ToString();

		noticeContent1.text = data.GetContent1();
		noticeContent2.text = data.GetContent2();
		noticeReward.gameObject.SetActive(true);

		var rewardData = data.GetRewardData();

		if (rewardData != null)
		{
			noticeReward.SetActive(true);
			noticeRewardItem.SetData(rewardData);

			noticeRewardCheck.SetActive(Singleton<DataManager>.Instance.IsRewardedNotice(data.inDate.S));
			UpdateNoticeClaimLabel(data.inDate.S);
		}
		else
		{
			noticeReward.SetActive(false);

			Singleton<DataManager>.Instance.AddRewardNotice(currentNoticeData.inDate.S);
			Singleton<AlertManager>.Instance.ResetMailAlert();
			UpdateAlert();
		}
	}
	public override void Close()
	{
		CloseNotice();
		base.Close();
	}
	/// <summary>
	/// Clearing both current notices makes a later ClickRewardNotice do nothing until a notice is
	/// opened again.
	/// </summary>
	public void CloseNotice()
	{
		noticeDetaileObj.SetActive(false);
		currentNoticeData = null;
		currentFirebaseNoticeItem = null;
	}

		/// <summary>
		/// Backend notices are recorded as rewarded before the popup and logging run, so a second
		/// tap stops at the IsRewardedNotice check. Afterwards the detail and list are redrawn and
		/// the table transaction is sent.
		/// </summary>
		public void ClickRewardNotice()
		{
			if (isReceivingNotice)
				return;

			if (currentFirebaseNoticeItem != null)
			{
				ReceiveFirebaseNotice();
				return;
			}
			if (currentNoticeData == null)
				return;
			if (Singleton<DataManager>.Instance.IsRewardedNotice(currentNoticeData.inDate.S))
				return;

			Singleton<DataManager>.Instance.AddRewardNotice(currentNoticeData.inDate.S);

			var rewardData = currentNoticeData.GetRewardData();

		if (rewardData.type == CostItem.Type.EQUIPMENT)
		{
			// firebase logging

			Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(rewardData, 5);
		}

			// reward popup

			Singleton<PopupManager>.Instance.Open<PopupReward>(delegate (PopupReward x)
			{
				x.SetData(rewardData);
			});

		// logging

		var rewardLog = Util.GetFBRewardLog(new List<CostItem.Data>() { rewardData });

		Singleton<FirebaseManager>.Instance.Log("log_mail", new FirebaseManager.LogParam("type", "2")
							, new FirebaseManager.LogParam("message", currentNoticeData.title.S)
							, new FirebaseManager.LogParam("reward_type", rewardLog.types)
							, new FirebaseManager.LogParam("before_quan", rewardLog.before)
							, new FirebaseManager.LogParam("reward_quan", rewardLog.amount)
							, new FirebaseManager.LogParam("after_quan", rewardLog.after));


		ViewNotice(currentNoticeData);

		SetData(currentNoticeListData);

		Singleton<AlertManager>.Instance.ResetMailAlert();
		UpdateAlert();
		Singleton<BackendManager>.Instance.TransactionTable(false);
	}

	/// <summary>
	/// Every precondition is checked up front, and the claimability check runs again inside the
	/// critical mutation because state may change before it executes. The uid and data generation
	/// are captured so a completion that arrives after an account switch changes no UI.
	/// </summary>
	private void ReceiveCoupon(Chart.CouponInfo selected)
	{
		if (isReceivingCoupon
			|| selected == null
			|| !Singleton<FirebaseAuthManager>.HasInstance
			|| !Singleton<FirebaseUserDataManager>.HasInstance
			|| Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress
			|| !Singleton<DataManager>.Instance.CanClaimCoupon(
				selected.Coupon_Id, Singleton<ACManager>.Instance.dateTime, out _))
			return;
		var uid = Singleton<FirebaseAuthManager>.Instance.UserId;
		if (string.IsNullOrEmpty(uid))
			return;
		var generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
		var couponId = selected.Coupon_Id;
		isReceivingCoupon = true;
		var applied = false;
		List<CostItem.Data> rewards = null;
		FirebaseManager.RewardLog log = null;
		Singleton<FirebaseUserDataManager>.Instance.ExecuteCriticalMutation(() =>
		{
			if (!Singleton<DataManager>.Instance.CanClaimCoupon(
				couponId, Singleton<ACManager>.Instance.dateTime, out var coupon))
				return;
			var history = Singleton<DataManager>.Instance.GetTable<User.RewardHistoryData>("MailCouponHistory");
			// The history receipt records only the first reward type and value, while the granted
			// rewards come from GetRewardData.
			var receipt = new User.RewardHistoryInfo
			{
				couponId = couponId,
				title = coupon.Coupon_Text,
				type = CostItem.Type.COST,
				id = (int)coupon.Reward_Type[0],
				amount = coupon.Reward_Value[0],
				date = Singleton<ACManager>.Instance.dateTime.ToAll()
			};
			rewards = coupon.GetRewardData();
			// If AddHistory refuses the receipt, the callback throws. If that exception leaves
			// GrantRewardWithLog, the assignment to applied is skipped, so no popup or log
			// follows.
			log = Util.GrantRewardWithLog(rewards, () =>
			{
				if (!history.AddHistory(receipt))
					throw new System.InvalidOperationException(
						"Coupon receipt is no longer claimable.");
			});
			applied = true;
		}, saved =>
		{
			// The busy flag is cleared before the account check, so a stale completion still
			// unlocks the coupon button.
			if (this != null)
				isReceivingCoupon = false;
			if (!Singleton<FirebaseAuthManager>.HasInstance || Singleton<FirebaseAuthManager>.Instance.UserId != uid
				|| !Singleton<FirebaseUserDataManager>.HasInstance
				|| Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration != generation)
				return;
			if (saved && applied)
			{
				Singleton<PopupManager>.Instance.Open<PopupReward>(popup =>
				{
					popup.SetData(rewards);
				});
				Singleton<FirebaseManager>.Instance.Log("log_coupon",
					new FirebaseManager.LogParam("idx", couponId.ToString()),
					new FirebaseManager.LogParam("reward_type", log.types),
					new FirebaseManager.LogParam("before_quan", log.before),
					new FirebaseManager.LogParam("reward_quan", log.amount),
					new FirebaseManager.LogParam("after_quan", log.after));
			}
			// A grant applied locally but not confirmed as saved only logs a warning. The reward
			// popup is shown only when both saved and applied are true.
			if (!saved && applied)
				Debug.LogWarning("[Coupon] Reward snapshot not acknowledged; retain the receipt while pending save retries without re-granting.");
			if (this != null)
				UpdatePopup();
			if (Singleton<UIManager>.HasInstance)
				Singleton<UIManager>.Instance.UpdateAlertMail();
		});
	}

	/// <summary>
	/// Claims a Firebase notice reward. The guards repeat inside the mutation, and
	/// SameRewardVersion compares the shown notice with the latest snapshot, so a reward edited on
	/// the server after viewing is not claimed.
	/// </summary>
	private void ReceiveFirebaseNotice()
	{
		var item = currentFirebaseNoticeItem;
		if (isReceivingNotice
			|| item == null || !item.hasReward || item.reward == null || item.reward.count <= 0
			|| Singleton<DataManager>.Instance.IsRewardedNotice(item.noticeId)
			|| !FirebaseNoticeManager.IsNoticeActive(item, System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
			|| !Singleton<FirebaseUserDataManager>.HasInstance
			|| Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress)
			return;
		var uid = Singleton<FirebaseAuthManager>.Instance.UserId;
		var generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
		isReceivingNotice = true;
		// The label switches to the in-progress text before the asynchronous mutation starts,
		// because isReceivingNotice is already set.
		UpdateNoticeClaimLabel(item.noticeId);
		var reward = ConvertFirebaseNoticeReward(item.reward);
		var applied = false;
		FirebaseManager.RewardLog log = null;
		Singleton<FirebaseUserDataManager>.Instance.ExecuteCriticalMutation(() =>
		{
			if (Singleton<DataManager>.Instance.IsRewardedNotice(item.noticeId)
				|| !FirebaseNoticeManager.IsNoticeActive(item, System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
				|| !NoticePresentation.SameRewardVersion(item, currentFirebaseNoticeList?.Find(n => n.noticeId == item.noticeId)))
				return;
			log = Util.GetFBRewardLog(new List<CostItem.Data>() { reward });
			Singleton<DataManager>.Instance.AddRewardNotice(item.noticeId);
			applied = true;
		}, saved =>
		{
			if (this != null)
				isReceivingNotice = false;
			if (!Singleton<FirebaseAuthManager>.HasInstance || Singleton<FirebaseAuthManager>.Instance.UserId != uid
				|| !Singleton<FirebaseUserDataManager>.HasInstance
				|| Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration != generation)
				return;
			if (saved && applied)
			{
				if (reward.type == CostItem.Type.EQUIPMENT)
					Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(reward, 5);
				Singleton<PopupManager>.Instance.Open<PopupReward>(popup =>
				{
					popup.SetData(reward);
				});
				Singleton<FirebaseManager>.Instance.Log("log_mail",
					new FirebaseManager.LogParam("type", "2"),
					new FirebaseManager.LogParam("message", item.title),
					new FirebaseManager.LogParam("reward_type", log.types),
					new FirebaseManager.LogParam("before_quan", log.before),
					new FirebaseManager.LogParam("reward_quan", log.amount),
					new FirebaseManager.LogParam("after_quan", log.after));
			}
			// Warns on any unsaved completion, even when nothing was applied.
			if (!saved)
				Debug.LogWarning("[Notice] Reward snapshot not acknowledged; pending save will retry without re-granting.");
			if (this != null)
			{
				// The detail is redrawn only if the same notice is still open, which updates the
				// claimed check and label; if the user moved on, the current view is kept.
				if (currentFirebaseNoticeItem?.noticeId == item.noticeId)
					ViewFirebaseNotice(currentFirebaseNoticeItem);
			}
			if (Singleton<AlertManager>.HasInstance)
				Singleton<AlertManager>.Instance.ResetMailAlert();
		});
	}

	//=== AD Mail ===
	[SerializeField]
	private GameObject adRewardObj;

	[SerializeField]
	private CostItem adRewardItem;

	[SerializeField]
	private Text adRewardRemainTime;

	/// <summary>
	/// Re-runs UpdatePopup, which requests fresh data for the current tab.
	/// </summary>
	public void ClickRefresh()
	{
		UpdatePopup();
	}
}
