/*
 * Handles equipment composition, the cached skill and skill-bonus lists, weighted skill production
 * rolls, and stage data for normal and dungeon stages with their per-stage missions. Three caches
 * are shared across these methods: skillList, skillBonusList and normalStageDatas. Each is built
 * lazily by its Get method and then patched in place by the Update, Complete and Receive methods.
 * FillCurrentSkillDatas, GetSkillData and UpdateSkillData read skillList directly, so they expect
 * it to exist already, as GetSkillListDatas leaves it. Stage mission progress is written to the
 * StageJudgmentData table first and then mirrored into the cached normal stage entries.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using Spine.Unity;
using DG.Tweening;
using UnityEngine.Networking;

using UniRx;
using UnityEngine.Purchasing;
using AppleAuth;
using Firebase;
using Firebase.Analytics;
using Firebase.Auth;
using Firebase.Functions;
using Firebase.Messaging;
using Firebase.Database;
using System.Numerics;

public partial class DataManager : Singleton<DataManager>
{
	/// <summary>
	/// Turns equipmentComposeCount × count copies of data.id into count copies of the next item for
	/// its type, grade and tier. For example, if equipmentComposeCount were 4 and count 3, then 12
	/// of the source are used and 3 of the target are granted. Returns a cost descriptor for the
	/// granted item, or null when there is no target item or the Use call fails.
	/// </summary>
	public CostItem.Data ComposeEquipment(EquipmentList.Data data, double count)
	{
		var costCount = equipmentComposeCount;
		User.EquipmentData userDatas = null;
		switch(data.type)
		{
			case EquipmentList.Type.Weapon:
				userDatas = GetTable<User.EquipmentData>("WeaponData");
				break;
			case EquipmentList.Type.Core:
				userDatas = GetTable<User.EquipmentData>("CoreData");
				break;
			case EquipmentList.Type.Ring:
				userDatas = GetTable<User.EquipmentData>("RingData");
				break;
		}

		// A non-positive id means there is no composition target, and the method returns before
		// anything is consumed.
		int getId = GetComposeEquipmentId(data.type, data.limitInfo.Grade, data.limitInfo.Tier);
		if (getId <= 0)
		{
			Singleton<PopupManager>.Instance.SimpleMessage("no weapon");
			return null;
		}

		// Use's result gates every later step: when it returns false, nothing is charged, no views
		// are refreshed and null is returned.
		if (userDatas.Use(data.id, costCount * count))
		{
			// The level is read before Charge, so the first-acquisition log fires only when the
			// target was not owned before this composition.
			if (userDatas.GetLevel(getId) == 0)
			{
				Singleton<FirebaseManager>.Instance.FirstGetEquipment(1, getId, (int)1);
			}

			userDatas.Charge(getId, count);
			// Both the consumed source and the granted target are refreshed, because both counts
			// changed.
			UpdateEquipmentData(data.type, data.id);
			UpdateEquipmentData(data.type, getId);

			var costData = new CostItem.Data();
			costData.type = CostItem.Type.EQUIPMENT;
			costData.typeId = getId;
			costData.amount = count;

			UpdateMissionCount(Chart.MissionType.Equipment_Combine_Count, count, (int)data.type, true);
			
			return costData;
		}

		return null;
	}
	/// <summary>
	/// Sorts in place. Items equal on both type and grade keep no defined order, because List.Sort
	/// is not stable.
	/// </summary>
	private void SortEquipmentList(List<EquipmentList.Data> datas)
	{
		datas.Sort((l, r) =>
		{
			// Sorts by type descending, then by grade descending within a type.
			int result = r.type.CompareTo(l.type);
			if (result == 0)
			{
				result = r.limitInfo.Grade.CompareTo(l.limitInfo.Grade);
			}
			return result;
		});
	}

	/// <summary>
	/// Builds the skill cache once from GetSkillIds, and each UpdateSkillData call appends one
	/// entry. A null or empty cache counts as unbuilt, so an empty result triggers a rebuild on the
	/// next call.
	/// </summary>
	public List<SkillList.Data> GetSkillListDatas()
	{
		if (skillList != null && skillList.Count > 0)
			return skillList;

		skillList = new List<SkillList.Data>();

		var ids = GetSkillIds();
		for (int i = 0; i < ids.Length; i++)
		{
			UpdateSkillData(ids[i]);
		}

		return skillList;
	}

	public List<SkillList.Data> GetCurrentSkillDatas(int idx)
	{
		// The capacity of 6 only preallocates space; the list holds as many entries as the preset
		// has ids.
		var results = new List<SkillList.Data>(6);
		FillCurrentSkillDatas(idx, results);
		return results;
	}

	/// <summary>
	/// Clears results, then adds one entry per id in the preset, in preset order. An id not found
	/// in skillList gets a blank SkillList.Data. The entries found are the cached objects
	/// themselves, so setting idx overwrites their slot number in the shared cache.
	/// </summary>
	public void FillCurrentSkillDatas(int idx, List<SkillList.Data> results)
	{
		results.Clear();
		var ids = GetTable<User.SkillData>("SkillData").GetCurrentSkillSet(idx);
		for (int i = 0; i < ids.Count; i++)
		{
			SkillList.Data skillData = null;
			for (int k = 0; k < skillList.Count; k++)
			{
				if (skillList[k].id == ids[i])
				{
					skillData = skillList[k];
					break;
				}
			}

			if (skillData == null)
			{
				skillData = new SkillList.Data();
			}

			skillData.idx = i;
			results.Add(skillData);
		}
	}

	public List<SkillList.Data> GetCurrentSkillDatas()
	{
		// With no BattleManager instance, the Normal preset is used.
		if (!Singleton<BattleManager>.HasInstance)
		{
			return GetCurrentSkillDatas(BattleManager.Type.Normal);
		}

		return GetCurrentSkillDatas(Singleton<BattleManager>.Instance.type);
	}

	public List<SkillList.Data> GetCurrentSkillDatas(BattleManager.Type type)
	{
		return GetCurrentSkillDatas(GetTable<User.SkillData>("SkillData").GetPresetNum(type));
	}

	public void FillCurrentSkillDatas(BattleManager.Type type, List<SkillList.Data> results)
	{
		FillCurrentSkillDatas(GetTable<User.SkillData>("SkillData").GetPresetNum(type), results);
	}

	/// <summary>
	/// Always returns exactly six entries. Slots past the end of Skills, or holding an id of 0 or
	/// less, become blank SkillList.Data.
	/// </summary>
	public List<SkillList.Data> GetSkillDatasByPlayerData(User.PlayerData playerData)
	{
		List<SkillList.Data> result = new List<SkillList.Data>();

		for (int i = 0; i < 6; i++)
		{
			if (playerData.Skills.Length > i && playerData.Skills[i].id > 0)
			{
				var infoData = this.FindSkillInfo(playerData.Skills[i].id, playerData.Skills[i].limit);
				result.Add(new SkillList.Data(infoData, null, (int)playerData.Skills[i].level, (double)1, 1, 4, null));
			}
			else
			{
				result.Add(new SkillList.Data());
			}
		}

		return result;
	}

	/// <summary>
	/// Looks up the limit-0 chart row. It returns empty when there is no row, no name key, or when
	/// TextManager returns the key itself unchanged.
	/// </summary>
	public string GetSkillName(int skillId)
	{
		var info = this.FindSkillInfo(skillId, 0);
		if (info == null || string.IsNullOrEmpty(info.Skill_Name))
		{
			return string.Empty;
		}

		var name = TextManager.Get(info.Skill_Name);
		if(name != info.Skill_Name)
        {
			return name;
        }

		return string.Empty;
	}

	/// <summary>
	/// Refreshes one skill's cache entry from the user table and the Skill chart. It finds the
	/// highest Limit among the chart rows for the id, clamps the stored limit to that value and
	/// saves the clamped value, then loads the current row and the next-limit row. It replaces the
	/// existing cache entry, or appends one if there is none. For example, rows with limits 0, 1
	/// and 2 and a stored limit of 3 give a limit of 2, which is saved back, and a null nextInfo.
	/// </summary>
	public SkillList.Data UpdateSkillData(int id)
	{
		User.SkillData userDatas = (User.SkillData)this.userDatas["SkillData"];

		var idx = Array.IndexOf(userDatas.Id, id);
		var infos = GetChart<Chart.SkillTable>("Skill").rows;
		var currentLimit = userDatas.GetLimit(id);
		var maxLimit = int.MinValue;
		for (int i = 0; i < infos.Length; i++)
		{
			if (infos[i].Skill_Id != id) continue;
			if (infos[i].Limit <= maxLimit) continue;

			maxLimit = infos[i].Limit;
		}

		// No chart rows for the id means the skill cannot be built, so this throws.
		if (maxLimit == int.MinValue)
			throw new InvalidOperationException("Sequence contains no elements");
			
		if (currentLimit > maxLimit)
		{
			currentLimit = maxLimit;
			userDatas.SetLimit(id, maxLimit);
		}
			
		var info = FindSkillInfo(id, currentLimit) ?? throw new InvalidOperationException($"Missing skill chart row: skill={id}, limit={currentLimit}");
		// At the maximum limit there is no next row. Below it, the next row must exist or this
		// throws.
		var nextInfo = currentLimit >= maxLimit ? null : (FindSkillInfo(id, currentLimit + 1) ?? throw new InvalidOperationException($"Missing skill chart row: skill={id}, limit={currentLimit + 1}"));
		// The constant key is built from the current grade and the next limit value.
		var count = (int)GetConstValue(string.Format(SkillLimitCountFormat, info.Grade, info.Limit + 1));

		var loadIdx = -1;
		for (int i = 0; i < skillList.Count; i++)
		{
			if (skillList[i].id == id)
			{
				loadIdx = i;
				break;
			}
		}

		// The returned object is the same reference stored in skillList, so later edits to it show
		// in the cache.
		var newData = new SkillList.Data(info, nextInfo, userDatas.Level[idx], userDatas.Count[idx], (double)count, maxLimit, userDatas.Potential[id]);
		if (loadIdx >= 0)
		{
			skillList[loadIdx] = newData;
			return skillList[loadIdx];
		}

		skillList.Add(newData);
		return skillList[skillList.Count - 1];
	}

	public SkillList.Data GetSkillData(int id)
	{
		// Returns null when the id is absent. SingleOrDefault throws if skillList holds the same
		// id twice.
		return skillList.SingleOrDefault(x => x.id == id);
	}

	public Chart.Stat GetPotentialStat(int skillId)
	{
		// First throws when the SkillPotential chart has no row for the skill.
		return GetChart<Chart.SkillPotentialTable>("SkillPotential").rows.First(x => x.Skill_Id == skillId).Potential_Passive_Skill_Type;
	}

	public List<SkillBonusList.Data> GetSkillBonusListData()
	{
		if (skillBonusList != null && skillBonusList.Count > 0)
			return skillBonusList;

		skillBonusList = new List<SkillBonusList.Data>();

		// Builds one entry each for the attribute values 1, 2 and 3.
		for (int i = 1; i < 4; i++)
		{
			var attribute = (Chart.SkillAttribute)i;
			UpdateSkillBonusData(attribute);
		}

		// Sorts by level descending, with ties broken by attribute name. UpdateSkillBonusData
		// re-sorts only by level.
		skillBonusList.Sort((l, r) => 
			{
				var result = r.level.CompareTo(l.level);
				if(result == 0)
                {
					result = string.Compare(l.info.Skill_Property.ToString(), r.info.Skill_Property.ToString());
                }
				return result;
			});
		return skillBonusList;
	}

	/// <summary>
	/// Rebuilds the bonus entry for one attribute from the PeriodicData user entry and the
	/// SkillBonus chart row. Any old entry for that attribute is removed, so there is at most one
	/// entry per attribute. The periodic skill bonus data is created first if it is missing.
	/// skillBonusList must already be non-null.
	/// </summary>
	public SkillBonusList.Data UpdateSkillBonusData(Chart.SkillAttribute attribute)
	{
		Chart.SkillBonusTable table = (Chart.SkillBonusTable)this.chartDatas["SkillBonus"];
		User.PeriodData periodData = (User.PeriodData)this.userDatas["PeriodicData"];
		if (periodData.SkillBonus == null)
		{
			periodData.CreateSkillBonus();
		}

		var newData = new SkillBonusList.Data();
		var userSkillBonus = periodData.SkillBonus.SingleOrDefault(x => x.attribute == attribute);
		newData.info = table.rows.SingleOrDefault(x => x.Skill_Property == attribute);
		newData.id = newData.info.SkillBonusTable_Id;
		newData.exp.Value = userSkillBonus.exp;
		newData.level = userSkillBonus.level;

		if (skillBonusList.Exists(x => x.info.Skill_Property == attribute))
		{
			var data = skillBonusList.SingleOrDefault(x => x.info.Skill_Property == attribute);
			skillBonusList.Remove(data);
		}

		skillBonusList.Add(newData);
		// Re-sorts by level only, which leaves the order of equal levels unspecified.
		skillBonusList.Sort((l, r) => r.level.CompareTo(l.level));

		return newData;
	}

	public Chart.SkillBonusInfo[] GetSkillBonusInfos()
	{
		return ((Chart.SkillBonusTable)chartDatas["SkillBonus"]).rows;
	}

	/// <summary>
	/// Sums Increase_Per_BonusLevel × level over the bonus entries whose Passive_Skill matches. For
	/// example, an increase of 0.5 at level 4 contributes 2.0. Reading the list builds the cache if
	/// needed.
	/// </summary>
	public double GetSkillBonusStat(Chart.Stat stat)
	{
		var datas = GetSkillBonusListData();
		double value = 0;
        for (int i = 0; i < datas.Count; i++)
        {
			var data = datas[i];
			if (data.info.Passive_Skill == stat)
			{
				value += (data.info.Increase_Per_BonusLevel * (double)data.level);
			}
		}
		return value;
	}

	/// <summary>
	/// Totals the levels of cached skills with this attribute. A skill not yet in skillList adds
	/// nothing.
	/// </summary>
	public int GetAllSkillLevelCount(Chart.SkillAttribute attribute)
	{
		int level = 0;
		for (int i = 0; i < skillList.Count; i++)
		{
			if (skillList[i].limitInfo.Skill_Property == attribute)
			{
				level += skillList[i].level;
			}
		}
		return level;
	}

	/// <summary>
	/// Builds a fresh list on every call, with idx set to the chart row position.
	/// </summary>
	public List<SkillProduceList.Data> GetSkillProduceListData()
	{
		var list = new List<SkillProduceList.Data>();
		var floorInfos = ((Chart.SkillProduceTable)this.chartDatas["SkillProduce"]);
		for (int i = 0; i < floorInfos.rows.Length; i++)
		{
			var data = new SkillProduceList.Data(floorInfos.rows[i]);
			data.idx = i;
			list.Add(data);
		}

		return list;
	}

	/// <summary>
	/// Rolls one skill id from the produce table and returns it as a single-skill cost descriptor.
	/// It grants nothing itself. It returns null when the table is empty or when the rolled skill
	/// is not in skillList.
	/// </summary>
	public CostItem.Data ProduceSkill(SkillProduceList.Data data)
	{
		var rewardList = data?.info?.SkillProduce_List;
		if (rewardList == null || rewardList.Length == 0)
		{
			return null;
		}

		var rewardId = rewardList[0];
		var percentList = data.info.SkillProduce_Percent;
		// A single reward, or no percent list, skips the roll and uses the first reward.
		if (rewardList.Length > 1 && percentList != null && percentList.Length > 0)
		{
			// This is a weighted pick. Each weight is subtracted in turn until the roll falls
			// below one. For example, with weights 70, 20 and 10 and a roll of 85, 85 is not below
			// 70, which leaves 15, and 15 is below 20, so the second reward is chosen. A roll past
			// the sum of the weights keeps the last reward set just above.
			var rand = UnityEngine.Random.Range(0f, 100f);
			// Only as many rewards as there are weights take part in the roll.
			var count = Mathf.Min(rewardList.Length, percentList.Length);
			rewardId = rewardList[count - 1];
			for (int i = 0; i < count; i++)
			{
				if (rand < percentList[i])
				{
					rewardId = rewardList[i];
					break;
				}

				rand -= percentList[i];
			}
		}

		if (GetSkillData(rewardId) == null)
		{
			return null;
		}

		return new CostItem.Data() { type = CostItem.Type.SKILL, typeId = rewardId, amount = 1 };
	}

	public int GetPlayerStageBonus()
	{
		var userDatas = GetTable<User.PlayerData>("PlayerData");
		return userDatas.StageBonus;
	}

	/// <summary>
	/// The order matters: the battle score and the mission count are refreshed only after the level
	/// has risen, so both see the new level.
	/// </summary>
	public void LevelupStageBonus()
	{
		var userDatas = GetTable<User.PlayerData>("PlayerData");
		userDatas.LevelupStageBonus();
		Singleton<StatusManager>.Instance.UpdateBattleScore();
		UpdateMissionCount(Chart.MissionType.StageBonus_Level, userDatas.StageBonus);

		Singleton<FirebaseManager>.Instance.Log("log_map_bonus"
											, new FirebaseManager.LogParam("map_lv", userDatas.StageBonus.ToString()));
		Singleton<UIManager>.Instance.UpdateAlertStageSelect();
	}

	/// <summary>
	/// Types other than Normal, JobStage and EquipmentStage look up a chart keyed by the enum name.
	/// </summary>
	public Chart.StageInfo GetStageData(BattleManager.Type type, int stage)
	{
		switch(type)
		{
			case BattleManager.Type.Normal:
				return FindStageInfo(stage);
			case BattleManager.Type.JobStage:
				return ((Chart.JobStageTable)chartDatas["JobStage"]).GetStageInfo(stage);
			case BattleManager.Type.EquipmentStage:
				return ((Chart.EquipmentStageTable)chartDatas["EquipmentStage"]).GetStageInfo(stage);
			default:
				return ((Chart.StageTable)chartDatas[type.ToString()]).GetStageInfo(stage);
		}
	}

	/// <summary>
	/// Returns 0 when no StageData is loaded. Normal uses the reached stage, and other types use
	/// the per-dungeon progress.
	/// </summary>
	public int GetStageIdx(BattleManager.Type type)
	{
		if (userDatas.ContainsKey("StageData"))
		{
			if (type == BattleManager.Type.Normal)
			{
				return ((User.StageData)userDatas["StageData"]).NormalStage;
			}

			return ((User.StageData)userDatas["StageData"]).GetDungeonStage(type);
		}

		return 0;
	}

	/// <summary>
	/// Returns the selected normal stage, not the highest reached one, and defaults to 1 when there
	/// is no StageData.
	/// </summary>
	public int GetNormalStageIdx()
    {
		if (userDatas.ContainsKey("StageData"))
		{
			return ((User.StageData)userDatas["StageData"]).SelectedNormalStage;
		}
		return 1;
	}

	/// <summary>
	/// Each case takes the Idx of the last row in chart order. Unlisted types give 0.
	/// </summary>
	public int GetMaxStageIdx(BattleManager.Type type)
	{
		switch(type)
        {
			case BattleManager.Type.AvatarStage:
				return GetChart<Chart.StageTable>("AvatarStage").rows.Last().Idx;
			case BattleManager.Type.CoinStage:
				return GetChart<Chart.StageTable>("CoinStage").rows.Last().Idx;
			case BattleManager.Type.DefenseStage:
				return GetChart<Chart.StageTable>("DefenseStage").rows.Last().Idx;
			case BattleManager.Type.EquipmentStage:
				return GetChart<Chart.EquipmentStageTable>("EquipmentStage").rows.Last().Idx;
			case BattleManager.Type.CostumeStage:
				return GetChart<Chart.StageTable>("CostumeStage").rows.Last().Idx;
			case BattleManager.Type.JobStage:
				return GetChart<Chart.JobStageTable>("JobStage").rows.Last().Idx;
			case BattleManager.Type.SkillStage:
				return GetChart<Chart.StageTable>("SkillStage").rows.Last().Idx;
			case BattleManager.Type.TreasureStage:
				return GetChart<Chart.StageTable>("TreasureStage").rows.Last().Idx;
			case BattleManager.Type.GateStage:
				return GetChart<Chart.StageTable>("GateStage").rows.Last().Idx;
			case BattleManager.Type.Normal:
				return GetChart<Chart.StageTable>("Stage").rows.Last().Idx;
			default:
				return 0;
		}
	}

	public int GetGateStageIdx()
	{
		return ((User.StageData)userDatas["StageData"]).GetGateStageIdx();
	}

	/// <summary>
	/// Makes one mission per battle step of the stage, with idx counted from 1. The step arrays are
	/// read at the same positions as BattleCalculator_Step_Enemy_Count.
	/// </summary>
	public List<StageMissionList.Data> GetStageMissionDatas(int stage)
	{
		List<StageMissionList.Data> datas = new List<StageMissionList.Data>();

		var info = GetStageData(BattleManager.Type.Normal, stage);
		for (int i = 0; i < info.BattleCalculator_Step_Enemy_Count.Length; i++)
		{
			var data = new StageMissionList.Data();
			data.stage = info.Idx;
			data.time = info.BattleCalculator_Step_Time[i];
			data.count = info.BattleCalculator_Step_Enemy_Count[i];

			data.reward = new CostItem.Data();
			data.reward.type = CostItem.Type.COST;
			data.reward.costType = info.BattleCalculator_Reward_type[i];
			data.reward.amount = info.BattleCalculator_Reward_Value[i];
			data.idx = i + 1;
			data.progress = GetStageMissionProgress(stage, i + 1);

			datas.Add(data);
		}

		return datas;
	}

	/// <summary>
	/// Groups all Stage chart rows by chapter, in chart row order, once. Later calls return the
	/// same dictionary as long as it is non-empty.
	/// </summary>
	public Dictionary<int, List<StageSelectList.Data>> GetNormalStageDatas()
	{
		if (normalStageDatas.Count > 0)
		{
			return normalStageDatas;
		}

		var chart = (Chart.StageTable)chartDatas["Stage"];
		for (int i = 0; i < chart.rows.Length; i++)
		{
			var data = GetNormalStageData(chart.rows[i]);
			data.isAllReceiveStageMission = IsAllReceiveStageMission(data.stage);
			if (normalStageDatas.ContainsKey(data.chapter))
			{
				normalStageDatas[data.chapter].Add(data);
			}
			else
			{
				normalStageDatas.Add(data.chapter, new List<StageSelectList.Data>() { data });
			}
		}

		return normalStageDatas;
	}

	public bool HasRewardableStageMissionData(int chapter, int stage)
	{
		return GetTable<User.StageMissionData>("StageJudgmentData").HasRewardable(chapter, stage);
	}

	/// <summary>
	/// A stage is locked when progress is below it and cleared when progress is above it. For
	/// example, with progress at 5, stage 5 is open and not cleared, 4 is cleared and 6 is locked.
	/// GateStage reads its progress from GetGateStageIdx.
	/// </summary>
	public List<StageSelectList.Data> GetDungeonStageDatas(BattleManager.Type type)
	{
		List<StageSelectList.Data> datas = new List<StageSelectList.Data>();
		if (type == BattleManager.Type.JobStage)
		{
			var chart = (Chart.JobStageTable)chartDatas[type.ToString()];
			var currentStage = GetStageIdx(type);
			for (int i = 0; i < chart.rows.Length; i++)
			{
				var data = GetDungeonStageData(chart.rows[i]);
				data.isLock = currentStage < data.stage;
				data.isClear = currentStage > data.stage;
				datas.Add(data);
			}
		}
		else if (type == BattleManager.Type.EquipmentStage)
		{
			var chart = (Chart.EquipmentStageTable)chartDatas[type.ToString()];
			var currentStage = GetStageIdx(type);
			for (int i = 0; i < chart.rows.Length; i++)
			{
				var data = GetDungeonStageData(chart.rows[i]);
				data.isLock = currentStage < data.stage;
				data.isClear = currentStage > data.stage;
				datas.Add(data);
			}
		}
		else
		{
			var chart = (Chart.StageTable)chartDatas[type.ToString()];
			var currentStage = type == BattleManager.Type.GateStage ? GetGateStageIdx() : GetStageIdx(type);
			for (int i = 0; i < chart.rows.Length; i++)
			{
				var data = GetDungeonStageData(chart.rows[i]);
				data.isLock = currentStage < data.stage;
				data.isClear = currentStage > data.stage;
				datas.Add(data);
			}
		}

		return datas;
	}

	/// <summary>
	/// Returns null when the stage row, or the chart for a generic type, is missing. Only the
	/// StageTable branch passes its result through the reward bonus, and Normal there resolves
	/// through FindStageInfo.
	/// </summary>
	public StageSelectList.Data GetDungeonStageData(BattleManager.Type type, int idx)
	{
		if (type == BattleManager.Type.JobStage)
		{
			var chart = (Chart.JobStageTable)chartDatas[type.ToString()];
			var info = chart.rows.SingleOrDefault(x => x.Idx == idx);
			if (info == null)
			{
				return null;
			}

			return GetDungeonStageData(info);
		}
		else if(type == BattleManager.Type.EquipmentStage)
		{
			var chart = (Chart.EquipmentStageTable)chartDatas[type.ToString()];
			var info = chart.rows.SingleOrDefault(x => x.Idx == idx);
			if (info == null)
			{
				return null;
			}

			return GetDungeonStageData(info);
		}
		else
		{
			if (!chartDatas.ContainsKey(type.ToString()))
			{
				return null;
			}

			var chart = (Chart.StageTable)chartDatas[type.ToString()];
			var info = type == BattleManager.Type.Normal ? this.FindStageInfo(idx) : chart.rows.SingleOrDefault(x => x.Idx == idx);
			if (info == null)
			{
				return null;
			}

			return ApplyDungeonRewardBonus(type, GetDungeonStageData(info));
		}
	}

	/// <summary>
	/// Only CostumeStage is changed. CostumeMTL amounts are scaled by 1 + percent / 100 and
	/// floored. For example, 150 at 25% gives floor(187.5) = 187. The reward items are changed in
	/// place.
	/// </summary>
	private StageSelectList.Data ApplyDungeonRewardBonus(BattleManager.Type type, StageSelectList.Data data)
	{
		if (data == null || type != BattleManager.Type.CostumeStage)
		{
			return data;
		}

		var percent = Singleton<StatusManager>.Instance.CostumeMTL_Percent_Up_Val;
		if (percent <= 0)
		{
			return data;
		}

		foreach (var rewardData in data.rewardDatas)
		{
			if (rewardData.type == CostItem.Type.COST && rewardData.costType == Chart.CostType.CostumeMTL)
			{
				rewardData.amount = Math.Floor(rewardData.amount * (1 + (percent / 100.0)));
			}
		}

		return data;
	}

	public StageSelectList.Data GetNormalStageData(Chart.StageInfo info)
	{
		StageSelectList.Data data = new StageSelectList.Data();
		data.rewardDatas = new List<CostItem.Data>();

		// Rewards come only from the first enemy of the first enemy group. Each equipment id is
		// added as a single item.
		var groups = info.GetEnemyGroups();
		if (groups.Length > 0 && groups[0].enemyDatas.Length > 0 && groups[0].enemyDatas[0].rewardDatas != null)
		{
			foreach (var rewardData in groups[0].enemyDatas[0].rewardDatas)
			{
				var costData = new CostItem.Data();
				costData.type = CostItem.Type.COST;
				costData.costType = (Chart.CostType)rewardData.type;
				costData.amount = rewardData.value;
				data.rewardDatas.Add(costData);
			}

			foreach (var equipmentId in groups[0].enemyDatas[0].equipmentIds)
			{
				var equipmentData = new CostItem.Data();
				equipmentData.type = CostItem.Type.EQUIPMENT;
				equipmentData.typeId = equipmentId;
				equipmentData.amount = 1;
				data.rewardDatas.Add(equipmentData);
			}
		}

		data.chapter = info.Chapter_Info;
		data.stage = info.Idx;
		// When the recommended score is 0 or less, the unlock score is shown instead.
		data.battleScore = info.Recommend_Battle_Score <= 0 ? info.Unlock_Battle_Score : info.Recommend_Battle_Score;
		data.stageType = info.Stage_Type;
		data.stageName = info.Main_Desc;
		data.missionDatas = GetStageMissionDatas(info.Idx);
		data.isBoss = info.Stage_Type == Chart.StageType.Boss;

		return data;
	}

	public StageSelectList.Data GetDungeonStageData(Chart.StageInfo info)
	{
		StageSelectList.Data data = new StageSelectList.Data();
		data.rewardDatas = new List<CostItem.Data>();

		// A positive treasure count replaces all of the per-type rewards with a single treasure
		// entry.
		if (info.Reward_Treasure_Count > 0)
		{
			var costData = new CostItem.Data();
			costData.type = CostItem.Type.TREASURE;
			costData.amount = info.Reward_Treasure_Count;
			data.rewardDatas.Add(costData);
		}
		else
		{
			for (int i = 0; i < info.Reward_Type.Length; i++)
			{
				var costData = new CostItem.Data();
				costData.type = CostItem.Type.COST;
				costData.costType = info.Reward_Type[i];
				costData.amount = info.Reward_Value[i];
				// A percent is kept only when it is strictly between 0 and 100. Otherwise the
				// reward is left without one.
				if(info.Reward_Percent != null && info.Reward_Percent.Length > i && info.Reward_Percent[i] > 0 && info.Reward_Percent[i] < 100)
                {
					costData.percent = info.Reward_Percent[i];
				}
				data.rewardDatas.Add(costData);
			}
		}

		// This is an exact type check, so only rows whose runtime type is EquipmentStageInfo get
		// the random equipment entry.
		if(info.GetType() == typeof(Chart.EquipmentStageInfo))
        {
			var costData = new CostItem.Data();
			costData.type = CostItem.Type.RANDOM_EQUIPMENT;
			var equipmentStageInfo = (Chart.EquipmentStageInfo)info;
			// typeId becomes the index of the first zero grade percent, or the array length if
			// there is none. For example, [40, 60, 0, 0] gives 2.
			costData.typeId = equipmentStageInfo.Grade_Percent.Length;
			for (int j = 0; j < equipmentStageInfo.Grade_Percent.Length; j++)
			{
				if (equipmentStageInfo.Grade_Percent[j] == 0)
				{
					costData.typeId = j;
					break;
				}
			}
			costData.amount = equipmentStageInfo.Equipment_Count_Value;
			data.rewardDatas.Add(costData);
		}

		data.chapter = info.Chapter_Info;
		data.stage = info.Idx;
		data.battleScore = info.Recommend_Battle_Score <= 0 ? info.Unlock_Battle_Score : info.Recommend_Battle_Score;
		data.stageType = info.Stage_Type;

		return data;
	}

	/// <summary>
	/// Moves normal stage progress to the Normal-type stage with the highest unlock score that
	/// currentScore reaches. Only chapters up to one past the highest cleared boss stage count, and
	/// chapter 1 is used when no boss is cleared. First throws when no stage qualifies. The result
	/// is never below the highest cleared boss stage.
	/// </summary>
	public void UpdateNormalStage(double currentScore)
	{
		var chart = (Chart.StageTable)chartDatas["Stage"];
		var lastChapter = 1;
		User.StageData user = (User.StageData)userDatas["StageData"];
		var meInfo = 0;
		if (user.ClearedBossStage.Count > 0)
		{
			meInfo = user.ClearedBossStage.Max();
			var meStage = GetStageData(BattleManager.Type.Normal, meInfo);
			lastChapter = meStage.Chapter_Info + 1;
		}

		var stageIdx = chart.rows
			.Where(x => x.Stage_Type == Chart.StageType.Normal && lastChapter >= x.Chapter_Info && x.Unlock_Battle_Score <= currentScore)
			.OrderByDescending(x => x.Unlock_Battle_Score).First().Idx;
		if (stageIdx < meInfo)
		{
			stageIdx = meInfo;
		}

		if (user.NormalStage < stageIdx)
		{
			// Every stage newly passed, from the old NormalStage + 1 up to the new one, counts
			// once toward Main_Stage_Open.
			for (int i = user.NormalStage + 1; i <= stageIdx; i++)
			{
				UpdateMissionCount(Chart.MissionType.Main_Stage_Open, 1, i);
			}
		}

		user.UpdateNormalStage(stageIdx);
		Singleton<PopupManager>.Instance.UpdatePopup<PopupStageSelect>();
	}

	public Int32 GetTotalStageIdx()
	{
		var chart = ((Chart.StageTable)chartDatas["Stage"]);
		// The Idx of the last row in chart order.
		return chart.rows.Last().Idx;
	}

	public User.MissionProgressType GetStageMissionProgress(int stage, int idx)
	{
		return GetTable<User.StageMissionData>("StageJudgmentData").GetProgress(FindStageInfo(stage).Chapter_Info, stage, idx);
	}

	/// <summary>
	/// Saves the Complete state first, then mirrors it into the cached stage entry if that chapter
	/// is already cached.
	/// </summary>
	public void CompleteStageMission(int stage, int idx)
	{
		GetTable<User.StageMissionData>("StageJudgmentData").UpdateProgress(FindStageInfo(stage).Chapter_Info, stage, idx, User.MissionProgressType.Complete);

		Chart.StageInfo stageInfo = GetStageData(BattleManager.Type.Normal, stage);
		if (normalStageDatas.ContainsKey(stageInfo.Chapter_Info))
		{
			StageSelectList.Data normalStageData = normalStageDatas[stageInfo.Chapter_Info].SingleOrDefault(x => x.stage == stage);
			if (normalStageData != null && normalStageData.missionDatas != null)
			{
				StageMissionList.Data stageMissionListData = normalStageData.missionDatas.SingleOrDefault(x => x.idx == idx);
				if (stageMissionListData != null)
				{
					stageMissionListData.progress = User.MissionProgressType.Complete;
				}
			}
		}
	}

	/// <summary>
	/// Saves the Received state and counts StageMission_Clear using the all-clear count for this
	/// mission index. It then mirrors the state into the cache, logs a chapter clear when the whole
	/// chapter is done, and hands the reward to BattleManager.
	/// </summary>
	public void ReceiveStageMission(int stage, int idx)
	{
		var chapter = FindStageInfo(stage).Chapter_Info;

		GetTable<User.StageMissionData>("StageJudgmentData").UpdateProgress(chapter, stage, idx, User.MissionProgressType.Received);
		UpdateMissionCount(Chart.MissionType.StageMission_Clear, GetStageMissionAllClearCount(idx), idx, false);

		// Stops at the first chapter list that contains the stage, whether or not the mission
		// entry is found.
		foreach (var kv in normalStageDatas)
		{
			if (kv.Value.Exists(x => x.stage == stage))
			{
				StageSelectList.Data normalStageData = kv.Value.SingleOrDefault(x => x.stage == stage);
				StageMissionList.Data stageMissionListData = normalStageData?.missionDatas?.SingleOrDefault(x => x.idx == idx);
				if (stageMissionListData == null)
				{
					break;
				}

				stageMissionListData.progress = User.MissionProgressType.Received;

				break;
			}
		}

		if(GetTable<User.StageMissionData>("StageJudgmentData").IsChapterClear(chapter))
        {
			Singleton<FirebaseManager>.Instance.Log("log_chap_clear"
											, new FirebaseManager.LogParam("idx", chapter.ToString()));
		}
		

		Singleton<BattleManager>.Instance.ReceiveStageMissionReward(stage, idx);
		Singleton<UIManager>.Instance.UpdateAlertOfflineReward();
		Singleton<UIManager>.Instance.UpdateAlertStageSelect();
	}

	/// <summary>
	/// Checks whether every mission of the stage has been received, looked up through the stage's
	/// chapter.
	/// </summary>
	public bool IsAllReceiveStageMission(int stage)
	{
		return GetTable<User.StageMissionData>("StageJudgmentData").IsAllReceived(FindStageInfo(stage).Chapter_Info, stage);
	}
}
