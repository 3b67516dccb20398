/*
 * Keeps one player's period record: access and monster counters, offline-reward time, the
 * last-access anchor, a daily UTC marker, ad buffs, skill bonuses and ad-related flags. The record
 * is built either from saved JSON or from defaults through Create. Each loaded value is registered
 * with DataManager under the table name, and GetParam later passes the same keys to
 * IsChangeUserData so that only changed values go into the Param. Offline time is settled by
 * taking the seconds since the UTC anchor, subtracting PlayTime, adding the result to the stored
 * duration and capping it; PlayTime is then cleared and the anchor moved forward.
 */
using LitJson;
using System;
using System.Linq;
using DM = DataManager;

namespace User
{
    public class PeriodData : UserData
    {
        public long AccessTime;  // 총 누적 접속 시간
        public long AccessTimeDay;  // 총 누적 일별 접속 카운트
        public long MonsterPassCount;  // 총 몬스터 돌파 카운트
        public long MonsterPassCountDay;  // 당일 몬스터 돌파 카운트
        public int OfflineLevel;  // 오프라인 레벨
        /// <summary>
        /// Held in seconds: CalculateOfflineDuration adds elapsed seconds to it and caps it at the
        /// OfflineReward_Gain_Max_Time constant.
        /// </summary>
        public int OfflineDuration;  // 축적된 오프라인 보상 시간
        public string RecentAccess;  // 가장 최근 접속 시간
        public long RecentAccessUtcTicks;  // 가장 최근 접속 시간의 UTC tick 앵커
        /// <summary>
        /// UTC calendar date, compared against today's UTC date by CheckAndMarkUtcDay to detect
        /// that a new UTC day has begun.
        /// </summary>
        public string DailyResetDateUtc;
        /// <summary>
        /// Used as seconds of active play inside the current offline interval, which are subtracted
        /// from the elapsed time; it is set back to 0 each time the interval is settled.
        /// </summary>
        public int PlayTime;  // 누적 플레이 시간
        public RewardBuff[] RewardBuff;  // 광고 버프 
        public SkillBonus[] SkillBonus;  // 스킬 보너스
        public bool IsRemoveAdvertise; // 광고 제거 유무
        /// <summary>
        /// Stored as a comma-separated list of notice keys; AddRewardNotice appends to it and
        /// IsRewardedNotice matches whole entries.
        /// </summary>
        public string rewardedNotice; // 한 번이라도 광고를 본 공지는 다시는 보여주지 않는다. 따라서 광고 본 공지는 여기에 추가된다.
        public bool IsAutoSurpriseBox; // 서프라이즈 박스 자동 획득 유무
        public bool IsAutoStageMove;   // 스테이지 이동 자동 활성화 유무
        public int StageMoveAdsCount;  // 스테이지 이동 광고 시청 횟수
        public string StageMoveRewardTime;   // 스테이지 이동 광고 시청 시간
        public string FreeAdvertiseFinishTime; // 광고 제거 후, 다시 광고를 볼 수 있을 때까지의 남은 시간을 저장하는 변수. 무과금 유저의 
                                               // 광고 보조용으로 사용.

