/*
 * Holds the game's static table data as nested enums and plain row classes, plus three formulas
 * that turn per-row numbers into stat values and costs. Each class ending in Data wraps one public
 * array of row objects under a single field, and many wrappers reuse the same row shape, such as
 * Cost, Reward, CharacterInfo or CharacterAbility. Rows point at each other only through integer
 * ids like reward_id, cost_id, option_id or m_group; nothing here resolves those links. The static
 * methods read only their arguments and keep no state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Acts as a namespace-like container: every table type is reached as GameData.Name, and the class
/// itself has no instance fields.
/// </summary>
public class GameData
{
    #region Enum
    /// <summary>
    /// NONE is 0, so any CostType field that is never assigned reads as NONE. MAX is a sentinel
    /// after the last real value and is not a cost kind itself.
    /// </summary>
    public enum CostType
    {
        NONE,
        gold,
        dia,
        character,
        equipment,
        skill_fragment,
        account_exp,
        character_upgrade_stone,
        rank_up_stone,
        cube, //큐브
        skill, //스킬
        skill_upgrade_stone,
        equipment_upgrade_stone,
        equipment_fragment,
        equipment_summon_ticket,
        skill_summon_ticket,
        dungeon_ticket,
        mileage,
        reward_box,
        buff,
        MAX
    }

    /// <summary>
    /// Values run NONE=0, N=1 up to USR=6, with MAX=7 as the end marker. An unset Grade field is
    /// NONE.
    /// </summary>
    public enum Grade
    {
        NONE,
        N,
        R,
        SR,
        SSR,
        UR,
        USR,
        MAX
    }

    public enum ArithmeticType
    {
        heroine_upgrade,
        heroine_skill,
        heroine_levelup,
        heroine_equip
    }

    public enum BuffType
    {
        NONE,
        GOLD,
    }

    public enum EquipmentType
    {
        NONE, 
        WEAPON,
        SUIT,
        ACCESSORY
    }

    /// <summary>
    /// PLUS is 0, so any Arithmetic field left unassigned reads as PLUS rather than a neutral
    /// value.
    /// </summary>
    public enum MathType
    {
        PLUS,
        MINUS,
        MULTIPLE,
        DIVISION
    }

    public enum MonsterType
    {
        NORMAL,
        ELITE,
        BOSS
    }

    public enum SkillType
    {
        NONE,
        ACTIVE_ATK,
        ACTIVE_HEAL,
        PASSIVE_ATK,
        PASSIVE_HP
    }

    public enum SkillCategory
    {
        NONE,
        NORMAL,
        SKILL,
        SPECIAL,
        PASSIVE,
    }

    /// <summary>
    /// FIX is 0 and is the value a CharacterSkillLevel row gets when damage_type is never set.
    /// </summary>
    public enum SkillDamageType
    {
        FIX,
        PER
    }

    public enum SkillAttribute
    {
        NONE,
        FIRE,
        FROZEN,
        EARTH,
        WIND
    }

    /// <summary>
    /// RANDOM is 0, so AccountSkillInfo.target defaults to RANDOM when unset.
    /// </summary>
    public enum SkillTarget
    {
        RANDOM,
        HEROINE_NEAR,
        HEROINE_AWAY,
        HP_HIGH,
        HP_LOW,
        HP_HIGH_PERCENT,
        HP_LOW_PERCENT,
        MONSTER_NORMAL,
        MONSTER_ELITE,
        MONSTER_BOSS
    }

    /// <summary>
    /// The front slots form a 3-by-3 grid numbered 1 to 9. The explicit 11 skips 10, so each BACK_
    /// slot is its front slot plus 10, e.g. CENTER_MIDDLE=5 and BACK_CENTER_MIDDLE=15. Casting 10
    /// or any number above 19 to this enum yields an unnamed value.
    /// </summary>
    public enum MonsterSpawnPosition
    {
        NONE,
        LEFT_TOP,
        CENTER_TOP,
        RIGHT_TOP,
        LEFT_MIDDLE,
        CENTER_MIDDLE,
        RIGHT_MIDDLE,
        LEFT_BOTTOM,
        CENTER_BOTTOM,
        RIGHT_BOTTOM,
        BACK_LEFT_TOP = 11,
        BACK_CENTER_TOP,
        BACK_RIGHT_TOP,
        BACK_LEFT_MIDDLE,
        BACK_CENTER_MIDDLE,
        BACK_RIGHT_MIDDLE,
        BACK_LEFT_BOTTOM,
        BACK_CENTER_BOTTOM,
        BACK_RIGHT_BOTTOM,
    }

    public enum SummonType
    {
        NONE, //0
        CHARACTER, //1
        EQUIPMENT, //2
        SKILL, //3
        MAX
    }

    /// <summary>
    /// Used as dictionary keys in CharacterData.ability and as the switch selector in the
    /// calculators below. NONE, MAX and every member those switches do not list produce 0 there.
    /// </summary>
    public enum UpgradeAbility
    {
        NONE,
        atk,
        hp,
        atk_per,
        hp_per,
        cri,
        cri_dmg,
        cri_res,
        super_cri,
        super_cri_dmg,
        atk_spd,
        mov_spd,
        acc,
        dodge,
        skill_dmg,
        skill_cooltime,
        fire_dmg,
        cold_dmg,
        earth_dmg,
        wind_dmg,
        enemy_hp_decrease,
        dmg_decrease,
        gold_gain,
        character_upgrade_stone_gain,
        equipment_upgrade_stone_gain,
        item_chance,
        MAX
    }

    #endregion //Enum

    #region StageData
    /// <summary>
    /// The wrapper's array field is null until it is assigned, like every array field in this file;
    /// code reading stage must handle null as well as an empty array.
    /// </summary>
    public class StageData
    {
        public Stage[] stage;
    }

    public class Stage
    {
        public int id;
        public string name;
        public int chapter;
        public int stage; //챕터 당 스테이지
        public int m_group;
        public int r_max;
        public string bgm;
        public string bg;
        public double recommend_power;
        public int reward_id;
    }

    public class RoundData
    {
        public Round[] round;
    }

    public class Round
    {
        public int id;
        public int round;
        public int time;
    }

    public class MonsterGroupData
    {
        public MonsterGroup[] monster_group;
    }

    /// <summary>
    /// m_type is the MonsterType enum, while m_position is a plain int. MonsterData carries the
    /// position as MonsterSpawnPosition, whose numbering skips 10.
    /// </summary>
    public class MonsterGroup
    {
        public int id;
        public int round;
        public int m_idx;
        public MonsterType m_type;
        public int boss_respawn;
        public int m_level;
        public int m_skill;
        public int count;
        public float delay;
        public int m_position;
    }

    public class MonsterInfoData
    {
        public CharacterInfo[] monster_info;
    }

    /// <summary>
    /// One row shape is shared by monster, heroine and dungeon monster info tables, so a field
    /// added here appears in all three.
    /// </summary>
    public class CharacterInfo
    {
        public int id;
        public string name;
        public string path;
        public float mov_spd;
        public int e_group;
        public int e_res;
        public float scale;
        public string voice;
    }

    public class MonsterAbilityData
    {
        public CharacterAbility[] monster_ability;
    }

    /// <summary>
    /// Shared by the monster, heroine own-effect, heroine equip-effect and dungeon monster ability
    /// tables, and by CharacterData.ownEffect and equipEffect. cost_id is uint, matching Cost.id.
    /// </summary>
    public class CharacterAbility
    {
        public int id;
        public int level;
        public double atk;
        public double hp;
        public int dodge;
        public int cri;
        public double cri_dmg;
        public int cri_res;
        public uint cost_id;
        public float atk_spd;
        public int reward_id;
    }

    public class MonsterRewardData
    {
        public MonsterReward[] monster_reward;
    }

    public class MonsterReward
    {
        public int reward_id;
        public CostType type;
        public int v1;
        public double r_min;
        public double r_max;
        public int rarity;
    }

    public class MonsterSkillData
    {
        public CharacterSkill[] monster_skill;
    }

    public class MonsterSkillLevelData
    {
        public CharacterSkillLevel[] monster_skill_level;
    }

    /// <summary>
    /// Reused by the monster, heroine, heroine common and dungeon monster skill tables. r_X_min
    /// uses a capital X, unlike r_y.
    /// </summary>
    public class CharacterSkill
    {
        public int id;
        public int skill_id;
        public string name;
        public string desc;
        public SkillCategory category;
        public SkillType type;
        public float r_X_min;
        public float r_X_max;
        public float r_y;
    }

    /// <summary>
    /// Carries both skill_id and level, so one skill can have several rows, one per level. cost_id
    /// is uint, matching Cost.id.
    /// </summary>
    public class CharacterSkillLevel
    {
        public int skill_id;
        public int level;
        public SkillDamageType damage_type;
        public double value1;
        public double value2;
        public double value3;
        public int time;
        public int cool;
        public int chance;
        public int skill_open;
        public float atk_spd;
        public uint cost_id;
    }

    /// <summary>
    /// 진짜 몬스터 데이터, 몬스터 그룹 Or 몬스터 보스를 카피하여 만듬
    /// </summary>
    public class MonsterData
    {
        public CharacterInfo info;
        public CharacterAbility ability;

        public float delay;
        public MonsterType type;
        public MonsterSpawnPosition spawnPosition;
        /// <summary>
        /// A List rather than an array, so rewards can be added after the object is built. It
        /// starts null until assigned.
        /// </summary>
        public List<MonsterReward> reward;
    }
    #endregion //StageData

    #region CharacterData
    /// <summary>
    /// 실제 캐릭터 데이터 값(info, ability, skillDatas, skillLevelDatas를 이용해서 구함)
    /// </summary>
    public class CharacterData
    {
        public CharacterInfo info;
        /// <summary>
        /// Indexing a missing key throws KeyNotFoundException. Use TryGetValue or ContainsKey when
        /// an ability may be absent, such as any UpgradeAbility the calculators return 0 for.
        /// </summary>
        public Dictionary<UpgradeAbility, double> ability;
        public CharacterSkill[] skillDatas;
        public CharacterSkillLevel[] skillLevelDatas;
        public CharacterAbility ownEffect; //소유 시, 적용
        public CharacterAbility equipEffect; //장비 장착 시, 적용

        public int rank;
        /// <summary>
        /// Stored as double, like the atk and hp values it is presumably derived from elsewhere;
        /// nothing in this file sets it.
        /// </summary>
        public double power;
    }

    public class HeroineInfoData
    {
        public CharacterInfo[] heroine_info;
    }

    public class HeroineSkillData
    {
        public CharacterSkill[] heroine_skill; //캐릭터 스킬
    }

    public class HeroineSkillCommonData
    {
        public CharacterSkill[] heroine_skill_common; //공통 스킬
    }

    public class HeroineSkillLevelData
    {
        public CharacterSkillLevel[] heroine_skill_levelup;
    }

    public class HeroineSkillCostData
    {
        public Cost[] heroine_skill_cost;
    }

    public class CharacterUpgrade //캐릭터 강화 성공 확률
    {
        public int id; //캐릭터 아이디
        public int point; //점수
        public CostType cost_type;
        public float cost_value1; //성공 시, 경험치량 (신규 방식) / (밸류2,3,4는 예전 방식)
        public float cost_value2; //실패 시, 경험치량
        public float cost_value3;
        public float cost_value4;
    }

    public class CharacterUpgradeAbility //캐릭터 강화 능력치
    {
        public int id;
        public UpgradeAbility ability;
        public int max_level;
        public float value1;
        public float value2;
        public float value3;
        public float value4;
        public float value5;

        public int point; //점수
        public int open_level; //오픈 레벨
        public float open_cost_value; //오픈 비용

        public int order; //캐릭터 정렬 순서
    }

    public class CharacterLevelupAbility //캐릭터 레벨업 능력치
    {
        public int id;
        public UpgradeAbility ability;
        public int max_level;
        public float value1;
        public float value2;
        public float value3;
        public float value4;
        public float value5;
        public CostType cost_type; //골드. 훈련 코인
        public float cost_value1; //*(기본가격) ^ (레벨)
        public float cost_value2; //기본가격(원래 가격)
        public float cost_value3; //제곱 수
        public float cost_value4; //제곱 추가 수

        public int open_rank; //오픈 레벨
    }

    public class CharacterUpgradeOpen
    {
        public int id;
        public UpgradeAbility ability;
        public int level;
        public CostType cost_type;
        public int cost_value;
    }

    public class CharacterLevelupOpen
    {
        public int id;
        public UpgradeAbility ability;
        public int open_rank; //오픈 조건
    }

    public class HeroineUpgradeData //캐릭터 강화 성공 확률 참조 데이터
    {
        public CharacterUpgrade[] heroine_upgrade;
    }

    public class HeroineUpgradeAbilityData //캐릭터 강화 능력치 참조 데이터
    {
        public CharacterUpgradeAbility[] heroine_upgrade_ability;
    }

    public class HeroineUpgradeCostData //캐릭터 강화 비용 참조 데이터
    {
        public Cost[] heroine_upgrade_cost;
    }

    public class HeroineUpgradeOpenData //캐릭터 강화 오픈 조건 참조 데이터
    {
        public CharacterUpgradeOpen[] heroine_upgrade_open;
    }

    public class HeroineLevelData //캐릭터 레벨업 능력치 참조 데이터
    {
        public CharacterLevelupAbility[] heroine_levelup;
    }

    public class HeroineLevelupOpenData //캐릭터 레벨업 오픈 조건 참조 데이터
    {
        public CharacterUpgradeOpen[] heroine_levelup_open; //구조는 똑같으니... 가져다 씀
    }

    public class HeroineLevelCostData //캐릭터 레벨업 비용 참조 데이터
    {
        public Cost[] heroine_levelup_cost;
    }

    /// <summary>
    /// id is uint and is the type of every uint cost_id field in this file, such as those in
    /// CharacterAbility, EquipmentLevel and RankupAbility. DungeonStage.cost_id is int, so
    /// comparing the two needs a cast. Every wrapper ending in CostData holds arrays of this shape.
    /// </summary>
    public class Cost
    {
        public uint id;
        public CostType cost_type;
        public int cost_value;
        public int cost_count;
    }

    /// <summary>
    /// Each stat field names a MathType operator for one ArithmeticType. No code in this file reads
    /// these fields or applies the operators.
    /// </summary>
    public class Arithmetic //캐릭터 강화. 레벨업, 스킬 강화, 장비 강화 등 공식
    {
        public ArithmeticType type;
        public MathType atk;
        public MathType def;
        public MathType hp;
        public MathType dodge;
        public MathType cri;
        public MathType cri_res;
        public MathType cri_dmg;
        public MathType penetration;
    }

    public class ArithmeticData
    {
        public Arithmetic[] arithmetic;
    }

    public class EquipmentCompose
    {
        public int id;
        public int compose_count;
        public int reward_id;
    }

    public class EquipmentComposeData
    {
        public EquipmentCompose[] equipment_compose;
    }

    public class EquipmentEffect
    {
        public int id;
        public int level;
        public UpgradeAbility type;
        public double value;
    }

    public class EquipmentLevel
    {
        public int id;
        public int level;
        public UpgradeAbility type;
        public double value;
        public uint cost_id;
    }

    public class EquipmentLevelData
    {
        public EquipmentLevel[] equipment_levelup;
    }

    public class EquipmentOwnEffectData
    {
        public EquipmentEffect[] equipment_own_effect;
    }

    public class EquipmentRankup
    {
        public int id;
        public int rank_lv;
        public int level;
        public double atk;
        public double hp;
        public int own_lv;
        public uint cost_id;
        public int rarity;
    }

    public class EquipmentRankupData
    {
        public EquipmentRankup[] equipment_equip_rankup;
    }

    public class EquipmentInfo
    {
        public int id;
        public string name;
        public EquipmentType type;
        public int tier;
        public Grade grade;
        public int option_slot;
        public int option_id;
        public int compose;
    }

    public class EquipmentInfoData
    {
        public EquipmentInfo[] equipment_info;
    }

    public class EquipmentEquipGrade
    {
        public int option_id;
        public int grade;
        public int id;
        public int rarity;
    }

    public class EquipmentEquipGradeData
    {
        public EquipmentEquipGrade[] equipment_equip_grade;
    }

    public class EquipmentEquipOption
    {
        public int option_id;
        public UpgradeAbility type;
        public double value;
        public int rarity;
    }

    public class EquipmentEquipOptionData
    {
        public EquipmentEquipOption[] equipment_equip_option;
    }

    public class EquipmentCostData
    {
        public Cost[] heroine_equipment_cost;
    }

    public class EquipmentLevelupCostData
    {
        public Cost[] equipment_levelup_cost;
    }

    public class EquipmentRankupCostData
    {
        public Cost[] equipment_rankup_cost;
    }

    /// <summary>
    /// A shared row shape for equipment, attendance, mission, shop, account skill break, season
    /// pass and dungeon reward tables. SummonReward and AccountReward repeat the same field pattern
    /// as separate types.
    /// </summary>
    public class Reward
    {
        public int id;
        public CostType reward_type;
        public int value1;
        public int value2;
    }

    public class HeroineEquipmentRewardData
    { 
        public Reward[] heroine_equipment_reward; 
    }

    public class HeroineOwnEffectData
    {
        public CharacterAbility[] heroine_own_effect;
    }

    public class HeroineEquipEffectData
    {
        public CharacterAbility[] heroine_equip_effect;
    }

    public class SummonLevel
    {
        public SummonType type;
        public int lv;
        public int need_exp;
        public int reward_id;
    }

    public class SummonLevelData
    {
        public SummonLevel[] summon_lv;
    }

    public class SummonInfo
    {
        public int id;
        public SummonType type;
        public int count;
        public int bonus;
        public int lv_restriction;
        public int free_count;
        public int exp;
        public CostType cost_type;
        public int cost_value;
        public int cost_count;
    }

    public class SummonInfoData
    {
        public SummonInfo[] summon_info;
    }

    /// <summary>
    /// cost_type is a plain int here, whereas Cost, SummonInfo and the other rows use the CostType
    /// enum. Compare it through a cast.
    /// </summary>
    public class SummonCost
    {
        public int id;
        public int cost_type;
        public int value1;
        public int value2;
    }

    public class SummonCostData
    {
        public SummonCost[] summon_cost;
    }

    /// <summary>
    /// chance is an int per row. g_id is also a field of SummonTier, and nothing here enforces that
    /// the two tables agree.
    /// </summary>
    public class SummonGrade
    {
        public int g_id;
        public SummonType type;
        public int lv;
        public Grade grade;
        public int chance;
    }

    public class SummonGradeData
    {
        public SummonGrade[] summon_grade;
    }

    public class SummonTier
    {
        public int g_id;
        public int id;
        public int tier;
        public int chance;
        public int reward_id;
    }

    public class SummonTierData
    {
        public SummonTier[] summon_tier;
    }

    public class SummonReward
    {
        public int id;
        public CostType reward_type;
        public int value1;
        public int value2;
    }

    public class SummonRewardData
    {
        public SummonReward[] summon_reward;
    }

    public class SummonFix
    {
        public SummonType type;
        public int grade;
        public int tier;
        public int count;
        public int reward_id;
    }

    public class SummonFixData
    {
        public SummonFix[] summon_fix;
    }

    public class SummonMileage
    {
        public SummonType type;
        public int mileage_lv;
        public int count;
        public int reward_id;
        public int repeat;
    }

    public class SummonMileageData
    {
        public SummonMileage[] summon_mileage;
    }

    public class HeroineRankupData
    {
        public Rankup[] heroine_rankup;
    }

    public class Rankup
    {
        public int id;
        public int level;
        public float atk_spd;
        public double atk;
        public double hp;
        public int dodge;
        public int cri;
        public int cri_res;
        public double cri_dmg;
        public int option_id;
        public int open_lv;
    }

    public class HeroineRankupAbilityData
    {
        public RankupAbility[] heroine_rankup_ability;
    }

    public class RankupAbility
    {
        public int id;
        public int rank_lv;
        public UpgradeAbility ability;
        public int level;
        public int value;
        public uint cost_id;
    }

    public class HeroineRankupCostData
    {
        public Cost[] heroine_rankup_cost;
    }

    public class HeroineRankupFixData
    {
        public RankupFix[] heroine_rankup_fix;
    }

    /// <summary>
    /// type is an int, unlike SummonFix.type, which uses SummonType.
    /// </summary>
    public class RankupFix
    {
        public int type;
        public int option_id;
        public int count;
        public int reward_id;
    }

    public class HeroineRankupGradeData
    {
        public RankupGrade[] heroine_rankup_grade;
    }

    public class RankupGrade
    {
        public int option_id;
        public int grade;
        public int id;
        public int rarity;
    }

    public class HeroineRankupOptionData
    {
        public RankupOption[] heroine_rankup_option;
    }

    public class RankupOption
    {
        public int option_id;
        public UpgradeAbility type;
        public int value;
        public int rarity;
    }

    public class Attendance
    {
        public int id;
        public int step;
        public int date;
        public int reward_id;
        public int ad_reward_id;
    }

    public class AttendanceData
    {
        public Attendance[] attendance_info;
    }

    public class AttendanceRewardData
    {
        public Reward[] attendance_reward;
    }

    /// <summary>
    /// A name/value pair holding only a float. Reading a setting means searching configuration_list
    /// by name string; a missing name yields no row, not a default.
    /// </summary>
    public class Config
    {
        public string name;
        public float value;
    }

    public class ConfigData
    {
        public Config[] configuration_list;
    }

    public class AccountLevel
    {
        public int ulevel;
        public double need_exp;
        public double atk;
        public int skill_slot;
    }

    public class AccountLevelData
    {
        public AccountLevel[] account_lv_info;
    }

    public class AccountLevelBuff
    {
        public int ulevel;
        public BuffType buff_type;
        public int value1;
        public int value2;
    }

    public class AccountLevelBuffData
    {
        public AccountLevelBuff[] account_lv_buff;
    }

    public class AccountReward
    {
        public int ulevel;
        public CostType reward_type;
        public int value1;
        public int value2;
    }

    public class AccountRewardData
    {
        public AccountReward[] account_lv_reward;
    }

    public class MissionInfoData
    {
    }

    public class MissionRewardData
    {
        public Reward[] mission_reward;
    }

    public class AccountSkillInfo
    {
        public int id;
        public SkillType type;
        public string path;
        public string name;
        public string desc;
        public Grade grade;
        public SkillAttribute attribute;
        public SkillTarget target;
        public int t_field;
    }

    public class AccountSkillInfoData
    {
        public AccountSkillInfo[] account_skill_info;
    }

    public class AccountSkillOwn
    {
        public int id;
        public int level;
        public UpgradeAbility type;
        public int value1;
        public int value2;
    }

    public class AccountSkillOwnData
    {
        public AccountSkillOwn[] account_skill_own;
    }

    /// <summary>
    /// Field names keep their exact case: r_x_min and r_x_max here differ from r_X_min and r_X_max
    /// in AccountSkillRankup.
    /// </summary>
    public class AccountSkillUpgrade
    {
        public int id;
        public int level;
        public int value1;
        public int value2;
        public int value3;
        public float r_x_min;
        public float r_x_max;
        public float r_y_min;
        public float r_y_max;
        public int count;
        public int duration;
        public int cooltime;
        public uint cost_id;
    }

    public class AccountSkillUpgradeData
    {
        public AccountSkillUpgrade[] account_skill_upgrade;
    }

    public class AccountSkillRankup
    {
        public int id;
        public int rank_lv;
        public int max_lv;
        public int value1;
        public int value2;
        public int value3;
        public float r_X_min;
        public float r_X_max;
        public float r_y_min;
        public float r_y_max;
        public int count;
        public int duration;
        public int cooltime;
        public uint cost_id;
    }

    public class AccountSkillRankupData
    {
        public AccountSkillRankup[] account_skill_rankup;
    }

    public class AccountSkillUpgradeCostData
    {
        public Cost[] account_skill_upgrade_cost;
    }

    public class AccountSkillRankupCostData
    {
        public Cost[] account_skill_rankup_cost;
    }

    public class AccountSkillBreakData
    {
        public Reward[] account_skill_break;
    }

    /// <summary>
    /// cost_id is int here, while Cost.id is uint.
    /// </summary>
    public class DungeonStage
    {
        public int d_type;
        public int id;
        public string name;
        public int stage;
        public int m_group;
        public string bgm;
        public string bg;
        public int cost_id;
        public int reward_id;
        public double recommend_power;
    }

    public class DungeonStageData
    {
        public DungeonStage[] d_stage;
    }

    public class DungeonRoundData
    {
        public Round[] d_round;
    }

    public class DungeonMonsterData
    {
        public CharacterInfo[] d_monster_info;
    }

    public class DungeonMonsterAbilityData
    {
        public CharacterAbility[] d_monster_ability;
    }

    public class DungeonMonsterSkillData
    {
        public CharacterSkill[] d_monster_skill;
    }

    public class DungeonMonsterSkillLevelData
    {
        public CharacterSkillLevel[] d_monster_skill_level;
    }


    public class DungeonMonsterGroupData
    {
        public MonsterGroup[] d_monster_group;
    }

    public class DungeonMonsterRewardData
    {
        public MonsterReward[] d_monster_reward;
    }

    public class ShopInfo
    {
        public int id;
        public string store_code_aos;
        public string store_code_ios;
        public string name;
        public string desc;
        public int category;
        public int detail_popup;
        public int cost_type;
        public int cost_v1;
        public int cost_v2;
        public int restriction;
        public int restriction_value;
        public int t_reward_id;
        public int n_reward_id;
        public int d_day;
        public int rebuy_limit_type;
        public int rebuy_limit_value;
        public int buy_free;
        public int get_type;
    }

    public class ShopInfoData
    {
        public ShopInfo[] shop_info;
    }

    public class ShopRewardData
    {
        public Reward[] shop_reward;
    }

    public class BuffInfo
    {
        public int id;
        public string name;
        public string desc;
        public int time;
        public int d_count;
    }

    public class BuffInfoData
    {
        public BuffInfo[] buff_info;
    }

    public class BuffLevel
    {
        public int id;
        public int level;
        public UpgradeAbility type;
        public int value;
        public double exp;
    }

    public class BuffLevelData
    {
        public BuffLevel[] buff_lv;
    }

    public class SeasonPassInfo
    {
        public int id;
        public int category;
        public int task_v1;
        public int task_v2;
        public int task_v3;
        public int reward_id;
        public int p_reward_id;
    }

    public class SeasonPassInfoData
    {
        public SeasonPassInfo[] season_pass_info;
    }

    public class SeasonPassEffect
    {
        public int category;
        public int effect_lv;
        public UpgradeAbility type;
        public int value;
        public int open_id;
    }

    public class SeasonPassEffectData
    {
        public SeasonPassEffect[] season_pass_effect;
    }

    /// <summary>
    /// start_date and end_date stay as raw strings. Nothing in this file parses or checks them.
    /// </summary>
    public class SeasonPassSchedule
    {
        public int category;
        public string name;
        public string desc;
        public string start_date;
        public string end_date;
        public int b_reward_id;
        public string store_code_aos;
        public string store_code_ios;
    }

    public class SeasonPassScheduleData
    {
        public SeasonPassSchedule[] season_pass_schedule;
    }

    public class SeasonPassReward
    {
        public Reward[] season_pass_reward;
    }

    public class OfflineReward
    {
        public int id;
        public CostType reward_type;
        public int v1;
        public double v2;
        public int rarity;
    }

    public class OfflineRewardData
    {
        public OfflineReward[] offline_reward;
    }

    public class BoxReward
    {
        public int id;
        public CostType reward_type;
        public int value1;
        public int value2;
        public int rarity;
        public int r_type;
    }

    public class BoxRewardData
    {
        public BoxReward[] box_reward;
    }

    public class DungeonRewardData
    {
        public Reward[] dungeon_reward;
    }
    #endregion //CharacterData

    /// <summary>
    /// Returns a level-based stat for one ability from five row values, the same val1 to val5 shape
    /// as CharacterLevelupAbility. Only atk, hp, cri, super_cri, cri_dmg and super_cri_dmg are
    /// handled; every other type returns 0. The result is double, but the arithmetic runs in float,
    /// so large levels lose precision before widening.
    /// </summary>
    public static double CalculateLevelupStat(UpgradeAbility type, int level, float val1, float val2, float val3, float val4, float val5)
    {
        //switch로 보내서 계산함
        double num = 0d;

        switch (type)
        {
            case UpgradeAbility.atk: 
            case UpgradeAbility.hp:
                // level / val4 is float division because val4 is float, and the result is floored
                // into step count tmp. For example, level 25 with val4 10 gives tmp 2, and level 5
                // gives tmp 0. val4 is the divisor, so it must be nonzero.
                int tmp = Mathf.FloorToInt(level / val4);
                // The first three terms grow with the number of completed steps, and the last term
                // adds the remainder levels, each worth (tmp+1)*val5. Example with val1=2, val2=3,
                // val3=10, val4=10, val5=1: level 25 gives 2*1*1 + 3*1 + 10 + 5*3*1 = 30. Level 5
                // gives tmp=0, so (tmp-1) is -1: 2 - 3 + 10 + 5*1*1 = 14.
                num = val1 * (tmp - 1) * (tmp - 1) + val2 * (tmp - 1) + val3 + (level - (val4 * tmp)) * (tmp + 1) * val5;
                break;
            case UpgradeAbility.cri:
            case UpgradeAbility.super_cri:
                // Linear in level with no rounding, so fractional results stay. For example,
                // val1=5, val2=0.5 at level 3 gives 6.5.
                num = (val1 + level * val2);
                break;
            case UpgradeAbility.cri_dmg:
            case UpgradeAbility.super_cri_dmg:
                // Same linear form, but rounded to an integer through Mathf.RoundToInt before
                // widening to double. For example, val1=150, val2=0.4 at level 3 gives 151.2,
                // which becomes 151.
                num = Mathf.RoundToInt(val1 + level * val2);
                break;
        }

        // num stays 0 for any type not listed in the switch, including NONE and MAX.
        return num;
    }

    /// <summary>
    /// Returns an upgrade stat from the same five-value shape, but only val1 and val2 are ever
    /// read. atk and hp scale flatly with level. The listed percentage and gain types use an offset
    /// plus a per-level step. Any other type, including cri_dmg, returns 0.
    /// </summary>
    public static double CalculateUpgradeStat(UpgradeAbility type, int level, float val1, float val2, float val3, float val4, float val5)
    {
        double num = 0d;

        switch (type)
        {
            case UpgradeAbility.atk:
            // This is a flat value per level. For example, val1=5 at level 12 gives 60. The
            // product is computed in float and then widened to double.
            case UpgradeAbility.hp:
                //value1 * level;
                num = level * val1;
                break;
            case UpgradeAbility.atk_per:
            case UpgradeAbility.hp_per:
            case UpgradeAbility.cri:
            case UpgradeAbility.atk_spd:
            case UpgradeAbility.skill_dmg:
            case UpgradeAbility.gold_gain:
            case UpgradeAbility.character_upgrade_stone_gain:
                //value1 + level * value2
                num = val1 + level * val2;
                break;
        }

        // Unlisted types leave num at 0, so callers cannot tell "not handled" from a real zero.
        return num;
    }

    /// <summary>
    /// Computes a price that starts at val1 and adds val1 times level raised to a growing exponent.
    /// val2 sets how many levels make one step of exponent growth, val3 is the growth per step, and
    /// val4 is the base exponent. Mathf.Pow works in float, so the double inputs are narrowed
    /// first.
    /// </summary>
    public static double CalculateCost(int level, double val1, double val2, double val3, double val4)
    {
        // level / val2 is double division because val2 is double. For example, val1=100, val2=10,
        // val3=0.1, val4=1: level 10 gives exponent 1 and cost 100 + 100*10 = 1100. Level 20 gives
        // exponent 1.1 and about 100 + 100*26.99 ≈ 2799. Level 0 with a positive exponent gives
        // val1.
        return val1 + val1 * Mathf.Pow((float)level, (float)(val4 + (level / val2 - 1) * val3));
    }
}
