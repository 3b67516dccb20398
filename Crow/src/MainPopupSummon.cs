/*
 * Summon popup that lists the gacha entries whose content is unlocked and, while a guide mission
 * is pending, scrolls toward the gacha that mission needs. Open sets the two currency displays,
 * runs the base open, then Refresh, then the guide focus. The focus either sets the scroll
 * position at once or defers it through one stored coroutine. That coroutine waits a frame and
 * forces a layout rebuild before scrolling. Only one deferred scroll can be pending, because a new
 * request stops the old one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class MainPopupSummon : MainPopup
{
	[SerializeField] SummonList list;
	[SerializeField] ScrollRect scrollRect;
	[SerializeField] CostItem costItemGem;
	[SerializeField] CostItem costItemCostumeMTL;
	private Coroutine scrollToBottomCoroutine;

	private const float SkillGuideScrollPosition = 0.5f;

	public override void Open()
	{
		this.costItemGem.Set(Chart.CostType.Gem);
		this.costItemCostumeMTL.Set(Chart.CostType.CostumeMTL);
		base.Open();
		Refresh();
		// Skill missions use a fixed middle position instead of an index, and mission types not
		// listed here leave the scroll untouched.
		if (!Singleton<DataManager>.Instance.IsCompleteGuideMission())
		{
			var missionType = Singleton<DataManager>.Instance.GetGuideMission().info.Mission_Type;
			switch (missionType)
			{
				case Chart.MissionType.Gacha_Equipment_Weapon_Count:
					FocusGacha(Chart.GachaType.Weapon);
					break;
				case Chart.MissionType.Gacha_Equipment_Core_Count:
					FocusGacha(Chart.GachaType.Core);
					break;
				case Chart.MissionType.Gacha_Skill_Count:
				case Chart.MissionType.Gacha_Skill_Active_Count:
				case Chart.MissionType.Gacha_Skill_Core_Count:
					ScrollAfterLayout(SkillGuideScrollPosition);
					break;
				case Chart.MissionType.Gacha_Equipment_Ring_Count:
					FocusGacha(Chart.GachaType.Ring);
					break;
				case Chart.MissionType.Gacha_Costume_Count:
					FocusGacha(Chart.GachaType.Costume);
					break;
			}
		}
	}

	private void ScrollToBottomAfterLayout()
	{
		ScrollAfterLayout(0f);
	}

	/// <summary>
	/// The position is clamped to 0..1, and any pending scroll is stopped, so the latest request
	/// wins.
	/// </summary>
	private void ScrollAfterLayout(float normalizedPosition)
	{
		if (scrollToBottomCoroutine != null)
		{
			StopCoroutine(scrollToBottomCoroutine);
		}
		scrollToBottomCoroutine = StartCoroutine(CoScrollAfterLayout(Mathf.Clamp01(normalizedPosition)));
	}

	private IEnumerator CoScrollAfterLayout(float normalizedPosition)
	{
		// Waits one frame so that the items just added by Refresh exist. It then forces a canvas
		// update, rebuilds the content and updates again so the content size is final before the
		// position is set. StopMovement keeps leftover inertia from overriding it.
		yield return null;
		if (scrollRect == null)
		{
			scrollToBottomCoroutine = null;
			yield break;
		}
		Canvas.ForceUpdateCanvases();
		if (scrollRect.content != null)
		{
			LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.content);
		}
		Canvas.ForceUpdateCanvases();
		scrollRect.StopMovement();
		scrollRect.verticalNormalizedPosition = normalizedPosition;
		scrollToBottomCoroutine = null;
	}

	/// <summary>
	/// GachaType.None is ignored. Ring always goes to the bottom (0).
	/// </summary>
	public void FocusGacha(Chart.GachaType gachaType)
	{
		if (gachaType == Chart.GachaType.None)
		{
			return;
		}
		if (gachaType == Chart.GachaType.Ring)
		{
			// Unity cannot start a coroutine on an inactive object, so when inactive the position
			// is set directly without waiting for layout.
			if (isActiveAndEnabled)
			{
				ScrollToBottomAfterLayout();
			}
			else
			{
				scrollRect.verticalNormalizedPosition = 0;
			}
			return;
		}
		var gachaList = Singleton<DataManager>.Instance.GetGachaDatas();
		// This expects at most one entry per type, since SingleOrDefault throws when several
		// match.
		var gacha = gachaList.SingleOrDefault(x => x.type == gachaType);
		if (gacha != null)
		{
			// Maps the entry's index in the GetGachaDatas list to a vertical position where 1 is
			// the top. For example, with 4 entries, index 0 gives 1 and index 1 gives 1 - 1/4 =
			// 0.75.
			scrollRect.verticalNormalizedPosition = 1f - (float)gachaList.IndexOf(gacha) / (float)gachaList.Count;
		}
	}

	public override void Refresh()
	{
		base.Refresh();
		var datas = Singleton<DataManager>.Instance.GetGachaDatas();
		var meetsConditionList = new List<SummonList.Data>();
		// Keeps the source order and adds each known gacha type only when its content sub-category
		// is active. Types missing from the switch are dropped. The continue statements skip to
		// the next loop item.
		for (int i = 0; i < datas.Count; ++i)
		{
			switch (datas[i].type)
			{
				case Chart.GachaType.Weapon:
					if (!Singleton<DataManager>.Instance.IsActiveContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Weapon))
			{
						continue;
			}
					meetsConditionList.Add(datas[i]);
					break;
				case Chart.GachaType.Core:
					if (!Singleton<DataManager>.Instance.IsActiveContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Core))
					{
						continue;
					}
					meetsConditionList.Add(datas[i]);
					break;
				case Chart.GachaType.Skill:
					if (!Singleton<DataManager>.Instance.IsActiveContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Skill))
					{
						continue;
					}
					meetsConditionList.Add(datas[i]);
					break;
				case Chart.GachaType.Ring:
					if (!Singleton<DataManager>.Instance.IsActiveContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Ring))
					{
						continue;
					}
					meetsConditionList.Add(datas[i]);
					break;
					case Chart.GachaType.Costume:
						if (!Singleton<DataManager>.Instance.IsActiveContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Costume))
						{
							continue;
						}
						meetsConditionList.Add(datas[i]);
						break;
					case Chart.GachaType.Artifact:
						if (!Singleton<DataManager>.Instance.IsActiveContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Artifact))
						{
							continue;
						}
						meetsConditionList.Add(datas[i]);
						break;
				}
			}
		list.UpdateList(meetsConditionList);
	}
}
