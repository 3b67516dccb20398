/*
 * Handles the player's currencies, growth stats, runes and equipment on top of the chart tables in
 * `chartDatas` and the save tables in `userDatas`. Rewards come in through the `ChargeCost`
 * overloads, which route each item by its kind to the right user table and then refresh missions,
 * popups or UI alert badges. Spending goes through `HasCost` and `UseCost`, which act on
 * `CoinData`. A combat reward batch, opened with `BeginCombatRewardBatch` and closed with
 * `EndCombatRewardBatch`, combines alert refreshes and coin saves; each Begin should be paired
 * with one End. The growth upgrade lookups share a cache that is rebuilt only when the chart or
 * user arrays are replaced.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Events;
using UnityEngine.UI;
using User;
using Crow;

public partial class DataManager : Singleton<DataManager>
{
	/// <summary>
	/// Builds two cached arrays for the growth chart rows. `growthUpgradeUserSlot` maps each chart
	/// row to its index in the user Id array, or -1 when the user has no entry.
	/// `growthUpgradeOrder` holds the chart row indices in display order. The cache is keyed on
	/// array identity, so changing elements inside the same arrays does not trigger a rebuild.
	/// </summary>
	void EnsureGrowthUpgradeCache(
		Chart.GrowthUpgradeInfo[] rows,
		int[] userIds)
	{
		// Reference comparison: if both arrays are the same objects as last time, the cached slots
		// and order are still valid.
		if (growthUpgradeCacheRows == rows
			&& growthUpgradeCacheIds == userIds)
		{
			return;
		}

		growthUpgradeCacheRows = rows;
		growthUpgradeCacheIds = userIds;
		growthUpgradeUserSlot = new int[rows.Length];
		growthUpgradeOrder = new int[rows.Length];

		for (int i = 0; i < rows.Length; i++)
		{
			// `IndexOf` returns -1 for ids missing from the user data; callers skip those rows.
			growthUpgradeUserSlot[i] =
				System.Array.IndexOf(
					userIds,
					rows[i].LevelStatGrow_Id);
			growthUpgradeOrder[i] = i;
		}

		// `Array.Sort` is not stable, so ties on `Sort_Index` fall back to the original row index.
		// Example: `Sort_Index` [2,1,2] gives order [1,0,2].
		System.Array.Sort(
			growthUpgradeOrder,
			(a, b) =>
			{
				int sortOrder =
					rows[a].Sort_Index.CompareTo(
						rows[b].Sort_Index);
				return sortOrder != 0
					? sortOrder
					: a.CompareTo(b);
			});
	}

	/// <summary>
	/// Returns true as soon as any matched growth row is below its stage-dependent level cap and
	/// the player can afford its price. The cap comes from `Max_Stat_Level_Step`, indexed by the
	/// job stage.
	/// </summary>
	public bool HasAvailableGrowthUpgrade()
	{
		Chart.GrowthUpgradeTable chart =
			(Chart.GrowthUpgradeTable)chartDatas["LevelStatGrow"];
		User.GrowthUpgradeData user =
			(User.GrowthUpgradeData)userDatas[
				"GrowthLevelData"];
		EnsureGrowthUpgradeCache(chart.rows, user.Id);

		// One is subtracted from the stage index to index `Max_Stat_Level_Step`. Stages past the
		// array's end reuse its last entry. Example: steps [10,20,30] with stage 5 gives index 4,
		// which is out of range, so the cap is 30.
		int stageIndex =
			GetStageIdx(BattleManager.Type.JobStage) - 1;
		for (int i = 0; i < chart.rows.Length; i++)
		{
			Chart.GrowthUpgradeInfo row = chart.rows[i];
			int slot = growthUpgradeUserSlot[i];
			// Chart rows with no matching user entry have no level to compare, so they are
			// skipped.
			if (slot < 0)
			{
				continue;
			}

			int[] maxSteps = row.Max_Stat_Level_Step;
			int maxLevel = stageIndex < maxSteps.Length
				? maxSteps[stageIndex]
				: maxSteps[maxSteps.Length - 1];

			if (user.Level[slot] < maxLevel
				&& HasCost(row.StatGrow_Price_Type,
					row.StatGrow_Price_Value))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Returns one entry per matched growth row in cached `Sort_Index` order, pairing the chart row
	/// with the player's current level. Rows the user data lacks are left out, so the list can be
	/// shorter than the chart.
	/// </summary>
	public List<GrowthUpgradeList.Data> GetGrowthUpgradeDatas()
	{
		Chart.GrowthUpgradeTable chart = (Chart.GrowthUpgradeTable)chartDatas["LevelStatGrow"];
		User.GrowthUpgradeData user = (User.GrowthUpgradeData)userDatas["GrowthLevelData"];
		EnsureGrowthUpgradeCache(
			chart.rows,
			user.Id);

		var datas = new List<GrowthUpgradeList.Data>(
			growthUpgradeOrder.Length);
		for (int i = 0; i < growthUpgradeOrder.Length; i++)
		{
			int chartIndex = growthUpgradeOrder[i];
			int slot = growthUpgradeUserSlot[chartIndex];
			if (slot < 0)
			{
				continue;
			}

			var data = new GrowthUpgradeList.Data();
			data.info = chart.rows[chartIndex];
			data.id = chart.rows[chartIndex].LevelStatGrow_Id;
			data.level = user.Level[slot];
			datas.Add(data);
		}
		return datas;
	}

	/// <summary>
	/// Applies the level-up to the user data first, so the mission update on the next line reports
	/// the new absolute level. It then finds the chart row whose `Passive_Skill` matches, to get
	/// the id the missions are keyed by.
	/// </summary>
	public void GrowthUpgradeLevelup(Chart.Stat stat, int count)
	{
		User.GrowthUpgradeData user = (User.GrowthUpgradeData)userDatas["GrowthLevelData"];
		user.Levelup(stat, count);
		// `SingleOrDefault` throws if more than one row shares the same `Passive_Skill`.
		var find = (
				from x
				in ((Chart.GrowthUpgradeTable)chartDatas["LevelStatGrow"]).rows
				where x.Passive_Skill == stat
				select x
			).SingleOrDefault();

		// The first mission gets the stat's current total level. The second gets the number of
		// levels just added, with the trailing true flag.
		UpdateMissionCount(Chart.MissionType.Growth_LevelStatGrow_Level, user.GetLevel(find.LevelStatGrow_Id), find.LevelStatGrow_Id);
		UpdateMissionCount(Chart.MissionType.Growth_LevelStatGrow_Level_Count, count, find.LevelStatGrow_Id, true);
	}

	public int[] GetGrowthRuneIds()
	{
		Chart.GrowthRuneTable chart = (Chart.GrowthRuneTable)chartDatas["Treasure"];
		int[] ids = new int[chart.rows.Length];
		for(int i = 0; i < chart.rows.Length; i++)
		{
			ids[i] = chart.rows[i].TreasureTable_Id;
		}
		return ids;
	}

	/// <summary>
	/// `Array.Find` returns the default element when no row matches the stat.
	/// </summary>
	public int GetGrowthRuneId(Chart.Stat stat)
	{
		Chart.GrowthRuneTable chart = (Chart.GrowthRuneTable)chartDatas["Treasure"];
		return System.Array.Find(chart.rows, x => x.Passive_Skill == stat).TreasureTable_Id;
	}

	/// <summary>
	/// Joins each Treasure chart row with the user's count and level, found by matching
	/// `TreasureTable_Id` in `user.Id`. `data.idx` records the chart position, not the user-array
	/// position.
	/// </summary>
	public List<GrowthRuneList.Data> GetGrowthRuneDatas()
	{
		Chart.GrowthRuneTable chart = (Chart.GrowthRuneTable)chartDatas["Treasure"];
		User.GrowthRuneData user = (User.GrowthRuneData)userDatas["TreasureData"];
		List<GrowthRuneList.Data> datas = new List<GrowthRuneList.Data>();
		for(int i = 0; i < chart.rows.Length; i++)
		{
			var data = new GrowthRuneList.Data();
			data.info = chart.rows[i];
			data.id = chart.rows[i].TreasureTable_Id;
			int idx = System.Array.IndexOf(user.Id, chart.rows[i].TreasureTable_Id);
			data.count = user.Count[idx];
			data.level = user.Level[idx];
			data.idx = i;
			datas.Add(data);
		}
		return datas;
	}

	public void GrowthRuneLevelup(int id)
	{
		User.GrowthRuneData user = (User.GrowthRuneData)userDatas["TreasureData"];
		user.Levelup(id);
		UpdateMissionCount(Chart.MissionType.Growth_Treasure_Level, user.GetLevel(id), id);
		UpdateMissionCount(Chart.MissionType.Growth_Treasure_Level_Count, 1, id, true);
	}

	/// <summary>
	/// Rolls against the entry's current success rate. Only a successful roll changes the level and
	/// updates the missions; both outcomes show a popup message. No cost is deducted in this
	/// method.
	/// </summary>
	public void GrowthRuneLevelup(GrowthRuneList.Data data)
	{
		User.GrowthRuneData user = (User.GrowthRuneData)userDatas["TreasureData"];
		if(Rand.Percent(data.GetCurrentRate()))
		{
			user.Levelup(data.id);
			UpdateMissionCount(Chart.MissionType.Growth_Treasure_Level, user.GetLevel(data.id), data.id);
			UpdateMissionCount(Chart.MissionType.Growth_Treasure_Level_Count, 1, data.id, true);
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Growth/Treasure/Level_Success"));
		}
		else
		{
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Growth/Treasure/Level_Fail"));
		}
	}

	/// <summary>
	/// Looks up the `PossesionList` row for a stat and returns its id. `SingleOrDefault` throws on
	/// duplicate matches.
	/// </summary>
	public int GetStatIdInTable(Chart.Stat stat)
	{
		return (
				from x 
				in ((Chart.PossesionListTable)chartDatas["PossesionList"]).rows
				where x.PossesionList == stat 
				select x
			).SingleOrDefault().PossesionList_Id;
	}
	
	/// <summary>
	/// Returns the configured starting amount for a currency, or 0 when the Coin chart has no row
	/// for it.
	/// </summary>
	public double GetDefaultCostValue(Chart.CostType type)
	{
		var find = (
			from x
			in ((Chart.CoinTable)chartDatas["Coin"]).rows
			where x.CoinTable_Title == type
			select x
		).SingleOrDefault();
		if(find != null)
		{
			return find.Default_Setting_Coin;
		}

		return 0;
	}
	
	/// <summary>
	/// Server-owned types read the guild ticket balance, or return 0 if it cannot be read. Other
	/// types return 0 until `CoinData` is loaded. Rune currencies are read from `TreasureData`
	/// counts, and everything else is read from `CoinData`.
	/// </summary>
	public double GetCurrentCost(Chart.CostType costType)
	{
		if (Chart.IsServerOwnedCostType(costType))
		{
			long ticket;
			return Crow.Guild.GuildTicketCurrency.TryGetBalance(out ticket)
				? ticket
				: 0L;
		}

		if (userDatas.ContainsKey("CoinData") == false)
		{
			return 0;
		}

		switch (costType)
		{
			case Chart.CostType.Treasure_Res_Image_10100: return GetRuneCount(10100);
			case Chart.CostType.Treasure_Res_Image_10200: return GetRuneCount(10200);
			case Chart.CostType.Treasure_Res_Image_10300: return GetRuneCount(10300);
			case Chart.CostType.Treasure_Res_Image_10400: return GetRuneCount(10400);
			case Chart.CostType.Treasure_Res_Image_10500: return GetRuneCount(10500);
			case Chart.CostType.Treasure_Res_Image_10600: return GetRuneCount(10600);
			case Chart.CostType.Treasure_Res_Image_10700: return GetRuneCount(10700);
			case Chart.CostType.Treasure_Res_Image_10800: return GetRuneCount(10800);
			case Chart.CostType.Treasure_Res_Image_10900: return GetRuneCount(10900);
			case Chart.CostType.Treasure_Res_Image_11000: return GetRuneCount(11000);
			case Chart.CostType.Treasure_Res_Image_11100: return GetRuneCount(11100);
			case Chart.CostType.Treasure_Res_Image_11200: return GetRuneCount(11200);
			case Chart.CostType.Treasure_Res_Image_11300: return GetRuneCount(11300);
			case Chart.CostType.Treasure_Res_Image_11400: return GetRuneCount(11400);
			case Chart.CostType.Treasure_Res_Image_11500: return GetRuneCount(11500);
			case Chart.CostType.Treasure_Res_Image_11600: return GetRuneCount(11600);
			default: return ((User.CoinData)userDatas["CoinData"]).GetValue(costType);
		}
	}
	
	/// <summary>
	/// Adds `val` of a currency straight to `CoinData` and requests the alert badges linked to that
	/// currency. Server-owned types are not stored locally, so they are ignored.
	/// </summary>
	public void ChargeCost(Chart.CostType costType, double val)
	{
		if (Chart.IsServerOwnedCostType(costType))
		{
			return;
		}

		((User.CoinData)userDatas["CoinData"]).Charge(costType, val);

		if(costType == Chart.CostType.Gold || costType == Chart.CostType.LevelPoint)
		{
			RequestAlert(PendingAlert.Growth);
		}

		if(costType == Chart.CostType.FlameMTL)
		{
			RequestAlert(PendingAlert.Equip);
		}

		if(costType == Chart.CostType.AvatarStageTicket ||
			costType == Chart.CostType.CoinStageTicket ||
			costType == Chart.CostType.CostumeStageTicket ||
			costType == Chart.CostType.DefenseStageTicket ||
			costType == Chart.CostType.EquipmentStageTicket ||
			costType == Chart.CostType.FactoryStageTicket ||
			costType == Chart.CostType.SkillStageTicket ||
			costType == Chart.CostType.TreasureStageTicket)
		{
			RequestAlert(PendingAlert.Dungeon);
		}
	}

	/// <summary>
	/// Charges each item in order through the single-item overload; the `List` overload below does
	/// the same.
	/// </summary>
	public void ChargeCost(CostItem.Data[] data)
	{
		for(int i = 0; i < data.Length; i++)
		{
			ChargeCost(data[i]);
		}
	}

	/// <summary>
	/// Batches can nest: the depth counts open `BeginCombatRewardBatch` calls not yet closed.
	/// </summary>
	bool IsInCombatRewardBatch => combatRewardBatchDepth > 0;

	/// <summary>
	/// With no `UIManager` the request is dropped, not queued. Outside a batch the badge is
	/// refreshed at once. Inside a batch the flags are OR-ed together and at most one flush
	/// coroutine runs, so many rewards in one fight cause a single refresh per alert kind.
	/// </summary>
	void RequestAlert(PendingAlert alert)
	{
		if (!Singleton<UIManager>.HasInstance)
		{
			return;
		}

		if (!IsInCombatRewardBatch)
		{
			RenderAlert(alert);
			return;
		}

		pendingAlerts |= alert;
		if (pendingAlertFlush == null)
		{
			pendingAlertFlush =
				StartCoroutine(PendingAlertFlushCoroutine());
		}
	}

	/// <summary>
	/// Waits 0.25 s of unscaled time, so pausing or slowing `timeScale` does not delay the flush.
	/// The handle is cleared before flushing, so a request made during or after the flush starts a
	/// new coroutine.
	/// </summary>
	IEnumerator PendingAlertFlushCoroutine()
	{
		const float quantum = 0.25f;
		float due = Time.unscaledTime + quantum;
		while (Time.unscaledTime < due)
		{
			yield return null;
		}

		pendingAlertFlush = null;
		FlushPendingAlerts();
	}

	/// <summary>
	/// Copies the flags and clears them before rendering, so any alert requested while rendering is
	/// queued for a later flush and not lost.
	/// </summary>
	public void FlushPendingAlerts()
	{
		if (pendingAlerts == PendingAlert.None)
		{
			return;
		}

		PendingAlert alerts = pendingAlerts;
		pendingAlerts = PendingAlert.None;
		RenderAlert(alerts);
	}

	/// <summary>
	/// Each flag is tested on its own, so a combined value such as `Growth | Dungeon` refreshes
	/// both badges in one call.
	/// </summary>
	void RenderAlert(PendingAlert alerts)
	{
		if (!Singleton<UIManager>.HasInstance)
		{
			return;
		}

		if ((alerts & PendingAlert.Growth) != PendingAlert.None)
		{
			Singleton<UIManager>.Instance.UpdateAlertGrowth();
		}

		if ((alerts & PendingAlert.Equip) != PendingAlert.None)
		{
			Singleton<UIManager>.Instance.UpdateAlertEquip();
		}

		if ((alerts & PendingAlert.Dungeon) != PendingAlert.None)
		{
			Singleton<UIManager>.Instance.UpdateAlertDungeon();
		}
	}

	/// <summary>
	/// Raises the nesting depth and opens a `CoinData` save batch with the combat coalescing
	/// policy. This must be matched by `EndCombatRewardBatch`.
	/// </summary>
	public void BeginCombatRewardBatch()
	{
		combatRewardBatchDepth++;
		this.GetTable<User.CoinData>("CoinData")
			.BeginChargeSaveBatch(
				User.CoinData.ChargeSavePolicy
				.CombatCoalesced);
	}

	/// <summary>
	/// Decreases the depth but never below zero, and always closes one `CoinData` save batch.
	/// Pending alerts are not flushed here; the running coroutine flushes them.
	/// </summary>
	public void EndCombatRewardBatch()
	{
		using var endRewardBatch = PerfMarkers.EndRewardBatch.Auto();

		if (combatRewardBatchDepth > 0)
		{
			combatRewardBatchDepth--;
		}

		this.GetTable<User.CoinData>("CoinData")
			.EndChargeSaveBatch();
	}

	public void ChargeCost(List<CostItem.Data> data)
	{
		for (int i = 0; i < data.Count; i++)
		{
			ChargeCost(data[i]);
		}
	}

	/// <summary>
	/// Depends on the enum's declared order: any value between `EventCoin_1..5`, `EventCoin_6..16`
	/// or `EventCoin_17..50` counts, and values outside those ranges do not.
	/// </summary>
	static bool IsEventRewardCoin(Chart.CostType costType)
	{
		return (costType >= Chart.CostType.EventCoin_1 &&
				costType <= Chart.CostType.EventCoin_5) ||
			   (costType >= Chart.CostType.EventCoin_6 &&
				costType <= Chart.CostType.EventCoin_16) ||
			   (costType >= Chart.CostType.EventCoin_17 &&
				costType <= Chart.CostType.EventCoin_50);
	}

	/// <summary>
	/// Main reward entry point: routes one `CostItem` by its type to the matching user table and
	/// refreshes whatever depends on it.
	/// </summary>
	public void ChargeCost(CostItem.Data data)
	{
		// Server-owned currencies are checked before the switch, so they never reach `CoinData`.
		if (data != null &&
			data.type == CostItem.Type.COST &&
			Chart.IsServerOwnedCostType(data.costType))
		{
			return;
		}

		using var chargeCost = PerfMarkers.ChargeCost.Auto();

		switch (data.type)
		{
			case CostItem.Type.COST:
				switch (data.costType)
				{
					// `ArenaResetTicket` rewards are accepted but not stored.
					case Chart.CostType.ArenaResetTicket:
						break;
					case Chart.CostType.Exp:
						((User.PlayerData)userDatas["PlayerData"]).ChargeExp(data.amount);
						// Recomputes the level after each Exp charge, so a large amount can raise
						// the level more than once.
						UpdatePlayerLevel();
						break;
					case Chart.CostType.Treasure_Res_Image_10100:	ChargeRune(10100, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_10200:	ChargeRune(10200, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_10300:	ChargeRune(10300, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_10400:	ChargeRune(10400, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_10500:	ChargeRune(10500, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_10600:	ChargeRune(10600, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_10700:	ChargeRune(10700, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_10800:	ChargeRune(10800, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_10900:	ChargeRune(10900, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_11000:	ChargeRune(11000, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_11100:	ChargeRune(11100, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_11200:	ChargeRune(11200, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_11300:	ChargeRune(11300, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_11400:	ChargeRune(11400, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_11500:	ChargeRune(11500, data.amount); break;
					case Chart.CostType.Treasure_Res_Image_11600:	ChargeRune(11600, data.amount); break;
					default:
						{
							((User.CoinData)userDatas["CoinData"]).Charge(data.costType, data.amount);

							// 골드가 업데이트될 때는 성장 현황에 대한 느낌표를 갱신
							if(data.costType == Chart.CostType.Gold || data.costType == Chart.CostType.LevelPoint)
							{
								RequestAlert(PendingAlert.Growth);
							}

							// 플레임석이 업데이트될 때는 장비 강화에 대한 느낌표를 갱신
							if(data.costType == Chart.CostType.FlameMTL)
							{
								RequestAlert(PendingAlert.Equip);
							}

							// 던전 소탕권이 업데이트될 때는 던전에 대한 느낌표를 갱신
							if(data.costType == Chart.CostType.AvatarStageTicket ||
								data.costType == Chart.CostType.CoinStageTicket ||
								data.costType == Chart.CostType.CostumeStageTicket ||
								data.costType == Chart.CostType.DefenseStageTicket ||
								data.costType == Chart.CostType.EquipmentStageTicket ||
								data.costType == Chart.CostType.FactoryStageTicket ||
								data.costType == Chart.CostType.SkillStageTicket ||
								data.costType == Chart.CostType.TreasureStageTicket)
							{
								RequestAlert(PendingAlert.Dungeon);
							}

							// 이벤트 보상 재화인 경우 PopupEvent 카운트도 갱신
							if(IsEventRewardCoin(data.costType))
							{
								var eventInfoChart = this.GetChart<Chart.EventInfoTable>("EventInfo");
								foreach(var row in eventInfoChart.rows)
								{
									// Each active Reward-type event whose reward currency matches
									// gets the same amount added as points. The `PopupEvent` is
									// refreshed for each matching event.
									if(row.Type == Chart.EventType.Reward && row.IsCurrentDate() && row.Event_Id > 0 &&
										data.costType == GetEventRewardCostType(row.Event_Id))
									{
										var eventData = this.GetTable<User.EventData>(GetEventTableName(row.Event_Id));
										eventData?.ChargePoint(data.amount);
										Singleton<PopupManager>.Instance.UpdatePopup<PopupEvent>();
									}
								}
							}
						}
						break;
				}
				break;

			case CostItem.Type.EQUIPMENT:
				// The equipment kind is inferred from which list contains the id. An id in none of
				// them charges nothing but still refreshes the equip badge.
				EquipmentList.Type equipType = GetEquipmentType(data.typeId);
				switch (equipType)
				{
					case EquipmentList.Type.Weapon:
						this.GetTable<User.EquipmentData>("WeaponData").Charge(data.typeId, data.amount);
						UpdateEquipmentData(equipType, data.typeId);
						break;
					case EquipmentList.Type.Core:
						this.GetTable<User.EquipmentData>("CoreData").Charge(data.typeId, data.amount);
						UpdateEquipmentData(equipType, data.typeId);
						break;
					case EquipmentList.Type.Ring:
						this.GetTable<User.EquipmentData>("RingData").Charge(data.typeId, data.amount);
						UpdateEquipmentData(equipType, data.typeId);
						break;
				}

				if (Singleton<UIManager>.HasInstance)
				{
					Singleton<UIManager>.Instance.UpdateAlertEquip();
				}
				break;

			case CostItem.Type.SKILL:
				((User.SkillData)userDatas["SkillData"]).Charge(data.typeId, data.amount);
				UpdateSkillData(data.typeId);

				if (Singleton<UIManager>.HasInstance)
				{
					Singleton<UIManager>.Instance.UpdateAlertSkill();
				}
				break;

			case CostItem.Type.COSTUME:
				this.GetTable<User.EquipmentData>("CostumeData").Charge(data.typeId, data.amount);
				// Costumes are recorded twice: in the persisted `CostumeData` table and in the
				// in-memory costume entry.
				GetCostumeData(data.typeId).Charge(data.amount);

				if (Singleton<UIManager>.HasInstance)
				{
					Singleton<UIManager>.Instance.UpdateAlertEquip();
				}
				break;

			case CostItem.Type.STAT:
				// Only timed buffs are applied. The buff expires `duration` seconds after the
				// `ACManager` clock time, and a duration of 0 or less does nothing.
				if(data.duration > 0)
				{
					AddBuffStat((Chart.Stat)data.typeId, Singleton<ACManager>.Instance.dateTime.AddSeconds(data.duration), data.amount, Chart.ContentsCategory.SurpriseBox);
				}
				break;

			case CostItem.Type.GACHA_RATE_UP:
				// The amount is not used here; the rate-up remaining time is only recalculated.
				UpdateGachaRateUpRemainTime();
				break;
			
			case CostItem.Type.KNIGHTPARTS:
				switch (data.costType)
				{
					case Chart.CostType.RandomParts1:
						// The amount is cast to int, so fractional amounts are truncated.
						this.GetTable<User.KnightPartsData>("KnightPartsData").Charge(Chart.KnightPartsType.Helmet, (int)data.amount);
						break;
					case Chart.CostType.RandomParts2:
						this.GetTable<User.KnightPartsData>("KnightPartsData").Charge(Chart.KnightPartsType.Armor, (int)data.amount);
						break;
					case Chart.CostType.RandomParts3:
						this.GetTable<User.KnightPartsData>("KnightPartsData").Charge(Chart.KnightPartsType.Guntlet, (int)data.amount);
						break;
				}
				break;

			case CostItem.Type.REMOVE_ADVERTISE:
				this.GetTable<User.PeriodData>("PeriodicData").AddFreeAdvertiseTime((int)data.amount);
				if(Singleton<UIManager>.HasInstance)
				{
					Singleton<UIManager>.Instance.CheckAutoSurprise();
					Singleton<UIManager>.Instance.UpdateFreeAdvertiseRemainTime();
				}
				break;
		}
	}

	/// <summary>
	/// Returns the box's default reward (index 0), replaced by one weighted pick from
	/// `Reward_Percent`. Returns null, and logs an error, when the box is missing or has no
	/// rewards.
	/// </summary>
	public CostItem.Data GetRandomBox(int id)
	{
		var chart = this.GetChart<Chart.RandomBoxTable>("RandomBox");
		var info = chart?.rows?.SingleOrDefault(x => x.RandomBoxTable_Id == id);
		if (info == null || info.Reward_Id == null || info.Reward_Id.Length == 0)
		{
			Debug.LogError($"[DataManager] RandomBox {id} is missing or empty in the chart.");
			return null;
		}

		var data = new CostItem.Data();
		switch (info.Reward_Type)
		{
			case Chart.GachaType.Weapon:
			case Chart.GachaType.Core:
			case Chart.GachaType.Ring:
				data.type = CostItem.Type.EQUIPMENT;
				break;
			case Chart.GachaType.Skill:
				data.type = CostItem.Type.SKILL;
				break;
			case Chart.GachaType.Costume:
				data.type = CostItem.Type.COSTUME;
				break;
			case Chart.GachaType.None:
				data.type = CostItem.Type.COST;
				break;
		}

		if (info != null)
		{
			if(data.type == CostItem.Type.COST)
			{
				data.costType = Singleton<DataManager>.Instance.GetCostType(info.Reward_Id[0]);
			}
			else
			{
				data.typeId = info.Reward_Id[0];
			}
			data.amount = info.Reward_Value[0];

			// `rand` is drawn from 0..99999 and each percent is scaled by 1000, so percents sum to
			// 100. Example: [70,30] and rand 75000: the first check fails, rand becomes 5000, and
			// the second entry is picked. If the percents sum to less than 100, the remaining
			// share keeps the index-0 reward.
			int rand = Random.Range(0, 100000);
			for(int i = 0; i < info.Reward_Percent.Length; i++)
			{
				int prob = Mathf.FloorToInt(info.Reward_Percent[i] * 1000f);
				if(rand < prob)
				{
					if(data.type == CostItem.Type.COST)
					{
						data.costType = GetCostType(info.Reward_Id[i]);
					}
					else
					{
						data.typeId = info.Reward_Id[i];
					}
					data.amount = info.Reward_Value[i];
					break;
				}
				rand -= prob;
			}
		}
		return data;
	}
	
	public bool HasCost(Chart.CostType costType, double val)
	{
		return ((User.CoinData)userDatas["CoinData"]).Has(costType, val);
	}

	public bool HasCost(CostItem.Data costData)
	{
		return ((User.CoinData)userDatas["CoinData"]).Has(costData.costType, costData.amount);
	}

	/// <summary>
	/// Writes only to `CoinUseData`; the `CoinData` balance is not changed here.
	/// </summary>
	public void RecordUseCost(Chart.CostType costType, double val)
	{
		var costUseData = this.GetTable<User.CoinUseData>("CoinUseData");
		costUseData.Use(costType, val);
	}

	/// <summary>
	/// Tries to spend from `CoinData`. When that fails during a Normal battle, it opens the
	/// currency purchase popup preset with the missing type and amount. The result is returned
	/// either way.
	/// </summary>
	public bool UseCost(Chart.CostType costType, double val)
	{
		bool success = ((User.CoinData)userDatas["CoinData"]).Use(costType, val);

		// Cost가 부족하면 코인 구매 창을 띄움
		if (!success && Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal)
		{
			Singleton<PopupManager>.Instance.Open<PopupCostClaim>((UnityAction<PopupCostClaim>)(x =>
			{
				x.SetData(costType, val);
			}));
		}

		return success;
	}

	public bool UseCost(CostItem.Data data)
	{
		return UseCost(data.costType, data.amount);
	}
	
	/// <summary>
	/// Returns null until `CoinData` has been loaded into `userDatas`.
	/// </summary>
	public User.CoinData GetCurrentCoinData()
	{
		if (((Dictionary<string, UserData>)userDatas).ContainsKey("CoinData"))
		{
			return (User.CoinData)userDatas["CoinData"];
		}
		else
		{
			return null;
		}
	}

	public void ChargeRune(int id, double count)
	{
		((User.GrowthRuneData)userDatas["TreasureData"]).ChargeCount(id, count);
	}

	public double GetRuneCount(int id)
	{
		return ((User.GrowthRuneData)userDatas["TreasureData"]).GetRuneCount(id);
	}

	/// <summary>
	/// Builds the enum name from the id, for example 10300 → `Treasure_Res_Image_10300`.
	/// </summary>
	public Chart.CostType GetCostTypeFromRuneId(int id)
	{
		return Util.EnumParse<Chart.CostType>("Treasure_Res_Image_" + id.ToString());
	}
	
	public bool UseRune(int id, double val)
	{
		return ((User.GrowthRuneData)userDatas["TreasureData"]).UseRune(id, val);
	}

	public Chart.EnemyInfo GetEnemyInfo(int id)
	{
		return ((Chart.EnemyTable)chartDatas["Enemy"]).GetEnemyInfo(id);
	}

	/// <summary>
	/// Level 0 in the user table means the item has not been obtained yet. Ids of unknown kind
	/// return false.
	/// </summary>
	public bool IsFirstGetEquipment(int id)
	{
		EquipmentList.Type type = GetEquipmentType(id);
		switch (type)
		{
			case EquipmentList.Type.Weapon:
				return this.GetTable<User.EquipmentData>("WeaponData").GetLevel(id) == 0;
			case EquipmentList.Type.Core:
				return this.GetTable<User.EquipmentData>("CoreData").GetLevel(id) == 0;
			case EquipmentList.Type.Ring:
				return this.GetTable<User.EquipmentData>("RingData").GetLevel(id) == 0;
		}
		return false;
	}

	/// <summary>
	/// Sums a stat across owned items (level not 0). `hasStat`, `limitStat` and `setStat` always
	/// count; `equipStat` counts only while the item is equipped. Example: an owned, unequipped
	/// item with hasStat 5 and equipStat 3 adds 5.
	/// </summary>
	double GetEquipmentStat(List<EquipmentList.Data> equipmentList,  Chart.Stat stat)
	{
		double ret = 0;
		for(int i = 0; i < equipmentList.Count; i++)
		{
			EquipmentList.Data eq = equipmentList[i];
			if (eq.level != 0)
			{
				for(int j = 0; j < eq.hasStat.Count; j++)
				{
					if (eq.hasStat[j].type == stat)
					{
						ret += eq.hasStat[j].value;
					}
				}
				for(int j = 0; j < eq.limitStat.Count; j++)
				{
					if (eq.limitStat[j].type == stat)
					{
						ret += eq.limitStat[j].value;
					}
				}
				if (eq.isEquip)
				{
					if (eq.equipStat.type == stat)
					{
						ret += eq.equipStat.value;
					}
				}
				for(int j = 0; j < eq.setStat.Count; j++)
				{
					if (eq.setStat[j].type == stat)
					{
						ret += eq.setStat[j].value;
					}
				}
			}
		}
		return ret;
	}

	public double GetEquipmentStat(Chart.Stat stat)
	{
		return GetEquipmentStat(weaponList, stat) + GetEquipmentStat(coreList, stat) + GetEquipmentStat(ringList, stat);
	}

	/// <summary>
	/// Adds up `Limit` over items of one grade whose tier is within the inclusive range. Example:
	/// grade 3, tiers 1..2 count tiers 1 and 2 only. Unknown types return 0.
	/// </summary>
	public int GetEquipmentLimitCount(EquipmentList.Type type, int grade, int tierMin, int tierMax)
	{
		List<EquipmentList.Data> equipmentList;
		switch (type)
		{
			case EquipmentList.Type.Weapon:
				equipmentList = weaponList;
				break;

			case EquipmentList.Type.Core:
				equipmentList = coreList;
				break;

			case EquipmentList.Type.Ring:
				equipmentList = ringList;
				break;

			default:
				return 0;
		}

		int ret = 0;
		for(int i = 0; i < equipmentList.Count; i++)
		{
			EquipmentList.Data eq = equipmentList[i];
			if (eq.limitInfo.Grade == grade && eq.limitInfo.Tier >= tierMin && eq.limitInfo.Tier <= tierMax)
			{
				ret += eq.limitInfo.Limit;
			}
		}

		return ret;
	}

	/// <summary>
	/// Checks weapons, then cores, then rings, so if an id appears in several lists the first match
	/// wins. Returns `None` when no list has it.
	/// </summary>
	public EquipmentList.Type GetEquipmentType(int id)
	{
		if(weaponList.Exists(x => x.id == id))
		{
			return EquipmentList.Type.Weapon;
		}

		if(coreList.Exists(x => x.id == id))
		{
			return EquipmentList.Type.Core;
		}

		if(ringList.Exists(x => x.id == id))
		{
			return EquipmentList.Type.Ring;
		}

		return EquipmentList.Type.None;
	}

	
    public int[] GetWeaponIds()
	{
		// `Distinct` drops repeated ids and keeps the first-seen order; the other id getters below
		// work the same way.
		return (
				from x
				in ((Chart.WeaponTable)chartDatas["Weapon"]).rows
				select x.WeaponTable_Id
			).Distinct().ToArray();
	}

	public int[] GetCoreIds()
	{
		return (
				from x
				in ((Chart.CoreTable)chartDatas["Core"]).rows
				select x.CoreTable_Id
			).Distinct().ToArray();
	}

	public int[] GetRingIds()
	{
		return (
				from x
				in ((Chart.RingTable)chartDatas["Ring"]).rows
				select x.RingTable_Id
			).Distinct().ToArray();
	}

	public int[] GetCostumeIds()
	{
		return (
				from x
				in this.GetChart<Chart.CostumeTable>("Costume").rows
				select x.CostumeTable_Id
			).Distinct().ToArray();
	}

	public int[] GetSkillIds()
	{
		return (
				from x
				in ((Chart.SkillTable)chartDatas["Skill"]).rows
				select x.Skill_Id
			).Distinct().ToArray();
	}
	
	/// <summary>
	/// Returns the shared cached list itself, not a copy. A populated list is sorted in place each
	/// call. An empty list is built by `UpdateEquipmentData` for every chart id and returned
	/// unsorted that first time. Types other than the three equipment kinds return null.
	/// </summary>
	public List<EquipmentList.Data> GetEquipmentListDatas(EquipmentList.Type type)
	{
		switch (type)
		{
			case EquipmentList.Type.Weapon:
				if(weaponList != null && weaponList.Count > 0)
				{
					SortEquipmentList(weaponList);
					return weaponList;
				}
				else
				{
					int[] ids = GetWeaponIds();
					for(int i = 0; i < ids.Length; i++)
					{
						UpdateEquipmentData(type, ids[i]);
					}
					return weaponList;
				}

			case EquipmentList.Type.Core:
				if(coreList != null && coreList.Count > 0)
				{
					SortEquipmentList(coreList);
					return coreList;
				}
				else
				{
					int[] ids = GetCoreIds();
					for(int i = 0; i < ids.Length; i++)
					{
						UpdateEquipmentData(type, ids[i]);
					}
					return coreList;
				}

			case EquipmentList.Type.Ring:
				if(ringList != null && ringList.Count > 0)
				{
					SortEquipmentList(ringList);
					return ringList;
				}
				else
				{
					int[] ids = GetRingIds();
					for(int i = 0; i < ids.Length; i++)
					{
						UpdateEquipmentData(type, ids[i]);
					}
					return ringList;
				}
		}
		return null;
	}
}
