using System;
using System.Linq;
using Firebase.Auth;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Job 7: the offline reward (show, claim, level up).</summary>
    public class OfflineRewardTests
    {
        static DataManager DM => Singleton<DataManager>.Instance;

        static User.PeriodData Period => DM.GetTable<User.PeriodData>("PeriodicData");

        /// <summary>As a save from a player who left the game the given seconds ago.</summary>
        static void LeftAgo(int seconds)
        {
            Period.OfflineDuration = 0;
            Period.PlayTime = 0;
            Period.RecentAccessUtcTicks = ACManager.I.dateTimeUtc.AddSeconds(-seconds).Ticks;
        }

        static T Opened<T>() where T : Popup
        {
            Game.RunUntil(() => Game.Find<T>() != null && Game.Find<T>().gameObject.activeInHierarchy, 10);
            return Game.Find<T>();
        }

        static JObject Saved(string table)
        {
            string uid = FirebaseAuth.DefaultInstance.CurrentUser.UserId;
            var task = FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("data").Child(table).GetValueAsync();
            Game.RunUntil(() => task.IsCompleted, 10);
            string json = task.Result.GetRawJsonValue();
            return json == null ? null : JObject.Parse(json);
        }

        static void Engine_Run(double s)
        {
            double end = Time.realtimeSinceStartup + s;
            UnityEngine.Headless.Engine.RunUntil(() => Time.realtimeSinceStartup >= end, s + 5);
        }

        [Fact]
        public void OfflineReward_ShowsTheTimeAwayAndClaimPaysGoldAndExpAndResetsTheClock()
        {
            Game.StartToMain();
            LeftAgo(2 * 3600);
            double gold = DM.GetCurrentCost(Chart.CostType.Gold);
            double exp = DM.GetTable<User.PlayerData>("PlayerData").Exp;

            Console.WriteLine("PROBE unlock=" + DM.CheckUnlock(Chart.ContentsCategory.OfflineReward, Chart.ContentsSubCategory.Main));
            Singleton<UIManager>.Instance.ClickOfflineReward();
            for (int f = 0; f < 100; f++) { UnityEngine.Headless.Engine.RunFrame(); var pp = Singleton<PopupManager>.Instance.GetCurrentPopup<PopupOfflineReward>(); Console.WriteLine("PROBE frame t=" + Time.realtimeSinceStartup + " cur=" + (pp != null) + " act=" + (pp != null && pp.gameObject.activeInHierarchy) + " find=" + (Game.Find<PopupOfflineReward>() != null)); }
            Engine_Run(2);
            foreach (var p in UnityEngine.Object.FindObjectsByType<Popup>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Console.WriteLine("PROBE popup " + p.GetType().Name + " self=" + p.gameObject.activeSelf + " hier=" + p.gameObject.activeInHierarchy);
            var popup = Opened<PopupOfflineReward>();
            var shown = DM.GetOfflineRewardSnapshot();
            Assert.InRange(shown.durationMinutes, 120, 121);
            // Stage 1 pays 10 gold and 5 exp per enemy, level 1 counts 10 enemies a minute.
            double goldShown = shown.rewardDatas.Single(x => x.costType == Chart.CostType.Gold).amount;
            Assert.Equal(10 * 10 * Singleton<StatusManager>.Instance.GoldRate * shown.durationMinutes, goldShown, 3);

            popup.ClickReward();
            var check = Opened<PopupOfflineRewardCheck>();
            check.ClickReward();

            Assert.Equal(gold + goldShown, DM.GetCurrentCost(Chart.CostType.Gold), 3);
            Assert.True(DM.GetTable<User.PlayerData>("PlayerData").Exp > exp || DM.GetTable<User.PlayerData>("PlayerData").Level > 1);
            Assert.True(Period.OfflineDuration < 60);
            Assert.Empty(DM.GetOfflineRewardDatas());
            Game.RunUntil(() => Saved("PeriodicData") != null && (long)Saved("PeriodicData")["RecentAccessUtcTicks"] == Period.RecentAccessUtcTicks, 10);
        }
    }
}
