/*
 * Popup for breaking copies of a skill into skill production material. SetData reads the per-grade
 * yield from a constant named by the skill's grade and starts the count at all owned copies. It
 * shows the arrows when MainPopupSkill has another breakable skill on that side, and the arrows
 * re-run SetData with that skill. The count buttons keep currentCount within 0 and the owned
 * count. ClickBreak removes the copies, credits the material, updates missions, logs, shows the
 * reward and sends the table transaction.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class PopupSkillBreak : Popup
{
	[SerializeField] private SkillListItem skillItem = null;
	[SerializeField] private Text nextBreakCountText = null;
	[SerializeField] private Text nextResultCountText = null;
	[SerializeField] private Text currentCountText = null;
	[SerializeField] private CostItem resultItem = null;
	[SerializeField] private GameObject leftObj = null;
	[SerializeField] private GameObject rightObj = null;
	[SerializeField] private ButtonUtil breakButton = null;

	private SkillList.Data data = null;
	/// <summary>
	/// Filled with the skill grade to name the constant giving material per broken copy.
	/// </summary>
	private const string constCountFormat = "SkillProductMTL_Per_Skill_Grade_{0}";
	private int breakProductCount;
	/// <summary>
	/// Double like data.count and the cost amounts; the buttons step it by whole units.
	/// </summary>
	private double currentCount;
	private MainPopupSkill main;

	public void SetData(SkillList.Data data)
	{
		// The arrow checks and ClickLeft and ClickRight all use this popup.
		main = Singleton<UIManager>.Instance.GetCurrentPopup<MainPopupSkill>();
		this.data = data;
		this.skillItem.SetData(data);
		
		// Example: if the grade's constant is 10, breaking 4 copies yields 40.
		breakProductCount = (int)Singleton<DataManager>.Instance.GetConstValue(string.Format(constCountFormat, data.limitInfo.Grade));
		currentCount = data.count;
		leftObj.SetActive(main.HasBreakSkillData(data, false));
		rightObj.SetActive(main.HasBreakSkillData(data, true));
		
		UpdatePopup();
	}

	public override void UpdatePopup()
	{
		nextBreakCountText.text = "-" + currentCount.ToString();
		nextResultCountText.text = "+" + (currentCount*breakProductCount).ToString();
		currentCountText.text = currentCount.ToString();
		
		CostItem.Data resultCostData = new CostItem.Data();
		resultCostData.type = CostItem.Type.COST;
		resultCostData.costType = Chart.CostType.SkillProduceMTL;
		resultCostData.amount = currentCount * breakProductCount;
		resultItem.SetData(resultCostData);

		// Disabled at zero so that breaking nothing cannot be confirmed.
		if (currentCount > 0)
			breakButton.Enable();
		else
			breakButton.Disable();
	}

	public void ClickBreak()
	{
		// Stops the break when the owned count is now below the chosen count.
		if (currentCount > data.count)
		{
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Skill_Disassemble/Not_Enough"));
			return;
		}
		// Grade 6 skills are refused before anything changes.
		if (data.limitInfo.Grade == 6)
		{
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Skill_Disassemble/Grade_Impossibility"));
			return;		
		}

		// Read before the break for the log's before values.
		var originalAmount = data.count;
		var originalCost = Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.SkillProduceMTL);
		var resultCost = currentCount * breakProductCount;
		// Removal, credit and mission update come before logging, so the log's keep and after
		// values read the new state.
		Singleton<DataManager>.Instance.BreakSkill(data.id, (int)currentCount);
		Singleton<DataManager>.Instance.ChargeCost(Chart.CostType.SkillProduceMTL, resultCost);
		Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.SkillProductMTL_Count, currentCount, data.limitInfo.Grade);
		
		Singleton<FirebaseManager>.Instance.Log("log_skill_dis", new FirebaseManager.LogParam("used_type", data.id.ToString())
			, new FirebaseManager.LogParam("former_quan", originalAmount.ToString())
			, new FirebaseManager.LogParam("used_quan", currentCount.ToString())
			, new FirebaseManager.LogParam("keep_quan", Singleton<DataManager>.Instance.GetSkillData(data.id).count.ToString())
			, new FirebaseManager.LogParam("reward_type", Singleton<DataManager>.Instance.GetCostIdx(Chart.CostType.SkillProduceMTL).ToString()) 
			, new FirebaseManager.LogParam("before_quan", originalCost.ToString()) 
			, new FirebaseManager.LogParam("reward_quan", resultCost.ToString())
			, new FirebaseManager.LogParam("after_quan", Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.SkillProduceMTL).ToString()));

		CostItem.Data rewardData = new CostItem.Data();
		rewardData.type = CostItem.Type.COST;
		rewardData.costType = Chart.CostType.SkillProduceMTL;
		rewardData.amount = resultCost;
		Singleton<PopupManager>.Instance.Open<PopupReward>((popup) => { popup.SetData(new System.Collections.Generic.List<CostItem.Data>() { rewardData }); });
		Singleton<UIManager>.Instance.RefreshPopup<MainPopupSkill>();
		
		Close();
		// The table transaction is sent last, after the local changes and the UI refresh.
		Singleton<BackendManager>.Instance.TransactionTable(false);
	}

	public void ClickMinus()
	{
		if (currentCount > 0)
		{
			currentCount -= 1;
			UpdatePopup();
		}
	}

	public void ClickMax()
	{
		currentCount = data.count;
		UpdatePopup();
	}

	public void ClickPlus()
	{
		if (currentCount < data.count)
		{
			currentCount += 1;
			UpdatePopup();
		}
	}

	public void ClickMin()
	{
		// Min sets 1 only when a copy is owned.
		if (data.count > 0)
		{
			currentCount = 1;
			UpdatePopup();
		}
	}

	public void ClickLeft()
	{
		// A null neighbour leaves the popup unchanged.
		var target = main.GetBreakSkillData(data);
		if(target != null)
			SetData(target);
	}

	public void ClickRight()
	{
		var target = main.GetBreakSkillData(data, true);
		if(target != null)
			SetData(target);
	}
}
