/*
 * Drives one row of the stat growth upgrade list: it shows a passive stat's icon, level, cap,
 * price and stat preview, and keeps the buy button in step with the player's currency. SetData and
 * OnEnable both call UpdateButton and then SubscribeCoinChanges. UpdateButton rebuilds the whole
 * row, and the coin subscription calls the lighter UpdateAffordability whenever the price currency
 * changes. Cost and step size depend on the list-wide ListMultiplier. In max mode the count comes
 * from ResolveMaxPurchase and is recomputed on every call; in other modes the cost is cached per
 * level and multiplier and reset by InvalidateStepCache. The subscription lives only while the
 * component is enabled.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UniRx;
using UnityEngine.Events;
using static Chart;

public class GrowthUpgradeListItem : ListItem<GrowthUpgradeList.Data>
{
	/// <summary>
	/// Passed as the minimum interval to TryPlayPooledEffect, so the level-up effect on this row is
	/// throttled to that many seconds.
	/// </summary>
	private const float LevelupEffectMinimumInterval = 0.1f;

	[SerializeField] Image iconImage;
	[SerializeField] Text levelText;
	[SerializeField] Text nameText;
	[SerializeField] Text maxLevelText;
	[SerializeField] Text currentStatText;
	[SerializeField] Text nextStatText;
	[SerializeField] ButtonUtil buttonObj;
	[SerializeField] Text costText;
	[SerializeField] GameObject buttonMaxObj;
	[SerializeField] GameObject lockObj;
	[SerializeField] Text unlockText;
	[SerializeField] StatAbilityListItem statItem;

	const string currentStatFormat = "{0}  <size=26>(<color=#4dff30>+{1}</color>)</size>";

	/// <summary>
	/// Coin-change subscription, disposed in OnDisable and before each resubscribe, so at most one
	/// is live per row.
	/// </summary>
	IDisposable disposable = null;
	/// <summary>
	/// Cached cost for the current step, valid only while cachedStepLevel and cachedStepMultiplier
	/// match the data's level and the list multiplier.
	/// </summary>
	private double stepNeedCoin = 0;
	/// <summary>
	/// Max-mode purchase count the cost and preview were last drawn for; UpdateAffordability
	/// redraws them only when the count changes.
	/// </summary>
	private int shownMaxCount = -1;
	private int cachedStepLevel = -1;
	private int cachedStepMultiplier = -1;

	public override void SetData(GrowthUpgradeList.Data data)
	{
		base.SetData(data);

		iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Stat/" + data.info.Passive_Skill.ToString());

		levelText.text = data.level.ToString();

		nameText.text = TextManager.Get(data.info.Passive_Skill.ToString());

		maxLevelText.text = "Max Lv." + data.GetMaxStatLevelStep().ToString();

		UpdateButton();
		SubscribeCoinChanges();

		// An Unlock_Stat_Id of zero or less means no prerequisite. Otherwise the row stays locked
		// while that other stat's level in the growth table is below Unlock_Stat_Level, and the
		// notice names that stat and the required level.
		if (data.info.Unlock_Stat_Id > 0)
		{
			if (Singleton<DataManager>.Instance.GetTable<User.GrowthLevelData>("GrwothData").GetLevel(data.info.Unlock_Stat_Id) < data.info.Unlock_Stat_Level)
			{
				lockObj.SetActive(true);
				unlockText.text = string.Format(TextManager.Get("Growth/StatGrow/Unlock/Info_Level"), TextManager.Get(TextManager.Get(Singleton<DataManager>.Instance.GetGrowthLevelupDatas().SingleOrDefault(x => x.id == data.info.Unlock_Stat_Id)
					.info
					.StatName_Title)), data.info.Unlock_Stat_Level);
			}
			else
			{
				lockObj.SetActive(false);
			}
		}
		else
		{
			lockObj.SetActive(false);
		}
	}

	private void OnDisable()
	{
		// Dropping the subscription while hidden means coin changes never touch an inactive row;
		// OnEnable subscribes again.
		disposable?.Dispose();
		disposable = null;
	}

	private void OnEnable()
	{
		// OnEnable can run before SetData has been given any data, so there is nothing to draw
		// yet.
		if (data == null) return;

		// Currency may have changed while the row was hidden, so the full button state is rebuilt
		// before listening again.
		UpdateButton();
		SubscribeCoinChanges();
	}

	private void SubscribeCoinChanges()
	{
		// Disposes any earlier subscription first, because SetData and OnEnable can both call this
		// method for the same row.
		disposable?.Dispose();

		var coinData = Singleton<DataManager>.Instance.GetCurrentCoinData();
		if (coinData == null) return;

		// Listens only to the currency this stat is priced in. Skip(1) drops the first emission,
		// so only later changes trigger a refresh.
		disposable = coinData.ObserveValue(data.info.StatGrow_Price_Type)
			.Skip(1)
			.Subscribe(_ =>
			{
				// Unity's overloaded equality makes a destroyed component compare equal to null,
				// so a callback that arrives after destruction only disposes itself.
				if (this == null)
				{
					disposable?.Dispose();
					return;
				}

				if (gameObject.activeInHierarchy)
				{
					UpdateAffordability();
				}
			});
	}

	/// <summary>구매 버튼만 그대로 두고 활성화 여부(= 잔액)만 갱신해, 실시간 다중 클릭 시 버튼이 매번 닫혔다 열려 깜빡이지 않게 한다.
	/// 맥스 모드에서 살 수 있는 수가 바뀌면 비용과 스탯 미리보기도 갱신한다.</summary>
	private void UpdateAffordability()
	{
		// When the buy button is hidden because the stat is at its cap, there is nothing to enable
		// or price.
		if (data == null || !buttonObj.gameObject.activeSelf) return;

		var needCoin = GetStepNeedCoin();
		if (CanBuyStep(needCoin)) buttonObj.Enable();
		else buttonObj.Disable();

		// Outside max mode the step count does not depend on the balance, so the cost and preview
		// drawn by UpdateButton stay valid.
		if (!IsMaxMode) return;

		var maxCount = ResolveMaxPurchase(out var maxNeed);
		if (maxCount == shownMaxCount) return;
		shownMaxCount = maxCount;

		if (costText != null) costText.text = needCoin.ToString();
		if (statItem != null)
		{
			StatAbilityList.Data statData = new StatAbilityList.Data();
			statData.type = data.info.Passive_Skill;
			statData.value = data.GetStatValue();
			// Max(1, ...) keeps the preview at one level ahead even when the balance buys nothing.
			statData.nextValue = data.GetNextStatValue(Mathf.Max(1, maxCount));
			statItem.SetData(statData);
		}
	}

	private bool IsMaxMode => ListMultiplierMode.IsMax(ListMultiplier);

	/// <summary>맥스는 "한도까지 전부"가 아니라 지금 재화로 살 수 있는 만큼만(절반이면 그만큼). 예상 비용도 그 수로 계산한다.</summary>
	public int ResolveMaxPurchase(out double needCoin)
	{
		// Levels left before the cap, floored at zero. For example, level 40 with a cap of 50
		// leaves 10, and that is the most the count can reach.
		var remain = Mathf.Max(0, data.GetMaxStatLevelStep() - data.level);
		var coin = Singleton<DataManager>.Instance.GetCurrentCost(data.info.StatGrow_Price_Type);
		var count = GrowthMaxPrice.ResolveFlatCount(data.info.StatGrow_Price_Value, remain, coin);
		// Even when the count is 0 the cost is priced for one level, so the button still shows a
		// price.
		needCoin = data.GetNeedCoin(Mathf.Max(1, count));
		return count;
	}
	private int GetStep()
	{
		int multiplier = ListMultiplier;
		if (ListMultiplierMode.IsMax(multiplier))
		{
			// In max mode the step is whatever the balance buys now, never less than one.
			return Mathf.Max(1, ResolveMaxPurchase(out _));
		}

		if (multiplier <= 1) return 1;

		// Fixed multipliers are clamped to the levels left. For example, ×100 at level 95 with a
		// cap of 100 gives a step of 5; at or past the cap the range collapses to 1.
		return Mathf.Clamp(multiplier, 1, Mathf.Max(1, data.GetMaxStatLevelStep() - data.level));
	}

	private double GetStepNeedCoin()
	{
		int multiplier = ListMultiplier;
		// The max-mode cost depends on the current balance, so it is never cached.
		if (ListMultiplierMode.IsMax(multiplier))
		{
			ResolveMaxPurchase(out var ignored);
			return ignored;
		}

		// Recomputes only when level or multiplier differs from the cached pair;
		// InvalidateStepCache sets both to -1 to force this.
		if (cachedStepLevel != data.level || cachedStepMultiplier != multiplier)
		{
			cachedStepLevel = data.level;
			cachedStepMultiplier = multiplier;
			stepNeedCoin = data.GetNeedCoin(GetStep());
		}
		return stepNeedCoin;
	}
	private void InvalidateStepCache()
	{
		cachedStepLevel = -1;
		cachedStepMultiplier = -1;
		// Resetting shownMaxCount as well makes the next UpdateAffordability in max mode redraw
		// the cost and preview.
		shownMaxCount = -1;
	}

	/// <summary>재화는 팝업이 열린 동안 바뀔 수 있으니 누르는 순간 버튼 상태를 새로 확인한다.
	/// 맥스는 지금 살 수 있는 수가 없으면 막는다.</summary>
	private bool CanBuyStep(double needCoin)
	{
		// In max mode a count of zero blocks buying regardless of the HasCost result.
		if (IsMaxMode && ResolveMaxPurchase(out _) <= 0) return false;
		return Singleton<DataManager>.Instance.HasCost(data.info.StatGrow_Price_Type, needCoin);
	}

	private void UpdateButton()
	{
		// The cache is cleared first, so a cost computed for earlier data or an earlier multiplier
		// is never reused.
		InvalidateStepCache();
		int step = GetStep();
		double needCoin = GetStepNeedCoin();
		var possessionInfo = Singleton<DataManager>.Instance.GetPossesionInfo(data.info.Passive_Skill);
		bool statPercent = possessionInfo.Mark_Percent;

		var statData = new StatAbilityList.Data();
		statData.type = data.info.Passive_Skill;

		// At or beyond the cap the stat preview shows no change, and the buy button is swapped for
		// the max marker.
		if (data.level >= data.GetMaxStatLevelStep())
		{
			statData.value = data.GetStatValue();
			statData.nextValue = statData.value;
			buttonObj.gameObject.SetActive(false);
			buttonMaxObj.SetActive(true);
		}
		else
		{
			buttonObj.gameObject.SetActive(true);
			buttonMaxObj.SetActive(false);

			statData.value = data.GetStatValue();
			statData.nextValue = data.GetNextStatValue(step);

			// +1은 계속 누를 수 있게 두고, +10/+100/맥스는 연속 입력을 끈다.
			buttonObj.SetContinuousPress(ListMultiplier == 1);
			// Records the count this draw is based on, so the coin callback skips redrawing until
			// the affordable count changes.
			if (IsMaxMode) shownMaxCount = ResolveMaxPurchase(out _);
			if (CanBuyStep(needCoin))
			{
				buttonObj.Enable();
				costText.text = needCoin.ToString();
			}
			else
			{
				buttonObj.Disable();
				costText.text = needCoin.ToString();
			}
		}

		statItem.SetData(statData);
	}

	public void ClickMax()
	{
		// The stage index minus two is compared with the number of cap steps. A longer array shows
		// the job-stage-clear notice; otherwise the impossibility notice is shown.
		int index = Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.JobStage) - 2;
		if (data.info.Max_Stat_Level_Step.Length > index)
		{
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Growth/LevelStatGrow/Max_LevelUp/JobStage_Clear"));
		}
		else
		{
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Growth/LevelStatGrow/Max_LevelUp/Impossibility"));
		}
	}

	public void PressComplete()
	{
		Singleton<DataManager>.Instance.CompleteLevelup();
	}

	public void LevelupEffect()
	{
		// With no effect path set in the inspector, leveling up plays nothing.
		if (string.IsNullOrEmpty(levelupEffectPath)) return;

		Singleton<EffectManager>.Instance.TryPlayPooledEffect(
			levelupEffectPath,
			transform,
			iconImage.transform.position,
			1f,
			0f,
			LevelupEffectMinimumInterval
		);
	}
	[SerializeField] private string levelupEffectPath;

	public override void ClickItem()
	{
		base.ClickItem();
	}

	public override void SetCountEvent(CustomList<GrowthUpgradeList.Data>.ClickCountEvent clickEvent)
	{
		base.SetCountEvent(clickEvent);
		if(buttonObj != null)
		{
			// Routes the button's count events to ClickCountItem, which passes them to the base
			// list item.
			buttonObj.SetCountEvent(ClickCountItem);
		}
	}
	public override void ClickCountItem(int count)
	{
		base.ClickCountItem(count);
	}
}
