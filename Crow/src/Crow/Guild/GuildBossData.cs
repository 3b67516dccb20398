/*
 * Parses and checks the server's guild boss data: a fixed-budget catalog of thirty stages, a
 * battle session, the account snapshot with tickets and reward rights, and a reward mail. Parsing
 * either throws or returns null on any mismatch, so callers get a fully checked object or nothing.
 * GuildBossJournal keeps one session's local state in PlayerPrefs. Freeze pins the submit payload
 * once the session accepts it, and Complete records the server result. Save, Load and Quarantine
 * move the journal between storage keys scoped by user and an optional storage generation.
 */
using System.Linq;
namespace Crow.Guild
{
public sealed class GuildBossCatalog
{
 public string Generation{get;private set;} public System.Collections.Generic.IReadOnlyList<GuildBossStage> Stages{get;private set;}
 public static GuildBossCatalog Parse(Newtonsoft.Json.Linq.JObject value)
 {
  // Accepts only a catalog of at most 131072 characters whose fixed policy fields equal these
  // exact constants. Those fields cover battle and session length, tickets, attempt caps and the
  // map resource. Any difference throws.
  if(value==null||value.ToString(Newtonsoft.Json.Formatting.None).Length>131072||(string)value["scope"]!="live-server"||(string)value["projectId"]!="your-firebase-project-id"||(int?)value["schemaVersion"]!=2||value["activationAllowed"]!=null||(string)value["numericPolicy"]!="guild-boss-hp-floor-v1"||(int?)value["maxDigits"]!=32||(int?)value["battleMs"]!=120000||(int?)value["minSubmitMs"]!=0||(int?)value["sessionTtlMs"]!=150000||(int?)value["dailyTickets"]!=2||(int?)value["ticketCap"]!=4||(int?)value["maxDayAttempts"]!=4||(int?)value["maxWeekAttempts"]!=16||(string)value["mapResource"]!="Map_GuildStage")throw new System.ArgumentException("Unsupported boss catalog");
  // The Hash call on sourcePreviewGeneration only checks its format, and the result is discarded.
  GuildBossWire.Hash(value["sourcePreviewGeneration"]);var generation=GuildBossWire.Hash(value["generation"]);
  // The catalog's generation must equal GuildBossWire.ContentHash of a copy with generation
  // removed. The stored value therefore covers every other field.
  var unsigned=(Newtonsoft.Json.Linq.JObject)value.DeepClone();unsigned.Remove("generation");if(GuildBossWire.ContentHash(unsigned)!=generation)throw new System.ArgumentException("Boss catalog hash");
  var stages=value["stages"]as Newtonsoft.Json.Linq.JArray;if(stages==null||stages.Count!=30)throw new System.ArgumentException();
  var parsed=new GuildBossStage[30];var previous=System.Numerics.BigInteger.Zero;long guild=0;
  // Stages must run 1 to 30 in order, with cumulative thresholds: each threshold equals the
  // previous one plus four times that stage's total base HP. For example, totals of 100 and 250
  // for stages 1 and 2 require thresholds of 400 and 1400. Guild rewards are summed along the way.
  for(int i=0;i<30;i++){var stage=parsed[i]=GuildBossStage.Parse(stages[i]as Newtonsoft.Json.Linq.JObject);if(stage.Stage!=i+1||System.Numerics.BigInteger.Parse(stage.Threshold)!=previous+4*System.Numerics.BigInteger.Parse(stage.TotalBaseHp))throw new System.ArgumentException();previous=System.Numerics.BigInteger.Parse(stage.Threshold);guild+=stage.GuildMTL;}
  var maxAttempt=System.Numerics.BigInteger.Parse(GuildBossWire.Units(value["maxAttemptDamage"],true));
  // Budgets are tied to stage 30. One attempt may deal at most stage 30's total base HP, a day
  // four attempts' worth and a week sixteen, matching maxDayAttempts and maxWeekAttempts above.
  // The summed stage rewards must equal maxWeekReward and also exactly 2450.
  if(maxAttempt!=System.Numerics.BigInteger.Parse(parsed[29].TotalBaseHp)||System.Numerics.BigInteger.Parse(GuildBossWire.Units(value["maxDayDamage"],false))!=maxAttempt*4||System.Numerics.BigInteger.Parse(GuildBossWire.Units(value["maxWeekDamage"],false))!=maxAttempt*16||guild!=GuildBossWire.Number(value["maxWeekReward"],9007199254740991,0)||guild!=2450)throw new System.ArgumentException("Boss budgets");
  return new GuildBossCatalog{Generation=generation,Stages=System.Array.AsReadOnly(parsed)};
 }
}
public sealed class GuildBossSession
{
 public string SessionId,WeekId,GuildId,CatalogGeneration,State;public long MembershipEpoch,StartedAt,BattleEndsAt,ExpiresAt;
 public GuildBossStage Stage;public GuildCommandLedger.Command StartCommand;public Newtonsoft.Json.Linq.JObject Raw{get;private set;}
 public static GuildBossSession Parse(Newtonsoft.Json.Linq.JObject value)
 {
  if(value==null)throw new System.ArgumentException();
  // GuildBossWire validates every field while the object is built. Raw keeps a deep copy so that
  // Serialize can write back exactly what the server sent.
  var s=new GuildBossSession{SessionId=GuildBossWire.Text(value["sessionId"],128),WeekId=GuildBossWire.Week(value["weekId"]),GuildId=GuildBossWire.Text(value["guildId"],128),CatalogGeneration=GuildBossWire.Hash(value["catalogGeneration"]),MembershipEpoch=GuildBossWire.Number(value["membershipEpoch"],9007199254740991,1),StartedAt=GuildBossWire.Number(value["startedAt"],9007199254740991,1),BattleEndsAt=GuildBossWire.Number(value["battleEndsAt"],9007199254740991,1),ExpiresAt=GuildBossWire.Number(value["expiresAt"],9007199254740991,1),State=GuildBossWire.Text(value["state"],128),Stage=GuildBossStage.Parse(value["stage"]as Newtonsoft.Json.Linq.JObject),StartCommand=GuildBossWire.StartCommand(value["startCommand"]as Newtonsoft.Json.Linq.JObject),Raw=(Newtonsoft.Json.Linq.JObject)value.DeepClone()};
  GuildBossWire.Hash(value["sourceSnapshotHash"]);
  // Ties timing and identity together. The battle must end exactly 120000 ms after the start and
  // the session expire at 150000 ms, matching the catalog's battleMs and sessionTtlMs.
  // submitNotBefore must equal the start, and the state must be one of three known values. The
  // start command must carry the same week, catalog generation and membership epoch.
  if(s.BattleEndsAt-s.StartedAt!=120000||s.ExpiresAt-s.StartedAt!=150000||GuildBossWire.Number(value["submitNotBefore"],9007199254740991,0)!=s.StartedAt||(s.State!="started"&&s.State!="submitted"&&s.State!="expired")||(string)s.StartCommand.Payload["weekId"]!=s.WeekId||(string)s.StartCommand.Payload["catalogGeneration"]!=s.CatalogGeneration||s.StartCommand.ExpectedEpoch!=s.MembershipEpoch)throw new System.ArgumentException("Invalid session binding");
  return s;
 }
 /// <summary>
 /// Never throws: any parse or validation exception while checking a submit payload turns into
 /// false.
 /// </summary>
 public bool Accepts(System.Collections.Generic.Dictionary<string,object> payload)
 {
  try{var value=Newtonsoft.Json.Linq.JObject.FromObject(payload);GuildBossWire.Payload("submitGuildBossBattle",value);if((string)value["sessionId"]!=SessionId||(string)value["weekId"]!=WeekId)return false;
   // Each of the three boss contributions may equal but not exceed that boss's base HP.
   for(int i=0;i<3;i++)if(System.Numerics.BigInteger.Parse((string)value["bossContributions"][i])>System.Numerics.BigInteger.Parse(Stage.Bosses[i].BaseHp))return false;
   // A Cleared end reason requires damageUnits to equal the stage's total base HP exactly. Other
   // end reasons skip this check.
   return (string)value["endReason"]!="Cleared"||(string)value["damageUnits"]==Stage.TotalBaseHp;}catch(System.Exception){return false;}
 }
}
/// <summary>
/// ClaimableMask is the earned bits that are not yet claimed. For example, earned 0b0111 and
/// claimed 0b0101 give 0b0010.
/// </summary>
public sealed class GuildBossRewardRight{public string WeekId,CatalogGeneration;public int EarnedMask,ClaimedMask;public long ClaimableGuildMTL;public int ClaimableMask=>EarnedMask&~ClaimedMask;}
public sealed class GuildBossSnapshot
{
 public bool Enabled;public long ServerNow,LastCommandSeq,MembershipEpoch,GuildMTL;public string ServerDay,ServerWeek,GuildId,TotalDamageUnits,NextCursor;
 public int Tickets,AttemptsToday,AttemptsWeek,ClearedStage;public GuildBossCatalog Catalog;public GuildBossSession Session;public System.Collections.Generic.IReadOnlyList<GuildBossRewardRight> Rewards;
 /// <summary>
 /// Returns null instead of throwing on any failure, including a contract version other than 1 or
 /// ok not being true. Ticket balance and daily attempts are capped at 4 and weekly attempts at 16,
 /// the same numbers the catalog fixes.
 /// </summary>
 public static GuildBossSnapshot Parse(Newtonsoft.Json.Linq.JObject value)
 {
  try{if((int?)value?["contractVersion"]!=1||(bool?)value["ok"]!=true)return null;
   var snapshot=new GuildBossSnapshot{Enabled=GuildBossWire.Bool(value["enabled"]),ServerNow=GuildBossWire.Number(value["serverNow"],9007199254740991,1),LastCommandSeq=GuildBossWire.Number(value["lastCommandSeq"],9007199254740991,0),MembershipEpoch=GuildBossWire.Number(value["membershipEpoch"],9007199254740991,0),ServerDay=GuildBossWire.Text(value["serverDay"],8),ServerWeek=GuildBossWire.Week(value["serverWeek"]),Tickets=(int)GuildBossWire.Number(value["tickets"]?["balance"],4,0),AttemptsToday=(int)GuildBossWire.Number(value["tickets"]?["attemptsToday"],4,0),AttemptsWeek=(int)GuildBossWire.Number(value["tickets"]?["attemptsWeek"],16,0),GuildMTL=GuildBossWire.Number(value["wallet"]?["guildMTL"],9007199254740991,0)};
   if(!GuildEconomyRules.ValidDay(snapshot.ServerDay))return null;
   // Catalog, session and guild are optional and stay unset when absent or not objects. When
   // present, any parse error in them is caught and discards the whole snapshot.
   if(value["catalog"]is Newtonsoft.Json.Linq.JObject c)snapshot.Catalog=GuildBossCatalog.Parse(c);if(value["session"]is Newtonsoft.Json.Linq.JObject s)snapshot.Session=GuildBossSession.Parse(s);
   if(value["guild"]is Newtonsoft.Json.Linq.JObject g){snapshot.GuildId=GuildBossWire.Text(g["guildId"],128);snapshot.TotalDamageUnits=GuildBossWire.Units(g["totalDamageUnits"],false);snapshot.ClearedStage=(int)GuildBossWire.Number(g["clearedStage"],30,0);}
   if(!(value["rewards"]is Newtonsoft.Json.Linq.JArray rewardsJson)||rewardsJson.Count>32)return null;var rewardList=new System.Collections.Generic.List<GuildBossRewardRight>();
   // Each right may have claimed bits only within its earned bits, and no week may repeat. Either
   // violation discards the whole snapshot rather than just that entry.
   foreach(Newtonsoft.Json.Linq.JToken json in rewardsJson){var right=new GuildBossRewardRight{WeekId=GuildBossWire.Week(json["weekId"]),CatalogGeneration=GuildBossWire.Hash(json["catalogGeneration"]),EarnedMask=(int)GuildBossWire.Number(json["earnedMask"],0x3fffffff,0),ClaimedMask=(int)GuildBossWire.Number(json["claimedMask"],0x3fffffff,0),ClaimableGuildMTL=GuildBossWire.Number(json["claimableGuildMTL"],2450,0)};if((right.ClaimedMask&~right.EarnedMask)!=0||rewardList.Any(x=>x.WeekId==right.WeekId))return null;rewardList.Add(right);}
   // nextCursor is read only when it is a string; any other type leaves it null.
   snapshot.Rewards=rewardList.AsReadOnly();snapshot.NextCursor=value["nextCursor"]?.Type==Newtonsoft.Json.Linq.JTokenType.String?GuildBossWire.Text(value["nextCursor"],128):null;return snapshot;
  }catch(System.Exception){return null;}
 }
}
public sealed class GuildBossJournal
{
 /// <summary>
 /// The pinned submit payload. It is only ever handed out as a copy, so the pinned value cannot be
 /// changed from outside.
 /// </summary>
 System.Collections.Generic.Dictionary<string,object> frozen;
 public GuildBossSession Session{get;private set;}public string StorageGeneration{get;private set;}public bool Launched{get;private set;}public bool RecoveryOnly{get;private set;}
 /// <summary>
 /// Nothing in this class clears the flag again. Serialize persists it and Parse restores it.
 /// </summary>
 public void RequireRecovery(){RecoveryOnly=true;}
 public System.Collections.Generic.Dictionary<string,object> Frozen=>frozen==null?null:GuildCommandPayload.Copy(frozen);
 /// <summary>
 /// The journal becomes terminal once a result is recorded or once the session state is no longer
 /// started.
 /// </summary>
 public Newtonsoft.Json.Linq.JObject Terminal{get;private set;}public bool IsTerminal=>Terminal!=null||Session.State!="started";
 /// <summary>
 /// A non-null storage generation must pass GuildStorageScope.Valid. Null selects the unscoped v1
 /// key in Key.
 /// </summary>
 public GuildBossJournal(GuildBossSession session,string storageGeneration=null){Session=session??throw new System.ArgumentNullException(nameof(session));if(storageGeneration!=null&&!GuildStorageScope.Valid(storageGeneration))throw new System.ArgumentException(nameof(storageGeneration));StorageGeneration=storageGeneration;}
 /// <summary>
 /// Allowed once, and only before the journal becomes terminal.
 /// </summary>
 public void MarkLaunched(){if(IsTerminal||Launched)throw new System.InvalidOperationException();Launched=true;}
 /// <summary>
 /// The first accepted payload is copied and pinned. Later calls return true only for an equal
 /// payload, so a retry cannot change what gets submitted. Returns false once terminal or when the
 /// session rejects the payload.
 /// </summary>
 public bool Freeze(System.Collections.Generic.Dictionary<string,object> payload){if(IsTerminal||!Session.Accepts(payload))return false;if(frozen!=null)return GuildCommandPayload.Equal(frozen,payload);frozen=GuildCommandPayload.Copy(payload);return true;}
 /// <summary>
 /// Stores a deep copy, which makes the journal terminal. The result's shape is not checked here,
 /// but Parse later rejects a terminal whose ok is not a boolean.
 /// </summary>
 public void Complete(Newtonsoft.Json.Linq.JObject result){Terminal=(Newtonsoft.Json.Linq.JObject)result.DeepClone();}
 /// <summary>
 /// Writes the fixed schema version and project id together with the uid. storageGeneration is
 /// omitted when null and is read back through GuildStorageScope.TryReadGeneration.
 /// </summary>
 public string Serialize(string uid){var journal=new Newtonsoft.Json.Linq.JObject{["schemaVersion"]=1,["projectId"]="your-firebase-project-id",["uid"]=uid,["session"]=Session.Raw.DeepClone(),["launched"]=Launched,["recoveryOnly"]=RecoveryOnly,["frozen"]=frozen==null?null:Newtonsoft.Json.Linq.JObject.FromObject(frozen),["terminal"]=Terminal?.DeepClone()};if(StorageGeneration!=null)journal["storageGeneration"]=StorageGeneration;return journal.ToString(Newtonsoft.Json.Formatting.None);}
 public static GuildBossJournal Parse(string uid,string text)
 {
  // Rejects text over 32768 characters, duplicate property names, a wrong schema, project or uid,
  // and frozen or terminal values that are not objects. Any exception, including from session
  // parsing, yields null.
  try{if(string.IsNullOrEmpty(uid)||string.IsNullOrEmpty(text)||text.Length>32768)return null;var value=Newtonsoft.Json.Linq.JObject.Parse(text,new Newtonsoft.Json.Linq.JsonLoadSettings{DuplicatePropertyNameHandling=Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error});if(value["schemaVersion"]?.Type!=Newtonsoft.Json.Linq.JTokenType.Integer||(int?)value["schemaVersion"]!=1||value["projectId"]?.Type!=Newtonsoft.Json.Linq.JTokenType.String||value["uid"]?.Type!=Newtonsoft.Json.Linq.JTokenType.String||(string)value["projectId"]!="your-firebase-project-id"||(string)value["uid"]!=uid||!OptionalObject(value["frozen"])||!OptionalObject(value["terminal"]))return null;if(!GuildStorageScope.TryReadGeneration(value,out var generation))return null;var journal=new GuildBossJournal(GuildBossSession.Parse(value["session"]as Newtonsoft.Json.Linq.JObject),generation){Launched=GuildBossWire.Bool(value["launched"]),RecoveryOnly=value["recoveryOnly"]!=null&&GuildBossWire.Bool(value["recoveryOnly"])};
   // A stored frozen payload must still be accepted by the stored session; otherwise the whole
   // journal is discarded.
   if(value["frozen"]is Newtonsoft.Json.Linq.JObject fr){journal.frozen=GuildBossWire.Payload("submitGuildBossBattle",fr);if(!journal.Session.Accepts(journal.frozen))return null;}
   if(value["terminal"]is Newtonsoft.Json.Linq.JObject tr){if(tr["ok"]?.Type!=Newtonsoft.Json.Linq.JTokenType.Boolean)return null;journal.Terminal=(Newtonsoft.Json.Linq.JObject)tr.DeepClone();}return journal;
  }catch(System.Exception){return null;}
 }
 static bool OptionalObject(Newtonsoft.Json.Linq.JToken value)=>value==null||value.Type==Newtonsoft.Json.Linq.JTokenType.Null||value is Newtonsoft.Json.Linq.JObject;
 /// <summary>
 /// Keys hash the uid and project, plus the storage generation when there is one. The v2 and v1
 /// prefixes keep scoped and unscoped journals apart.
 /// </summary>
 static string Key(string uid,string generation=null)=>generation!=null?"GuildBossSession:v2:"+GuildBossWire.ContentHash(new Newtonsoft.Json.Linq.JObject{["uid"]=uid,["project"]="your-firebase-project-id",["storageGeneration"]=generation}):"GuildBossSession:v1:"+GuildBossWire.ContentHash(new Newtonsoft.Json.Linq.JObject{["uid"]=uid,["project"]="your-firebase-project-id"});
 /// <summary>
 /// The active-generation pointer always hangs off the unscoped v1 key, so Load can find it before
 /// it knows the generation.
 /// </summary>
 static string ActiveKey(string uid)=>Key(uid)+":active-generation";
 /// <summary>
 /// An empty stored value means there is no generation. A malformed value throws, and Load and Save
 /// treat that as failure.
 /// </summary>
 static string ActiveGeneration(string uid){var value=UnityEngine.PlayerPrefs.GetString(ActiveKey(uid),string.Empty);if(value.Length==0)return null;if(!GuildStorageScope.Valid(value))throw new System.FormatException();return value;}
 /// <summary>
 /// Follows the active pointer to the journal key. A quarantined key returns null without marking
 /// corrupt, and a missing journal counts as corrupt only when a generation pointer exists. A parse
 /// failure, or a generation that differs from the pointer, counts as corrupt.
 /// </summary>
 public static GuildBossJournal Load(string uid,out bool corrupt)
 {corrupt=false;try{var generation=ActiveGeneration(uid);var key=Key(uid,generation);if(UnityEngine.PlayerPrefs.HasKey(key+":quarantined"))return null;if(!UnityEngine.PlayerPrefs.HasKey(key)){corrupt=generation!=null;return null;}var journal=Parse(uid,UnityEngine.PlayerPrefs.GetString(key));if(journal!=null&&journal.StorageGeneration!=generation)journal=null;corrupt=journal==null;return journal;}catch(System.Exception){corrupt=true;return null;}}
 /// <summary>
 /// First round-trips the text through Parse. It refuses to write if another generation is active
 /// and its journal exists without quarantine, or if the target key is quarantined. The journal is
 /// written and read back before the pointer moves; the pointer is deleted for an unscoped journal.
 /// Returns true only if the pointer then matches.
 /// </summary>
 public bool Save(string uid)
 {try{var text=Serialize(uid);if(Parse(uid,text)==null)return false;var active=ActiveGeneration(uid);var previousKey=Key(uid,active);var key=Key(uid,StorageGeneration);if(active!=StorageGeneration&&UnityEngine.PlayerPrefs.HasKey(previousKey)&&!UnityEngine.PlayerPrefs.HasKey(previousKey+":quarantined"))return false;if(UnityEngine.PlayerPrefs.HasKey(key+":quarantined"))return false;UnityEngine.PlayerPrefs.SetString(key,text);UnityEngine.PlayerPrefs.Save();if(UnityEngine.PlayerPrefs.GetString(key)!=text)return false;if(StorageGeneration==null)UnityEngine.PlayerPrefs.DeleteKey(ActiveKey(uid));else UnityEngine.PlayerPrefs.SetString(ActiveKey(uid),StorageGeneration);UnityEngine.PlayerPrefs.Save();return ActiveGeneration(uid)==StorageGeneration;}catch(System.Exception){return false;}}
 /// <summary>
 /// Marks this journal's own key as quarantined under a different valid generation, but only when
 /// the stored text equals this journal's serialization. It then clears the active pointer so Load
 /// stops following it.
 /// </summary>
 public bool Quarantine(string uid,string generation)
 {if(!GuildStorageScope.Valid(generation)||generation==StorageGeneration)return false;try{var key=Key(uid,StorageGeneration);if(!UnityEngine.PlayerPrefs.HasKey(key)||UnityEngine.PlayerPrefs.GetString(key)!=Serialize(uid))return false;UnityEngine.PlayerPrefs.SetString(key+":quarantined",generation);UnityEngine.PlayerPrefs.Save();if(UnityEngine.PlayerPrefs.GetString(key+":quarantined")!=generation)return false;UnityEngine.PlayerPrefs.DeleteKey(ActiveKey(uid));UnityEngine.PlayerPrefs.Save();return true;}catch(System.Exception){return false;}}
}
/// <summary>
/// StageMask maps stage n to bit n-1, so stage 3 gives 4. TryRead limits Stage to 1 through 30
/// before it reaches here.
/// </summary>
public sealed class GuildBossMailReward{public string WeekId;public int Stage;public long GuildMTL;public int StageMask=>1<<(Stage-1);}
public static class GuildBossMailProtocol
{
 /// <summary>
 /// Fails with a null reward unless all of these hold: the mail is a validated guild boss mail with
 /// no grants or items, its grant id is guildBoss_ followed by a valid hash, its mail id is v2:
 /// followed by that grant id, and its grant hash is valid.
 /// </summary>
 public static bool TryRead(FirebaseMailManager.MailItem mail,string uid,out GuildBossMailReward reward)
 {reward=null;try{if(mail==null||!mail.IsGuildBossMail||string.IsNullOrEmpty(uid)||mail.guildBossReward==null||!mail.guildBossEmptyGrantsValidated||mail.grants==null||mail.grants.Count!=0||(mail.items!=null&&mail.items.Count!=0)||mail.grantId==null||!mail.grantId.StartsWith("guildBoss_",System.StringComparison.Ordinal)||!GuildEconomyRules.Hash(mail.grantId.Substring(10))||mail.mailId!="v2:"+mail.grantId||!GuildEconomyRules.Hash(mail.guildGrantHash))return false;
  // The reward object must have exactly nine properties, contract version 1 and the caller's uid.
  // Its content hash must also equal the mail's grant hash.
  var value=mail.guildBossReward;if(value.Count!=9||GuildBossWire.Number(value["contractVersion"],1,1)!=1||GuildBossWire.Text(value["uid"],128)!=uid||GuildBossWire.ContentHash(value)!=mail.guildGrantHash)return false;
  // These calls only validate the source fields. A failure throws and is caught as false.
  GuildBossWire.Hash(value["catalogGeneration"]);GuildBossWire.Text(value["sourceGuildId"],128);GuildBossWire.Number(value["sourceMembershipEpoch"],9007199254740991,1);GuildBossWire.Text(value["sourceSessionId"],128);
  // Stage is bounded to 1 through 30 and guildMTL to 1 through 2450, the catalog's fixed weekly
  // reward total.
  reward=new GuildBossMailReward{WeekId=GuildBossWire.Week(value["weekId"]),Stage=(int)GuildBossWire.Number(value["stage"],30,1),GuildMTL=GuildBossWire.Number(value["guildMTL"],2450,1)};return true;
 }catch(System.Exception){reward=null;return false;}}
}
}
