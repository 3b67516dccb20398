/*
 * One row of the high-level growth list: it shows the stat, its next value, the cost and the lock
 * state, and keeps the upgrade button enabled or disabled as the player's currency changes.
 * Purchase size depends on ListMultiplier. A value of 1 allows continuous press, a number buys
 * that many levels capped by the levels left, and max mode asks GrowthMaxPlanner for the largest
 * affordable count. UpdateButton clears the caches and redraws everything. A UniRx subscription on
 * the price currency calls the lighter UpdateAffordability, which redraws cost and next value only
 * when the max count changes. The subscription is renewed in SetData and OnEnable and disposed in
 * OnDisable.
 */
using System;
using System.Numerics;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

public class GrowthLevelupHighListItem : ListItem<GrowthLevelupHighList.Data>
{
	private const float LevelupEffectMinimumInterval = 0.1f;

	[SerializeField]
	private Image iconImage;

	[SerializeField]
	private Text levelText;

	[SerializeField]
	private Text nameText;

	[SerializeField]
	private Text maxLevelText;

	[SerializeField]
	private Text currentStatText;

	[SerializeField]
	private Text nextStatText;

	[SerializeField]
	private ButtonUtil buttonObj;

	[SerializeField]
	private Text costText;

	[SerializeField]
	private GameObject buttonMaxObj;

	[SerializeField]
	private GameObject lockObj;

	[SerializeField]
	private Text unlockText;

	[SerializeField]
	private StatAbilityListItem statItem;

	private const string currentStatFormat = "{0}  <size=26>(<color=#4dff30>+{1}</color>)</size>";

	private const string unlockConditionFormat = "<color=#ffc790>{0}</color> 레벨 <color=#FFD75C>{1}</color>이상 달성시 오픈";

	private IDisposable dispoable;

	/// <summary>
	/// Reused across calls; its Total holds the cost of the most recent Resolve.
	/// </summary>
	private readonly GrowthMaxPlanner maxPlanner = new GrowthMaxPlanner();

	/// <summary>
	/// Last max-mode count drawn; -1 forces the next affordability check to redraw.
	/// </summary>
	private int shownMaxCount = -1;

	/// <summary>
	/// Cached cost of a non-max step, valid only while cachedStepLevel and cachedStepMultiplier
	/// match the current values; -1 marks the cache as invalid.
	/// </summary>
	private double stepNeedCoin;

	private int cachedStepLevel = -1;

	private int cachedStepMultiplier = -1;

	[SerializeField]
	private string levelupEffectPath;

	public override void SetData(GrowthLevelupHighList.Data data)
	{
		base.SetData(data);
		iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Stat/" + data.info.Passive_Skill);
		levelText.text = data.level.ToString();
		nameText.text = TextManager.Get(data.info.Passive_Skill.ToString());
		maxLevelText.text = "Max Lv." + data.info.Max_Stat_Level_Count;
		UpdateButton();
		SubscribeCoinChanges();
		if (data.info.Unlock_Stat_Id > 0)
		{
			// The row stays locked until the stat named by Unlock_Stat_Id reaches
			// Unlock_Stat_Level in the growth level table.
			if (Singleton<DataManager>.Instance.GetTable<User.GrowthLevelData>("GrwothData").GetLevel(data.info.Unlock_Stat_Id) < data.info.Unlock_Stat_Level)
			{
				lockObj.SetActive(value: true);
				// Expects exactly one growth entry whose id equals Unlock_Stat_Id; SingleOrDefault
				// throws when there are several.
				unlockText.text = string.Format(TextManager.Get("Growth/StatGrow/Unlock/Info_Level"), TextManager.Get(TextManager.Get(System.Linq.Enumerable.SingleOrDefault(Singleton<DataManager>.Instance.GetGrowthLevelupDatas(), (GrowthLevelupList.Data x) => x.id == data.info.Unlock_Stat_Id).info.Passive_Skill.ToString())), data.info.Unlock_Stat_Level);
			}
			else
			{
				lockObj.SetActive(value: false);
			}
		}
		else
		{
			lockObj.SetActive(value: false);
		}
	}

	private bool IsMaxMode => ListMultiplierMode.IsMax(ListMultiplier);

	public int ResolveMaxPurchase(out double needCoin)
	{
		// Levels left before the cap, never below 0.
		int maxAdditional = Mathf.Max(0, data.info.Max_Stat_Level_Count - data.level);
		double num = Singleton<DataManager>.Instance.GetCurrentCost(data.info.Upgrade_Price_Type);
		int result = maxPlanner.Resolve(data.info, data, data.level, maxAdditional, num);
		// When nothing is affordable, the cost of a single level is reported so the button still
		// shows a price.
		needCoin = ((result > 0) ? GrowthMaxPrice.Normalize(maxPlanner.Total) : data.GetNeedCoin(1));
		return result;
	}

	private int GetStep()
	{
		int listMultiplier = ListMultiplier;
		if (ListMultiplierMode.IsMax(listMultiplier))
		{
			double needCoin;
			// At least 1, so the preview shows one level even when max mode finds none affordable.
			return Mathf.Max(1, ResolveMaxPurchase(out needCoin));
		}
		if (listMultiplier <= 1)
		{
			return 1;
		}
		// For example, multiplier 10 with 4 levels left gives 4; at the cap, Max(1, 0) keeps the
		// step at 1.
		return Mathf.Clamp(listMultiplier, 1, Mathf.Max(1, data.info.Max_Stat_Level_Count - data.level));
	}

