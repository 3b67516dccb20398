/*
 * Checks a player's stat-growth levels against growth chart rows and possession chart rows, then
 * packs them into a JSON source envelope held by an immutable snapshot. TryBuild runs a chain of
 * Require checks, and the first one that fails throws a private SourceException. Its error code
 * becomes the out error with a false return, and the snapshot stays null. Growth rows are matched
 * against a dictionary built from the parallel Id/Level arrays, and their passive skills are
 * collected into a set. Only possession rows naming one of those skills are kept, and each skill
 * must appear in at least one kept row. The finished envelope is size-checked before the snapshot
 * is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Crow.Arena {
/// <summary>
/// MaxRows caps the growth arrays and also the chartGeneration string length. MaxSourceRows caps
/// the raw possession input, but the possession rows that are kept must still fit in MaxRows.
/// </summary>
public static class ArenaStatGrowSourceBuilder { public const string SourceRulesVersion="arena-stat-grow-source-v1"; public const int MaxRows=256; public const int MaxSourceRows=4096; public const int MaxJsonBytes=262144;
 /// <summary>
 /// Checks run in a fixed order: identity, then missing inputs, then array shape, then sizes, then
 /// row matching. uid rejects control characters, DEL and any of . # $ [ ] /. Each growth row must
 /// name a stored Id exactly once, and its stored level must not exceed Max_Stat_Level_Count. For
 /// example, Id [1,2] with Level [3,0] passes with a maximum of 5 but fails with 2. Name runs
 /// before the finite check, so an unnamed skill reports RepairRequired first.
 /// </summary>
 public static bool TryBuild(string uid,int generation,string chartGeneration,User.GrowthLevelData growth,IReadOnlyList<Chart.GrowthLevelInfo> growthRows,IReadOnlyList<Chart.PossesionListInfo> possessionRows,out ArenaStatGrowSourceSnapshot snapshot,out ArenaCombatSourceError error){snapshot=null;error=ArenaCombatSourceError.None;try{Require(!string.IsNullOrWhiteSpace(uid)&&uid.Length<=128&&!uid.Any(c=>c<' '||c==127||".#$[]/".IndexOf(c)>=0)&&generation>0&&!string.IsNullOrWhiteSpace(chartGeneration)&&chartGeneration.Length<=MaxRows&&!chartGeneration.Any(c=>c<=' '||c==127),ArenaCombatSourceError.InvalidIdentity);Require(growth!=null&&growthRows!=null&&possessionRows!=null,ArenaCombatSourceError.NotReady);Require(growth.Id!=null&&growth.Level!=null&&growth.Id.Length==growth.Level.Length,ArenaCombatSourceError.RepairRequired);Require(growth.Id.Length<=MaxRows&&growthRows.Count<=MaxRows&&possessionRows.Count<=MaxSourceRows,ArenaCombatSourceError.SizeLimit);Require(growth.Id.Length==growthRows.Count,ArenaCombatSourceError.RepairRequired);var levels=new Dictionary<int,int>();for(int i=0;i<growth.Id.Length;i++){Require(growth.Id[i]>0&&growth.Level[i]>=0&&!levels.ContainsKey(growth.Id[i]),ArenaCombatSourceError.RepairRequired);levels.Add(growth.Id[i],growth.Level[i]);}var growth_ids=new HashSet<int>();var skills=new HashSet<Chart.Stat>();var growthJson=new JArray();foreach(var row in growthRows){Require(row!=null&&growth_ids.Add(row.StatGrow_Id)&&levels.ContainsKey(row.StatGrow_Id)&&row.Max_Stat_Level_Count>=0&&levels[row.StatGrow_Id]<=row.Max_Stat_Level_Count,ArenaCombatSourceError.RepairRequired);var skill=Name(row.Passive_Skill);skills.Add(row.Passive_Skill);Require(!float.IsNaN(row.Increase_Per_Traning)&&!float.IsInfinity(row.Increase_Per_Traning),ArenaCombatSourceError.NonfiniteValue);growthJson.Add(new JObject{{"StatGrow_Id",row.StatGrow_Id},{"Passive_Skill",skill},{"Increase_Per_Traning",ArenaCombatSourceBuilder.Float32(row.Increase_Per_Traning)},{"Max_Stat_Level_Count",row.Max_Stat_Level_Count}});}
 // growth_ids is cleared and reused to catch duplicate possession ids. Rows for skills outside the
 // set are skipped before any id or round check, so only kept rows need a positive unique id and a
 // Data_Round from 0 to 15. A null row fails whatever its skill.
 var possessionJson=new JArray();var skill_rounds=new HashSet<Chart.Stat>();growth_ids.Clear();foreach(var row in possessionRows){Require(row!=null,ArenaCombatSourceError.RepairRequired);if(!skills.Contains(row.PossesionList))continue;Require(row.PossesionList_Id>0&&growth_ids.Add(row.PossesionList_Id)&&row.Data_Round>=0&&row.Data_Round<=15,ArenaCombatSourceError.RepairRequired);skill_rounds.Add(row.PossesionList);possessionJson.Add(new JObject{{"PossesionList_Id",row.PossesionList_Id},{"PossesionList",Name(row.PossesionList)},{"Data_Round",row.Data_Round}});}
 // Kept rows only name skills from the set, so SetEquals fails only when some growth skill has no
 // possession row. The envelope is always marked neither compiled nor combat-ready.
 Require(possessionJson.Count<=MaxRows,ArenaCombatSourceError.SizeLimit);Require(skill_rounds.SetEquals(skills),ArenaCombatSourceError.RepairRequired);var source=new JObject{{"schemaVersion",1},{"projectId",ArenaEnvironment.ProjectId},{"uid",uid},{"accountDataGeneration",generation},{"chartGeneration",chartGeneration},{"sourceRulesVersion",SourceRulesVersion},{"compiled",false},{"combatReady",false},{"data",new JObject{{"GrowthLevelData",new JObject{{"Id",new JArray(growth.Id)},{"Level",new JArray(growth.Level)}}}}},{"charts",new JObject{{"growth",growthJson},{"possession",possessionJson}}}};Require(ArenaProgressSourceBuilder.IsEnvelopeWithinLimits(source,MaxJsonBytes),ArenaCombatSourceError.SizeLimit);snapshot=new ArenaStatGrowSourceSnapshot(source);return true;}catch(SourceException e){error=e.Error;return false;}}
 /// <summary>
 /// Rejects values with no enum name and the member named "Max", which cannot appear as a real
 /// skill.
 /// </summary>
 static string Name(Chart.Stat value){var s=Enum.GetName(typeof(Chart.Stat),value);Require(s!=null&&s!="Max",ArenaCombatSourceError.RepairRequired);return s;}
 /// <summary>
 /// With no code given, a failed check reports RepairRequired.
 /// </summary>
 static void Require(bool condition,ArenaCombatSourceError error=ArenaCombatSourceError.RepairRequired){if(!condition)throw new SourceException(error);}
 sealed class SourceException:Exception{public ArenaCombatSourceError Error{get;}public SourceException(ArenaCombatSourceError error){Error=error;}}
}
/// <summary>
/// Stores compact JSON text. ToJson parses a fresh JObject on each call, so editing the result
/// never changes the snapshot.
/// </summary>
public sealed class ArenaStatGrowSourceSnapshot { readonly string json; public string Uid{get;} public int AccountDataGeneration{get;} public string ChartGeneration{get;} public bool Compiled=>false; public bool CombatReady=>false;
 /// <summary>
 /// The identity properties are read back from the envelope that TryBuild has already validated.
 /// </summary>
 internal ArenaStatGrowSourceSnapshot(JObject value){json=value.ToString(Newtonsoft.Json.Formatting.None);Uid=(string)value["uid"];AccountDataGeneration=(int)value["accountDataGeneration"];ChartGeneration=(string)value["chartGeneration"];}
 public JObject ToJson()=>JObject.Parse(json);public string ToJsonString()=>json;
}}
