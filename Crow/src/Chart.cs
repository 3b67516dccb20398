/*
 * Defines the in-memory shape of the game's data tables. Each nested *Table class wraps a rows
 * array of row classes, the public fields of a row are its columns, and lookups scan rows
 * linearly. A few row classes turn their columns into CostItem.Data reward or price lists. They
 * read live multipliers from Singleton<StatusManager>, event and hot-time settings from
 * Singleton<DataManager>, and chance rolls from Rand.Percent. Event and raid rows decide whether a
 * moment falls in their window by comparing ticks, using the ACManager UTC clock when no time is
 * passed. The enums at the end supply the column value types, and TableName holds sheet name
 * strings.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using DG.Tweening;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using static Chart;
using Firebase;
using Firebase.Auth;
using Firebase.Messaging;
using System.Linq;
using Firebase.Extensions;
using Firebase.Analytics;
using TMPro;

/// <summary>
/// Serves as an enclosing scope: the using static Chart directive above lets code in this file name
/// the nested row classes, tables and enums without the Chart prefix.
/// </summary>
public class Chart {
    /// <summary>
    /// Cost types declared after CostType.MAX that still count as persisted. PersistedCostTypes
    /// yields them after the main range, and IsPersistedCostType checks them last. A type added
    /// after MAX in the enum stays unpersisted until it is listed here.
    /// </summary>
    public static readonly CostType[] AppendedPersistedCostTypes = {
        CostType.ArenaCoin,
    };

    /// <summary>
    /// Lazily yields every persisted cost type. It first yields each enum value strictly between
    /// None and MAX in numeric order, skipping server-owned ones, then the appended list. Example:
    /// the sequence starts Exp, Gem, Gold, passes over GuildStageTicket, ends the range at
    /// EventCoin_50 and finishes with ArenaCoin; Gacha_Rate_Weapon and ArenaResetTicket never
    /// appear. Each new enumeration reruns both loops from the start.
    /// </summary>
    public static IEnumerable<CostType> PersistedCostTypes() {
        // The bounds rely on the enum's numeric order. None is 0 and MAX closes the persisted
        // block, so a member inserted anywhere between them is picked up without touching this
        // method.
        for (int i = (int)CostType.None + 1; i < (int)CostType.MAX; i++) {
            if (IsServerOwnedCostType((CostType)i))
                continue;
            yield return (CostType)i;
        }

        // Appended types are yielded without the server-owned check, so listing GuildStageTicket
        // here would make it appear in the sequence.
        for (int i = 0; i < AppendedPersistedCostTypes.Length; i++) {
            yield return AppendedPersistedCostTypes[i];
        }
    }

    /// <summary>
    /// For the current lists, gives the same answer as asking whether the type occurs in
    /// PersistedCostTypes, without enumerating it. ArenaCoin gives true; GuildStageTicket, None,
    /// MAX, Gacha_Rate_Core and ArenaResetTicket give false.
    /// </summary>
    public static bool IsPersistedCostType(CostType type) {
        // The server-owned test comes first, so it overrides both the range test and the appended
        // list.
        if (IsServerOwnedCostType(type))
            return false;

        // The strict bounds exclude None and the MAX sentinel itself.
        if (type > CostType.None && type < CostType.MAX)
            return true;

        // Reached only for values outside the range, such as members declared after MAX or casts
        // of out-of-range integers.
        for (int i = 0; i < AppendedPersistedCostTypes.Length; i++) {
            if (AppendedPersistedCostTypes[i] == type)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The only cost type this check reports as server-owned. It is kept out of the persisted set
    /// even though it sits inside the None..MAX range.
    /// </summary>
    public static bool IsServerOwnedCostType(CostType type) {
        return type == CostType.GuildStageTicket;
    }

    /// <summary>
    /// Despite its Table suffix, this class holds one row's columns directly and has no rows array.
    /// </summary>
    public class BeginnerAttendanceTable
    {
        public int BeginnerAttendanceTable_ID;
        public CostType Beginner_Reward_Type;
        public int Beginner_Reward_Value;
    }
    /// <summary>
    /// Like BeginnerAttendanceTable, this is a single row rather than a wrapper with a rows array.
    /// </summary>
    public class GachaRewardTable
    {
        public int GachaRewardTable_ID;
        public int Gacha_Level;
        public int Gacha_Count;
        public CostType Gacha_Reward_Type;
        public int Gacha_Reward_Id;
        public int Gacha_Reward_Value;
    }
    public class LevelInfo
    {
        public int LevelTable_Id;
        public double Exp;
        public CostType[] Reward_Type;
        public double[] Reward_Value;
    }
    /// <summary>
    /// A plain wrapper around the rows array with no lookup of its own. Here and in the other
    /// wrappers without a helper method, finding a row by ID means scanning rows.
    /// </summary>
    public class LevelTable
    {
        public LevelInfo[] rows;
    }
    public class HighLevelInfo
    {
        public int HighStatGrowTable_Id;
        public Stat Passive_Skill;
        public float Increase_Per_Traning;
        public int Max_Stat_Level_Count;
        public CostType Upgrade_Price_Type;
        public float Upgrade_Price_Value;
        public float Upgrade_Price_Rate;
        public int Unlock_Stat_Id;
        public int Unlock_Stat_Level;
    }
    public class HighLevelTable
    {
        public HighLevelInfo[] rows;
    }
    public class GrowthLevelInfo
    {
        public int StatGrow_Id;
        public Stat Passive_Skill;
        public float Increase_Per_Traning;
        public int Max_Stat_Level_Count;
        public CostType StatGrow_Price_Type;
        public float Stat_Count_A;
        public float Stat_Count_B;
        public float Stat_Count_C;
        public int Unlock_Stat_Id;
        public int Unlock_Stat_Level;

        public string StatName_Title;
        public string StatName_Desc;
        public int Sort_Index;
    }
    public class GrowthLevelTable
    {
        public GrowthLevelInfo[] rows;
    }

    public class GrowthUpgradeInfo
    {
        public int LevelStatGrow_Id;
        public Stat Passive_Skill;
        public float Increase_Per_Traning;
        public int[] Max_Stat_Level_Step;
        public CostType StatGrow_Price_Type;
        public int StatGrow_Price_Value;
        public int Unlock_Stat_Id;
        public int Unlock_Stat_Level;
        public int Sort_Index;
    }
    public class GrowthUpgradeTable
    {
        public GrowthUpgradeInfo[] rows;
    }

    public class GrowthRuneInfo
    {
        public int TreasureTable_Id;
        public Stat Passive_Skill;
        public float Increase_Per_Treasure;
        public int Treasure_Max_Level;
        public float Decrease_Percent;
        public int Decrease_Percent_Level_Count;
        public int Decrease_Percent_Min;
        public string Treasure_Name;
        public string Res_Image;
        public int Sort_Index;
        public int Unlock_Treasure_Id;
        public int Unlock_Treasure_Level;
        public int TreasureTable_Price_Id;
    }
    public class GrowthRuneTable
    {
        public GrowthRuneInfo[] rows;
    }

    public class GrowthOptionInfo
    {
        public int JobPossesionGacha_Id;
        public Stat PossesionList;
        public float Possesion_Percent;
        public float[] Possesion_Value;
        public int Data_Round;
        public float[] Possesion_Value_Percent;
    }
    public class GrowthOptionTable
    {
        public GrowthOptionInfo[] rows;
    }
    public class PossesionListInfo
    {
        public int PossesionList_Id;
        public Stat PossesionList;
        public bool Mark_Percent;
        public int Data_Round;
        public bool Profile_View;
    }
    public class PossesionListTable
    {
        public PossesionListInfo[] rows;
    }
    /// <summary>
    /// Each row keys one text by String_Key and carries one column per language code, so a language
    /// is selected by choosing the field.
    /// </summary>
    public class StringInfo
    {
        public int StringTable_Id;
        public string String_Key;
        public string KR;
        public string EN;
        public string JP;
        public string TW;
        public string PT;
    }
    public class StringTable
    {
        public StringInfo[] rows;
    }
    /// <summary>
    /// Per-currency settings row identified by the CostType in CoinTable_Title. Counts and limits
    /// are doubles, and Coin_Update_Date_Time is kept as unparsed text.
    /// </summary>
    public class CoinInfo
    {
        public int CoinTable_Id;
        public string Coin_Text;
        public CostType CoinTable_Title;
        public string Coin_Name;
        public string Coin_Desc;
        public double Default_Setting_Coin;
        public double Max_Drop_Count;
        public double Max_Possesion_Count;
        public double Daily_Reset_Coin_Value;
        public bool Coin_Value_Contraction;
        public int Sort_Index;
        public bool Display;
        public bool Event_Coin;
        public double Event_Coin_Value;
        public string Coin_Update_Date_Time;
        public int Grade;
        public ClaimContents[] Claim_Contents;
    }
    public class CoinTable
    {
        public CoinInfo[] rows;
    }
    /// <summary>
    /// Enemy_Type is the column EnemyData reads to give bosses every listed equipment item instead
    /// of a single weighted roll.
    /// </summary>
    public class EnemyInfo
    {
        public int EnemyTable_Id;
        public float Chase_Range;
        public float Patrol_Range;
        public float Attack_Speed;
        public float Attack_Range;
        public float Move_Speed;
        public EnemyType Enemy_Type;
        public bool Priority_Type;
        public float Enemy_Scale;
        public bool CrowdControl_Type;
        public bool Undead_Type;
        public string Enemy_Name;
        public string Res_Name;
    }
    public class EnemyTable
    {
        public EnemyInfo[] rows;

        /// <summary>
        /// Linear Array.Find that returns the first row with this id, or null when none matches.
        /// Array.Find throws if rows is null.
        /// </summary>
        public EnemyInfo GetEnemyInfo(int id)
        {
            return Array.Find(rows, (x) => x.EnemyTable_Id == id);
        }
    }

    // #Stage : 스테이지 정보 테이블
    public class StageInfo
    {
        public int Idx;//	스테이지 Idx	int	1001
        public string Map_Img;//	맵 이미지	string	Stage
        public int Chapter_Info;//	챕터 Idx	int	10
        public string Main_Desc;
        public string Sub_Desc;
        public StageType Stage_Type;//	스테이지 타입	int
        public int Stage_Limit_time;//	스테이지 제한 시간	int	60
        public int Enemy_Count;//	몬스터 소환량	int	5
        /// <summary>
        /// Flat list of every enemy in the stage, group after group. Enemy_Hp and Enemy_Damage,
        /// when present, are indexed by the same flat position.
        /// </summary>
        public int[] Enemy_Id;//	몬스터 ID	int	1001
        public double[] Enemy_Hp;//	몬스터 HP	double
        public double[] Enemy_Damage;//	몬스터 데미지

        /// <summary>
        /// Holds running totals, not per-group counts: entry i is the number of enemies in groups 0
        /// through i, so it must not decrease. Example: {3, 5, 9} means groups of 3, 2 and 4
        /// enemies.
        /// </summary>
        public int[] Enemy_Group;//int[]	몬스터 스폰 수치
        /// <summary>
        /// One spawn position per group, indexed like Enemy_Group; this array and the Y array below
        /// must be at least as long as Enemy_Group.
        /// </summary>
        public float[] Enemy_Group_Location_X;
        public float[] Enemy_Group_Location_Y;
        /// <summary>
        /// This and the respawn column are optional per-group arrays. GetEnemyGroups skips them
        /// when null, but when present they need one entry per group.
        /// </summary>
        public int[] Enemy_Spawn_Time;//	몬스터 소환 시간	int	35
        public int[] Enemy_Respawn_Time;//	재소환 시간	int	5
        /// <summary>
        /// Enemy ids that have reward values. The order here sets the column order of Reward_Value.
        /// </summary>
        public int[] Reward_Enemy_Id;//	일반 스테이지 보상 타입	int
        public CostType[] Reward_Type;//	스테이지 보상 타입
        /// <summary>
        /// One chance per reward type, shared by every enemy in the stage.
        /// </summary>
        public float[] Reward_Percent;//	스테이지 보상 확률
        /// <summary>
        /// GetEnemyGroups reads this as a grid, with one row per Reward_Type entry and one column
        /// per Reward_Enemy_Id entry, at Reward_Enemy_Id.Length × k + column. GetRewardValue reads
        /// it at the Reward_Type position directly.
        /// </summary>
        public double[] Reward_Value;//	스테이지 보상 수치
        /// <summary>
        /// The single equipment roll for non-boss enemies. Equipment_Id and Equipment_Drop_Rate
        /// below are parallel arrays used for the weighted pick, and the same array objects are
        /// handed to every EnemyData.
        /// </summary>
        public float Equipment_Drop_Percent;
        public int[] Equipment_Id;//	스테이지 보상 장비 id	int
        public float[] Equipment_Drop_Rate;
        public double Unlock_Battle_Score;
        public int[] BattleCalculator_Step_Enemy_Count;
        public int[] BattleCalculator_Step_Time;
        public CostType[] BattleCalculator_Reward_type;
        public double[] BattleCalculator_Reward_Value;
        public CostType[] Offline_Reward_Type;
        public double[] Offline_Reward_Value;
        public CostType[] EventReward_Type;
        public float EventReward_Percent;
        public float[] EventReward_Percent_Rate;
        public int Reward_Treasure_Count;
        public int[] Reward_Treasure_Id;
        public float[] Reward_Treasure_Percent;
        public double Defense_Hp;
        public Stat[] Reward_Possesion_Type;
        public double[] Reward_Possesion_Value;
        public int Unlock_Stat_Slot;
        public double Damage_Sum_Value;
        public double Recommend_Battle_Score;
        public float[] PC_Location;
        /// <summary>
        /// Expands the flat enemy columns into one EnemyGroup per Enemy_Group entry. Each group
        /// holds its slice of Enemy_Id with hp, damage, EnemyInfo and per-enemy reward data. A
        /// fresh object graph is built on every call. Example: Enemy_Group {3, 5} gives group 0
        /// with Enemy_Id[0..2] and group 1 with Enemy_Id[3] and Enemy_Id[4].
        /// </summary>
        public EnemyGroup[] GetEnemyGroups() {
            EnemyGroup[] enemyGroups = new EnemyGroup[Enemy_Group.Length];
            for (int i = 0; i < Enemy_Group.Length; i++) {
                int enemyCount = Enemy_Group[i];
                // Turns running totals back into counts: group i holds Enemy_Group[i] minus
                // Enemy_Group[i - 1] enemies. A smaller later total gives a negative size, and the
                // array allocation throws.
                if (0 < i) {
                    enemyCount = Enemy_Group[i] - Enemy_Group[i - 1];
                }
                EnemyGroup enemyGroup = new EnemyGroup();
                enemyGroup.enemyDatas = new EnemyData[enemyCount];
                enemyGroup.locationX = Enemy_Group_Location_X[i];
                enemyGroup.locationY = Enemy_Group_Location_Y[i];
                // Spawn and respawn times are copied from the int columns into the group's float
                // fields and stay 0 when the column is null.
                if(Enemy_Respawn_Time != null) enemyGroup.respawnTime = Enemy_Respawn_Time[i];
                if(Enemy_Spawn_Time != null) enemyGroup.startSpawnTime = Enemy_Spawn_Time[i];
                for (int j = 0; j < enemyCount; j++) {
                    int index = j;
                    // The enemy's flat position is the previous group's running total plus its
                    // place in this group. Example: with {3, 5}, the second enemy of group 1 reads
                    // index 3 + 1 = 4.
                    if (0 < i) {
                        index = Enemy_Group[i - 1] + j;
                    }
                    enemyGroup.enemyDatas[j] = new EnemyData();
                    enemyGroup.enemyDatas[j].enemyId = Enemy_Id[index];
                    // Each enemy carries its EnemyInfo from DataManager. EnemyData later reads it
                    // to tell bosses apart.
                    enemyGroup.enemyDatas[j].info = Singleton<DataManager>.Instance.GetEnemyInfo(enemyGroup.enemyDatas[j].enemyId);
                    if(Enemy_Hp != null) enemyGroup.enemyDatas[j].hp = Enemy_Hp[index];
                    if(Enemy_Damage != null) enemyGroup.enemyDatas[j].damage = Enemy_Damage[index];
                    // Reward data is built only when both reward columns exist. Otherwise
                    // rewardDatas stays null, and EnemyData.FillRewardDatas gives no cost rewards
                    // and no equipment, only the possible event coin.
                    if (Reward_Type != null && Reward_Enemy_Id != null) {
                        enemyGroup.enemyDatas[j].rewardDatas = new EnemyRewardData[Reward_Type.Length];
                        for (int k = 0; k < Reward_Type.Length; k++) {
                            // Finds this enemy's column. The id is expected to appear in
                            // Reward_Enemy_Id; the lookup does not depend on k, so the same column
                            // is found on each pass.
                            int EnemyDataIndex = Array.IndexOf(Reward_Enemy_Id, enemyGroup.enemyDatas[j].enemyId);
                            enemyGroup.enemyDatas[j].rewardDatas[k] = new EnemyRewardData();
                            enemyGroup.enemyDatas[j].rewardDatas[k].type = Reward_Type[k];
                            enemyGroup.enemyDatas[j].rewardDatas[k].percent = Reward_Percent[k];
                            // Grid read. With Reward_Enemy_Id {1001, 1002} and Reward_Type {Gold,
                            // Exp}, Reward_Value is laid out as {Gold for 1001, Gold for 1002, Exp
                            // for 1001, Exp for 1002}, so enemy 1002's Exp sits at 2 × 1 + 1 = 3.
                            enemyGroup.enemyDatas[j].rewardDatas[k].value = Reward_Value[Reward_Enemy_Id.Length * k + EnemyDataIndex];
                        }
                        // Equipment settings are stage-wide and attached only when reward data
                        // exists. The arrays are shared by reference, so changing an element
                        // through one enemy changes it for every enemy and for the stage row.
                        enemyGroup.enemyDatas[j].equipmentDropPercents = Equipment_Drop_Percent;
                        enemyGroup.enemyDatas[j].equipmentIds = Equipment_Id;
                        enemyGroup.enemyDatas[j].equipmentDropRates = Equipment_Drop_Rate;
                    }
                }
                enemyGroups[i] = enemyGroup;
            }
            return enemyGroups;
        }
        /// <summary>
        /// Returns the Reward_Value entry at the position of the first matching Reward_Type. It
        /// returns 0 after a debug log when the type is absent (index -1) or Reward_Value is
        /// shorter. Example: Reward_Type {Gold, Exp} with Reward_Value {10, 20} gives 20 for Exp
        /// and 0 for Gem. Reward_Type must not be null, because Array.IndexOf throws on a null
        /// array.
        /// </summary>
        public double GetRewardValue(CostType rewardType) {
            int index = Array.IndexOf(Reward_Type, rewardType);
            if (0 <= index && index < Reward_Value.Length) {
                return Reward_Value[index];
            } else {
                Debug.Log("GetRewardValue  " + Idx.ToString() + " | " + index.ToString());
            }
            return 0;
        }
        /// <summary>
        /// Same lookup over the Offline_Reward_Type and Offline_Reward_Value pair; SurpriseBoxInfo
        /// uses it for the current stage's gold. The log line prints the stage Idx and the index,
        /// which is -1 when the type is missing.
        /// </summary>
        public double GetOfflineRewardValue(CostType rewardType) {
            int index = Array.IndexOf(Offline_Reward_Type, rewardType);
            if(0 <= index && index < Offline_Reward_Value.Length) {
                return Offline_Reward_Value[index];
            }
            else {
                Debug.Log("GetRewardValue  " + Idx.ToString() + " | " + index.ToString());
            }
            return 0;
        }
        /// <summary>
        /// Debug text listing the stage Idx, each reward type with the value at the same position,
        /// then each equipment id. It expects Reward_Type, Reward_Value and Equipment_Id to be
        /// non-null, with Reward_Value at least as long as Reward_Type.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("Idx : ");
            builder.Append(Idx);
            for(int i = 0; i < Reward_Type.Length; i++)
            {
                builder.Append(" | CostType : ");
                builder.Append(Reward_Type[i].ToString());
                builder.Append(" | value : ");
                builder.Append(Reward_Value[i]);
            }
            builder.Append(" | Equipment_Id");
            for(int i = 0; i < Equipment_Id.Length; i++)
            {
                builder.Append(" | " + Equipment_Id[i].ToString());
            }
            return builder.ToString();
        }
    }
    /// <summary>
    /// One drop candidate for an enemy: the cost type, the chance passed to Rand.Percent before
    /// bonuses, and the base amount before hot-time and stat multipliers.
    /// </summary>
    public class EnemyRewardData
    {
        public CostType type;
        public float percent;
        public double value;
    }
    /// <summary>
    /// Runtime description of one enemy to spawn, built by StageInfo.GetEnemyGroups, which also
    /// fills its reward fields.
    /// </summary>
    public class EnemyData
    {
        public int enemyId;
        public EnemyInfo info;
        public double hp;
        public double damage;
        public EnemyRewardData[] rewardDatas;
        /// <summary>
        /// Shared with the stage row and with every other enemy in that stage; see GetEnemyGroups.
        /// </summary>
        public int[] equipmentIds;
        public float equipmentDropPercents;
        public float[] equipmentDropRates;

        /// <summary>
        /// Builds a new list sized for the largest possible result. It reserves one slot per reward
        /// entry, one per equipment id for a boss (one for anything else, or when info is null) and
        /// one for the event coin. Example: three reward entries on a boss with two equipment ids
        /// reserve 3 + 2 + 1 = 6. The rolls inside FillRewardDatas may add fewer.
        /// </summary>
        public List<CostItem.Data> GetRewardDatas() {
            var equipmentCount = info != null && info.Enemy_Type == EnemyType.Boss
                ? (equipmentIds == null ? 0 : equipmentIds.Length)
                : 1;
            var rewards = new List<CostItem.Data>(
                (rewardDatas == null ? 0 : rewardDatas.Length) +
                equipmentCount +
                1
            );
            FillRewardDatas(rewards);
            return rewards;
        }

        /// <summary>
        /// Refills a caller-owned list with one kill's drops, so a single list can be reused across
        /// kills. The list is cleared and its capacity grown but never shrunk. Then each reward
        /// entry, the equipment drop and the event coin are rolled, in that order. All chance and
        /// amount bonuses are read from the singletons at call time, so results follow the player's
        /// current stats.
        /// </summary>
        public void FillRewardDatas(List<CostItem.Data> rewards) {
            if (rewards == null) {
                throw new ArgumentNullException(nameof(rewards));
            }

            // Same capacity formula as GetRewardDatas. It is repeated here because the caller may
            // pass a list that method did not create.
            var equipmentCount = info != null && info.Enemy_Type == EnemyType.Boss
                ? (equipmentIds == null ? 0 : equipmentIds.Length)
                : 1;
            var rewardCapacity =
                (rewardDatas == null ? 0 : rewardDatas.Length) +
                equipmentCount +
                1;

            // Clearing first is needed; without it, a reused list would keep the previous kill's
            // drops.
            rewards.Clear();
            if (rewards.Capacity < rewardCapacity) {
                rewards.Capacity = rewardCapacity;
            }

            // Equipment drops sit inside this block, so an enemy with no reward entries drops no
            // equipment either, only the possible event coin.
            if (rewardDatas != null)
            {
                for (int i = 0; i < rewardDatas.Length; i++)
                {
                    // The drop chance starts at the table percent, and the three material types
                    // add a flat bonus from StatusManager. Example: percent 20 with
                    // EquipMTL_Percent_Up 5 rolls at 25.
                    var percentmulti = rewardDatas[i].percent;
                    switch(rewardDatas[i].type)
                    {
                        case CostType.EquipMTL:
                            percentmulti = rewardDatas[i].percent + Singleton<StatusManager>.Instance.EquipMTL_Percent_Up;
                            break;
                        case CostType.SkillMTL:
                            percentmulti = rewardDatas[i].percent + Singleton<StatusManager>.Instance.SkillMTL_Percent_Up;
                            break;
                        case CostType.AvatarMTL:
                            percentmulti = rewardDatas[i].percent + Singleton<StatusManager>.Instance.AvatarMTL_Percent_Up;
                            break;
                    }
                    // Each reward entry is rolled independently, so a kill can yield any subset of
                    // them.
                    if (Rand.Percent(percentmulti)) {
                        var data = new CostItem.Data();
                        data.type = CostItem.Type.COST;
                        data.costType = rewardDatas[i].type;
                        // A positive hot-time value multiplies the table value. Zero or below
                        // leaves the table value unchanged.
                        var addtiTemp = Singleton<DataManager>.Instance.GetHottimeVal(data.costType);
                        data.amount = addtiTemp > 0f ? rewardDatas[i].value * addtiTemp : rewardDatas[i].value;
                        // The stat multiplier is applied after the hot-time factor. Example: Gold
                        // value 100, hot-time 1.5 and GoldRate 2 give 100 × 1.5 × 2 = 300.
                        // FlameMTL and any unlisted type keep the hot-time-adjusted amount.
                        switch(rewardDatas[i].type)
                        {
                            case CostType.Gold:
                                data.amount *= Singleton<StatusManager>.Instance.GoldRate;
                                break;
                            case CostType.Exp:
                                data.amount *= Singleton<StatusManager>.Instance.ExpRate;
                                break;
                            case CostType.EquipMTL:
                                data.amount *= Singleton<StatusManager>.Instance.EquipMTL_Up_Val;
                                break;
                            case CostType.SkillMTL:
                                data.amount *= Singleton<StatusManager>.Instance.SkillMTL_Up_Val;
                                break;
                            case CostType.AvatarMTL:
                                data.amount *= Singleton<StatusManager>.Instance.AvatarMTL_Up_Val;
                                break;
                            case CostType.FlameMTL:
                                break;
                        }
                        rewards.Add(data);
                    }
                }
                // Bosses drop one of every listed equipment id with no chance roll. This branch
                // reads info.Enemy_Type and equipmentIds without null checks, so both must be set.
                if (info.Enemy_Type == EnemyType.Boss)
                {
                    for (int i = 0; i < equipmentIds.Length; i++)
                    {
                        var data = new CostItem.Data();
                        data.type = CostItem.Type.EQUIPMENT;
                        data.typeId = equipmentIds[i];
                        data.amount = 1;
                        rewards.Add(data);
                    }
                }
                else
                {
                    // Other enemies first roll equipmentDropPercents once, then pick at most one
                    // item by weighted selection.
                    if (Rand.Percent(equipmentDropPercents))
                    {
                        var data = new CostItem.Data();
                        data.type = CostItem.Type.EQUIPMENT;
                        // Weighted pick: a draw between 0 and 100 is compared against running sums
                        // of equipmentDropRates, and the first id whose sum exceeds the draw wins.
                        // Example: rates {50, 30, 20} with draw 65 give sums 50 then 80, so the
                        // second id drops. If the rates add up to less than the draw, nothing is
                        // added. equipmentDropRates needs an entry for each equipment id reached.
                        float randomResult = UnityEngine.Random.Range(0f, 100f);
                        var totalPercent = 0f;
                        for (int i = 0; i < equipmentIds.Length; i++)
                        {
                            totalPercent += equipmentDropRates[i];
                            if(randomResult < totalPercent) {
                                data.typeId = equipmentIds[i];
                                data.amount = 1;
                                rewards.Add(data);
                                break;
                            }
                        }
                    }
                }
            }

            // The event coin is considered only while DataManager names an event drop type. It is
            // rolled even when rewardDatas is null.
            if (CostType.None != Singleton<DataManager>.Instance.eventCoinDropCostType)
            {
                // The chance is a base of 1 plus StatusManager's EventCoin_Percent_Up bonus,
                // passed to Rand.Percent like the table percents.
                if (Rand.Percent(1f+Singleton<StatusManager>.Instance.EventCoin_Percent_Up))
                {
                    var data = new CostItem.Data();
                    data.type = CostItem.Type.COST;
                    data.costType = Singleton<DataManager>.Instance.eventCoinDropCostType;
                    data.amount = 1;
                    // The amount starts at 1 and is scaled by DataManager's EventCoinUpVal for
                    // that coin type.
                    data.amount *= Singleton<DataManager>.Instance.EventCoinUpVal(data.costType);
                    rewards.Add(data);
                }
            }
        }
    }
    /// <summary>
    /// One spawn group: its enemies, the position they spawn at, and the two timing values copied
    /// from the stage's spawn columns.
    /// </summary>
    public class EnemyGroup
    {
        public EnemyData[] enemyDatas;
        public float locationX;
        public float locationY;
        public float respawnTime;
        public float startSpawnTime;
    }
    public class StageTable
    {
        public StageInfo[] rows;

        /// <summary>
        /// Linear scan that returns the first row with this Idx, or null when none matches.
        /// </summary>
        public StageInfo GetStageInfo(int id)
        {
            return Array.Find(rows, (x) => x.Idx == id);
        }
        /// <summary>
        /// Debug summary of every row. It reads the Enemy_Id and Enemy_Group lengths, so each row
        /// needs both arrays. String concatenation in the loop rebuilds the message once per row.
        /// </summary>
        public override string ToString()
        {
            string message = "StageInfo length : " + rows.Length.ToString();
            for(int i = 0; i < rows.Length; i++)
            {
                message += "\nIdx : " + rows[i].Idx.ToString() + " || Chapter_Info : " + rows[i].Chapter_Info.ToString() + " || Enemy_Id.Length : " + rows[i].Enemy_Id.Length.ToString() + " || group.Length : " + rows[i].Enemy_Group.Length.ToString();
            }
            return message;
        }
    }
    /// <summary>
    /// Stage row with one extra column. Because it derives from StageInfo, GetEnemyGroups and the
    /// reward lookups work on it unchanged.
    /// </summary>
    public class JobStageInfo : StageInfo
    {
        public int Unlock_Stage_Slot;
    }
    public class JobStageTable
    {
        public JobStageInfo[] rows;

        /// <summary>
        /// Same first-match lookup as StageTable.GetStageInfo, but it returns the job stage row
        /// type, so the extra column stays reachable.
        /// </summary>
        public JobStageInfo GetStageInfo(int id)
        {
            return Array.Find(rows, (x) => x.Idx == id);
        }
    }
    /// <summary>
    /// Equipment stage row built on StageInfo with three extra columns; the inherited helpers still
    /// apply.
    /// </summary>
    public class EquipmentStageInfo : StageInfo {
        public int Equipment_Count_Value;//	획득량	int	1
        public float[] Grade_Percent;//	장비 장착 재료 레벨업 확률	float
        public float[] Tier_Percent;//	장비 장착 재료 티어별 확률	float
    }
    public class EquipmentStageTable {
        public EquipmentStageInfo[] rows;
        /// <summary>
        /// First-match lookup by Idx over the equipment stage rows, or null when none matches.
        /// </summary>
        public EquipmentStageInfo GetStageInfo(int id) {
            return Array.Find(rows, (x) => x.Idx == id);
        }
    }
    /// <summary>
    /// Shared columns for the weapon, core, ring and costume rows, which add their own ID, text and
    /// resource columns. Code that handles any equipment can take this base type.
    /// </summary>
    public class EquipmentInfo
    {
        public int Grade;
        public int Tier;
        public int Limit;
        public int Max_Level;
        public int Level_Up_Price;//장비 레벨업 비용	int
        public float Level_Up_Price_Rate;
        public Stat[] Possesion_Skill;
        public double[] Possesion_Skill_Value;
        public CalculateType[] Possesion_Skill_Rate_Type;
        public float[] Possesion_Skill_Rate_Value;
        public int[] Possesion_Skill_Max_Level;

        public Stat Equip_Skill;
        public double Equip_Skill_Value;

        public CalculateType Equip_Skill_Rate_Type;
        public float Equip_Skill_Rate_Value;
        public int Equip_Skill_Max_Level;

        public Stat[] Limit_Skill;
        public double[] Limit_Skill_Value;

        public int Set_Group_Id;
        public Stat[] Set_Skill;
        public float[] Set_Skill_Value;
    }
    /// <summary>
    /// Weapon, core and ring rows differ only in the names of their ID, description and resource
    /// columns.
    /// </summary>
    public class WeaponInfo : EquipmentInfo
    {
        public int WeaponTable_Id;
        public string Weapon_Desc;
        public string Weapon_Resource;
    }
    public class WeaponTable
    {
        public WeaponInfo[] rows;
    }
    public class CoreInfo : EquipmentInfo
    {
        public int CoreTable_Id;
        public string Core_Desc;
        public string Core_Resource;
    }
    public class CoreTable
    {
        public CoreInfo[] rows;
    }
    public class RingInfo : EquipmentInfo
    {
        public int RingTable_Id;
        public string Ring_Desc;
        public string Ring_Resource;
    }
    public class RingTable
    {
        public RingInfo[] rows;
    }
    /// <summary>
    /// Named numeric constant. Value is a double for every constant, whatever it counts.
    /// </summary>
    public class ConstInfo
    {
        public int ConstTable_Id;
        public string Const_Name;
        public double Value;
    }
    public class ConstTable
    {
        public ConstInfo[] rows;
    }
    public class SkillInfo
    {
        public int SkillTable_Id;
        public int Skill_Id;
        public int StringArray_Id;
        public string Skill_Name;
        public string Skill_Desc;
        public int Grade;
        public int Limit;
        public int Max_Level;
        public double Level_Up_Price;
        public double Level_Up_Price_Rate;
        public double Consume_Mp;
        public double Consume_Mp_Rate;
        public SkillAttribute Skill_Property;
        public SkillType Skill_Type;
        public SkillTarget Skill_Target;
        public SkillCoefficient Skill_Coefficient_Type;
        public SkillPassiveConditionType1 Condition_Type_1;
        public SkillPassiveConditionType2 Condition_Type_2;
        public Stat Passive_Stat_Type;
        public double Skill_Coefficient_Value;
        public double Skill_Coefficient_Rate_Value;
        public float Attack_Observe_Distance;
        public float Attack_Range;
        public int Attack_Count;
        public int Attack_Action_Count;
        public float Duration_Time;
        public float Cool_Time;
        public float Next_Skill_Cool_Time;
        public float Skill_Percent;
        public float Skill_Percent_Rate;
        public int Skill_Count_Stack;
        public Stat Limit_Skill;
        public double Limit_Skill_Value;
        public string Skill_Icon;
        public int Sort_Index;
    }
    public class SkillTable
    {
        public SkillInfo[] rows;
    }

    public class SkillPotentialInfo
    {
        public int SkillTable_Id;
        public int Skill_Id;
        public int Potential_Step;
        public CostType Potential_Price_Type;
        public double Potential_Unlock_Price_Value;
        public double Potential_Reset_Price_Value;
        public int Potential_Skill_Limit_Value;
        public int Potential_Value;
        public Stat Potential_Passive_Skill_Type;
        public float[] Potential_Passive_Skill_Rate;
        public double Potential_Passive_Skill_Min_Value;
        public double Potential_Passive_Skill_Max_Value;
    }

    public class SkillPotentialTable
    {
        public SkillPotentialInfo[] rows;
    }

    // #SkillBonus : 스킬 경험치 보너스
    public class SkillBonusInfo
    {
        public int SkillBonusTable_Id;
        public SkillAttribute Skill_Property;
        public Stat Passive_Skill;//강화시킬 수치 타입
        public double Increase_Per_BonusLevel;//강화 퍼센트 
        public int Max_Level;
        public float Level_Exp;
        public float Level_Exp_Rate;
    }
    public class SkillBonusTable
    {
        public SkillBonusInfo[] rows;
    }
    // #OfflineReward : 오프라인 보상 테이블
    public class OfflineRewardInfo
    {
        /// <summary>
        /// SurpriseBoxInfo.GetRewardData finds the row whose ID equals the player's OfflineLevel,
        /// so this ID also serves as the offline level.
        /// </summary>
        public int OfflineRewardTable_ID;
        public string OfflineMission_Desc;
        public MissionType OfflineMission_Type;
        public int OfflineMission_Id;//	조건 id	int
        public double OfflineMission_Value;//	조건 수치	int
        /// <summary>
        /// Multiplied by the stage's offline gold value in SurpriseBoxInfo.GetRewardData.
        /// </summary>
        public int OfflineReward_Enemy_Per_Minute;//	분당 처치량	int
        public int OfflineReward_Time;//	보상 시간	7,200
        public Stat OfflineReward_Possesion_Type;
        public double OfflineReward_Possesion_Value;
    }
    public class OfflineRewardTable
    {
        public OfflineRewardInfo[] rows;
    }

    //#Gacha : 가챠 정보 테이블
    [Serializable]
    public class GachaRateInfo
    {
        /// <summary>
        /// GachaRateInfo and GachaCatalogInfo are the only classes in this file marked
        /// [Serializable], so serializers that require that attribute can process them.
        /// </summary>
        public int GachaRateTable_ID;
        public GachaType Gacha_Type;
        public int Gacha_Level;
        public GachaType Gacha_Reward_Type;
        public int Gacha_Reward_Id;
        public double Gacha_Reward_Value;
        public float[] Tier_Percent;
        public float Common;
        public float Uncommon;
        public float Rare;
        public float Heroic;
        public float Legendary;
        public float Mythic;
        public int exp;
    }
    public class GachaRateTable
    {
        public GachaRateInfo[] rows;
    }

    [Serializable]
    public class GachaCatalogInfo
    {
        public int GachaCatalog_Id;
        public string Probability_Name;
        public GachaType Gacha_Type;
        public int Gacha_Level;
        public int GachaRateTable_Id;
        public bool Rate_Up;
    }
    public class GachaCatalogTable
    {
        public GachaCatalogInfo[] rows;
    }
    public class StringArrayInfo
    {
        public int StringArrayTable_Id;
        public string Reference_Table;
        public string[] Reference_Column;
    }

    public class StringArrayTable
    {
        public StringArrayInfo[] rows;
    }

    // #SkillProduce : 스킬 생성 정보 테이블
    public class SkillProduceInfo
    {
        public int SkillProduceTable_Id;
        public int Grade;
        public int[] SkillProduce_List;
        public float[] SkillProduce_Percent;
        public int SkillProduce_Value;
        public string SkillProduce_Desc;
    }
    public class SkillProduceTable
    {
        public SkillProduceInfo[] rows;
    }

    public class PetInfo
    {
        public int Spirit_Id;
        public Stat Passive_Skill;
        public int Max_Level;
        public int[] Unlock_Spirit_Id;//해금 펫 id
        public int[] Unlock_Spirit_Level;//해금 펫 레벨 제한
        public double Unlock_Passive_Skill_Price_Value;
        public double Unlock_Passive_Skill_Value;
        public double Passive_Skill_Price_Value;
        public double Passive_Skill_Increase_Value;
        public string SpiritStat_Name;
        public int Sort_Index;
    }
    public class PetTable
    {
        public PetInfo[] rows;
    }
    public class AvatarInfo
    {

        public int AvatarTable_Id;
        public int Upgrade_Step;
        public MissionType Avatar_Unlock_Mission;//해금 조건 type
        public int Grade;
        public int Avatar_Unlock_Mission_Id;//해금 조건 id
        public double Avatar_Unlock_MIssion_Value;//해금 조건 수치
        public double Upgrade_Price;//아바타 강화 비용
        public double Upgrade_Price_Rate;
        public int Limit_Upgrade_Level;//해당 스탯의 강화 제한 수치, 0=제한없음( 아바타 강화 레벨 증가에 따른 최대 제한 수치)
        public int[] Avatar_Skill_Min_Level;//해금 스킬 레벨 시작
        public int[] Avatar_Skill_Max_Level;//해금 스킬 레벨 제한
        public Stat[] Avatar_Skill;
        public double[] Avatar_Skill_Value;
        public CalculateType Avatar_Skill_Rate_Type;
        public double[] Avatar_Skill_Rate_Value;
        public string Avatar_Title;
        public string Avatar_Mission_Desc;
        public string Avatar_Resource;
        public int Sort_Index;
    }
    public class AvatarTable
    {
        public AvatarInfo[] rows;
    }

    public class DungeonInfo
    {
        public int DungeonTable_Id;
        public DungeonCategory Category;
        public BattleManager.Type Reference_Data;
        public string Dungeon_Img;
        public int Unlock_Level;
        public string Category_Name;
        public string Dungeon_Name;
        public string Dungeon_Desc;
        public string Unlock_Desc;
        public int Sort_Index;
        public string Dungeon_Target;

        /// <summary>
        /// Derived from Reference_Data rather than read from a column. Job stages map to Job, gate
        /// stages map to Dark, and every other battle type falls through to Normal.
        /// </summary>
        public DungeonType type
        {
            get
            {
                switch (Reference_Data)
                {
                    case BattleManager.Type.JobStage:
                        return DungeonType.Job;
                    case BattleManager.Type.GateStage:
                        return DungeonType.Dark;
                }
                return DungeonType.Normal;
            }
        }
    }
    public class DungeonTable
    {
        public DungeonInfo[] rows;
    }

    public class TreasureInfo
    {
        public int TreasureTable_Id;
        public Stat Passive_Skill;
        public float Increase_Per_Treasure;
        public int Treasure_Max_Level;
        public float Decrease_Percent;
        public float Decrease_Percent_Level_Count;
        public float Decrease_Percent_Min;
        public string Treasure_Name;
        public string Res_Image;
        public int Sort_Index;
    }
    public class TreasureTable
    {
        public TreasureInfo[] rows;
    }
    public class RewardBuffInfo
    {
        public int RewardBufftable_Id;
        public int RewardBuff_Exp;
        public Stat[] RewardBuff_Type;
        public double[] RewardBuff_Value;
    }
    public class RewardBuffTable
    {
        public RewardBuffInfo[] rows;
    }
    /// <summary>
    /// The doubled Info suffix keeps the row name distinct from PassInfo below.
    /// </summary>
    public class PassInfoInfo
    {
        
        public int PassInfoTable_Id;
        public PassType Pass_Type;
        public int Category;
        public string Name;
        public MissionType Mission_Type;
        public PassPopupType Popup_Type;
        public bool Reset_Type;
        public int Sort_idx;
        public int[] ShopTable_Id;
    }
    public class PassInfoTable
    {
        public PassInfoInfo[] rows;
    }
    public class PassInfo
    {
        public int PassTable_Id;
        public PassType Pass_Type;
        public int Pass_Category;
        public int Mission_Value;
        public CostType Normal_Reward_Type;
        public double Normal_Reward_Value;
        public CostType Ads_Reward_Type;
        public double Ads_Reward_Value;
        public CostType Purchase_Reward_Type;
        public double Purchase_Reward_Value;
        public CostType Purchase_Reward_Type_2;
        public double Purchase_Reward_Value_2;
    }
    public class PassTable
    {
        public PassInfo[] rows;
    }
    /// <summary>
    /// Shop product row. Its reward arrays are read together by position, and Product_Reward_Type's
    /// length decides how many reward entries a purchase yields. NormalizeRewardArrays lets the
    /// other arrays be missing or shorter.
    /// </summary>
    public class ShopInfo {
        public int ShopTable_ID;
        public string Product_Text;
        public ShopCategory Product_Category;
        public ShopSubCategory Product_Sub_Category;
        public ShopPeriod Purchase_Limit_Type;//	구매 수량 초기화 기준 - 일간, 주간, 월간	int
        public int Purchase_Limit_Count;//	구매 수량 제한 값	int	3
        public ShopPriceType Price_Type;//	숍 상품 재화 타입	int	3
        public int Price_Value;
        public CostItem.Type[] Product_Reward_Type;
        public int[] Product_Id;
        public CostType[] Product_Type;
        public double[] Product_Value;
        public double[] Product_First_Bonus_Value;
        public double Product_Mileage_Value;
        public CostType[] Daily_Product_Type;
        public double[] Daily_Product_Value;
        public int Daily_Product_Number;
        public int Top_Stage_Change_Value;
        public bool Product_Popup_Type;//	보상 후 팝업 타입 일반(1) / 룰렛(2) Bool
        public bool Product_Mail_Popup;//	우편으로 자동 보상팝업	Bool
        public ShopLabelType Product_Label_Type;//	라벨문구 타입	int
        public int Product_Label_Value;//	라벨문구 수치	int
        public string StorePurchaseCode_AOS;//	구매 코드	Str
        public string StorePurchaseCode_iOS;//	구매 코드	Str
        public int Product_Link_StorePurchaseCode;//	구매 코드	Str
        public string Product_Name;//	Name
        public string Product_Desc1;//	상품 설명 (툴팁용)
        public string Product_Desc2;
        public string Res_Name;//	상품 이미지
        public int Category_Sort_Index;
        public int Sort_Index;
        public bool Subsciption_Type;
        public ContentsLockType Product_Open_Type;
        public int Product_Open_Value;
        public bool Recommend_Popup;
        public bool Recommend_Pass;
        public int Event_Time;
        public int Event_Link_StorePurchaseCode;
        public bool Preview;
        public int PackageId;
        
        /// <summary>
        /// Replaces any missing reward array with an empty one, so the loops and the Length &gt; i
        /// guards below work without null checks. It assigns the fields, so the row keeps the empty
        /// arrays afterwards; Array.Empty returns one cached instance per element type.
        /// </summary>
        private void NormalizeRewardArrays()
        {
            Product_Reward_Type = Product_Reward_Type ?? Array.Empty<CostItem.Type>();
            Product_Id = Product_Id ?? Array.Empty<int>();
            Product_Type = Product_Type ?? Array.Empty<CostType>();
            Product_Value = Product_Value ?? Array.Empty<double>();
            Product_First_Bonus_Value = Product_First_Bonus_Value ?? Array.Empty<double>();
            Daily_Product_Type = Daily_Product_Type ?? Array.Empty<CostType>();
            Daily_Product_Value = Daily_Product_Value ?? Array.Empty<double>();
        }

        /// <summary>
        /// Returns a new list filled by FillRewardDatas.
        /// </summary>
        public List<CostItem.Data> GetRewardDatas() {
            var datas = new List<CostItem.Data>();
            FillRewardDatas(datas);
            return datas;
        }

        /// <summary>
        /// Refills the caller's list with what one purchase grants. Special entries for certain
        /// product IDs come first, then one entry per Product_Reward_Type element. Only
        /// Product_Reward_Type's length sets the entry count; the other arrays may be shorter and
        /// are read only where they reach.
        /// </summary>
        public void FillRewardDatas(List<CostItem.Data> rewardDatas) {
            if (rewardDatas == null) {
                throw new ArgumentNullException(nameof(rewardDatas));
            }

            // Cleared before normalizing, so a reused list never mixes two products.
            rewardDatas.Clear();
            NormalizeRewardArrays();

            // Fixed product IDs add an entry of the CostItem type shown, with no cost type or
            // amount set here, ahead of the regular rewards. IDs 1110 and 1111 share one entry
            // type.
            if (ShopTable_ID == 1100)
            {
                var data2 = new CostItem.Data();
                data2.type = CostItem.Type.REMOVE_ADVERTISE;
                rewardDatas.Add(data2);
            }
            if(ShopTable_ID == 1900)
            {
                var data3 = new CostItem.Data();
                data3.type =  CostItem.Type.AUTO_SURPRISEBOX;
                rewardDatas.Add(data3);
            }
            if(ShopTable_ID == 1110 || ShopTable_ID == 1111)
            {
                var data = new CostItem.Data();
                data.type =  CostItem.Type.AUTO_STAGEMOVE;
                rewardDatas.Add(data);
            }

            for (int i = 0; i < Product_Reward_Type.Length; i++)
            {
                CostItem.Data data = new CostItem.Data();
                data.type = Product_Reward_Type[i];
                // Precedence within one slot: Product_Type with Product_Value sets the cost, and a
                // positive Product_Id sets typeId. A positive Product_Value then sets the amount
                // again, and a non-None Daily_Product_Type replaces both cost type and amount.
                // Example: Product_Type Gem with value 500 and Daily_Product_Type Gold with daily
                // value 1000 ends as Gold 1000.
                if (Product_Type.Length > i && CostType.None != Product_Type[i])
                {
                    data.costType = Product_Type[i];
                    if(Product_Value.Length > i)
                        data.amount = Product_Value[i];
                }
                // Ids of 0 or below count as unset and leave typeId at its default.
                if(Product_Id.Length > i && Product_Id[i] > 0)
                    data.typeId = Product_Id[i];
                // This also sets the amount for slots with no cost type, such as items identified
                // only by Product_Id. Zero or negative values leave the amount as it was.
                if(Product_Value.Length > i && Product_Value[i] > 0)
                    data.amount = Product_Value[i];
                if (Daily_Product_Type != null && Daily_Product_Type.Length > i && CostType.None != Daily_Product_Type[i])
                {
                    data.costType = Daily_Product_Type[i];
                    if (Daily_Product_Value != null && Daily_Product_Value.Length > i)
                        data.amount = Daily_Product_Value[i];
                }
                // An entry is added for every slot, even when no column set a cost type or amount.
                rewardDatas.Add(data);
            }
        }

        /// <summary>
        /// Builds the extra rewards for a first purchase from Product_First_Bonus_Value. It returns
        /// null, not an empty list, when that column is empty or its first value is 0, so callers
        /// must check for null. It allocates a new list on each call, and of the fixed-ID entries
        /// it adds only the REMOVE_ADVERTISE one.
        /// </summary>
        public List<CostItem.Data> GetFirstBonusRewardDatas() {
            NormalizeRewardArrays();
            if (Product_First_Bonus_Value.Length == 0 || Product_First_Bonus_Value[0] == 0)
                return null;
            var datas = new List<CostItem.Data>();
            if(ShopTable_ID == 1100)
            {
                var data2 = new CostItem.Data();
                data2.type = CostItem.Type.REMOVE_ADVERTISE;
                datas.Add(data2);
            }
            for (int i = 0; i < Product_Reward_Type.Length; i++)
            {
                CostItem.Data data = new CostItem.Data();
                data.type = Product_Reward_Type[i];
                // Cost-typed and id-typed slots both take their amount from the first-bonus column
                // at the same position; a slot with neither keeps the default amount. A non-None
                // daily type still overrides with the daily value, as in FillRewardDatas.
                if (Product_Type.Length > i && CostType.None != Product_Type[i])
                {
                    data.costType = Product_Type[i];
                    if(Product_First_Bonus_Value.Length > i)
                        data.amount = Product_First_Bonus_Value[i];
                }
                if(Product_Id.Length > i && Product_Id[i] > 0)
                {
                    data.typeId = Product_Id[i];
                    if(Product_First_Bonus_Value.Length > i)
                        data.amount = Product_First_Bonus_Value[i];
                }
                if (Daily_Product_Type != null && Daily_Product_Type.Length > i && CostType.None != Daily_Product_Type[i])
                {
                    data.costType = Daily_Product_Type[i];
                    if (Daily_Product_Value != null && Daily_Product_Value.Length > i)
                        data.amount = Daily_Product_Value[i];
                }
                datas.Add(data);
            }
            return datas;
        }

        /// <summary>
        /// Describes what the player pays. Price_Type picks the CostItem type and, for currency
        /// prices, the matching cost type. The amount is set to Price_Value in every case,
        /// including Cash and Ads, where no cost type is set. Example: Gem with Price_Value 300
        /// gives {COST, Gem, 300}.
        /// </summary>
        public CostItem.Data GetPurchaseData() {
            CostItem.Data data = new CostItem.Data();

            // Every ShopPriceType except None and KnightPartsMTL has a case; those two leave type
            // and costType at the defaults of a new CostItem.Data.
            switch (Price_Type) {
                case ShopPriceType.Ads:
                data.type = CostItem.Type.ADVERTISE;
                break;
                case ShopPriceType.Mileage:
                data.type = CostItem.Type.COST;
                data.costType = CostType.Mileage;
                break;
                case ShopPriceType.Gem:
                data.type = CostItem.Type.COST;
                data.costType = CostType.Gem;
                break;
                case ShopPriceType.EventCoin_2:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_2;
                break;
                case ShopPriceType.EventCoin_4:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_4;
                break;
                case ShopPriceType.EventCoin_6:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_6;
                break;
                case ShopPriceType.EventCoin_8:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_8;
                break;
                case ShopPriceType.EventCoin_10:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_10;
                break;
                case ShopPriceType.EventCoin_12:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_12;
                break;
                case ShopPriceType.EventCoin_14:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_14;
                break;
                case ShopPriceType.EventCoin_16:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_16;
                break;
                case ShopPriceType.EventCoin_18:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_18;
                break;
                // Cash sets only the item type, like Ads above; no cost type is assigned.
                case ShopPriceType.Cash:
                data.type = CostItem.Type.CASH;
                break;
                case ShopPriceType.Friend_Point:
                data.type = CostItem.Type.COST;
                data.costType = CostType.FriendPoint;
                break;
                case ShopPriceType.EventCoin_20:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_20;
                break;
                case ShopPriceType.EventCoin_22:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_22;
                break;
                case ShopPriceType.EventCoin_24:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_24;
                break;
                case ShopPriceType.EventCoin_26:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_26;
                break;
                case ShopPriceType.EventCoin_28:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_28;
                break;
                case ShopPriceType.EventCoin_30:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_30;
                break;
                case ShopPriceType.EventCoin_32:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_32;
                break;
                case ShopPriceType.EventCoin_34:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_34;
                break;
                case ShopPriceType.EventCoin_36:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_36;
                break;
                case ShopPriceType.EventCoin_38:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_38;
                break;
                case ShopPriceType.EventCoin_40:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_40;
                break;
                case ShopPriceType.EventCoin_42:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_42;
                break;
                case ShopPriceType.EventCoin_44:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_44;
                break;
                case ShopPriceType.EventCoin_46:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_46;
                break;
                case ShopPriceType.EventCoin_48:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_48;
                break;
                case ShopPriceType.EventCoin_50:
                data.type = CostItem.Type.COST;
                data.costType = CostType.EventCoin_50;
                break;
            }

            data.amount = Price_Value;
            return data;
        }
        /// <summary>
        /// Decides whether the product counts as unlocked from Product_Open_Type and
        /// Product_Open_Value, reading the player's progress from DataManager. When
        /// AppReviewMode.UnlockProgressionGates is set, every product counts as unlocked.
        /// </summary>
        public bool IsUnlock() {
            if (AppReviewMode.UnlockProgressionGates) {
                return true;
            }

            // The comparisons differ by lock type. Guide needs the current guide index strictly
            // above the value, while Level and Stage accept equality. Example: Product_Open_Value
            // 10 unlocks at player level 10, but a guide index of 10 still locks. None and any
            // unlisted type count as unlocked.
            switch (Product_Open_Type) {
                case ContentsLockType.Guide:
                  return Product_Open_Value < Singleton<DataManager>.Instance.GetGuideIdx();
                case ContentsLockType.Level:
                  return Product_Open_Value <= Singleton<DataManager>.Instance.GetPlayerLevel();
                case ContentsLockType.Stage:
                  return Product_Open_Value <= Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.Normal);
				// Chapter gates call IsChapterClearAll on the user's StageJudgmentData table with
				// Product_Open_Value.
				case ContentsLockType.ChapterClear:
					return Singleton<DataManager>.Instance.GetTable<User.StageMissionData>("StageJudgmentData").IsChapterClearAll(Product_Open_Value);
            }

            return true;
        }
    }
	/// <summary>
	/// The wrapper that EventPurchaseInfo fetches through DataManager.GetChart with the name
	/// "Shop".
	/// </summary>
	public class ShopTable
    {
        public ShopInfo[] rows;
    }

    // #Attendance | 출석체크 테이블
    public class AttendanceInfo
    {
        public int AttendanceTable_Id;//	출석체크 ID	int	1001
        public int date;//	날짜	int	1
        public CostType Reward_Type;//	재화 종류	str
        public double Reward_Value;//	재화 수치	int
        public CostType Reward_Ads_Type;//	광고 재화 종류	str
        public double Reward_Ads_Value;//	광고 재화 수치	int
    }

    public class AttendanceTable
    {
        public AttendanceInfo[] rows;
    }

    // #Mission : 미션 테이블
    public class MissionInfo
    {
        public int MissionTable_Id;
        public MissionCategory Category;//	미션 분류	Int
        public string Mission_Desc;//	미션 설명문	str
        public MissionType Mission_Type;//	미션 종류	Int
        public int Mission_Id;//	미션 대상	int
        public double Mission_Value;//	미션 수치	int
        public bool Count_Check;//	수치 기준 여부	bool
        public CostType Reward_Type;//	보상 종류	int
        public double Reward_Value;//	보상 수단	int
        public CostType Reward_Ads_Type;//	광고 재화 종류	str
        public double Reward_Ads_Value;//	광고 재화 수치	int
        public int Sort_Index;
    }
    public class MissionTable
    {
        public MissionInfo[] rows;
    }

    // #Tutorial : 튜토리얼 테이블
    public class TutorialInfo
    {
        public int TutorialTable_Id;
        public int depth;
        public int Step;//	실행될 튜토리얼	int
        public string Text;//	튜토리얼 대사	str
        public TutorialAction Action;//	연출 효과	int
        public string Target;
        public GuideTooltip.Direction Msg_Position;//	출력 방향	str
        public string Msg_Desc;//	실행 조건	str
        public bool RedDot;
        public int Show_Time;
        public bool Mission_Complete;//	미션 처리 제한	bool

        /// <summary>
        /// Returns the text TextManager.Get gives for Msg_Desc, so that column holds a lookup key
        /// rather than display text.
        /// </summary>
        public string GetMessage()
        {
            return TextManager.Get(Msg_Desc);
        }
    }
    public class TutorialTable
    {
        public TutorialInfo[] rows;
    }
    public class GuideMissionInfo
    {
        public int GuideMission_Id;//	튜토리얼 ID	int	1001
        public int Step;//	조건 페이지	int
        public MissionType Mission_Type;//	미션 종류	int
        public int Mission_Id;//	미션 대상	int
        public double Mission_Value;//	미션 수치	double
        public bool Count_Check;//	수치 기준 여부	bool
        public CostType Reward_Type;//	보상 종류	int
        public Stat Reward_Stat;//	보상 수단	int
        public double Reward_Value;//	보상 수단	int
        public GuideMissionCompletionType Mission_Completion_Type;//	미션 수동 처리 타입	str
        public string Mission_Desc;//	미션 수행 조건 텍스트	str
        public int Sort_Index;
    }
    public class GuideMissionTable
    {
        public GuideMissionInfo[] rows;
    }

    // #Coupon : 쿠폰
    public class CouponInfo
    {
        public int Coupon_Id;//	쿠폰 ID
        public string Coupon_Text;//	쿠폰 설명	STR	쿠폰 입력
        public string Coupon_Key;//	쿠폰 입력 키
        public CostType[] Reward_Type;//	보상 재화 타입	str
        public double[] Reward_Value;//	보상 재화 수치	int
        public string Coupon_Start_Date;//	쿠폰 시작일	str
        public string Coupon_End_Date;//	쿠폰 종료일	str
        public string iOS_Coupon_Desc;//	iOS 쿠폰 설명	str
        public ContentsLockType Open_Type;
        public int Open_Value;

        /// <summary>
        /// Pairs Reward_Type and Reward_Value by position into COST entries in a new list;
        /// Reward_Value must be at least as long as Reward_Type. The date and Open_Type columns are
        /// not checked here.
        /// </summary>
        public List<CostItem.Data> GetRewardData()
        {
            var rewardDatas = new List<CostItem.Data>();
            for (int i = 0; i < Reward_Type.Length; i++)
            {
                var data = new CostItem.Data();
                data.type = CostItem.Type.COST;
                data.costType = Reward_Type[i];
                data.amount = Reward_Value[i];
                rewardDatas.Add(data);
            }
            return rewardDatas;
        }
    }

    public class CouponTable
    {
        public CouponInfo[] rows;
    }

	// #ForbbidenWord : 금지어 테이블
    public class ForbiddenWordInfo
    {
        public int ForbiddednWordTable_Id;
        public string Forbidden_Word;
    }
    public class ForbiddenWordTable
    {
        public ForbiddenWordInfo[] rows;
    }

    // #Hottime : 핫타임 테이블
    public class HottimeInfo
    {
        public int HotTimeTable_ID;
        public string Event_Day;
        public string Event_Time_Start;
        public string Event_Time_End;
        public CostType[] Event_Coin_Type;
        public float[] Event_Coin_Value;
        /// <summary>
        /// Returns the multiplier listed for this cost type, or 0 when the row does not list it;
        /// with duplicates, the first one wins. Example: Event_Coin_Type {Gold, Exp} with
        /// Event_Coin_Value {1.5, 2} gives 2 for Exp and 0 for Gem. Event_Coin_Value needs an entry
        /// for every listed type.
        /// </summary>
        public float GetVal(CostType type) {
            if (Event_Coin_Type.Contains(type))
            {
                var idx = Array.IndexOf(Event_Coin_Type, type);
                return Event_Coin_Value[idx];
            }
            return 0f;
        }
    }
    public class HottimeTable
    {
        public HottimeInfo[] rows;
    }

    // #ContentsLock : 컨텐츠 잠금
    public class ContentsLockInfo
    {
        public int ContentsLockTable_ID;

        public ContentsLockType Open_Type;//	열리는 조건
        public int Open_Value;//	수치
        public ContentsCategory Category;//	구분할 카테고리
        public ContentsSubCategory Sub_Category;
        public bool Lock_Show;//	잠금 상태 구분
        public bool Lock_Type;//	상위 카테고리 잠금여부
        public bool Default;//	기본 오픈 여부
        public string ContentsLockTable_Desc;//	Type 설명
        public bool Dungeon_Lock;//	던전
        public bool Unlock_Popup;//	최초해금팝업
    }
    public class ContentsLockTable
    {
        public ContentsLockInfo[] rows;
    }

    /// <summary>
    /// Costume row built on EquipmentInfo. It adds its own open condition in Open_Type and
    /// Open_Value, the same ContentsLockType pairing that ShopInfo uses.
    /// </summary>
    public class CostumeInfo : EquipmentInfo
    {
        public int CostumeTable_Id;//	의상 ID
        public int Set_Id;
        public CostumeParts Costume_Type;//	의상 파츠
        public string Costume_Name;//	의상 이름
        public string Costume_Desc;//	의상 설명
        public string Costume_Resource;//	의상 리소스
        public int Costume_Point;//	의상 포인트
        public int Sort_Index;
        public ContentsLockType Open_Type;
        public int Open_Value;

        /// <summary>
        /// Debug text; the Idx label prints Set_Id, not CostumeTable_Id.
        /// </summary>
        public override string ToString()
        {
            return "CostumeInfo" +
                "\nCostumeTable_ID : " + CostumeTable_Id.ToString() +
                "\nIdx : " + Set_Id.ToString() +
                "\nParts : " + Costume_Type.ToString() +
                "\nCostume_Name : " + Costume_Name +
                "\nCostume_Resource : " + Costume_Resource +
                "\nGrade : " + Grade.ToString();
        }
    }

    public class CostumeTable
    {
        public CostumeInfo[] rows;
    }

    public class CostumeBonusInfo
    {
        public int CostumeBonusTable_Id;
        public int Costume_Point;
        public Stat[] Possesion_Skill;
        public float[] Possesion_Skill_Value;
    }

    public class CostumeBonusTable
    {
        public CostumeBonusInfo[] rows;
    }

    public class NewAttendanceInfo
    {
        public int AttendanceTable_Id;
        public int date;
        public NewAttendanceRewardType Reward_Type;
        public double Reward_Value;
        public NewAttendanceRewardType Reward_Bonus_Type;
        public double Reward_Bonus_Value;
    }

    public class NewAttendanceTable
    {
        public NewAttendanceInfo[] rows;
    }

    public class CostumeCombineInfo
    {
        public int CostumeCombineTable_Id;
        public int Grade;
        public CostumeParts Costume_Type;
        public float[] Grade_Percent;
        public CostType Pay_Type;
        public double Pay_Count;
        public float[] Pay_Percent;
    }

    public class CostumeCombineTable
    {
        public CostumeCombineInfo[] rows;
    }

    public class RandomBoxInfo
    {
        public int RandomBoxTable_Id;
        public string RandomBox_Name;
        public string RandomBox_Desc;
        public int Grade;
        public GachaType Reward_Type;
        public int[] Reward_Id;
        public double[] Reward_Value;
        public float[] Reward_Percent;
        public string RandomBox_Resource;
    }

    public class RandomBoxTable
    {
        public RandomBoxInfo[] rows;
    }

    /// <summary>
    /// One event's schedule row. The start and end strings are parsed to ticks lazily and cached.
    /// The event counts as running from the start tick through the end tick inclusive, unless
    /// DataManager's EventSchedule rejects its Event_Id.
    /// </summary>
    public class EventInfoInfo
    {
        public int Event_Id;
        public int EventInfoTable_Id;
        public int Category;
        public EventType Type;
        public string Popup_Type;
        public bool Reset_Type;
        public string Event_Start_Date;
        public string Event_End_Date;
        public int ShopTable_Id;

        /// <summary>
        /// The exact format tried first: two-digit month and day, four-digit year, hour without a
        /// leading zero, then minutes and seconds, parsed with the invariant culture.
        /// </summary>
        const string ChartDateFormat = "MM/dd/yyyy H:mm:ss";

        /// <summary>
        /// Cache state: the source field holds the exact string object last parsed, and the value
        /// field holds its tick.
        /// </summary>
        string startTickSource = null;
        long startTickValue;
        string endTickSource = null;
        long endTickValue;

        /// <summary>
        /// Falls back to the project's string ToDateTime extension when the text is empty or not in
        /// ChartDateFormat. What that extension does with such input decides the result.
        /// </summary>
        static long ParseChartTick(string source) {
            if (!string.IsNullOrEmpty(source) &&
                DateTime.TryParseExact(source, ChartDateFormat,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var exact)) {
                return exact.ToTick();
            }
            return source.ToDateTime().ToTick();
        }

        long GetStartTick() {
            // Reparses only when Event_Start_Date is a different string object from the cached
            // one. Strings are immutable, so the same reference always means the same text. A null
            // date is never cached and is parsed again on every call.
            if (startTickSource == null || !ReferenceEquals(startTickSource, Event_Start_Date)) {
                startTickValue = ParseChartTick(Event_Start_Date);
                startTickSource = Event_Start_Date;
            }
            return startTickValue;
        }

        long GetEndTick() {
            // Same reference-based cache for the end date.
            if (endTickSource == null || !ReferenceEquals(endTickSource, Event_End_Date)) {
                endTickValue = ParseChartTick(Event_End_Date);
                endTickSource = Event_End_Date;
            }
            return endTickValue;
        }

        /// <summary>
        /// Both ends are inclusive: a time equal to the start or end tick counts as inside the
        /// window.
        /// </summary>
        public bool IsCurrentDate(DateTime dateTime) {
            var tick = dateTime.ToTick();
            if(GetStartTick() <= tick && tick <= GetEndTick())
                return true;
            return false;
        }

        /// <summary>
        /// Checks EventSchedule rejection first, which skips parsing for rejected events, then
        /// tests the ACManager UTC time.
        /// </summary>
        public bool IsCurrentDate() {
            var schedule = Singleton<DataManager>.Instance.EventSchedule;
            if (schedule.IsRejected(Event_Id))
                return false;

            var now = Singleton<ACManager>.Instance.dateTimeUtc;
            return IsCurrentDate(now);
        }

        /// <summary>
        /// Ticks left until the end, or 0 when the event is not running or is rejected. Because the
        /// end is inclusive, the value is 0 at the exact end tick. The difference is cast to int,
        /// so it must fit in an int in whatever unit ToTick uses.
        /// </summary>
        public int GetRemainTime()
        {
            if(!IsCurrentDate())
                return 0;
            var now = Singleton<ACManager>.Instance.dateTimeUtc;
            return (int)(GetEndTick() - now.ToTick());
        }
    }
    public class EventInfoTable
    {
        public EventInfoInfo[] rows;
    }

    public class EventMissionInfo
    {
        public int EventMissionTable_Id;
        public int EventMission_Id;
        public int Event_Id;
        public MissionCategory Category;
        public EventMissionType EventMission_Type;
        public string Name;
        public MissionType Mission_Type;
        public int Mission_Id;
        public int Mission_Value;
        public bool Count_Check;
        public CostType[] Reward_Type;
        public double[] Reward_Value;
        public string Mission_Desc;
        public int Sort_Index;
    }
    public class EventMissionTable
    {
        public EventMissionInfo[] rows;
    }

    public class EventRewardInfo
    {
        public int EventRewardTable_Id;
        public int EevntReward_Id;
        public int Event_Id;
        public CostType Target_Type;
        public double Target_Value;
        public ShopPeriod Reward_Limit_Type;
        public int Reward_Limit_Value;
        public CostItem.Type Normal_Product_Type;
        public int Normal_Product_Id;
        public CostType Normal_Reward_Type;
        public double Normal_Reward_Value;
        public CostItem.Type Purchase_Product_Type;
        public int Purchase_Product_Id;
        public CostType Purchase_Reward_Type;
        public double Purchase_Reward_Value;
        public int Sort_Index;
    }
    public class EventRewardTable
    {
        public EventRewardInfo[] rows;
    }

    public class EventShopInfo
    {
        public int Event_Id;
        public int EventShopTable_Id;
        public int Category;
        public string Product_Text;
        public ShopPeriod Purchase_Limit_Type;
        public int Purchase_Limit_Count;
        public CostType Price_Type;
        public double Price_Value;
        public CostType Product_Type;
        public double Product_Value;
        public int Sort_Index;
        /// <summary>
        /// Returns a single COST item of Product_Type and Product_Value; the price columns are not
        /// part of it.
        /// </summary>
        public CostItem.Data GetRewardData() {
            return new CostItem.Data { 
                type = CostItem.Type.COST,
                costType = Product_Type,
                amount= Product_Value
            };
        }
    }
    public class EventShopTable
    {
        public EventShopInfo[] rows;
    }

    public class EventAttendanceInfo
    {
        public int Event_Id;
        public int EventAttendance_Id;
        public int EventAttendanceTable_Id;
        public int Date;
        public CostType[] Reward_Type;
        public double[] Reward_Value;
        public CostType[] Reward_Ads_Type;
        public double[] Reward_Ads_Value;
        public string EventAttendance_Desc;
    }
    public class EventAttendanceTable
    {
        public EventAttendanceInfo[] rows;
    }

    public class EventPurchaseInfo
    {
        public int Event_Id;
        public int EventShopList_Id;
        public int EventshopListTable_Id;
        public string Product_Text;
        public string Purchase_Type;
        public string Price_Type;
        public bool Product_Popup_Type;
        public int[] Product_Popup_Link;
        public int View_Product;
        public int Product_Unlock;
        public int Sort_Index;

        /// <summary>
        /// Finds the shop row shown for this entry by matching View_Product in the Shop chart.
        /// SingleOrDefault returns null when none matches and throws if two rows share the ID.
        /// </summary>
        public ShopInfo GetShopInfo() {
            var table = Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop");
            return table.rows.SingleOrDefault(x => x.ShopTable_ID == View_Product);
        }

        /// <summary>
        /// Returns the Shop rows whose ID appears in Product_Popup_Link, in the Shop table's order
        /// rather than the link order. Product_Popup_Link must not be null.
        /// </summary>
        public ShopInfo[] GetShopInfos() {
            var table = Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop");
            return table.rows.Where(x => Product_Popup_Link.Contains(x.ShopTable_ID)).ToArray();
        }

        /// <summary>
        /// Returns true as soon as one linked product has an event purchase count above 0. It also
        /// returns true when ShopData holds a purchase record whose storeId matches that product
        /// and which DataManager places inside this event's purchase window.
        /// </summary>
        public bool IsPurchased() {
            var table = Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop");
            var infos = table.rows.Where(x => Product_Popup_Link.Contains(x.ShopTable_ID)).ToArray();
            var eventData = Singleton<DataManager>.Instance.GetTable<User.EventData>(Singleton<DataManager>.Instance.GetEventTableName(Event_Id));
            var shopData = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData");
            for(int i = 0; i < infos.Length; i++) {
                if(eventData.GetPurchaseCount(infos[i]) > 0)
                    return true;
                // storeId is compared as text, so the numeric ID is converted with ToString first.
                if(shopData.purchasedDatas.Exists(x => x.storeId == infos[i].ShopTable_ID.ToString() &&
                    Singleton<DataManager>.Instance.IsEventPurchaseInShopWindow(Event_Id, x)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first positive purchase count among the linked products in Shop-table order,
        /// or 0. Cash products are counted through ShopData with this Event_Id, and every other
        /// price type through the event's own user table.
        /// </summary>
        public int GetBuyCount() {
            var shopInfos = GetShopInfos();
            for (int i = 0; i < shopInfos.Length; i++) {
                if (shopInfos[i].Price_Type == ShopPriceType.Cash) {
                    int buyCount = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData").GetPurchaseBuyCount(shopInfos[i], Event_Id);
                    if (0 < buyCount)
                        return buyCount;
                }
                else {
                    int purchaseCount = Singleton<DataManager>.Instance.GetTable<User.EventData>(Singleton<DataManager>.Instance.GetEventTableName(Event_Id)).GetPurchaseCount(shopInfos[i]);
                    if (0 < purchaseCount) 
                        return purchaseCount;
                }
            }
            return 0;
        }
    }

    public class EventPurchaseTable
    {
        public EventPurchaseInfo[] rows;
    }

    public class CostumeSetEffectInfo
    {
        public int CostumeSetTable_Id;
        public int Set_Id;
        public Stat[] Set_Skill_Type;
        public int[] Set_Skill_Id;
        public double[] Set_Skill_Value;
    }

    public class CostumeSetEffectTable
    {
        public CostumeSetEffectInfo[] rows;
    }

    public class SurpriseBoxInfo
    {
        public int SurpriseBoxTable_Id;
        public string SurpriseBox_Name;
        public string SurpriseBox_Desc;
        public MissionType Condition_Type;
        public double Condition_Value;
        public int Condition_Time;
        public float Condition_Rarity;
        public CostItem.Type Product_Reward_Type;
        public CostType Product_Type;
        public int Product_Id;
        public double Product_Value;
        public int Duration_Time;
        public int Daily_Limit_Count;
        public string Res_Name;
        /// <summary>
        /// Multi-line debug text covering the ID and the reward, duration and daily-limit columns;
        /// the condition columns are left out.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("SurpriseBoxInfo"); builder.AppendLine();
            builder.Append(string.Format("SurpriseBoxTable_Id : {0}", SurpriseBoxTable_Id)); builder.AppendLine();
            builder.Append(string.Format("Product_Reward_Type : {0}", Product_Reward_Type)); builder.AppendLine();
            builder.Append(string.Format("Product_Type : {0}", Product_Type)); builder.AppendLine();
            builder.Append(string.Format("Product_Id : {0}", Product_Id)); builder.AppendLine();
            builder.Append(string.Format("Product_Value : {0}", Product_Value)); builder.AppendLine();
            builder.Append(string.Format("Duration_Time : {0}", Duration_Time)); builder.AppendLine();
            builder.Append(string.Format("Daily_Limit_Count : {0}", Daily_Limit_Count));
            return builder.ToString();
        }
        /// <summary>
        /// Builds the box's reward. Only Gold is scaled; everything else pays Product_Value as is.
        /// Gold multiplies the current normal stage's offline gold value, the enemies per minute of
        /// the row for the player's OfflineLevel, StatusManager's GoldRate and Product_Value.
        /// Example: 50 × 10 × 1.2 × 30 = 18000.
        /// </summary>
        public CostItem.Data GetRewardData() {
            var data = new CostItem.Data();
            data.type = Product_Reward_Type;
            data.costType = Product_Type;
            data.typeId = Product_Id;
            if(data.costType == CostType.Gold) {
                var stageInfo = Singleton<DataManager>.Instance.GetStageData(BattleManager.Type.Normal, Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.Normal));
                var periodicData = Singleton<DataManager>.Instance.GetTable<User.PeriodData>("PeriodicData");
                // An OfflineLevel of 0 is raised to 1 and written back into the user's
                // PeriodicData table, so this read changes user state.
                if (periodicData.OfflineLevel == 0)
                    periodicData.OfflineLevel = 1;
                var infos = Singleton<DataManager>.Instance.GetChart<OfflineRewardTable>("OfflineReward");
                // SingleOrDefault yields null when no row has that ID and throws if two rows share
                // it.
                var info = infos.rows.SingleOrDefault(x => x.OfflineRewardTable_ID == periodicData.OfflineLevel);

                data.amount = stageInfo.GetOfflineRewardValue(CostType.Gold) * info.OfflineReward_Enemy_Per_Minute * Singleton<StatusManager>.Instance.GoldRate * Product_Value;
            }
            else {
                data.amount = Product_Value;
            }
            // Duration_Time is copied for every product type.
            data.duration = Duration_Time;
            return data;
        }
    }

    public class SurpriseBoxTable
    {
        public SurpriseBoxInfo[] rows;
    }

    public class TimeZoneInfo
    {
        public int idx;
        public string TimeZoneId;
        public int Time;
    }

    public class TimeZoneTable
    {
        public TimeZoneInfo[] rows;
    }

    public class NewMissionInfo
    {
        public int NewMissionTable_Id;
        public int Date;
        public string Name;
        public MissionType Mission_Type;
        public int Mission_Id;
        public double Mission_Value;
        public bool Count_Check;
        public CostItem.Type Normal_Product_Type;
        public CostType Normal_Reward_Type;
        public int Normal_Reward_Id;
        public double Normal_Reward_Value;
        public int Bonus_Value;
        public string Mission_Desc;
        public int Sort_Index;
    }

    public class NewMissionTable
    {
        public NewMissionInfo[] rows;
    }

    public class NewMissionBonusInfo
    {
        public int NewMissionBonusTable_Id;
        public int Target_Value;
        public CostItem.Type Bonus_Product_Type;
        public CostType Bonus_Reward_Type;
        public int Bonus_Reward_Id;
        public double Bonus_Reward_Value;
    }

    public class NewMissionBonusTable
    {
        public NewMissionBonusInfo[] rows;
    }

    public class ArtifactInfo
    {
        public int ArtifactTable_Id;
        public ArtifactCategory Category;
        public ArtifactType Artifact_Type;
        public int Grade;
        public Stat Passive_Skill;
        public float Increase_Per_Traning;
        public int Max_Level_Count;
        public CostType Upgrade_Price_Type;
        public double Upgrade_Price;
        public double Upgrade_Price_Rate;
        public int Unlock_Stat_Id;
        public int Unlock_Stat_Level;
        public float Next_Level_Up_Value;
        public CalculateType Next_Level_Rate_Type;
        public float Next_Level_Rate_Value;
        public float Decrease_Percent;
        public int Decrease_Percent_Level_Count;
        public float Decrease_Percent_Min;
        public string ArtifactTable_Name;
        public string ArtifactTable_Desc;
        public string Res_Image;
        public int Sort_Index;
        public int Reward_Gem_Per_Count;
    }

    public class ArtifactTable
    {
        public ArtifactInfo[] rows;
    }

    public class EventMinigameInfo
    {
        public int Event_Id;
        public int EventMinigameTable_ID;
        public EventMinigameSlotType Slot_Type;
        public EventMinigameDirection Move_Direc;
        public int Move_Value;
        public CostType Reward_Type;
        public double Reward_Value;
        public CostItem.Data GetRewardData() {
            return new CostItem.Data {
                type = CostItem.Type.COST,
                costType = Reward_Type,
                amount = Reward_Value
            };
        }
    }

    public class EventMinigameTable
    {
        public EventMinigameInfo[] rows;
    }

	/// <summary>
	/// Raid stage row whose two helpers turn part chances and fixed cost rewards into CostItem
	/// lists, one for display and one for an actual clear.
	/// </summary>
	public class RaidStageInfo {
        public int RaidKnightStage_Id;//	스테이지 Idx	int	1001
        public int Chapter_Info;//	챕터	int
        public int Step;//	STEP	int
        public StageType Stage_Type;//	스테이지 타입	int
        public int Stage_Limit_Time;//	스테이지 제한 시간	int	60
        public SkillAttribute[] Skill_Resistance;//	스킬 저항 타입
        public int Enemy_Id;//	보스 몬스터 id	int	40001
        public float Enemy_Attack_Delay;
        public RaidBossAttackType[] Enemy_Attack_Type;
        public float[] Enemy_Attack_Percent;
        public float[] Enemy_Attack_Damage;
        public float[] Enemy_Attack_Speed;
        public double Enemy_Damage;//	몬스터 데미지
        public double Enemy_Hp;//	몬스터 HP
        public int[] Reward_Parts_Type;//	보상 장비부품 ID + 재료	int
        public float[] Reward_Parts_Per;//	보상 장비부품 확률	float
        public CostType[] Reward_Type;//	스테이지 보상 재화	int
        public double[] Reward_Value;//	스테이지 보상 수치	int
        public string Map_Img;//	맵 이미지	string	Stage
        public bool Skill_Cool_Reset;//	스킬 쿨 초기화	bool
        public float Resistance_Rate;//	저항 확률
        public float Resistance_Damage;//	저항 피해

        /// <summary>
        /// Lists every possible reward for display without rolling. It adds one KNIGHTPARTS entry
        /// per part slot, carrying its chance and no amount, followed by the fixed cost rewards.
        /// </summary>
        public List<CostItem.Data> GetShowRewardDatas() {
            var rewardDatas = new List<CostItem.Data>();
            for (int i = 0; i < Reward_Parts_Type.Length; i++) {
                var data = new CostItem.Data();
                data.type = CostItem.Type.KNIGHTPARTS;
                // Part codes 1, 2 and 3 map to RandomParts1 through RandomParts3; any other code
                // leaves costType at its default.
                switch (Reward_Parts_Type[i]) {
                    case 1:
                        data.costType = CostType.RandomParts1;
                        break;
                    case 2:
                        data.costType = CostType.RandomParts2;
                        break;
                    case 3:
                        data.costType = CostType.RandomParts3;
                        break;
                }
                // Reward_Parts_Per must be at least as long as Reward_Parts_Type, and Reward_Value
                // at least as long as Reward_Type.
                data.percent = Reward_Parts_Per[i];
                rewardDatas.Add(data);
            }
            for (int i = 0; i < Reward_Type.Length; i++) {
                var data = new CostItem.Data();
                data.type = CostItem.Type.COST;
                data.costType = Reward_Type[i];
                data.amount = Reward_Value[i];
                rewardDatas.Add(data);
            }
            return rewardDatas;
        }

        /// <summary>
        /// Same layout as GetShowRewardDatas, but each part slot is rolled once with Rand.Percent
        /// and added with amount 1 only on success. The cost rewards are added unconditionally.
        /// Example: part chances {30, 10} can add zero, one or two parts.
        /// </summary>
        public List<CostItem.Data> GetActuallyRewardDatas() {
            var rewardDatas = new List<CostItem.Data>();
            for (int i = 0; i < Reward_Parts_Type.Length; i++) {
                if (Rand.Percent(Reward_Parts_Per[i])) {
                    var data = new CostItem.Data();
                    data.type = CostItem.Type.KNIGHTPARTS;
                    switch (Reward_Parts_Type[i]) {
                        case 1:
                            data.costType = CostType.RandomParts1;
                            break;
                        case 2:
                            data.costType = CostType.RandomParts2;
                            break;
                        case 3:
                            data.costType = CostType.RandomParts3;
                            break;
                    }
                    data.amount = 1;
                    rewardDatas.Add(data);
                }
            }
            for (int i = 0; i < Reward_Type.Length; i++) {
                var data = new CostItem.Data();
                data.type = CostItem.Type.COST;
                data.costType = Reward_Type[i];
                data.amount = Reward_Value[i];
                rewardDatas.Add(data);
            }
            return rewardDatas;
        }
    }

    public class RaidStageTable
    {
        public RaidStageInfo[] rows;
    }

    public class KnightPartsInfo
    {
        public int KnightPartsTable_Id;
        public KnightPartsType Parts_Type;
        public int Parts_Grade;
        public float Parts_Percent;
        public int Max_Level;
        public double Level_Up_Price;
        public float Level_Up_Price_Rate;
        public Stat Equip_Skill;
        public double Equip_Skill_Value;
        public CalculateType Equip_Skill_Rate_Type;
        public float Equip_Skill_Rate_Value;
        public Stat Bonus_Skill;
        public float[] Bonus_Skill_Percent;
        public float[] Bonus_Skill_Value;
        public int Set_Group_Id;
        public Stat Special_Skill;
        public float Special_Skill_Value;
        public Stat[] Set_Skill;
        public float[] Set_Skill_Value;
        public float[] KnightPartsPoten_Slot_Percent;
        public string KnightParts_Desc;
        public string KnightParts_Resource;
    }

    public class KnightPartsTable
    {
        public KnightPartsInfo[] rows;
    }

    /// <summary>
    /// One chapter's raid windows, kept as parallel string arrays of start and end times that the
    /// project's week-time extensions interpret.
    /// </summary>
    public class RaidTimeInfo
    {
        public int RaidKnightInfo_Id;//	스테이지 Idx	int	1001
        public int Chapter_Info;//	챕터	int
        public string[] Raid_Start_Date;//	참전 기간 - 시작	str
        public string[] Raid_End_Date;//	참전 기간 - 종료	str
        
        /// <summary>
        /// Pairs starts and ends by index and returns true when any pair contains the time, as
        /// judged by IsContainsTime. A start with no matching end is ignored.
        /// </summary>
        public bool IsTime(DateTime time) {
            for (int i = 0; i < Raid_Start_Date.Length; i++) {
                if (Raid_End_Date.Length > i && time.IsContainsTime(Raid_Start_Date[i], Raid_End_Date[i])) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Smallest strictly positive gap from the time to any start in this row, or 0 when none
        /// lies ahead. Each start string is turned into a moment relative to the given time by
        /// ToDateTimeFromWeekTime. Example: gaps {-100, 300, 50} give 50. Because 0 also means
        /// none, a start exactly at the time gives 0.
        /// </summary>
        public int RemainStartTime(DateTime time) {
            int returnTime = 0;
            for (int i = 0; i < Raid_Start_Date.Length; i++) {
                int remainTime = (int)(Raid_Start_Date[i].ToDateTimeFromWeekTime(time).ToTick() - time.ToTick());
                if(remainTime > 0) {
                    if (returnTime == 0 || returnTime > remainTime) {
                        returnTime = remainTime;
                    }
                }
            }
            return returnTime;
        }
        /// <summary>
        /// Same search over the end strings.
        /// </summary>
        public int RemainEndTime(DateTime time) {
            int returnTime = 0;
            for (int i = 0; i < Raid_End_Date.Length; i++) {
                int remainTime = (int)(Raid_End_Date[i].ToDateTimeFromWeekTime(time).ToTick() - time.ToTick());
                if(remainTime > 0) {
                    if (returnTime == 0 || returnTime > remainTime) {
                        returnTime = remainTime;
                    }
                }
            }
            return returnTime;
        }
    }

    public class RaidTimeTable
    {
        public RaidTimeInfo[] rows;
        /// <summary>
        /// True when any row's window contains the time.
        /// </summary>
        public bool IsActivateRaid(DateTime time) {
            return rows.Any(x => x.IsTime(time));
        }
        /// <summary>
        /// Returns the first active row's chapter; otherwise the chapter of the row whose next
        /// start is nearest. Failing both, it returns the first row's chapter, which throws on an
        /// empty table. RemainStartTime is recomputed for each row in each LINQ pass.
        /// </summary>
        public int CurrentChapter(DateTime time) {
            if (IsActivateRaid(time)) {
                return rows.First(x => x.IsTime(time)).Chapter_Info;
            } else if(rows.Any(x => x.RemainStartTime(time) > 0)) {
                return rows.Where(x => x.RemainStartTime(time) > 0).OrderBy(x => x.RemainStartTime(time)).First().Chapter_Info;
            }
            return rows.First().Chapter_Info;
        }
        /// <summary>
        /// Time until the next change. While active, it returns the nearest positive end across all
        /// rows, or 0 if none; otherwise the nearest positive start. When no start lies ahead, it
        /// falls back to the time until next week, read from the ACManager UTC clock rather than
        /// the time argument.
        /// </summary>
        public int NextRemainTime(DateTime time) {
            if (IsActivateRaid(time)) {
                if (rows.Any(x => x.RemainEndTime(time) > 0)) {
                    return rows.Where(x => x.RemainEndTime(time) > 0).Min(x => x.RemainEndTime(time));
                }
                return 0;
            } else if(rows.Any(x => x.RemainStartTime(time) > 0)) {
                return rows.Where(x => x.RemainStartTime(time) > 0).Min(x => x.RemainStartTime(time));
            }
            return Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextWeekUtc();
        }
    }

    public class KnightPartsPotenInfo
    {
        public int KnightPartsPotenTable_Id;
        public KnightPartsType Parts_Type;
        public Stat PossesionList;
        public float Possesion_Percent;
        public double[] Possesion_Value;
        public int Data_Round;
        public float[] Possesion_Value_Percent;
    }
    public class KnightPartsPotenTable
    {
        public KnightPartsPotenInfo[] rows;
    }
    /// <summary>
    /// Stat identifiers used as column values by many rows above. Members take implicit values from
    /// 0 upward in declaration order, so None is 0, Max is last, and inserting a member renumbers
    /// every later one.
    /// </summary>
    public enum Stat
    {
        None,
        Attack_Up_Val,//	공격력 증가치
        Attack_Up_Per,//	공격력 증가율
        Basic_Attack_Up_Per,//	기본 공격 증가율
        Last_Attack_Up_Per,//	최종 공격력 증가율
        Hp_Up_Val,//	생명력 증가치
        Hp_Up_Per,//	생명력 증가율
        Mp_Up_Val,//	마나 증가치
        Mp_Up_Per,//	마나 증가율
        Critical_Chance_Val,//	크리티컬 확률 증가치
        Critical_Damage_Val,//	크리티컬 데미지 증가치
        Upgrade_Critical_Chance_Val,//	강화 크리티컬 확률 증가치
        Upgrade_Critical_Damage_Val,//	강화 크리티컬 데미지 증가치
        Upgrade2_Critical_Chance_Val,//	강화 크리티컬 확률 증가치(2)
        Upgrade2_Critical_Damage_Val,//	강화 크리티컬 데미지 증가치(2)
        Attack_Speed_Val,//	공격 속도 증가치
        Move_Speed_Val,//	이동 속도 증가치
        Last_ActiveSkill_Up_Per,//	액티브 스킬 증가 배율
        Active_Battle_Multiply_Last_Damage_Per,//	보물 타입: 배틀 스킬 수치 배율(계수)
        Active_Spirit_Multiply_Last_Damage_Per,//	보물 타입: 스피릿 스킬 수치 배율(계수)
        Active_Blast_Multiply_Last_Damage_Per,//	보물 타입: 필살 스킬 수치 배율(계수)
        Battle_Level_Sum_Attack_Up_Per,//	보물 타입: 배틀 스킬 수치 배율(레벨)
        Spirit_Level_Sum_Attack_Up_Per,//	보물 타입: 스피릿 스킬 수치 배율(레벨)
        Blast_Level_Sum_Attack_Up_Per,//	보물 타입: 필살 스킬 수치 배율(레벨)
        Hp_Recover_Per_Second,//	초당 생명력 회복
        Mp_Recover_Per_Second,//	초당 마나 회복
        Hp_Recover_Per_Monster_Kill,//	몬스터 처치시 생명력 회복
        Mp_Recover_Per_Monster_Kill,//	몬스터 처치시 마나 회복
        Boss_Damage_Per,//	보스 몬스터에게 입히는 데미지 증가율
        Enemy_Hp_Down_Per,//	적의 전체 체력 감소율
        Boss_Hp_Down_Per,//	적의 보스 체력 감소율
        Damage_Per_Attack_Min,//	타격당 입히는 데미지 증가치(최소)
        Damage_Per_Attack_Max,//	타격당 입히는 데미지 증가치(최대)
        Gold_Up_Val,//	골드 획득 증가치
        Exp_Up_Val,//	경험치 획득 증가치
        EquipMTL_Percent_Up_Val,//	장비 강화 재료 획득 증가치
        SkillMTL_Percent_Up_Val,//	기술 강화 재료 획득 증가치
        AvatarMTL_Percent_Up_Val,//	에이스 강화 재료 획득 증가치
        PVP_Basic_Attack_Up_Per,//	PVP 기본 공격 증가율
        Attack_Up_Per_Equipment_Grade_3_Tier_1_5,	//	1세대 이상 무기의 최종 공격력 증가
        Attack_Up_Per_Equipment_Grade_4_Tier_1_3,	//	2세대부터 1단계 이상 무기의 최종 공격력 증가
        Attack_Up_Per_Equipment_Grade_5_Tier_3_5,	//	3세대부터 3단계 이상 무기의 최종 공격력 증가
        Attack_Up_Per_Equipment_Grade_6_Tier_5_5,	//	4세대부터 5단계 이상 무기의 최종 공격력 증가
        Defense_Up_Val,//	방어력 증가치
        Defense_Up_Per,//	방어력 증가율
        Active_CoolDown_Down_Val,	//	스킬 재사용 대기시간 감소치
        Active_Certain_Probability_Attack_Up_Per,	//	지정된 확률을 추가해주는 스킬의 최종 공격력 증가치
        Active_Battle_Certain_Probability_Attack_Up_Per,	//	보물 타입 = 배틀 스킬 수치 배율(계수)
        Active_Spirit_Certain_Probability_Attack_Up_Per,	//	보물 타입 = 스피릿 스킬 수치 배율(계수)
        Active_Blast_Certain_Probability_Attack_Up_Per,   //	보물 타입 = 필살 스킬 수치 배율(계수)
        Attack_Up_Per_Active_Text_Only,//	텍스트 내용에 있는 형태로 등장했던 스킬 중 고유화 과정에서 에이스 스킬 스탯으로 하드코딩 처리된 스킬들의 최종 공격력 증가
        Basic_Attack_Count,//	기본 공격 횟수
        EventCoin_Percent_Up_Val,//	특정 컨텐츠의 보상으로 재화 등장 확률 증가
        EventCoin_Up_Val,//	특정 컨텐츠의 보상으로 등장하는 재화의 획득량 증가
        Active_CoolDown_Down_Val_Per_Basic_Attack,//	단독 > 기본공격 64회 당 액티브 스킬 재사용 대기시간 감소 1회
        Random_Active_Skill_Battle,//	액티브 스킬 중 무작위 배틀스킬 사용 확률
        Random_Active_Skill_Blast,//	액티브 스킬 중 무작위 필살스킬 사용 확률
        Random_Active_Skill_Spirit,//	액티브 스킬 중 무작위 스피릿스킬 사용 확률
        Active_CoolDown_Down_Val_Battle,//	배틀스킬 재사용 대기시간 감소치
        Active_CoolDown_Down_Val_Spirit,//	스피릿스킬 재사용 대기시간 감소치
        Active_CoolDown_Down_Val_Blast,//	필살스킬 재사용 대기시간 감소치
        AvatarMTL_Up_Val,//	아바타 강화 재료 드랍량
        Skill_Level_Up_Per_Battle,//	배틀 스킬 레벨
        Skill_Level_Up_Per_Spirit,//	스피릿 스킬 레벨
        Skill_Level_Up_Per_Blast,//	필살 스킬 레벨
        SkillMTL_Up_Val,//	스킬 강화 재료 드랍량
        Skill_Level_Up_Per_Grade_1,//	스킬 강화 재료 등급 1: 1 ~ 9 강화 레벨 증가
        Skill_Level_Up_Per_Grade_2,//	스킬 강화 재료 등급 2: 11 ~ 30 강화 레벨 증가
        Skill_Level_Up_Per_Grade_3,//	스킬 강화 재료 등급 3: 35 ~ 45 강화 레벨 증가
        Skill_Level_Up_Per_Grade_4,//	스킬 강화 재료 등급 4: 50 ~ 60 강화 레벨 증가
        Skill_Level_Up_Per_Grade_5,//	스킬 강화 재료 등급 5: 65 ~ 90 강화 레벨 증가
        EquipMTL_Up_Val,//	장비 강화 재료 드랍량
        Upgrade3_Critical_Chance_Val,//	배틀 스킬 크리티컬 확률
        Upgrade3_Critical_Damage_Val,//	배틀 스킬 크리티컬 데미지
        Max_Level,//	최고 레벨 제한
        PVP_Hp_Up_Per,//	PVP 생명력 증가율
        CostumeMTL_Percent_Up_Val,//	코스튬 강화 재료 획득 증가치
        Max,//	최대치
    }
    /// <summary>
    /// MAX divides this enum. Values before it form the persisted range walked by
    /// PersistedCostTypes, and values after it are persisted only when listed in
    /// AppendedPersistedCostTypes.
    /// </summary>
    public enum CostType
    {
        None,
        Exp,
        Gem,
        Gold,
        LevelPoint,
        Treasure_Res_Image_10100,
        Treasure_Res_Image_10200,
        Treasure_Res_Image_10300,
        Treasure_Res_Image_10400,
        Treasure_Res_Image_10500,
        Treasure_Res_Image_10600,
        Treasure_Res_Image_10700,
        Treasure_Res_Image_10800,
        Treasure_Res_Image_10900,
        Treasure_Res_Image_11000,
        Treasure_Res_Image_11100,
        Treasure_Res_Image_11200,
        Treasure_Res_Image_11300,
        Treasure_Res_Image_11400,
        Treasure_Res_Image_11500,
        Treasure_Res_Image_11600,
        AvatarMTL,
        EquipMTL,
        FlameMTL,
        SkillMTL,
        FactoryMTL,
        SkillProduceMTL,
        SkillStageTicket,
        CoinStageTicket,
        AvatarStageTicket,
        EquipmentStageTicket,
        TreasureStageTicket,
        FactoryStageTicket,
        DefenseStageTicket,
        GuildMTL,
        Mileage,
        Payment,
        CoinStageTicket_Max,
        EventCoin_1,
        EventCoin_2,
        EventCoin_3,
        EventCoin_4,
        EventCoin_5,
        /// <summary>
        /// Inside the persisted range but excluded by IsServerOwnedCostType.
        /// </summary>
        GuildStageTicket,
        PVPStageTicket,
        PVPStageTicket_Max,
        PVPWinMTL,
        PVPTierMTL,
        Gem_Cash,
        CostumeMTL,
        CostumeStageTicket,
        Artifact_Res_Image_71001,
        Artifact_Res_Image_71002,
        Artifact_Res_Image_71003,
        Artifact_Res_Image_71004,
        Artifact_Res_Image_71005,
        Artifact_Res_Image_71006,
        Artifact_Res_Image_71007,
        Artifact_Res_Image_71008,
        Artifact_Res_Image_71009,
        Artifact_Res_Image_72001,
        Artifact_Res_Image_72002,
        Artifact_Res_Image_72003,
        Artifact_Res_Image_72004,
        Artifact_Res_Image_72005,
        Artifact_Res_Image_72006,
        Artifact_Res_Image_72007,
        Artifact_Res_Image_72008,
        EventCoin_6,
        EventCoin_7,
        EventCoin_8,
        EventCoin_9,
        EventCoin_10,
        EventCoin_11,
        EventCoin_12,
        EventCoin_13,
        EventCoin_14,
        EventCoin_15,
        EventCoin_16,
        Dice,
        FriendPoint,
        KnightPartsMTL,
        KnightPartsPotenMTL,
        RaidKnightStageTicket,
        /// <summary>
        /// RaidStageInfo maps raid part codes 1, 2 and 3 onto this member and the next two.
        /// </summary>
        RandomParts1,
        RandomParts2,
        RandomParts3,
        EventCoin_17,
        EventCoin_18,
        EventCoin_19,
        EventCoin_20,
        EventCoin_21,
        EventCoin_22,
        EventCoin_23,
        EventCoin_24,
        EventCoin_25,
        EventCoin_26,
        EventCoin_27,
        EventCoin_28,
        EventCoin_29,
        EventCoin_30,
        EventCoin_31,
        EventCoin_32,
        EventCoin_33,
        EventCoin_34,
        EventCoin_35,
        EventCoin_36,
        EventCoin_37,
        EventCoin_38,
        EventCoin_39,
        EventCoin_40,
        EventCoin_41,
        EventCoin_42,
        EventCoin_43,
        EventCoin_44,
        EventCoin_45,
        EventCoin_46,
        EventCoin_47,
        EventCoin_48,
        EventCoin_49,
        EventCoin_50,
        /// <summary>
        /// Members declared below this line fall outside the persisted range unless added to
        /// AppendedPersistedCostTypes; new persisted cost types belong above it.
        /// </summary>
        MAX,
        Gacha_Rate_Weapon,
        Gacha_Rate_Core,
        Gacha_Rate_Ring,
        Gacha_Rate_Skill,
        Gacha_Rate_Costume,
        Gacha_Rate_Artifact,
        /// <summary>
        /// Past MAX, but persisted through AppendedPersistedCostTypes.
        /// </summary>
        ArenaCoin,
        /// <summary>
        /// Past MAX and not in the appended list, so IsPersistedCostType returns false for it.
        /// </summary>
        ArenaResetTicket,
    }
    /// <summary>
    /// Values for the *_Rate_Type columns of equipment, avatar, artifact and knight parts rows; the
    /// rows only store the choice.
    /// </summary>
    public enum CalculateType
    {
        None,
        Plus,
        Multiply,
        Root,
        Multiple,
    }
    public enum MissionCategory
    {
        None,
        Daily,
        Weekly,
        Repeat,
    }
    /// <summary>
    /// Condition kind for the mission, guide mission, offline reward, avatar, pass and surprise box
    /// rows. Values are positional, so a new kind added at the end keeps the existing numbers.
    /// </summary>
    public enum MissionType
    {
        None,
        BattleScore_Achievement,//전투력 달성.
        Account_Level,//계정 레벨 달성.
        PlayTime_Achievement,//접속 시간 달성.
        Enemy_Kill_Count,//적 처치.
        Menu_Touch,//메뉴 터치.
        RewardBuff_Level,//보상 강화 레벨.
        Main_Stage_Open,//개방된  메인 스테이지.
        Main_Stage_Enter,//메인 스테이지 입장.
        Main_Stage_Clear,//메인 스테이지 승리.
        StageBonus_Level,//캠프레벨 달성.

        Growth_StatGrow_Level, // 스탯 그로우 강화 레벨 달성 //중단
        Growth_LevelStatGrow_Level, // 레벨 스탯 강화 레벨 달성
        Growth_Treasure_Level, // 보물 레벨 달성
        Growth_JobStat_Level, // 직업 스탯 강화 레벨 달성 //중단
        Growth_JobStat_Change, // 직업 스탯 변경 횟수 달성 //중단
        Equipment_Level, // 장비 강화 레벨 달성
        Equipment_Weapon_Level, // 무기 강화 레벨 달성
        Equipment_Core_Level, // 갑옷 강화 레벨 달성
        Equipment_Avatar_Level, // 에이스 강화 레벨 달성
        Equipment_Spirit_Level, // 고대병기 강화 레벨 달성
        Equipment_Limit_Level,//	장비 장착 제한 강화 레벨 달성
        Equipment_Weapon_Limit_Level,//	무기 장착 제한 강화 레벨 달성
        Equipment_Core_Limit_Level,//	갑옷 장착 제한 강화 레벨 달성
        Equipment_Avatar_Limit_Level,//	에이스 장착 제한 강화 레벨 달성
        Equipment_Limit_Count, // 장비 장착 제한 강화 횟수 달성
        Equipment_Equip, // 장비 장착 선택
        Equipment_Weapon_Equip, // 무기 장착 선택
        Equipment_Core_Equip, // 갑옷 장착 선택
        Equipment_Avatar_Equip, // 에이스 장착 선택
        Equipment_Spirit_Equip, // 고대병기 장착 선택
        Equipment_Combine_Count, // 장비 조합 횟수 달성
        Skill_Level, // 숙련도 달성
        Skill_Active_Level, // 전투 스킬 숙련도 달성
        Skill_Passive_Level, // 보조 스킬 숙련도 달성
        Skill_Limit_Level,//	스킬 제한 강화 레벨 달성
        Skill_Active_Limit_Level,//	전투 스킬 제한 숙련도 달성
        Skill_Passive_Limit_Level,//	보조 스킬 제한 숙련도 달성
        Skill_Equip, // 숙련 장착 선택
        Skill_Bonus_Level,//	스킬 경험치 보너스 레벨 달성
        Gacha_Equipment_Count, // 무기 및 방호구 소환 횟수 달성
        Gacha_Equipment_Weapon_Count, // 무기 소환 횟수 달성
        Gacha_Equipment_Core_Count, // 방호구 소환 횟수 달성
        Gacha_Skill_Count, // 숙련 소환 횟수 달성
        Gacha_Skill_Active_Count, // 전투 숙련 소환 횟수 달성
        Gacha_Skill_Core_Count, // 지원 숙련 소환 횟수 달성
        Gacha_Step_Equipment, // «1» 단계 이상의 무기나 방호구 장착 선택  //중단
        Dungeon_Enter, // 숙련 도전장 입장
        Dungeon_Clear, // 숙련 도전장 승리
        Dungeon_Open, // 개방된 숙련 도전장
        Dungeon_Any_Enter, // 특정 장소 입장, 단독 혹은 숙련 도전장
        Dungeon_Any_Clear, // 특정 장소 승리, 단독 혹은 숙련 도전장
        Dungeon_Any_Open, // 개방된 특정 장소, 단독 혹은 숙련 도전장
        Dungeon_Clear_Count, // 구조물 임무 시도 횟수 달성
        StageMission_Clear,//	스테이지 임무 수행
        Mission_Clear, // 임무 달성 성공
        StatGrow_FactoryStatLevel_Achievement, // 스탯 광장 강화 레벨 달성
        RewardBuff_Ads_Achievement, // 광고 획득 보상 강화 레벨 달성
        Growth_StatGrow_Level_Count, // 스탯 그로우 강화 레벨 횟수 달성 //중단
        Growth_LevelStatGrow_Level_Count, // 레벨 스탯 강화 레벨 횟수 달성
        Growth_Treasure_Level_Count, // 보물 레벨 횟수 달성
        Equipment_Level_Count, // 장비 장착 강화 횟수 달성
        Equipment_Avatar_Level_Count, // 에이스 강화 레벨 횟수 달성
        Equipment_Spirit_Level_Count, // 고대병기 강화 레벨 횟수 달성
        Equipment_Avatar_Limit_Count, // 에이스 장착 제한 강화 횟수 달성
        Skill_Level_Count, // 숙련도 횟수 달성
        Skill_Limit_Count, // 숙련 승격 횟수 달성
        Skill_Bonus_Level_Count, // 믿음 레벨 횟수 달성

        Equipment_Ring_Level, // 반지 강화 레벨 달성
        Equipment_Ring_Limit_Level,//	반지 장착 제한 강화 레벨 달성
        Equipment_Ring_Equip, // 반지 장착 선택
        Gacha_Equipment_Ring_Count, // 반지 소환 횟수 달성

        Gacha_Costume_Count,//	의상 소환 횟수 달성
        Gacha_Costume_Weapon_Count,//	무기 의상 소환 횟수 달성
        Gacha_Costume_Head_Count,//	머리 의상 소환 횟수 달성
        Gacha_Costume_Body_Count,//	몸 의상 소환 횟수 달성

        Gacha_Step_Costume,//	«1» 단계 이상의 의상 착용 선택

        Costume_Level,//	의상 강화 레벨 달성
        Costume_Weapon_Level,//	무기 의상 강화 레벨 달성
        Costume_Body_Level,//	몸 의상 강화 레벨 달성
        Costume_Head_Level,//	머리 의상 강화 레벨 달성
        Costume_Level_Count,//	의상 강화 진행 횟수 달성
        Costume_Weapon_Level_Count,//	무기 의상 강화 진행 횟수 달성
        Costume_Head_Level_Count,//	머리 의상 강화 진행 횟수 달성
        Costume_Body_Level_Count,//	몸 의상 강화 진행 횟수 달성
        Costume_Limit_Level,//	의상 제한 강화 레벨 달성
        Costume_Weapon_Limit_Level,//	무기 의상 제한 강화 레벨 달성
        Costume_Head_Limit_Level,//	머리 의상 제한 강화 레벨 달성
        Costume_Body_Limit_Level,//	몸 의상 제한 강화 레벨 달성
        Costume_Limit_Count,//	의상 제한 강화 진행 횟수 달성
        Costume_Equip,//	의상 착용 선택
        Costume_Weapon_Equip,//	무기 의상 착용 선택
        Costume_Head_Equip,//	머리 의상 착용 선택
        Costume_Body_Equip,//	몸 의상 착용 선택
        Costume_Combine_Count,				//	의상 합성 횟수 달성

        Growth_High_Level,                  // 고급 강화 레벨 달성
        Growth_High_Level_Count,            // 고급 강화 레벨 횟수 달성
        
        Skill_Use,                          // 스킬 사용 달성

        Attendance_Reward,                  // 출석 보상 달성

        Ads_Watch_Count,                    // 광고보기 횟수 달성

        OfflineReward_Obtain_Count,         // 오프라인 보상 획득 횟수 달성
        OfflineReward_Obtain_Time,         // 오프라인 보상 획득 시간 달성

        NewMission_Clear_Count,             // 신규 미션 완료 횟수 달성
        NewMission_Date_Open,
        Shop_Purchase_Count,                // 상점 구매량 달성 (합산)
        OfflineReward_Level,                // 오프라인 보상 레벨 달성
        SkillProductMTL_Count,				// 스킬 상자 획득 갯수
        SkillProduct_Count,					// 스킬 상자 개봉 갯수
        Raid_Knight_Clear_Count,			// 레이드 승리 횟수
        NickName_Setting,					// 닉네임 세팅
        Arena_Battle_Count,					// PVP 대전 횟수 달성
        Arena_Win_Count,					// PVP 승리 횟수 달성
        Arena_Loss_Count,					// PVP 패배 횟수 달성
    }
    public enum MenuTouchType
    {
        None,
        Chat,
        RewardBuff,
        Stage,
        StatGrow,
        Equipment,
        Skill,
        Gacha,
        Dungeon,
        AutoBattle,
        RewardBuff_Ads,
        WeaponInfo,
    }

    /// <summary>
    /// Values for CoinInfo.Claim_Contents.
    /// </summary>
    public enum ClaimContents {
        None,
        Main,//메인
        OfflineReward,//오프라인 보상
        StageMission,//스테이지 미션
        Mission_Daily,//일일 퀘스트
        Mission_Weekly,//주간 퀘스트
        Mission_Repeat,//반복 퀘스트
        Mission,//일일 퀘스트
        Dungeon_Coin,//코인 도전장
        Shop_Cost,//스톤  상인
        Dungeon_Avatar,//성물 도전장
        Summon_Weapon,//무기 가챠 소환
        Summon_Core,//갑옷 가챠 소환
        Summon_Ring,//반지 가챠 소환
        Summon_Skill,//스킬 가챠 소환
        Summon_Costume,//의상 가챠 소환
        Compose_Weapon,//무기 조합
        Compose_Core,//갑옷 조합
        Compose_Ring,//반지 조합
        Summon_Reward_Weapon,//무기 가챠 소환
        Summon_Reward_Core,//갑옷 가챠 소환
        Summon_Reward_Ring,//반지 가챠 소환
        Summon_Reward_Costume,//의상 가챠 소환
        Dungeon_Skill,//숙련 도전장
        AccountLevel,//계정 레벨
        Dungeon_Job,//전직 도전장
        Pass,//패스
        Attendance,
        Dungeon_Rune,
        Dungeon_Equipment,
        Dungeon_IdleRank,
        Skill_Break,
        Daily_Reset,
        Dungeon_Costume,
		EventMission,//이벤트 미션
        EventShop,//이벤트 상점
        Gacha,//가챠
        Friend,//우정포인트
		RaidBattle,//레이드
		RaidEquipment,//레이드 장비
        RaidShop,
        GuildShop,
    }
    public enum SkillType {
        None,
        Active,
        Passive
    }
    /// <summary>
    /// None gets 0 implicitly and BasicAttackCountStack is set to 0 explicitly, so the two are
    /// equal. BasicAttackCoolTime is 1, SkillCoolTime 2, SkillNextSkillRateUp 3 and SkillDuration
    /// 4, and converting 0 back to a name cannot tell None and BasicAttackCountStack apart.
    /// </summary>
    public enum SkillPassiveType {
        None,
        // 평타 횟수 step
        BasicAttackCountStack = 0,
        // 평타 쿨타임
        BasicAttackCoolTime,
        // 전체 스킬 쿨타임 감소
        SkillCoolTime,
        // 다음 스킬 확률 상승
        SkillNextSkillRateUp,
        // 전체 스킬 지속시간 증가
        SkillDuration
    }
    public enum SkillPassiveConditionType1 {
        None,
        Basic_Attack,
        Active_Skill
    }
    public enum SkillPassiveConditionType2 {
        None,
        Normal,
        Critical,
        Battle,
        Spirit,
        Blast
    }

    public enum SkillCoefficient {
        None,
        Attack
    }

    public enum SkillTarget {
        None,//없음
        Straight,//직선
        Range,//범위
        Single//단일
    }

    public enum SkillAttribute {
        None,
        Battle,
        Spirit,
        Blast,
        Max,
    }
    /// <summary>
    /// Max is followed by further members, so a range that stops at Max leaves out FactoryWeapon,
    /// FactoryCore and RandomBox.
    /// </summary>
    public enum GachaType {
        None,
        Weapon,//무기
        Core,//갑옷
        Skill,//스킬
        Ring,//반지
        Costume,//의상
        Artifact,//유물
        Max,
        FactoryWeapon,//스탯광장무기
        FactoryCore,//스탯광장갑옷
        RandomBox,
    }

    public enum GuideMissionCompletionType {
        None,//none
        Automatic,//자동 미션
        Manual//수동 미션
    }

    public enum CostumeParts {
        None,//없음
        Weapon,//무기
        Head,//머리
        Body,//몸
        Max
    }
    public enum DungeonCategory {
        None,
        Normal, // 단독 도전장
        Boss,   // 숙련 도전장
        Special,// 구조물 도전장
    }
    /// <summary>
    /// Produced by DungeonInfo.type from the dungeon's battle type. Normal is 0, so it is also the
    /// default value.
    /// </summary>
    public enum DungeonType {
        Normal,
        Dark,
        Job,
    }

    public enum ShopCategory {
        None,
        Package,
        Pass,
        Cost,
        Event,
        KnightParts,
        Limit,
        Reset,
        Chapter,
    }

    public enum ShopPeriod {
        None,
        Onetime,
        Daily,
        Weekly,
        Monthly,
        Repeat,
    }

    /// <summary>
    /// GetPurchaseData maps every member except None and KnightPartsMTL to a CostItem type.
    /// </summary>
    public enum ShopPriceType {
        None,
        Cash,
        Ads,
        Mileage,
        Gem,
        EventCoin_2,
        EventCoin_4,
        EventCoin_6,
        EventCoin_8,
        EventCoin_10,
        EventCoin_12,
        EventCoin_14,
        EventCoin_16,
        Friend_Point,
        KnightPartsMTL,
        EventCoin_18,
        EventCoin_20,
        EventCoin_22,
        EventCoin_24,
        EventCoin_26,
        EventCoin_28,
        EventCoin_30,
        EventCoin_32,
        EventCoin_34,
        EventCoin_36,
        EventCoin_38,
        EventCoin_40,
        EventCoin_42,
        EventCoin_44,
        EventCoin_46,
        EventCoin_48,
        EventCoin_50,
    }

    public enum ShopSubCategory {
        None,
        Gem,
        Mileage,
        Basic,
        Friend,
        KnightPartsMTL
    }

    public enum PassPopupType {
        None,//이미지
        Reward2,
        Reward3
    }

    public enum ShopLabelType {
        None,
        Event,
        Hot,
        New,
        Sale,
        Bonus,
    }

    public enum KnightPartsType {
        None,
        Helmet,
        Armor,
        Guntlet
    }

    public enum StageType {
        None,
        Normal,
        Boss,
    }

    /// <summary>
    /// Only Boss changes reward handling in EnemyData; MidBoss and the other types get the single
    /// weighted equipment roll.
    /// </summary>
    public enum EnemyType {
        None,
        Normal,
        MidBoss,
        Boss
    }

    public enum PassType {
        None,
        Access,
        Monster,
        Level,
        Stage,
        StageMission,
        Max
    }

    public enum TutorialAction {
        None,
        Focus,
        Target
    }

    public enum RaidBossAttackType {
        None,
        Normal,
        Skill1,
        Skill2
    }

    public enum ArtifactCategory {
        None,
        Win,
        Lose,
    }

    /// <summary>
    /// Has no None member, so Main is the default value 0.
    /// </summary>
    public enum ArtifactType {
        Main,
        Sub,
    }

    public enum EventMinigameDirection {
        None,
        Forward,
        Backward,
    }

    /// <summary>
    /// Has no None member, so Start is the default value 0.
    /// </summary>
    public enum EventMinigameSlotType {
        Start,
        Get_Reward,
        Move,
    }

    public enum EventMissionType {
        Normal,
        Pass,
    }

    public enum EventType {
        None,
        Mission,
        Reward,
        Shop,
        Attendance,
        ShopList,
        CoinDrop,
        Minigame,
    }

    public enum NewAttendanceRewardType {
        None,
        Gem,
        SkillStageTicket,
        CoinStageTicket,
        AvatarStageTicket,
        Costume,
    }

    #region [ Table Name ]
    /// <summary>
    /// Sheet names as string constants, grouped so they read as TableName.X. A constant's name does
    /// not always match its text, so match sheets by value. The literal Shop chart lookups in
    /// EventPurchaseInfo use the same text as TableName.Shop.
    /// </summary>
    public struct TableName {
        public const string Level = "Level";
        public const string HighLevel = "HighStatGrow";
        public const string StatGrow = "StatGrow";
        public const string LevelStatGrow = "LevelStatGrow";
        public const string Treasure = "Treasure";
        public const string JobPossesionGacha = "JobPossesionGacha";
        public const string PossesionList = "PossesionList";
        public const string String = "String";
        public const string Coin = "Coin";
        public const string Enemy = "Enemy";
        public const string Stage = "Stage";
        public const string Weapon = "Weapon";
        public const string Const = "Const";
        public const string JobStage = "JobStage";
        public const string Core = "Core";
        public const string Skill = "Skill";
        public const string SkillPotential = "SkillPotential";
        public const string SkillBonus = "SkillBonus";
        /// <summary>
        /// Same text as the literal used for the offline reward chart in SurpriseBoxInfo.
        /// </summary>
        public const string Offline = "OfflineReward";
        public const string SkillStage = "SkillStage";
        public const string CoinStage = "CoinStage";
        public const string AvatarStage = "AvatarStage";
        public const string EquipmentStage = "EquipmentStage";
        public const string GateStage = "GateStage";
        public const string TreasureStage = "TreasureStage";
        public const string CostumeStage = "CostumeStage";
        public const string DefenseStage = "DefenseStage";
        public const string GachaRate = "GachaRate";
        public const string GachaCatalog = "GachaCatalog";
        public const string StringArray = "StringArray";
        public const string SkillProduce = "SkillProduce";
        /// <summary>
        /// The text differs from the constant's name, as it also does for HighLevel, Hottime,
        /// EventPurchase, CostumeSetEffect, RaidStage and RaidTime.
        /// </summary>
        public const string Pet = "SpiritStat";
        public const string Avatar = "Avatar";
        public const string Dungeon = "Dungeon";
        public const string IdleRankStage = "IdleRankStage";
        public const string RewardBuff = "RewardBuff";
        public const string PassInfo = "PassInfo";
        public const string Pass = "Pass";
        public const string Shop = "Shop";
        public const string Attendance = "Attendance";
        public const string Mission = "Mission";
        public const string Tutorial = "Tutorial";
        public const string GuideMission = "GuideMission";
        public const string Coupon = "Coupon";
        public const string ForbiddenWord = "ForbiddenWord";
        public const string Hottime = "HotTime";
        public const string ContentsLock = "ContentsLock";
        public const string Ring = "Ring";
        public const string Costume = "Costume";
        public const string CostumeBonus = "CostumeBonus";
        public const string CostumeCombine = "CostumeCombine";

        public const string NewAttendance = "NewAttendance";
        public const string RandomBox = "RandomBox";
        public const string EventInfo = "EventInfo";
        public const string EventMission = "EventMission";
        public const string EventReward = "EventReward";
        public const string EventShop = "EventShop";
        public const string EventAttendance = "EventAttendance";
        public const string EventPurchase = "EventShopList";
        public const string CostumeSetEffect = "SetEffect";
        public const string SurpriseBox = "SurpriseBox";
        public const string TimeZone = "TimeZone";
        public const string NewMission = "NewMission";
        public const string NewMissionBonus = "NewMissionBonus";
        public const string Artifact = "Artifact";
        public const string EventMinigame = "EventMinigame";

        public const string RaidStage = "RaidKnightStage";
        public const string RaidTime = "RaidKnightInfo";
        public const string KnightParts = "KnightParts";
        public const string KnightPartsPoten = "KnightPartsPoten";
    }
    #endregion
    /// <summary>
    /// Lock kinds read by ShopInfo.IsUnlock; None and any kind it does not handle count as unlocked
    /// there.
    /// </summary>
    public enum ContentsLockType
    {
        None,		//없음
        Level,		//레벨
        Guide,		//가이드
        Stage,		//스테이지
        ChapterClear,//스테이지 클리어
    }
    /// <summary>
    /// Has no None member, so Growth is the default value 0. Values are implicit and positional:
    /// the event members inside the regions are numbered in sequence with the rest, so inserting a
    /// member shifts every later value.
    /// </summary>
    public enum ContentsCategory
    {
        Growth,		//강화
        Bag,		//장착
        Skill,		//숙련
        Gacha,		//소환
        Dungeon,	//도전
        Shop,		//상점
        Profile,	//프로필
        Mail,		//우편
        Option,		//설정
        RewardBuff, //보상으로 표시하는 메뉴
        HotTime,    //핫타임 상점
        Stage,      //지역 구분
        Mission,    //미션
        Pass,       //패스상품
        OfflineReward,//오프라인 보상	
        Attendance,	//출석체크	
        Ranking,	//랭킹	
        Saving_Mode,//절전 모드
        Event,//이벤트
        Event_NewYear,//이벤트
        Event_WhiteDay,//이벤트
        Auto,//자동	
        SurpriseBox,
        #region Event_Embedded
        Event_FamilyMonth,//이벤트
        Event_FlowerDay,//이벤트
        Event_Summer1,//이벤트
        Event_Summer2,
        #endregion
        Friend,
        Raid,
        #region Event_Embedded
        Event_Fall,
        Event_Halloween,
        Event_Christmas,
        Event_Valentine,
        Event_NewSemester,//NewSemester : 신학기 // 이벤트
        Event_Wedding,
        Event_Wedding2,
        Event_Balloon,
        Event_MartialArts,
        Event_FallSemester,//FallSemester : 신학기 // 이벤트
        Event_Fairytale,
        Event_Art,
        Event_Fishing,
        Event_NewYear2,
        Event_Dumpling,
        Event_Bread,
        Event_MartialArts2,
        Event_Health,
        Event_Health2,
        #endregion
        Arena,
        Guild,
        Scout,
    }
    /// <summary>
    /// Main is 0 and the rest follow in declaration order, region members included, so new members
    /// placed anywhere but the end renumber those after them.
    /// </summary>
    public enum ContentsSubCategory
    {
        Main,//메인
        StatGrow,	//스탯 그로우 강화	
        LevelStatGrow,	//레벨 스탯 강화	
        Treasure,	//01 보물	
        Possesion,	//01 경지	
        Equipment,	//장비	
        Weapon,	//01 무기	
        Core,	//01 갑옷	
        SpiritStat,	//01 고대병기	
        Avatar,	//01 에이스 강화	
        Costume,		// 의상	
        Active,	//01 전투	
        Passive,	//01 보조	
        SkillBonus,	//01 믿음	
        Skill_Produce,	//01 스킬 생성	
        Skill,	//02 숙련	
        Advancement,	//02 승급	
        Boss,	//01 상위 몬스터 처치	
        Special,	//04 구조물 처치	
        Pass,	//04 패스 성물	
        Coin,		//03 재화	
        Info,		//04 기본	
        Stat,		//05 세부	
        Mailbox,		//01 우편함	
        Notice,		//02 인벤	
        Coupon,		//06 쿠폰 입력	
        History,		//07 받은 선물 기록	
        StagePortal,	//01 스테이지 포탈	
        StageMission,	//02 스테이지 미션	
        Daily,	//03 일일	
        Weekly,	//04 주간	
        Repect,	//05 반복	
        Access,	//07 진입	
        Monster,	//08 처치	
        Level,		//09 레벨	
        Stage,	//10 스테이지 도달	
        BattleScore,	//11 전투력	
        IdleRankStage,	//12 들판	
        Ring, //06 반지	
        NewAttendance,		//14 출석체크	
        StageBonus, //지역보너스
        HighStatGrow,//고급강화
        Attendance, //출석체크

        Reward,
        Mission,
        Shop,

        Slot_1,     //, 강화
        Slot_2,     //, 장비
        Slot_3,     //, 숙련
        Slot_4,     //, 소환
        Slot_5,     //, 도전
        Slot_6,     //상점

        SkillStage,
        CoinStage,
        EquipmentStage,
        TreasureStage,
        AvatarStage,
        CostumeStage,
        JobStage,
        DefenseStage,
        GateStage,

        NewYear,//설날 이벤트
        WhiteDay,//화이트데이 이벤트
        NewMission,
        Artifact,       // 유물

        #region Event_Embedded
        FamilyMonth,    // 가정의 달 이벤트
        FlowerDay,      // 꽃의 날 이벤트
        #endregion

        StageMoveAuto,

        #region Event_Embedded
        Summer1,
        Summer2,
        #endregion
        FriendList,//친구 리스트
        FriendReceived,//받은 선물
        FriendRequest,//선물할 친구
        FriendRecommend,//친구추천
        FriendMessage,//선물리스트
        RaidBattle,//레이드 전투
        RaidEquipment,//레이드 심판장비
        RaidShop,//레이드 심판상점
        RaidEquipment_Helmet,//레이드 심판장비 : 투구
        RaidEquipment_Armor,//레이드 심판장비 : 방어구
        RaidEquipment_Guntlet,//레이드 심판장비 : 글새가드
        #region Event_Embedded
        Fall,
        Halloween,
        #endregion
        Shop_Limit,//제한 패키지
        Shop_Reset,//초기화 패키지
        Shop_Chapter,//챕터 패키지
        #region Event_Embedded
        Christmas,
        Valentine,
        NewSemester,//NewSemester : 신학기 // 이벤트
        Wedding,
        Wedding2,
        Balloon,
        MartialArts,
        FallSemester,//FallSemester : 신학기 // 이벤트
        Fairytale,
        Art,
        Fishing,
        NewYear2,
        Dumpling,
        Bread,
        MartialArts2,
        Health,
        Health2,
        #endregion
    }
}
