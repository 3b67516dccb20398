/*
 * Fills one summon-list row from SummonList.Data and handles its buttons. SetData switches the
 * particles, background, title, level and exp gauge, level reward, ad tooltip and a rate-up
 * countdown by gacha type, and binds each summon button to an index into data.count. The click
 * handlers pass that same count to BackendManager.Summon and, on a non-empty result, refresh
 * MainPopupSummon and open PopupSummonResult. ClickReward claims the first claimable level reward,
 * saves the gacha table and logs the claim.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class SummonListItem : ListItem<SummonList.Data>
{
	[SerializeField] private Text titleText1;
	[SerializeField] private Text titleText2;
	[SerializeField] private Text levelText;
	[SerializeField] private Image expGaugeBar;
	[SerializeField] private Text expText;
	[SerializeField] private CostItem rewardItem;
	[SerializeField] private SummonButton freeButton;
	[SerializeField] private SummonButton summonButton1;
	[SerializeField] private SummonButton summonButton2;
	[SerializeField] private SummonButton summonButtonCostume1;
	[SerializeField] private GameObject[] weaponParticles;
	[SerializeField] private GameObject[] coreParticles;
	[SerializeField] private GameObject[] skillParticles;
	[SerializeField] private Sprite[] bgSprites;
	[SerializeField] private Image bgImage;
	[SerializeField] private GameObject rewardObj;
	[SerializeField] private GameObject rewardAlert;
	[SerializeField] private GameObject advertiseAlert;
	[SerializeField] private GameObject adTipOnObj;
	[SerializeField] private GameObject adTipOffObj;
	[SerializeField] private Text adTipText;
	[SerializeField] private GameObject rateUpObj;
	[SerializeField] private Text rateUpRemainTimeText;
	/// <summary>
	/// Holds the running rate-up countdown so that a later SetData can stop it before starting
	/// another.
	/// </summary>
	private Coroutine rateUpCoroutine;
	[SerializeField] private GameObject simpleRate;
	[SerializeField] private GameObject rewardButton;
	[SerializeField] private GameObject rewardEnable;
	[SerializeField] private ChartContentsLock chartLock;
	
	public override void SetData(SummonList.Data _data)
	{
		base.SetData(_data);

		for(int i = 0; i < weaponParticles.Length; ++i)
			weaponParticles[i].SetActive(data.type == Chart.GachaType.Weapon);
		for(int i = 0; i < coreParticles.Length; ++i)
			coreParticles[i].SetActive(data.type == Chart.GachaType.Core);
		for(int i = 0; i < skillParticles.Length; ++i)
			skillParticles[i].SetActive(data.type == Chart.GachaType.Skill);

		// bgSprites is indexed by the enum's integer value, so it needs one sprite per GachaType,
		// in enum order.
		bgImage.sprite = bgSprites[(int)data.type];
		
		// typeName stays empty for any type the switch does not list.
		string typeName = "";

		switch(data.type)
		{
		case Chart.GachaType.Weapon: typeName = TextManager.Get("Gacha/Category/Name/Weapon"); break;	// 무기 소환
		case Chart.GachaType.Core: typeName = TextManager.Get("Gacha/Category/Name/Core"); break;		// 코어 소환
		case Chart.GachaType.Skill: typeName = TextManager.Get("Gacha/Category/Name/Skill"); break;		// 스킬 소환
		case Chart.GachaType.Costume: typeName = TextManager.Get("Gacha/Category/Name/Costume"); break;	// 의상 소환
		case Chart.GachaType.Ring: typeName = TextManager.Get("Gacha/Category/Name/Ring"); break;			// 반지 소환
		case Chart.GachaType.Artifact: typeName = TextManager.Get("Gacha/Category/Name/Artifact"); break;	// 유물 소환
		}

		titleText1.text = typeName;
		if(titleText2 != null)
			titleText2.text = typeName;

		freeButton.gameObject.SetActive(true);
		summonButton1.gameObject.SetActive(true);
		summonButton2.gameObject.SetActive(true);

		// Skill and Artifact rows have no level, exp gauge or level reward; rewardObj is also
		// hidden for them further down.
		if(data.type != Chart.GachaType.Skill && data.type != Chart.GachaType.Artifact)
		{
			levelText.text = string.Format(TextManager.Get("Gacha/Equipment/GachaRate/Desc/Gacha_Level"), data.currentLevel);
			// The exp ratio fills the gauge: 30 of 120 fills 0.25.
			expGaugeBar.fillAmount = (float)(data.currentExp / data.currentNeedExp);
			expText.text = data.currentExp.ToString() + " / " + data.currentNeedExp.ToString();

			// When a claimable level is waiting, the row shows the reward for the first entry of
			// rewardable and turns on the claim button and alert. Otherwise it previews the reward
			// for the next level, currentLevel + 1, with claiming hidden.
			if(data.rewardable.Count > 0)
			{
				CostItem.Data rewardData = new CostItem.Data(data.GetInfo(data.rewardable[0]));
				rewardItem.SetData(rewardData);

				rewardButton.SetActive(true);
				rewardEnable.SetActive(true);
				rewardAlert.SetActive(true);
			}
			else
			{
				CostItem.Data rewardData = new CostItem.Data(data.GetInfo(data.currentLevel + 1));
				rewardItem.SetData(rewardData);

				rewardButton.SetActive(false);
				rewardEnable.SetActive(false);
				rewardAlert.SetActive(false);
			}
		}

		// The button-to-count mapping differs by type. Costume, Ring and Artifact hide the free
		// button and bind summonButtonCostume1 to 0, summonButton1 to 1 and summonButton2 to 2.
		// The other types bind the free button and summonButton1 to 0 and summonButton2 to 1. The
		// Click handlers read data.count with the same indices, so changing one side means
		// changing the other.
		if(data.type == Chart.GachaType.Costume || data.type == Chart.GachaType.Ring || data.type == Chart.GachaType.Artifact)
		{
			freeButton.gameObject.SetActive(false);
			summonButtonCostume1.gameObject.SetActive(true);

			summonButtonCostume1.SetData(data, 0);
			summonButton1.SetData(data, 1);
			summonButton2.SetData(data, 2);
		}
		else
		{
			freeButton.gameObject.SetActive(true);
			summonButtonCostume1.gameObject.SetActive(false);

			freeButton.SetData(data, 0);
			summonButton1.SetData(data, 0);
			summonButton2.SetData(data, 1);
		}

		rewardObj.SetActive(data.type != Chart.GachaType.Skill && data.type != Chart.GachaType.Artifact);
		advertiseAlert.SetActive(data.IsFreeEnable());


		switch(data.type)
		{
			case Chart.GachaType.Weapon: chartLock.SetSubCategory(Chart.ContentsSubCategory.Weapon); break;
			case Chart.GachaType.Core: chartLock.SetSubCategory(Chart.ContentsSubCategory.Core); break;
			case Chart.GachaType.Ring: chartLock.SetSubCategory(Chart.ContentsSubCategory.Ring); break;
			case Chart.GachaType.Skill: chartLock.SetSubCategory(Chart.ContentsSubCategory.Skill); break;
			case Chart.GachaType.Costume: chartLock.SetSubCategory(Chart.ContentsSubCategory.Costume); break;
			case Chart.GachaType.Artifact: chartLock.SetSubCategory(Chart.ContentsSubCategory.Artifact); break;
			// A type with no matching sub-category hides the lock object.
			default: chartLock.gameObject.SetActive(false); break;
		}

		// Only Weapon, Core and Skill rows show the ad tooltip, and it starts collapsed with the
		// off object shown.
		if(data.type == Chart.GachaType.Weapon || data.type == Chart.GachaType.Core || data.type == Chart.GachaType.Skill)
		{
			StringBuilder sb = new StringBuilder();

			int count = data.GetAdsRewardCount();
			// Shows the next ad count capped at the maximum: with 2 watched of 5 it reads 3/5, and
			// with 5 of 5 it stays 5/5.
			int adsCount = (count < data.adsRewardCountMax) ? count + 1 : data.adsRewardCountMax;

			sb.AppendFormat(TextManager.Get("Popup/ToolTip/Gacha/Ads/Desc/Reward_Count"), adsCount, data.adsRewardCountMax);

			adTipText.text = sb.ToString();
			adTipOffObj.SetActive(true);
			adTipOnObj.SetActive(false);
		}
		else
		{
			adTipOffObj.SetActive(false);
			adTipOnObj.SetActive(false);
		}

		// A positive remaining time in currentGachaRateUp for this type shows the rate-up badge
		// and restarts its countdown; any other case hides the badge and stops the countdown.
		if(Singleton<DataManager>.Instance.currentGachaRateUp.TryGetValue(data.type, out int remain) && remain > 0)
		{
			rateUpObj.SetActive(true);

			if(rateUpCoroutine != null)
				StopCoroutine(rateUpCoroutine);
			rateUpCoroutine = StartCoroutine(CheckRateUpRemainTime());
		}
		else
		{
			rateUpObj.SetActive(false);

			if(rateUpCoroutine != null)
				StopCoroutine(rateUpCoroutine);
		}
	}

	private IEnumerator CheckRateUpRemainTime()
	{
		// The countdown runs locally from the value read here, one second per loop, and does not
		// read the dictionary again.
		int remain = DataManager.Instance.currentGachaRateUp[data.type];
		rateUpRemainTimeText.text = Util.GetTimeString(remain);

		while(remain > 0)
		{
			yield return Yielders.Get(1f);
			remain -= 1;
			rateUpRemainTimeText.text = Util.GetTimeString(remain);
		}
		
		rateUpCoroutine = null;
		// At zero it re-runs SetData, which re-reads currentGachaRateUp and so decides again
		// whether the badge shows.
		SetData(data);
	}

	public void ClickFree()
	{
		if(!freeButton.isEnable) return;
		
		// The summon starts only after the rewarded ad reports success; a failed ad does nothing.
		ADManager.Instance.ShowReward((bool success) =>
		{
			if(success)
			{
				DataManager.Instance.UpdateMissionCount(Chart.MissionType.Ads_Watch_Count, 1, 9);
				
				// The ad summon requests GetAdsRewardCount() items with the flag set to true,
				// while the paid buttons pass false.
				BackendManager.Instance.Summon(data, data.GetAdsRewardCount(), GameManager.Instance.GachaRewardDelay, true, (List<GachaRewardList.Data> rewardDatas) =>
				{
					// A null or empty result skips the refresh, the result popup and the log.
					if(rewardDatas == null || rewardDatas.Count == 0) return;

					UIManager.Instance.RefreshPopup<MainPopupSummon>();
					
					PopupManager.Instance.Open<PopupSummonResult>(x =>
					{
						// For the ad summon, -1 is passed in place of a button index.
						x.SetData(data, -1, rewardDatas);
					});

					// 가챠 결과 Firebase 로그.
					PopupManager.Instance.ShowSummomnResult(data, rewardDatas.Count);
				});
			}
		});
	}

	public void ClickSummon1()
	{
		// The count index matches the one SetData bound to summonButton1 for this type: 1 for
		// Costume, Ring and Artifact, and 0 otherwise.
		if(data.type == Chart.GachaType.Costume || data.type == Chart.GachaType.Ring || data.type == Chart.GachaType.Artifact)
		{
			BackendManager.Instance.Summon(data, data.count[1], GameManager.Instance.GachaRewardDelay, false, (List<GachaRewardList.Data> rewardDatas) =>
			{
				if(rewardDatas != null && rewardDatas.Count > 0)
				{
					UIManager.Instance.RefreshPopup<MainPopupSummon>();
				
					PopupManager.Instance.Open<PopupSummonResult>(x =>
					{
						x.SetData(data, 1, rewardDatas);
					});

					// 가챠 결과 Firebase 로그.
					PopupManager.Instance.ShowSummomnResult(data, data.count[1]);
				}
			});
		}
		else
		{
			BackendManager.Instance.Summon(data, data.count[0], GameManager.Instance.GachaRewardDelay, false, (List<GachaRewardList.Data> rewardDatas) =>
			{
				if(rewardDatas != null && rewardDatas.Count > 0)
				{
					UIManager.Instance.RefreshPopup<MainPopupSummon>();
				
					PopupManager.Instance.Open<PopupSummonResult>(x =>
					{
						x.SetData(data, 0, rewardDatas);
					});

					// 가챠 결과 Firebase 로그.
					PopupManager.Instance.ShowSummomnResult(data, data.count[0]);
				}
			});
		}
	}

	public void ClickSummon2()
	{
		// Same split as ClickSummon1, one index higher: 2 for Costume, Ring and Artifact, and 1
		// otherwise.
		if(data.type == Chart.GachaType.Costume || data.type == Chart.GachaType.Ring || data.type == Chart.GachaType.Artifact)
		{
			BackendManager.Instance.Summon(data, data.count[2], GameManager.Instance.GachaRewardDelay, false, (List<GachaRewardList.Data> rewardDatas) =>
			{
				if(rewardDatas != null && rewardDatas.Count > 0)
				{
					UIManager.Instance.RefreshPopup<MainPopupSummon>();
				
					PopupManager.Instance.Open<PopupSummonResult>(x =>
					{
						x.SetData(data, 2, rewardDatas);
					});

					// 가챠 결과 Firebase 로그.
					PopupManager.Instance.ShowSummomnResult(data, data.count[2]);
				}
			});
		}
		else
		{
			BackendManager.Instance.Summon(data, data.count[1], GameManager.Instance.GachaRewardDelay, false, (List<GachaRewardList.Data> rewardDatas) =>
			{
				if(rewardDatas != null && rewardDatas.Count > 0)
				{
					UIManager.Instance.RefreshPopup<MainPopupSummon>();
				
					PopupManager.Instance.Open<PopupSummonResult>(x =>
					{
						x.SetData(data, 1, rewardDatas);
					});

					// 가챠 결과 Firebase 로그.
					PopupManager.Instance.ShowSummomnResult(data, data.count[1]);
				}
			});
		}
	}

	public void ClickSummonCostume1()
	{
		// summonButtonCostume1 is shown only for Costume, Ring and Artifact, where SetData bound
		// it to count index 0.
		BackendManager.Instance.Summon(data, data.count[0], GameManager.Instance.GachaRewardDelay, false, (List<GachaRewardList.Data> rewardDatas) =>
		{
			if(rewardDatas != null && rewardDatas.Count > 0)
			{
				UIManager.Instance.RefreshPopup<MainPopupSummon>();
			
				PopupManager.Instance.Open<PopupSummonResult>(x =>
				{
					x.SetData(data, 0, rewardDatas);
				});

				// 가챠 결과 Firebase 로그.
				PopupManager.Instance.ShowSummomnResult(data, data.count[0]);
			}
		});
	}
	
	public void ClickCloseSimpleRate()
	{
		simpleRate.SetActive(false);
	}
	
	public void ClickRate()
	{
		// Artifact rows toggle the inline simpleRate panel; every other type opens the rate popup
		// for its type.
		if(data.type == Chart.GachaType.Artifact)
		{
			simpleRate.SetActive(!simpleRate.activeSelf);
		}
		else
		{
			PopupManager.Instance.Open<PopupSummonRate>(popup => popup.SetType(data.type));
		}
	}

	public void ClickReward()
	{
		// When nothing is claimable, only the two refresh calls at the end run.
		if(data.rewardable.Count > 0)
		{
			int gacha_lv = data.rewardable[0]; // 지급 가능한 가챠 레벨.
			CostItem.Data rewardData = new CostItem.Data(data.GetInfo(gacha_lv));
			User.GachaData gachaData = DataManager.Instance.GetTable<User.GachaData>("GachaData");

			if(rewardData.type == CostItem.Type.RANDOM_BOX)
			{
				List<CostItem.Data> rewardDatas = new List<CostItem.Data>();

				// A RANDOM_BOX reward is rolled amount times through GetRandomBox, so an amount of
				// 3 yields three separate entries.
				for(int i = 0; i < rewardData.amount; ++i)
				{
					CostItem.Data boxData = DataManager.Instance.GetRandomBox(rewardData.typeId);

					// One failed roll returns before Receive and SaveData, so nothing is claimed
					// and the closing refresh is skipped.
					if(boxData == null)
						return;

					rewardDatas.Add(boxData);
				}

				for(int i = 0; i < rewardDatas.Count; ++i)
					Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(rewardDatas[i], 7);

				data.Receive();
				gachaData.SaveData();
				
				PopupManager.Instance.Open<PopupReward>(x =>
				{
					x.SetData(rewardDatas);
				});

				// 가챠 유니크 보상 Firebase 로그.
				FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(rewardDatas);
				// slot logs "2" when the claimed level exceeds MaxLevel, and "1" otherwise.
				FirebaseManager.Instance.Log("log_gacha_bonus",
				new FirebaseManager.LogParam("gacha_lv", gacha_lv.ToString()),
				new FirebaseManager.LogParam("slot", (data.MaxLevel < gacha_lv) ? "2" : "1"),
				new FirebaseManager.LogParam("type", ((int)data.type).ToString()),
				new FirebaseManager.LogParam("reward_type", rewardLog.types),
				new FirebaseManager.LogParam("before_quan", rewardLog.before),
				new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
				new FirebaseManager.LogParam("after_quan", rewardLog.after));
			}
			else
			{
				// A single reward that is not a box is checked, claimed and saved the same way,
				// and is wrapped in a one-element list for the log.
				Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(rewardData, 7);
				data.Receive();
				gachaData.SaveData();

				PopupManager.Instance.Open<PopupReward>(x =>
				{
					x.SetData(rewardData);
				});

				// 가챠 유니크 보상 Firebase 로그.
				FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(new List<CostItem.Data> {rewardData});
				FirebaseManager.Instance.Log("log_gacha_bonus",
				new FirebaseManager.LogParam("gacha_lv", gacha_lv.ToString()),
				new FirebaseManager.LogParam("slot", (data.MaxLevel < gacha_lv) ? "2" : "1"),
				new FirebaseManager.LogParam("type", ((int)data.type).ToString()),
				new FirebaseManager.LogParam("reward_type", rewardLog.types),
				new FirebaseManager.LogParam("before_quan", rewardLog.before),
				new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
				new FirebaseManager.LogParam("after_quan", rewardLog.after));
			}
		}

		// These refreshes run whether or not anything was claimable, but not after a failed box
		// roll.
		UIManager.Instance.RefreshPopup<MainPopupSummon>();
		UIManager.Instance.UpdateAlertSummon();
	}
	
	/// <summary>
	/// Opening and closing swap the tooltip between its expanded and collapsed objects;
	/// ClickCloseAdTip restores the state that SetData sets.
	/// </summary>
	public void ClickOpenAdTip()
	{
		adTipOffObj.SetActive(false);
		adTipOnObj.SetActive(true);
	}
	
	public void ClickCloseAdTip()
	{
		adTipOffObj.SetActive(true);
		adTipOnObj.SetActive(false);
	}
}
