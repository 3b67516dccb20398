/*
 * Records coin gained in a timed event, keeping two slots: the current one and the previous one.
 * Each slot is identified by a day string and an event id. AddGain moves the current slot into the
 * previous one whenever the day or the event changes, then adds to the current slot. RegistData
 * and GetParam expose the six fields to DataManager in the same way as the other UserData types.
 */
using UnityEngine;

namespace User
{
    /// <summary>
    /// 限时活动的每日金币计账 ("event" 表)。
    /// 只在当前/前一运营日各保存一个活动的累计获得量。
    /// </summary>
    public class EventDailyData : UserData
    {
        /// <summary>
        /// The Cur fields form the slot AddGain adds to. The Prev fields hold only the single slot
        /// it replaced; anything older is overwritten.
        /// </summary>
        public string CurDay = "";
        public int CurEventId;
        public double CurCoin;
        public string PrevDay = "";
        public int PrevEventId;
        public double PrevCoin;

        /// <summary>
        /// 记账一笔获得;换日或换活动时当前值移到前一日。
        /// </summary>
        public void AddGain(string day, int eventId, double amount)
        {
            // A change in either the day or the event id starts a new slot. For example, with Cur
            // ("d1", 5, 30), AddGain("d2", 5, 10) leaves Prev ("d1", 5, 30) and Cur ("d2", 5, 10).
            // On a first call the default ("", 0, 0) moves into Prev.
            if (CurDay != day || CurEventId != eventId)
            {
                PrevDay = CurDay;
                PrevEventId = CurEventId;
                PrevCoin = CurCoin;
                CurDay = day;
                CurEventId = eventId;
                CurCoin = 0d;
            }
            // The amount is added as given, with no check on its sign or size.
            CurCoin += amount;
        }

        public override void RegistData()
        {
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(CurDay), CurDay ?? "");
            // The two event ids are registered and compared as int, while the coin values are
            // double.
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(CurEventId), CurEventId);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(CurCoin), CurCoin);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(PrevDay), PrevDay ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(PrevEventId), PrevEventId);
            Singleton<DataManager>.Instance.RegistUserData(tableName, nameof(PrevCoin), PrevCoin);
        }

        public override Param GetParam()
        {
            Param param = new Param();

            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(CurDay), CurDay ?? "")) param.Add(nameof(CurDay), CurDay ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(CurEventId), CurEventId)) param.Add(nameof(CurEventId), CurEventId);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(CurCoin), CurCoin)) param.Add(nameof(CurCoin), CurCoin);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(PrevDay), PrevDay ?? "")) param.Add(nameof(PrevDay), PrevDay ?? "");
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(PrevEventId), PrevEventId)) param.Add(nameof(PrevEventId), PrevEventId);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, nameof(PrevCoin), PrevCoin)) param.Add(nameof(PrevCoin), PrevCoin);

            return param;
        }
    }
}
