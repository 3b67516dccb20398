/*
 * Validates a player's skill and pet data, a six-slot formation and the skill and pet chart rows,
 * then turns them into a JSON snapshot for arena combat. TryBuild runs the checks in a fixed
 * order: it resolves each owned skill and pet to exactly one chart row, then checks the equipped
 * pet, the formation and the potentials, and finally assembles the JSON with sorted keys and
 * floats written as hex bit patterns. Each failed check goes through Require, which throws a
 * private exception. TryBuild catches that exception and returns false with its error code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crow;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    public static class ArenaCombatSourceBuilder
    {
        /// <summary>
        /// Written into the output as sourceRulesVersion, so snapshots record which rule set
        /// produced them.
        /// </summary>
        public const string SourceRulesVersion = "arena-skill-pet-source-v1";
        public const int MaxSkills = 128, MaxPets = 64, MaxPotentialsPerSkill = 64, MaxJsonBytes = 262144;
        public static bool TryBuild(string uid, int accountDataGeneration, string chartGeneration,
            IReadOnlyList<int> formation, User.SkillData skills, User.PetData pets,
            IReadOnlyList<Chart.SkillInfo> skillRows, IReadOnlyList<Chart.PetInfo> petRows,
            out ArenaCombatSourceSnapshot snapshot, out ArenaCombatSourceError error)
        {
            // Both outputs are set before any check runs, so a failed build always leaves snapshot
            // null. On success, error stays None.
            snapshot = null; error = ArenaCombatSourceError.None;
            try
            {
                Require(!string.IsNullOrWhiteSpace(uid) && uid.Length <= MaxSkills && accountDataGeneration > 0 && !string.IsNullOrWhiteSpace(chartGeneration) && chartGeneration.Length <= 256, ArenaCombatSourceError.InvalidIdentity);
                // The uid may not contain control characters, DEL, or any of the characters
                // ".#$[]/". The chartGeneration may not contain whitespace-or-below control
                // characters or DEL.
                Require(!uid.Any(c => c<0x20 || c==0x7f || ".#$[]/".IndexOf(c)>=0) && !chartGeneration.Any(c => c<=0x20 || c==0x7f), ArenaCombatSourceError.InvalidIdentity);
                Require(skills!=null && pets!=null && skillRows!=null && petRows!=null, ArenaCombatSourceError.NotReady);
                ValidateArrays(skills.Id, skills.Level, MaxSkills);
                // Limit is indexed in parallel with Id, so its length must match before the loop
                // reads skills.Limit[i].
                Require(skills.Limit!=null && skills.Limit.Length==skills.Id.Length, ArenaCombatSourceError.RepairRequired);
                ValidateArrays(pets.Id, pets.Level, MaxPets);
                Require(skills.Potential!=null, ArenaCombatSourceError.RepairRequired);
                Require(skillRows.Count <= 4096 && petRows.Count <= 256, ArenaCombatSourceError.SizeLimit);
                var skillBy = new Dictionary<int, Chart.SkillInfo>(); var tables = new HashSet<int>();
                for (int i=0;i<skills.Id.Length;i++)
                {
                    int id=skills.Id[i], limit=skills.Limit[i]; Require(limit>=0, ArenaCombatSourceError.RepairRequired);
                    // Scans every chart row for the pair (Skill_Id, Limit). A second match fails
                    // rather than picking one, so the chosen row is unambiguous. A null row
                    // anywhere fails, even one that would not match.
                    Chart.SkillInfo chosen=null; foreach(var r in skillRows){Require(r!=null,ArenaCombatSourceError.RepairRequired);if(r.Skill_Id==id && r.Limit==limit){Require(chosen==null,ArenaCombatSourceError.RepairRequired);chosen=r;}}
                    Require(chosen!=null && chosen.Max_Level>0 && skills.Level[i]<=chosen.Max_Level, ArenaCombatSourceError.RepairRequired);
                    // tables.Add returns false on a repeat, so no two owned skills may resolve to
                    // the same SkillTable_Id. Grade must be in the range 1 to 5.
                    Require(chosen.SkillTable_Id>0 && tables.Add(chosen.SkillTable_Id) && chosen.Grade>=1 && chosen.Grade<=5, ArenaCombatSourceError.RepairRequired);
                    Require(chosen.Attack_Count>=0 && chosen.Attack_Action_Count>=0 && chosen.Skill_Count_Stack>=0, ArenaCombatSourceError.RepairRequired);
                    // ValidateArrays has already rejected duplicate ids, so Add cannot throw here.
                    skillBy.Add(id, chosen);
                }
                var petBy = new Dictionary<int, Chart.PetInfo>();
                for (int i=0;i<pets.Id.Length;i++)
                {
                    // Same single-match rule as for skills, but pets are keyed on Spirit_Id alone.
                    Chart.PetInfo chosen=null; foreach(var r in petRows){Require(r!=null,ArenaCombatSourceError.RepairRequired);if(r.Spirit_Id==pets.Id[i]){Require(chosen==null,ArenaCombatSourceError.RepairRequired);chosen=r;}}
                    Require(chosen!=null && chosen.Max_Level>0 && pets.Level[i]<=chosen.Max_Level, ArenaCombatSourceError.RepairRequired);
                    petBy.Add(pets.Id[i], chosen);
                }
                // An EquipmentId of -1 or 0 passes as is. Any other value must be an owned pet
                // with level above 0. IndexOf is safe here because ContainsKey already proved the
                // id is in pets.Id.
                Require(pets.EquipmentId==-1 || pets.EquipmentId==0 || (petBy.ContainsKey(pets.EquipmentId) && pets.Level[Array.IndexOf(pets.Id,pets.EquipmentId)]>0), ArenaCombatSourceError.RepairRequired);
                Require(formation!=null && formation.Count==6, ArenaCombatSourceError.InvalidFormation);
                var seen=new HashSet<int>(); var formationJson=new JArray();
                // Slot values must be -1 or higher. A positive value must be an active skill the
                // player owns at level 1 or higher, and it may appear only once. For example,
                // [3,-1,0,3,0,0] fails on the second 3. Zero and -1 are copied unchecked.
                foreach(var x in formation){Require(x>=-1, ArenaCombatSourceError.InvalidFormation); if(x>0){Require(seen.Add(x)&&skillBy.TryGetValue(x,out var active)&&active.Skill_Type==Chart.SkillType.Active&&skills.Level[Array.IndexOf(skills.Id,x)]>0, ArenaCombatSourceError.InvalidFormation);} formationJson.Add(x);}
                var potential=new JObject();
                // Sorting by skill id gives the potential object a stable key order.
                foreach(var pair in skills.Potential.OrderBy(p=>p.Key))
                {
                    Require(skillBy.ContainsKey(pair.Key) && pair.Value!=null, ArenaCombatSourceError.RepairRequired);
                    Require(pair.Value.Count <= MaxPotentialsPerSkill, ArenaCombatSourceError.SizeLimit);
                    // Each potential's value is encoded with Float64, so a NaN or infinity fails
                    // with NonfiniteValue.
                    var rows=new JArray(); foreach(var p in pair.Value){Require(p!=null && p.grade>=0, ArenaCombatSourceError.RepairRequired);rows.Add(new JObject{["type"]=EnumName(p.type),["value"]=Float64(p.value),["grade"]=p.grade});}
                    potential.Add(pair.Key.ToString(CultureInfo.InvariantCulture), rows);
                }
                // Both chart arrays are sorted by id, so their order does not depend on dictionary
                // insertion order.
                var skillJson=new JArray(); foreach(var r in skillBy.Values.OrderBy(r=>r.Skill_Id).ThenBy(r=>r.Limit)) skillJson.Add(Skill(r)); var petJson=new JArray(); foreach(var r in petBy.Values.OrderBy(r=>r.Spirit_Id)) petJson.Add(Pet(r));
                // compiled and combatReady are always written as false here.
                var root=new JObject{["schemaVersion"]=1,["projectId"]=ArenaEnvironment.ProjectId,["uid"]=uid,["accountDataGeneration"]=accountDataGeneration,["chartGeneration"]=chartGeneration,["sourceRulesVersion"]=SourceRulesVersion,["compiled"]=false,["combatReady"]=false,["formation"]=formationJson,["data"]=new JObject{["SkillData"]=new JObject{["Id"]=new JArray(skills.Id),["Level"]=new JArray(skills.Level),["Limit"]=new JArray(skills.Limit),["Potential"]=potential},["PetData"]=new JObject{["Id"]=new JArray(pets.Id),["Level"]=new JArray(pets.Level),["EquipmentId"]=pets.EquipmentId}},["charts"]=new JObject{["skills"]=skillJson,["pets"]=petJson}};
                // The size limit is measured on the compact, unindented UTF-8 form of the JSON.
                Require(System.Text.Encoding.UTF8.GetByteCount(root.ToString(Newtonsoft.Json.Formatting.None))<=MaxJsonBytes, ArenaCombatSourceError.SizeLimit);
                snapshot=new ArenaCombatSourceSnapshot(root); return true;
            }
            catch(CaptureException ex){error=ex.Error;return false;}
        }
        /// <summary>
        /// Encodes the raw IEEE 754 single-precision bits as eight hex digits. For example, 1.0f
        /// has bits 0x3f800000, giving "f32:3f800000". NaN and infinities are rejected.
        /// </summary>
        public static string Float32(float value) { Require(!float.IsNaN(value)&&!float.IsInfinity(value),ArenaCombatSourceError.NonfiniteValue); uint bits=BitConverter.ToUInt32(BitConverter.GetBytes(value),0); return "f32:"+bits.ToString("x8",CultureInfo.InvariantCulture); }
        /// <summary>
        /// Same idea for doubles with sixteen hex digits. For example, 1.0 gives
        /// "f64:3ff0000000000000".
        /// </summary>
        public static string Float64(double value) { Require(!double.IsNaN(value)&&!double.IsInfinity(value),ArenaCombatSourceError.NonfiniteValue); return "f64:"+((ulong)BitConverter.DoubleToInt64Bits(value)).ToString("x16",CultureInfo.InvariantCulture); }
        private static JObject Skill(Chart.SkillInfo r)=>new JObject{["SkillTable_Id"]=r.SkillTable_Id,["Skill_Id"]=r.Skill_Id,["Grade"]=r.Grade,["Limit"]=r.Limit,["Max_Level"]=r.Max_Level,["Consume_Mp"]=Float64(r.Consume_Mp),["Consume_Mp_Rate"]=Float64(r.Consume_Mp_Rate),["Skill_Property"]=EnumName(r.Skill_Property),["Skill_Type"]=EnumName(r.Skill_Type),["Skill_Target"]=EnumName(r.Skill_Target),["Skill_Coefficient_Type"]=EnumName(r.Skill_Coefficient_Type),["Condition_Type_1"]=EnumName(r.Condition_Type_1),["Condition_Type_2"]=EnumName(r.Condition_Type_2),["Passive_Stat_Type"]=EnumName(r.Passive_Stat_Type),["Skill_Coefficient_Value"]=Float64(r.Skill_Coefficient_Value),["Skill_Coefficient_Rate_Value"]=Float64(r.Skill_Coefficient_Rate_Value),["Attack_Observe_Distance"]=Float32(r.Attack_Observe_Distance),["Attack_Range"]=Float32(r.Attack_Range),["Attack_Count"]=r.Attack_Count,["Attack_Action_Count"]=r.Attack_Action_Count,["Duration_Time"]=Float32(r.Duration_Time),["Cool_Time"]=Float32(r.Cool_Time),["Next_Skill_Cool_Time"]=Float32(r.Next_Skill_Cool_Time),["Skill_Percent"]=Float32(r.Skill_Percent),["Skill_Percent_Rate"]=Float32(r.Skill_Percent_Rate),["Skill_Count_Stack"]=r.Skill_Count_Stack,["Limit_Skill"]=EnumName(r.Limit_Skill),["Limit_Skill_Value"]=Float64(r.Limit_Skill_Value)};
        private static JObject Pet(Chart.PetInfo r)=>new JObject{["Spirit_Id"]=r.Spirit_Id,["Passive_Skill"]=EnumName(r.Passive_Skill),["Max_Level"]=r.Max_Level,["Unlock_Passive_Skill_Value"]=Float64(r.Unlock_Passive_Skill_Value),["Passive_Skill_Increase_Value"]=Float64(r.Passive_Skill_Increase_Value)};
        /// <summary>
        /// Ids must be positive and distinct, and levels non-negative. A length mismatch or null
        /// array is RepairRequired, while too many entries is SizeLimit.
        /// </summary>
        private static void ValidateArrays(int[] ids,int[] levels,int max){Require(ids!=null && levels!=null && ids.Length==levels.Length,ArenaCombatSourceError.RepairRequired);Require(ids.Length<=max,ArenaCombatSourceError.SizeLimit);var seen=new HashSet<int>();for(int i=0;i<ids.Length;i++)Require(ids[i]>0 && seen.Add(ids[i]) && levels[i]>=0,ArenaCombatSourceError.RepairRequired);}
        /// <summary>
        /// Enum.GetName returns null for a value with no named member, so undefined values are
        /// rejected. The member named "Max" is rejected as well.
        /// </summary>
        private static string EnumName<T>(T value) where T:struct{var n=Enum.GetName(typeof(T),value);Require(n!=null&&n!="Max",ArenaCombatSourceError.RepairRequired);return n;}
        /// <summary>
        /// The default error is RepairRequired, so calls that pass no code report that error.
        /// </summary>
        private static void Require(bool condition, ArenaCombatSourceError error=ArenaCombatSourceError.RepairRequired){if(!condition)throw new CaptureException(error);}
        /// <summary>
        /// Carries the error code out of nested checks. Only TryBuild catches it, and any other
        /// exception type passes through.
        /// </summary>
        private sealed class CaptureException:Exception{public ArenaCombatSourceError Error{get;}public CaptureException(ArenaCombatSourceError error){Error=error;}}
    }
}
