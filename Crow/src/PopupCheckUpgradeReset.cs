/*
 * Lets the player reset growth upgrades. Open shows the refund, which is the total level points
 * all growth upgrades have consumed, next to a gem price, and enables the reset button only when
 * that price is affordable. ClickReset spends the gems, resets the growth level table, credits the
 * refunded points, shows them in a reward popup and logs the balances before and after.
 */
using static Chart;
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PopupCheckUpgradeReset : Popup
{
	[SerializeField]
	private CostItem pointItem;
	[SerializeField]
	private CostItem costItem;
	private CostItem.Data pointData;
	private CostItem.Data costData;
	[SerializeField]
	private ButtonUtil resetButton;
	
	public override void Open()
	{
		base.Open();
		// The refund is recomputed on every Open as the sum of GetAllConsumeStat over each
		// upgrade; for example, upgrades that consumed 10, 20 and 5 give a refund of 35.
		List<GrowthUpgradeList.Data> growthUpgradeDatas = Singleton<DataManager>.Instance.GetGrowthUpgradeDatas();
		pointData = new CostItem.Data();
		pointData.type = CostItem.Type.COST;
		pointData.costType = Chart.CostType.LevelPoint;
		IEnumerable<GrowthUpgradeList.Data> source = growthUpgradeDatas;
		Func<GrowthUpgradeList.Data, double> selector = (GrowthUpgradeList.Data x) => x.GetAllConsumeStat();
		pointData.amount = source.Sum(selector);
		pointItem.SetData(pointData);
		// The gem price is read from the constant table only on the first Open and reused on later
		// openings.
		if (costData == null)
		{
			costData = new CostItem.Data();
			costData.type = CostItem.Type.COST;
			costData.costType = Chart.CostType.Gem;
			costData.amount = (double)Singleton<DataManager>.Instance.GetConstValue("LevelStatGrow_Reset_Price");
			costItem.SetData(costData);
		}
		if (Singleton<DataManager>.Instance.HasCost(costData.costType, costData.amount))
		{
			resetButton.Enable();
		}
		else
		{
			resetButton.Disable();
		}
	}
	
	public void ClickReset()
	{
		// Both balances are captured before spending so the log can report the former amounts
		// beside the amounts after the reset.
		double currentCost = Singleton<DataManager>.Instance.GetCurrentCost(costData.costType);
		double currentCost2 = Singleton<DataManager>.Instance.GetCurrentCost(pointData.costType);
		// Nothing is reset or credited unless UseCost succeeds; otherwise the player only gets the
		// not-enough-currency message.
		if (Singleton<DataManager>.Instance.UseCost(costData.costType, costData.amount))
		{
			Singleton<DataManager>.Instance.GetTable<User.GrowthUpgradeData>("GrowthLevelData").Reset();
			Singleton<DataManager>.Instance.ChargeCost(pointData);
			Singleton<PopupManager>.Instance.Open<PopupReward>(delegate(PopupReward x)
			{
				x.SetData(pointData);
			}, false, null);
			Close();
			Singleton<UIManager>.Instance.RefreshPopup<MainPopupGrowth>();
			Singleton<FirebaseManager>.Instance.Log("log_stat_ini", new FirebaseManager.LogParam[]
			{
				new FirebaseManager.LogParam("used_type", Singleton<DataManager>.Instance.GetCostIdx(costData.costType).ToString()),
				new FirebaseManager.LogParam("former_quan", currentCost.ToString()),
				new FirebaseManager.LogParam("used_quan", costData.amount.ToString()),
				new FirebaseManager.LogParam("keep_quan", Singleton<DataManager>.Instance.GetCurrentCost(costData.costType).ToString()),
				new FirebaseManager.LogParam("before_quan", currentCost2.ToString()),
				new FirebaseManager.LogParam("reward_quan", pointData.amount.ToString()),
				new FirebaseManager.LogParam("after_quan", Singleton<DataManager>.Instance.GetCurrentCost(pointData.costType).ToString())
			});
			Singleton<DataManager>.Instance.CompleteLevelup();
		}
		else
		{
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Shop/Product/Purchase/Coin_Empty"));
		}
	}
}
