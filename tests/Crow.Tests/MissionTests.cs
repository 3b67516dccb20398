/*
 * Tests missions, guide missions, attendance, the pass, event missions and shop, the dice board
 * and hot time against the running Main scene. Progress goes in through
 * DataManager.UpdateMissionCount, and claims go through list rows built from their prefabs,
 * through popup buttons, or through a list's private click handler. Gems and other currencies are
 * read before and after each claim, and each claim is repeated to prove it pays once. A new server
 * day is simulated by setting a stored date to Yesterday; private popup or cheat fields are
 * reached through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Headless;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Missions, guide missions, attendance, the pass, season events and hot time.</summary>
    public class MissionTests
    {
        static DataManager Data => Singleton<DataManager>.Instance;
        static double Gems => Data.GetCurrentCost(Chart.CostType.Gem);
        static User.MissionData Missions => Data.GetTable<User.MissionData>("MissionData");
        /// <summary>
        /// Yesterday is the server's UTC clock minus one day, in the tables' date format. Storing
        /// it as a last-played date makes the next check see a new day without waiting for one.
        /// </summary>
        static string Yesterday => Singleton<ACManager>.Instance.dateTimeUtc.AddDays(-1).ToDate();

        /// <summary>
        /// The condition never holds, so this simply runs frames for the given number of seconds.
        /// </summary>
        static void Wait(double seconds) => Engine.RunUntil(() => false, seconds);

        /// <summary>A list row as its list makes it (the row prefab's placeholder), showing the given data.</summary>
        static T Row<T>() where T : Component => UnityEngine.Object.Instantiate(Resources.Load<T>("Prefabs/List/" + typeof(T).Name));

        /// <summary>
        /// Single throws unless exactly one list entry has the id, so a duplicate or missing
        /// mission fails the test here.
        /// </summary>
        static MissionList.Data Mission(int id) => Data.GetMissionListDatas().Single(x => x.id == id);

        /// <summary>A tap on a list row: the list's click handler gets the row's data.</summary>
        static void Tap<T>(CustomList<T> list, T data) where T : class
        {
            // clickEvent is the list's private handler; invoking it with a row's data acts like
            // tapping that row without any UI hit.
            var handler = (CustomList<T>.ClickEvent)typeof(CustomList<T>).GetField("clickEvent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list);
            handler(data);
        }

        static T Open<T>() where T : Popup
        {
            Singleton<PopupManager>.Instance.Open<T>();
            // Open is asynchronous, so frames run for up to 10 seconds until the popup is current.
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<T>() != null, 10);
            return Singleton<PopupManager>.Instance.GetCurrentPopup<T>();
        }

        [Fact]
        public void Mission_KillsCountTowardTheDailyMissionAndItsClaimPaysOnce()
        {
            Game.StartToMain();
            double before = Gems;
            Data.UpdateMissionCount(Chart.MissionType.Enemy_Kill_Count, 30);
            // Kill counts add up, but the displayed current stops at the mission's goal. 30 + 30 =
            // 60 is stored, yet mission 1001 shows 50.
            Assert.Equal(30, Mission(1001).current);
            Data.UpdateMissionCount(Chart.MissionType.Enemy_Kill_Count, 30);
            Assert.Equal(50, Mission(1001).current);

            MissionListItem row = Row<MissionListItem>();
            row.SetData(Mission(1001));
            // The claim pays 10 gems and marks the mission received.
            row.ClickReward();
            Assert.Equal(before + 10, Gems);
            Assert.True(Mission(1001).receive);

            row.SetData(Mission(1001));
            // The same row, reloaded after the claim, pays nothing the second time.
            row.ClickReward();
            Assert.Equal(before + 10, Gems);

            bool flushed = false;
            // FlushSync writes user data to the database; its callback ends the wait.
            Singleton<FirebaseUserDataManager>.Instance.FlushSync(() => flushed = true);
            Game.RunUntil(() => flushed, 20);
            JObject saved = JObject.Parse(FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(Singleton<FirebaseAuthManager>.Instance.UserId)
                .Child("data").Child("MissionData").GetValueAsync().Result.GetRawJsonValue());
            // The saved table keeps parallel arrays, so the index of 1001 in Id finds its Count
            // and IsReceive. The stored count is the uncapped 60.
            int at = saved["Id"].Values<int>().ToList().IndexOf(1001);
            Assert.Equal(60, (double)saved["Count"][at]);
            Assert.True((bool)saved["IsReceive"][at]);
        }

        [Fact]
        public void Mission_PopupOpensOnTheDailyTabAndTheAllClearPaysOnceTwoDailiesAreClaimed()
        {
            Game.StartToMain();
            Singleton<UIManager>.Instance.ClickMission();
            PopupMission popup = Open<PopupMission>();
            // resetAllClearItem is private; it must hold the daily all-clear mission.
            var allClear = (MissionListItem)typeof(PopupMission).GetField("resetAllClearItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(popup);
            Assert.Equal(Chart.MissionType.Mission_Clear, allClear.GetData().info.Mission_Type);
            Assert.Equal(Chart.MissionCategory.Daily, allClear.GetData().info.Category);
            double before = Gems;

            // Visiting the summon and growth menus finishes two dailies; claiming them finishes the all-clear.
            Data.UpdateMissionCount(Chart.MissionType.Menu_Touch, 1, 7);
            Data.UpdateMissionCount(Chart.MissionType.Menu_Touch, 1, 4);
            // Receive-all pays 20 gems in total for the two finished dailies, which finishes the
            // all-clear. Its own claim then adds its chart reward.
            popup.ClickReceiveAll();
            Assert.Equal(before + 20, Gems);
            allClear.ClickReward();
            Assert.Equal(before + 20 + allClear.GetData().info.Reward_Value, Gems);
            Assert.True(Mission(allClear.GetData().id).receive);
        }

        [Fact]
        public void Mission_RepeatPaysWholeCyclesAndDailyProgressResetsOnANewDay()
        {
            Game.StartToMain();
            double gold = Data.GetCurrentCost(Chart.CostType.Gold);
            // 250 kills finish the repeat mission twice: 250 = 2 × 100 + 50. The claim pays 2 ×
            // 100 gold and leaves 50 as current progress.
            Data.UpdateMissionCount(Chart.MissionType.Enemy_Kill_Count, 250);

            MissionListItem row = Row<MissionListItem>();
            row.SetData(Mission(3001));
            row.ClickReward();
            Assert.Equal(gold + 2 * 100, Data.GetCurrentCost(Chart.CostType.Gold));
            Assert.Equal(50, Mission(3001).current);

            row.SetData(Mission(1001));
            row.ClickReward();
            Assert.True(Mission(1001).receive);

            // The next server day clears daily progress and claims; repeat progress carries on.
            Missions.PlayDate = Yesterday;
            Assert.Equal(0, Mission(1001).current);
            Assert.False(Mission(1001).receive);
            Assert.Equal(50, Mission(3001).current);
        }

        [Fact]
        public void Mission_GuideStepWhenFinishedPaysItsRewardAndMovesToTheNextStep()
        {
            Game.StartToMain();
            DataManager.GuideMissionData first = Data.GetGuideMission();
            Assert.Equal(1, first.info.GuideMission_Id);
            double before = Gems;

            // Not finished: the guide button only points the way.
            GuideMissionItem item = Row<GuideMissionItem>();
            item.UpdateData(first);
            // With the step unfinished, the click pays nothing and the guide index stays 1.
            item.ClickMission();
            Assert.Equal(1, Missions.GuideIdx);

            // Five kills finish the first guide step. The click then pays its reward and moves the
            // index and the current guide mission to step 2.
            Data.UpdateMissionCount(Chart.MissionType.Enemy_Kill_Count, 5);
            item.UpdateData(Data.GetGuideMission());
            item.ClickMission();
            Assert.Equal(before + first.info.Reward_Value, Gems);
            Assert.Equal(2, Missions.GuideIdx);
            Assert.Equal(2, Data.GetGuideMission().info.GuideMission_Id);
        }

        [Fact]
        public void Mission_StripSkipsALeadingAllClearForTheNextBestDaily()
        {
            Game.StartToMain();
            // One daily claimed puts the all-clear at 1 of 2; the kill daily at 10 of 50 comes next.
            Data.UpdateMissionCount(Chart.MissionType.Menu_Touch, 1, 7);
            MissionListItem row = Row<MissionListItem>();
            // The first finished menu-touch daily is claimed, which raises the all-clear's
            // progress.
            row.SetData(Data.GetMissionListDatas().First(x => x.info.Category == Chart.MissionCategory.Daily
                && x.info.Mission_Type == Chart.MissionType.Menu_Touch && x.current >= x.info.Mission_Value));
            row.ClickReward();
            Data.UpdateMissionCount(Chart.MissionType.Enemy_Kill_Count, 10);

            // The current-mission strip is recomputed. It passes over the all-clear at its head
            // and lands on kill daily 1001.
            Singleton<MissionManager>.Instance.UpdateCurrentMission();
            Assert.Equal(1001, Singleton<MissionManager>.Instance.GetCurrentMission().id);
        }

        [Fact]
        public void Mission_AttendanceFreeRewardIsClaimedOnceAndTheDayAdvancesOnlyAfterAClaim()
        {
            Game.StartToMain();
            User.AttendanceData attendance = Data.GetTable<User.AttendanceData>("AttendanceData");
            PopupAttendance popup = Open<PopupAttendance>();
            // A short run of frames passes before the popup's private list is read.
            Wait(0.1);
            var list = (AttendanceList)typeof(PopupAttendance).GetField("list", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(popup);
            Func<AttendanceList.Data> today = () => Data.GetAttendanceDatas().Single(x => x.dateType == AttendanceList.DateType.Current);
            double before = Gems;

            // Tapping today's row pays its 10-gem free reward and marks it claimed.
            Tap(list, today());
            Assert.Equal(before + 10, Gems);
            Assert.True(attendance.rewardFree);

            // A claimed day moves on at the next server day; an unclaimed one stays; past the last row it wraps.
            int day = attendance.count;
            attendance.lastDate = Yesterday;
            // With yesterday as the last date, a claimed day advances the count by one and clears
            // the claim.
            attendance.CheckDate();
            Assert.Equal(day + 1, attendance.count);
            Assert.False(attendance.rewardFree);
            attendance.lastDate = Yesterday;
            // An unclaimed day does not advance, so the count stays at day + 1.
            attendance.CheckDate();
            Assert.Equal(day + 1, attendance.count);
            attendance.rewardFree = true;
            attendance.lastDate = Yesterday;
            attendance.CheckDate();
            int rows = Data.GetChart<Chart.AttendanceTable>("Attendance").rows.Length;
            // After a claim the count moves to day + 2, wrapping to 1 past the last chart row.
            // With 28 rows and day 27, 29 exceeds 28, so the count becomes 1.
            Assert.Equal(day + 2 > rows ? 1 : day + 2, attendance.count);
        }

        [Fact]
        public void Mission_PassPopupReceiveAllPaysTheFinishedFreeStepsOnceAndPaidTracksStayLocked()
        {
            Game.StartToMain();
            Singleton<UIManager>.Instance.ClickPass();
            PopupPass popup = Open<PopupPass>();
            double before = Gems;
            popup.ClickReceiveAll();
            // With no play time, no step is finished and receive-all pays nothing.
            Assert.Equal(before, Gems);

            // Sixty seconds of play finish only step 0 of access pass 1. Receive-all pays its free
            // reward, leaves its paid reward unclaimed and leaves step 1 unfinished.
            Data.AddPlayTime(60);
            popup.ClickReceiveAll();
            List<PassList.Data> steps = Data.GetPassListData(Chart.PassType.Access, 1);
            Assert.Equal(before + steps[0].rewardFree.amount, Gems);
            Assert.True(steps[0].isRewardFree);
            Assert.False(steps[0].isRewardPurchase);
            Assert.False(steps[1].complete || steps[1].isRewardFree);

            // A repeat receive-all pays nothing more.
            popup.ClickReceiveAll();
            Assert.Equal(before + steps[0].rewardFree.amount, Gems);
        }

        [Fact]
        public void Mission_EventMissionPaysEventCoinsThatBuyFromTheEventShop()
        {
            Game.StartToMain();
            int eventId = Data.GetChart<Chart.EventMissionTable>("EventMission").rows[0].Event_Id;
            // The first event mission's event must be running now, or its counts and rewards would
            // not apply.
            Assert.True(Data.IsEventDate(eventId, Chart.EventType.Mission));
            User.EventData table = Data.GetTable<User.EventData>(Data.GetEventTableName(eventId));
            Chart.EventMissionInfo info = Data.GetChart<Chart.EventMissionTable>("EventMission").rows[0];
            Chart.CostType coin = info.Reward_Type[0];
            double coins = Data.GetCurrentCost(coin);

            Data.UpdateMissionCount(info.Mission_Type, info.Mission_Value);
            // Event counts are kept in arrays parallel to MissionIds, so the mission's index finds
            // its count.
            int at = Array.IndexOf(table.MissionIds, info.EventMissionTable_Id);
            Assert.Equal(info.Mission_Value, table.MissionCounts[at]);

            EventMissionListItem row = Row<EventMissionListItem>();
            var data = new EventMissionList.Data { id = info.EventMissionTable_Id, info = info, count = table.MissionCounts[at] };
            row.SetData(data);
            // The first click pays the event coin; the second finds the mission received and pays
            // nothing.
            row.ClickReward();
            Assert.Equal(coins + info.Reward_Value[0], Data.GetCurrentCost(coin));
            row.ClickReward();
            Assert.Equal(coins + info.Reward_Value[0], Data.GetCurrentCost(coin));

            // The coins buy the event shop's product; the buy is counted against its limit.
            Chart.EventShopInfo product = Data.GetChart<Chart.EventShopTable>("EventShop").rows.Single(x => x.Price_Type == coin);
            double gems = Gems;
            Singleton<PopupManager>.Instance.Open<PopupEventShopCheckNum>(x => x.SetData(product));
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<PopupEventShopCheckNum>() != null, 10);
            // The purchase takes the product's coin price, adds its product value in gems and
            // counts one buy against its limit.
            Singleton<PopupManager>.Instance.GetCurrentPopup<PopupEventShopCheckNum>().ClickPurchase();
            Assert.Equal(coins + info.Reward_Value[0] - product.Price_Value, Data.GetCurrentCost(coin));
            Assert.Equal(gems + product.Product_Value, Gems);
            Assert.Equal(1, table.GetBuyCount(product));
        }

        [Fact]
        public void Mission_DiceRollEndingOnARewardTilePaysThatTileOnce()
        {
            Game.StartToMain();
            // The board's own forced faces: 1 and 2 walk past the gem tile and the move tile onto the gold tile.
            var cheat = (CheatManager)typeof(PopupManager).GetField("cheatManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Singleton<PopupManager>.Instance);
            ((UnityEngine.UI.InputField)typeof(CheatManager).GetField("dice1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cheat)).text = "1";
            ((UnityEngine.UI.InputField)typeof(CheatManager).GetField("dice2", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cheat)).text = "2";
            PopupEvent popup = Open<PopupEvent>();
            var dice = (EventMinigameDice)typeof(PopupEvent).GetField("minigame", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(popup);
            // The board is event 1's rows in chart order; index 3 is the tile the roll ends on.
            Chart.EventMinigameInfo[] board = Data.GetChart<Chart.EventMinigameTable>("EventMinigame").rows.Where(x => x.Event_Id == 1).ToArray();
            dice.SetData(1);
            // One die is charged so the roll can be paid for.
            Data.ChargeCost(Chart.CostType.Dice, 1);
            double gold = Data.GetCurrentCost(Chart.CostType.Gold);

            dice.RollDice();
            Assert.Equal(3, Data.GetTable<User.EventData>(Data.GetEventTableName(1)).DicePosition);
            // The position becomes 3, and only that tile's gold reward is paid.
            Assert.Equal(gold + board[3].Reward_Value, Data.GetCurrentCost(Chart.CostType.Gold));
        }

        [Fact]
        public void Mission_HotTimeMultiplierAppliesOnlyInsideItsWindow()
        {
            Game.StartToMain();
            Chart.HottimeInfo hot = Data.GetChart<Chart.HottimeTable>("HotTime").rows[0];
            ACManager clock = Singleton<ACManager>.Instance;
            PropertyInfo utc = typeof(ACManager).GetProperty("dateTimeUtc");
            DayOfWeek day = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), hot.Event_Day);
            DateTime local = clock.dateTime.Date;
            while (local.DayOfWeek != day) local = local.AddDays(1);
            // The offset between the local and UTC clocks turns a local time of day back into the
            // UTC instant that is set on the clock.
            TimeSpan offset = clock.dateTime - clock.dateTimeUtc;
            // The server clock read at the given local time of the hot-time day (no frame runs in between).
            Func<TimeSpan, float> goldAt = time =>
            {
                utc.SetValue(clock, DateTime.SpecifyKind(local + time - offset, DateTimeKind.Utc));
                // The hot-time value is cached, so the cache is cleared after each clock change.
                Data.ResetHottimeCache();
                return Data.GetHottimeVal(Chart.CostType.Gold);
            };
            TimeSpan start = TimeSpan.Parse(hot.Event_Time_Start), end = TimeSpan.Parse(hot.Event_Time_End);
            bool enabled = DataManager.HotTimeEnabled;
            try
            {
                // The Main scene's switch for the feature.
                DataManager.HotTimeEnabled = true;
                // A minute before the start pays no bonus. A minute after pays the chart
                // multiplier, which must exceed 1, and the end instant itself already pays none.
                Assert.Equal(0f, goldAt(start - TimeSpan.FromMinutes(1)));
                Assert.Equal(hot.GetVal(Chart.CostType.Gold), goldAt(start + TimeSpan.FromMinutes(1)));
                Assert.True(hot.GetVal(Chart.CostType.Gold) > 1f);
                Assert.Equal(0f, goldAt(end));
                DataManager.HotTimeEnabled = false;
                // With the switch off, no bonus applies even inside the window.
                Assert.Equal(0f, goldAt(start + TimeSpan.FromMinutes(1)));
            }
            finally
            {
                // The static switch is restored even when an assert fails, so later tests see its
                // previous value.
                DataManager.HotTimeEnabled = enabled;
            }
        }
    }
}
