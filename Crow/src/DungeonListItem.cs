/*
 * Fills one dungeon row from its chart info: a background sprite loaded by image name, a localized
 * name and description, then the lock state and an alert badge. The lock comes from lockObj, keyed
 * by the dungeon's Reference_Data parsed into a content subcategory. For the IdleRankStage dungeon
 * it works out the seconds until the next ranking event and starts a one-second countdown
 * coroutine. When that countdown ends, or the item leaves the hierarchy, the coroutine calls
 * SetData again with the stored data so the row redraws. Any earlier countdown is stopped first,
 * so each item runs at most one.
 */
using System.Collections;
using System.Text;
using Crow;
using UnityEngine;
using UnityEngine.UI;

public class DungeonListItem : ListItem<DungeonList.Data>
{
	[SerializeField]
	private Image bgImage;

	[SerializeField]
	private Text nameText;

	[SerializeField]
	private Text descText;

	[SerializeField]
	private Text unlockConditionText;

	[SerializeField]
	private ChartContentsLock lockObj;

	[SerializeField]
	private GameObject alert;

	/// <summary>
	/// Handle of the running countdown; it is null when no countdown is active.
	/// </summary>
	private Coroutine remainCoroutine;

	public override void SetData(DungeonList.Data data)
	{
		base.SetData(data);
		StringBuilder builder = new StringBuilder();
		builder.AppendFormat("Graphic/Dungeon/{0}", data.info.Dungeon_Img);
		bgImage.sprite = BundleManager.Load<Sprite>(builder.ToString());
		nameText.text = TextManager.Get(data.info.Dungeon_Name);
		if (descText != null)
		{
			descText.text = TextManager.Get(data.info.Dungeon_Desc);
		}
		int playerLevel = Singleton<DataManager>.Instance.GetPlayerLevel();
		if (lockObj != null)
		{
			// The parse works only if the enum name of Reference_Data matches a
			// ContentsSubCategory name.
			Chart.ContentsSubCategory subCategory = Util.EnumParse<Chart.ContentsSubCategory>(data.info.Reference_Data.ToString());
			lockObj.SetSubCategory(subCategory);
			if (!lockObj.isLock)
			{
				if (data.info.Reference_Data == BattleManager.Type.IdleRankStage)
				{
					// Seconds until ranking battles reopen. This value is used as-is only inside
					// the reset window; otherwise the branch below replaces it.
					int nextRankingResetTime = Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextRankingBattle();
					if (Singleton<ACManager>.Instance.dateTimeUtc.IsRankingResetTime())
					{
						lockObj.ShowLock();
						StringBuilder stringBuilder = new StringBuilder();
						stringBuilder.Append(TextManager.Get("Popup/Notice/Dungeon/IdleRankStage/Reset/Enter_Impossible"));
						stringBuilder.AppendLine();
						stringBuilder.Append(Util.GetTimeHourString(nextRankingResetTime));
						unlockConditionText.text = stringBuilder.ToString();
					}
					else
					{
						// Non-live servers count to the next UTC day and live servers to the next
						// UTC week, minus the preparation duration, so the countdown ends when the
						// reset window starts. For example, 3600 s left in the day with a 600 s
						// preparation gives 3000.
						if (Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live)
						{
							nextRankingResetTime = Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextDayUtc() - ExtensionMethods.rankingResetPrepareDuration;
						}
						else
						{
							nextRankingResetTime = Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextWeekUtc() - ExtensionMethods.rankingResetPrepareDuration;
						}
						if (alert != null)
						{
							alert.SetActive(Singleton<AlertManager>.Instance.IsRankingRewardAlert());
						}
					}
					// The previous countdown is stopped so repeated SetData calls don't stack
					// coroutines writing to the same text.
					if (remainCoroutine != null)
					{
						StopCoroutine(remainCoroutine);
					}
					remainCoroutine = StartCoroutine(CheckRemainTime(nextRankingResetTime));
				}
				else if (alert != null)
				{
					// The badge shows only when the player meets Unlock_Level, the dungeon has an
					// entry cost type other than None, and the player holds at least 1 of that
					// cost.
					alert.SetActive(data.info.Unlock_Level <= playerLevel && Singleton<DataManager>.Instance.GetDungeonEnterCostType(data.info.Reference_Data) != Chart.CostType.None && Singleton<DataManager>.Instance.HasCost(Singleton<DataManager>.Instance.GetDungeonEnterCostType(data.info.Reference_Data), 1d));
				}
			}
			else if (alert != null)
			{
				alert.SetActive(value: false);
			}
		}
	}

	/// <summary>
	/// Counts remain down once per second while the object is active in the hierarchy, rewriting
	/// the reset-notice text each tick. The loop exits at 0 or on deactivation, then re-runs
	/// SetData.
	/// </summary>
	private IEnumerator CheckRemainTime(int remain)
	{
		while (base.gameObject.activeInHierarchy && remain > 0)
		{
			yield return Singleton<ACManager>.Instance.wait1Sec;
			remain--;
			StringBuilder remainBuilder = new StringBuilder();
			remainBuilder.Append(TextManager.Get("Popup/Notice/Dungeon/IdleRankStage/Reset/Enter_Impossible"));
			remainBuilder.AppendLine();
			remainBuilder.Append(Util.GetTimeHourString(remain));
			unlockConditionText.text = remainBuilder.ToString();
		}
		// The handle is cleared before SetData so that call does not stop this finishing coroutine
		// through its own handle.
		remainCoroutine = null;
		SetData(data);
	}
}
