/*
 * Holds a player's mission state. Regular mission progress lives in parallel arrays Id, Count,
 * IsReceive and IsReceiveAds that share one index per mission. Alongside it are guide mission
 * counts, per-day surprise box counts, guild mission counts for ids 4001 to 4007 tied to a server
 * day string, and a new-mission set with its own window state. CheckDate clears daily and weekly
 * entries when the UTC date moves on, and UpdateCount runs it before adding progress. RegistData
 * records baseline values in DataManager, and GetParam then adds only the fields DataManager
 * reports as changed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Crow;

using Crow.Guild;
using Crow;
using static User.MissionData;
using Firebase.Functions;
using static Chart;


using Newtonsoft.Json;
using User;


namespace User
{
    public class MissionData : UserData
    {
        #region Series Mission
        public int[] Id;
        public double[] Count;
        public bool[] IsReceive;
        public bool[] IsReceiveAds;

        public int GuideIdx;
        /// <summary>
        /// GuideCount is indexed from 0, while UpdateGuideCount takes a 1-based index.
        /// </summary>
        public double[] GuideCount;

        public string PlayDate;
        public int MailBoxAdsCount;
        public bool RingEnhanceCatchUpGranted;
        #endregion  시리즈

        #region GuildMission
        public string GuildMissionDay = "";
        /// <summary>
        /// One slot per guild mission id 4001 to 4007, at index missionId - 4001.
        /// </summary>
        public int[] GuildMissionCounts = new int[7];
        /// <summary>
        /// Returns true only when it resets the counts: on a new valid day, or when the array is
        /// null or not 7 long. A serverDay that is invalid, or that sorts before a valid stored day
        /// by ordinal string comparison, changes nothing and returns false, so the stored day never
        /// moves backwards.
        /// </summary>
        public bool ObserveGuildMissionDay(string serverDay)
        {
            if (!GuildEconomyRules.ValidDay(serverDay)) return false;
            if (GuildEconomyRules.ValidDay(GuildMissionDay) &&
                string.CompareOrdinal(serverDay, GuildMissionDay) < 0) return false;
            if (GuildMissionDay != serverDay || GuildMissionCounts == null || GuildMissionCounts.Length != 7)
            {
                GuildMissionDay = serverDay;
                GuildMissionCounts = new int[7];
                return true;
            }
            return false;
        }
        public long GuildMissionProgress(int missionId, string serverDay)
        {
            // Gives 0 for any other day, a malformed array or an id outside 4001 to 4007; for
            // example, id 4003 on the stored day reads index 2, and a negative count is read as 0.
            return GuildMissionDay == serverDay && GuildMissionCounts != null && GuildMissionCounts.Length == 7 &&
                missionId >= 4001 && missionId <= 4007 ?
                Math.Max(0, GuildMissionCounts[missionId - 4001]) : 0;
        }
        public bool AddGuildMissionProgress(
            int missionId, string serverDay, double amount, bool sum, long target = int.MaxValue)
        {
            // Repeats the day checks of ObserveGuildMissionDay so an invalid or earlier day is
            // rejected before anything is reset.
            if (missionId < 4001 || missionId > 4007 || !GuildEconomyRules.ValidDay(serverDay) ||
                GuildEconomyRules.ValidDay(GuildMissionDay) &&
                string.CompareOrdinal(serverDay, GuildMissionDay) < 0) return false;
            // May clear all seven counts first, so progress on a new day starts from 0.
            bool reset = ObserveGuildMissionDay(serverDay);
            int index = missionId - 4001;
            long before = GuildMissionCounts[index];
            // The target is capped at int.MaxValue before AddProgress, and the result is stored
            // back as int.
            long after = GuildEconomyRules.AddProgress(
                before, amount, sum, Math.Min(int.MaxValue, target));
            GuildMissionCounts[index] = (int)after;
            // True when the day was reset or this count changed; this method itself does not call
            // SaveData.
            return reset || before != after;
        }
        #endregion  길드

        
        #region Mission
        /// <summary>
        /// 신규 미션이 콘텐츠 해금을 기다리는 중인지 여부.
        /// </summary>
        public bool IsNewMissionWaitingForUnlock =>
            NewMissionIds != null && NewMissionWindowState == NewMissionWindowStateValue.WaitingForUnlock;

        /// <summary>
        /// Moves the window from WaitingForUnlock to StartedAtUnlock, restarting its date and day
        /// count from today; it returns false and changes nothing when not waiting or not online.
        /// </summary>
        public bool TryStartNewMissionWindow()
        {
            if (!IsNewMissionWaitingForUnlock || !Singleton<ACManager>.Instance.isOnlineTime) return false;
            NewMissionStartDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
            NewMissionDateCount = 1;
            NewMissionWindowState = NewMissionWindowStateValue.StartedAtUnlock;
            SaveData();
            return true;
        }
        /// <summary>
        /// Moves a window still in StartedAtCreation back to WaitingForUnlock, but only while
        /// content is locked and no new-mission or bonus reward has been received.
        /// NewMissionStartDate is left as it was, and nothing is saved here.
        /// </summary>
        public bool TryDeferLegacyNewMissionWindow(bool contentUnlocked)
        {
            if (NewMissionIds == null ||
                NewMissionWindowState != NewMissionWindowStateValue.StartedAtCreation || contentUnlocked) return false;
            if (NewMissionReceives != null && NewMissionReceives.Any(x => x)) return false;
            if (NewMissionBonusReceives != null && NewMissionBonusReceives.Any(x => x)) return false;
            NewMissionWindowState = NewMissionWindowStateValue.WaitingForUnlock;
            NewMissionDateCount = 1;
            return true;
        }

        public override UserData Create(string name)
        {
            tableName = name;

            // Id gets the mission ids in DataManager order; Count and both receive flags start at
            // 0 and false at matching indexes.
            List <int> ms = Singleton<DataManager>.Instance.GetMissionIds();

            Id = new int[ms.Count];
            Count = new double[ms.Count];
            IsReceive = new bool[ms.Count];
            IsReceiveAds = new bool[ms.Count];

            PlayDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();

            for (int i = 0; i < ms.Count; i++)
                Id[i] = ms[i];

            GuideIdx = 1;
            GuideCount = new double[Singleton<DataManager>.Instance.GetGuideMisionLength()];
            MailBoxAdsCount = 0;
            RingEnhanceCatchUpGranted = true;
            // Fills the new-mission arrays and leaves the window in WaitingForUnlock until
            // TryStartNewMissionWindow runs.
            CreateNewMission();

            return this;
        }

        /// <summary>
        /// Aligns the saved arrays with the chart's id list and returns whether anything changed;
        /// it does not save.
        /// </summary>
        public bool SyncMissionIds(int[] chartIds)
        {
            if (chartIds == null) return false;
            int currentLength = Id != null ? Id.Length : 0;
            // No rebuild happens when the ids match in the same order and every parallel array has
            // the same length; a reordered list counts as a change.
            bool unchanged = currentLength == chartIds.Length &&
                             Count != null && Count.Length == currentLength &&
                             IsReceive != null && IsReceive.Length == currentLength &&
                             IsReceiveAds != null && IsReceiveAds.Length == currentLength;
            if (unchanged)
            {
                for (int i = 0; i < chartIds.Length; i++)
                {
                    if (Id[i] != chartIds[i])
                    {
                        unchanged = false;
                        break;
                    }
                }
            }
            if (unchanged) return false;

            Dictionary<int, int> oldIndexById = new Dictionary<int, int>();
            for (int i = 0; i < currentLength; i++)
            {
                int oldId = Id[i];
                // For a duplicated old id, only its first index is kept.
                if (!oldIndexById.ContainsKey(oldId)) oldIndexById.Add(oldId, i);
            }

            int[] newIds = new int[chartIds.Length];
            double[] newCounts = new double[chartIds.Length];
            bool[] newIsReceive = new bool[chartIds.Length];
            bool[] newIsReceiveAds = new bool[chartIds.Length];
            // Values carry over by id, not by position. For example, old Id [10,20,30] with Count
            // [5,7,9] and chart [20,40] give Id [20,40] and Count [7,0]: 10 and 30 are dropped,
            // and the new 40 starts at 0 and not received.
            for (int i = 0; i < chartIds.Length; i++)
            {
                int mid = chartIds[i];
                newIds[i] = mid;
                int oldIdx;
                if (oldIndexById.TryGetValue(mid, out oldIdx))
                {
                    if (Count != null && oldIdx < Count.Length) newCounts[i] = Count[oldIdx];
                    if (IsReceive != null && oldIdx < IsReceive.Length) newIsReceive[i] = IsReceive[oldIdx];
                    if (IsReceiveAds != null && oldIdx < IsReceiveAds.Length) newIsReceiveAds[i] = IsReceiveAds[oldIdx];
                }
            }

            Id = newIds;
            Count = newCounts;
            IsReceive = newIsReceive;
            IsReceiveAds = newIsReceiveAds;
            return true;
        }

        public override void RegistData()
        {
            // Records the current values as the baseline that GetParam compares against; null
            // guild values are registered as an empty day and seven zeros, the same substitutes
            // GetParam uses.
            Singleton<DataManager>.Instance.RegistUserData(tableName, "Id", ExtensionMethods.ToPlainValues(Id));
            Singleton<DataManager>.Instance.RegistUserData(tableName, "Count", ExtensionMethods.ToPlainValues(Count));
            Singleton<DataManager>.Instance.RegistUserData(tableName, "IsReceive", ExtensionMethods.ToPlainValues(IsReceive));
            Singleton<DataManager>.Instance.RegistUserData(tableName, "IsReceiveAds", ExtensionMethods.ToPlainValues(IsReceiveAds));

            Singleton<DataManager>.Instance.RegistUserData(tableName, "GuideIdx", GuideIdx);
            Singleton<DataManager>.Instance.RegistUserData(tableName, "GuideCount", ExtensionMethods.ToPlainValues(GuideCount));
            Singleton<DataManager>.Instance.RegistUserData(tableName, "PlayDate", PlayDate);

            Singleton<DataManager>.Instance.RegistUserData(tableName, "SurpriseBoxCount", ExtensionMethods.ToPlainValues(SurpriseBoxCount));
            Singleton<DataManager>.Instance.RegistUserData(tableName, "MailBoxAdsCount", MailBoxAdsCount);

            Singleton<DataManager>.Instance.RegistUserData(tableName, "RingEnhanceCatchUpGranted", RingEnhanceCatchUpGranted);
            Singleton<DataManager>.Instance.RegistUserData(tableName, "GuildMissionDay", GuildMissionDay ?? "");
            Singleton<DataManager>.Instance.RegistUserData(tableName, "GuildMissionCounts",
                ExtensionMethods.ToPlainValues(GuildMissionCounts ?? new int[7]));

            // New-mission fields are skipped while NewMissionIds is null, matching the same check
            // in GetParam.
            if (NewMissionIds == null)
                return;

            Singleton<DataManager>.Instance.RegistUserData(tableName, "NewMissionIds", ExtensionMethods.ToPlainValues(NewMissionIds));
            Singleton<DataManager>.Instance.RegistUserData(tableName, "NewMissionCounts", ExtensionMethods.ToPlainValues(NewMissionCounts));
            Singleton<DataManager>.Instance.RegistUserData(tableName, "NewMissionReceives", ExtensionMethods.ToPlainValues(NewMissionReceives));
            Singleton<DataManager>.Instance.RegistUserData(tableName, "NewMissionBonusIds", ExtensionMethods.ToPlainValues(NewMissionBonusIds));
            Singleton<DataManager>.Instance.RegistUserData(tableName, "NewMissionBonusReceives", ExtensionMethods.ToPlainValues(NewMissionBonusReceives));
            Singleton<DataManager>.Instance.RegistUserData(tableName, "NewMissionStartDate", NewMissionStartDate);
            Singleton<DataManager>.Instance.RegistUserData(tableName, "NewMissionDateCount", NewMissionDateCount);
            Singleton<DataManager>.Instance.RegistUserData(tableName, "NewMissionWindowState", NewMissionWindowState);
        }

        public void CreateNewMission()
        {
            // Rebuilds every new-mission array from the NewMission and NewMissionBonus charts, so
            // progress and received flags go back to 0 and false.
            NewMissionTable ms = Singleton<DataManager>.Instance.GetChart<NewMissionTable>("NewMission");

            int[] missionIds = ms.rows.Select(x => x.NewMissionTable_Id).ToArray();
            NewMissionIds = new int[missionIds.Length];

            for (int i = 0; i < missionIds.Length; i++)
                NewMissionIds[i] = missionIds[i];

            NewMissionCounts = new double[NewMissionIds.Length];
            NewMissionReceives = new bool[NewMissionIds.Length];

            NewMissionBonusTable bs = Singleton<DataManager>.Instance.GetChart<NewMissionBonusTable>("NewMissionBonus");
            int[] bonusIds = bs.rows.Select(x => x.NewMissionBonusTable_Id).ToArray();
            NewMissionBonusIds = new int[bonusIds.Length];

            for (int i = 0; i < bonusIds.Length; i++)
                NewMissionBonusIds[i] = bonusIds[i];

            NewMissionBonusReceives = new bool[NewMissionBonusIds.Length];
            NewMissionStartDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
            NewMissionDateCount = 1;
            NewMissionWindowState = NewMissionWindowStateValue.WaitingForUnlock;
        }

        /// <summary>
        /// Values stored in NewMissionWindowState; 0, StartedAtCreation, is also the int field's
        /// default.
        /// </summary>
        public static class NewMissionWindowStateValue
        {
            public const int StartedAtCreation = 0;
            public const int WaitingForUnlock = 1;
            public const int StartedAtUnlock = 2;
        }

        public void CheckDate()
        {
            if (!Singleton<ACManager>.Instance.isOnlineTime)
                return;

            if (PlayDate == null)
                PlayDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();

            // playDate keeps the stored date from before the daily block below rewrites PlayDate,
            // so the weekly check still compares against the old date.
            DateTime playDate = PlayDate.ToDateTime();

            // 일일 미션 초기화
            if (PlayDate.IsFutureDate(Singleton<ACManager>.Instance.dateTimeUtc))
            {
                // Only daily-category ids that exist in Id are reset; a chart id missing from Id
                // is skipped.
                int[] ids = Singleton<DataManager>.Instance.GetChart<MissionTable>("Mission").rows.Where(x => x.Category == MissionCategory.Daily).Select(x => x.MissionTable_Id).ToArray();
                for (int i = 0; i < ids.Length; i++)
                {
                    if (Id.Contains(ids[i]))
                    {
                        int idx = Array.IndexOf(Id, ids[i]);
                        Count[idx] = 0;
                        IsReceive[idx] = false;
                        IsReceiveAds[idx] = false;
                    }
                }

                PlayDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
                // Surprise box counts and the mailbox ad count also start over with each new day.
                SurpriseBoxCount.Clear();
                MailBoxAdsCount = 0;

                // 신규 미션
                if (NewMissionIds != null && NewMissionIds.Length > 0)
                {
                    NewMissionTable newMissionChart = Singleton<DataManager>.Instance
                        .GetChart<NewMissionTable>("NewMission");
                    if (newMissionChart != null)
                    {
                        // NewMissionDateCount rises by at most 1 per call, only while not waiting
                        // for unlock and once NewMissionStartDate passes, and never past the
                        // highest Date in the chart; with a highest Date of 7, a count of 7 stays
                        // 7.
                        int maxDate = newMissionChart.rows.Max(x => x.Date);
                        if (!IsNewMissionWaitingForUnlock && maxDate > NewMissionDateCount &&
                           NewMissionStartDate.IsFutureDate(Singleton<ACManager>.Instance.dateTimeUtc))
                        {
                            NewMissionDateCount++;
                        }

                        // Reported whenever this branch runs with a chart, even when the count did
                        // not change.
                        Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.NewMission_Date_Open, 1, NewMissionDateCount, true);
                    }
                }
            }

            // 주간 미션 초기화
            if (Singleton<ACManager>.Instance.dateTimeUtc > playDate
                && !Singleton<ACManager>.Instance.dateTimeUtc.IsSameWeek(playDate))
            {
                // Runs when now is later than the old play date and IsSameWeek reports a different
                // week; it resets weekly entries the same way as daily ones, then moves PlayDate
                // to today.
                int[] ids = Singleton<DataManager>.Instance.GetChart<MissionTable>("Mission").rows.Where(x => x.Category == MissionCategory.Weekly).Select(x => x.MissionTable_Id).ToArray();

                for (int i = 0; i < ids.Length; i++)
                {
                    if (Id.Contains(ids[i]))
                    {
                        int idx = Array.IndexOf(Id, ids[i]);
                        Count[idx] = 0;
                        IsReceive[idx] = false;
                        IsReceiveAds[idx] = false;
                    }
                }
                PlayDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
            }
        }

        public override Param GetParam()
        {
            // Each field is added only when IsChangeUserData reports it differs from the value
            // DataManager holds, so unchanged fields are left out of the Param.
            Param param = new Param();
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "Id", ExtensionMethods.ToPlainValues(Id))) param.Add("Id", ExtensionMethods.ToPlainValues(Id));
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "Count", ExtensionMethods.ToPlainValues(Count))) param.Add("Count", ExtensionMethods.ToPlainValues(Count));
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "IsReceive", ExtensionMethods.ToPlainValues(IsReceive))) param.Add("IsReceive", ExtensionMethods.ToPlainValues(IsReceive));
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "IsReceiveAds", ExtensionMethods.ToPlainValues(IsReceiveAds))) param.Add("IsReceiveAds", ExtensionMethods.ToPlainValues(IsReceiveAds));
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "GuideIdx", GuideIdx)) param.Add("GuideIdx", GuideIdx);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "GuideCount", ExtensionMethods.ToPlainValues(GuideCount))) param.Add("GuideCount", ExtensionMethods.ToPlainValues(GuideCount));
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "PlayDate", PlayDate)) param.Add("PlayDate", PlayDate);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "SurpriseBoxCount", ExtensionMethods.ToPlainValues(SurpriseBoxCount))) param.Add("SurpriseBoxCount", ExtensionMethods.ToPlainValues(SurpriseBoxCount));
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "MailBoxAdsCount", MailBoxAdsCount)) param.Add("MailBoxAdsCount", MailBoxAdsCount);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "RingEnhanceCatchUpGranted", RingEnhanceCatchUpGranted)) param.Add("RingEnhanceCatchUpGranted", RingEnhanceCatchUpGranted);
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName,
                "GuildMissionDay", GuildMissionDay ?? "")) param.Add("GuildMissionDay", GuildMissionDay ?? "");
            // Uses the same substitute as RegistData for a null array.
            int[] guildCounts = GuildMissionCounts ?? new int[7];
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "GuildMissionCounts", ExtensionMethods.ToPlainValues(guildCounts)))
                param.Add("GuildMissionCounts", ExtensionMethods.ToPlainValues(guildCounts));

            if (NewMissionIds == null)
                return param;

            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "NewMissionIds", ExtensionMethods.ToPlainValues(NewMissionIds)))
                param.Add("NewMissionIds", ExtensionMethods.ToPlainValues(NewMissionIds));

            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "NewMissionCounts", ExtensionMethods.ToPlainValues(NewMissionCounts)))
                param.Add("NewMissionCounts", ExtensionMethods.ToPlainValues(NewMissionCounts));

            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "NewMissionReceives", ExtensionMethods.ToPlainValues(NewMissionReceives)))
                param.Add("NewMissionReceives", ExtensionMethods.ToPlainValues(NewMissionReceives));

            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "NewMissionBonusIds", ExtensionMethods.ToPlainValues(NewMissionBonusIds)))
                param.Add("NewMissionBonusIds", ExtensionMethods.ToPlainValues(NewMissionBonusIds));

            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "NewMissionBonusReceives", ExtensionMethods.ToPlainValues(NewMissionBonusReceives)))
                param.Add("NewMissionBonusReceives", ExtensionMethods.ToPlainValues(NewMissionBonusReceives));

            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "NewMissionStartDate", NewMissionStartDate))
                param.Add("NewMissionStartDate", NewMissionStartDate);

            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "NewMissionDateCount", NewMissionDateCount))
                param.Add("NewMissionDateCount", NewMissionDateCount);

            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "NewMissionWindowState", NewMissionWindowState))
                param.Add("NewMissionWindowState", NewMissionWindowState);

            return param;
        }

        public void UpdateCount(int id, double count, bool sum)
        {
            // Runs the date reset first, so progress on a new day is added after the old daily and
            // weekly counts were cleared.
            CheckDate();

            int idx = Array.IndexOf(Id, id);
            if (idx < 0)
            {
                UnityEngine.Debug.LogWarning($"[MissionData] UpdateCount: id {id} not found in Id array.");
                return;
            }

            // sum adds to the stored count, and otherwise the count is replaced: with 3 stored and
            // count 2, sum gives 5 and replace gives 2.
            if (sum)
                Count[idx] += count;
            else
                Count[idx] = count;

            // PlayDate moves to today on every update, after CheckDate has already compared it.
            PlayDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
            SaveData();
        }

        public void Receive(int id)
        {
            int idx = Array.IndexOf(Id, id);
            if (idx < 0)
            {
                UnityEngine.Debug.LogWarning($"[MissionData] Receive: id {id} not found.");
                return;
            }

            // Marks the free claim only; ReceiveAds marks the ad claim separately, and CheckDate
            // clears both for daily and weekly missions.
            IsReceive[idx] = true;
            SaveData();
        }

        public void ReceiveAds(int id)
        {
            int idx = Array.IndexOf(Id, id);
            if (idx < 0)
            {
                UnityEngine.Debug.LogWarning($"[MissionData] ReceiveAds: id {id} not found.");
                return;
            }

            IsReceiveAds[idx] = true;
            SaveData();
        }

        public void ReceiveRepeat(int id, double count)
        {
            int idx = Array.IndexOf(Id, id);
            if (idx < 0)
            {
                UnityEngine.Debug.LogWarning($"[MissionData] ReceiveRepeat: id {id} not found.");
                return;
            }

            // Subtracts the spent amount instead of zeroing, so any surplus stays: a Count of 25
            // with count 10 leaves 15.
            Count[idx] -= count;
            SaveData();
        }
        #endregion

        #region GuideMission
        public void UpdateGuideCount(int idx, double count, bool sum)
        {
            // idx is 1-based: idx 1 writes GuideCount[0], and idx 0 throws
            // IndexOutOfRangeException.
            if (sum) GuideCount[idx - 1] += count;
            else GuideCount[idx - 1] = count;
            SaveData();
        }
        #endregion

        #region 상자
        /// <summary>
        /// Counts per box id, cleared by CheckDate on a new day.
        /// </summary>
        public Dictionary<int, int> SurpriseBoxCount = new Dictionary<int, int>();

        public void AddSurpriseBox(int id, int count = 1)
        {
            // MissionManager.CheckSurpriseBoxCount receives the new total after this update, not
            // the added amount.
            if (SurpriseBoxCount.ContainsKey(id))
                SurpriseBoxCount[id] += count;
            else
                SurpriseBoxCount.Add(id, count);

            // 의뢰서 카운트 체크
            Singleton<MissionManager>.Instance.CheckSurpriseBoxCount(id, SurpriseBoxCount[id]);
            Singleton<UIManager>.Instance.CheckAutoSurprise();

            SaveData();
        }

        public int GetSurpriseBoxCount(int id)
        {
            if (SurpriseBoxCount.ContainsKey(id))
                return SurpriseBoxCount[id];
            else
                return 0;
        }
        #endregion

        #region 신규 미션
        public int[] NewMissionIds;
        public double[] NewMissionCounts;
        public bool[] NewMissionReceives;
        public int[] NewMissionBonusIds;
        public bool[] NewMissionBonusReceives;
        public string NewMissionStartDate;
        /// <summary>
        /// Day count of the new-mission window, raised by CheckDate and restarted at 1 when the
        /// window starts or is deferred.
        /// </summary>
        public int NewMissionDateCount;
        public int NewMissionWindowState;

        public void UpdateCountNewMission(int id, double count, bool sum)
        {
            // Ignored when there is no new-mission set or the id is not in it; unlike UpdateCount,
            // no date check runs first.
            if (NewMissionIds == null || !NewMissionIds.Contains(id)) return;

            if (sum) NewMissionCounts[Array.IndexOf(NewMissionIds, id)] += count;
            else NewMissionCounts[Array.IndexOf(NewMissionIds, id)] = count;

            SaveData();
        }
        #endregion

    }
}
