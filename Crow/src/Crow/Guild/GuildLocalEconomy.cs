/*
 * Keeps one member's local guild economy in a User.GuildLocalData record: the coin wallet, daily
 * attendance, daily mission claims, per-week and per-month shop purchase counts, and stage
 * tickets. Day, week and month ids are fixed-width yyyyMMdd or yyyyMM strings, so ordinal
 * comparison matches date order. ApplyDrain credits the wallet from a growing drained total and,
 * on its first call, seeds the record from server JSON. Attend, ClaimMission, Buy, SpendTicket and
 * BuyTicket refuse to act until that seeding has happened. Attendance and mission claims push
 * entries into a bounded outbox that callers read with OutboxHead and clear with OutboxRemoveHead,
 * and BuildSnapshot turns the record and guild state into a GuildEconomySnapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Chart;
using Newtonsoft.Json.Linq;

namespace Crow.Guild
{
    public static class GuildLocalEconomy
    {
        /// <summary>
        /// A daily mission. Coins is what ClaimMission adds to the wallet; GuildExp is only copied
        /// into snapshots.
        /// </summary>
        public readonly struct MissionRow
        {
            public readonly int MissionId, SortIndex; public readonly MissionType EventType;
            public readonly long Target, GuildExp, Coins;
            public MissionRow(int id,int sort,MissionType type,long target,long exp,long coins){MissionId=id;SortIndex=sort;EventType=type;Target=target;GuildExp=exp;Coins=coins;}
        }
        /// <summary>
        /// A shop offer: Count units of CostType for Price wallet coins, shown as unlocked from
        /// MinGuildLevel, limited to LimitCount buys per LimitPeriod. Any period other than "week"
        /// is handled as monthly.
        /// </summary>
        public readonly struct ShopRow
        {
            public readonly string SkuId, LimitPeriod; public readonly CostType CostType;
            public readonly int CoinTableId, MinGuildLevel, LimitCount, SortIndex;
            public readonly long Count, Price;
            public ShopRow(string sku,CostType type,int coin,long count,long price,int level,string period,int limit,int sort){SkuId=sku;CostType=type;CoinTableId=coin;Count=count;Price=price;MinGuildLevel=level;LimitPeriod=period;LimitCount=limit;SortIndex=sort;}
        }
        public const long AttendCoins=50;
        public const int MaxOutbox=16;
        /// <summary>
        /// EffectiveTickets refills DailyTickets per elapsed day and never refills past TicketCap;
        /// the ticket offer in BuildSnapshot repeats the cap as the literal 4.
        /// </summary>
        public const int TicketCap=4, DailyTickets=2;
        private const string LiveGeneration="f857b09294951c508c2e74251cf552236b6fb111ddbd6f80cbd17595de8a00f1";
        private const string DevGeneration="2f115307b608c2e2b4a57ebcdf98e84fc28c89199ec5e00405e39bda0a119430";
        public static string CatalogGeneration=>LiveGeneration;
        public static readonly MissionRow[] Missions={new MissionRow(4001,1,MissionType.Enemy_Kill_Count,1000,1,100),new MissionRow(4002,2,MissionType.Dungeon_Clear_Count,10,3,100),new MissionRow(4003,3,MissionType.Gacha_Equipment_Weapon_Count,30,2,100),new MissionRow(4004,4,MissionType.Gacha_Equipment_Core_Count,30,2,100),new MissionRow(4005,5,MissionType.Gacha_Skill_Count,10,2,100),new MissionRow(4006,6,MissionType.Equipment_Combine_Count,10,1,100),new MissionRow(4007,7,MissionType.Growth_StatGrow_Level_Count,10,1,100)};
        public static readonly ShopRow[] Shop={new ShopRow("guild_avatar_mtl",CostType.AvatarMTL,6000,100000,200,10,"week",5,11),new ShopRow("guild_avatar_ticket",CostType.AvatarStageTicket,8000,1,350,3,"week",2,5),new ShopRow("guild_coin_ticket",CostType.CoinStageTicket,7000,1,250,1,"week",3,4),new ShopRow("guild_costume_ticket",CostType.CostumeStageTicket,23000,1,750,8,"week",1,9),new ShopRow("guild_defense_ticket",CostType.DefenseStageTicket,24000,1,350,7,"week",2,8),new ShopRow("guild_equip_mtl",CostType.EquipMTL,3000,50000,100,1,"week",10,1),new ShopRow("guild_gem_small",CostType.Gem,2000,2500,500,1,"week",4,12),new ShopRow("guild_skill_mtl",CostType.SkillMTL,4000,15000,100,1,"week",10,2),new ShopRow("guild_skill_produce",CostType.SkillProduceMTL,15000,1000,1500,9,"month",2,10),new ShopRow("guild_skill_ticket",CostType.SkillStageTicket,5000,1,250,1,"week",3,3),new ShopRow("guild_starpaw_ticket",CostType.EquipmentStageTicket,9000,1,350,5,"week",2,6),new ShopRow("guild_treasure_ticket",CostType.TreasureStageTicket,10000,1,250,6,"week",2,7)};

        /// <summary>
        /// Yields UTC midnight of a yyyyMMdd day; any other format makes ParseExact throw.
        /// </summary>
        static DateTime ParseDay(string day)=>DateTime.ParseExact(day,"yyyyMMdd",CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal);
        /// <summary>
        /// Steps back to the Monday of the day's week: Sunday gives (0+6)%7=6 days back, Monday
        /// gives 0, Wednesday gives 2.
        /// </summary>
        public static string WeekOf(string day){var d=ParseDay(day);return d.AddDays(-(((int)d.DayOfWeek+6)%7)).ToString("yyyyMMdd",CultureInfo.InvariantCulture);}
        public static string MonthOf(string day)=>day.Substring(0,6);
        static long Millis(DateTime utc)=>new DateTimeOffset(utc,TimeSpan.Zero).ToUnixTimeMilliseconds();
        /// <summary>
        /// Parses the "sku:count,sku:count" form written by WriteCounts into a dictionary.
        /// </summary>
        static Dictionary<string,int> ReadCounts(string text)
        {
            var result=new Dictionary<string,int>();
            if(string.IsNullOrEmpty(text))return result;
            foreach(var part in text.Split(','))
            {
                var kv=part.Split(':');
                // Entries without exactly one colon, or whose count is not plain digits, are
                // skipped; NumberStyles.None also rejects signs and spaces. A repeated key keeps
                // its last count.
                if(kv.Length==2&&int.TryParse(kv[1],NumberStyles.None,CultureInfo.InvariantCulture,out var count))result[kv[0]]=count;
            }
            return result;
        }
        /// <summary>
        /// Keys are written in ordinal order so the same counts always produce the same string.
        /// </summary>
        static string WriteCounts(Dictionary<string,int> counts)=>string.Join(",",counts.OrderBy(row=>row.Key,StringComparer.Ordinal).Select(row=>row.Key+":"+row.Value.ToString(CultureInfo.InvariantCulture)));
        static HashSet<string> Claims(User.GuildLocalData data)=>new HashSet<string>(string.IsNullOrEmpty(data.ClaimedMissions)?new string[0]:data.ClaimedMissions.Split(','));
        public static long Wallet(User.GuildLocalData data)=>data==null?0:(long)data.Wallet;
        /// <summary>
        /// True when the recorded attendance day is this day or later, so attending an earlier day
        /// is refused as well.
        /// </summary>
        public static bool AttendedOn(User.GuildLocalData data,string day)=>data!=null&&day!=null&&string.CompareOrdinal(data.AttendedDay??"",day)>=0;
        /// <summary>
        /// Claims only count while MissionDay equals the asked day; after the day changes, every
        /// mission reads as unclaimed.
        /// </summary>
        public static bool MissionClaimed(User.GuildLocalData data,int missionId,string day)=>data!=null&&data.MissionDay==day&&Claims(data).Contains(missionId.ToString(CultureInfo.InvariantCulture));
        /// <summary>
        /// The stored counts apply only while the stored week or month id matches the period of
        /// this day; otherwise the period has rolled over and the count is 0.
        /// </summary>
        public static int Purchased(User.GuildLocalData data,in ShopRow row,string day)
        {
            bool weekly=row.LimitPeriod=="week";
            string id=weekly?WeekOf(day):MonthOf(day);
            if((weekly?data.WeekId:data.MonthId)!=id)return 0;
            return ReadCounts(weekly?data.WeekPurchases:data.MonthPurchases).TryGetValue(row.SkuId,out var count)?count:0;
        }

        /// <summary>
        /// drainedTotal is cumulative, so only its growth is credited: stored 300 and a new total
        /// of 450 add 150 to the wallet. A lower total changes nothing. After the first call the
        /// server state is seeded once, and that call always returns true.
        /// </summary>
        public static bool ApplyDrain(User.GuildLocalData data,long drainedTotal,string attendedDay,JObject economy,JObject tickets=null,JObject ticketShop=null)
        {
            if(data==null||drainedTotal<0) return false;
            long delta=drainedTotal-(long)data.DrainedTotal; bool changed=false;
            if(delta>0){data.Wallet+=delta;data.DrainedTotal=drainedTotal;changed=true;}
            if(data.Seeded)return changed;
            data.Seeded=true;Seed(data,attendedDay,economy);SeedTickets(data,tickets,ticketShop);return true;
        }
        static void Seed(User.GuildLocalData data,string attendedDay,JObject economy)
        {
            // Attendance only moves forward; an older server day never overwrites a newer local
            // one.
            if(GuildEconomyRules.ValidDay(attendedDay)&&string.CompareOrdinal(attendedDay,data.AttendedDay??"")>0)data.AttendedDay=attendedDay;
            if(economy==null)return;
            string missionDay=GuildEconomyRules.String(economy["missionDay"]);
            // Only mission ids whose value is the boolean true are kept, joined in ordinal order
            // like ClaimMission writes them.
            if(GuildEconomyRules.ValidDay(missionDay)&&economy["claimedMissions"] is JObject claims){data.MissionDay=missionDay;data.ClaimedMissions=string.Join(",",claims.Properties().Where(row=>row.Value.Type==JTokenType.Boolean&&(bool)row.Value).Select(row=>row.Name).OrderBy(id=>id,StringComparer.Ordinal));}
            var week=GuildEconomyRules.String(economy["weekId"]);
            var month=GuildEconomyRules.String(economy["monthId"]);
            // A week id is a day-form string (the Monday from WeekOf), so it is checked with
            // ValidDay; purchase counts are replaced only together with a valid period id.
            if(GuildEconomyRules.ValidDay(week)){data.WeekId=week;data.WeekPurchases=SeedCounts(economy["weekPurchases"]);}
            if(GuildEconomyRules.ValidMonth(month)){data.MonthId=month;data.MonthPurchases=SeedCounts(economy["monthPurchases"]);}
        }
        static void SeedTickets(User.GuildLocalData data,JObject tickets,JObject ticketShop)
        {
            var refill=GuildEconomyRules.String(tickets?["refillDay"]);
            // A seeded balance above TicketCap is rejected, and the refill day is only taken
            // together with its balance.
            if(GuildEconomyRules.ValidDay(refill)&&GuildEconomyRules.Int(tickets["balance"],out int balance)&&balance<=TicketCap)
            {data.Tickets=balance;data.TicketRefillDay=refill;}
            var week=GuildEconomyRules.String(ticketShop?["weekId"]);
            if(GuildEconomyRules.ValidDay(week)&&GuildEconomyRules.Int(ticketShop["purchased"],out int purchased))
            {data.TicketShopWeek=week;data.TicketShopPurchased=purchased;}
        }
        static string SeedCounts(JToken token)
        {
            var result=new Dictionary<string,int>();
            if(token is JObject counts)
            foreach(var row in counts.Properties()) if(GuildEconomyRules.KnownSku(row.Name)&&GuildEconomyRules.Int(row.Value,out int count))result[row.Name]=count;
            return WriteCounts(result);
        }
        /// <summary>
        /// The outbox is a comma-separated queue of at most MaxOutbox entries; on overflow the
        /// oldest entries are dropped first. Entries must not contain commas.
        /// </summary>
        static void Enqueue(User.GuildLocalData data,string entry)
        {
            var values=((data.ExpOutbox??"").Split(new[]{','},StringSplitOptions.RemoveEmptyEntries)).ToList();
            values.Add(entry); while(values.Count>MaxOutbox)values.RemoveAt(0);
            data.ExpOutbox=string.Join(",",values);
        }
        /// <summary>
        /// Peeks at the oldest entry without removing it; callers remove it with OutboxRemoveHead
        /// once it has been handled.
        /// </summary>
        public static string OutboxHead(User.GuildLocalData data)
        {
            if(string.IsNullOrEmpty(data?.ExpOutbox))return null;
            var i=data.ExpOutbox.IndexOf(',');
            return i<0?data.ExpOutbox:data.ExpOutbox.Substring(0,i);
        }
        public static void OutboxRemoveHead(User.GuildLocalData data)
        {
            if(string.IsNullOrEmpty(data?.ExpOutbox))return;
            var i=data.ExpOutbox.IndexOf(',');data.ExpOutbox=i<0?"":data.ExpOutbox.Substring(i+1);
        }
        /// <summary>
        /// Adds AttendCoins once per day and queues an "a|day" entry.
        /// </summary>
        public static bool Attend(User.GuildLocalData data,string day)
        {
            if(data==null||!data.Seeded||!GuildEconomyRules.ValidDay(day)||AttendedOn(data,day))return false;
            data.Wallet+=AttendCoins;data.AttendedDay=day;Enqueue(data,"a|"+day);return true;
        }
        public static bool ClaimMission(User.GuildLocalData data,int missionId,string day)
        {
            // Repeat claims for the same day are refused before any state changes.
            if(data==null||!data.Seeded||!GuildEconomyRules.ValidDay(day)||MissionClaimed(data,missionId,day))return false;
            var index=Array.FindIndex(Missions,candidate=>candidate.MissionId==missionId);
            // Unknown ids are refused, and so are days before the stored MissionDay, so claims
            // never move back in time.
            if(index<0||string.CompareOrdinal(data.MissionDay??"",day)>0)return false;
            // A new day starts an empty claim set, so the previous day's claims are discarded.
            var claimed=data.MissionDay==day?Claims(data):new HashSet<string>();
            claimed.Add(missionId.ToString(CultureInfo.InvariantCulture));
            data.MissionDay=day;data.ClaimedMissions=string.Join(",",claimed.OrderBy(id=>id,StringComparer.Ordinal));
            data.Wallet+=Missions[index].Coins;
            // Queues "m|day|id"; the mission's GuildExp is not applied here.
            Enqueue(data,"m|"+day+"|"+missionId.ToString(CultureInfo.InvariantCulture));return true;
        }
        public static bool Buy(User.GuildLocalData data,User.CoinData coins,string skuId,string day)=>Buy(data,coins,skuId,day,out _);
        /// <summary>
        /// Every refusal reports SHOP_SOLD_OUT except a failed grant, which reports UNKNOWN.
        /// Example: guild_equip_mtl (limit 10 a week, price 100) with 9 bought and a wallet of 250
        /// succeeds, leaving a count of 10 and a wallet of 150. The next buy that week fails.
        /// </summary>
        public static bool Buy(User.GuildLocalData data,User.CoinData coins,string skuId,string day,out string error)
        {
            error="SHOP_SOLD_OUT";
            if(data==null||coins==null||!data.Seeded||!GuildEconomyRules.ValidDay(day))return false;
            var index=Array.FindIndex(Shop,candidate=>candidate.SkuId==skuId);if(index<0)return false;
            var row=Shop[index];
            int purchasedAfter=Purchased(data,in row,day);
            if(purchasedAfter>=row.LimitCount||Wallet(data)<row.Price)return false;
            bool weekly=row.LimitPeriod=="week";
            string period=weekly?WeekOf(day):MonthOf(day);
            string current=weekly?data.WeekId:data.MonthId;
            // Refused when the stored period is later than this day's period, so an earlier day
            // cannot reset counts.
            if(string.CompareOrdinal(current??"",period)>0)return false;
            // The grant runs before any local state is written, so a failed grant leaves counts
            // and wallet untouched.
            if(!GuildShopFulfillment.TryGrantConsumable(coins,row.CostType,row.Count,null)){error="UNKNOWN";return false;}
            // In a new period, counting restarts with only this SKU.
            var counts=current==period?ReadCounts(weekly?data.WeekPurchases:data.MonthPurchases):new Dictionary<string,int>();
            counts[row.SkuId]=purchasedAfter+1;
            if(weekly){data.WeekId=period;data.WeekPurchases=WriteCounts(counts);}
            else{data.MonthId=period;data.MonthPurchases=WriteCounts(counts);}
            data.Wallet-=row.Price;return true;
        }
        /// <summary>
        /// Without a valid refill day the balance counts as DailyTickets. Otherwise each day since
        /// the refill adds DailyTickets, capped at TicketCap. Examples: stored 1 after 3 days gives
        /// min(4, 1+3*2)=4; stored 0 after 1 day gives 2. A same or earlier day returns the stored
        /// value.
        /// </summary>
        public static int EffectiveTickets(User.GuildLocalData data,string day)
        {
            if(data==null||!GuildEconomyRules.ValidDay(day))return 0;
            int stored=(int)data.Tickets;
            if(!GuildEconomyRules.ValidDay(data.TicketRefillDay))return DailyTickets;
            int days=(ParseDay(day)-ParseDay(data.TicketRefillDay)).Days;
            return days<=0?stored:Math.Min(TicketCap,stored+Math.Min(days,TicketCap)*DailyTickets);
        }
        /// <summary>
        /// Writes the refilled balance and moves the refill day forward, so the refill is not
        /// counted twice. Nothing changes when the stored refill day is the same or later.
        /// </summary>
        static void SettleTickets(User.GuildLocalData data,string day)
        {
            int effective=EffectiveTickets(data,day);
            if(string.CompareOrdinal(data.TicketRefillDay??"",day)>=0)return;
            data.Tickets=effective;data.TicketRefillDay=day;
        }
        /// <summary>
        /// An invalid day gives 0 effective tickets, so it is refused too. Settling first makes the
        /// decrement apply to the refilled balance.
        /// </summary>
        public static bool SpendTicket(User.GuildLocalData data,string day)
        {
            if(data==null||!data.Seeded||EffectiveTickets(data,day)<1)return false;
            SettleTickets(data,day);data.Tickets--;return true;
        }
        /// <summary>
        /// Adds back a ticket only while below TicketCap; the refill day is unchanged.
        /// </summary>
        public static void RefundTicket(User.GuildLocalData data){if(data!=null&&data.Tickets<TicketCap)data.Tickets++;}
        /// <summary>
        /// Counts purchases only in the current Monday-start week.
        /// </summary>
        public static int TicketsPurchased(User.GuildLocalData data,string day)=>data.TicketShopWeek==WeekOf(day)?(int)data.TicketShopPurchased:0;
        public static bool BuyTicket(User.GuildLocalData data,string day)
        {
            // A ticket costs 500 wallet coins, with at most 3 per week, and is refused while the
            // effective balance is already at TicketCap.
            if(data==null||!data.Seeded||!GuildEconomyRules.ValidDay(day)||Wallet(data)<500||TicketsPurchased(data,day)>=3||EffectiveTickets(data,day)>=TicketCap)return false;
            int purchasedAfter=TicketsPurchased(data,day);
            SettleTickets(data,day);data.Tickets++;data.Wallet-=500;
            data.TicketShopWeek=WeekOf(day);data.TicketShopPurchased=purchasedAfter+1;return true;
        }
        /// <summary>
        /// Returns null for a missing record or state or an invalid day; a state outside a guild
        /// yields null guild fields and zero level and exp values.
        /// </summary>
        public static GuildEconomySnapshot BuildSnapshot(User.GuildLocalData data,GuildMyState state,string day,bool enabled)
        {
            if(data==null||state==null||!GuildEconomyRules.ValidDay(day))return null;
            var guild=state.InGuild?state.Guild:null;
            // Reset times are the next UTC midnight, the next Monday and the first of next month,
            // as Unix milliseconds.
            var start=ParseDay(day);var weekStart=ParseDay(WeekOf(day));var monthStart=new DateTime(start.Year,start.Month,1,0,0,0,DateTimeKind.Utc);
            var snapshot=new GuildEconomySnapshot{GuildId=guild?.GuildId,ServerDay=day,ServerWeek=WeekOf(day),ServerMonth=MonthOf(day),
                Enabled=enabled,CatalogGeneration=CatalogGeneration,MembershipEpoch=state.MembershipEpoch,MembershipVersion=state.MembershipVersion,
                LastCommandSeq=state.LastCommandSeq,GuildMTL=Wallet(data),ResetAt=Millis(start.AddDays(1)),WeekResetAt=Millis(weekStart.AddDays(7)),
                MonthResetAt=Millis(monthStart.AddMonths(1)),DailyExpUsed=guild?.DailyExpUsed??0,DailyExpCap=guild?.DailyExpCap??0,GuildLevel=guild?.Level??0};
            foreach(var row in Missions.OrderBy(row=>row.SortIndex))snapshot.Missions.Add(new GuildEconomyMission{MissionId=row.MissionId,SortIndex=row.SortIndex,EventType=row.EventType,Target=row.Target,GuildExp=row.GuildExp,GuildMTL=row.Coins,Claimed=MissionClaimed(data,row.MissionId,day)});
            foreach(var row in Shop.OrderBy(row=>row.SortIndex))
            {
                int purchased=Purchased(data,in row,day),remaining=Math.Max(0,row.LimitCount-purchased);
                bool unlocked=guild!=null&&snapshot.GuildLevel>=row.MinGuildLevel;
                // Reasons are checked in order and the first match wins: disabled service, not a
                // member, guild level below MinGuildLevel, no remaining buys, wallet below price,
                // else AVAILABLE.
                string reason=!enabled?"SERVICE_DISABLED":guild==null?"NOT_MEMBER":!unlocked?"GUILD_LEVEL":remaining==0?"SOLD_OUT":snapshot.GuildMTL<row.Price?"INSUFFICIENT_GUILD_MTL":"AVAILABLE";
                snapshot.Shop.Add(new GuildEconomyOffer{SkuId=row.SkuId,CostType=row.CostType,CoinTableId=row.CoinTableId,Count=row.Count,Price=row.Price,
                    MinGuildLevel=row.MinGuildLevel,LimitPeriod=row.LimitPeriod,LimitCount=row.LimitCount,SortIndex=row.SortIndex,
                    PeriodId=row.LimitPeriod=="week"?snapshot.ServerWeek:snapshot.ServerMonth,Purchased=purchased,Remaining=remaining,Unlocked=unlocked,Available=reason=="AVAILABLE",Reason=reason});
            }
            int tickets=EffectiveTickets(data,day),ticketPurchases=TicketsPurchased(data,day);
            // Uses the same order as the shop, with the fixed ticket rules of BuyTicket: 3 a week,
            // a balance cap of 4 and a price of 500.
            string ticketReason=!enabled?"SERVICE_DISABLED":guild==null?"NOT_MEMBER":snapshot.GuildLevel<1?"GUILD_LEVEL":ticketPurchases>=3?"SOLD_OUT":tickets>=4?"TICKET_CAP_REACHED":snapshot.GuildMTL<500?"INSUFFICIENT_GUILD_MTL":"AVAILABLE";
            snapshot.GuildTicketOffer=new GuildTicketShopOffer{OfferGeneration="",PeriodId=snapshot.ServerWeek,Purchased=ticketPurchases,Remaining=Math.Max(0,3-ticketPurchases),TicketBalance=tickets,Available=ticketReason=="AVAILABLE",Reason=ticketReason};
            return snapshot;
        }
    }
}
