/*
 * Answers questions about the player's saved progress and changes it. Per-user tables come from
 * userDatas and static chart tables from chartDatas, both looked up by string keys; covered areas
 * are mission counters, guide and normal-stage progress, job-stat option presets and their gacha,
 * the player snapshot, the skill refund, server identification and small chart lookups. Option
 * slots, presets and the gacha reroll all depend on the number of open slots, which comes from
 * job-stage progress. FixSkillLevelRollback fills refundSkillMTL and refundSkillDatas, and
 * CheckRefundSkill pays them out and shows them, so it must run afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Runtime;
using System.Numerics;

public partial class DataManager : Singleton<DataManager>
{
	/// <summary>
	/// Returns the progress value for a mission type. For most types a positive id picks one item
	/// and a zero or negative id takes the highest value across all items. Yes/no missions return
	/// max when met and current otherwise, so callers pass the target and the stored progress.
	/// </summary>
	public double GetMissionCount(Chart.MissionType type, int id, double max, double current = 0) {
		switch (type) {
		case Chart.MissionType.Account_Level:return GetPlayerLevel();
		// Only id 10 can complete here, and only when IsRemoveAdvertise is true; any other id
		// keeps the stored value.
		case Chart.MissionType.Menu_Touch:return (id == 10 && IsRemoveAdvertise()) ? max : current;
		case Chart.MissionType.Main_Stage_Clear:return IsCleardNormalBossStage(id) ? max : current;
		case Chart.MissionType.Main_Stage_Open:return GetStageIdx(BattleManager.Type.Normal);
		case Chart.MissionType.StageMission_Clear:return GetStageMissionAllClearCount(id);
		case Chart.MissionType.BattleScore_Achievement:return Singleton<StatusManager>.Instance.BattleScore.Value;
		// The equipment kind is taken from the id itself, so an id of zero or less still selects a
		// list through GetEquipmentType before taking its highest level.
		case Chart.MissionType.Equipment_Level:return (id > 0)
				? GetEquipmentData(GetEquipmentType(id), id).level
				: GetEquipmentListDatas(GetEquipmentType(id)).Max(x => x.level);
		case Chart.MissionType.RewardBuff_Level:return GetRewardBuffList().Max(x => x.level);

		case Chart.MissionType.Equipment_Weapon_Level:return (id > 0)
				? GetEquipmentData(EquipmentList.Type.Weapon, id).level
				: GetEquipmentListDatas(EquipmentList.Type.Weapon).Max(x => x.level);
		case Chart.MissionType.Equipment_Core_Level:return (id > 0)
				? GetEquipmentData(EquipmentList.Type.Core, id).level
				: GetEquipmentListDatas(EquipmentList.Type.Core).Max(x => x.level);
		case Chart.MissionType.Equipment_Ring_Level:return (id > 0)
				? GetEquipmentData(EquipmentList.Type.Ring, id).level
				: GetEquipmentListDatas(EquipmentList.Type.Ring).Max(x => x.level);
		case Chart.MissionType.Equipment_Weapon_Limit_Level:return (id > 0)
				? GetEquipmentData(EquipmentList.Type.Weapon, id).limit
				: GetEquipmentListDatas(EquipmentList.Type.Weapon).Max(x => x.limit);
		case Chart.MissionType.Equipment_Core_Limit_Level:return (id > 0)
				? GetEquipmentData(EquipmentList.Type.Core, id).limit
				: GetEquipmentListDatas(EquipmentList.Type.Core).Max(x => x.limit);
		case Chart.MissionType.Equipment_Ring_Limit_Level:return (id > 0)
				? GetEquipmentData(EquipmentList.Type.Ring, id).limit
				: GetEquipmentListDatas(EquipmentList.Type.Ring).Max(x => x.limit);
		case Chart.MissionType.Dungeon_Any_Clear:
			// The empty dictionary is assigned back to the table so the Sum and Contains calls
			// below never run on null.
			var stageData = this.GetTable<User.StageData>("StageData");
			if (stageData.DungeonClearCount == null)
				stageData.DungeonClearCount = new Dictionary<BattleManager.Type, int>();
			
			// With id zero or less, the counts of every dungeon type are added: {A:3, B:2} gives
			// 5. Otherwise id is cast to BattleManager.Type, and a type with no entry counts as 0.
			return id <= 0 ? stageData.DungeonClearCount.Sum(x => x.Value)
						: (stageData.DungeonClearCount.Keys.Contains((BattleManager.Type)id)
							? stageData.DungeonClearCount[(BattleManager.Type)id] : 0);

		case Chart.MissionType.Equipment_Avatar_Level:return (id > 0) ? GetAvatarData(id).level : GetAvatarDatas().Select(x => x.level).Max();
		case Chart.MissionType.Equipment_Avatar_Limit_Level:return (id > 0) ? GetAvatarData(id).limit : GetAvatarDatas().Select(x => x.limit).Max();
		// Id 33 keeps the stored value; any other id reports the stage index minus one, so an
		// index of 5 yields 4.
		case Chart.MissionType.Dungeon_Clear:return (id == 33) ? current : GetStageIdx((BattleManager.Type)id) - 1;
		case Chart.MissionType.Growth_StatGrow_Level:return (id > 0) 
				? GetGrowthLevelupDatas().SingleOrDefault(x => x.id == id).level
				: GetGrowthLevelupDatas().Select(x => x.level).Max();
		case Chart.MissionType.Growth_High_Level:return (id > 0) 
				? GetGrowthHighDatas().SingleOrDefault(x => x.id == id).level
				: GetGrowthHighDatas().Select(x => x.level).Max();
		case Chart.MissionType.Growth_LevelStatGrow_Level:return (id > 0) 
				? GetGrowthUpgradeDatas().SingleOrDefault(x => x.id == id).level
				: GetGrowthUpgradeDatas().Select(x => x.level).Max();
		case Chart.MissionType.Equipment_Spirit_Level:return (id > 0)
				? spiritList.SingleOrDefault(x => x.id == id).level
				: spiritList.Select(x => x.level).Max();
		case Chart.MissionType.Skill_Level:return (id > 0)
				? GetSkillListDatas().SingleOrDefault(x => x.id == id).level
				: GetSkillListDatas().Select(x => x.level).Max();
		// The list is filtered to active skills before the id lookup, so the id of a passive skill
		// finds nothing here.
		case Chart.MissionType.Skill_Active_Level:return (id > 0)
				? GetSkillListDatas().Where(x => x.limitInfo.Skill_Type == Chart.SkillType.Active).SingleOrDefault(x => x.id == id).level
				: GetSkillListDatas().Where(x => x.limitInfo.Skill_Type == Chart.SkillType.Active).Select(x => x.level).Max();
		case Chart.MissionType.Skill_Passive_Level:return (id > 0)
				? GetSkillListDatas().Where(x => x.limitInfo.Skill_Type == Chart.SkillType.Passive).SingleOrDefault(x => x.id == id).level
				: GetSkillListDatas().Where(x => x.limitInfo.Skill_Type == Chart.SkillType.Passive).Select(x => x.level).Max();
		// Bonus entries are matched by their Skill_Property value cast to int, not by an id field.
		case Chart.MissionType.Skill_Bonus_Level:return (id > 0)
				? GetSkillBonusListData().SingleOrDefault(x => (int)x.info.Skill_Property == id).level
				: GetSkillBonusListData().Select(x => x.level).Max();
		}
		// Mission types without a case leave the caller's value unchanged.
		return current;
	}

	/// <summary>
	/// The guide counts as complete once the guide index is past the Sort_Index of the chart's last
	/// row. With no MissionData table it reports true. GetGuideIdx applies the review-mode
	/// override.
	/// </summary>
	public bool IsCompleteGuideMission() {
		if (userDatas.ContainsKey("MissionData")) {
			var mission = (Chart.GuideMissionTable)chartDatas["GuideMission"];
			return mission.rows.Last().Sort_Index < GetGuideIdx();
		} else return true;
	}

	/// <summary>
	/// Same test as above, but against the stored index, so review mode cannot mark the guide
	/// complete.
	/// </summary>
	public bool IsCompleteGuideMissionRaw() {
		if (userDatas.ContainsKey("MissionData")) {
			var mission = (Chart.GuideMissionTable)chartDatas["GuideMission"];
			return mission.rows.Last().Sort_Index < GetRawGuideIdx();
		} else return true;
	}

	public bool HasGuideCompletionBonusRaw() {
		if (!userDatas.ContainsKey("MissionData")) return true;
		// The threshold is the smaller of the legacy end index and the chart maximum: with 50 and
		// 80, a stored index of 51 or more passes.
		return Math.Min(LegacyGuideEndSortIndex, GetMaxGuideSortIndex()) < GetRawGuideIdx();
	}

	public int GetMinGuideSortIndex() {
		var mission = (Chart.GuideMissionTable)chartDatas["GuideMission"];
		return mission.rows.Select(x => x.Sort_Index).Min();
	}

	/// <summary>
	/// Returns 0 without MissionData. In review mode it returns one past the highest sort index, so
	/// every guide step reads as done.
	/// </summary>
	public int GetGuideIdx() {
		if (!userDatas.ContainsKey("MissionData")) return 0;
		if (AppReviewMode.IsEnabled) return GetMaxGuideSortIndex() + 1;
		return GetRawGuideIdx();
	}

	public int GetRawGuideIdx() {
		if (!userDatas.ContainsKey("MissionData")) return 0;
		return ((User.MissionData)userDatas["MissionData"]).GuideIdx;
	}

	/// <summary>
	/// Records the clear and then picks which normal stage to select next. Example: clearing 10 of
	/// 100 with stage 11 needing 5000 battle score selects 11 at a score of 6000 and 9 at 4000.
	/// Clearing the last stage always selects the one before it.
	/// </summary>
	public void ClearNormalBossStage(int stage) {
		var stageData = (User.StageData)userDatas["StageData"];
		stageData.ClearNormalBossStage(stage);

		var stageTable = this.GetChart<Chart.StageTable>("Stage");
		int max = stageTable.rows.Max(x => x.Idx);
		if (stage < max) {
			if (stageTable.rows.SingleOrDefault(x => x.Idx == stage + 1).Unlock_Battle_Score
				<= Singleton<StatusManager>.Instance.BattleScore.Value) {
				stageData.SelectNormalStage(stage + 1);
			} else {
				stageData.SelectNormalStage(stage - 1);
			}
		} else {
			stageData.SelectNormalStage(stage - 1);
		}

		Debug.Log("ClearNormalBossStage  "+stage);
		// The cleared stage is passed as the mission id, after the stage selection has changed.
		UpdateMissionCount(Chart.MissionType.Main_Stage_Clear, 1, stage, true);

		UpdateNormalStage(Singleton<StatusManager>.Instance.BattleScore.Value);
	}

	public bool IsCleardNormalBossStage(int stage) {
		var stageData = (User.StageData)userDatas["StageData"];
		return stageData.IsClearedStage(stage);
	}

	public int GetLastNormalStage() {
		var stageData = (User.StageData)userDatas["StageData"];
		return stageData.NormalStage;
	}
	
	public int CurrentOptionPreset() {
		var jobData = (User.GrowthOptionData)userDatas["JobData"];
		return jobData.PresetNumber;
	}

	/// <summary>
	/// Toggles the lock flag. idx is 1-based while the stored list is 0-based; the preset key must
	/// already exist.
	/// </summary>
	public void LockOption(int preset, int idx) {
		var jobData = (User.GrowthOptionData)userDatas["JobData"];
		jobData.Preset[preset][idx-1].isLock = !jobData.Preset[preset][idx - 1].isLock;
	}

	/// <summary>
	/// Gives how many option slots are open. At job stage 1 none are open; otherwise the value is
	/// the Unlock_Stat_Slot of the stage before the current one (current 4 reads row Idx 3). If
	/// that row is absent, the last row's value is used.
	/// </summary>
	public int GetCurrentOptionSlot() {
		int currentStage = GetStageIdx(BattleManager.Type.JobStage);
		if (currentStage == 1) {
			return 0;
		} else {
			var stageTable = (Chart.JobStageTable)chartDatas["JobStage"];
			var chartData = stageTable.rows.SingleOrDefault(x => x.Idx == currentStage-1);
			if (chartData == null) {
				return stageTable.rows.Last().Unlock_Stat_Slot;
			} else {
				return chartData.Unlock_Stat_Slot;
			}
		}
	}

	/// <summary>
	/// Slots are numbered from 1 and are closed when their number is above the open count.
	/// </summary>
	public bool IsCloseOptionSlot(int slot) {
		return slot > GetCurrentOptionSlot();
	}

	/// <summary>
	/// Returns the Idx of the first job-stage row, in table order, whose Unlock_Stat_Slot reaches
	/// the slot, or 0 if none does.
	/// </summary>
	public int NeedUnlockOptionSlot(int slot) {
		var stages = ((Chart.JobStageTable)chartDatas["JobStage"]).rows.Where(x => x.Unlock_Stat_Slot >= slot).ToArray();

		if (stages.Length > 0) {
			return stages.First().Idx;
		}
		return 0;
	}

	/// <summary>
	/// Builds new Data objects from the stored preset entries, numbered from 1 and flagged closed
	/// beyond the open count. A preset that does not exist yields an empty list.
	/// </summary>
	public List<GrowthOptionList.Data> GetOptionDatas(int preset) {
		var jobData = (User.GrowthOptionData)userDatas["JobData"];
		List<GrowthOptionList.Data> datas = new List<GrowthOptionList.Data>();
		int currentSlot = GetCurrentOptionSlot();

		if (jobData.Preset.ContainsKey(preset)) {
			for (int i = 1; i <= jobData.Preset[preset].Count; i++) {
				var tempData = new GrowthOptionList.Data(jobData.Preset[preset][i-1]);
				tempData.idx = i;
				tempData.isClose = i > currentSlot;
				datas.Add(tempData);
			}
		}

		return datas;
	}

	/// <summary>
	/// Rerolls every open, unlocked slot of the active preset and adds new entries for open slots
	/// not created yet. Slots past the open count are kept. The result is stored back into the
	/// preset, and the highest grade is reported to the mission counter as its id.
	/// </summary>
	public List<GrowthOptionList.Data> GachaOption() {
		List<GrowthOptionList.Data> datas = GetOptionDatas(CurrentOptionPreset());

		int currentSlot = GetCurrentOptionSlot();
		// The number of open, unlocked slots is counted once, before rerolling, and the same value
		// goes into every draw.
		int count = datas.Where(x => x.isLock == false && x.isClose == false).Count();
		for (int i = 0; i < currentSlot; i++) {
			if (datas.Count > i) {
				// 이미 만들어져있다면 초기화
				if (datas[i].isLock) continue;

				datas[i] = GachaOptionData(count);
			} else {
				// 만든 적 없으면 추가
				datas.Add(GachaOptionData(count));
			}

			// Fresh draws carry no position, so each slot gets its 1-based index here.
			datas[i].idx = i + 1;
		}

		var jobData = (User.GrowthOptionData)userDatas["JobData"];
		jobData.SetOption(CurrentOptionPreset(), datas);
		
		int grade = datas.Max(x=>x.grade);
		UpdateMissionCount(Chart.MissionType.Growth_JobStat_Change, 1, (int)grade, true);

		return datas;
	}

	/// <summary>
	/// Copies the current loadout into the shared PlayerData table: the active option preset,
	/// equipped weapon, core, spirit and ring with their levels and limits, skills, last normal
	/// stage, battle score, nickname and knight parts. The list-fetch calls at the top discard
	/// their results. The table is saved only when saveData is true.
	/// </summary>
	public void UpdatePlayerData(bool saveData) {
		GetEquipmentListDatas(EquipmentList.Type.Weapon);
		GetEquipmentListDatas(EquipmentList.Type.Core);
		GetEquipmentListDatas(EquipmentList.Type.Ring);
		GetCostumeListDatas(Chart.CostumeParts.Weapon, false);
		GetCostumeListDatas(Chart.CostumeParts.Head, false);
		GetCostumeListDatas(Chart.CostumeParts.Body, false);
		var playerData = (User.PlayerData)userDatas["PlayerData"];
		var jobData = (User.GrowthOptionData)userDatas["JobData"];

		playerData.SetOptionData(jobData.Preset[jobData.PresetNumber]);

		var weaponData = (User.EquipmentData)userDatas["WeaponData"];
		playerData.SetWeapon(weaponData.EquipmentId, weaponData.GetLevel(weaponData.EquipmentId), weaponData.GetLimit(weaponData.EquipmentId));
		var coreData = (User.EquipmentData)userDatas["CoreData"];
		playerData.SetCore(coreData.EquipmentId, coreData.GetLevel(coreData.EquipmentId), coreData.GetLimit(coreData.EquipmentId));
		var spiritData = (User.PetData)userDatas["FlameData"];
		playerData.SetSpirit(spiritData.EquipmentId, spiritData.GetLevel(spiritData.EquipmentId));
		var ringData = (User.EquipmentData)userDatas["RingData"];
		playerData.SetRing(ringData.EquipmentId, ringData.GetLevel(ringData.EquipmentId), ringData.GetLimit(ringData.EquipmentId));
		var skillData = (User.SkillData)userDatas["SkillData"];
		playerData.SetSkill(skillData.GetEquipmentDatas());

		playerData.Stage = GetLastNormalStage();
		playerData.BattleScore = Singleton<StatusManager>.Instance.BattleScore.Value;
		playerData.nickname = Singleton<BackendManager>.Instance.nickName;

		var knightPartsData = this.GetTable<User.KnightPartsData>("KnightPartsData");

		var helmetData = knightPartsData.GetEquipParts(Chart.KnightPartsType.Helmet);
		// An empty part slot is written as id 0 and level 0, so a part removed earlier does not
		// stay in the snapshot.
		if(helmetData != null)
			playerData.EquipKnightParts(helmetData.info.KnightPartsTable_Id, helmetData.level, Chart.KnightPartsType.Helmet);
		else
			playerData.EquipKnightParts(0, 0, Chart.KnightPartsType.Helmet);

		var armorData = knightPartsData.GetEquipParts(Chart.KnightPartsType.Armor);
		if(armorData != null)
			playerData.EquipKnightParts(armorData.info.KnightPartsTable_Id, armorData.level, Chart.KnightPartsType.Armor);
		else
			playerData.EquipKnightParts(0, 0, Chart.KnightPartsType.Armor);

		var guntletData = knightPartsData.GetEquipParts(Chart.KnightPartsType.Guntlet);
		if(guntletData != null)
			playerData.EquipKnightParts(guntletData.info.KnightPartsTable_Id, guntletData.level, Chart.KnightPartsType.Guntlet);
		else
			playerData.EquipKnightParts(0, 0, Chart.KnightPartsType.Guntlet);

		if(saveData)
			playerData.SaveData(true, true);
	}

	/// <summary>
	/// Same skill copy, but using the raid equipment set; this always saves.
	/// </summary>
	public void UpdateSkillPlayerData() {
		var playerData = (User.PlayerData)userDatas["PlayerData"];
		var skillData = (User.SkillData)userDatas["SkillData"];

		playerData.SetSkill(skillData.GetRaidEquipmentDatas());
		playerData.SaveData(true, true);
	}

	/// <summary>
	/// For each skill above level 1, adds the old-formula level-up price of levels 1 through
	/// level-1 to refundSkillMTL, so level 4 sums levels 1, 2 and 3. It also creates a SKILL cost
	/// item with the summed limit-count constants for every limit step. Then it calls
	/// SetLimitLevel(id, 0, 1) and saves the skill table.
	/// </summary>
	public void FixSkillLevelRollback() {
		Debug.Log("FixSkillLevelRollback");

		var skillListData = GetSkillListDatas();

		var skilldata = this.GetTable<User.SkillData>("SkillData");

		// Both totals are reset first, so running this again does not add to the earlier results.
		refundSkillMTL = 0;
		refundSkillDatas = new List<CostItem.Data>();

		for (int i = 0; i < skillListData.Count; i++) {
			var data = skillListData[i];

			if (data.level > 1) {
				for (int l = 1; l < data.level; l++) {
					refundSkillMTL += data.GetLevelupPriceFixPreVersion(l);
				}

				int useCount = 0;

				for (int c = 0; c < data.limitInfo.Limit; c++) {
					// Each constant key is built from the skill's grade and the 1-based limit
					// step, for steps 1 through the current Limit.
					useCount += (int)GetConstValue(string.Format(
						DataManager.SkillLimitCountFormat, 
						data.limitInfo.Grade, 
						c + 1));
				}

				var costData = new CostItem.Data();
				costData.type = CostItem.Type.SKILL;
				costData.typeId = data.id;
				costData.amount = useCount;

				skilldata.SetLimitLevel(data.id, 0, 1);
				refundSkillDatas.Add(costData);
			}
		}
		skilldata.SaveData(true, true);
	}

	/// <summary>
	/// Does nothing unless FixSkillLevelRollback left a positive total. It charges the SkillMTL
	/// amount and any skill items, and builds one notice with a line per refunded skill. The reward
	/// popup opens only from the notice's confirm callback.
	/// </summary>
	public void CheckRefundSkill() {
		if (refundSkillMTL > 0) {
			ChargeCost(Chart.CostType.SkillMTL, refundSkillMTL);

			string findMessage = string.Format(
				TextManager.Get("Popup/Skill/Upgrade/BalancePatch/Reset/Notice/Reward"),
				refundSkillMTL.ToCurrencyString());

			if (refundSkillDatas.Count > 0) {
				ChargeCost(refundSkillDatas);

				for (int i = 0; i < refundSkillDatas.Count; i++) {
					var skillData = GetSkillData(refundSkillDatas[i].typeId);

					findMessage += "\n" + string.Format(
						TextManager.Get("Popup/Skill/Upgrade/BalancePatch/Reset/Skill_Reward"), 
						TextManager.Get(skillData.limitInfo.Skill_Name), 
						refundSkillDatas[i].amount
					);
				}

			}

			// The SkillMTL amount is added to the list after the skill items are charged, so it
			// appears in the reward popup without being charged twice.
			var data = new CostItem.Data();
			data.type = CostItem.Type.COST;
			data.costType = Chart.CostType.SkillMTL;
			data.amount = refundSkillMTL;

			refundSkillDatas.Add(data);

			Singleton<PopupManager>.Instance.Message(
				findMessage, 
				false,
				(isConfirm) => {
				Singleton<PopupManager>.Instance.Open<PopupReward>((x) => {
					x.SetData(refundSkillDatas);
				});
			});

			var skilldata = this.GetTable<User.SkillData>("SkillData");

		}
	}

	/// <summary>
	/// Dev gives -2 and Test gives -1. Live gives the stored server number, or 0 before PlayerData
	/// exists; any other server type gives -3.
	/// </summary>
	public int CurrentServer() {
		switch (Singleton<GameManager>.Instance.serverType) {
		case GameManager.ServerType.Dev:return -2;
		case GameManager.ServerType.Test:return -1;
		case GameManager.ServerType.Live:;
			if (userDatas.ContainsKey("PlayerData")) {
				return ((User.PlayerData)userDatas["PlayerData"]).Server;
			} else {
				return 0;
			}
		}

		return -3;
	}

	public string CurrentServerName() {
		switch (Singleton<GameManager>.Instance.serverType) {
		case GameManager.ServerType.Dev:return "DEV";
		case GameManager.ServerType.Test:return "TEST";
		case GameManager.ServerType.Live:;

			if (userDatas.ContainsKey("PlayerData")) {
				// Falls back to "NONE" when the backend has no entry for the stored server number.
				return Singleton<BackendManager>.Instance.GetServerInfo(((User.PlayerData)userDatas["PlayerData"]).Server)?.serverName ?? "NONE";
			} else {
				return "NONE";
			}
		}

		return "NONE";
	}
	/// <summary>
	/// Draws a number from 0 to 99999 and treats Possesion_Percent times 1000 as each row's weight
	/// on that scale. Rows are walked from last to first, and the weight is subtracted until the
	/// remainder is below a row's weight. Example: last row 0.5 gives 500; a draw of 300 picks it,
	/// while 800 moves on with 300. If nothing is hit, row 0 is used. openSlot is raised to at
	/// least 1.
	/// </summary>
	public GrowthOptionList.Data GachaOptionData(int openSlot) {
		int rand = UnityEngine.Random.Range(0, 100000);

		var possessionDatas = (Chart.GrowthOptionTable)chartDatas["JobPossesionGacha"];

		for (int i = possessionDatas.rows.Length - 1; i >= 0; i--) {
			int percent = Mathf.FloorToInt(possessionDatas.rows[i].Possesion_Percent * 1000.0f);

			if (rand < percent) {
				return new GrowthOptionList.Data(possessionDatas.rows[i], openSlot > 1 ? openSlot : 1) {
					stat = possessionDatas.rows[i].PossesionList
				};
			} else {
				rand = rand - percent;
			}
		}

		return new GrowthOptionList.Data(possessionDatas.rows[0], openSlot > 1 ? openSlot : 1) {
			stat = possessionDatas.rows[0].PossesionList
		};
	}

	/// <summary>
	/// The choice is remembered per battle type only during Normal battles, but it always becomes
	/// the active preset and the battle score is recalculated.
	/// </summary>
	public void ChangeOptionPreset(int preset) {
		var jobData = (User.GrowthOptionData)userDatas["JobData"];
		if (Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal) {
			jobData.SetPresetNum(Singleton<BattleManager>.Instance.type, preset);
		}
		jobData.PresetNumber = preset;
		Singleton<StatusManager>.Instance.UpdateBattleScore();
	}

	/// <summary>
	/// Restores the preset remembered for the battle type, then refreshes the growth popup and the
	/// battle score.
	/// </summary>
	public void ChangeOptionPreset(BattleManager.Type type) {
		var jobData = (User.GrowthOptionData)userDatas["JobData"];
		jobData.PresetNumber = jobData.GetPresetNum(type);

		Singleton<UIManager>.Instance.RefreshPopup<MainPopupGrowth>();
		Singleton<StatusManager>.Instance.UpdateBattleScore();
	}

	/// <summary>
	/// Maps a coin id to its CostType and returns None when no row matches; SingleOrDefault throws
	/// if more than one row matches.
	/// </summary>
	public Chart.CostType GetCostType(int id) {
		var data = ((Chart.CoinTable)chartDatas["Coin"]).rows.SingleOrDefault(x => x.CoinTable_Id == id);
		if (data != null) {
			return data.CoinTable_Title;
		}
		return Chart.CostType.None;
	}

	/// <summary>
	/// Without a PeriodicData table, a notice counts as not rewarded and adding one does nothing.
	/// </summary>
	public bool IsRewardedNotice(string inDate) {
		var data = this.GetTable<User.PeriodData>("PeriodicData");
		if (data == null) return false;
		return data.IsRewardedNotice(inDate);
	}

	public void AddRewardNotice(string inDate) {
		var data = this.GetTable<User.PeriodData>("PeriodicData");
		if (data == null) return;
		data.AddRewardNotice(inDate);
	}

	/// <summary>
	/// Returns grade 0 for a cost type that has no coin row.
	/// </summary>
	public int GetCostGrade(Chart.CostType type) {
		var data = ((Chart.CoinTable)chartDatas["Coin"]).rows.SingleOrDefault(x => x.CoinTable_Title == type);
		if(data != null) {
			return data.Grade;
		}
		return 0;
	}

	/// <summary>
	/// Finds the pass whose ShopTable_Id list contains the shop id and asks the overload for its
	/// type and category; if no pass does, the answer is false.
	/// </summary>
	public bool IsUnlockPass(int shopId) {
		var passInfo = ((Chart.PassInfoTable)chartDatas["PassInfo"]).rows.SingleOrDefault(x => x.ShopTable_Id.Contains(shopId));

		if(passInfo != null) {
			return IsUnlockPass(passInfo.Pass_Type, passInfo.Category);
		}

		return false;
	}
}
