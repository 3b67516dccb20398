/*
 * Builds a JSON arena combatant from a player's saved tables and the game's chart tables, then
 * rescales it for PvP. CompileCore checks the call context, ReadSourceCore decodes each chart
 * against Schema and loads, defaults and realigns the save tables into a Source, and ValidateSaves
 * checks them. CompileStats then sums twenty per-stat contributions, and Finish turns those totals
 * into stats, active skills, passives and pets. When advertising-eligible stats are given, Finish
 * runs a second time with the ad reward contribution removed; ProjectPvp reads attack, damage
 * range and HP from that reference while rescaling the real actor. Validation failures are raised
 * through Invalid, and the numeric helpers reject NaN and infinity at each step and round many
 * intermediate values to single precision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    public static class ArenaClientActorCompiler
    {
        public const string Version = "arena-client-actor-v1";
        public const string PvpVersion = "arena-pvp-exchange-v2";
        /// <summary>
        /// Default for the hpMultiplier argument of Compile; CompileCore accepts only whole numbers
        /// from 1 to 100, and ProjectPvp multiplies the final PvP max HP by it.
        /// </summary>
        public const double DefaultHpMultiplier = 2d;

        /// <summary>
        /// Save tables ReadSourceCore loads; each must be present unless it is in the optional list
        /// there, in which case DefaultSave builds it. ValidateSaves and the stat providers use
        /// these keys exactly as spelled here.
        /// </summary>
        static readonly string[] SaveKeys =
        "GrwothData GrowthLevelData TreasureData JobData GrowthHighData WeaponData CoreData RingData AvatarData CostumeData ArtifactData KnightPartsData SkillData FlameData PeriodicData PlayerData StageData MissionData".Split(' ');
        /// <summary>
        /// Allowed names for each enum field type in Schema. ChartField accepts either a name or
        /// its index and stores the name; when a chart row omits an enum field, ReadSourceCore
        /// fills index 0, so an omitted artifactType becomes Main while the others become None.
        /// </summary>
        static readonly Dictionary<string, string[]> Enums = new Dictionary<string, string[]> {
            ["calculate"] = new[] { "None", "Plus", "Multiply", "Root", "Multiple" },
            ["parts"] = new[] { "None", "Helmet", "Armor", "Guntlet" },
            ["attribute"] = new[] { "None", "Battle", "Spirit", "Blast" },
            ["skillType"] = new[] { "None", "Active", "Passive" },
            ["target"] = new[] { "None", "Straight", "Range", "Single" },
            ["coefficient"] = new[] { "None", "Attack" },
            ["condition1"] = new[] { "None", "Basic_Attack", "Active_Skill" },
            ["condition2"] = new[] { "None", "Normal", "Critical", "Battle", "Spirit", "Blast" },
            ["category"] = new[] { "None", "Win", "Lose" },
            ["artifactType"] = new[] { "Main", "Sub" },
            ["costumeType"] = new[] { "None", "Weapon", "Head", "Body" }
        };
        /// <summary>
        /// Chart schema: for each table, fields maps a column to a type tag that ChartField
        /// converts (id, positive and grade need at least 1, grade at most 5, round at most 15, int
        /// at least 0, f32 rounds to single precision, plus f64, text, stat or an Enums key, with
        /// [] for a list and ? for a list that may be null), and unique lists column sets whose
        /// combined values must differ between rows. ReadSourceCore processes tables in this order
        /// and keeps only the listed columns.
        /// </summary>
        static readonly JObject Schema = JObject.Parse("{\"Skill\":{\"fields\":{\"SkillTable_Id\":\"id\",\"Skill_Id\":\"id\",\"Grade\":\"grade\",\"Limit\":\"int\",\"Max_Level\":\"positive\",\"Consume_Mp\":\"f64\",\"Consume_Mp_Rate\":\"f64\",\"Skill_Property\":\"attribute\",\"Skill_Type\":\"skillType\",\"Skill_Target\":\"target\",\"Skill_Coefficient_Type\":\"coefficient\",\"Condition_Type_1\":\"condition1\",\"Condition_Type_2\":\"condition2\",\"Passive_Stat_Type\":\"stat\",\"Skill_Coefficient_Value\":\"f64\",\"Skill_Coefficient_Rate_Value\":\"f64\",\"Attack_Observe_Distance\":\"f32\",\"Attack_Range\":\"f32\",\"Attack_Count\":\"int\",\"Attack_Action_Count\":\"int\",\"Duration_Time\":\"f32\",\"Cool_Time\":\"f32\",\"Next_Skill_Cool_Time\":\"f32\",\"Skill_Percent\":\"f32\",\"Skill_Percent_Rate\":\"f32\",\"Skill_Count_Stack\":\"int\",\"Limit_Skill\":\"stat\",\"Limit_Skill_Value\":\"f64\"},\"unique\":[[\"SkillTable_Id\"],[\"Skill_Id\",\"Limit\"]]},\"SpiritStat\":{\"fields\":{\"Spirit_Id\":\"id\",\"Passive_Skill\":\"stat\",\"Max_Level\":\"positive\",\"Unlock_Passive_Skill_Value\":\"f64\",\"Passive_Skill_Increase_Value\":\"f64\"},\"unique\":[[\"Spirit_Id\"]]},\"KnightParts\":{\"fields\":{\"KnightPartsTable_Id\":\"id\",\"Parts_Type\":\"parts\",\"Parts_Grade\":\"int\",\"Max_Level\":\"int\",\"Equip_Skill\":\"stat\",\"Equip_Skill_Value\":\"f64\",\"Equip_Skill_Rate_Type\":\"calculate\",\"Equip_Skill_Rate_Value\":\"f32\",\"Bonus_Skill\":\"stat\",\"Set_Group_Id\":\"int\",\"Special_Skill\":\"stat\",\"Special_Skill_Value\":\"f32\",\"Set_Skill\":\"stat[]\",\"Set_Skill_Value\":\"f32[]\"},\"unique\":[[\"KnightPartsTable_Id\"]]},\"KnightPartsPoten\":{\"fields\":{\"KnightPartsPotenTable_Id\":\"id\",\"Parts_Type\":\"parts\",\"PossesionList\":\"stat\"},\"unique\":[[\"KnightPartsPotenTable_Id\"],[\"Parts_Type\",\"PossesionList\"]]},\"RewardBuff\":{\"fields\":{\"RewardBufftable_Id\":\"id\",\"RewardBuff_Type\":\"stat[]\",\"RewardBuff_Value\":\"f64[]\"},\"unique\":[[\"RewardBufftable_Id\"]]},\"GuideMission\":{\"fields\":{\"GuideMission_Id\":\"id\",\"Sort_Index\":\"int\",\"Reward_Stat\":\"stat\",\"Reward_Value\":\"f64\"},\"unique\":[[\"GuideMission_Id\"],[\"Sort_Index\"]]},\"OfflineReward\":{\"fields\":{\"OfflineRewardTable_ID\":\"id\",\"OfflineReward_Possesion_Type\":\"stat\",\"OfflineReward_Possesion_Value\":\"f64\"},\"unique\":[[\"OfflineRewardTable_ID\"]]},\"Const\":{\"fields\":{\"ConstTable_Id\":\"id\",\"Const_Name\":\"text\",\"Value\":\"f64\"},\"unique\":[[\"ConstTable_Id\"]]},\"Artifact\":{\"fields\":{\"ArtifactTable_Id\":\"id\",\"Category\":\"category\",\"Artifact_Type\":\"artifactType\",\"Passive_Skill\":\"stat\",\"Increase_Per_Traning\":\"f32\",\"Max_Level_Count\":\"int\",\"Next_Level_Up_Value\":\"f32\",\"Next_Level_Rate_Type\":\"calculate\",\"Next_Level_Rate_Value\":\"f32\"},\"unique\":[[\"ArtifactTable_Id\"]]},\"StatGrow\":{\"fields\":{\"StatGrow_Id\":\"id\",\"Passive_Skill\":\"stat\",\"Increase_Per_Traning\":\"f32\",\"Max_Stat_Level_Count\":\"int\"},\"unique\":[[\"StatGrow_Id\"]]},\"PossesionList\":{\"fields\":{\"PossesionList_Id\":\"id\",\"PossesionList\":\"stat\",\"Data_Round\":\"round\"},\"unique\":[[\"PossesionList_Id\"]]},\"Weapon\":{\"fields\":{\"WeaponTable_Id\":\"id\",\"Grade\":\"int\",\"Tier\":\"int\",\"Limit\":\"int\",\"Max_Level\":\"int\",\"Possesion_Skill\":\"stat[]?\",\"Possesion_Skill_Value\":\"f64[]?\",\"Possesion_Skill_Rate_Type\":\"calculate[]?\",\"Possesion_Skill_Rate_Value\":\"f32[]?\",\"Possesion_Skill_Max_Level\":\"int[]?\",\"Equip_Skill\":\"stat\",\"Equip_Skill_Value\":\"f64\",\"Equip_Skill_Rate_Type\":\"calculate\",\"Equip_Skill_Rate_Value\":\"f32\",\"Equip_Skill_Max_Level\":\"int\",\"Set_Group_Id\":\"int\",\"Limit_Skill\":\"stat[]?\",\"Limit_Skill_Value\":\"f64[]?\",\"Set_Skill\":\"stat[]?\",\"Set_Skill_Value\":\"f32[]?\"},\"unique\":[[\"WeaponTable_Id\",\"Limit\"]]},\"Core\":{\"fields\":{\"CoreTable_Id\":\"id\",\"Grade\":\"int\",\"Tier\":\"int\",\"Limit\":\"int\",\"Max_Level\":\"int\",\"Possesion_Skill\":\"stat[]?\",\"Possesion_Skill_Value\":\"f64[]?\",\"Possesion_Skill_Rate_Type\":\"calculate[]?\",\"Possesion_Skill_Rate_Value\":\"f32[]?\",\"Possesion_Skill_Max_Level\":\"int[]?\",\"Equip_Skill\":\"stat\",\"Equip_Skill_Value\":\"f64\",\"Equip_Skill_Rate_Type\":\"calculate\",\"Equip_Skill_Rate_Value\":\"f32\",\"Equip_Skill_Max_Level\":\"int\",\"Set_Group_Id\":\"int\",\"Limit_Skill\":\"stat[]?\",\"Limit_Skill_Value\":\"f64[]?\",\"Set_Skill\":\"stat[]?\",\"Set_Skill_Value\":\"f32[]?\"},\"unique\":[[\"CoreTable_Id\",\"Limit\"]]},\"Ring\":{\"fields\":{\"RingTable_Id\":\"id\",\"Grade\":\"int\",\"Tier\":\"int\",\"Limit\":\"int\",\"Max_Level\":\"int\",\"Possesion_Skill\":\"stat[]?\",\"Possesion_Skill_Value\":\"f64[]?\",\"Possesion_Skill_Rate_Type\":\"calculate[]?\",\"Possesion_Skill_Rate_Value\":\"f32[]?\",\"Possesion_Skill_Max_Level\":\"int[]?\",\"Equip_Skill\":\"stat\",\"Equip_Skill_Value\":\"f64\",\"Equip_Skill_Rate_Type\":\"calculate\",\"Equip_Skill_Rate_Value\":\"f32\",\"Equip_Skill_Max_Level\":\"int\",\"Set_Group_Id\":\"int\",\"Limit_Skill\":\"stat[]?\",\"Limit_Skill_Value\":\"f64[]?\",\"Set_Skill\":\"stat[]?\",\"Set_Skill_Value\":\"f32[]?\"},\"unique\":[[\"RingTable_Id\",\"Limit\"]]},\"Avatar\":{\"fields\":{\"AvatarTable_Id\":\"id\",\"Upgrade_Step\":\"int\",\"Limit_Upgrade_Level\":\"int\",\"Sort_Index\":\"int\",\"Avatar_Skill\":\"stat[]\",\"Avatar_Skill_Value\":\"f64[]?\",\"Avatar_Skill_Rate_Type\":\"calculate\",\"Avatar_Skill_Rate_Value\":\"f64[]?\",\"Avatar_Skill_Min_Level\":\"int[]?\",\"Avatar_Skill_Max_Level\":\"int[]?\"},\"unique\":[[\"AvatarTable_Id\",\"Upgrade_Step\"]]},\"Costume\":{\"fields\":{\"CostumeTable_Id\":\"id\",\"Set_Id\":\"int\",\"Limit\":\"int\",\"Max_Level\":\"int\",\"Costume_Point\":\"int\",\"Costume_Type\":\"costumeType\",\"Possesion_Skill\":\"stat[]?\",\"Possesion_Skill_Value\":\"f64[]?\",\"Possesion_Skill_Rate_Type\":\"calculate[]?\",\"Possesion_Skill_Rate_Value\":\"f32[]?\",\"Possesion_Skill_Max_Level\":\"int[]?\"},\"unique\":[[\"CostumeTable_Id\",\"Limit\"]]},\"CostumeBonus\":{\"fields\":{\"CostumeBonusTable_Id\":\"id\",\"Costume_Point\":\"int\",\"Possesion_Skill\":\"stat[]\",\"Possesion_Skill_Value\":\"f32[]\"},\"unique\":[[\"CostumeBonusTable_Id\"]]},\"SetEffect\":{\"fields\":{\"CostumeSetTable_Id\":\"id\",\"Set_Id\":\"int\",\"Set_Skill_Type\":\"stat[]\",\"Set_Skill_Value\":\"f64[]\"},\"unique\":[[\"CostumeSetTable_Id\"]]},\"HighStatGrow\":{\"fields\":{\"HighStatGrowTable_Id\":\"id\",\"Passive_Skill\":\"stat\",\"Increase_Per_Traning\":\"f32\",\"Max_Stat_Level_Count\":\"int\"},\"unique\":[[\"HighStatGrowTable_Id\"]]},\"LevelStatGrow\":{\"fields\":{\"LevelStatGrow_Id\":\"id\",\"Passive_Skill\":\"stat\",\"Increase_Per_Traning\":\"f32\",\"Max_Stat_Level_Step\":\"int[]\"},\"unique\":[[\"LevelStatGrow_Id\"]]},\"Treasure\":{\"fields\":{\"TreasureTable_Id\":\"id\",\"Passive_Skill\":\"stat\",\"Increase_Per_Treasure\":\"f32\",\"Treasure_Max_Level\":\"int\"},\"unique\":[[\"TreasureTable_Id\"]]},\"JobStage\":{\"fields\":{\"Idx\":\"id\",\"Reward_Possesion_Type\":\"stat[]\",\"Reward_Possesion_Value\":\"f64[]\"},\"unique\":[]},\"SkillBonus\":{\"fields\":{\"SkillBonusTable_Id\":\"id\",\"Skill_Property\":\"attribute\",\"Passive_Skill\":\"stat\",\"Increase_Per_BonusLevel\":\"f64\"},\"unique\":[[\"SkillBonusTable_Id\"],[\"Skill_Property\"]]}}");
        /// <summary>
        /// Known stat names in code order: Stat and ChartField map an integer code to the name at
        /// that index. CompileStats builds a provider array for each name, Finish reads many of
        /// them by name, and every advertising-eligible stat must be one of them.
        /// </summary>
        internal static readonly string[] StatNames = "None Attack_Up_Val Attack_Up_Per Basic_Attack_Up_Per Last_Attack_Up_Per Hp_Up_Val Hp_Up_Per Mp_Up_Val Mp_Up_Per Critical_Chance_Val Critical_Damage_Val Upgrade_Critical_Chance_Val Upgrade_Critical_Damage_Val Upgrade2_Critical_Chance_Val Upgrade2_Critical_Damage_Val Attack_Speed_Val Move_Speed_Val Last_ActiveSkill_Up_Per Active_Battle_Multiply_Last_Damage_Per Active_Spirit_Multiply_Last_Damage_Per Active_Blast_Multiply_Last_Damage_Per Battle_Level_Sum_Attack_Up_Per Spirit_Level_Sum_Attack_Up_Per Blast_Level_Sum_Attack_Up_Per Hp_Recover_Per_Second Mp_Recover_Per_Second Hp_Recover_Per_Monster_Kill Mp_Recover_Per_Monster_Kill Boss_Damage_Per Enemy_Hp_Down_Per Boss_Hp_Down_Per Damage_Per_Attack_Min Damage_Per_Attack_Max Gold_Up_Val Exp_Up_Val EquipMTL_Percent_Up_Val SkillMTL_Percent_Up_Val AvatarMTL_Percent_Up_Val PVP_Basic_Attack_Up_Per Attack_Up_Per_Equipment_Grade_3_Tier_1_5 Attack_Up_Per_Equipment_Grade_4_Tier_1_3 Attack_Up_Per_Equipment_Grade_5_Tier_3_5 Attack_Up_Per_Equipment_Grade_6_Tier_5_5 Defense_Up_Val Defense_Up_Per Active_CoolDown_Down_Val Active_Certain_Probability_Attack_Up_Per Active_Battle_Certain_Probability_Attack_Up_Per Active_Spirit_Certain_Probability_Attack_Up_Per Active_Blast_Certain_Probability_Attack_Up_Per Attack_Up_Per_Active_Text_Only Basic_Attack_Count EventCoin_Percent_Up_Val EventCoin_Up_Val Active_CoolDown_Down_Val_Per_Basic_Attack Random_Active_Skill_Battle Random_Active_Skill_Blast Random_Active_Skill_Spirit Active_CoolDown_Down_Val_Battle Active_CoolDown_Down_Val_Spirit Active_CoolDown_Down_Val_Blast AvatarMTL_Up_Val Skill_Level_Up_Per_Battle Skill_Level_Up_Per_Spirit Skill_Level_Up_Per_Blast SkillMTL_Up_Val Skill_Level_Up_Per_Grade_1 Skill_Level_Up_Per_Grade_2 Skill_Level_Up_Per_Grade_3 Skill_Level_Up_Per_Grade_4 Skill_Level_Up_Per_Grade_5 EquipMTL_Up_Val Upgrade3_Critical_Chance_Val Upgrade3_Critical_Damage_Val Max_Level PVP_Hp_Up_Per CostumeMTL_Percent_Up_Val".Split(' ');

        /// <summary>
        /// Decoded charts and save tables for one actor. Rows and Save use the dictionary indexer,
        /// so an unknown table name fails with KeyNotFoundException rather than through Invalid.
        /// Defense and ArenaPresets steer Preset toward the arena defense or attack preset.
        /// </summary>
        sealed class Source
        {
            internal readonly Dictionary<string, List<JObject>> Charts = new Dictionary<string, List<JObject>>();
            internal readonly Dictionary<string, JObject> Saves = new Dictionary<string, JObject>();
            internal bool Defense; internal bool ArenaPresets;
            internal List<JObject> Rows(string table) => Charts[table];
            internal JObject Save(string table) => Saves[table];
            /// <summary>
            /// Returns Value of the first Const row whose Const_Name equals name, failing with
            /// CONST:name when none exists.
            /// </summary>
            internal double Constant(string name) => D(Required(Rows("Const").FirstOrDefault(r => S(r["Const_Name"]) == name), "CONST:" + name)["Value"]);
        }
        /// <summary>
        /// An owned skill chart row at its saved limit. Level is the saved level; Coefficient is
        /// computed from the level after knight part boosts, while Mp uses the saved level.
        /// </summary>
        sealed class OwnedSkill { internal JObject Row; internal int Level; internal double Coefficient; internal double Mp; }
        /// <summary>
        /// Output of CompileStats: Providers holds twenty contributions per stat in a fixed order,
        /// Values their sum, Skills the owned skills in id then limit order, and Pets one object
        /// per spirit with a positive level.
        /// </summary>
        sealed class CompiledStats
        {
            internal readonly Dictionary<string, double> Values = new Dictionary<string, double>();
            internal readonly Dictionary<string, double[]> Providers = new Dictionary<string, double[]>();
            internal readonly List<OwnedSkill> Skills = new List<OwnedSkill>();
            internal readonly JArray Pets = new JArray();
        }
        /// <summary>
        /// An equipped knight part: Id from HasIds, Index its position in the parallel Has arrays,
        /// Row the KnightParts chart row named by HasSourceIds at that position.
        /// </summary>
        sealed class Part { internal int Id; internal int Index; internal JObject Row; }

        /// <summary>
        /// Public entry: widens a partial avatar list with FillAvatar and uses arena presets only
        /// when arenaPresets is true.
        /// </summary>
        public static JObject Compile(JObject savedTables, JObject rawCharts, string uid, string name, string side, long capturedAt, string[] advertisingEligibleStats, double hpMultiplier = DefaultHpMultiplier, bool arenaPresets = false) =>
            CompileCore(savedTables, rawCharts, uid, name, side, capturedAt, advertisingEligibleStats, hpMultiplier, arenaPresets, false, 0);

        /// <summary>
        /// Entry that always uses arena presets and lets AlignUnownedAvatars drop zero-owned
        /// avatars the chart lacks, checking that appearanceAvatarId, when positive, names a chart
        /// avatar.
        /// </summary>
        public static JObject CompileDevLocal(JObject savedTables, JObject rawCharts, string uid, string name, string side, long capturedAt, string[] advertisingEligibleStats, double hpMultiplier, int appearanceAvatarId) =>
            CompileCore(savedTables, rawCharts, uid, name, side, capturedAt, advertisingEligibleStats, hpMultiplier, true, true, appearanceAvatarId);

        static JObject CompileCore(JObject savedTables, JObject rawCharts, string uid, string name, string side, long capturedAt, string[] advertisingEligibleStats, double hpMultiplier, bool arenaPresets, bool reconcileUnownedAvatars, int appearanceAvatarId)
        {
            // The multiplier must be a whole number from 1 to 100, so 2 passes and 2.5 fails; NaN
            // is tested first because every comparison with NaN is false and it would otherwise
            // pass the range checks.
            if (double.IsNaN(hpMultiplier) || hpMultiplier < 1 || hpMultiplier > 100 || hpMultiplier != Math.Truncate(hpMultiplier)) throw Invalid("HP_MULTIPLIER");
            // Context rules: uid of 1 to 128 letters, digits, underscores or hyphens; a non-blank
            // name of at most 100 characters with no control characters; side exactly attacker or
            // defender; capturedAt within 0 to 253402300799999; and at most 64 distinct
            // advertising stats, each a name in StatNames.
            if (uid == null || !Regex.IsMatch(uid, "^[A-Za-z0-9_-]{1,128}$") || string.IsNullOrWhiteSpace(name) || name.Length > 100 || Regex.IsMatch(name, "[\\u0000-\\u001f\\u007f]") ||
                (side != "attacker" && side != "defender") || capturedAt < 0 || capturedAt > 253402300799999L || advertisingEligibleStats == null || advertisingEligibleStats.Length > 64 || advertisingEligibleStats.Distinct().Count() != advertisingEligibleStats.Length || advertisingEligibleStats.Any(stat => !StatNames.Contains(stat))) throw Invalid("CONTEXT");
            // A copy, so changes to the caller's array during the compile cannot change which
            // stats count as ad rewards.
            var ads = (string[])advertisingEligibleStats.Clone();
            var s = ReadSourceCore(savedTables, rawCharts, side, arenaPresets, reconcileUnownedAvatars, appearanceAvatarId);
            var compiled = CompileStats(s, ads);
            var actor = Finish(s, compiled, compiled.Values, uid, name);
            // Without ad stats the actor serves as its own reference, so ProjectPvp reads the same
            // numbers twice and the HP ratio it derives is exactly 1.
            JObject reference = actor;
            if (ads.Length != 0)
            {
                // Rebuilds every stat total with provider slot 9, the ad reward value, set to
                // zero; the other nineteen slots are summed in the same order as in CompileStats.
                var changed = new Dictionary<string, double>();
                foreach (var stat in StatNames)
                {
                    var withoutAd = (double[])compiled.Providers[stat].Clone();
                    withoutAd[9] = 0;
                    changed[stat] = Sum(withoutAd);
                }
                // The reference reuses the compiled skills and pets and differs only in stat
                // totals; Finish validates it too, so the ad-free totals must also give a valid
                // actor.
                reference = Finish(s, compiled, changed, uid, name);
            }
            // ProjectPvp rewrites the stats of actor in place and returns it; reference is only
            // read.
            return ProjectPvp(actor, reference, hpMultiplier);
        }

        /// <summary>
        /// Turns stat totals into the actor JSON. It reads compiled and the source without changing
        /// them, which lets CompileCore call it twice with different totals.
        /// </summary>
        static JObject Finish(Source s, CompiledStats compiled, Dictionary<string, double> v, string uid, string name)
        {
            // Any non-zero total of the three random active skill stats rejects the compile.
            foreach (var stat in new[] { "Random_Active_Skill_Battle", "Random_Active_Skill_Blast", "Random_Active_Skill_Spirit" })
                if (v[stat] != 0) throw Invalid("UNSUPPORTED_RANDOM_ACTIVE_SKILL");
            // b accumulates the attack percent: the flat Attack_Up_Per plus the grade and tier
            // bonuses below.
            double b = v["Attack_Up_Per"];
            // Each row is grade, lowest tier, highest tier, and also spells the matching stat
            // name: 3, 1, 5 reads Attack_Up_Per_Equipment_Grade_3_Tier_1_5.
            var equipmentRanges = new[,] { { 3, 1, 5 }, { 4, 1, 3 }, { 5, 3, 5 }, { 6, 5, 5 } };
            for (int ri = 0; ri < 4; ri++)
            {
                int count = 0;
                // Every saved id of every equipment table is counted regardless of level, using
                // the chart row at its saved limit; count is the sum of those limits, not the
                // number of items. Two grade 4 tier 2 items at limits 1 and 3 give count 4, and a
                // stat total of 0.5 then adds 2 to b.
                foreach (var table in new[] { "Weapon", "Core", "Ring" }) foreach (var rawIdToken in Arr(s.Save(table + "Data")["Id"]))
                {
                    var selected = Selected(s, table, I(rawIdToken, 1)); if (I(selected["Grade"]) == equipmentRanges[ri, 0] && I(selected["Tier"]) >= equipmentRanges[ri, 1] && I(selected["Tier"]) <= equipmentRanges[ri, 2]) count = Int32(count + (double)I(selected["Limit"]));
                }
                b = Add(b, N(v["Attack_Up_Per_Equipment_Grade_" + equipmentRanges[ri, 0] + "_Tier_" + equipmentRanges[ri, 1] + "_" + equipmentRanges[ri, 2]] * count));
            }
            // e adds, per attribute, the Level_Sum stat times the summed saved levels of owned
            // skills of that attribute; skills boosted by parts still count their saved level.
            var skillTypes = new[] { "Battle", "Spirit", "Blast" };
            double e = 0;
            foreach (var t in skillTypes)
            {
                int total = 0;
                foreach (var k in compiled.Skills) if (S(k.Row["Skill_Property"]) == t) total = Int32(total + (double)k.Level);
                e = Add(e, N(v[t + "_Level_Sum_Attack_Up_Per"] * total));
            }
            // multiplier turns a percent into a factor: 25 gives 1 plus 25 times single-precision
            // 0.01, about 1.25.
            Func<double, double> multiplier = m => Add(N(m * F(0.01)), 1);
            // f is the final-damage factor from Last_Attack_Up_Per plus StageBonus times the
            // StageBonus_Last_Attack_Up_Per_Value constant; a StageBonus of 3 with constant 2 adds
            // 6 percent.
            double f = multiplier(Add(v["Last_Attack_Up_Per"], N(I(s.Save("PlayerData")["StageBonus"]) * s.Constant("StageBonus_Last_Attack_Up_Per_Value"))));
            // p is the attack factor without the base attack, exported as dynamicAttackMultiplier;
            // attack below multiplies the same factors with g.
            double p = N(multiplier(Add(b, e)) * f);
            // g is the flat attack: the Char_Attack constant rounded to single precision plus
            // Attack_Up_Val.
            double g = Add(F(s.Constant("Char_Attack")), v["Attack_Up_Val"]);
            // maximum builds max HP or MP as the truncation of (base constant + flat bonus) times
            // (1 + percent/100): Char_HP 1000, Hp_Up_Val 200 and Hp_Up_Per 50 give 1800.
            Func<string, string, double> maximum = (pre, constant) => F(Math.Truncate(N(Add(s.Constant(constant), v[pre + "_Up_Val"]) * F(Add(M(F(v[pre + "_Up_Per"]), F(0.01)), 1)))));
            // The guide counts as complete once GuideIdx passes the last row's Sort_Index;
            // ValidateSaves guarantees the rows are non-empty and strictly ascending, so the last
            // row holds the highest index.
            bool guideComplete = I(s.Rows("GuideMission").Last()["Sort_Index"]) < I(s.Save("MissionData")["GuideIdx"]);
            // Speed is (character base + guide reward when complete + flat stat) times
            // single-precision 0.001, so a total of 1000 gives about 1.
            Func<string, double> speed = kind => N(Add(Add(s.Constant("Char_" + kind + "_Speed"), guideComplete ? F(s.Constant("RewardBuff_GuideMission_" + kind + "_Speed")) : 0), v[kind + "_Speed_Val"]) * F(0.001));
            // Global active cooldown factor: a reduction of 20 gives 0.8. It is combined with the
            // per-attribute factor for each skill.
            double scale = F(1 - M(F(v["Active_CoolDown_Down_Val"]), F(0.01)));
            // p2 is the formation preset, limited to 3 here; its slot list is read with a cap of 6
            // entries.
            var skills = new JArray(); var raw = s.Save("SkillData"); var presets = Obj(raw["Preset"]); int p2 = Preset(s, raw, 3);
            // Slots holding 0 or -1 are empty and skipped; the remaining ids keep slot order in
            // the skills array.
            foreach (int id in Arr(presets[p2.ToString(System.Globalization.CultureInfo.InvariantCulture)], 6).Select(t => I(t, -1)).Where(value => value > 0))
            {
                // An equipped id must be an owned skill whose saved limit has a chart row, else
                // SKILL_MISSING.
                var k = Required(compiled.Skills.FirstOrDefault(x => I(x.Row["Skill_Id"]) == id), "SKILL_MISSING");
                JObject skill;
                // The duel content definition supplies the skill's base object; an
                // ArgumentOutOfRangeException from that lookup is reported as
                // UNSUPPORTED_SKILL_DEFINITION.
                try { skill = ArenaClientDuelContent.Skill(id); } catch (ArgumentOutOfRangeException) { throw Invalid("UNSUPPORTED_SKILL_DEFINITION"); }
                // Only owned attack-coefficient actives whose chart attribute equals the content
                // attribute can be equipped in the arena.
                if (k.Level <= 0 || S(k.Row["Skill_Type"]) != "Active" || S(k.Row["Skill_Property"]) != S(skill["attribute"]) || S(k.Row["Skill_Coefficient_Type"]) != "Attack") throw Invalid("UNSUPPORTED_SKILL_DEFINITION");
                // The per-attribute reduction, such as Active_CoolDown_Down_Val_Battle, stacks
                // multiplicatively with the global one.
                double scaleForType = F(1 - M(F(v["Active_CoolDown_Down_Val_" + S(skill["attribute"])]), F(0.01)));
                // Chart-derived values are written onto the content object: range is Attack_Range
                // times 1.5, and the cooldown multiplies both factors, so Cool_Time 10 with
                // reductions of 20 and 10 gives about 7200 ms. animationMs keeps the content
                // value, and ValidateActor requires it to be a non-negative number.
                skill["coefficient"] = k.Coefficient; skill["mp"] = k.Mp; skill["range"] = M(D(k.Row["Attack_Range"]), 1.5); skill["cooldownMs"] = N(M(M(D(k.Row["Cool_Time"]), scale), scaleForType) * 1000); skill["hitCount"] = I(k.Row["Attack_Count"]); skill["hitDurationMs"] = N(D(k.Row["Duration_Time"]) * 1000); skill["nextReadyMs"] = N(D(k.Row["Next_Skill_Cool_Time"]) * 1000); skills.Add(skill);
            }
            var passives = new JArray();
            // Owned passives must match their content definition on both conditions and the stat.
            // Always-on speed passives are left out because CompileStats already adds their
            // coefficient to the stat totals. percent is Skill_Percent plus the saved level times
            // Skill_Percent_Rate, so 5 plus 3 times 2 gives 11; Duration_Time becomes coolSeconds.
            foreach (var k in compiled.Skills.Where(x => x.Level > 0 && S(x.Row["Skill_Type"]) == "Passive")) { JObject p2skill; try { p2skill = ArenaClientDuelContent.Passive(I(k.Row["Skill_Id"])); } catch (ArgumentOutOfRangeException) { throw Invalid("UNSUPPORTED_PASSIVE_DEFINITION"); } var raw2 = k.Row; if (S(p2skill["condition1"]) != S(raw2["Condition_Type_1"]) || S(p2skill["condition2"]) != S(raw2["Condition_Type_2"]) || S(p2skill["stat"]) != S(raw2["Passive_Stat_Type"])) throw Invalid("UNSUPPORTED_PASSIVE_DEFINITION"); if (!PermanentSpeed(raw2)) { p2skill["dataId"] = I(raw2["Skill_Id"]); p2skill["ownedLevel"] = k.Level; p2skill["coefficient"] = k.Coefficient; p2skill["percent"] = F(Add(D(raw2["Skill_Percent"]), M(k.Level, D(raw2["Skill_Percent_Rate"])))); p2skill["coolSeconds"] = D(raw2["Duration_Time"]); p2skill["maxStacks"] = I(raw2["Skill_Count_Stack"]); passives.Add(p2skill); } }
            // Damage variance is the constant percent times 0.01 plus the stat, so a
            // Damage_Per_Attack_Min constant of 80 with stat 0.05 gives about 0.85.
            double recovery = Add(s.Constant("Char_Hp_Recover_Per_Second"), v["Hp_Recover_Per_Second"]), mpRecovery = Add(s.Constant("Char_Mp_Recover_Per_Second"), v["Mp_Recover_Per_Second"]), min = F(Add(M(F(s.Constant("Damage_Per_Attack_Min")), 0.01), F(v["Damage_Per_Attack_Min"]))), max = F(Add(M(F(s.Constant("Damage_Per_Attack_Max")), 0.01), F(v["Damage_Per_Attack_Max"])));
            var skillBonus = new JObject(); foreach (var sk in skillTypes) skillBonus[sk] = F(v["Active_" + sk + "_Multiply_Last_Damage_Per"]);
            // attack equals g times the same factors as p. The four critical entries are the base
            // tier, with the character constant added, and three upgrade tiers. Min and Max order
            // the variance bounds, so a low bound above the high one cannot invert the range.
            var stats = new JObject { ["maxHp"] = maximum("Hp", "Char_HP"), ["maxMp"] = maximum("Mp", "Char_MP"), ["attack"] = N(N(g * multiplier(Add(b, e))) * f), ["dynamicAttackMultiplier"] = p, ["attackSpeed"] = speed("Attack"), ["moveSpeed"] = speed("Move"), ["hpRecovery"] = recovery, ["mpRecovery"] = mpRecovery, ["basicAttackBonusPercent"] = F(v["Basic_Attack_Up_Per"]), ["globalActiveBonusPercent"] = F(v["Last_ActiveSkill_Up_Per"]), ["attributeDamageBonusPercent"] = skillBonus, ["criticalChancePercent"] = new JArray(F(Add(s.Constant("Char_Critical_Chance"), v["Critical_Chance_Val"])), F(v["Upgrade_Critical_Chance_Val"]), F(v["Upgrade2_Critical_Chance_Val"]), F(v["Upgrade3_Critical_Chance_Val"])), ["criticalDamageBonusPercent"] = new JArray(Add(s.Constant("Char_Critical_Damage"), v["Critical_Damage_Val"]), v["Upgrade_Critical_Damage_Val"], v["Upgrade2_Critical_Damage_Val"], v["Upgrade3_Critical_Damage_Val"]), ["basicHitDelaySeconds"] = 0.25, ["basicAnimationSeconds"] = 0.4, ["criticalBasicCooldownCount"] = Int32(v["Active_CoolDown_Down_Val_Per_Basic_Attack"]), ["basicAttackCount"] = Int32(v["Basic_Attack_Count"]), ["damageVarianceMin"] = Math.Min(min, max), ["damageVarianceMax"] = Math.Max(min, max) };
            // Deep-cloned so each actor built from the same compiled object holds separate pet
            // tokens.
            var actor = new JObject { ["uid"] = uid, ["name"] = name, ["stats"] = stats, ["skills"] = skills, ["passives"] = passives, ["starpaws"] = compiled.Pets.DeepClone() };
            // Checks the unprojected numbers; ProjectPvp checks again after scaling.
            ValidateActor(actor);
            return actor;
        }

        /// <summary>
        /// Rejects a non-finite or negative result, and a zero result when the value it came from
        /// was positive, so a positive stat cannot scale down to zero.
        /// </summary>
        static double Scaled(double source, double value)
        {
            value = N(value);
            if (value < 0 || (source > 0 && value == 0)) throw Invalid("PVP_NUMBER_RANGE");
            return value;
        }

        /// <summary>
        /// Scales the actor to PvP numbers: attack and the dynamic multiplier are divided by 100,
        /// max HP is rebuilt from the reference, and critical damage tiers are pooled with fixed
        /// reference multipliers.
        /// </summary>
        static JObject ProjectPvp(JObject actor, JObject reference, double hpMultiplier)
        {
            var stats = (JObject)actor["stats"];
            var rawStats = (JObject)reference["stats"];
            double originalAttack = D(stats["attack"]);
            double dynamic = D(stats["dynamicAttackMultiplier"]);
            double rawAttack = D(rawStats["attack"]);
            // Reference damage per basic hit: attack/100, times (1 + basic bonus percent/100),
            // times the mean of the variance bounds. The source passed for the hit is 1 only when
            // both parts are positive, so a zero hit is accepted only when one of them is zero.
            double rawBase = Scaled(rawAttack, rawAttack / 100.0);
            rawBase = Scaled(rawBase, N(rawBase * F(Add(N(F(D(rawStats["basicAttackBonusPercent"])) * F(0.01)), 1))));
            double rawVariance = Add(D(rawStats["damageVarianceMin"]) / 2.0, D(rawStats["damageVarianceMax"]) / 2.0);
            double rawHit = Scaled(rawBase > 0 && rawVariance > 0 ? 1.0 : 0.0, rawBase * rawVariance);
            // HP floor that absorbs 64 such hits, rounded up.
            double rawHp = Math.Ceiling(Scaled(rawHit, rawHit * 64.0));
            double fullHp = D(rawStats["maxHp"]);
            double sourceHp = D(stats["maxHp"]);
            // Reference attack 5000 gives base 50, a 20 percent basic bonus makes 60, variance 0.8
            // to 1.2 has mean 1, so the hit is 60 and the floor 3840; a reference max HP of 30
            // scales to 3000, and the larger 3840 is kept.
            double maxHp = Math.Ceiling(Math.Max(Scaled(fullHp, fullHp * 100.0), rawHp));
            // Ratio of the actor's max HP to the ad-free reference's, so an ad HP boost carries
            // into PvP HP; it is 1 when no ad stats are given.
            double originalPvpMaxHp = Scaled(sourceHp, sourceHp / fullHp);
            stats["attack"] = Scaled(originalAttack, originalAttack / 100.0);
            stats["dynamicAttackMultiplier"] = Scaled(dynamic, dynamic / 100.0);
            double pvpMaxHp = Math.Ceiling(Scaled(maxHp, maxHp * originalPvpMaxHp));
            // The HP multiplier is applied last, after rounding up: 3840 with multiplier 2 gives
            // 7680.
            stats["maxHp"] = Scaled(pvpMaxHp, pvpMaxHp * hpMultiplier);
            double originalMultiplier = 1.0;
            double pvpMultiplier = 1.0;
            // Fixed reference multipliers for the four critical tiers; each tier's cumulative
            // multiplier is pooled with the one at its index.
            var referenceMultipliers = new[] { 1.5, 2.0, 3.0, 5.0 };
            var bonuses = new JArray();
            for (int chargeIndex = 0; chargeIndex < 4; chargeIndex++)
            {
                // originalMultiplier is the cumulative product of (1 + bonus/100) over the tiers
                // so far.
                originalMultiplier = N(originalMultiplier * Add(N(D(stats["criticalDamageBonusPercent"][chargeIndex]) * F(0.01)), 1));
                double originalExtra = originalMultiplier - 1;
                double referenceExtra = referenceMultipliers[chargeIndex] - 1;
                // Pooling gives an extra of O times R over O plus R, which lies below both O and
                // R: a 50 percent first tier has O 0.5 against R 0.5 and pools to 1.25.
                double pooledMultiplier = Add(1, N(referenceExtra * (originalExtra / Add(originalExtra, referenceExtra))));
                // The stored bonus is this tier's pooled multiplier divided by the previous pooled
                // one, so multiplying the entries back rebuilds the pooled cumulative value. With
                // a 100 percent second tier, O is 2 against R 1, the pooled multiplier is 1 plus
                // 2/3, and the bonus is about 33.3 percent over 1.25.
                double pooledBonus = N(pooledMultiplier / pvpMultiplier);
                bonuses.Add(Scaled(pooledBonus - 1, (pooledBonus - 1) / F(0.01)));
                pvpMultiplier = pooledMultiplier;
            }
            stats["criticalDamageBonusPercent"] = bonuses;
            ValidateActor(actor);
            return actor;
        }

        /// <summary>
        /// Range checks: every scalar stat and every value of a nested stat object must be
        /// non-negative, array entries must lie from 0 to one billion, max HP must be at least 1,
        /// and both speeds must stay positive after single-precision rounding.
        /// </summary>
        static void ValidateActor(JObject actor)
        {
            var stats = (JObject)actor["stats"];
            foreach (var token in stats.Properties())
            {
                if (token.Value is JObject obj) { foreach (var v in obj.PropertyValues()) if (D(v) < 0) throw Invalid("ACTOR_NUMBER"); }
                else if (token.Value is JArray arr) { foreach (var v in arr) if (D(v) < 0 || D(v) > 1000000000d) throw Invalid("ACTOR_CRITICAL"); }
                else if (D(token.Value) < 0) throw Invalid("ACTOR_NUMBER");
            }
            if (D(stats["maxHp"]) < 1 || F(D(stats["attackSpeed"])) <= 0 || F(D(stats["moveSpeed"])) <= 0) throw Invalid("ACTOR_STATS");
            // Each skill needs all eight listed keys as non-negative numbers; hitCount must be 1
            // to 64, range at most 100, and each duration at most 3600000 ms.
            foreach (JObject skill in (JArray)actor["skills"])
            {
                foreach (var key in new[] { "coefficient", "mp", "range", "cooldownMs", "hitCount", "hitDurationMs", "animationMs", "nextReadyMs" })
                    if (D(skill[key]) < 0) throw Invalid("ACTOR_SKILL");
                if (I(skill["hitCount"], 1) > 64 || D(skill["range"]) > 100 || new[] { "cooldownMs", "hitDurationMs", "animationMs", "nextReadyMs" }.Any(k => D(skill[k]) > 3600000)) throw Invalid("ACTOR_SKILL_RANGE");
            }
        }

        /// <summary>
        /// Every validation error is an ArgumentException tagged ARENA_CLIENT_ACTOR: plus a reason
        /// code.
        /// </summary>
        static Exception Invalid(string reason) => new ArgumentException("ARENA_CLIENT_ACTOR:" + reason);
        /// <summary>
        /// Returns value, or fails with the reason when it is null; FirstOrDefault lookups use it
        /// to turn a missing row into a coded error.
        /// </summary>
        static T Required<T>(T value, string reason) where T : class => value ?? throw Invalid(reason);
        /// <summary>
        /// Saves may hold nested objects or arrays as JSON text: a string token is parsed, a
        /// malformed one fails as SAVE_JSON, and any other token, including null, passes through.
        /// </summary>
        static JToken Decode(JToken value) { if (value != null && value.Type == JTokenType.String) { try { return JToken.Parse((string)value); } catch (JsonException) { throw Invalid("SAVE_JSON"); } } return value; }
        static JObject Obj(JToken value) => Required(Decode(value) as JObject, "OBJECT");
        /// <summary>
        /// Lists are capped at 4096 elements unless a smaller limit is given.
        /// </summary>
        static JArray Arr(JToken value, int max = 4096) { var arr = Required(Decode(value) as JArray, "ARRAY"); if (arr.Count > max) throw Invalid("ARRAY_SIZE"); return arr; }
        /// <summary>
        /// Yields null for any non-string, so a numeric or missing field compares unequal to every
        /// name.
        /// </summary>
        static string S(JToken value) => value != null && value.Type == JTokenType.String ? (string)value : null;
        /// <summary>
        /// Guards each arithmetic step against NaN and infinity.
        /// </summary>
        static double N(double value) { if (double.IsNaN(value) || double.IsInfinity(value)) throw Invalid("NUMBER_RANGE"); return value; }
        /// <summary>
        /// Rounds to single precision, so 0.1 becomes about 0.100000001; a value beyond the float
        /// range turns into infinity and is rejected.
        /// </summary>
        static double F(double value) => N((float)N(value));
        /// <summary>
        /// Multiplies the float-rounded operands and rounds the product again.
        /// </summary>
        static double M(double a, double b) => F(F(a) * F(b));
        static double Add(double a, double b) => N(a + b);
        static double D(JToken token)
        {
            // Only JSON integer or float tokens count; numeric text such as '5' is rejected here.
            if (token == null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer)) throw Invalid("NUMBER");
            return N((double)token);
        }
        static int I(JToken value, int min = 0)
        {
            var n = D(value);
            // Whole numbers from min up to int.MaxValue; the default min 0 rejects negatives, and
            // callers pass -1 where -1 marks an empty slot, or 1 for ids.
            if (n != Math.Truncate(n) || n < min || n > 2147483647) throw Invalid("INTEGER");
            return (int)n;
        }
        /// <summary>
        /// Truncates toward zero, so 2.9 gives 2 and -2.9 gives -2, then fails outside the int
        /// range.
        /// </summary>
        static int Int32(double value) { value = Math.Truncate(N(value)); if (value < int.MinValue || value > int.MaxValue) throw Invalid("INT32"); return (int)value; }
        static string Stat(JToken value)
        {
            // An integer code picks the name at that index; a code past the list falls through to
            // the name check, where S yields null and the call fails.
            if (value != null && value.Type == JTokenType.Integer) { int i = I(value); if (i < StatNames.Length) return StatNames[i]; }
            var s = S(value); if (s != null && Array.IndexOf(StatNames, s) >= 0) return s;
            throw Invalid("STAT");
        }

        /// <summary>
        /// Converts one raw chart cell according to its Schema type tag.
        /// </summary>
        static JToken ChartField(JToken raw, string type)
        {
            // A ? suffix lets an empty list become null; without it an empty list becomes an empty
            // array.
            bool optional = type.EndsWith("?", StringComparison.Ordinal);
            string core = optional ? type.Substring(0, type.Length - 1) : type;
            if (core.EndsWith("[]", StringComparison.Ordinal))
            {
                if (raw == null || raw.Type == JTokenType.Null || S(raw) == "")
                    return optional ? JValue.CreateNull() : new JArray();
                // A list can be a JSON array or comma-separated text: 'Attack_Up_Val, Hp_Up_Val'
                // splits into two trimmed names. Elements are converted with the element type,
                // which has no ?, so an empty element such as the middle of '1,,2' fails.
                var values = raw as JArray ?? (raw.Type == JTokenType.String ? new JArray(((string)raw).Split(',').Select(v => v.Trim())) : null);
                if (values == null || values.Count > 64) throw Invalid("CHART_ARRAY");
                return new JArray(values.Select(v => ChartField(v, core.Substring(0, core.Length - 2))));
            }
            // Scalar cells may not be null or empty text; ReadSourceCore fills defaults before
            // calling here for fields that may be omitted.
            if (raw == null || raw.Type == JTokenType.Null || S(raw) == "") throw Invalid("CHART_FIELD");
            string[] choices = core == "stat" ? StatNames : Enums.TryGetValue(core, out var c) ? c : null;
            if (choices != null)
            {
                // Stat and enum cells accept the name, digit text or an integer index, and return
                // the name: for parts, 2 or '2' gives Armor.
                string s = S(raw); if (s != null && Array.IndexOf(choices, s.Trim()) >= 0) return s.Trim();
                int i; if (s != null && Regex.IsMatch(s, "^\\d+$") && int.TryParse(s, out i) && i < choices.Length) return choices[i];
                if (raw.Type == JTokenType.Integer && (i = I(raw)) < choices.Length) return choices[i];
                throw Invalid("CHART_ENUM");
            }
            // Text cells must be non-blank strings of at most 256 characters.
            if (core == "text") { string v = S(raw); if (string.IsNullOrWhiteSpace(v) || v.Length > 256) throw Invalid("CHART_TEXT"); return v; }
            double n;
            if (raw.Type == JTokenType.String)
            {
                var text = ((string)raw).Trim();
                // Numeric text must be a plain decimal with an optional exponent, such as
                // '-1.5e3'; words such as NaN or Infinity, hex and digit grouping fail the pattern
                // before parsing with the invariant culture.
                if (!Regex.IsMatch(text, "^[+-]?(?:\\d+\\.?\\d*|\\.\\d+)(?:[eE][+-]?\\d+)?$") ||
                    !double.TryParse(text,
                        System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out n)) throw Invalid("CHART_NUMBER");
            }
            else n = D(raw);
            n = N(n);
            if (core == "f32") return F(n);
            if (core == "f64") return n;
            // Integer tags: id, positive and grade need at least 1, grade at most 5, round at most
            // 15 (the digit count RoundEven accepts), and int at least 0; text such as '1e2'
            // passes as 100, while 1.5 fails.
            int min = core == "id" || core == "positive" || core == "grade" ? 1 : 0, max = core == "round" ? 15 : core == "grade" ? 5 : int.MaxValue;
            if (n != Math.Truncate(n) || n < min || n > max) throw Invalid("CHART_INTEGER");
            return (int)n;
        }

        /// <summary>
        /// Reads a source with the save's own avatar list and no appearance id; otherwise the same
        /// as ReadSourceCore.
        /// </summary>
        static Source ReadSource(JObject saves, JObject charts, string side = "attacker", bool arenaPresets = false) =>
            ReadSourceCore(saves, charts, side, arenaPresets, false, 0);

        static Source ReadSourceCore(JObject saves, JObject charts, string side, bool arenaPresets, bool reconcileUnownedAvatars, int appearanceAvatarId)
        {
            if (saves == null || charts == null) throw Invalid("INPUT");
            // Size caps on the compact UTF-8 JSON: 2 MiB for saves and 8 MiB for charts.
            if (Encoding.UTF8.GetByteCount(saves.ToString(Formatting.None)) > 2097152 || Encoding.UTF8.GetByteCount(charts.ToString(Formatting.None)) > 8388608) throw Invalid("SIZE");
            var source = new Source { Defense = side == "defender", ArenaPresets = arenaPresets };
            // Every Schema table must be present in the charts, as a JSON array, as an object
            // keyed by row numbers, or as text holding either.
            foreach (var def in Schema.Properties())
            {
                var name = def.Name;
                var rawToken = Decode(charts[name]);
                IEnumerable<JToken> raw;
                if (rawToken is JArray) raw = Arr(rawToken);
                else
                {
                    var obj = Obj(rawToken);
                    // Object keys must be canonical non-negative integers, and rows are taken in
                    // numeric key order, so keys 0, 1, 10, 2 yield rows 0, 1, 2, 10.
                    if (obj.Properties().Any(p => !Regex.IsMatch(p.Name, "^(0|[1-9]\\d*)$"))) throw Invalid("CHART_ROW_KEYS");
                    raw = obj.Properties().OrderBy(p => double.Parse(p.Name, System.Globalization.CultureInfo.InvariantCulture)).Select(p => p.Value);
                }
                var rows = raw.Select(Obj).ToList(); if (rows.Count > 4096) throw Invalid("CHART_ROWS");
                // The id column is found on the first row by a case-insensitive match of the table
                // name plus _id or table_id, or idx, and rows are sorted numerically by it;
                // DefaultSave, AlignCostume and FillAvatar take their chart id order from this
                // sort.
                var idKey = rows.Count == 0 ? null : rows[0].Properties().Select(p => p.Name).FirstOrDefault(k => new[] { name.ToLowerInvariant() + "_id", name.ToLowerInvariant() + "table_id", "idx" }.Contains(k.ToLowerInvariant()));
                if (idKey != null) rows = rows.OrderBy(r => double.Parse(r[idKey].ToString(), System.Globalization.CultureInfo.InvariantCulture)).ToList();
                var decoded = new List<JObject>();
                foreach (var row in rows)
                {
                    var nr = new JObject();
                    foreach (var field in ((JObject)def.Value["fields"]).Properties())
                    {
                        // Treat chart and field names as case-insensitive,
                        // but require unique chart fields so conversion cannot
                        // choose a dictionary-order source for the same fact.
                        var matches = row.Properties().Where(p => string.Equals(p.Name, field.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
                        if (matches.Length > 1) throw Invalid("CHART_FIELD_AMBIGUOUS");
                        var type = (string)field.Value;
                        var v = matches.Length == 0 ? null : matches[0].Value;
                        // An omitted field gets an empty default: None for stat, the first enum
                        // name, null for optional lists and KnightParts Set_Skill, and 0 for Ring
                        // Set_Group_Id. Any other omitted scalar stays null and ChartField rejects
                        // it, while an omitted required list becomes empty.
                        if (v == null)
                        {
                            if (type == "stat") v = StatNames[0];
                            else if (Enums.ContainsKey(type)) v = Enums[type][0];
                            // A compact chart row lists only its primary
                            // fields. These defaults are identity/empty
                            // bonus members, not invented gameplay quantities.
                            else if (type.EndsWith("[]?", StringComparison.Ordinal) ||
                                (name == "KnightParts" && field.Name == "Set_Skill")) v = JValue.CreateNull();
                            else if (name == "Ring" && field.Name == "Set_Group_Id") v = 0;
                        }
                        // KnightParts Set_Skill is read as an optional list whatever the schema
                        // says, so its null default is accepted; Const ids are read as plain int,
                        // allowing 0.
                        if (name == "KnightParts" && field.Name == "Set_Skill") type = "stat[]?";
                        if (name == "Const" && field.Name == "ConstTable_Id") type = "int";
                        // Only schema fields are copied into the decoded row; extra columns are
                        // dropped.
                        nr[field.Name] = ChartField(v, type);
                    }
                    decoded.Add(nr);
                }
                // Tiered tables must list each id's steps without gaps: limits 0, 1, 2 for Weapon,
                // Core, Ring and Skill, upgrade steps 1, 2, 3 for Avatar, so limits 0 and 2 for
                // one weapon fail. The rows stay sorted by id then step, which Avatar relies on
                // when it picks rows by position.
                if (new[] { "Weapon", "Core", "Ring", "Skill", "Avatar" }.Contains(name))
                {
                    var id = name == "Skill" ? "Skill_Id" : name + "Table_Id";
                    var step = name == "Avatar" ? "Upgrade_Step" : "Limit";
                    decoded = decoded.OrderBy(r => I(r[id])).ThenBy(r => I(r[step])).ToList();
                    foreach (var g in decoded.GroupBy(r => I(r[id])))
                    {
                        int expected = name == "Avatar" ? 1 : 0;
                        foreach (var row in g) if (I(row[step]) != expected++) throw Invalid("PROGRESSION_GAP");
                    }
                }
                // Each unique key joins its columns' compact JSON with '|', and the joined values
                // must all differ; for example no two Skill rows may share Skill_Id and Limit.
                foreach (var key in def.Value["unique"].Cast<JArray>())
                    if (decoded.Select(r => string.Join("|", key.Select(k => r[(string)k].ToString(Formatting.None)))).Distinct().Count() != decoded.Count) throw Invalid("CHART_DUPLICATE");
                source.Charts.Add(name, decoded);
            }
            // Missing optional save tables get defaults built from the decoded charts, which is
            // why the charts are read first; any other missing table fails with its key.
            foreach (var key in SaveKeys)
            {
                // Present tables are deep-cloned before use, so the realignment and defaulting
                // below never alter the caller's save object.
                JToken raw = saves[key];
                if (raw == null || raw.Type == JTokenType.Null)
                {
                    if (!(new[] { "RingData", "CostumeData", "ArtifactData", "KnightPartsData", "TreasureData", "GrowthHighData", "FlameData" }.Contains(key))) throw Invalid("MISSING_SAVE_TABLE:" + key);
                    source.Saves[key] = DefaultSave(source, key);
                }
                else source.Saves[key] = (JObject)Obj(raw).DeepClone();
                var save = source.Saves[key];
                // An embedded tableName, when present, must match the key.
                if (save["tableName"] != null && S(save["tableName"]) != key) throw Invalid("SAVE_TABLE_NAME");
                // These properties may be stored as JSON text and are decoded in place, so later
                // reads see arrays and objects.
                foreach (var prop in new[] { "Id", "Ids", "Level", "Levels", "Limit", "Limits", "Preset", "DungeonPreset", "Potential", "HasIds", "HasSourceIds", "HasLevels", "HasBonusSkillValue", "HasPotential", "DungeonStage", "RewardBuff", "SkillBonus", "CostumeEquipments" })
                    if (save[prop] != null && save[prop].Type == JTokenType.String) save[prop] = Decode(save[prop]);
            }
            // Without a saved costume table every costume is unowned, so the equipped costume
            // slots are checked for shape and then cleared to three empty slots.
            if (saves["CostumeData"] == null || saves["CostumeData"].Type == JTokenType.Null)
            {
                var slots = source.Save("PlayerData")["CostumeEquipments"];
                if (slots != null) ValidateCostumeSlots(slots);
                source.Save("PlayerData")["CostumeEquipments"] = new JArray(Enumerable.Range(0, 3).Select(_ => new JObject { ["id"] = 0, ["level"] = 0, ["limit"] = 0 }));
            }
            // Avatar alignment runs before ValidateSaves, which then requires the avatar ids to
            // match the chart exactly.
            if (reconcileUnownedAvatars) AlignUnownedAvatars(source, appearanceAvatarId);
            else FillAvatar(source);
            AlignCostume(source);
            ValidateSaves(source);
            return source;
        }

        /// <summary>
        /// Reorders the saved costume arrays into chart id order, keeping saved levels and limits
        /// and filling 0 for costumes the save lacks; saved ids the chart lacks are dropped. Saved
        /// ids 3, 1 with levels 5, 2 against chart ids 1, 2, 3 become levels 2, 0, 5.
        /// </summary>
        static void AlignCostume(Source s)
        {
            var rawToken = s.Saves["CostumeData"];
            if (rawToken == null || rawToken.Type == JTokenType.Null) return;
            var raw = s.Save("CostumeData");
            var ids = Arr(raw["Id"]); var levels = Arr(raw["Level"]); var limits = Arr(raw["Limit"]);
            var definedIds = s.Rows("Costume").Select(r => I(r["CostumeTable_Id"], 1)).Distinct().ToArray();
            // The three arrays must be parallel and the ids unique and positive before they are
            // realigned.
            if (ids.Count != levels.Count || ids.Count != limits.Count || ids.Select(IPositive).Distinct().Count() != ids.Count) throw Invalid("COSTUME_ALIGNMENT");
            foreach (var value in levels.Concat(limits)) I(value);
            if (ids.Count != definedIds.Length || !ids.Select(id => I(id, 1)).SequenceEqual(definedIds))
            {
                raw["Id"] = new JArray(definedIds);
                raw["Level"] = new JArray(definedIds.Select(id => { int i = Index(ids, id); return i >= 0 ? I(levels[i]) : 0; }));
                raw["Limit"] = new JArray(definedIds.Select(id => { int i = Index(ids, id); return i >= 0 ? I(limits[i]) : 0; }));
            }
            // Equipped slots that name a costume missing from the chart are reset to an empty
            // slot.
            var equipped = s.Save("PlayerData")["CostumeEquipments"];
            if (equipped == null || equipped.Type != JTokenType.Array) return;
            foreach (var token in (JArray)equipped)
            {
                if (!(token is JObject slot) || slot["id"] == null) continue;
                int id = I(slot["id"], -1);
                if (id > 0 && !definedIds.Contains(id)) { slot["id"] = 0; slot["level"] = 0; slot["limit"] = 0; }
            }
        }

        /// <summary>
        /// Builds a save table for an absent optional key from the charts, with everything unowned:
        /// empty part lists and three empty presets for KnightPartsData, and every chart id at
        /// level 0 for the growth, spirit, artifact and treasure tables.
        /// </summary>
        static JObject DefaultSave(Source s, string key)
        {
            if (key == "KnightPartsData") return new JObject { ["HasIds"] = new JArray(), ["HasSourceIds"] = new JArray(), ["HasLevels"] = new JArray(), ["HasBonusSkillValue"] = new JArray(), ["HasPotential"] = new JObject(), ["PresetNumber"] = 1, ["Preset"] = new JArray(new JArray(0, 0, 0), new JArray(0, 0, 0), new JArray(0, 0, 0)) };
            if (key == "GrowthHighData") { var ids = s.Rows("HighStatGrow").Select(r => I(r["HighStatGrowTable_Id"], 1)).Distinct().ToArray(); return new JObject { ["Id"] = new JArray(ids), ["Level"] = new JArray(ids.Select(_ => 0)) }; }
            if (key == "FlameData") { var ids = s.Rows("SpiritStat").Select(r => I(r["Spirit_Id"], 1)).Distinct().OrderBy(id => id).ToArray(); return new JObject { ["Id"] = new JArray(ids), ["Level"] = new JArray(ids.Select(_ => 0)), ["EquipmentId"] = 0 }; }
            // The chart name is the key without its Data suffix, so RingData reads the Ring chart
            // and RingTable_Id.
            string table = key.Substring(0, key.Length - 4), idField = table + "Table_Id";
            var owned = s.Rows(table).Select(r => I(r[idField], 1)).Distinct().ToArray();
            if (key == "ArtifactData") return new JObject { ["Id"] = new JArray(owned), ["Level"] = new JArray(owned.Select(_ => 0)) };
            if (key == "TreasureData") return new JObject { ["Id"] = new JArray(owned), ["Level"] = new JArray(owned.Select(_ => 0)) };
            // Ring and Costume defaults start at limit 0, so each id needs a limit 0 chart row.
            if (owned.Any(id => !s.Rows(table).Any(r => I(r[idField]) == id && I(r["Limit"]) == 0))) throw Invalid("DEFAULT_CHART");
            int defaultId = 0;
            // A single optional Default_Ring constant names one ring that starts owned at level 1
            // and equipped; more than one such constant, or a ring id the chart lacks, fails.
            if (key == "RingData")
            {
                var constants = s.Rows("Const").Where(r => S(r["Const_Name"]) == "Default_Ring").ToArray();
                if (constants.Length > 1) throw Invalid("DEFAULT_RING_CONSTANT");
                defaultId = constants.Length == 0 ? 0 : I(constants[0]["Value"]);
                if (defaultId > 0 && !owned.Contains(defaultId)) throw Invalid("DEFAULT_RING_ID");
            }
            return new JObject { ["Id"] = new JArray(owned), ["Level"] = new JArray(owned.Select(id => id == defaultId ? 1 : 0)), ["Limit"] = new JArray(owned.Select(_ => 0)), ["EquipmentId"] = defaultId };
        }

        /// <summary>
        /// Widens a partial avatar list to all chart avatars, filling 0 for the missing ones; a
        /// list at least as long as the chart is left for ValidateSaves. Saved ids must already
        /// follow chart order: with chart ids 1, 2, 3, saved 1, 3 passes and 3, 1 fails, and an id
        /// the chart lacks has index -1 and always fails.
        /// </summary>
        static void FillAvatar(Source s)
        {
            var raw = s.Save("AvatarData");
            var ids = Arr(raw["Ids"]); var levels = Arr(raw["Levels"]); var limits = Arr(raw["Limits"]);
            var defined = s.Rows("Avatar").Select(r => I(r["AvatarTable_Id"], 1)).Distinct().ToArray();
            if (ids.Count >= defined.Length) return;
            if (ids.Count != levels.Count || ids.Count != limits.Count || ids.Select(IPositive).Distinct().Count() != ids.Count) throw Invalid("AVATAR_ALIGNMENT");
            foreach (var value in levels.Concat(limits)) I(value);
            int last = -1;
            foreach (var id in ids) { int index = Array.IndexOf(defined, I(id, 1)); if (index <= last) throw Invalid("AVATAR_MEMBERSHIP"); last = index; }
            raw["Ids"] = new JArray(defined);
            raw["Levels"] = new JArray(defined.Select(id => { int i = Index(ids, id); return i >= 0 ? I(levels[i]) : 0; }));
            raw["Limits"] = new JArray(defined.Select(id => { int i = Index(ids, id); return i >= 0 ? I(limits[i]) : 0; }));
        }

        /// <summary>
        /// Realigns the avatar list to chart order for CompileDevLocal. Saved avatars the chart
        /// lacks are dropped only when fully unowned and not referenced as equipped or as an
        /// appearance; known avatars keep their level and limit, and missing ones get 0.
        /// </summary>
        static void AlignUnownedAvatars(Source s, int appearanceAvatarId)
        {
            var raw = s.Save("AvatarData");
            var ids = Arr(raw["Ids"]); var levels = Arr(raw["Levels"]); var limits = Arr(raw["Limits"]);
            // definedLimits counts the upgrade-step rows per avatar, the highest limit an owned
            // avatar may have.
            var definedLimits = s.Rows("Avatar").GroupBy(row => I(row["AvatarTable_Id"], 1)).ToDictionary(group => group.Key, group => group.Count());
            var defined = definedLimits.Keys.OrderBy(id => id).ToArray();
            if (ids.Count != levels.Count || ids.Count != limits.Count || ids.Select(IPositive).Distinct().Count() != ids.Count) throw Invalid("AVATAR_ALIGNMENT");
            foreach (var value in levels.Concat(limits)) I(value);
            // EquipmentId and EquipmentLimit must be present; -1 and 0 mean nothing is equipped.
            int equipped = I(raw["EquipmentId"], -1), equippedLimit = I(raw["EquipmentLimit"], -1);
            var player = s.Save("PlayerData")["AvatarIdx"];
            int appearance = player == null ? 0 : I(player, -1);
            // appearanceAvatarId must be 0 or a chart avatar, and so must a positive AvatarIdx
            // from PlayerData.
            if (appearanceAvatarId < 0 || (appearanceAvatarId > 0 && !definedLimits.ContainsKey(appearanceAvatarId) ||
                (appearance > 0 && !definedLimits.ContainsKey(appearance)))) throw Invalid("AVATAR_APPEARANCE");
            // With nothing equipped the limit must be 0 or -1; an equipped avatar must be a chart
            // avatar, owned at a level above 0, and worn at a limit from 1 up to its saved limit.
            if (equipped <= 0)
            {
                if (equippedLimit > 0) throw Invalid("AVATAR_EQUIPMENT");
            }
            else
            {
                int index = Index(ids, equipped);
                if (!definedLimits.ContainsKey(equipped) || index < 0 || I(levels[index]) <= 0 || equippedLimit < 1 || equippedLimit > I(limits[index])) throw Invalid("AVATAR_EQUIPMENT");
            }
            for (int i = 0; i < ids.Count; i++)
            {
                int id = I(ids[i], 1), limit = I(limits[i]);
                if (definedLimits.TryGetValue(id, out int definedLimit)) { if (limit > definedLimit) throw Invalid("AVATAR_LIMIT"); }
                // Fill only rows proven by the reader to be complete zero-owned
                // avatars (no current Lv/Limit); never fabricate owned data.
                else if (I(levels[i]) != 0 || limit != 0 || id == equipped || id == appearance || id == appearanceAvatarId) throw Invalid("AVATAR_UNKNOWN_OWNED");
            }
            raw["Ids"] = new JArray(defined);
            raw["Levels"] = new JArray(defined.Select(id => { int i = Index(ids, id); return i >= 0 ? I(levels[i]) : 0; }));
            raw["Limits"] = new JArray(defined.Select(id => { int i = Index(ids, id); return i >= 0 ? I(limits[i]) : 0; }));
        }

        static int IPositive(JToken token) => I(token, 1);
        /// <summary>
        /// Linear search that also validates each id it passes as positive; -1 when absent.
        /// </summary>
        static int Index(JArray ids, int id) { for (int i = 0; i < ids.Count; i++) if (I(ids[i], 1) == id) return i; return -1; }
        /// <summary>
        /// Saved level for id from the parallel id and level arrays; fails with SAVE_MEMBERSHIP
        /// when the id is not saved.
        /// </summary>
        static double Level(JObject raw, int id, string ids = "Id", string levels = "Level")
        {
            int i = Index(Arr(raw[ids]), id); if (i < 0) throw Invalid("SAVE_MEMBERSHIP");
            return I(Arr(raw[levels])[i]);
        }
        /// <summary>
        /// Chart row for an owned item at its saved limit; SAVE_LIMIT when the chart has no row at
        /// that limit.
        /// </summary>
        static JObject Selected(Source s, string table, int id)
        {
            var raw = s.Save(table + "Data"); int index = Index(Arr(raw["Id"]), id); if (index < 0) throw Invalid("SAVE_MEMBERSHIP");
            int limit = I(Arr(raw["Limit"])[index]);
            return Required(s.Rows(table).FirstOrDefault(r => I(r[table + "Table_Id"]) == id && I(r["Limit"]) == limit), "SAVE_LIMIT");
        }
        /// <summary>
        /// Chooses a preset number: with arena presets on, a positive ArenaDefensePreset or
        /// ArenaAttackPreset, by side, wins and must exist in Preset and not exceed maximum;
        /// otherwise DungeonPreset Normal, then DungeonPreset 0, then PresetNumber, which must be
        /// from 1 to maximum.
        /// </summary>
        static int Preset(Source s, JObject raw, int maximum = 3)
        {
            JToken arenaRaw = s.ArenaPresets ? raw[s.Defense ? "ArenaDefensePreset" : "ArenaAttackPreset"] : null;
            if (arenaRaw != null && arenaRaw.Type != JTokenType.Null && I(arenaRaw) > 0)
            {
                int arena = I(arenaRaw);
                if (arena > maximum || raw["Preset"] == null || Obj(raw["Preset"])[arena.ToString(System.Globalization.CultureInfo.InvariantCulture)] == null) throw Invalid("ARENA_PRESET");
                return arena;
            }
            var d = raw["DungeonPreset"] == null ? new JObject() : Obj(raw["DungeonPreset"]);
            int p = I(d["Normal"] ?? d["0"] ?? raw["PresetNumber"], 1); if (p > maximum) throw Invalid("PRESET"); return p;
        }
        /// <summary>
        /// Exactly three slots, each an object of exactly three properties: id at least -1, level
        /// and limit at least 0.
        /// </summary>
        static void ValidateCostumeSlots(JToken raw)
        {
            var slots = Arr(raw, 3); if (slots.Count != 3) throw Invalid("COSTUME_SLOTS");
            foreach (var token in slots) { var slot = Obj(token); if (slot.Count != 3) throw Invalid("COSTUME_SLOTS"); I(slot["id"], -1); I(slot["level"]); I(slot["limit"]); }
        }
        /// <summary>
        /// Checks the aligned saves against the charts and fills a few absent members with empty
        /// values. For each pair below, ids and levels must be parallel, ids unique, positive and
        /// defined in the chart, and levels non-negative; apart from skills and spirits the ids
        /// must cover every chart id. Tiered tables need a parallel limit list, skills at most 128
        /// entries with a chart row for each id and limit, and each equipment or costume id a row
        /// at its saved limit.
        /// </summary>
        static void ValidateSaves(Source s)
        {
            // Rows are save key, chart name and chart id column.
            var tableChart = new[,] { { "GrwothData", "StatGrow", "StatGrow_Id" }, { "GrowthLevelData", "LevelStatGrow", "LevelStatGrow_Id" }, { "TreasureData", "Treasure", "TreasureTable_Id" }, { "GrowthHighData", "HighStatGrow", "HighStatGrowTable_Id" }, { "ArtifactData", "Artifact", "ArtifactTable_Id" }, { "WeaponData", "Weapon", "WeaponTable_Id" }, { "CoreData", "Core", "CoreTable_Id" }, { "RingData", "Ring", "RingTable_Id" }, { "CostumeData", "Costume", "CostumeTable_Id" }, { "SkillData", "Skill", "Skill_Id" }, { "FlameData", "SpiritStat", "Spirit_Id" }, { "AvatarData", "Avatar", "AvatarTable_Id" } };
            for (int ti = 0; ti < tableChart.GetLength(0); ti++) { string table = tableChart[ti, 0], chart = tableChart[ti, 1], idField = tableChart[ti, 2]; var raw = s.Save(table); var ids = Arr(raw[table == "AvatarData" ? "Ids" : "Id"]); var levels = Arr(raw[table == "AvatarData" ? "Levels" : "Level"]); var definedIds = s.Rows(chart).Select(r => I(r[idField], 1)).Distinct().ToArray(); bool softKey = chart == "Skill" || chart == "SpiritStat"; if (ids.Count != levels.Count || ids.Select(IPositive).Distinct().Count() != ids.Count || (!softKey && ids.Count != definedIds.Length) || ids.Any(id => !definedIds.Contains(I(id)))) throw Invalid("SAVE_MEMBERSHIP:" + table); foreach (var v in levels) I(v); string limitKey = table == "AvatarData" ? "Limits" : "Limit"; if (new[] { "Weapon", "Core", "Ring", "Costume", "Skill", "Avatar" }.Contains(chart)) { var limits = Arr(raw[limitKey]); if (limits.Count != ids.Count) throw Invalid("SAVE_ALIGNMENT"); foreach (var v in limits) I(v); if (chart == "Skill") { if (ids.Count > 128) throw Invalid("SKILL_SIZE"); for (int i = 0; i < ids.Count; i++) if (!s.Rows(chart).Any(r => I(r[idField], 0) == I(ids[i], 0) && I(r["Limit"], 0) == I(limits[i], 0))) throw Invalid("SKILL_CHART"); } } if (new[] { "Weapon", "Core", "Ring", "Costume" }.Contains(chart)) foreach (var id in ids) Selected(s, chart, I(id)); }
            // The guide chart must be non-empty with strictly ascending Sort_Index, which Finish
            // relies on when it reads the last row.
            if (s.Rows("GuideMission").Count == 0) throw Invalid("GUIDE_EMPTY");
            int last = -1; foreach (var r in s.Rows("GuideMission")) { int i = I(r["Sort_Index"]); if (i <= last) throw Invalid("GUIDE_ORDER"); last = i; } I(s.Save("MissionData")["GuideIdx"]);
            // StageBonus must be at least 0 and the offline level at least 1; CompileStats looks
            // that level up as an OfflineReward id.
            I(s.Save("PlayerData")["StageBonus"]); I(s.Save("PeriodicData")["OfflineLevel"], 1);
            ValidateCostumeSlots(s.Save("PlayerData")["CostumeEquipments"]);
            // Skill potentials are keyed by owned skill id, with no more entries than owned
            // skills; each option needs a known stat type, a numeric value and a grade of at least
            // 0.
            var skillSave = s.Save("SkillData"); if (skillSave["Potential"] == null) skillSave["Potential"] = new JObject();
            var skillIds = Arr(skillSave["Id"]); var potential = Obj(skillSave["Potential"]); if (potential.Count > skillIds.Count) throw Invalid("POTENTIAL_MEMBERSHIP");
            foreach (var p in potential.Properties())
            {
                int id; if (!Regex.IsMatch(p.Name, "^[1-9][0-9]*$") || !int.TryParse(p.Name, out id) || Index(skillIds, id) < 0) throw Invalid("POTENTIAL_OWNER");
                foreach (var o in Arr(p.Value, 64).Select(Obj)) { Stat(o["type"]); D(o["value"]); I(o["grade"]); }
            }
            // The active formation must have exactly six slots with no positive id repeated.
            var presets = Obj(skillSave["Preset"]); int presetNumber = Preset(s, skillSave); var currentPreset = Arr(presets[presetNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)], 6); if (currentPreset.Count != 6) throw Invalid("FORMATION");
            var equippedIds = currentPreset.Select(v => I(v, -1)).Where(v => v > 0).ToArray(); if (equippedIds.Distinct().Count() != equippedIds.Length) throw Invalid("FORMATION_DUPLICATE");
            // Knight part ownership lists default to empty, must be parallel and hold at most 128
            // entries; the preset number must be 1 to 3 and the preset a 3 by 3 grid of ids of at
            // least -1.
            foreach (var key in new[] { "HasIds", "HasSourceIds", "HasLevels", "HasBonusSkillValue" }) if (s.Save("KnightPartsData")[key] == null) s.Save("KnightPartsData")[key] = new JArray();
            var parts = s.Save("KnightPartsData"); int count = Arr(parts["HasIds"], 128).Count;
            if (new[] { "HasSourceIds", "HasLevels", "HasBonusSkillValue" }.Any(k => Arr(parts[k], 128).Count != count)) throw Invalid("PARTS_ALIGNMENT");
            if (parts["HasPotential"] == null) parts["HasPotential"] = new JObject();
            if (I(parts["PresetNumber"], 1) > 3 || Arr(parts["Preset"], 3).Count != 3) throw Invalid("PARTS_PRESET");
            foreach (var p in Arr(parts["Preset"], 3)) { if (Arr(p, 3).Count != 3) throw Invalid("PARTS_PRESET"); foreach (var v in (JArray)p) I(v, -1); }
            for (int i = 0; i < count; i++) { I(parts["HasIds"][i], 1); I(parts["HasSourceIds"][i], 1); I(parts["HasLevels"][i]); D(parts["HasBonusSkillValue"][i]); }
        }

        /// <summary>
        /// Adds left to right, failing on overflow to infinity; an empty sequence gives 0.
        /// </summary>
        static double Sum(IEnumerable<double> values) { double total = 0; foreach (var value in values) total = Add(total, value); return total; }
        /// <summary>
        /// A null or absent list reads as empty; present lists are capped at 64 entries.
        /// </summary>
        static JArray OptionalArray(JToken value) => value != null && value.Type != JTokenType.Null ? Arr(value, 64) : new JArray();
        static double At(JToken values, int index) => D(Arr(values, 64)[index]);
        /// <summary>
        /// Power of single-precision operands, rounded again to single precision.
        /// </summary>
        static double Pow(double value, double exponent) => F(Math.Pow(F(value), F(exponent)));
        /// <summary>
        /// Value of a levelled bonus: modes other than Plus and Multiply give 0 at any level, and a
        /// level of 1 or less gives the initial value. Otherwise n is the level capped at maximum,
        /// minus 1; Plus adds rate times n, in single precision unless doubleRate, and Multiply
        /// multiplies by rate to the power n. Plus with initial 10, rate 2, level 5 and maximum 3
        /// gives 14.
        /// </summary>
        static double Passive(string mode, double initial, double rate, double level, int maximum, bool doubleRate = false)
        {
            if (mode != "Plus" && mode != "Multiply") return 0;
            if (level <= 1) return initial;
            double n = Math.Min(level, maximum) - 1;
            if (mode == "Plus") return Add(initial, doubleRate ? N(rate * n) : M(rate, n));
            return N(initial * Pow(rate, n));
        }
        /// <summary>
        /// Rounds half to even at the given digits: 2.5 gives 2, 3.5 gives 4, -2.5 gives -2. Values
        /// of 1e16 or more in magnitude are returned unchanged.
        /// </summary>
        static double RoundEven(double value, int digits)
        {
            value = N(value);
            if (digits < 0 || digits > 15) throw Invalid("ROUND");
            if (Math.Abs(value) >= 1e16) return value;
            double factor = Math.Pow(10, digits), scaled = N(value * factor), absolute = Math.Abs(scaled), whole = Math.Floor(absolute), fraction = absolute - whole;
            double rounded = whole + (fraction > 0.5 || (fraction == 0.5 && whole % 2 != 0) ? 1 : 0);
            return N((scaled < 0 ? -rounded : rounded) / factor);
        }
        /// <summary>
        /// Sums each possession slot whose stat matches, levelled by that slot's rate type, value,
        /// rate and max level.
        /// </summary>
        static double Possession(JObject row, double level, string stat)
        {
            double total = 0; var skills = OptionalArray(row["Possesion_Skill"]);
            for (int i = 0; i < skills.Count; i++)
                if (S(skills[i]) == stat) total = Add(total, Passive(S(row["Possesion_Skill_Rate_Type"][i]), At(row["Possesion_Skill_Value"], i), At(row["Possesion_Skill_Rate_Value"], i), level, I(row["Possesion_Skill_Max_Level"][i]), false));
            return total;
        }
        /// <summary>
        /// Equipment contribution to one stat, summed per table over chart ids with a non-zero
        /// saved level: possession bonuses, limit-break bonuses (a null value list counts 0), the
        /// equip bonus only for the table's EquipmentId, and for weapons and cores a set bonus.
        /// </summary>
        static double Equipment(Source s, string stat)
        {
            var totals = new List<double>();
            foreach (var table in new[] { "Weapon", "Core", "Ring" })
            {
                double value = 0; var raw = s.Save(table + "Data"); string idField = table + "Table_Id";
                foreach (var id in s.Rows(table).Select(r => I(r[idField], 1)).Distinct())
                {
                    double level = Level(raw, id); if (level == 0) continue; var row = Selected(s, table, id);
                    value = Add(value, Possession(row, level, stat));
                    var limitSkills = OptionalArray(row["Limit_Skill"]);
                    for (int i = 0; i < limitSkills.Count; i++) if (S(limitSkills[i]) == stat) value = Add(value, row["Limit_Skill_Value"].Type == JTokenType.Null ? 0 : At(row["Limit_Skill_Value"], i));
                    if (I(raw["EquipmentId"], -1) == id && S(row["Equip_Skill"]) == stat) value = Add(value, Passive(S(row["Equip_Skill_Rate_Type"]), D(row["Equip_Skill_Value"]), D(row["Equip_Skill_Rate_Value"]), level, I(row["Equip_Skill_Max_Level"]), false));
                    if (table != "Ring")
                    {
                        // Weapons pair with cores and cores with weapons: the partner is the first
                        // row of the other chart with the same Set_Group_Id, and the set bonus
                        // needs the partner owned.
                        string partner = table == "Weapon" ? "Core" : "Weapon";
                        int partnerId = I(Required(s.Rows(partner).FirstOrDefault(r => I(r["Set_Group_Id"], 0) == I(row["Set_Group_Id"], 0)), "EQUIPMENT_PARTNER")[partner + "Table_Id"]);
                        double partnerLevel = Level(s.Save(partner + "Data"), partnerId);
                        if (partnerLevel != 0)
                        {
                            // The set bonus is read from this item's row at the lower of the two
                            // saved limits, so a weapon at limit 3 with its core at limit 1 uses
                            // the weapon's limit 1 row; each side adds its own row's set values.
                            int limit = Math.Min(I(row["Limit"]), I(s.Save(partner + "Data")["Limit"][Index(Arr(s.Save(partner + "Data")["Id"]), partnerId)]));
                            var selected = Required(s.Rows(table).FirstOrDefault(r => I(r[idField]) == id && I(r["Limit"]) == limit), "EQUIPMENT_SET");
                            if (I(selected["Set_Group_Id"], 0) > 0) { var names = OptionalArray(selected["Set_Skill"]); for (int i = 0; i < names.Count; i++) if (S(names[i]) == stat) value = Add(value, selected["Set_Skill_Value"].Type == JTokenType.Null ? 0 : At(selected["Set_Skill_Value"], i)); }
                        }
                    }
                }
                totals.Add(value);
            }
            return Add(Add(totals[0], totals[1]), totals[2]);
        }
        /// <summary>
        /// Knight part contribution from the parts the current preset equips: equip value times
        /// rate to the power of the saved part level, the saved bonus value, the special value, one
        /// set bonus per group and potential options.
        /// </summary>
        static double Knight(Source s, string stat)
        {
            var raw = s.Save("KnightPartsData");
            // PresetNumber counts from 1 while the preset list counts from 0.
            var equipped = Arr(Arr(raw["Preset"])[I(raw["PresetNumber"], 1) - 1]);
            var selected = new List<Part>();
            var ownedIds = Arr(raw["HasIds"]);
            for (int i = 0; i < ownedIds.Count; i++)
                if (equipped.Any(v => I(v, -1) == I(ownedIds[i], 1))) selected.Add(new Part { Id = I(ownedIds[i], 1), Index = i, Row = Required(s.Rows("KnightParts").FirstOrDefault(r => I(r["KnightPartsTable_Id"]) == I(raw["HasSourceIds"][i], 1)), "PARTS_CHART") });
            double total = 0;
            foreach (var p in selected) if (S(p.Row["Equip_Skill"]) == stat) total = Add(total, N(D(p.Row["Equip_Skill_Value"]) * Pow(D(p.Row["Equip_Skill_Rate_Value"]), I(raw["HasLevels"][p.Index]))));
            foreach (var p in selected) if (S(p.Row["Bonus_Skill"]) == stat) total = Add(total, D(raw["HasBonusSkillValue"][p.Index]));
            foreach (var p in selected) if (S(p.Row["Special_Skill"]) == stat) total = Add(total, D(p.Row["Special_Skill_Value"]));
            var counted = new HashSet<int>();
            foreach (var p in selected)
            {
                int group = I(p.Row["Set_Group_Id"], 0);
                if (group <= 0 || !counted.Add(group)) continue;
                // A group's set bonus searches only its first n Set_Skill names, n being the
                // equipped parts of that group, and takes the first match: with two parts equipped
                // only names 0 and 1 are searched. The row of the first part met in the group
                // supplies the names.
                int equippedCount = selected.Count(x => I(x.Row["Set_Group_Id"], 0) == group);
                int index = OptionalArray(p.Row["Set_Skill"]).Take(equippedCount).Select(S).ToList().IndexOf(stat);
                if (index >= 0) total = Add(total, At(p.Row["Set_Skill_Value"], index));
            }
            // Every selected part needs an entry in HasPotential under its id, else the read
            // fails; options whose id is the stat add their value.
            foreach (var p in selected) foreach (var option in Arr(Obj(raw["HasPotential"])[p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)], 64).Select(Obj)) if (Stat(option["id"]) == stat) total = Add(total, D(option["value"]));
            return total;
        }
        /// <summary>
        /// Artifact contribution: level times Increase_Per_Traning, plus for a non-None rate type a
        /// bonus tied to the level of the Main artifact of the same category. Level 10 at 0.5 gives
        /// 5; with Multiple, up value 2, main level 4 and rate 0.1 add 0.8. Root adds up value
        /// times main level to the power of the rate; Plus and Multiply add nothing.
        /// </summary>
        static double Artifact(Source s, string stat)
        {
            double total = 0; var saved = s.Save("ArtifactData");
            foreach (var row in s.Rows("Artifact"))
            {
                double level = Level(saved, I(row["ArtifactTable_Id"])); if (level == 0 || S(row["Passive_Skill"]) != stat) continue;
                double value = M(level, D(row["Increase_Per_Traning"]));
                string rate = S(row["Next_Level_Rate_Type"]);
                if (rate != "None")
                {
                    var main = Required(s.Rows("Artifact").FirstOrDefault(r => S(r["Category"]) == S(row["Category"]) && S(r["Artifact_Type"]) == "Main"), "ARTIFACT_MAIN");
                    double mainLevel = Level(saved, I(main["ArtifactTable_Id"]));
                    if (mainLevel > 0 && rate == "Multiple") value = Add(value, M(M(D(row["Next_Level_Up_Value"]), mainLevel), D(row["Next_Level_Rate_Value"])));
                    else if (mainLevel > 0 && rate == "Root") value = Add(value, M(D(row["Next_Level_Up_Value"]), Pow(mainLevel, D(row["Next_Level_Rate_Value"]))));
                }
                total = Add(total, value);
            }
            return total;
        }
        /// <summary>
        /// Avatar contribution, with groups visited in Sort_Index order of their first row; rows
        /// within a group are in upgrade step order, so the last row carries the full skill list.
        /// </summary>
        static double Avatar(Source s, string stat)
        {
            var saved = s.Save("AvatarData"); double total = 0;
            foreach (var group in s.Rows("Avatar").GroupBy(r => I(r["AvatarTable_Id"])).OrderBy(g => I(g.First()["Sort_Index"])))
            {
                int index = Index(Arr(saved["Ids"]), group.Key); double level = I(saved["Levels"][index]); if (level == 0) continue;
                int limit = I(saved["Limits"][index]); var rows = group.ToArray(); var maxRow = rows[rows.Length - 1];
                // minLimit, the level cap for skills without a minimum level, comes from the step
                // row at the saved limit: limit 3 reads the third step row, and limits 0 and 1
                // both read the first.
                int minLimit = I(rows[limit <= 1 ? 0 : limit - 1]["Limit_Upgrade_Level"]); double value = 0;
                // Only the first limit skill slots are unlocked, so an avatar with a level above 0
                // at limit 0 adds nothing.
                for (int i = 0; i < Math.Min(limit, Arr(maxRow["Avatar_Skill"], 64).Count); i++) if (S(maxRow["Avatar_Skill"][i]) == stat)
                {
                    // Owned avatar limit selects only unlocked skill indexes.
                    // Rebase each unlocked skill at the threshold where that
                    // index first appears; Avatar_Skill_Min_Level independently
                    // delays its bonus.
                    int minLevel = AvatarMinLevel(maxRow, i);
                    // A minimum level of 10 at level 15 with max level 30 gives effective level 6
                    // capped at 21; below the minimum the effective level is 1, which yields the
                    // initial value.
                    value = minLevel > 0
                        ? Add(value, Passive(S(maxRow["Avatar_Skill_Rate_Type"]), At(maxRow["Avatar_Skill_Value"], i), At(maxRow["Avatar_Skill_Rate_Value"], i),
                            Math.Max(level - minLevel, 0) + 1, I(Arr(maxRow["Avatar_Skill_Max_Level"], 64)[i]) - minLevel + 1, true))
                        : Add(value, Passive(S(maxRow["Avatar_Skill_Rate_Type"]), At(maxRow["Avatar_Skill_Value"], i), At(maxRow["Avatar_Skill_Rate_Value"], i), level, minLimit, true));
                }
                total = Add(total, value);
            }
            return total;
        }
        /// <summary>
        /// Gives 0, meaning no minimum, when the column is null or too short for index.
        /// </summary>
        static int AvatarMinLevel(JToken row, int index)
        {
            var raw = row["Avatar_Skill_Min_Level"];
            if (raw == null || raw.Type == JTokenType.Null) return 0;
            var values = Arr(raw, 64);
            return index < values.Count ? I(values[index]) : 0;
        }
        /// <summary>
        /// Costume contribution as two values: the possession bonuses of owned costumes plus the
        /// point bonus, and the set effect separately. Points sum Costume_Point over owned costumes
        /// at their saved limit.
        /// </summary>
        static double[] Costume(Source s, string stat)
        {
            var saved = s.Save("CostumeData");
            var sets = new List<HashSet<int>>(); var values = new List<double>(); double points = 0;
            foreach (var part in new[] { "Weapon", "Head", "Body" })
            {
                var idsForSet = new HashSet<int>(); sets.Add(idsForSet); double value = 0;
                foreach (var id in s.Rows("Costume").Where(r => S(r["Costume_Type"]) == part).Select(r => I(r["CostumeTable_Id"])).Distinct())
                {
                    double level = Level(saved, id); if (level == 0) continue; var row = Selected(s, "Costume", id);
                    points += I(row["Costume_Point"]); idsForSet.Add(I(row["Set_Id"])); value = Add(value, Possession(row, level, stat));
                }
                values.Add(value);
            }
            double bonus = 0, effect = 0;
            // Point bonus rows are read in chart order until one needs more points than owned;
            // each matching row reached replaces the bonus rather than adding to it.
            foreach (var row in s.Rows("CostumeBonus")) { if (I(row["Costume_Point"]) > points) break; var names = Arr(row["Possesion_Skill"]); for (int i = 0; i < names.Count; i++) if (S(names[i]) == stat) bonus = At(row["Possesion_Skill_Value"], i); }
            // A set's piece count is how many of the three costume types own a costume of that
            // set, from 0 to 3, and selects the Set_Skill_Type and value at index count minus 1.
            foreach (var row in s.Rows("SetEffect")) { int piece = sets.Count(set => set.Contains(I(row["Set_Id"]))); if (piece > 0 && S(row["Set_Skill_Type"][piece - 1]) == stat) effect = Add(effect, At(row["Set_Skill_Value"], piece - 1)); }
            return new[] { Add(Add(Add(values[0], values[1]), values[2]), bonus), effect };
        }
        /// <summary>
        /// Growth contribution from the first chart row granting the stat: increment times saved
        /// level, rounded half to even to the PossesionList Data_Round digits, so increment 0.5 at
        /// level 5 with 0 digits gives 2. A stat without a row gives 0, but a granted stat without
        /// a PossesionList row fails.
        /// </summary>
        static double Rounded(Source s, string table, string save, string idField, string increment, string stat)
        {
            var row = s.Rows(table).FirstOrDefault(r => S(r["Passive_Skill"]) == stat);
            if (row == null) return 0;
            var possession = Required(s.Rows("PossesionList").FirstOrDefault(r => S(r["PossesionList"]) == stat), "POSSESSION_MISSING");
            return RoundEven(M(D(row[increment]), Level(s.Save(save), I(row[idField]))), I(possession["Data_Round"]));
        }
        /// <summary>
        /// Job contribution: the rewards of the stage before the current job stage, plus the option
        /// stats of the selected job preset.
        /// </summary>
        static Dictionary<string, double> Options(Source s)
        {
            var totals = new Dictionary<string, double>();
            var stage = Obj(s.Save("StageData")["DungeonStage"]);
            // The current stage is DungeonStage JobStage, else key 23, else 1.
            int current = I(stage["JobStage"] ?? stage["23"] ?? 1, 1);
            // The job preset may go up to 5 and is read and checked even when stage 1 returns
            // early.
            var job = s.Save("JobData"); var presetIds = Arr(Obj(job["Preset"])[Preset(s, job, 5).ToString(System.Globalization.CultureInfo.InvariantCulture)], 64);
            if (current == 1) return totals;
            // Rewards come from the last row whose Idx is one below the current stage, or else
            // from the row with the highest Idx.
            var previous = s.Rows("JobStage").LastOrDefault(r => I(r["Idx"]) == current - 1) ?? s.Rows("JobStage").OrderByDescending(r => I(r["Idx"])).FirstOrDefault();
            previous = Required(previous, "JOB_STAGE_MISSING");
            var rewardTypes = Arr(previous["Reward_Possesion_Type"], 64); for (int i = 0; i < rewardTypes.Count; i++) AddStat(totals, S(rewardTypes[i]), At(previous["Reward_Possesion_Value"], i));
            // Each preset option needs a grade of at least 0 and adds its value to its stat.
            foreach (var o in presetIds.Select(Obj)) { I(o["grade"]); AddStat(totals, Stat(o["id"]), D(o["value"])); }
            return totals;
        }
        /// <summary>
        /// A stat absent so far starts from 0.
        /// </summary>
        static void AddStat(Dictionary<string, double> totals, string stat, double value) { double old; totals.TryGetValue(stat, out old); totals[stat] = Add(old, value); }
        static double Get(Dictionary<string, double> totals, string stat) { double v; return totals.TryGetValue(stat, out v) ? v : 0; }
        /// <summary>
        /// An always-on speed passive: attack or move speed with no conditions, no duration and no
        /// stacks. Its coefficient is folded into the stat totals instead of being emitted as a
        /// timed passive.
        /// </summary>
        static bool PermanentSpeed(JObject row) => new[] { "Attack_Speed_Val", "Move_Speed_Val" }.Contains(S(row["Passive_Stat_Type"])) && S(row["Condition_Type_1"]) == "None" && S(row["Condition_Type_2"]) == "None" && D(row["Duration_Time"]) == 0 && I(row["Skill_Count_Stack"]) == 0;
        /// <summary>
        /// Computes every stat's twenty provider values and total, plus the owned skills and pets
        /// Finish needs. Knight totals come first because part bonuses raise skill levels.
        /// </summary>
        static CompiledStats CompileStats(Source s, string[] ads)
        {
            var c = new CompiledStats();
            var knight = StatNames.ToDictionary(stat => stat, stat => Knight(s, stat));
            var rawSkill = s.Save("SkillData"); var skillIds = Arr(rawSkill["Id"]);
            // Only skill rows at the saved limit of an owned skill, in id then limit order.
            foreach (var row in s.Rows("Skill").Where(r => { int i = Index(skillIds, I(r["Skill_Id"])); return i >= 0 && I(r["Limit"]) == I(rawSkill["Limit"][i]); }).OrderBy(r => I(r["Skill_Id"])).ThenBy(r => I(r["Limit"])))
            {
                int level = (int)Level(rawSkill, I(row["Skill_Id"]));
                // Knight part totals raise the level used for the coefficient by the attribute and
                // grade Skill_Level_Up_Per stats, each truncated; maxLevel holds that raised
                // level.
                double raised = level + (double)Int32(Get(knight, "Skill_Level_Up_Per_" + S(row["Skill_Property"])));
                int maxLevel = Int32(raised + Int32(Get(knight, "Skill_Level_Up_Per_Grade_" + I(row["Grade"]))));
                if (maxLevel < 0) throw Invalid("NEGATIVE_SKILL_LEVEL");
                // Coefficient is base plus (raised level - 1) times rate, rounded up when the
                // raised level equals Max_Level: base 100, rate 2.5, saved level 10 and a boost of
                // 2 give 127.5, which becomes 128 if Max_Level is 12.
                double value = maxLevel <= 1 ? D(row["Skill_Coefficient_Value"]) : Add(D(row["Skill_Coefficient_Value"]), N((maxLevel - 1) * D(row["Skill_Coefficient_Rate_Value"])));
                if (maxLevel > 1 && maxLevel == I(row["Max_Level"])) value = Math.Ceiling(value);
                // MP cost uses the saved level: Consume_Mp plus (level - 1) times Consume_Mp_Rate.
                c.Skills.Add(new OwnedSkill { Row = row, Level = level, Coefficient = N(value), Mp = Add(D(row["Consume_Mp"]), N((level - 1) * D(row["Consume_Mp_Rate"]))) });
            }
            // Spirits with a saved level above 0 become pets valued at unlock value plus (level -
            // 1) times increase; unsaved spirits are skipped.
            foreach (var row in s.Rows("SpiritStat").OrderBy(r => I(r["Spirit_Id"])))
            {
                int index = Index(Arr(s.Save("FlameData")["Id"]), I(row["Spirit_Id"])); if (index < 0) continue; int level = I(s.Save("FlameData")["Level"][index]); if (level <= 0) continue;
                c.Pets.Add(new JObject { ["id"] = I(row["Spirit_Id"]), ["stat"] = S(row["Passive_Skill"]), ["value"] = Add(D(row["Unlock_Passive_Skill_Value"]), N((level - 1) * D(row["Passive_Skill_Increase_Value"]))) });
            }
            var planetBonus = new Dictionary<string, double>();
            // The periodic save must hold exactly three skill bonus entries with distinct
            // attributes 1 to 3, and the chart exactly three rows. Each row's Skill_Property index
            // in None, Battle, Spirit, Blast picks the entry, and its stat gains
            // Increase_Per_BonusLevel times the saved level.
            var saveBonus = Arr(s.Save("PeriodicData")["SkillBonus"], 3).Select(Obj).ToArray();
            if (saveBonus.Length != 3 || saveBonus.Select(r => I(r["attribute"], 1)).Distinct().Count() != 3 || saveBonus.Any(r => I(r["attribute"], 1) > 3) || s.Rows("SkillBonus").Count != 3) throw Invalid("SKILL_BONUS_MEMBERSHIP");
            foreach (var row in s.Rows("SkillBonus").OrderBy(r => I(r["SkillBonusTable_Id"])))
            {
                int attribute = Array.IndexOf(new[] { "None", "Battle", "Spirit", "Blast" }, S(row["Skill_Property"]));
                var bonus = Required(saveBonus.FirstOrDefault(r => I(r["attribute"]) == attribute), "SKILL_BONUS_ATTRIBUTE"); I(bonus["id"]); if (bonus["exp"] != null) I(bonus["exp"]);
                AddStat(planetBonus, S(row["Passive_Skill"]), N(D(row["Increase_Per_BonusLevel"]) * I(bonus["level"])));
            }
            var totalsByStat = Options(s);
            var potential = Obj(rawSkill["Potential"]);
            // Potential options flattened in ascending owner-id order.
            var perks = potential.Properties().OrderBy(p => int.Parse(p.Name, System.Globalization.CultureInfo.InvariantCulture)).SelectMany(p => Arr(p.Value, 64).Select(Obj)).ToArray();
            // The offline reward row is the one whose id equals the saved OfflineLevel.
            var ad = Required(s.Rows("OfflineReward").FirstOrDefault(r => I(r["OfflineRewardTable_ID"]) == I(s.Save("PeriodicData")["OfflineLevel"])), "OFFLINE_ROW");
            foreach (var stat in StatNames)
            {
                double skill = 0, cash = 0, perk = 0;
                foreach (var k in c.Skills.Where(x => x.Level > 0))
                {
                    // Limit bonuses of owned skills and always-on speed coefficients make up the
                    // skill provider.
                    if (S(k.Row["Limit_Skill"]) == stat) skill = Add(skill, D(k.Row["Limit_Skill_Value"]));
                    if (S(k.Row["Skill_Type"]) == "Passive" && PermanentSpeed(k.Row) && S(k.Row["Passive_Stat_Type"]) == stat) skill = Add(skill, k.Coefficient);
                }
                foreach (var option in perks) { I(option["grade"]); if (Stat(option["type"]) == stat) perk = Add(perk, D(option["value"])); }
                // Ad rewards count only for advertising-eligible stats with a saved RewardBuff
                // entry: the entry's level names a RewardBuff row, which must list the stat, and
                // the value at that position is used.
                if (ads.Contains(stat)) { var entry = Arr(s.Save("PeriodicData")["RewardBuff"], 64).Select(Obj).FirstOrDefault(r => Stat(r["stat"]) == stat); if (entry != null) { var table = Required(s.Rows("RewardBuff").FirstOrDefault(r => I(r["RewardBufftable_Id"]) == I(entry["level"], 1)), "AD_CHART"); int at = Arr(table["RewardBuff_Type"], 64).Select(S).ToList().IndexOf(stat); if (at < 0) throw Invalid("AD_STAT"); cash = At(table["RewardBuff_Value"], at); } }
                var costume = Costume(s, stat);
                // Provider slots in order: 0 stat growth, 1 level growth, 2 treasure, 3 job, 4
                // equipment, 5 high growth, 6 skills, 7 skill bonus, 8 avatar, 9 ad reward, 10
                // pets, 11 zero, 12 skill potential, 13 offline reward, 14 guide rows below
                // GuideIdx, 15 costume possession and points, 16 costume sets, 17 zero, 18
                // artifact, 19 knight parts. CompileCore zeroes slot 9 for the reference, so this
                // order must stay fixed.
                double[] provider = new[] { Rounded(s, "StatGrow", "GrwothData", "StatGrow_Id", "Increase_Per_Traning", stat), Rounded(s, "LevelStatGrow", "GrowthLevelData", "LevelStatGrow_Id", "Increase_Per_Traning", stat), Rounded(s, "Treasure", "TreasureData", "TreasureTable_Id", "Increase_Per_Treasure", stat), Get(totalsByStat, stat), Equipment(s, stat), Rounded(s, "HighStatGrow", "GrowthHighData", "HighStatGrowTable_Id", "Increase_Per_Traning", stat), skill, Get(planetBonus, stat), Avatar(s, stat), cash, Sum(c.Pets.OfType<JObject>().Where(p => S(p["stat"]) == stat).Select(p => D(p["value"]))), 0, perk, S(ad["OfflineReward_Possesion_Type"]) == stat ? D(ad["OfflineReward_Possesion_Value"]) : 0, Sum(s.Rows("GuideMission").Where(r => I(r["Sort_Index"]) < I(s.Save("MissionData")["GuideIdx"]) && S(r["Reward_Stat"]) == stat).Select(r => D(r["Reward_Value"]))), costume[0], costume[1], 0, Artifact(s, stat), knight[stat] };
                c.Providers[stat] = provider; c.Values[stat] = Sum(provider);
            }
            return c;
        }
    }
}
