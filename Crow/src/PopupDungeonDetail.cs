/*
 * Shows the detail popup for one dungeon. SetData chooses the Normal, Dark or Job section by
 * dungeon type, loads the stage list, and selects the player's current stage, capped at the
 * maximum stage. UpdatePopup fills the selected stage's rewards and enables the enter and sweep
 * buttons by comparing the player's progress with the selected stage and, for Normal, the entry
 * ticket. Picking a stage in the list, registered in Start, changes the selection and refreshes
 * the popup. For CostumeStage, Update refreshes whenever StatusManager's StatVersion changes.
 * ClickEnter starts the battle and ClickSweep clears stages, both reading the state UpdatePopup
 * left behind.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;


public class PopupDungeonDetail : Popup
{
	/// <summary>
	/// -1 until the first refresh, so the first stat version always differs. Compared in Update to
	/// refresh once per stat change.
	/// </summary>
	private int rewardStatVersion = -1;

	[SerializeField]
	private DungeonListItem dungeonItem;
	[SerializeField]
	private Text targetText;
	[SerializeField]
	private Text needBattleScoreText;
	[SerializeField]
	private StageSelectList stageList;
	[SerializeField]
	private ScrollRect stageScroll;

	[Header("Normal")]
	[SerializeField]
	private GameObject normalObj;
	[SerializeField]
	private CostList normalRewardList;
	[SerializeField]
	private ButtonUtil normalEnterButton;
	[SerializeField]
	private ButtonUtil normalSweepButton;
	[SerializeField]
	private CostItem needTicketCostItem;

	[Header("Dark")]
	[SerializeField]
	private GameObject darkObj;
	[SerializeField]
	private CostList darkRewardList;
	[SerializeField]
	private GameObject darkCheckObj;
	[SerializeField]
	private ButtonUtil darkEnterButton;
	[SerializeField]
	private ButtonUtil darkSweepButton;
	[SerializeField]
	private Text darkRemainTime;
	[SerializeField]
	private Text darkSweepMessageText;

	[Header("Job")]
	[SerializeField]
	private GameObject jobObj;
	[SerializeField]
	private CostList jobRewardList;
	[SerializeField]
	private StatAbilityList jobRewardStatList;
	[SerializeField]
	private ButtonUtil jobEnterButton;

	/// <summary>
	/// The player's progress stage for this dungeon, compared against the selected stage to enable
	/// buttons.
	/// </summary>
	private int currentIndex;
	private StageSelectList.Data currentData;
	private Chart.CostType costType;
	/// <summary>
	/// Set only in the Normal branch of UpdatePopup and read by ClickEnter to decide whether to
	/// offer a ticket claim.
	/// </summary>
	private double currentCostValue;
	private BattleManager.Type dungeonType;
	private DungeonList.Data data;
	private Coroutine checkCoroutine;

	public void Start()
	{
		stageList.SetEvent((a) =>
		{
			currentData = a;
			UpdatePopup();
		});
	}

	private void Update()
	{
		// Polling only matters for CostumeStage, whose stage data is re-fetched on each refresh.
		if (data == null || currentData == null || dungeonType != BattleManager.Type.CostumeStage || !Singleton<StatusManager>.HasInstance)
		{
			return;
		}

		if (rewardStatVersion != Singleton<StatusManager>.Instance.StatVersion)
		{
			UpdatePopup();
		}
	}

	public BattleManager.Type GetDungeonType()
	{
		if (data != null)
		{
			return data.info.Reference_Data;
		}
		else
		{
			return BattleManager.Type.Normal;
		}
	}

	public void SetData(DungeonList.Data data)
	{
		this.data = data;
		// Cached because UpdatePopup, Update and the click handlers branch on it.
		dungeonType = data.info.Reference_Data;

		dungeonItem.SetData(data);
		targetText.text = TextManager.Get(data.info.Dungeon_Target);

		// Exactly one section is shown for the three handled types.
		normalObj.SetActive(data.info.type == Chart.DungeonType.Normal);
		darkObj.SetActive(data.info.type == Chart.DungeonType.Dark);
		jobObj.SetActive(data.info.type == Chart.DungeonType.Job);

		List<StageSelectList.Data> stageDatas = Singleton<DataManager>.Instance.GetDungeonStageDatas(data.info.Reference_Data);
		stageList.UpdateList(stageDatas);

		if (data.info.Reference_Data == BattleManager.Type.GateStage)
		{
			currentIndex = Singleton<DataManager>.Instance.GetGateStageIdx();
		}
		else
		{
			currentIndex = Singleton<DataManager>.Instance.GetStageIdx(data.info.Reference_Data);
		}

		int maxIndex = Singleton<DataManager>.Instance.GetMaxStageIdx(data.info.Reference_Data);

		// Progress beyond the last stage selects the last one; for example, currentIndex 31 with
		// max 30 selects stage 30.
		if (currentIndex > maxIndex)
		{
			// If no stage matches, currentData stays null and the method returns before scrolling
			// or refreshing.
			currentData = stageDatas.SingleOrDefault(x => x.stage == maxIndex);
		}
		else
		{
			currentData = stageDatas.SingleOrDefault(x => x.stage == currentIndex);
		}

		if (currentData == null)
		{
			return;
		}

		int focusIdx = stageDatas.IndexOf(currentData);
		stageList.Focus(focusIdx);
		// Scroll position is focusIdx / (Count - 2); for example, index 3 of 8 stages gives 3/6 =
		// 0.5.
		float normalized = (float)(focusIdx) / (stageDatas.Count - 2);
		stageScroll.horizontalNormalizedPosition = normalized;

		UpdatePopup();
	}

	public override void UpdatePopup()
	{
		base.UpdatePopup();

		if (data == null || currentData == null)
		{
			return;
		}

		// Stage data is reloaded on each refresh. If the lookup fails, the method returns and
		// leaves the previous UI unchanged.
		if (dungeonType == BattleManager.Type.CostumeStage)
		{
			StageSelectList.Data dungeonStageData = Singleton<DataManager>.Instance.GetDungeonStageData(dungeonType, currentData.stage);
			if (dungeonStageData == null)
			{
				return;
			}
			currentData = dungeonStageData;
		}

		// Recorded before filling rewards so Update does not trigger the same refresh again.
		rewardStatVersion = Singleton<StatusManager>.HasInstance ? Singleton<StatusManager>.Instance.StatVersion : -1;

		switch (data.info.type)
		{
			case Chart.DungeonType.Normal:
				//던전
				normalRewardList.UpdateList(currentData.rewardDatas);

				// currentCostValue is recomputed from the entry cost type every time, so
				// ClickEnter sees the current ticket count.
				costType = Singleton<DataManager>.Instance.GetDungeonEnterCostType(data.info.Reference_Data);
				currentCostValue = 0;
				needTicketCostItem.Set(costType);
				currentCostValue = Singleton<DataManager>.Instance.GetCurrentCost(costType);

				break;
			case Chart.DungeonType.Dark:
				//게이트
				darkRewardList.UpdateList(currentData.rewardDatas);
				break;
			case Chart.DungeonType.Job:
				//직업
				jobRewardList.UpdateList(currentData.rewardDatas);
				break;
		}

		needBattleScoreText.text = currentData.battleScore.ToCurrencyString();

		switch (data.info.type)
		{
			case Chart.DungeonType.Normal:
				// With a ticket, or when no cost applies, Enter needs progress >= the selected
				// stage and Sweep needs progress strictly greater. With progress 5: stage 5 allows
				// only Enter, stage 4 allows both, and stage 6 allows neither.
				if (currentCostValue > 0 || costType == Chart.CostType.None)
				{
					if (currentIndex >= currentData.stage)
					{
						normalEnterButton.Enable();
					}
					else
					{
						normalEnterButton.Disable();
					}

					if (currentIndex > currentData.stage)
					{
						normalSweepButton.Enable();
					}
					else
					{
						normalSweepButton.Disable();
					}
				}
				else
				{
					normalEnterButton.Disable();
					normalSweepButton.Disable();
				}

				break;
			case Chart.DungeonType.Dark:
				// Sweep covers stages gateIndex through currentGateIdx-1; for example, 3 and 6
				// give stages 3 to 5. Enter works only on the stage equal to gateIndex, and stages
				// below it show the cleared check.
				int gateIndex = Singleton<DataManager>.Instance.GetGateStageIdx();
				int currentGateIdx = Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.GateStage);

				if (gateIndex < currentGateIdx)
				{
					darkSweepMessageText.text = string.Format(TextManager.Get("Dungeon/GateStage/Desc/All_Skip/Range"), gateIndex, currentGateIdx - 1);
					darkSweepButton.Enable();
				}
				else
				{
					darkSweepMessageText.text = TextManager.Get("Dungeon/GateStage/Desc/All_Skip/Impossible");
					darkSweepButton.Disable();
				}

				if (gateIndex == currentData.stage)
				{
					darkEnterButton.Enable();
				}
				else
				{
					darkEnterButton.Disable();
				}

				darkCheckObj.SetActive(gateIndex > currentData.stage);

				UpdateRemainTime();

				// Any earlier countdown is stopped so only one coroutine updates the timer.
				if (checkCoroutine != null)
				{
					StopCoroutine(checkCoroutine);
				}
				checkCoroutine = StartCoroutine(CheckRemainTime(Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextWeekUtc()));

				break;
			case Chart.DungeonType.Job:
				List<StatAbilityList.Data> jobStatDatas = new List<StatAbilityList.Data>();

				// Reward types and values are paired by array index from the chart row for the
				// selected stage.
				Chart.JobStageInfo jobInfo = Singleton<DataManager>.Instance.GetChart<Chart.JobStageTable>("JobStage").rows.SingleOrDefault(x => x.Idx == currentData.stage);
				for (int i = 0; i < jobInfo.Reward_Possesion_Type.Length; i++)
				{
					StatAbilityList.Data statData = new StatAbilityList.Data();
					statData.type = jobInfo.Reward_Possesion_Type[i];
					statData.value = jobInfo.Reward_Possesion_Value[i];

					jobStatDatas.Add(statData);
				}
				jobRewardStatList.UpdateList(jobStatDatas);

				if (Singleton<DataManager>.Instance.CanEnterJobStage(currentData.stage))
				{
					jobEnterButton.Enable();
				}
				else
				{
					jobEnterButton.Disable();
				}
				break;
		}
	}

	private void UpdateRemainTime()
	{
		// Non-live servers count down to the next UTC day; live counts down to the next UTC week.
		if (Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live)
		{
			darkRemainTime.text = Util.GetTimeDaySecString(Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextDayUtc());
		}
		else
		{
			darkRemainTime.text = Util.GetTimeDaySecString(Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextWeekUtc());
		}
	}

	public void ClickGateTooltip()
	{
		Singleton<PopupManager>.Instance.Open<PopupTip>((a) =>
		{
			a.SetData(TextManager.Get("Popup/ToolTip/Dungeon/GateStage/Title"),
				TextManager.Get("Popup /Tooltip/Dungeon/GateStage"));
		});
	}

	public void ClickPreset()
	{
		Singleton<PopupManager>.Instance.Open<PopupPreset>(a =>
		{
			a.SetType(dungeonType);
		});
	}

	/// <summary>
	/// Each dungeon type has its own gate before the battle starts: job stages must be enterable, a
	/// gate can be entered only at its current stage, and a Normal dungeon without tickets opens a
	/// claim popup instead.
	/// </summary>
	public void ClickEnter()
	{
		// 만약 직업 던전이라면 입장 제한 확인
		if (dungeonType == BattleManager.Type.JobStage)
		{
			if (currentData == null || !Singleton<DataManager>.Instance.CanEnterJobStage(currentData.stage))
			{
				return; // 입장 불가능하면 종료
			}
		}

		if (data.info.type == Chart.DungeonType.Dark)
		{
			if (Singleton<DataManager>.Instance.GetGateStageIdx() != currentData.stage)
			{
				Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/GateStage/ClearStage/1Week_1Time"));
				return;
			}
		}
		else if (data.info.type == Chart.DungeonType.Normal)
		{
			//던전
			if (costType != Chart.CostType.None && currentCostValue == 0 && Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal)
			{
				// Applies only when a cost is required, none is held, and a BattleManager exists
				// in Normal battle mode; the popup asks for one unit of the cost type.
				Singleton<PopupManager>.Instance.Open<PopupCostClaim>(x =>
				{
					x.SetData(costType, 1);
				});
				return;
			}
		}

		// The battle starts before this popup closes and the UI closes its popup stack.
		Singleton<BattleManager>.Instance.GoStage(dungeonType, currentData.stage);
		Close();
		Singleton<UIManager>.Instance.ClickClosePopup();
	}

	public void ClickSweep()
	{
		if (dungeonType == BattleManager.Type.GateStage)
		{
			// Clears every stage from the gate progress up to the current gate stage minus one,
			// collecting all rewards into one popup. SetData then reloads the popup, since
			// progress has moved.
			List<CostItem.Data> rewards = new List<CostItem.Data>();

            int gateIdx = Singleton<DataManager>.Instance.GetGateStageIdx();
            int currentGateIdx = Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.GateStage);
			for (int i = gateIdx; i < currentGateIdx; i++)
			{
				rewards.AddRange(Singleton<DataManager>.Instance.ClearDungeon(BattleManager.Type.GateStage, i));
			}

			Singleton<PopupManager>.Instance.Open<PopupReward>(x =>
			{
				x.SetData(rewards);
			});

			SetData(data);
		}
		else
		{
			// Other dungeons open the sweep popup for the last cleared stage in list order.
			List<StageSelectList.Data> stageDatas = Singleton<DataManager>.Instance.GetDungeonStageDatas(data.info.Reference_Data);
			Singleton<PopupManager>.Instance.Open<PopupDungeonSweep>(x =>
			{
				x.SetData(dungeonType, stageDatas.Where(a => a.isClear).Last());
			});
		}
	}

	/// <summary>
	/// Redraws the remaining time once a second from the clock while the object is active, then
	/// refreshes the popup.
	/// </summary>
	private IEnumerator CheckRemainTime(int remain)
	{
		while (gameObject.activeSelf)
		{
			yield return Singleton<ACManager>.Instance.wait1Sec;

			remain--;

			UpdateRemainTime();
		}

		UpdatePopup();
	}
}
