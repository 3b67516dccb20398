/*
 * Loads and checks guild boss content, turns battle state into a display status, and validates the
 * bodies of server commands. TryResolve and TryResolveHud go through the settable Provider and
 * HudProvider delegates, whose defaults load bundled prefabs and refuse anything incomplete.
 * GuildBossStage.Parse yields three bosses in slot order, which ResolveBundled pairs with chart
 * rows and enemy prefabs. Parse, Payload and StartCommand all read fields through the
 * GuildBossWire readers, and each reader throws ArgumentException rather than returning a
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Crow;
using Firebase.Functions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Crow.Guild
{
  public static class GuildBossAssets
  {
    public const string MapResource = "Prefabs/Map/Map_GuildStage";
    public const string HudResource = "Prefabs/Battle/GuildBossBattleHUD";
    const string EnemyResourceRoot = "Prefabs/Character/Enemy/";
    /// <summary>
    /// Succeeds only when a parent transform is found, HudProvider yields an object with a
    /// GuildBossBattleHUD, and that component reports IsConfigured. The error is preset and cleared
    /// only on success, so a provider exception or a missing component both return false with that
    /// message and a null prefab.
    /// </summary>
    public static bool TryResolveHud(out GameObject prefab,out string error)
    {
      prefab=null;
      error=GuildLocalization.T("길드 전투 화면을 준비하지 못했습니다. 다시 접속해 주세요.");
      if(HudProvider==null||!GuildBossBattleHUD.TryFindParent(out Transform parent))return false;
      try
      {
        GameObject supplied=HudProvider();
        GuildBossBattleHUD hud=supplied==null?null:supplied.GetComponent<GuildBossBattleHUD>();
        if(hud==null||!hud.IsConfigured)return false;
        prefab=supplied;error=null;return true;
      }
      catch(Exception){return false;}
    }
    /// <summary>
    /// With no Provider the preset message is returned with false; otherwise the provider's own out
    /// values replace every default, including the error text.
    /// </summary>
    public static bool TryResolve(GuildBossStage stage,string generation,out GuildBossPreviewEncounter encounter,out GameObject map,out string error)
    { encounter=null;map=null;error=GuildLocalization.T("길드 보스 에셋을 불러오지 못했습니다.");return Provider!=null&&Provider(stage,generation,out encounter,out map,out error); }
    /// <summary>
    /// Every failed check throws InvalidOperationException, and the single catch moves its message
    /// into error and nulls both outputs, so no partly built encounter escapes.
    /// </summary>
    static bool ResolveBundled(GuildBossStage stage,string generation,out GuildBossPreviewEncounter encounter,out GameObject map,out string error)
    {
      encounter=null;map=null;error=null;
      try
      {
        if(!Application.isPlaying||!Singleton<DataManager>.HasInstance||!Singleton<StatusManager>.HasInstance||stage==null)
          throw new InvalidOperationException(GuildLocalization.T("전투 준비가 끝난 뒤 다시 시도해 주세요."));
        map=BundleManager.Load<GameObject>(MapResource);
        GuildBossMap mapRefs=map==null?null:map.GetComponent<GuildBossMap>();
        // The map must pass its own validation and hold no CharacterEnemy, inactive ones included,
        // since bosses are loaded below as separate prefabs.
        if(mapRefs==null||!mapRefs.TryValidate(out _)||map.GetComponentsInChildren<CharacterEnemy>(true).Length!=0)
          throw new InvalidOperationException(GuildLocalization.T("길드 보스 맵을 불러오지 못했습니다."));
        var preview=new GuildBossPreviewEnemy[3];
        for(int i=0;i<3;i++)
        {
          // Indexes 0–2 rely on Parse having produced exactly three bosses.
          GuildBossEnemy catalog=stage.Bosses[i];
          Chart.EnemyInfo info=Singleton<DataManager>.Instance.GetEnemyInfo(catalog.EnemyId);
          // Rejecting '/', '\\' and '.' keeps the load path a single name directly under
          // EnemyResourceRoot.
          if(info==null||info.Enemy_Type!=Chart.EnemyType.Boss||string.IsNullOrEmpty(info.Res_Name)||info.Res_Name.IndexOfAny(new[]{'/','\\','.'})>=0)
            throw new InvalidOperationException(GuildLocalization.T("보스 차트를 확인해 주세요."));
          GameObject prefab=BundleManager.Load<GameObject>(EnemyResourceRoot+info.Res_Name);
          if(prefab==null||prefab.GetComponent<CharacterEnemy>()==null)throw new InvalidOperationException(GuildLocalization.T("보스 프리팹이 없습니다."));
          new GuildBossHpLedger(catalog.BaseHp,double.Parse(catalog.BaseHp,CultureInfo.InvariantCulture)*Singleton<StatusManager>.Instance.BossHpDownPer);
          preview[i]=new GuildBossPreviewEnemy(catalog.EnemyId,catalog.BaseHp,catalog.Attack,prefab);
        }
        encounter=new GuildBossPreviewEncounter(stage.Stage,generation,120,preview);
        return true;
      }
      catch(Exception x){error=x.Message;encounter=null;map=null;return false;}
    }
    public delegate bool Resolve(GuildBossStage stage,string generation,out GuildBossPreviewEncounter encounter,out GameObject map,out string error);
    public static Resolve Provider {get;set;}=ResolveBundled;
    public static Func<GameObject> HudProvider {get;set;}=()=>BundleManager.Load<GameObject>(HudResource);
  }

  /// <summary>
  /// Immutable snapshot built only through Create.
  /// </summary>
  public sealed class GuildBossBattlePresentation
  {
    public string RunId{get;}public int Stage{get;}public double ElapsedSeconds{get;}public double RemainingSeconds{get;}public int DefeatedBosses{get;}
    public string TotalUnits{get;}public IReadOnlyList<string> BossUnits{get;}
    public bool Active=>!Finished;public bool Finished{get;}public GuildBossPreviewEndReason? EndReason{get;}
    public GuildBossBattlePresentationStatus Status{get;}
    public bool ResultSaved{get;}public bool CanRetry{get;}public bool CanReturn{get;}public bool CanAbort=>Active;
    GuildBossBattlePresentation(GuildBossPreviewProgress progress,GuildBossJournal journal,bool resultSaved,bool unconfirmed,bool retryAvailable,bool resultHeld)
    {
      RunId=progress.RunId;Stage=progress.Stage;ElapsedSeconds=progress.ElapsedSeconds;RemainingSeconds=progress.RemainingSeconds;DefeatedBosses=progress.DefeatedBosses;TotalUnits=progress.ContributionUnits;BossUnits=Array.AsReadOnly(progress.BossContributions.ToArray());
      Finished=progress.IsFinished;
      var frozen=journal?.Frozen;
      // EndReason stays null unless the frozen result holds a string that Enum.TryParse accepts.
      if(frozen!=null&&frozen.TryGetValue("endReason",out object rawReason)&&Enum.TryParse(rawReason as string,out GuildBossPreviewEndReason reason))EndReason=reason;
      ResultSaved=frozen!=null&&resultSaved;
      // Accepted when the session is already submitted, or the terminal reply has ok true and
      // either carries no session object or one in state submitted.
      bool journalAccepted=journal!=null&&(journal.Session.State=="submitted"||(journal.Terminal!=null&&(bool?)journal.Terminal["ok"]==true&&(!(journal.Terminal["session"] is JObject returnedSession)||(string)returnedSession["state"]=="submitted")));
      // Checks run in order: unfinished, no journal, unsaved, accepted, terminal, recovery-only,
      // unconfirmed, and SubmissionPending last.
      Status=!Finished?GuildBossBattlePresentationStatus.Active:journal==null?GuildBossBattlePresentationStatus.SubmissionPending:!ResultSaved?GuildBossBattlePresentationStatus.ResultNotSaved:journalAccepted?GuildBossBattlePresentationStatus.Confirmed:journal.IsTerminal?GuildBossBattlePresentationStatus.Rejected:journal.RecoveryOnly?GuildBossBattlePresentationStatus.RecoveryRequired:unconfirmed?GuildBossBattlePresentationStatus.SubmissionUnconfirmed:GuildBossBattlePresentationStatus.SubmissionPending;
      // Return needs a saved result, or no journal while the caller still holds the result.
      CanReturn=Finished&&(ResultSaved||(journal==null&&resultHeld));
      // A terminal journal blocks retry, so Rejected runs can't retry.
      CanRetry=Finished&&frozen!=null&&journal!=null&&!journal.IsTerminal&&retryAvailable;
    }
    /// <summary>
    /// Run id is matched against acceptedRunId when given, else the journal's session id; stage is
    /// matched against the journal's stage, else acceptedStage. With no journal and a null
    /// acceptedStage the stage test fails and null is returned.
    /// </summary>
    public static GuildBossBattlePresentation Create(GuildBossPreviewProgress progress,GuildBossJournal journal,bool resultSaved,bool unconfirmed,bool retryAvailable,string acceptedRunId=null,int? acceptedStage=null,bool resultHeld=false)
    { return progress!=null&&(journal!=null||acceptedRunId!=null)&&progress.RunId==(acceptedRunId??journal.Session.SessionId)&&progress.Stage==(journal!=null?journal.Session.Stage.Stage:acceptedStage)?new GuildBossBattlePresentation(progress,journal,resultSaved,unconfirmed,retryAvailable,resultHeld):null; }
  }

  public static class GuildBossWire
  {
    /// <summary>
    /// The 30 low bits are set; Parse also caps stage at 30.
    /// </summary>
    public const int MaskMax=(1<<30)-1;
    public static bool IsCommand(string endpoint){return endpoint=="startGuildBossBattle"||endpoint=="submitGuildBossBattle"||endpoint=="claimGuildBossRewards";}
    /// <summary>
    /// Accepts only JSON integer tokens within [min, max], so the string "5" throws; the default
    /// max is 2^53−1, the largest integer a double holds exactly.
    /// </summary>
    public static long Number(JToken token,long max=9007199254740991,long min=0){long v;if(token==null||token.Type!=JTokenType.Integer||!long.TryParse(token.ToString(),out v)||v<min||v>max)throw new ArgumentException("Invalid boss integer");return v;}
    public static string Text(JToken token,int max=128){if(token==null||token.Type!=JTokenType.String||string.IsNullOrEmpty((string)token)||((string)token).Length>max)throw new ArgumentException("Invalid boss text");return (string)token;}
    public static string Hash(JToken token){string h=Text(token,64);if(!GuildEconomyRules.Hash(h))throw new ArgumentException("Invalid hash");return h;}
    /// <summary>
    /// Must be exactly yyyyMMdd in the invariant culture and fall on a Monday.
    /// </summary>
    public static string Week(JToken token){string v=Text(token,8);DateTime d;if(!DateTime.TryParseExact(v,"yyyyMMdd",CultureInfo.InvariantCulture,DateTimeStyles.None,out d)||d.DayOfWeek!=DayOfWeek.Monday)throw new ArgumentException("Invalid week");return v;}
    /// <summary>
    /// Digits only, up to 32 chars, with no leading zero: "0" passes unless positive, while "007"
    /// and "-1" throw.
    /// </summary>
    public static string Units(JToken token,bool positive=false){string v=Text(token,32);if(v.Any(c=>c<'0'||c>'9')||(v.Length>1&&v[0]=='0')||(positive&&v=="0"))throw new ArgumentException("Invalid exact units");return v;}
    public static bool Bool(JToken token){if(token==null||token.Type!=JTokenType.Boolean)throw new ArgumentException("Invalid boolean");return (bool)token;}
    /// <summary>
    /// Object keys are reordered ordinally at every depth, array order is kept, and primitives are
    /// cloned, so the input is left untouched.
    /// </summary>
    public static JToken Canonical(JToken token)
    {
      var o=token as JObject;if(o!=null)return new JObject(o.Properties().OrderBy(x=>x.Name,StringComparer.Ordinal).Select(x=>new JProperty(x.Name,Canonical(x.Value))));
      var a=token as JArray;return a==null?token.DeepClone():new JArray(a.Select(Canonical));
    }
    /// <summary>
    /// SHA-256 of the compact canonical JSON in UTF-8, as 64 lowercase hex chars, so bodies that
    /// differ only in key order hash the same.
    /// </summary>
    public static string ContentHash(JObject body)
    {using(var hash=SHA256.Create())return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Canonical(body).ToString(Formatting.None)))).Replace("-","").ToLowerInvariant();}
    public static Dictionary<string,object> Payload(string endpoint,JObject body)
    {
      var result=new Dictionary<string,object>();
      // Only a boolean true counts as a ticket; a body with localTicket false has three keys but
      // is held to two, so it reaches the final throw.
      bool ticket=body["localTicket"]!=null&&body["localTicket"].Type==JTokenType.Boolean&&(bool)body["localTicket"];
      if(endpoint=="startGuildBossBattle"&&body.Count==(ticket?3:2)){result["weekId"]=Week(body["weekId"]);result["catalogGeneration"]=Hash(body["catalogGeneration"]);if(ticket)result["localTicket"]=true;}
      else if(endpoint=="claimGuildBossRewards"&&body.Count==2){result["weekId"]=Week(body["weekId"]);result["stageMask"]=Number(body["stageMask"],MaskMax,1);}
      else if(endpoint=="submitGuildBossBattle"&&body.Count==6)
      {
        result["weekId"]=Week(body["weekId"]);result["sessionId"]=Text(body["sessionId"]);string reason=Text(body["endReason"]);if(reason!="Cleared"&&reason!="TimedOut"&&reason!="Defeated"&&reason!="Aborted")throw new ArgumentException("Invalid terminal");result["endReason"]=reason;result["elapsedMs"]=Number(body["elapsedMs"],120000,0);
        // BigInteger keeps sums exact beyond long range: contributions "10","20","30" require
        // damageUnits "60".
        var array=body["bossContributions"] as JArray;if(array==null||array.Count!=3)throw new ArgumentException("Invalid contributions");var values=array.Select(x=>Units(x)).ToArray();result["bossContributions"]=values;var total=Units(body["damageUnits"]);if(values.Aggregate(BigInteger.Zero,(s,x)=>s+BigInteger.Parse(x))!=BigInteger.Parse(total))throw new ArgumentException("Contribution sum");result["damageUnits"]=total;
      }
      else throw new ArgumentException("Invalid boss command");
      return result;
    }
    public static GuildCommandLedger.Command StartCommand(JObject value)
    {
      if(Number(value["contractVersion"],1,1)!=1)throw new ArgumentException();string id=Text(value["commandId"],64);if(id.Length<8||id.Any(c=>!char.IsLetterOrDigit(c)&&c!='_'&&c!='-'))throw new ArgumentException();
      // Building the payload with StartBody keeps only the start fields, so other keys in value
      // don't break Payload's exact key count.
      return new GuildCommandLedger.Command{Endpoint="startGuildBossBattle",CommandId=id,CommandSeq=Number(value["commandSeq"],9007199254740991,1),ExpectedEpoch=Number(value["expectedMembershipEpoch"]),Payload=Payload("startGuildBossBattle",StartBody(value))};
    }
    static JObject StartBody(JObject value){var payload=new JObject{["weekId"]=value["weekId"],["catalogGeneration"]=value["catalogGeneration"]};if(value["localTicket"]!=null)payload["localTicket"]=value["localTicket"];return payload;}
  }

  public sealed class GuildBossStage
  {
    public int Stage{get;private set;}public string TotalBaseHp{get;private set;}public string Threshold{get;private set;}public long GuildMTL{get;private set;}public IReadOnlyList<GuildBossEnemy> Bosses{get;private set;}
    /// <summary>
    /// Throws ArgumentException on any out-of-range field, a slot out of order, an enemy id other
    /// than its slot's fixed one, or a total that differs from the sum of the bosses, e.g. baseHp
    /// "100","200","300" require totalBaseHp "600".
    /// </summary>
    public static GuildBossStage Parse(JObject value)
    {
      if(value==null)throw new ArgumentException();
      var result=new GuildBossStage{Stage=(int)GuildBossWire.Number(value["stage"],30,1),TotalBaseHp=GuildBossWire.Units(value["totalBaseHp"],true),Threshold=GuildBossWire.Units(value["thresholdUnits"],true),GuildMTL=GuildBossWire.Number(value["guildMTL"],1000000,1)};
      var bosses=value["bosses"] as JArray;if(bosses==null||bosses.Count!=3)throw new ArgumentException();
      var ids=new[]{201001,201005,201015};var actual=new GuildBossEnemy[3];BigInteger total=0;
      for(int i=0;i<3;i++){var b=bosses[i];if(GuildBossWire.Number(b["slot"],3,1)!=i+1||GuildBossWire.Number(b["enemyId"])!=ids[i])throw new ArgumentException();var hp=GuildBossWire.Units(b["baseHp"],true);total+=BigInteger.Parse(hp);actual[i]=new GuildBossEnemy(ids[i],hp,GuildBossWire.Number(b["attackDamage"],1000000000,1));}
      if(total!=BigInteger.Parse(result.TotalBaseHp))throw new ArgumentException();result.Bosses=Array.AsReadOnly(actual);return result;
    }
  }
  public sealed class GuildBossEnemy{public int EnemyId{get;}public string BaseHp{get;}public double Attack{get;}public GuildBossEnemy(int enemyId,string hp,double attack){EnemyId=enemyId;BaseHp=hp;Attack=attack;}}
}
