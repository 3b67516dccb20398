/*
 * Drives the game through the offline reward. It checks what the popup shows, what the claim pays,
 * how time away is counted and capped, and how the offline level-up is gated and paid. LeftAgo
 * rewrites the periodic table so the next reward calculation sees a chosen time away. Opened waits
 * for a popup to be on screen, Field reads a non-public instance field by name, and Amount picks
 * one currency from a reward list. Saved reads a table back from the Realtime Database, and each
 * test starts the game before LeftAgo touches the tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Firebase.Auth;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Crow.Tests
{
    /// <summary>The offline reward (show, claim, level up).</summary>
    public class OfflineRewardTests
    {
        static DataManager DM => Singleton<DataManager>.Instance;

        static User.PeriodData Period => DM.GetTable<User.PeriodData>("PeriodicData");

        /// <summary>As the save of a player who left the game the given seconds ago.</summary>
        static void LeftAgo(int seconds)
        {
            // Clearing the carried-over duration and the play time leaves the gap to the access
            // time as the only time away.
            Period.OfflineDuration = 0;
            Period.PlayTime = 0;
            // A negative argument puts the access time in the future; LeftAgo(7200), for example,
            // sets it two hours before the game clock.
            Period.RecentAccessUtcTicks = ACManager.I.dateTimeUtc.AddSeconds(-seconds).Ticks;
        }

        static T Opened<T>() where T : Popup
        {
            // Both conditions are checked because a popup can be current while its object is still
            // inactive; the wait has a limit of 10.
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<T>() != null
                && Singleton<PopupManager>.Instance.GetCurrentPopup<T>().gameObject.activeInHierarchy, 10);
            return Singleton<PopupManager>.Instance.GetCurrentPopup<T>();
        }

        static F Field<F>(object owner, string name)
        {
            return (F)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        static double Amount(List<CostItem.Data> rewards, Chart.CostType type)
        {
            // Single throws unless exactly one entry has the type, so a missing or doubled
            // currency fails here.
            return rewards.Single(x => x.costType == type).amount;
        }

        static JObject Saved(string table)
        {
            // Needs a signed-in Firebase user; the table sits under users, the uid, then data and
            // the table name.
            string uid = FirebaseAuth.DefaultInstance.CurrentUser.UserId;
            var task = FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("data").Child(table).GetValueAsync();
            Game.RunUntil(() => task.IsCompleted, 10);
            string json = task.Result.GetRawJsonValue();
            return json == null ? null : JObject.Parse(json);
        }

        [Fact]
        public void OfflineReward_ShowsTheRewardForTheTimeAwayAndTheClaimPaysItAndRestartsTheClock()
        {
            Game.StartToMain();
            LeftAgo(2 * 3600);
            double gold = DM.GetCurrentCost(Chart.CostType.Gold);

            Singleton<UIManager>.Instance.ClickOfflineReward();
            var popup = Opened<PopupOfflineReward>();
            List<CostItem.Data> shown = Field<CostList>(popup, "rewardList").GetDatas();
            // Stage 1 pays 10 gold a kill and level 1 counts 10 kills a minute, for whole minutes away.
            double minutes = Amount(shown, Chart.CostType.Gold) / (10 * 10 * Singleton<StatusManager>.Instance.GoldRate);
            // Gold shown is minutes × 10 gold × 10 kills × the gold rate, so the quotient is the
            // minutes paid. That is at most 120 for 7200 seconds, and the range admits two fewer.
            Assert.InRange(minutes, 118, 120);
            Assert.Equal(Math.Floor(minutes), minutes);
            Assert.True(Field<ButtonUtil>(popup, "rewardButton").enable);

            popup.ClickReward();
            // The claim takes two clicks: the reward popup opens a check popup, and that popup's
            // own ClickReward pays.
            Opened<PopupOfflineRewardCheck>().ClickReward();

            Assert.Equal(gold + Amount(shown, Chart.CostType.Gold), DM.GetCurrentCost(Chart.CostType.Gold), 3);
            Assert.True(DM.GetTable<User.PlayerData>("PlayerData").Level > 1);
            // Only a remainder under one paid minute may stay, 0 to 59 seconds.
            Assert.InRange(Period.OfflineDuration, 0, 59);
            Assert.Empty(DM.GetOfflineRewardDatas());
            long anchor = Period.RecentAccessUtcTicks;
            Assert.InRange(new DateTime(anchor, DateTimeKind.Utc), ACManager.I.dateTimeUtc.AddSeconds(-5), ACManager.I.dateTimeUtc);
            // Polls the database until the new access time is there, so the reset is saved as well
            // as held.
            Game.RunUntil(() => (long?)Saved("PeriodicData")?["RecentAccessUtcTicks"] == anchor, 10);
        }

        [Fact]
        public void OfflineTime_IsTimeAwayLessPlayTimeCappedByTheConstAndNeverNegative()
        {
            var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // 600 carried over plus 3600 away less 900 played is 3300, which is under the 43200
            // cap.
            Assert.Equal(3300, User.PeriodData.CalculateOfflineDuration(600, t0, t0.AddHours(1), 900, 43200));
            // An access time one hour after now gives a negative gap, which is clamped to 0.
            Assert.Equal(0, User.PeriodData.CalculateOfflineDuration(0, t0, t0.AddHours(-1), 0, 43200));
            // 3300 less 3000 leaves 300; on the next line, 300 less 3000 is clamped to 0.
            Assert.Equal(300, User.PeriodData.CalculateRemainingOfflineDuration(3300, 3000));
            Assert.Equal(0, User.PeriodData.CalculateRemainingOfflineDuration(300, 3000));

            Game.StartToTitle();
            LeftAgo(20 * 3600);
            var capped = DM.GetOfflineRewardSnapshot();
            // Twenty hours is 72000 seconds, and it is reported as exactly the constant.
            Assert.Equal((int)DM.GetConstValue("OfflineReward_Gain_Max_Time"), capped.durationSeconds);

            // Under a whole minute away there is nothing to claim.
            LeftAgo(50);
            Assert.Empty(DM.GetOfflineRewardSnapshot().rewardDatas);

            // A clock behind the saved access time counts as no time away, and the anchor does not move back.
            LeftAgo(-600);
            long ahead = Period.RecentAccessUtcTicks;
            Assert.Equal(0, DM.GetOfflineRewardSnapshot().durationSeconds);
            DM.SetOnlineTime();
            Assert.Equal(0, Period.OfflineDuration);
            Assert.Equal(ahead, Period.RecentAccessUtcTicks);
        }

        [Fact]
        public void OfflineReward_LevelUpWaitsForTheTierMissionThenPaysTheTierRewardAndRaisesTheRate()
        {
            Game.StartToMain();
            Singleton<UIManager>.Instance.ClickOfflineReward();
            var popup = Opened<PopupOfflineReward>();
            var levelButton = Field<ButtonUtil>(popup, "levelButton");
            // Tier 2 asks for account level 2.
            Assert.False(levelButton.enable);

            // 100 exp charged as a cost raises the account level to at least 2.
            DM.ChargeCost(new CostItem.Data { type = CostItem.Type.COST, costType = Chart.CostType.Exp, amount = 100 });
            Assert.True(DM.GetTable<User.PlayerData>("PlayerData").Level >= 2);
            popup.UpdatePopup();
            Assert.True(levelButton.enable);

            double gold = DM.GetCurrentCost(Chart.CostType.Gold);
            popup.ClickLevelup();
            Assert.Equal(2, Period.OfflineLevel);
            Assert.True(DM.GetCurrentCost(Chart.CostType.Gold) > gold);
            // Tier 2 is the last: the button says so and stays off.
            Assert.False(levelButton.enable);
            Game.RunUntil(() => (int?)Saved("PeriodicData")?["OfflineLevel"] == 2, 10);

            // Tier 2 counts 15 kills a minute.
            LeftAgo(10 * 60 + 5);
            // Ten minutes and five seconds pays ten whole minutes. Dividing by those 10 minutes
            // and the gold rate leaves 10 gold a kill times 15 kills, which is 150.
            double perMinute = Amount(DM.GetOfflineRewardDatas(), Chart.CostType.Gold) / 10 / Singleton<StatusManager>.Instance.GoldRate;
            Assert.Equal(10 * 15, perMinute, 3);
        }
    }
}
