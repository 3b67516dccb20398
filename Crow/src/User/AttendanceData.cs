/*
 * Tracks a player's attendance on two tracks. The first is a daily reward cycle built from
 * lastDate, count, repeat and the free and ad reward flags. The second is a weekly and
 * continuation track that only advances while newAttendanceEligible passes NewAttendancePolicy.
 * Create fills the defaults for a new account, and GetParam packs the saved fields into a Param.
 * CheckDate moves both tracks forward when ACManager's UTC date passes the stored date, then
 * refreshes the UI alerts.
 */
using System;
using System.Linq;
using Crow;
using Newtonsoft.Json;

namespace User
{
    public class AttendanceData : UserData
    {
        public string lastDate;
        public int count;
        /// <summary>
        /// CheckDate only advances count on a date change when this is true, so a day without a
        /// claimed free reward keeps the same count.
        /// </summary>
        public bool rewardFree;
        public bool rewardAds;
        public int repeat;
        public int monthlyCount;

        #region 출석 이벤트 데이터
        public int weekCount;
        public string weekDate;
        public bool weekReceive;

        // 이어출석
        public int weekContinueCount;
        public bool weekContinueReceive;
        #endregion
        #region 표준 출석 메타데이터
        /// <summary>
        /// Create sets this to true for new accounts; false marks an account that
        /// OpenNewAttendanceForExistingAccount has not opened yet.
        /// </summary>
        public bool newAttendanceEligible;
        #endregion

        public override UserData Create(string name)
        {
            tableName = name;
            lastDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
            count = 1;
            rewardFree = false;
            rewardAds = false;


            weekCount = 1;
            weekDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();

            weekContinueCount = 1;

            weekReceive = false;
            weekContinueReceive = false;
            newAttendanceEligible = true;

            return this;
        }

        public override Param GetParam()
        {
            Param param = new Param();
            param.Add("lastDate", lastDate);
            param.Add("count", count);
            param.Add("rewardFree", rewardFree);
            param.Add("rewardAds", rewardAds);
            param.Add("repeat", repeat);

            // A null weekDate is replaced in the field itself, not only in the Param, and
            // CheckDate later turns an empty weekDate into today.
            if(weekDate == null)
            {
                weekDate = "";
            }
            param.Add("weekCount", weekCount);
            param.Add("weekDate", weekDate);
            param.Add("weekReceive", weekReceive);

            param.Add("weekContinueCount", weekContinueCount);
            param.Add("weekContinueReceive", weekContinueReceive);
            param.Add("newAttendanceEligible", newAttendanceEligible);
            return param;
        }

        /// <summary>
        /// CheckDate stops before the weekly track when this returns false, including when
        /// AppReviewMode changes the policy's answer.
        /// </summary>
        public bool IsNewAttendanceEligible()
        {
            return NewAttendancePolicy.IsEligible(newAttendanceEligible, AppReviewMode.IsEnabled);
        }

        public void OpenNewAttendanceForExistingAccount()
        {
            // Runs only for a stored flag of false and only while ACManager reports online time;
            // once it sets the flag to true and saves, later calls return here at once.
            if (newAttendanceEligible || !Singleton<ACManager>.Instance.isOnlineTime) return;

            var today = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
            weekCount = 1;
            weekDate = today;
            weekReceive = false;
            weekContinueCount = 1;
            weekContinueReceive = false;
            newAttendanceEligible = true;
            SaveData();

            // With no UIManager instance the UI refresh is skipped, but the change above is
            // already saved.
            if (Singleton<UIManager>.HasInstance)
            {
                Singleton<UIManager>.Instance.CheckEvent();
                Singleton<UIManager>.Instance.UpdateAlertAttendance();
                Singleton<UIManager>.Instance.UpdateAlertMenu();
            }
        }

        public void CheckDate()
        {
            if (!Singleton<ACManager>.Instance.isOnlineTime) return;
            if (lastDate.IsFutureDate(Singleton<ACManager>.Instance.dateTimeUtc))
            {
                lastDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
                
                if (rewardFree)
                {
                    count++;

                    // count wraps only after passing the last chart row's date: with a last row
                    // date of 28, count 28 becomes 29, so count returns to 1 and repeat goes up by
                    // one. Last throws on an empty Attendance chart.
                    if (Singleton<DataManager>.Instance.GetChart<Chart.AttendanceTable>("Attendance").rows.Last().date < count)
                    {
                        count = 1;
                        repeat++;
                    }
                    rewardFree = false;
                    rewardAds = false;
                }

                if (Singleton<BattleManager>.HasInstance)
                {
                    Singleton<BattleManager>.Instance.CheckOpenAttendance();
                }

                if(Singleton<UIManager>.HasInstance)
                {
                    Singleton<UIManager>.Instance.UpdateAlertAttendance();
                    Singleton<UIManager>.Instance.UpdateAlertMenu();
                }
            }

            // Placed after the daily block and before the eligibility check, so an existing
            // account opened here has its weekly track checked in this same call.
            OpenNewAttendanceForExistingAccount();
            if (!IsNewAttendanceEligible()) return;

            // 주간출석 날짜가 비어 있으면 오늘로 설정
            if (weekDate == null || string.IsNullOrEmpty(weekDate))
            {
                weekDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
            }

            if (weekDate.IsFutureDate(Singleton<ACManager>.Instance.dateTimeUtc))
            {
                // Both times are parsed from date strings, so CalculateContinueCount gets whole
                // days rather than times of day.
                DateTime lastTime = weekDate.ToDateTime();
                DateTime nowTime = Singleton<ACManager>.Instance.dateTimeUtc.ToDate().ToDateTime();

                // weekCount rises only when the previous weekly reward was received; otherwise the
                // count stays and only the date moves on.
                if (weekReceive)
                {
                    weekCount++;
                    weekReceive = false;
                }

                // 이어출석 (갱신)
                weekContinueCount = NewAttendancePolicy.CalculateContinueCount(
                    weekContinueReceive,
                    weekContinueCount,
                    lastTime,
                    nowTime);
                weekDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
                weekContinueReceive = false;

                if (Singleton<UIManager>.HasInstance)
                {
                    Singleton<UIManager>.Instance.CheckEvent();
                    Singleton<UIManager>.Instance.UpdateAlertAttendance();
                    Singleton<UIManager>.Instance.UpdateAlertMenu();
                }
            }
        }
    }
}