        public PeriodData() { }
        /// <summary>
        /// Keys read with a direct index are required in the JSON, while keys tested with
        /// ContainsKey fall back to defaults for records saved without them.
        /// </summary>
        public PeriodData(string tableName, JsonData json)
        {
            this.tableName = tableName;

            AccessTime = Convert.ToInt64(json["AccessTime"].JN());
            AccessTimeDay = Convert.ToInt64(json["AccessTimeDay"].JN());
            MonsterPassCount = Convert.ToInt64(json["MonsterPassCount"].JN());
            MonsterPassCountDay = Convert.ToInt64(json["MonsterPassCountDay"].JN());
            OfflineLevel = Convert.ToInt32(json["OfflineLevel"].JN());
            OfflineDuration = Convert.ToInt32(json["OfflineDuration"].JN());
            RecentAccess = json["RecentAccess"].JS();
            // A missing key leaves the ticks at 0, which GetRecentAccessUtc treats as unset, so
            // older records fall back to parsing the local RecentAccess string.
            RecentAccessUtcTicks = json.ContainsKey("RecentAccessUtcTicks") ? Convert.ToInt64(json["RecentAccessUtcTicks"].JN()) : 0;
            // When the key is missing, the default is today's UTC date, so a CheckAndMarkUtcDay
            // call later that same UTC day returns false.
            DailyResetDateUtc = json.ContainsKey("DailyResetDateUtc") ? json["DailyResetDateUtc"].JS() : ACManager.I.dateTimeUtc.ToDate();
            PlayTime = json.ContainsKey("PlayTime") ? Convert.ToInt32(json["PlayTime"].JN()) : 0;

            // Each registered value is the snapshot that GetParam passes back to IsChangeUserData
            // under the same table and key.
            DM.I.RegistUserData(tableName, "AccessTime", AccessTime);
            DM.I.RegistUserData(tableName, "AccessTimeDay", AccessTimeDay);
            DM.I.RegistUserData(tableName, "MonsterPassCount", MonsterPassCount);
            DM.I.RegistUserData(tableName, "MonsterPassCountDay", MonsterPassCountDay);
            DM.I.RegistUserData(tableName, "OfflineLevel", OfflineLevel);
            DM.I.RegistUserData(tableName, "OfflineDuration", OfflineDuration);
            DM.I.RegistUserData(tableName, "RecentAccess", RecentAccess);
            DM.I.RegistUserData(tableName, "RecentAccessUtcTicks", RecentAccessUtcTicks);
            DM.I.RegistUserData(tableName, "DailyResetDateUtc", DailyResetDateUtc);
            DM.I.RegistUserData(tableName, "PlayTime", PlayTime);

            // Each array element is rebuilt field by field from its JSON map; RewardBuff and
            // SkillBonus are assigned only when their keys exist.
            if (json.ContainsKey("RewardBuff"))
            {
                var _RewardBuff = json["RewardBuff"].JList();

                RewardBuff = new RewardBuff[_RewardBuff.Count];
                for (int i = 0; i < RewardBuff.Length; i++)
                {
                    RewardBuff[i] = new RewardBuff();
                    var rewardbuff_json = _RewardBuff[i].JMap();
                    RewardBuff[i].id = Convert.ToInt32(rewardbuff_json["id"].JN());
                    RewardBuff[i].stat = (Chart.Stat)Convert.ToInt32(rewardbuff_json["stat"].JN());
                    RewardBuff[i].endTime = rewardbuff_json["endTime"].JS();
                    RewardBuff[i].exp = Convert.ToInt32(rewardbuff_json["exp"].JN());
                    RewardBuff[i].level = Convert.ToInt32(rewardbuff_json["level"].JN());
                }
                // The arrays are registered in the ToPlainValues form, the same form GetParam
                // compares against.
                DM.I.RegistUserData(tableName, "RewardBuff", RewardBuff.ToPlainValues());
            }

            if (json.ContainsKey("SkillBonus"))
            {
                var _SkillBonus = json["SkillBonus"].JList();

                SkillBonus = new SkillBonus[_SkillBonus.Count];
                for (int i = 0; i < SkillBonus.Length; i++)
                {
                    SkillBonus[i] = new SkillBonus();
                    var skillbonus_json = _SkillBonus[i].JMap();
                    SkillBonus[i].id = Convert.ToInt32(skillbonus_json["id"].JN());
                    SkillBonus[i].attribute = (Chart.SkillAttribute)Convert.ToInt32(skillbonus_json["attribute"].JN());
                    SkillBonus[i].exp = Convert.ToInt32(skillbonus_json["exp"].JN());
                    SkillBonus[i].level = Convert.ToInt32(skillbonus_json["level"].JN());
                }
                DM.I.RegistUserData(tableName, "SkillBonus", SkillBonus.ToPlainValues());
            }

            IsRemoveAdvertise = json["IsRemoveAdvertise"].JBool();
            rewardedNotice = json["rewardedNotice"].JS();
            DM.I.RegistUserData(tableName, "IsRemoveAdvertise", IsRemoveAdvertise);
            DM.I.RegistUserData(tableName, "rewardedNotice", rewardedNotice);

            // IsAutoSurpriseBox is registered only when present; if the key is missing, the field
            // keeps its default of false.
            if (json.ContainsKey("IsAutoSurpriseBox"))
            {
                IsAutoSurpriseBox = json["IsAutoSurpriseBox"].JBool();
                DM.I.RegistUserData(tableName, "IsAutoSurpriseBox", IsAutoSurpriseBox);
            }

            if (json.ContainsKey("IsAutoStageMove"))
            {
                IsAutoStageMove = json["IsAutoStageMove"].JBool();
                DM.I.RegistUserData(tableName, "IsAutoStageMove", IsAutoStageMove);
            }
            else
            {
                IsAutoStageMove = false;
            }

            if (json.ContainsKey("StageMoveAdsCount"))
            {
                StageMoveAdsCount = Convert.ToInt32(json["StageMoveAdsCount"].JN());
                DM.I.RegistUserData(tableName, "StageMoveAdsCount", StageMoveAdsCount);
            }
            else
            {
                StageMoveAdsCount = 0;
            }

            if (json.ContainsKey("StageMoveRewardTime"))
            {
                StageMoveRewardTime = json["StageMoveRewardTime"].JS();
                DM.I.RegistUserData(tableName, "StageMoveRewardTime", StageMoveRewardTime);
            }
            else
            {
                StageMoveRewardTime = "";
            }

            if (json.ContainsKey("FreeAdvertiseFinishTime"))
            {
                FreeAdvertiseFinishTime = json["FreeAdvertiseFinishTime"].JS();
                DM.I.RegistUserData(tableName, "FreeAdvertiseFinishTime", FreeAdvertiseFinishTime);
            }
            else
            {
                FreeAdvertiseFinishTime = "";
            }

        }

