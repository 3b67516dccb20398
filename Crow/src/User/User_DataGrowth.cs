/*
 * Keeps a player's growth runes, stat option presets and equipment, each class deriving from
 * UserData and bound to a tableName. Create builds default values from chart ids held by
 * DataManager. RegistData, or the JSON constructor, registers baseline values with DataManager.
 * GetParam then asks IsChangeUserData for each column and includes only the ones that differ from
 * that baseline. Mutators find an entry with Array.IndexOf on Id and write the same index of the
 * parallel Level, Count or Limit arrays; SetLevel, SetRuneCount, SetLimit and UseRune do not call
 * SaveData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;


using static Chart;

namespace User
{
	public class GrowthRuneData : UserData
	{
		/// <summary>
		/// Id, Level and Count are parallel arrays: the rune whose id is Id[i] has its level at
		/// Level[i] and its amount at Count[i].
		/// </summary>
		public double[] Count;
		public int[] Id, Level;

		public override UserData Create(string name)
		{
			tableName = name;
			// Without a DataManager instance the arrays stay null and only tableName is set.
			if (Singleton<DataManager>.HasInstance)
			{
				var runeids = Singleton<DataManager>.Instance.GetGrowthRuneIds();
				// All three arrays get one slot per rune id and start at zero; only Id is then
				// filled, so every rune begins at level 0 with no amount.
				Id = ExtensionMethods.CreateInitializedIntArray(runeids.Length, 0);
				Level = ExtensionMethods.CreateInitializedIntArray(runeids.Length, 0);
				Count = ExtensionMethods.CreateInitializedDoubleArray(runeids.Length, 0);
				for (int i=0;i<runeids.Length;i++)
				{
					Id.SetIntArrayValue(i, runeids[i]);
				}
			}
			return this;
		}
		/// <summary>
		/// The values registered here are the baseline that GetParam later compares against.
		/// </summary>
		public override void RegistData()
		{
			//initialize
			Singleton<DataManager>.Instance.RegistUserData(tableName, "Id", Id.ToPlainValues());
			Singleton<DataManager>.Instance.RegistUserData(tableName, "Level", Level.ToPlainValues());
			Singleton<DataManager>.Instance.RegistUserData(tableName, "Count", Count.ToPlainValues());
		}

		/// <summary>
		/// Unchanged columns are skipped, so when nothing changed the returned Param is empty.
		/// </summary>
		public override Param GetParam()
		{
			Param param = new Param();
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "Id", Id.ToPlainValues()))
				param.Add("Id", Id.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "Level", Level.ToPlainValues()))
				param.Add("Level", Level.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "Count", Count.ToPlainValues()))
				param.Add("Count", Count.ToPlainValues());
			return param;
		}

		public void Levelup(int id)
		{
			// An id not in Id makes IndexOf return -1, and indexing with -1 throws
			// IndexOutOfRangeException; the same holds for every lookup in this class.
			Level[Array.IndexOf(Id, id)]++;
			SaveData();
		}
		public int GetLevel(int id)
		{
			return Level[Array.IndexOf(Id, id)];
		}
		public double GetRuneCount(int id)
		{
			return Count[Array.IndexOf(Id, id)];
		}
		/// <summary>
		/// Sets an absolute amount without saving, unlike ChargeCount, which adds and saves.
		/// </summary>
		public void SetRuneCount(int id, double amount)
		{
			Count[Array.IndexOf(Id, id)] = amount;
		}
		public bool UseRune(int id, double val)
		{
			// The amount is taken only if enough is held. With Count 10, val 4 leaves 6 and
			// returns true, while val 12 returns false and leaves 10.
			if (Count[Array.IndexOf(Id, id)] >= val)
			{
				Count[Array.IndexOf(Id, id)] -= val;
				return true;
			}
			return false;
		}
		public void ChargeCount(int id, double count)
		{
			// The incoming count passes through WholeAmount.Floor before it is added, and the
			// result is saved.
			Count[Array.IndexOf(Id, id)] += WholeAmount.Floor(count);
			SaveData();
		}
		public void SetLevel(int id, int level)
		{
			Level[Array.IndexOf(Id, id)] = level;
		}
	};
	/// <summary>
	/// One stat slot in a preset. The default constructor gives an unlocked slot with Stat.None and
	/// value 0, and grade keeps its int default of 0.
	/// </summary>
	public class OptionData
	{
		public bool		isLock;
		public double	value;
		public Stat		id;
		public int		grade;

		public OptionData()
		{
			isLock = false;
			value = 0;
			id = Stat.None;
		}
		/// <summary>
		/// Both copy constructors take the same four fields from a list entry; SetOption uses this
		/// one to append slots.
		/// </summary>
		public OptionData(GrowthOptionList.Data data)
		{
			isLock = data.isLock;
			value = data.value;
			id = data.stat;
			grade = data.grade;
		}
		public OptionData(KnightPartsPotenList.Data data)
		{
			isLock = data.isLock;
			value = data.value;
			id = data.stat;
			grade = data.grade;
		}
	}
	public class GrowthOptionData : UserData
	{
		/// <summary>
		/// Presets are numbered 1 to PresetCount; NormalizePresets makes sure each of these keys
		/// exists.
		/// </summary>
		public const int PresetCount = 5;
		public int							PresetNumber;
		public int							ArenaAttackPreset;
		public int							ArenaDefensePreset;
		
		/// <summary>
		/// Preset maps a preset number to its option slots, and DungeonPreset maps a battle type to
		/// the preset number it uses.
		/// </summary>
		public Dictionary<int, List<OptionData>>	Preset = new Dictionary<int, List<OptionData>>();
		public Dictionary<BattleManager.Type, int> DungeonPreset = new Dictionary<BattleManager.Type, int>();

		public override UserData Create(string name)
		{
			// The slot count is the largest Unlock_Stat_Slot over all JobStage rows;
			// Enumerable.Max throws InvalidOperationException if the chart has no rows.
			var maxOptionCount = Singleton<DataManager>.Instance.GetChart<JobStageTable>("JobStage").rows.Select(x => x.Unlock_Stat_Slot).Max();
			tableName = name;
			NormalizePresets(maxOptionCount);
			PresetNumber = 1;
			return this;
		}
		public GrowthOptionData() { }
		/// <summary>
		/// Loads and registers each value as it is read. PresetNumber must be present, while the
		/// DungeonPreset and arena keys are optional. Missing arena presets stay 0 and are still
		/// registered. Normalization runs only after Preset has been registered.
		/// </summary>
		public GrowthOptionData(string tableName, LitJson.JsonData json)
		{
			this.tableName = tableName;

			PresetNumber = int.Parse(Util.JN(json["PresetNumber"]), CultureInfo.InvariantCulture);
			Singleton<DataManager>.Instance.RegistUserData(tableName, "PresetNumber", PresetNumber);

			Util.AddJsonData(Preset, json, "Preset");
			Singleton<DataManager>.Instance.RegistUserData(tableName, "Preset", Preset.ToPlainValues());

			if (json.ContainsKey("DungeonPreset"))
			{
				Util.AddJsonData(DungeonPreset, json, "DungeonPreset");
				Singleton<DataManager>.Instance.RegistUserData(tableName, "DungeonPreset", DungeonPreset.ToPlainValues());
			}
			if (json.ContainsKey("ArenaAttackPreset"))
			{
				ArenaAttackPreset = int.Parse(Util.JN(json["ArenaAttackPreset"]), CultureInfo.InvariantCulture);
			}
			if (json.ContainsKey("ArenaDefensePreset"))
			{
				ArenaDefensePreset = int.Parse(Util.JN(json["ArenaDefensePreset"]), CultureInfo.InvariantCulture);
			}
			Singleton<DataManager>.Instance.RegistUserData(tableName, "ArenaAttackPreset", ArenaAttackPreset);
			Singleton<DataManager>.Instance.RegistUserData(tableName, "ArenaDefensePreset", ArenaDefensePreset);

			var maxOptionCount = Singleton<DataManager>.Instance.GetChart<JobStageTable>("JobStage").rows.Select(x => x.Unlock_Stat_Slot).Max();
			NormalizePresets(maxOptionCount);
		}

		/// <summary>
		/// First adds empty lists for any missing keys 1 to 5. Then every list, including any extra
		/// key loaded from JSON, is padded with default OptionData or trimmed from the end to
		/// exactly maxOptionCount. With a maximum of 4, a list of 6 loses its last two entries and
		/// a list of 2 gains two blank ones.
		/// </summary>
		private void NormalizePresets(int maxOptionCount)
		{
			for (int i = 1; i <= PresetCount; i++)
			{
				if (Preset.ContainsKey(i) == false)
					Preset.Add(i, new List<OptionData>());
			}

			foreach (var preset in Preset)
			{
				while (preset.Value.Count < maxOptionCount)
				{
					preset.Value.Add(new OptionData());
				}

				while (preset.Value.Count > maxOptionCount)
				{
					preset.Value.RemoveAt(preset.Value.Count - 1);
				}
			}
		}

		public override Param GetParam()
		{
			Param param = new Param();
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "Preset", Preset.ToPlainValues()))
				param.Add("Preset", Preset.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "PresetNumber", PresetNumber))
				param.Add("PresetNumber", PresetNumber);
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "DungeonPreset", DungeonPreset.ToPlainValues()))
				param.Add("DungeonPreset", DungeonPreset.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "ArenaAttackPreset", ArenaAttackPreset))
				param.Add("ArenaAttackPreset", ArenaAttackPreset);
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "ArenaDefensePreset", ArenaDefensePreset))
				param.Add("ArenaDefensePreset", ArenaDefensePreset);
			return param;
		}

		/// <summary>
		/// A stored value of 0, or a number with no preset behind it, falls back to the preset of
		/// BattleManager.Type.Normal.
		/// </summary>
		public int GetArenaPresetNum(bool defense)
		{
			var preset = defense ? ArenaDefensePreset : ArenaAttackPreset;
			if (preset <= 0 || Preset.ContainsKey(preset) == false)
				return GetPresetNum(BattleManager.Type.Normal);
			return preset;
		}

		public void SetArenaPresetNum(bool defense, int num)
		{
			// 0 is accepted and stored; GetArenaPresetNum reads it as the Normal fallback.
			if (num != 0 && Preset.ContainsKey(num) == false)
			{
				UnityEngine.Debug.LogError("Arena preset out of range: " + num);
				return;
			}

			if (defense)
				ArenaDefensePreset = num;
			else
				ArenaAttackPreset = num;

			SaveData();
		}

		/// <summary>
		/// Existing slots are overwritten in place and further entries are appended, so the list
		/// can grow past maxOptionCount. Slots beyond datas.Count keep their old values. A preset
		/// key that is not in Preset throws KeyNotFoundException.
		/// </summary>
		public void SetOption(int preset, List<GrowthOptionList.Data> datas)
		{
			for (int i = 0; i < datas.Count; i++)
			{
				if (Preset[preset].Count > i)
				{
					Preset[preset][i].id = datas[i].stat;
					Preset[preset][i].grade = datas[i].grade;
					Preset[preset][i].isLock = datas[i].isLock;
					Preset[preset][i].value = datas[i].value;
				}
				else
				{
					Preset[preset].Add(new OptionData(datas[i]));
				}
			}
			SaveData();
		}
		public void SetPresetNum(BattleManager.Type type, int num)
		{
			// GuildBossPreview is never stored; GetPresetNum works its value out from Normal
			// instead.
			if (type == BattleManager.Type.GuildBossPreview)
				return;

			UnityEngine.Debug.Log("SetPresetNum   " + type + " | " + num);
			// An invalid number is logged and replaced with preset 1 instead of being rejected.
			if (num == 0 || Preset.ContainsKey(num) == false)
			{
				UnityEngine.Debug.LogError("Num Error");
				num = 1;
			}
			if (DungeonPreset.ContainsKey(type))
				DungeonPreset[type] = num;
			else
				DungeonPreset.Add(type, num);

			SaveData();
		}
		public int GetPresetNum(BattleManager.Type dungeon)
		{
			// Uses Normal's stored preset, or PresetNumber if Normal has none; an invalid result
			// returns 1 without writing anything back.
			if (dungeon == BattleManager.Type.GuildBossPreview)
			{
				int presetNum = DungeonPreset.TryGetValue(BattleManager.Type.Normal, out var normal) ? normal : PresetNumber;
				if (presetNum <= 0 || Preset.ContainsKey(presetNum) == false)
					return 1;
				return presetNum;
			}

			if (DungeonPreset.ContainsKey(dungeon))
			{
				int presetNum = DungeonPreset[dungeon];
				// A stored invalid number is repaired to 1 in DungeonPreset but not saved here.
				if (presetNum == 0 || Preset.ContainsKey(presetNum) == false)
				{
					presetNum = 1;
					DungeonPreset[dungeon] = presetNum;
				}
				return DungeonPreset[dungeon];
			}
			// Types with no stored entry share PresetNumber, which is repaired to 1 in memory when
			// invalid.
			if (PresetNumber == 0 || Preset.ContainsKey(PresetNumber) == false)
			{
				PresetNumber = 1;
			}
			return PresetNumber;
		}
	};

	/// <summary>
	/// A single class serves the WeaponData, CoreData, RingData and CostumeData tables; tableName
	/// decides which ids are loaded and which mission is counted.
	/// </summary>
	public class EquipmentData : UserData
	{
		//Equipment (Core, Weapon, etc) info
		public int[]	Id, Level, Limit;
		public double[] Count;

		public int EquipmentId;

		public override UserData Create(string name)
		{
			tableName = name;
			if (Singleton<DataManager>.HasInstance)
			{
				int[] ids = null;
				int defaultId = 0;
				// tableName must match one of these cases, or ids stays null and ids.Length
				// throws. CostumeData sets no default, so defaultId stays 0.
				switch (tableName)
				{
					case "WeaponData":
						ids =  Singleton<DataManager>.Instance.GetWeaponIds();
						defaultId = (int)Singleton<DataManager>.Instance.GetConstValue("Default_Weapon");
						break;
					case "CoreData":
						ids =  Singleton<DataManager>.Instance.GetCoreIds(); 
						defaultId = (int)Singleton<DataManager>.Instance.GetConstValue("Default_Core");
						break;
					case "RingData":
						ids =  Singleton<DataManager>.Instance.GetRingIds(); 
						defaultId = (int)Singleton<DataManager>.Instance.GetConstValue("Default_Ring");
						break;
					case "CostumeData":
						ids = Singleton<DataManager>.Instance.GetCostumeIds();
						break;
				}

				//initialize
				Id = ExtensionMethods.CreateInitializedIntArray(ids.Length, 0);
				Level = ExtensionMethods.CreateInitializedIntArray(ids.Length, 0);
				Count = ExtensionMethods.CreateInitializedDoubleArray(ids.Length, 0);
				Limit = ExtensionMethods.CreateInitializedIntArray(ids.Length, 0);

				for (int i = 0; i < ids.Length; i++)
				{
					Id.SetIntArrayValue(i, ids[i]);
					// The default item starts at level 1, which marks it as owned, and becomes the
					// equipped item.
					if(ids[i] == defaultId)
					{
						Level.SetIntArrayValue(i, 1);
						EquipmentId = ids[i];
					}				
				}
			}
			return this;
		}

		/// <summary>
		/// Null arrays are swapped for empty ones so that ToPlainValues can run on every column.
		/// </summary>
		public override void RegistData()
		{
			// Null 체크 추가
			if (Id == null) Id = Array.Empty<int>();
			if (Count == null) Count = Array.Empty<double>();
			if (Level == null) Level = Array.Empty<int>();
			if (Limit == null) Limit = Array.Empty<int>();

			//initialize
			Singleton<DataManager>.Instance.RegistUserData(tableName, "Id", Id.ToPlainValues());
			Singleton<DataManager>.Instance.RegistUserData(tableName, "Count", Count.ToPlainValues());
			Singleton<DataManager>.Instance.RegistUserData(tableName, "Level", Level.ToPlainValues());
			Singleton<DataManager>.Instance.RegistUserData(tableName, "Limit", Limit.ToPlainValues());
			Singleton<DataManager>.Instance.RegistUserData(tableName, "EquipmentId", EquipmentId);
		}

		public override Param GetParam()
		{
			Param param = new Param();
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "Id", Id.ToPlainValues()))
				param.Add("Id", Id.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "Count", Count.ToPlainValues()))
				param.Add("Count", Count.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "Level", Level.ToPlainValues()))
				param.Add("Level", Level.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "Limit", Limit.ToPlainValues()))
				param.Add("Limit", Limit.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "EquipmentId", EquipmentId))
				param.Add("EquipmentId", EquipmentId);
			return param;
		}

		/// <summary>
		/// The first charge of an item moves it from level 0 to level 1 and reports mission
		/// progress of 1 for weapons, cores and rings; costumes report nothing.
		/// </summary>
		public void Charge(int id, double amount)
		{
			var index = Array.IndexOf(Id, id);
			Count[index] += WholeAmount.Floor(amount);
			if (Level[index] == 0)
			{
				Level[index] = 1;

				switch (tableName)
				{
					case "WeaponData":
						Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Equipment_Weapon_Level, 1, id);
						break;
					case "CoreData":
						Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Equipment_Core_Level, 1, id);
						break;
					case "RingData":
						Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Equipment_Ring_Level, 1, id);
						break;
				}

			}
			SaveData();
		}

		/// <summary>
		/// An unknown id is ignored here instead of throwing. The count is set to an absolute value
		/// and the item is marked owned.
		/// </summary>
		public void SetAmount(int id, double amount)
		{
			if(Id.Contains(id))
			{
				var index = Array.IndexOf(Id, id);
				Count[index] = amount;
				if (Level[index] == 0)
				{
					Level[index] = 1;
				}
				SaveData();
			}
		}

		/// <summary>
		/// The id is stored as given, without checking that it is in Id.
		/// </summary>
		public void Equip(int id)
		{
			EquipmentId = id;
			SaveData();
		}

		public void Levelup(int id)
		{
			int indexOfId = Array.IndexOf(Id, id);
			Level[indexOfId]++;
			SaveData();
		}

		public void SetLevel(int id, int level)
		{
			int indexOfId = Array.IndexOf(Id, id);
			Level[indexOfId] = level;
		}
		public void LimitUp(int id)
		{
			int indexOfId = Array.IndexOf(Id, id);
			Limit[indexOfId]++;
			SaveData();
		}
		public void SetLimit(int id, int limit)
		{
			int indexOfId = Array.IndexOf(Id, id);
			Limit[indexOfId] = limit;
		}

		/// <summary>
		/// With Count 5, using 3 leaves 2, saves and returns true; using 6 returns false and does
		/// not save.
		/// </summary>
		public bool Use(int id, double count)
		{
			var index = Array.IndexOf(Id, id);
			if (Count[index] < count)
				return false;
			Count[index] -= count;
			SaveData();
			return true;
		}

		/// <summary>
		/// Unknown ids return 0 here and in GetLimit, while GetCount uses IndexOf directly and
		/// throws.
		/// </summary>
		public int GetLevel(int id)
		{
			if(Id.Contains(id))
			{
				int indexOfId = Array.IndexOf(Id, id);
				return Level[indexOfId];
			}
			return 0;
		}
		public int GetLimit(int id)
		{
			if(Id.Contains(id))
			{
				int indexOfId = Array.IndexOf(Id, id);
				return Limit[indexOfId];
			}
			return 0;
		}
		public double GetCount(int id)
		{
			var index = Array.IndexOf(Id, id);
			return Count[index];
		}
	};

	/// <summary>
	/// A plain holder of a stat type, value and grade, with no behavior.
	/// </summary>
	public class SkillPotentialData
	{
		public Stat	type;
		public double	value;
		public int	grade;
	}
}
