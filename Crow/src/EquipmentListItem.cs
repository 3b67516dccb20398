/*
 * Draws one equipment slot: grade background and frame, a type-specific icon from the bundle, and
 * optional texts and badges, each skipped when its reference is unassigned. Focus works in two
 * modes. With isFocusSkip set, list-driven focus is ignored and a click toggles the highlight of
 * an owned, composable item. Without it, FocusEquipment from the list highlights owned, composable
 * items of one grade. While the guide mission is incomplete, the extra button follows the focus
 * highlight.
 */
using Crow;
using UnityEngine;
using UnityEngine.UI;

public class EquipmentListItem : ListItem<EquipmentList.Data>
{
	[SerializeField]
	private Image bgImage;

	[SerializeField]
	private Image frameImage;

	[SerializeField]
	private Image iconImage;

	[SerializeField]
	private Text gradeText;

	[SerializeField]
	private Text limitText;

	[SerializeField]
	private Text levelText;

	[SerializeField]
	private StarObj starObj;

	[SerializeField]
	private Image countBar;

	[SerializeField]
	private Text countText;

	[SerializeField]
	private GameObject noneObj;

	[SerializeField]
	private GameObject equipObj;

	[SerializeField]
	private GameObject alertObj;

	[SerializeField]
	private GameObject newObj;

	/// <summary>
	/// When set, focus from other items is ignored and clicks toggle the highlight directly.
	/// </summary>
	[SerializeField]
	private bool isFocusSkip;

	[SerializeField]
	private GameObject buttonObj;

	public override void SetData(EquipmentList.Data data)
	{
		base.SetData(data);
		GradeInfo gradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(data.limitInfo.Grade);
		bgImage.sprite = gradeInfo.bgSprite;
		frameImage.sprite = gradeInfo.frameSprite;
		switch (data.type)
		{
		case EquipmentList.Type.Weapon:
			iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Weapon/" + ((Chart.WeaponInfo)data.limitInfo).Weapon_Resource);
			break;
		case EquipmentList.Type.Core:
			iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Core/" + ((Chart.CoreInfo)data.limitInfo).Core_Resource);
			break;
		case EquipmentList.Type.Ring:
			iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Ring/" + ((Chart.RingInfo)data.limitInfo).Ring_Resource);
			break;
		}
		if (gradeText != null)
		{
			gradeText.text = gradeInfo.text;
		}
		if (limitText != null)
		{
			// Limit 0 shows nothing; limit 2 shows "+2".
			limitText.text = ((data.limitInfo.Limit > 0) ? ("+" + data.limitInfo.Limit) : "");
		}
		if (levelText != null)
		{
			levelText.text = data.level.ToLevelString();
		}
		if (starObj != null)
		{
			// Star count is 5 minus the tier, so tier 1 shows 4 stars.
			starObj.Set(5 - data.limitInfo.Tier);
		}
		if (countBar != null)
		{
			// Fill is owned copies over the compose count; for example, 3 of 5 gives 0.6.
			countBar.fillAmount = (float)data.count / Singleton<DataManager>.Instance.equipmentComposeCount;
		}
		if (countText != null)
		{
			countText.text = data.count + "/" + Singleton<DataManager>.Instance.equipmentComposeCount;
		}
		if (noneObj != null)
		{
			noneObj.SetActive(data.level == 0);
		}
		if (equipObj != null)
		{
			equipObj.SetActive(data.isEquip);
		}
		if (alertObj != null)
		{
			// The same rule as Data.IsAvailableLimit, limited to owned items (level > 0).
			alertObj.SetActive(data.level > 0 && data.limitInfo.Limit < data.maxLimit && data.count >= data.needLimitCount);
		}
		if (newObj != null)
		{
			newObj.SetActive(data.level > 0 && Singleton<DataManager>.Instance.IsNewEquip(data.id));
		}
	}

	public override void Focus(ListItem<EquipmentList.Data> focusItem)
	{
		if (!isFocusSkip)
		{
			base.Focus(focusItem);
		}
	}

	public override void Focus(EquipmentList.Data data)
	{
		base.Focus(data);
		// Only during the guide mission does the button mirror the focus marker; buttonObj must be
		// assigned for that case.
		if (!Singleton<DataManager>.Instance.IsCompleteGuideMission())
		{
			buttonObj.SetActive(focusObj != null && focusObj.activeSelf);
		}
	}

	public void FocusEquipment(int grade, bool focus)
	{
		// Only owned items that have a compose target and match the grade respond; the others keep
		// their current focus.
		if (data.level != 0 && Singleton<DataManager>.Instance.GetComposeEquipmentId(data.type, data.limitInfo.Grade, data.limitInfo.Tier) != 0 && data.limitInfo.Grade == grade)
		{
			Focus(focus);
		}
	}

	public override void ClickItem()
	{
		base.ClickItem();
		// This toggles focusObj directly instead of going through Focus, so it also works while
		// list focus is skipped.
		if (isFocusSkip && data.level != 0 && Singleton<DataManager>.Instance.GetComposeEquipmentId(data.type, data.limitInfo.Grade, data.limitInfo.Tier) != 0)
		{
			focusObj.SetActive(!focusObj.activeSelf);
		}
	}
}