        /// <summary>
        /// Sets up a new record and returns this instance. The time and table-dependent fields are
        /// filled only when DataManager has an instance, but the three string fields are always set
        /// to empty.
        /// </summary>
        public override UserData Create(string name)
        {
            tableName = name;
            if (DM.HasInstance)
            {
                AccessTime = ACManager.I.playTime;
                CreateSkillBonus();
                CreateRewardBuff();
                OfflineLevel = 1;
                RecentAccess = ACManager.I.dateTime.ToAll();
                // The UTC ticks anchor is set together with the local RecentAccess string, so the
                // first settlement uses the exact UTC instant instead of the string fallback.
                RecentAccessUtcTicks = ACManager.I.dateTimeUtc.Ticks;
                DailyResetDateUtc = ACManager.I.dateTimeUtc.ToDate();
                PlayTime = 0;
            }
            rewardedNotice = "";
            StageMoveRewardTime = "";
            FreeAdvertiseFinishTime = "";
            return this;
        }

        /// <summary>
        /// Adds one bonus per info that DataManager returns, in the same order, each starting at
        /// exp 0 and level 0.
        /// </summary>
        public void CreateSkillBonus()
        {
            var SkillBonusInfos = DM.I.GetSkillBonusInfos();
            SkillBonus = new SkillBonus[SkillBonusInfos.Length];
            for (int i = 0; i < SkillBonusInfos.Length; i++)
            {
                SkillBonus[i] = new SkillBonus();
                SkillBonus[i].id = SkillBonusInfos[i].SkillBonusTable_Id;
                SkillBonus[i].attribute = SkillBonusInfos[i].Skill_Property;
                SkillBonus[i].exp = 0;
                SkillBonus[i].level = 0;
            }
        }

        /// <summary>
        /// Adds one buff per stat. The id is the stat's integer value, the level starts at 1, and
        /// endTime is the current local time.
        /// </summary>
        public void CreateRewardBuff()
        {
            var RewardBuffStats = DM.I.GetRewardBuffStats();
            RewardBuff = new RewardBuff[RewardBuffStats.Length];
            for (int i = 0; i < RewardBuffStats.Length; i++)
            {
                RewardBuff[i] = new RewardBuff();
                RewardBuff[i].id = (int)RewardBuffStats[i];
                RewardBuff[i].stat = RewardBuffStats[i];
                RewardBuff[i].level = 1;
                RewardBuff[i].endTime = ACManager.I.dateTime.ToAll();
            }
        }

