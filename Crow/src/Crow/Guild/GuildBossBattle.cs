/*
 * Holds the scene map for a guild boss battle and the read-only records that describe a preview
 * encounter, its bosses, a finished run and a run in progress. GuildBossMap checks that its
 * background, its player start and exactly three boss spawn points sit inside its own hierarchy.
 * Each of those positions must be finite and inside the background bounds, and no two spawn points
 * may overlap. The encounter and result records clone the arrays they receive before wrapping them
 * read-only, so later writes by the caller do not show through. The progress record wraps its
 * array without copying.
 */
using UnityEngine;
namespace Crow.Guild
{
[DisallowMultipleComponent]
public sealed class GuildBossMap : MonoBehaviour
{
 /// <summary>
 /// TryValidate rejects any length for BossSpawnPoints other than three, so the default array of
 /// three empty slots fails until each slot is assigned.
 /// </summary>
 public Background Background; public Transform[] BossSpawnPoints=new Transform[3];
 /// <summary>
 /// Stops at the first failed check and reports it through a localized message. The order is
 /// background and player start, then the spawn count, then each spawn point. Positions go through
 /// BattlePlane.ToPlane before the bounds test.
 /// </summary>
 public bool TryValidate(out string error)
 {
  if(Background==null||!Background.transform.IsChildOf(transform)||Background.playerStartPosition==null||!Background.playerStartPosition.IsChildOf(transform)||!IsFinite(Background.playerStartPosition.position)||!Background.bound.Contains(BattlePlane.ToPlane(Background.playerStartPosition.position))){error=GuildLocalization.T("길드 보스 맵의 배경 또는 플레이어 시작 위치가 없습니다.");return false;}
  if(BossSpawnPoints==null||BossSpawnPoints.Length!=3){error=GuildLocalization.T("길드 보스 시작 위치는 정확히 3개여야 합니다.");return false;}
  // Two points overlap if they are the same transform or their squared distance is below 0.01,
  // meaning closer than 0.1 units. For example, points 0.05 apart give 0.0025 and fail. Each point
  // is compared only with earlier ones, so every pair is checked once.
  for(int i=0;i<BossSpawnPoints.Length;i++){var point=BossSpawnPoints[i];if(point==null||!point.IsChildOf(transform)||!IsFinite(point.position)||!Background.bound.Contains(BattlePlane.ToPlane(point.position))){error=GuildLocalization.T("길드 보스 시작 위치가 맵 범위 밖에 있습니다.");return false;}for(int j=0;j<i;j++)if(point==BossSpawnPoints[j]||(point.position-BossSpawnPoints[j].position).sqrMagnitude<0.01f){error=GuildLocalization.T("길드 보스 시작 위치가 겹쳐 있습니다.");return false;}}
  error=null;return true;
 }
 /// <summary>
 /// Rejects NaN and both infinities on every axis before any position reaches the bounds or
 /// distance tests.
 /// </summary>
 static bool IsFinite(Vector3 value)=>!float.IsNaN(value.x)&&!float.IsInfinity(value.x)&&!float.IsNaN(value.y)&&!float.IsInfinity(value.y)&&!float.IsNaN(value.z)&&!float.IsInfinity(value.z);
}
public sealed class GuildBossPreviewEncounter
{
 public int Stage{get;}
 public string CatalogGeneration{get;}
 public int DurationSeconds{get;}
 public System.Collections.Generic.IReadOnlyList<GuildBossPreviewEnemy> Bosses{get;}
 public GuildBossPreviewEncounter(int stage,string catalogGeneration,int durationSeconds,GuildBossPreviewEnemy[] bosses)
 {
  Stage=stage;
  CatalogGeneration=catalogGeneration;
  DurationSeconds=durationSeconds;
  // A null array stays null. Otherwise the clone keeps later writes to the caller's array out of
  // Bosses.
  Bosses=bosses==null?null:System.Array.AsReadOnly((GuildBossPreviewEnemy[])bosses.Clone());
 }
}
public sealed class GuildBossPreviewEnemy
{
 public int EnemyId{get;}
 public string BaseHp{get;}
 public double Attack{get;}
 public GameObject Prefab{get;}
 public GuildBossPreviewEnemy(int enemyId,string baseHp,double attack,GameObject prefab)
 {
  EnemyId=enemyId;
  BaseHp=baseHp;
  Attack=attack;
  Prefab=prefab;
 }
}
public sealed class GuildBossPreviewResult
{
 public string RunId{get;}
 public int Stage{get;}
 public string CatalogGeneration{get;}
 public GuildBossPreviewEndReason Reason{get;}
 public string ContributionUnits{get;}
 public System.Collections.Generic.IReadOnlyList<string> BossContributions{get;}
 public double ElapsedSeconds{get;}
 internal GuildBossPreviewResult(string runId,int stage,string generation,GuildBossPreviewEndReason reason,string contribution,string[] bosses,double elapsed)
 {
  // Clones bosses before wrapping them. Unlike the encounter, a null array is not allowed here,
  // because Clone is called on it directly.
  RunId=runId;Stage=stage;CatalogGeneration=generation;Reason=reason;ContributionUnits=contribution;BossContributions=System.Array.AsReadOnly((string[])bosses.Clone());ElapsedSeconds=elapsed;
 }
}
public sealed class GuildBossPreviewProgress
{
 public string RunId{get;}
 public int Stage{get;}
 public double ElapsedSeconds{get;}
 public double RemainingSeconds{get;}
 public string ContributionUnits{get;}
 public int DefeatedBosses{get;}
 public System.Collections.Generic.IReadOnlyList<string> BossContributions{get;}
 public bool IsFinished{get;}
 internal GuildBossPreviewProgress(string runId,int stage,double elapsed,double remaining,string contribution,int defeated,string[] bosses,bool finished)
 {
  // Wraps the given array without cloning it, so anyone holding that array can still change what
  // BossContributions shows.
  RunId=runId;Stage=stage;ElapsedSeconds=elapsed;RemainingSeconds=remaining;ContributionUnits=contribution;DefeatedBosses=defeated;BossContributions=System.Array.AsReadOnly(bosses);IsFinished=finished;
 }
}
}
