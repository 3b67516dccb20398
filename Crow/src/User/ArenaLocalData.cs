/*
 * Holds this account's arena state on this device as public fields that DataManager tracks under
 * the instance's tableName. RegistData hands DataManager the current value of every field.
 * GetParam later asks DataManager.IsChangeUserData about each field and copies only the fields it
 * reports into the returned Param. The class itself never changes a field; callers set them
 * between the two calls. Every string field is passed through ?? "" in both methods, so a null
 * string is handled exactly like an empty one.
 */
using UnityEngine;

namespace User
{
    /// <summary>
    /// 竞技场本地状态 — 这一帐号在这台设备上的本地数据。
    /// </summary>
    public class ArenaLocalData : UserData
    {
        /// <summary>
        /// Defaults to "" rather than null. The ?? "" guards in both methods still cover a null
        /// assigned later.
        /// </summary>
        public string MigrationId = "";

        public string SeasonId = "";

        /// <summary>
        /// A new instance starts with Rating 1000 and with Wins and Matches at 0. All counters here
        /// are double, not int.
        /// </summary>
        public double Rating = 1000d;

        public double Wins;

        public double Matches;

        /// <summary>
        /// PlayDays, Pending, Outbox and SeasonFrame are opaque strings to this class, which never
        /// parses or checks their content.
        /// </summary>
        public string PlayDays = "";

        public double PublishedRevision;

        /// <summary>
        /// AttemptDay, AttemptsUsed and ResetsToday are independent fields. Nothing here clears the
        /// two counters when AttemptDay changes, so any daily reset has to be done by the caller.
        /// </summary>
        public string AttemptDay = "";
        public double AttemptsUsed;
        public double ResetsToday;

        /// <summary>
        /// RegistData and GetParam handle Tickets before TicketsApplied, the reverse of the
        /// declaration order. The key each value uses comes from nameof, so this order does not
        /// change the keys.
        /// </summary>
        public double TicketsApplied;
        public double Tickets;

        public string Pending = "";

        public string Outbox = "";

        public string SeasonFrame = "";

        /// <summary>
        /// Each key is produced by nameof, so renaming a field also renames the key it is stored
        /// under. Any field added to the class must be registered here and checked in GetParam
        /// under the same key.
        /// </summary>
        public override void RegistData()
        {
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(MigrationId), MigrationId ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(SeasonId), SeasonId ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(Rating), Rating);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(Wins), Wins);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(Matches), Matches);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(PlayDays), PlayDays ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(PublishedRevision), PublishedRevision);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(AttemptDay), AttemptDay ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(AttemptsUsed), AttemptsUsed);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(ResetsToday), ResetsToday);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(Tickets), Tickets);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(TicketsApplied), TicketsApplied);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(Pending), Pending ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(Outbox), Outbox ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(SeasonFrame), SeasonFrame ?? "");
        }

        /// <summary>
        /// Returns an empty Param when IsChangeUserData reports no field. Each field is checked and
        /// added independently, so the Param can carry any subset of the fifteen keys.
        /// </summary>
        public override Param GetParam()
        {
            var param = new Param();
            // The same ?? "" is applied to the value that is checked and to the value that is
            // added. This keeps the two consistent when the field is null.
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(MigrationId), MigrationId ?? "")) param.Add(nameof(MigrationId), MigrationId ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(SeasonId), SeasonId ?? "")) param.Add(nameof(SeasonId), SeasonId ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(Rating), Rating)) param.Add(nameof(Rating), Rating);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(Wins), Wins)) param.Add(nameof(Wins), Wins);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(Matches), Matches)) param.Add(nameof(Matches), Matches);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(PlayDays), PlayDays ?? "")) param.Add(nameof(PlayDays), PlayDays ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(PublishedRevision), PublishedRevision)) param.Add(nameof(PublishedRevision), PublishedRevision);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(AttemptDay), AttemptDay ?? "")) param.Add(nameof(AttemptDay), AttemptDay ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(AttemptsUsed), AttemptsUsed)) param.Add(nameof(AttemptsUsed), AttemptsUsed);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(ResetsToday), ResetsToday)) param.Add(nameof(ResetsToday), ResetsToday);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(Tickets), Tickets)) param.Add(nameof(Tickets), Tickets);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(TicketsApplied), TicketsApplied)) param.Add(nameof(TicketsApplied), TicketsApplied);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(Pending), Pending ?? "")) param.Add(nameof(Pending), Pending ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(Outbox), Outbox ?? "")) param.Add(nameof(Outbox), Outbox ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(SeasonFrame), SeasonFrame ?? "")) param.Add(nameof(SeasonFrame), SeasonFrame ?? "");
            return param;
        }
    }
}