        /// <summary>
        /// Builds a partial update: a key is added only when IsChangeUserData reports that its
        /// value differs for this table, so an unchanged record gives an empty Param.
        /// </summary>
        public override Param GetParam()
        {
            var param = new Param();

            if (DM.I.IsChangeUserData(tableName, "AccessTime", AccessTime))
                param.Add("AccessTime", AccessTime);
            if (DM.I.IsChangeUserData(tableName, "AccessTimeDay", AccessTimeDay))
                param.Add("AccessTimeDay", AccessTimeDay);
            if (DM.I.IsChangeUserData(tableName, "MonsterPassCount", MonsterPassCount))
                param.Add("MonsterPassCount", MonsterPassCount);
            if (DM.I.IsChangeUserData(tableName, "MonsterPassCountDay", MonsterPassCountDay))
                param.Add("MonsterPassCountDay", MonsterPassCountDay);
            if (DM.I.IsChangeUserData(tableName, "OfflineDuration", OfflineDuration))
                param.Add("OfflineDuration", OfflineDuration);
            if (DM.I.IsChangeUserData(tableName, "OfflineLevel", OfflineLevel))
                param.Add("OfflineLevel", OfflineLevel);
            if (DM.I.IsChangeUserData(tableName, "RecentAccess", RecentAccess))
                param.Add("RecentAccess", RecentAccess);
            if (DM.I.IsChangeUserData(tableName, "RecentAccessUtcTicks", RecentAccessUtcTicks))
                param.Add("RecentAccessUtcTicks", RecentAccessUtcTicks);
            if (DM.I.IsChangeUserData(tableName, "DailyResetDateUtc", DailyResetDateUtc))
                param.Add("DailyResetDateUtc", DailyResetDateUtc);
            if (DM.I.IsChangeUserData(tableName, "PlayTime", PlayTime))
                param.Add("PlayTime", PlayTime);
            if (DM.I.IsChangeUserData(tableName, "RewardBuff", RewardBuff.ToPlainValues()))
                param.Add("RewardBuff", RewardBuff.ToPlainValues());
            if (DM.I.IsChangeUserData(tableName, "SkillBonus", SkillBonus.ToPlainValues()))
                param.Add("SkillBonus", SkillBonus.ToPlainValues());
            if (DM.I.IsChangeUserData(tableName, "IsRemoveAdvertise", IsRemoveAdvertise))
                param.Add("IsRemoveAdvertise", IsRemoveAdvertise);
            if (DM.I.IsChangeUserData(tableName, "rewardedNotice", rewardedNotice))
                param.Add("rewardedNotice", rewardedNotice);
            if (DM.I.IsChangeUserData(tableName, "IsAutoSurpriseBox", IsAutoSurpriseBox))
                param.Add("IsAutoSurpriseBox", IsAutoSurpriseBox);
            if (DM.I.IsChangeUserData(tableName, "IsAutoStageMove", IsAutoStageMove))
                param.Add("IsAutoStageMove", IsAutoStageMove);
            if (DM.I.IsChangeUserData(tableName, "StageMoveAdsCount", StageMoveAdsCount))
                param.Add("StageMoveAdsCount", StageMoveAdsCount);
            if (DM.I.IsChangeUserData(tableName, "StageMoveRewardTime", StageMoveRewardTime))
                param.Add("StageMoveRewardTime", StageMoveRewardTime);
            if (DM.I.IsChangeUserData(tableName, "FreeAdvertiseFinishTime", FreeAdvertiseFinishTime))
                param.Add("FreeAdvertiseFinishTime", FreeAdvertiseFinishTime);
            
            return param;
        }


        /// <summary>
        /// Appends inDate to the list unless it is already there, so the list never holds
        /// duplicates. The record is saved even when nothing was appended.
        /// </summary>
        public void AddRewardNotice(string inDate)
        {
            if (string.IsNullOrEmpty(rewardedNotice))
            {
                rewardedNotice = inDate;
            }
            else if (!IsRewardedNotice(inDate))
            {
                rewardedNotice = rewardedNotice + "," + inDate;
            }
            SaveData(false, true);
        }

        public bool IsRewardedNotice(string inDate)
        {
            if (rewardedNotice == null)
                return false;

            // Whole entries are compared after the split, so the key "2" does not match a stored
            // "12".
            string[] RewardedArray = rewardedNotice.Split(',');

            if (RewardedArray.Length <= 0)
                return false;

            return RewardedArray.Contains(inDate); // true 혹은 false 반환
        }

        /// <summary>
        /// Gives the duration a settlement would produce at this moment without changing any field,
        /// or 0 when ACManager reports that online time is not available.
        /// </summary>
        public int GetOfflineDuration()
        {
            if (!ACManager.I.isOnlineTime)
                return 0;

            return CalculateOfflineDuration(OfflineDuration, GetRecentAccessUtc(), ACManager.I.dateTimeUtc, PlayTime, GetMaxOfflineDuration());
        }

