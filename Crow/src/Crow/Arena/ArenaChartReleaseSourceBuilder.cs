/*
 * Turns a set of chart tables into a size-limited JSON snapshot. TryBuild walks the static
 * Descriptors list in order and reads each table's row array from the inputs. It converts every
 * listed public field of every row through Literal and collects the rows into one JArray per table
 * key. A shared Budget counts tables, rows and values. Each failed check is raised as a
 * SourceException through Require and becomes a false result with an error code, while success
 * serializes the envelope once into an ArenaChartReleaseSourceSnapshot.
 */
using System;
using System.Linq;
using System.Reflection;
using static Chart;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    public static class ArenaChartReleaseSourceBuilder
    {
        /// <summary>
        /// Limits checked in TryBuild and Literal: rows per table, elements per array field, and
        /// the serialized envelope size of 512*1024 = 524288 bytes.
        /// </summary>
        public const int MaxRows = 4096, MaxArray = 64, MaxJsonBytes = 512*1024;
        /// <summary>
        /// Table order here and field order within each string set the key order of the output
        /// JSON, because JObject keeps insertion order. Each string is a space-separated list of
        /// exact, case-sensitive public instance field names on the row type.
        /// </summary>
        static readonly Descriptor[] Descriptors = {
            new Descriptor("Skill",typeof(SkillInfo),i=>i.Skill?.rows,"SkillTable_Id Skill_Id Grade Limit Max_Level Consume_Mp Consume_Mp_Rate Skill_Property Skill_Type Skill_Target Skill_Coefficient_Type Condition_Type_1 Condition_Type_2 Passive_Stat_Type Skill_Coefficient_Value Skill_Coefficient_Rate_Value Attack_Observe_Distance Attack_Range Attack_Count Attack_Action_Count Duration_Time Cool_Time Next_Skill_Cool_Time Skill_Percent Skill_Percent_Rate Skill_Count_Stack Limit_Skill Limit_Skill_Value"),
            new Descriptor("SpiritStat",typeof(PetInfo),i=>i.Pet?.rows,"Spirit_Id Passive_Skill Max_Level Unlock_Passive_Skill_Value Passive_Skill_Increase_Value"),
            new Descriptor("KnightParts",typeof(KnightPartsInfo),i=>i.Parts?.rows,"KnightPartsTable_Id Parts_Type Parts_Grade Max_Level Equip_Skill Equip_Skill_Value Equip_Skill_Rate_Type Equip_Skill_Rate_Value Bonus_Skill Set_Group_Id Special_Skill Special_Skill_Value Set_Skill Set_Skill_Value"),
            new Descriptor("KnightPartsPoten",typeof(KnightPartsPotenInfo),i=>i.PartPotential?.rows,"KnightPartsPotenTable_Id Parts_Type PossesionList"),
            new Descriptor("RewardBuff",typeof(RewardBuffInfo),i=>i.RewardBuff?.rows,"RewardBufftable_Id RewardBuff_Type RewardBuff_Value"),
            new Descriptor("GuideMission",typeof(GuideMissionInfo),i=>i.Guide?.rows,"GuideMission_Id Sort_Index Reward_Stat Reward_Value"),
            new Descriptor("OfflineReward",typeof(OfflineRewardInfo),i=>i.Offline?.rows,"OfflineRewardTable_ID OfflineReward_Possesion_Type OfflineReward_Possesion_Value"),
            new Descriptor("Const",typeof(ConstInfo),i=>i.Constants?.rows,"ConstTable_Id Const_Name Value"),
            new Descriptor("Artifact",typeof(ArtifactInfo),i=>i.Artifact?.rows,"ArtifactTable_Id Category Artifact_Type Passive_Skill Increase_Per_Traning Max_Level_Count Next_Level_Up_Value Next_Level_Rate_Type Next_Level_Rate_Value"),
            new Descriptor("StatGrow",typeof(GrowthLevelInfo),i=>i.StatGrow?.rows,"StatGrow_Id Passive_Skill Increase_Per_Traning Max_Stat_Level_Count"),
            new Descriptor("PossesionList",typeof(PossesionListInfo),i=>i.Possession?.rows,"PossesionList_Id PossesionList Data_Round"),
            new Descriptor("Weapon",typeof(WeaponInfo),i=>i.Weapon?.rows,"WeaponTable_Id Grade Tier Limit Max_Level Possesion_Skill Possesion_Skill_Value Possesion_Skill_Rate_Type Possesion_Skill_Rate_Value Possesion_Skill_Max_Level Equip_Skill Equip_Skill_Value Equip_Skill_Rate_Type Equip_Skill_Rate_Value Equip_Skill_Max_Level Limit_Skill Limit_Skill_Value Set_Group_Id Set_Skill Set_Skill_Value"),
            new Descriptor("Core",typeof(CoreInfo),i=>i.Core?.rows,"CoreTable_Id Grade Tier Limit Max_Level Possesion_Skill Possesion_Skill_Value Possesion_Skill_Rate_Type Possesion_Skill_Rate_Value Possesion_Skill_Max_Level Equip_Skill Equip_Skill_Value Equip_Skill_Rate_Type Equip_Skill_Rate_Value Equip_Skill_Max_Level Limit_Skill Limit_Skill_Value Set_Group_Id Set_Skill Set_Skill_Value"),
            new Descriptor("Ring",typeof(RingInfo),i=>i.Ring?.rows,"RingTable_Id Grade Tier Limit Max_Level Possesion_Skill Possesion_Skill_Value Possesion_Skill_Rate_Type Possesion_Skill_Rate_Value Possesion_Skill_Max_Level Equip_Skill Equip_Skill_Value Equip_Skill_Rate_Type Equip_Skill_Rate_Value Equip_Skill_Max_Level Limit_Skill Limit_Skill_Value Set_Group_Id Set_Skill Set_Skill_Value"),
            new Descriptor("Avatar",typeof(AvatarInfo),i=>i.Avatar?.rows,"AvatarTable_Id Upgrade_Step Limit_Upgrade_Level Sort_Index Avatar_Skill Avatar_Skill_Value Avatar_Skill_Rate_Type Avatar_Skill_Rate_Value"),
            new Descriptor("Costume",typeof(CostumeInfo),i=>i.Costume?.rows,"CostumeTable_Id Costume_Type Set_Id Limit Max_Level Costume_Point Possesion_Skill Possesion_Skill_Value Possesion_Skill_Rate_Type Possesion_Skill_Rate_Value Possesion_Skill_Max_Level"),
            new Descriptor("CostumeBonus",typeof(CostumeBonusInfo),i=>i.CostumeBonus?.rows,"CostumeBonusTable_Id Costume_Point Possesion_Skill Possesion_Skill_Value"),
            new Descriptor("SetEffect",typeof(CostumeSetEffectInfo),i=>i.CostumeSet?.rows,"CostumeSetTable_Id Set_Id Set_Skill_Type Set_Skill_Value"),
            new Descriptor("HighStatGrow",typeof(HighLevelInfo),i=>i.High?.rows,"HighStatGrowTable_Id Passive_Skill Increase_Per_Traning Max_Stat_Level_Count"),
            new Descriptor("LevelStatGrow",typeof(GrowthUpgradeInfo),i=>i.Upgrade?.rows,"LevelStatGrow_Id Passive_Skill Increase_Per_Traning Max_Stat_Level_Step"),
            new Descriptor("Treasure",typeof(GrowthRuneInfo),i=>i.Rune?.rows,"TreasureTable_Id Passive_Skill Increase_Per_Treasure Treasure_Max_Level"),
            new Descriptor("JobStage",typeof(JobStageInfo),i=>i.Job?.rows,"Idx Reward_Possesion_Type Reward_Possesion_Value")
        };
        /// <summary>
        /// Resolves the field names once, when the static array is built. A name with no matching
        /// public instance field becomes a null entry rather than an error. TryBuild rejects it
        /// with RepairRequired only when that table is processed, after its rows pass the null and
        /// size checks.
        /// </summary>
        sealed class Descriptor {
            public readonly string Key;
            public readonly Func<ArenaChartReleaseSourceInputs, Array> Read;
            public readonly FieldInfo[] Fields;
            public Descriptor(string key, Type rowType, Func<ArenaChartReleaseSourceInputs, Array> read, string fields) {
                Key=key; Read=read; Fields=fields.Split(' ').Select(name=>rowType.GetField(name, BindingFlags.Public|BindingFlags.Instance)).ToArray();
            }
        }
        /// <summary>
        /// Counts nodes across one build: one per table, one per row, and one per value and per
        /// array element. Starting at 5, the 19996th Add fails because nodes would pass 20000.
        /// Example: a table of 10 rows with 3 scalar fields costs 1 + 10 + 30 = 41.
        /// </summary>
        sealed class Budget { int nodes=5; public void Add(){ Require(++nodes<=20000, ArenaCombatSourceError.SizeLimit); } }
        /// <summary>
        /// Carries the error code out of deep Literal recursion. TryBuild catches only this
        /// exception type, so any other exception reaches the caller.
        /// </summary>
        sealed class SourceException : Exception { public readonly ArenaCombatSourceError Error; public SourceException(ArenaCombatSourceError error){Error=error;} }
        /// <summary>
        /// Returns true with a snapshot, or false with source null and error set to the first check
        /// that failed.
        /// </summary>
        public static bool TryBuild(string unityChartGeneration, ArenaChartReleaseSourceInputs input, out ArenaChartReleaseSourceSnapshot source, out ArenaCombatSourceError error) {
            source=null;error=ArenaCombatSourceError.None;
            try {
                // The generation must be non-blank and at most 256 chars. It must also contain no
                // char at or below 32, which excludes spaces as well as control chars, and no DEL.
                Require(!string.IsNullOrWhiteSpace(unityChartGeneration)&&unityChartGeneration.Length<=256&&!unityChartGeneration.Any(c=>c<=32||c==127), ArenaCombatSourceError.InvalidIdentity);
                Require(input!=null, ArenaCombatSourceError.NotReady); var budget=new Budget(); var tables=new JObject();
                foreach(var descriptor in Descriptors){
                    // A null table in the inputs yields null rows through the ?. in its Read
                    // delegate, reported as NotReady. A table with more than 4096 rows fails with
                    // SizeLimit.
                    var rows=descriptor.Read(input);Require(rows!=null, ArenaCombatSourceError.NotReady);Require(rows.Length<=MaxRows, ArenaCombatSourceError.SizeLimit);
                    Require(descriptor.Fields.All(field=>field!=null), ArenaCombatSourceError.RepairRequired);budget.Add();var array=new JArray();
                    foreach(var row in rows){
                        Require(row != null, ArenaCombatSourceError.RepairRequired);budget.Add();var obj=new JObject();
                        // Each property is named after the field, which is the name written in the
                        // descriptor string. Literal gets the declared field type, not the runtime
                        // type, so its type checks follow the row class declaration.
                        foreach(var field in descriptor.Fields) obj[field.Name]=Literal(field.GetValue(row), field.FieldType, budget);
                        array.Add(obj);
                    }
                    tables[descriptor.Key]=array;
                }
                var envelope=new JObject{["projectId"]=ArenaEnvironment.ProjectId,["unityChartGeneration"]=unityChartGeneration,["tables"]=tables};
                // The size check runs on the whole envelope, so projectId and the generation
                // string also count towards MaxJsonBytes.
                Require(ArenaProgressSourceBuilder.IsEnvelopeWithinLimits(envelope, MaxJsonBytes), ArenaCombatSourceError.SizeLimit);
                source=new ArenaChartReleaseSourceSnapshot(envelope);return true;
            } catch(SourceException exception){error=exception.Error;return false;}
        }
        /// <summary>
        /// The value is counted against the budget before any check, so even a rejected value uses
        /// one unit.
        /// </summary>
        static JToken Literal(object value, Type type, Budget budget) {
            budget.Add();
            // Arrays are the only place null is accepted, and it becomes JSON null. Otherwise a
            // one-dimensional array of at most 64 elements becomes a JArray, each element
            // converted recursively by the element type and each costing a budget unit.
            if(type.IsArray){ if(value==null)return JValue.CreateNull();var array=(Array)value;Require(array.Rank==1 && array.Length<=MaxArray,ArenaCombatSourceError.SizeLimit);var output=new JArray();var element=type.GetElementType();foreach(var child in array)output.Add(Literal(child,element,budget));return output;}
            Require(value!=null, ArenaCombatSourceError.RepairRequired);
            // Unboxes to int first, since a boxed int cannot be cast straight to long, then widens
            // to long for the JValue.
            if(type==typeof(int)) return new JValue((long)(int)value);
            // Unlike the generation identity, field strings may contain spaces, but not other
            // control chars or DEL. They must also be non-blank and at most 256 chars.
            if(type==typeof(string)){var text=(string)value;Require(!string.IsNullOrWhiteSpace(text)&&text.Length<=256&&!text.Any(c=>c<32||c==127), ArenaCombatSourceError.RepairRequired);return new JValue(text);}
            // Enum.GetName returns null for a value that is not a defined member, such as an
            // undefined number or a combined flags value, so those fail. The member named Max is
            // rejected too. The output is the member name, not its number.
            if(type.IsEnum){var name=Enum.GetName(type,value);Require(name!=null&&name!="Max", ArenaCombatSourceError.RepairRequired);return new JValue(name);}
            // NaN and infinities fail with NonfiniteValue before the value is passed through
            // ArenaCombatSourceBuilder.Float32.
            if(type==typeof(float)){var number=(float)value;Require(!float.IsNaN(number)&&!float.IsInfinity(number), ArenaCombatSourceError.NonfiniteValue);return new JValue(ArenaCombatSourceBuilder.Float32(number));}
            if(type==typeof(double)){var number=(double)value;Require(!double.IsNaN(number)&&!double.IsInfinity(number), ArenaCombatSourceError.NonfiniteValue);return new JValue(ArenaCombatSourceBuilder.Float64(number));}
            // Any other declared type, such as bool or long, is rejected.
            throw new SourceException(ArenaCombatSourceError.RepairRequired);

        }
        static void Require(bool condition, ArenaCombatSourceError error=ArenaCombatSourceError.RepairRequired) { if(!condition) throw new SourceException(error); }
    }
    public sealed class ArenaChartReleaseSourceSnapshot {
        readonly string json; public string UnityChartGeneration { get; }
        /// <summary>
        /// Serializes once in compact form and keeps only the string. The generation is read back
        /// from the envelope, where TryBuild put it.
        /// </summary>
        internal ArenaChartReleaseSourceSnapshot(JObject value){json=value.ToString(Formatting.None);UnityChartGeneration=(string)value["unityChartGeneration"];}
        /// <summary>
        /// ToJson parses a new JObject on each call, so changes made by a caller never reach the
        /// stored text.
        /// </summary>
        public JObject ToJson(){return JObject.Parse(json);}public string ToJsonString(){return json;}
    }
    public sealed class ArenaChartReleaseSourceInputs {
        /// <summary>
        /// Holds one table per descriptor, and Descriptors reads each table's rows. Any table left
        /// null makes TryBuild fail with NotReady.
        /// </summary>
        public SkillTable Skill; public PetTable Pet; public KnightPartsTable Parts; public KnightPartsPotenTable PartPotential; public RewardBuffTable RewardBuff; public GuideMissionTable Guide; public OfflineRewardTable Offline; public ConstTable Constants; public ArtifactTable Artifact; public GrowthLevelTable StatGrow; public PossesionListTable Possession; public WeaponTable Weapon; public CoreTable Core; public RingTable Ring; public AvatarTable Avatar; public CostumeTable Costume; public CostumeBonusTable CostumeBonus; public CostumeSetEffectTable CostumeSet; public HighLevelTable High; public GrowthUpgradeTable Upgrade; public GrowthRuneTable Rune; public JobStageTable Job;
    }
}
