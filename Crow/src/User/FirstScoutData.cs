/*
 * Tracks one scout patrol: Dispatch prices a route and starts the timer, IsDue reports when it can
 * return, and TryClaimReturn pays out, grants experience and sets WonAt, which makes the scout
 * idle again. Payout rises by one percent of the nominal price for each level above 1, and the
 * fractions carry over in a remainder field per currency. ImportLegacy only moves older progress
 * forward.
 */
using System;
using static Chart;

namespace User
{
  public sealed class FirstScoutData : UserData
  {
    static readonly int[] HoursAtLevel = { 0, 1, 3, 6, 12, 19, 28, 40, 54, 72, 95, 123, 156, 195, 240, 287, 337, 390, 445, 504, 568, 638, 715, 798, 888, 984, 1087, 1197, 1314, 1440 };
    public const int MaxScoutLevel = 30; const int ExperiencePerHour = 10;
    /// <summary>
    /// Level 2 needs 10 XP and level 30 needs 14400; levels outside 1–30 index past the table and
    /// throw.
    /// </summary>
    public static int ExperienceAtLevel(int level){return HoursAtLevel[level-1]*ExperiencePerHour;}
    public string Route=""; public long ReadyAt,BattleAt,WonAt; public bool LegacyChecked,DailyPatrol; public int Hours; public CostType PayoutType; public int PayoutAmount;
    public int ScoutExperience,MoonBonusRemainder,GearBonusRemainder,CostumeBonusRemainder;
    int BoundedExperience { get { return Math.Min(Math.Max(0,ScoutExperience),ExperienceAtLevel(MaxScoutLevel)); } }
    /// <summary>
    /// Example: 35 XP passes level 3's 30 but not level 4's 60, so the level is 3.
    /// </summary>
    public int ScoutLevel(){int l=1;while(l<MaxScoutLevel && ScoutExperience>=ExperienceAtLevel(l+1))l++;return l;}
    /// <summary>
    /// 10 XP per hour with 0 counted as 1, clipped at the level 30 cap.
    /// </summary>
    public int ExperienceGain(int hours){return hours==0||hours==1||hours==3||hours==8 ? Math.Min(ExperiencePerHour*Math.Max(1,hours),ExperienceAtLevel(MaxScoutLevel)-BoundedExperience) : 0;}
    internal bool IsIdle{get{return ReadyAt==0||WonAt>0;}}
    public bool CanDispatch(long now){return now>0 && IsIdle;}
    public bool IsDue(long now){return ReadyAt>0&&WonAt==0&&(BattleAt>0||now>=ReadyAt);}
    public static CostType RouteReward(string destination){return destination=="moon"?CostType.AvatarMTL:destination=="moss"?CostType.CostumeMTL:CostType.None;}
    public static int Quote(int stage,int hours,CostType currency){
      if(stage<2) return 0;
      int v=currency==CostType.AvatarMTL?(stage<40?20:(stage<120?60:300)):currency==CostType.CostumeMTL?5:0;
      // With base 20: 1h pays 20, 3h pays (5700+50)/100 = 57, and 8h pays (14400+50)/100 = 144.
      return hours==1?v:hours==3?(v*285+50)/100:hours==8?(v*720+50)/100:0;
    }
    public int PreviewPayout(int stage,int hours,string destination){int ignored;return PricePatrol(stage,hours,RouteReward(destination),out ignored);}
    /// <summary>
    /// Example: nominal 20 at level 3 with remainder 50 gives total 90, payout 20 and remainder 90;
    /// the next such run gives total 130, payout 21 and remainder 30.
    /// </summary>
    int PricePatrol(int stage,int hours,CostType currency,out int remainder){int nominal=Quote(stage,hours,currency);remainder=0;if(nominal==0)return 0;int bonus=currency==CostType.AvatarMTL?MoonBonusRemainder:CostumeBonusRemainder;int total=nominal*(ScoutLevel()-1)+bonus;remainder=total%100;return nominal+total/100;}
    public bool Dispatch(string destination,long now,int hours,int stage){
      CostType reward=RouteReward(destination);int amount,remainder;amount=PricePatrol(stage,hours,reward,out remainder);if(!CanDispatch(now)||amount<=0)return false;
      if(reward==CostType.AvatarMTL)MoonBonusRemainder=remainder;else CostumeBonusRemainder=remainder;
      DailyPatrol=true;WonAt=BattleAt=0;Route=destination;Hours=hours;PayoutType=reward;PayoutAmount=amount;ReadyAt=now+hours*3600000L;return true;
    }
    internal bool GetPayout(out CostType currency,out int amount){currency=PayoutType;amount=PayoutAmount;if(!IsRoute(Route))return false;
      // A record with no hours, no amount and no currency pays a fixed default per route.
      if(Hours==0&&amount==0&&currency==CostType.None){currency=Route=="moon"?CostType.AvatarStageTicket:CostType.Gold;amount=Route=="moon"?1:1000;return true;}
      return (Hours==1||Hours==3||Hours==8)&&amount>0&&(currency==CostType.AvatarMTL||currency==CostType.EquipMTL||currency==CostType.CostumeMTL);
    }
    /// <summary>
    /// XP is added to the clamped experience, and WonAt is set before the wallet is charged.
    /// </summary>
    public bool TryClaimReturn(long now,CoinData wallet,out CostType currency,out int amount,out int experience){currency=CostType.None;amount=experience=0;if(wallet==null||now<=0||!IsDue(now)||now<BattleAt||!GetPayout(out currency,out amount))return false;experience=ExperienceGain(Hours);WonAt=now;ScoutExperience=BoundedExperience+experience;wallet.Charge(currency,amount);return true;}
    static bool IsRoute(string value){return value=="moon"||value=="moss";}
    public bool ImportLegacy(string route,long ready,long battle,long won){
      if(!IsRoute(route)||ready<=0||ready>253402300799999L||(battle!=0&&(battle<ready||battle>253402300799999L))||(won!=0&&(battle==0||won<battle+15000||won>253402300799999L)))throw new FormatException("Invalid legacy scout progress.");
      // Refused while a patrol is in progress; otherwise accepted only at a later phase, or at the
      // same phase with a ready time no earlier than the current one.
      if(DailyPatrol||Hours>0)return false;int current=Phase(ReadyAt,BattleAt,WonAt),legacy=Phase(ready,battle,won);if(legacy<current||(legacy==current&&ReadyAt<ready))return false;
      bool changed=Route!=route||ReadyAt!=ready||BattleAt!=battle||WonAt!=won;Route=route;ReadyAt=ready;BattleAt=battle;WonAt=won;return changed;
    }
    static int Phase(long ready,long battle,long won){return won>0?3:battle>0?2:ready>0?1:0;}
  }
}