        /// <summary>
        /// Settles the interval since the anchor into OfflineDuration, clears PlayTime because it
        /// has already been subtracted, and moves the anchor to the later of now and the previous
        /// anchor. Because of that last step, a clock that jumps backward never moves the anchor
        /// back.
        /// </summary>
        public void SetRecentAccess()
        {
            var now = NormalizeUtc(ACManager.I.dateTimeUtc);
            var previousAccessUtc = GetRecentAccessUtc();
            OfflineDuration = CalculateOfflineDuration(OfflineDuration, previousAccessUtc, now, PlayTime, GetMaxOfflineDuration());
            PlayTime = 0;
            SetRecentAccessAnchor(now >= previousAccessUtc ? now : previousAccessUtc);
            SaveData(false, true);
        }

        /// <summary>
        /// Example: accumulated 100, anchor 10:00:00, now 11:00:00, play 600 gives 3600 elapsed,
        /// 3000 offline and 3100 in total, returned as is under a cap of 28800 or clipped to 3000
        /// under a cap of 3000. A current time before the anchor counts as 0 elapsed seconds, and a
        /// negative accumulated value, play time or cap counts as 0.
        /// </summary>
        public static int CalculateOfflineDuration(int accumulatedDuration, DateTime recentAccessUtc, DateTime currentTimeUtc, int activePlayTime, int maxDuration)
        {
            long elapsedSeconds = Math.Max(0, (long)(NormalizeUtc(currentTimeUtc) - NormalizeUtc(recentAccessUtc)).TotalSeconds);
            long offlineSeconds = Math.Max(0, elapsedSeconds - Math.Max(0, activePlayTime));
            long candidate = Math.Max(0, accumulatedDuration) + offlineSeconds;
            return (int)Math.Min(Math.Max(0, maxDuration), candidate);
        }

        /// <summary>
        /// Example: settled 3100 and claimed 3000 leave 100. A claim of 5000 leaves 0, and a
        /// negative claim removes nothing.
        /// </summary>
        public static int CalculateRemainingOfflineDuration(int settledDuration, int claimedDuration)
        {
            return Math.Max(0, settledDuration - Math.Max(0, claimedDuration));
        }

        /// <summary>
        /// Returns true only on the first call of each UTC date and records that date; later calls
        /// on the same date return false. It does not save the record itself.
        /// </summary>
        public bool CheckAndMarkUtcDay()
        {
            string currentDate = ACManager.I.dateTimeUtc.ToDate();
            if (DailyResetDateUtc != null && DailyResetDateUtc == currentDate)
                return false;

            DailyResetDateUtc = currentDate;
            return true;
        }

        /// <summary>
        /// Settles the interval the same way SetRecentAccess does, then subtracts the claimed
        /// seconds so any time not claimed stays in OfflineDuration. PlayTime is cleared, the
        /// anchor moves forward only, and the record is saved.
        /// </summary>
        public void GetOfflineReward(int claimedDurationSeconds)
        {
            var now = NormalizeUtc(ACManager.I.dateTimeUtc);
            var previousAccessUtc = GetRecentAccessUtc();
            var settledDuration = CalculateOfflineDuration(OfflineDuration, previousAccessUtc, now, PlayTime, GetMaxOfflineDuration());
            OfflineDuration = CalculateRemainingOfflineDuration(settledDuration, claimedDurationSeconds);
            PlayTime = 0; //플레이타임초기화
            SetRecentAccessAnchor(now >= previousAccessUtc ? now : previousAccessUtc);
            SaveData(true, true);
        }

        private int GetMaxOfflineDuration()
        {
            // The constant is cast to int and used as the cap in CalculateOfflineDuration; a
            // negative value gives a cap of 0.
            return (int)DM.I.GetConstValue("OfflineReward_Gain_Max_Time");
        }