	private double GetStepNeedCoin()
	{
		int listMultiplier = ListMultiplier;
		if (ListMultiplierMode.IsMax(listMultiplier))
		{
			double needCoin;
			ResolveMaxPurchase(out needCoin);
			return needCoin;
		}
		// Max mode skips the cache because its cost depends on the current balance.
		if (cachedStepLevel != data.level || cachedStepMultiplier != listMultiplier)
		{
			cachedStepLevel = data.level;
			cachedStepMultiplier = listMultiplier;
			stepNeedCoin = data.GetNeedCoin(GetStep());
		}
		return stepNeedCoin;
	}

	private void InvalidateStepCache()
	{
		cachedStepLevel = -1;
		cachedStepMultiplier = -1;
		shownMaxCount = -1;
	}

	private bool CanBuyStep(double needCoin)
	{
		// In max mode, a count of 0 is unbuyable even if the single-level price is held.
		if (IsMaxMode)
		{
			double needCoin2;
			if (ResolveMaxPurchase(out needCoin2) <= 0)
			{
				return false;
			}
		}
		return Singleton<DataManager>.Instance.HasCost(data.info.Upgrade_Price_Type, needCoin);
	}

	private void UpdateButton()
	{
		// The cache is invalidated first so changes in level or multiplier since the last draw
		// take effect.
		InvalidateStepCache();
		int step = GetStep();
		double stepNeedCoin = GetStepNeedCoin();
		StatAbilityList.Data statData = new StatAbilityList.Data();
		statData.type = data.info.Passive_Skill;
		if (data.level >= data.info.Max_Stat_Level_Count)
		{
			statData.value = data.GetStatValue();
			statData.nextValue = data.GetStatValue();
			buttonObj.gameObject.SetActive(value: false);
			buttonMaxObj.SetActive(value: true);
		}
		else
		{
			buttonObj.gameObject.SetActive(value: true);
			buttonMaxObj.SetActive(value: false);
			statData.value = data.GetStatValue();
			statData.nextValue = data.GetNextStatValue(step);
			// Continuous press is allowed only in single-level mode.
			buttonObj.SetContinuousPress(ListMultiplier == 1);
			if (IsMaxMode)
			{
				double needCoin;
				shownMaxCount = ResolveMaxPurchase(out needCoin);
			}
			if (CanBuyStep(stepNeedCoin))
			{
				buttonObj.Enable();
				costText.text = stepNeedCoin.ToCurrencyString();
			}
			else
			{
				buttonObj.Disable();
				costText.text = stepNeedCoin.ToCurrencyString();
			}
		}
		statItem.SetData(statData);
	}

	public void PressComplete()
	{
		Singleton<DataManager>.Instance.CompleteLevelup();
		Singleton<UIManager>.Instance.GetCurrentPopup<MainPopupGrowth>()?.GrowthHighLevelClickComplete();
	}

	public void LevelupEffect()
	{
		if (!string.IsNullOrEmpty(levelupEffectPath))
		{
			Singleton<EffectManager>.Instance.TryPlayPooledEffect(levelupEffectPath, base.transform, iconImage.transform.position, 1f, 0f, LevelupEffectMinimumInterval);
		}
	}

	public override void ClickItem()
	{
		base.ClickItem();
	}

	public override void SetCountEvent(CustomList<GrowthLevelupHighList.Data>.ClickCountEvent clickEvent)
	{
		base.SetCountEvent(clickEvent);
		if (buttonObj != null)
		{
			buttonObj.SetCountEvent(ClickCountItem);
		}
	}

	private void SubscribeCoinChanges()
	{
		dispoable?.Dispose();
		User.CoinData currentCoinData = Singleton<DataManager>.Instance.GetCurrentCoinData();
		if (currentCoinData == null)
		{
			return;
		}
		// Skip(1) ignores the first emitted value. this == null is Unity's destroyed-object check;
		// the subscription disposes itself once the row is destroyed, and inactive rows ignore
		// changes.
		dispoable = currentCoinData.ObserveValue(data.info.Upgrade_Price_Type).Skip(1).Subscribe(delegate
		{
			if (this == null)
			{
				dispoable?.Dispose();
			}
			else if (base.gameObject.activeInHierarchy)
			{
				UpdateAffordability();
			}
		});
	}

	private void UpdateAffordability()
	{
		if (data == null || data.level >= data.info.Max_Stat_Level_Count)
		{
			return;
		}
		double needCoin = GetStepNeedCoin();
		if (CanBuyStep(needCoin))
		{
			buttonObj.Enable();
		}
		else
		{
			buttonObj.Disable();
		}
		if (!IsMaxMode)
		{
			return;
		}
		double needCoin2;
		int num = ResolveMaxPurchase(out needCoin2);
		// If the affordable count is unchanged, the cost text and preview are left as they are.
		if (num == shownMaxCount)
		{
			return;
		}
		shownMaxCount = num;
		if (costText != null)
		{
			// In max mode, needCoin from GetStepNeedCoin equals the cost of the current max
			// purchase.
			costText.text = needCoin.ToCurrencyString();
		}
		if (statItem != null)
		{
			StatAbilityList.Data statData = new StatAbilityList.Data();
			statData.type = data.info.Passive_Skill;
			statData.value = data.GetStatValue();
			statData.nextValue = data.GetNextStatValue(Mathf.Max(1, num));
			statItem.SetData(statData);
		}
	}

	/// <summary>
	/// data stays null until the first SetData, so enabling before then does nothing.
	/// </summary>
	private void OnEnable()
	{
		if (data != null)
		{
			UpdateButton();
			SubscribeCoinChanges();
		}
	}

	/// <summary>
	/// Disposing stops inactive rows from reacting to currency changes; OnEnable subscribes again.
	/// </summary>
	private void OnDisable()
	{
		dispoable?.Dispose();
		dispoable = null;
	}
}
