/*
 * Holds this account's guild state on this device. It covers a wallet and a running drain total, a
 * seeded flag, day, week and month markers with their claim and purchase strings, an experience
 * outbox string, and ticket stock and shop counts. This class only makes the fifteen fields
 * visible to DataManager and never changes them. RegistData passes every field's current value.
 * GetParam then returns a Param holding only the fields that IsChangeUserData reports, using the
 * same nameof keys. Both methods list the fields in declaration order. Every string field goes
 * through ?? "" in both places, so null and empty are treated alike.
 */
using UnityEngine;

namespace User
{
    /// <summary>
    /// 公会 — 这一帐号在这台设备上的本地数据。
    /// </summary>
    public class GuildLocalData : UserData
    {
        /// <summary>钱包当前值。</summary>
        public double Wallet;
        /// <summary>累计抽走。</summary>
        public double DrainedTotal;

        /// <summary>
        /// Registered and compared as a bool, defaulting to false. Only a change of this bool makes
        /// GetParam include it.
        /// </summary>
        public bool Seeded;

        /// <summary>
        /// These marker and record strings are stored as given. Nothing here compares WeekId or
        /// MonthId against the current date or clears the purchase strings, so period rollover is
        /// the caller's job.
        /// </summary>
        public string AttendedDay = "";
        public string MissionDay = "";
        public string ClaimedMissions = "";
        public string WeekId = "";
        public string WeekPurchases = "";
        public string MonthId = "";
        public string MonthPurchases = "";

        /// <summary>
        /// A plain string whose format this class never reads. An empty string and null both reach
        /// DataManager as "".
        /// </summary>
        public string ExpOutbox = "";

        /// <summary>
        /// Tickets and TicketShopPurchased are doubles, while TicketRefillDay and TicketShopWeek
        /// are strings that callers compare for refills and weekly limits.
        /// </summary>
        public double Tickets;
        public string TicketRefillDay = "";
        public string TicketShopWeek = "";
        public double TicketShopPurchased;

        /// <summary>
        /// A field added here must also be added to GetParam under the same nameof key. Otherwise
        /// changes to it are never included in the Param.
        /// </summary>
        public override void RegistData()
        {
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(Wallet), Wallet);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(DrainedTotal), DrainedTotal);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(Seeded), Seeded);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(AttendedDay), AttendedDay ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(MissionDay), MissionDay ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(ClaimedMissions), ClaimedMissions ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(WeekId), WeekId ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(WeekPurchases), WeekPurchases ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(MonthId), MonthId ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(MonthPurchases), MonthPurchases ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(ExpOutbox), ExpOutbox ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(Tickets), Tickets);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(TicketRefillDay), TicketRefillDay ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(TicketShopWeek), TicketShopWeek ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(TicketShopPurchased), TicketShopPurchased);
        }

        /// <summary>
        /// Returns an empty Param when no field is reported. Each of the fifteen checks is
        /// independent, so any subset can appear.
        /// </summary>
        public override Param GetParam()
        {
            var param = new Param();
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(Wallet), Wallet)) param.Add(nameof(Wallet), Wallet);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(DrainedTotal), DrainedTotal)) param.Add(nameof(DrainedTotal), DrainedTotal);
            // The bool is passed to IsChangeUserData and Param.Add unchanged, with no conversion.
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(Seeded), Seeded)) param.Add(nameof(Seeded), Seeded);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(AttendedDay), AttendedDay ?? "")) param.Add(nameof(AttendedDay), AttendedDay ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(MissionDay), MissionDay ?? "")) param.Add(nameof(MissionDay), MissionDay ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(ClaimedMissions), ClaimedMissions ?? "")) param.Add(nameof(ClaimedMissions), ClaimedMissions ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(WeekId), WeekId ?? "")) param.Add(nameof(WeekId), WeekId ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(WeekPurchases), WeekPurchases ?? "")) param.Add(nameof(WeekPurchases), WeekPurchases ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(MonthId), MonthId ?? "")) param.Add(nameof(MonthId), MonthId ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(MonthPurchases), MonthPurchases ?? "")) param.Add(nameof(MonthPurchases), MonthPurchases ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(ExpOutbox), ExpOutbox ?? "")) param.Add(nameof(ExpOutbox), ExpOutbox ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(Tickets), Tickets)) param.Add(nameof(Tickets), Tickets);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(TicketRefillDay), TicketRefillDay ?? "")) param.Add(nameof(TicketRefillDay), TicketRefillDay ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(TicketShopWeek), TicketShopWeek ?? "")) param.Add(nameof(TicketShopWeek), TicketShopWeek ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(TicketShopPurchased), TicketShopPurchased)) param.Add(nameof(TicketShopPurchased), TicketShopPurchased);
            return param;
        }
    }
}