        /// <summary>
        /// Uses the stored UTC ticks when they are a valid positive tick count. Otherwise it
        /// converts the local RecentAccess string with the configured time zone.
        /// </summary>
        private DateTime GetRecentAccessUtc()
        {
            if (RecentAccessUtcTicks > DateTime.MinValue.Ticks && RecentAccessUtcTicks <= DateTime.MaxValue.Ticks)
                return new DateTime(RecentAccessUtcTicks, DateTimeKind.Utc);

            var localAccess = DateTime.SpecifyKind(RecentAccess.ToDateTime(), DateTimeKind.Unspecified);
            try
            {
                var timeZone = DM.I.GetTimeZoneInfo(DM.I.GetTimeZoneId());
                if (timeZone != null)
                    return TimeZoneInfo.ConvertTimeToUtc(localAccess, timeZone);
            }
            catch (ArgumentException)
            {
            }

            // This is the last fallback, used when no time zone is found or the conversion throws.
            // The offset is the current local time minus current UTC; for example, local 18:00
            // against UTC 09:00 gives 9 hours, so a stored 12:00 becomes 03:00 UTC. The result is
            // clamped to the DateTime range.
            var currentLocalAsUtc = NormalizeUtc(ACManager.I.dateTimeUtc);
            var localOffset = ACManager.I.dateTime.Ticks - currentLocalAsUtc.Ticks;
            return new DateTime(Math.Max(DateTime.MinValue.Ticks, Math.Min(DateTime.MaxValue.Ticks, localAccess.Ticks - localOffset)), DateTimeKind.Utc);
        }

        /// <summary>
        /// Stores the exact UTC ticks and, where possible, the same instant as a local string in
        /// the configured time zone, so that both fields describe one moment.
        /// </summary>
        private void SetRecentAccessAnchor(DateTime accessTimeUtc)
        {
            var normalized = NormalizeUtc(accessTimeUtc);
            RecentAccessUtcTicks = normalized.Ticks;
            try
            {
                var timeZone = DM.I.GetTimeZoneInfo(DM.I.GetTimeZoneId());
                if (timeZone != null)
                {
                    RecentAccess = TimeZoneInfo.ConvertTimeFromUtc(normalized, timeZone).ToAll();
                    return;
                }
            }
            catch (ArgumentException)
            {
            }

            // When no time zone is available, the string takes the current local time, not the
            // converted anchor.
            RecentAccess = ACManager.I.dateTime.ToAll();
        }

        /// <summary>
        /// Local values are converted to UTC, but Unspecified values are only relabeled as UTC
        /// without shifting their clock time.
        /// </summary>
        private static DateTime NormalizeUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc)
                return value;
            if (value.Kind == DateTimeKind.Local)
                return value.ToUniversalTime();
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        /// <summary>
        /// Extends the ad-free period from the later of the stored finish time and now. Example:
        /// now 10:00 and +300 seconds turn a finish of 10:05 into 10:10, but turn a past finish of
        /// 9:55 into 10:05.
        /// </summary>
        public void AddFreeAdvertiseTime (int addSeconds)
        {
            if (!string.IsNullOrEmpty(FreeAdvertiseFinishTime))
            {
                DateTime finishTime = FreeAdvertiseFinishTime.ToDateTime();

                if (finishTime.ToTick() > ACManager.I.dateTime.ToTick())
                {
                    FreeAdvertiseFinishTime = finishTime.AddSeconds(addSeconds).ToAll();
                }
                else
                {
                    FreeAdvertiseFinishTime = ACManager.I.dateTime.AddSeconds(addSeconds).ToAll();
                }
            }
            else
            {
                FreeAdvertiseFinishTime = ACManager.I.dateTime.AddSeconds(addSeconds).ToAll();
            }

            SaveData(false, true);
        }

        /// <summary>
        /// Returns -1 when ads are removed, 0 when no finish time is stored or it has passed, and
        /// otherwise the whole seconds left.
        /// </summary>
        public int GetFreeAdvertiseRemainTime()
        {

            if (IsRemoveAdvertise)
                return -1;

            if (FreeAdvertiseFinishTime == null)
                return 0;

            if (String.IsNullOrEmpty(FreeAdvertiseFinishTime))
                return 0;
            else
            {
                DateTime finishTime = FreeAdvertiseFinishTime.ToDateTime();
                if (finishTime > ACManager.I.dateTime)
                {
                    // Fractions are cut off by the int cast: a finish at 10:05:30.9 with now at
                    // 10:00:00 gives 330.
                    return (int)((finishTime - ACManager.I.dateTime).TotalSeconds);
                }
            }
            return 0;
        }
    }
}
