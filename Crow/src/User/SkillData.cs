/*
 * Keeps one player's skill state: parallel per-skill arrays, three six-slot equip presets, the
 * active preset and per-mode and arena preset choices, and per-skill potential slots. The JSON
 * constructor parses each field and registers its plain value with DataManager as a baseline.
 * GetParam later compares current values against those baselines and returns only the fields that
 * differ. Create builds a fresh record from DataManager's skill id list instead. Most mutators
 * change state and then call SaveData(false, true). The RewardBuff and SkillBonus classes each
 * have a Decrypted twin that copies the fields across.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LitJson;
using System.Globalization;

namespace User
{
    public class SkillData : UserData
    {
        /// <summary>
        /// Count, Id, Level and Limit are parallel: position i in each belongs to the skill whose
        /// id is Id[i], and lookups find i with Array.IndexOf(Id, id).
        /// </summary>
        public double[] Count;
        public int[] Id;
        public int[] Level;
        public int[] Limit;
        /// <summary>
        /// Key into Preset for the active skill set; several methods treat 0, or a key Preset
        /// lacks, as preset 1.
        /// </summary>
        public int PresetNumber;
        public int ArenaAttackPreset;
        public int ArenaDefensePreset;
        /// <summary>
        /// Preset number chosen for each battle type; GetPresetNum reads a stored 0 as 1.
        /// </summary>
        public Dictionary<BattleManager.Type, int> DungeonPreset = new Dictionary<BattleManager.Type, int>();

        /// <summary>
        /// Preset number (1 to presetCount) mapped to its slot list of skill ids, with -1 marking
        /// an empty slot.
        /// </summary>
        public Dictionary<int, List<int>> Preset = new Dictionary<int, List<int>>();
        /// <summary>
        /// Skill id mapped to its potential slots; list position is the slot index used by the
        /// potential methods.
        /// </summary>
        public Dictionary<int, List<SkillPotentialData>> Potential = new Dictionary<int, List<SkillPotentialData>>();
        /// <summary>
        /// Skill id mapped to the highest alert step marked seen; a missing id reads as 0.
        /// </summary>
        public Dictionary<int, int> PotentialAlertSeenStep = new Dictionary<int, int>();
        const int presetCount = 3;
        const int skillCount = 6;

        /// <summary>
        /// Leaves the arrays null; Create is what fills them for a new record.
        /// </summary>
        public SkillData()
        {

        }

        /// <summary>
        /// Each field is parsed and then registered under the same name GetParam checks, so a
        /// freshly loaded record reports no changes.
        /// </summary>
        public SkillData(string tableName, JsonData json)
        {
            this.tableName = tableName;
            Count = Count.AddJsonData(json, "Count");
            Id = Id.AddJsonData(json, "Id");
            Level = Level.AddJsonData(json, "Level");
            Limit = Limit.AddJsonData(json, "Limit");
            Preset.AddJsonData(json, "Preset");
            PresetNumber = int.Parse(Util.JN(json["PresetNumber"]), CultureInfo.InvariantCulture);

            Singleton<DataManager>.Instance.RegistUserData(tableName, "Count", Count.ToPlainValues());
            Singleton<DataManager>.Instance.RegistUserData(tableName, "Id", Id.ToPlainValues());
            Singleton<DataManager>.Instance.RegistUserData(tableName, "Level", Level.ToPlainValues());
            Singleton<DataManager>.Instance.RegistUserData(tableName, "Limit", Limit.ToPlainValues());
            Singleton<DataManager>.Instance.RegistUserData(tableName, "Preset", Preset.ToPlainValues());
            Singleton<DataManager>.Instance.RegistUserData(tableName, "PresetNumber", PresetNumber);
            // DungeonPreset is optional; stored zeros become 1, so {Normal: 0} loads as {Normal:
            // 1}.
            if (json.ContainsKey("DungeonPreset"))
            {
                DungeonPreset.AddJsonData(json, "DungeonPreset");
                // Iterates a snapshot of the keys so values can be reassigned inside the loop
                // without walking the live key collection.
                foreach (var type in DungeonPreset.Keys.ToArray())
                {
                    if (DungeonPreset[type] == 0)
                        DungeonPreset[type] = 1;
                }
            }
            // Registered even when the key was absent, so the baseline is then an empty
            // dictionary.
            Singleton<DataManager>.Instance.RegistUserData(tableName, "DungeonPreset", DungeonPreset.ToPlainValues());

            // Arena presets stay 0 when absent; GetArenaPresetNum treats 0 as falling back to the
            // Normal preset.
            if (json.ContainsKey("ArenaAttackPreset"))
                ArenaAttackPreset = int.Parse(Util.JN(json["ArenaAttackPreset"]), CultureInfo.InvariantCulture);

            if (json.ContainsKey("ArenaDefensePreset"))
                ArenaDefensePreset = int.Parse(Util.JN(json["ArenaDefensePreset"]), CultureInfo.InvariantCulture);

            Singleton<DataManager>.Instance.RegistUserData(tableName, "ArenaAttackPreset", ArenaAttackPreset);
            Singleton<DataManager>.Instance.RegistUserData(tableName, "ArenaDefensePreset", ArenaDefensePreset);

            // Keys are skill ids as strings; each value is a list of maps with type, value and an
            // optional grade, appended in order so list position equals slot index.
            if (json.ContainsKey("Potential"))
            {
                JsonData potential = Util.JMap(json["Potential"]);
                foreach (string key in potential.Keys)
                {
                    int id = int.Parse(key, CultureInfo.InvariantCulture);

                    JsonData potentialList = Util.JList(potential[key]);
                    for (int i = 0; i < potentialList.Count; i++)
                    {
                        SkillPotentialData data = new SkillPotentialData();
                        JsonData json2 = Util.JMap(potentialList[i]);
                        // The stored integer is cast straight to the Chart.Stat enum.
                        data.type = (Chart.Stat)int.Parse(Util.JN(json2["type"]), CultureInfo.InvariantCulture);
                        data.value = double.Parse(Util.JN(json2["value"]), CultureInfo.InvariantCulture);
                        // Without a grade key the entry's grade is left unset by this code.
                        if (json2.ContainsKey("grade"))
                            data.grade = int.Parse(Util.JN(json2["grade"]), CultureInfo.InvariantCulture);

                        if (Potential.ContainsKey(id))
                            Potential[id].Add(data);
                        else
                            Potential.Add(id, new List<SkillPotentialData>() { data });
                    }
                }

                Singleton<DataManager>.Instance.RegistUserData(tableName, "Potential", Potential.ToPlainValues());
            }

            if (json.ContainsKey("PotentialAlertSeenStep"))
                PotentialAlertSeenStep.AddJsonData(json, "PotentialAlertSeenStep");

            Singleton<DataManager>.Instance.RegistUserData(tableName, "PotentialAlertSeenStep", PotentialAlertSeenStep.ToPlainValues());
        }

        /// <summary>
        /// Only acts when DataManager exists; otherwise the arrays stay null and only tableName is
        /// set.
        /// </summary>
        public override UserData Create(string name)
        {
            tableName = name;

            if (Singleton<DataManager>.HasInstance)
            {
                int[] skillIds = Singleton<DataManager>.Instance.GetSkillIds();

                // All four arrays are sized to DataManager's skill id list and start at zero.
                Id = ExtensionMethods.CreateInitializedIntArray(skillIds.Length, 0);
                Level = ExtensionMethods.CreateInitializedIntArray(skillIds.Length, 0);
                Count = ExtensionMethods.CreateInitializedDoubleArray(skillIds.Length, 0);
                Limit = ExtensionMethods.CreateInitializedIntArray(skillIds.Length, 0);

                // Every skill begins at level 0 except the one whose id equals Default_Skill,
                // which begins at level 1.
                int firstSkill = (int)Singleton<DataManager>.Instance.GetConstValue("Default_Skill");
                for (int i = 0; i < skillIds.Length; i++)
                {
                    ExtensionMethods.SetIntArrayValue(Id, i, skillIds[i]);

                    // Each skill starts with exactly one potential slot, typed by DataManager for
                    // that skill, with value 0.
                    SkillPotentialData data = new SkillPotentialData();
                    data.type = Singleton<DataManager>.Instance.GetPotentialStat(skillIds[i]);
                    data.value = 0;
                    Potential.Add(skillIds[i], new List<SkillPotentialData>() { data });

                    if (skillIds[i] == firstSkill)
                        ExtensionMethods.SetIntArrayValue(Level, i, 1);
                }

                // Example with firstSkill 7: preset 1 becomes [7, -1, -1, -1, -1, -1], and presets
                // 2 and 3 become six -1 slots; if firstSkill is 0 or less, preset 1 is also all
                // -1.
                for (int presetIndex = 1; presetIndex <= presetCount; presetIndex++)
                {
                    for (int skillIndex = 0; skillIndex < skillCount; skillIndex++)
                    {
                        if (Preset.ContainsKey(presetIndex))
                            Preset[presetIndex].Add(-1);
                        else if (presetIndex == 1 && firstSkill > 0)
                            Preset.Add(presetIndex, new List<int>() { firstSkill });
                        else
                            Preset.Add(presetIndex, new List<int>() { -1 });
                    }
                }

                PresetNumber = 1;
            }

            return this;
        }

        /// <summary>
        /// Builds a change set: a field is added only when DataManager reports its plain value
        /// differs from the registered baseline, so an unchanged record yields an empty Param.
        /// </summary>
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
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "Potential", Potential.ToPlainValues()))
                param.Add("Potential", Potential.ToPlainValues());
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "PotentialAlertSeenStep", PotentialAlertSeenStep.ToPlainValues()))
                param.Add("PotentialAlertSeenStep", PotentialAlertSeenStep.ToPlainValues());

            return param;
        }

        /// <summary>
        /// Id must contain id; otherwise IndexOf gives -1 and the array access throws. A skill
        /// still at level 0 is raised to level 1 when charged.
        /// </summary>
        public void Charge(int id, double amount)
        {
            int i = Array.IndexOf(Id, id);
            Count[i] += WholeAmount.Floor(amount);
            if (Level[i] == 0)
                Level[i] = 1;
            SaveData(false, true);
        }

        /// <summary>
        /// Unlike Charge, an unknown id is ignored, and the amount replaces Count without flooring.
        /// </summary>
        public void SetAmount(int id, double amount)
        {
            if (Id.Contains(id))
            {
                int i = Array.IndexOf(Id, id);
                Count[i] = amount;
                if (Level[i] == 0)
                    Level[i] = 1;
                SaveData(false, true);
            }
        }

        /// <summary>
        /// Only builds presets when Preset is completely empty: three lists of skillCount -1 slots.
        /// A partly filled Preset is left as it is.
        /// </summary>
        void EnsurePreset()
        {
            if (Preset.Count > 0)
                return;

            for (int presetIndex = 1; presetIndex <= presetCount; presetIndex++)
            {
                if (!Preset.ContainsKey(presetIndex))
                    Preset.Add(presetIndex, new List<int>());
                while (Preset[presetIndex].Count < skillCount)
                    Preset[presetIndex].Add(-1);
            }

            if (PresetNumber == 0)
                PresetNumber = 1;
        }

        /// <summary>
        /// May reset PresetNumber to 1 as a side effect without saving; only the active preset is
        /// searched.
        /// </summary>
        public bool IsEquip(int id)
        {
            EnsurePreset();
            if (PresetNumber == 0 || !Preset.ContainsKey(PresetNumber))
                PresetNumber = 1;
            if (!Preset.ContainsKey(PresetNumber))
                return false;

            return Preset[PresetNumber].Exists(x => x == id);
        }

        /// <summary>
        /// Skipped when id is already in the active preset; otherwise it overwrites whatever skill
        /// was in slot idx, which must be within the slot list.
        /// </summary>
        public void Equip(int id, int idx)
        {
            EnsurePreset();

            if (!IsEquip(id))
            {
                Preset[PresetNumber][idx] = id;
                SaveData(false, true);
            }
        }

        /// <summary>
        /// Clears only the first slot holding id in the active preset.
        /// </summary>
        public void UnEquip(int id)
        {
            if (IsEquip(id))
            {
                int idx = Preset[PresetNumber].IndexOf(id);
                Preset[PresetNumber][idx] = -1;
                SaveData(false, true);
            }
        }

        /// <summary>
        /// No upper bound is checked here; Id must contain id.
        /// </summary>
        public void Levelup(int id)
        {
            int i = Array.IndexOf(Id, id);
            Level[i]++;
            SaveData(false, true);
        }

        /// <summary>
        /// Spends useCount copies from Count and raises Limit by one.
        /// </summary>
        public void LimitUp(int id, int useCount)
        {
            int i = Array.IndexOf(Id, id);
            Count[i] -= useCount;
            Limit[i]++;
            SaveData(false, true);
        }

        /// <summary>
        /// This and SetLimitLevel don't call SaveData, so their changes go out only with a later
        /// save's GetParam.
        /// </summary>
        public void SetLimit(int id, int limit)
        {
            int i = Array.IndexOf(Id, id);
            Limit[i] = limit;
        }

        public void SetLimitLevel(int id, int limit, int level)
        {
            int i = Array.IndexOf(Id, id);
            Limit[i] = limit;
            Level[i] = level;
        }

        /// <summary>
        /// Spends useCount copies from Count without changing Level or Limit.
        /// </summary>
        public void Break(int id, int useCount)
        {
            int i = Array.IndexOf(Id, id);
            Count[i] -= useCount;
            SaveData(false, true);
        }

        /// <summary>
        /// GuildBossPreview choices are ignored. The per-type choice is recorded only while the
        /// current battle type is Normal, and it is stored raw; PresetNumber itself falls back to 1
        /// when num is 0 or not a Preset key.
        /// </summary>
        public void SetSkillSetNum(BattleManager.Type type, int num)
        {
            if (type == BattleManager.Type.GuildBossPreview)
                return;

            if (Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal)
            {
                if (DungeonPreset.ContainsKey(type))
                    DungeonPreset[type] = num;
                else
                    DungeonPreset.Add(type, num);
            }

            PresetNumber = num;

            if (PresetNumber == 0 || !Preset.ContainsKey(PresetNumber))
                PresetNumber = 1;

            SaveData(false, true);
        }

        /// <summary>
        /// GuildBossPreview reads Normal's choice. Without a per-type entry the active PresetNumber
        /// is used. Either value is returned as 1 when 0, but isn't checked against Preset's keys.
        /// </summary>
        public int GetPresetNum(BattleManager.Type dungeon)
        {
            if (dungeon == BattleManager.Type.GuildBossPreview)
                dungeon = BattleManager.Type.Normal;

            if (DungeonPreset.ContainsKey(dungeon))
            {
                if (DungeonPreset[dungeon] == 0)
                    return 1;
                else
                    return DungeonPreset[dungeon];
            }
            else
            {
                if (PresetNumber == 0)
                    return 1;
                else
                    return PresetNumber;
            }
        }

        /// <summary>
        /// Example: ArenaDefensePreset 0, or 4 with only keys 1 to 3, returns GetPresetNum(Normal)
        /// instead.
        /// </summary>
        public int GetArenaPresetNum(bool defense)
        {
            int arenaPresetNum = defense ? ArenaDefensePreset : ArenaAttackPreset;
            if (arenaPresetNum <= 0 || !Preset.ContainsKey(arenaPresetNum))
                return GetPresetNum(BattleManager.Type.Normal);

            return arenaPresetNum;
        }

        /// <summary>
        /// 0 is accepted and means "use the Normal preset"; any other number must be an existing
        /// Preset key, or the error is logged and nothing changes.
        /// </summary>
        public void SetArenaPresetNum(bool defense, int num)
        {
            if (num != 0 && !Preset.ContainsKey(num))
            {
                UnityEngine.Debug.LogError("Arena preset out of range: " + num);
                return;
            }

            if (defense)
                ArenaDefensePreset = num;
            else
                ArenaAttackPreset = num;

            SaveData(false, true);
        }

        /// <summary>
        /// Returns a copy, so callers can edit the list without touching the stored preset.
        /// </summary>
        public List<int> GetCurrentSkillSet(int idx)
        {
            List<int> result = new List<int>();

            if (Preset.ContainsKey(idx))
            {
                for (int i = 0; i < Preset[idx].Count; i++)
                    result.Add(Preset[idx][i]);
            }
            else
            {
                // An unknown preset reads as skillCount empty (-1) slots.
                for (int i = 0; i < skillCount; i++)
                    result.Add(-1);
            }

            return result;
        }

        /// <summary>
        /// Unknown ids give 0, so an empty -1 slot reports level 0 unless -1 is itself in Id.
        /// </summary>
        public int GetLevel(int id)
        {
            if (Id.Contains(id))
            {
                int i = Array.IndexOf(Id, id);
                return Level[i];
            }

            return 0;
        }

        /// <summary>
        /// Same lookup as GetLevel, returning 0 for ids not in Id.
        /// </summary>
        public int GetLimit(int id)
        {
            if (Id.Contains(id))
            {
                int i = Array.IndexOf(Id, id);
                return Limit[i];
            }

            return 0;
        }

        /// <summary>
        /// Uses PresetNumber as is; if it isn't a Preset key, the result is skillCount entries with
        /// id -1.
        /// </summary>
        public PlayerData.EquipmentData[] GetEquipmentDatas()
        {
            var skillset = GetCurrentSkillSet(PresetNumber);
            PlayerData.EquipmentData[] datas = new PlayerData.EquipmentData[skillset.Count];
            for (int i = 0; i < skillset.Count; i++)
            {
                datas[i] = new PlayerData.EquipmentData();
                datas[i].id = skillset[i];
                datas[i].level = GetLevel(skillset[i]);
                datas[i].limit = GetLimit(skillset[i]);
            }

            return datas;
        }

        /// <summary>
        /// Same as GetEquipmentDatas but for the preset chosen for RaidStage, via GetPresetNum's
        /// fallbacks.
        /// </summary>
        public PlayerData.EquipmentData[] GetRaidEquipmentDatas()
        {
            var skillset = GetCurrentSkillSet(GetPresetNum(BattleManager.Type.RaidStage));
            PlayerData.EquipmentData[] datas = new PlayerData.EquipmentData[skillset.Count];
            for (int i = 0; i < skillset.Count; i++)
            {
                datas[i] = new PlayerData.EquipmentData();
                datas[i].id = skillset[i];
                datas[i].level = GetLevel(skillset[i]);
                datas[i].limit = GetLimit(skillset[i]);
            }

            return datas;
        }

        /// <summary>
        /// An unknown id or an idx past the list gives a new default object; idx must not be
        /// negative.
        /// </summary>
        public SkillPotentialData GetPotential(int id, int idx)
        {
            if (Potential.ContainsKey(id) && Potential[id].Count > idx)
                return Potential[id][idx];
            return new SkillPotentialData();
        }

        /// <summary>
        /// A slot counts as opened once its grade is above 0; any negative, missing or null case
        /// returns false.
        /// </summary>
        public bool IsPotentialOpened(int id, int idx)
        {
            List<SkillPotentialData> potential;
            return idx >= 0 &&
                Potential.TryGetValue(id, out potential) &&
                potential != null &&
                idx < potential.Count &&
                potential[idx] != null &&
                potential[idx].grade > 0;
        }

        /// <summary>
        /// Example: Limit 3 and requiredLimit 5 gives false unless the slot is already opened; an
        /// id not in Id always gives false.
        /// </summary>
        public bool IsPotentialAvailable(int id, int idx, int requiredLimit)
        {
            if (idx < 0 || requiredLimit < 0 || Id == null || !Id.Contains(id))
                return false;

            return IsPotentialOpened(id, idx) || GetLimit(id) >= requiredLimit;
        }

        /// <summary>
        /// Slots open in order: idx 2 is changeable only when slot 2 is already opened or slot 1
        /// is.
        /// </summary>
        public bool CanChangePotential(int id, int idx, int requiredLimit)
        {
            return IsPotentialAvailable(id, idx, requiredLimit) &&
                (IsPotentialOpened(id, idx) || idx == 0 || IsPotentialOpened(id, idx - 1));
        }

        public int GetPotentialAlertSeenStep(int id)
        {
            int seenStep;
            return PotentialAlertSeenStep.TryGetValue(id, out seenStep) ? seenStep : 0;
        }

        /// <summary>
        /// Example: seen step 2 and availableStep 3 gives true; availableStep 2 gives false.
        /// </summary>
        public bool IsPotentialAlertUnseen(int id, int availableStep)
        {
            return availableStep > GetPotentialAlertSeenStep(id);
        }

        /// <summary>
        /// Only raises the stored step, returning true when it changed; pass save false to batch
        /// several marks under one later save.
        /// </summary>
        public bool MarkPotentialAlertSeen(int id, int availableStep, bool save = true)
        {
            if (!IsPotentialAlertUnseen(id, availableStep))
                return false;

            PotentialAlertSeenStep[id] = availableStep;
            if (save)
                SaveData(false, true);
            return true;
        }

        /// <summary>
        /// Checks the previous slot idx - 1, so idx must be at least 1.
        /// </summary>
        public bool IsPreUnlock(int id, int idx)
        {
            return Potential.ContainsKey(id) && Potential[id].Count > idx - 1 && Potential[id][idx - 1].grade > 0;
        }

        /// <summary>
        /// An idx past the end appends instead, so idx 5 on a two-entry list lands at position 2.
        /// </summary>
        public void SetPotential(int id, int idx, SkillPotentialData potentialData)
        {
            if (Potential.ContainsKey(id))
            {
                if (Potential[id].Count > idx)
                    Potential[id][idx] = potentialData;
                else
                    Potential[id].Add(potentialData);
            }
            else
                Potential.Add(id, new List<SkillPotentialData> { potentialData });

            SaveData(false, true);
        }

        /// <summary>
        /// Sums values of the given stat across every skill's slots, regardless of equip state or
        /// grade; entries 0.5 and 1.5 give 2.0.
        /// </summary>
        public double GetPotentialStat(Chart.Stat stat)
        {
            double amount = 0;

            foreach (var data in Potential)
            {
                List<SkillPotentialData> list = data.Value;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].type == stat)
                        amount += list[i].value;
                }
            }

            return amount;
        }
    }

    public class RewardBuff
    {
        public int id;
        public Chart.Stat stat;
        public string endTime;
        public int exp;
        public int level;
    }

    /// <summary>
    /// Copies each field of a RewardBuff once at construction; later changes to either object don't
    /// reach the other.
    /// </summary>
    public class RewardBuffDecrypted
    {
        public int id;
        public Chart.Stat stat;
        public string endTime;
        public int exp;
        public int level;

        public RewardBuffDecrypted(RewardBuff data)
        {
            id = data.id;
            stat = data.stat;
            endTime = data.endTime;
            exp = data.exp;
            level = data.level;
        }
    }

    public class SkillBonus
    {
        public int id;
        public Chart.SkillAttribute attribute;
        public int exp;
        public int level;
    }

    /// <summary>
    /// Copies each field of a SkillBonus once at construction; later changes to either object don't
    /// reach the other.
    /// </summary>
    public class SkillBonusDecrypted
    {
        public int id;
        public Chart.SkillAttribute attribute;
        public int exp;
        public int level;

        public SkillBonusDecrypted(SkillBonus data)
        {
            id = data.id;
            attribute = data.attribute;
            exp = data.exp;
            level = data.level;
        }
    }
}
