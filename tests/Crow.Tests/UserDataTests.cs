/*
 * Integration tests drive the headless game through start, kill and restart, and check user tables
 * against the Firebase Realtime Database copy under users/<uid>/data. Helpers read the signed-in
 * uid, fetch a table's raw JSON, and wait for the save journal to clear. The tests share one flow:
 * reach the title, change local tables, push or journal them, restart, then compare what is loaded
 * or stored.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Firebase.Auth;
using Firebase.Database;
using UnityEngine;
using UnityEngine.Headless;
using UnityEngine.UI;
using Xunit;

namespace Crow.Tests
{
    /// <summary>User data saved to and loaded from users/&lt;uid&gt;/data, the save journal and the corruption repair.</summary>
    public class UserDataTests
    {
        /// <summary>
        /// Read fresh on each use, so after a restart it reflects whichever account signed in; it
        /// throws if no user is signed in.
        /// </summary>
        static string Uid => FirebaseAuth.DefaultInstance.CurrentUser.UserId;

        static DatabaseReference UserData(string uid) =>
            FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("data");

        static string ServerJson(string uid, string table)
        {
            // Result blocks the test thread until the server read finishes.
            DataSnapshot snapshot = UserData(uid).Child(table).GetValueAsync().Result;
            // Null for an absent table lets callers poll until a table's first write lands.
            return snapshot.Exists ? snapshot.GetRawJsonValue() : null;
        }

        static DataManager Data => Singleton<DataManager>.Instance;

        /// <summary>The start's own saves, sent and acknowledged (the journal is gone once every table is acknowledged).</summary>
        static void WaitForSavesAcknowledged()
        {
            // The key is derived from the uid before flushing, and RunUntil keeps the game running
            // until that key is removed or the limit of 10 passes.
            string journal = PendingUserSaveJournal.GetPrefsKey(Uid);
            Singleton<FirebaseUserDataManager>.Instance.FlushAsync();
            Game.RunUntil(() => !PlayerPrefs.HasKey(journal), 10);
        }

        static string ShownMessageText()
        {
            PopupMessage message = Game.Find<PopupMessage>();
            if (message == null || !message.gameObject.activeInHierarchy) return null;
            // The text is read through reflection on a private field, so renaming that field makes
            // GetField return null and this line throw.
            return ((Text)typeof(PopupMessage).GetField("messageText1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(message)).text;
        }

        [Fact]
        public void UserData_AChargeIsSavedToUsersDataAndReadBackOnTheNextStart()
        {
            Game.StartToTitle();
            WaitForSavesAcknowledged();
            string uid = Uid;
            // Baseline taken only after the start's saves are acknowledged, so it matches the
            // server copy; for example 500 gold must reload as 1734.
            double gold = Data.GetCurrentCost(Chart.CostType.Gold);

            Data.ChargeCost(Chart.CostType.Gold, 1234);
            Singleton<BackendManager>.Instance.TransactionTable();
            // The first appearance of CoinData on the server shows the transaction was sent; the
            // wait after it covers the acknowledgement.
            Game.RunUntil(() => ServerJson(uid, "CoinData") != null, 10);
            WaitForSavesAcknowledged();

            Game.KillAndStartAgain();
            Game.RunUntil(() => Singleton<BackendManager>.Instance.IsLoadComplete, 30);
            // The same uid shows the restart loaded this account's data rather than a new one.
            Assert.Equal(uid, Uid);
            Assert.Equal(gold + 1234, Data.GetCurrentCost(Chart.CostType.Gold));
        }

        [Fact]
        public void UserData_AJournalLeftByAKilledAppIsQuarantinedAndTheServerCopyIsLoaded()
        {
            Game.StartToTitle();
            // Charging 1 first makes sure CoinData exists on the server before the snapshot is
            // taken.
            Data.ChargeCost(Chart.CostType.Gold, 1);
            WaitForSavesAcknowledged();
            string uid = Uid, key = PendingUserSaveJournal.GetPrefsKey(uid);
            double gold = Data.GetCurrentCost(Chart.CostType.Gold);
            string serverCoin = ServerJson(uid, "CoinData");
            Assert.NotNull(serverCoin);

            // The player charges gold and leaves the app: the pause handler journals the unsent table on disk.
            Data.ChargeCost(Chart.CostType.Gold, 1234);
            Game.Find<GameManager>().OnApplicationPause(true);
            Assert.True(PendingUserSaveJournal.TryDeserialize(PlayerPrefs.GetString(key), uid, out var journaled));
            Assert.Contains("CoinData", journaled.Keys);
            // The app is killed before the write is acknowledged, and the write never reached the server.
            UserData(uid).Child("CoinData").SetRawJsonValueAsync(serverCoin).Wait();

            Game.KillAndStartAgain();
            Game.RunUntil(() => Singleton<BackendManager>.Instance.IsLoadComplete, 30);
            Assert.True(PendingUserSaveJournal.TryDeserialize(
                PlayerPrefs.GetString(PendingUserSaveJournal.GetQuarantinePrefsKey(uid)), uid, out var quarantined));
            Assert.Equal(journaled["CoinData"], quarantined["CoinData"]);
            // The loaded gold equals the pre-charge value, so the journaled entry was set aside
            // rather than applied.
            Assert.Equal(gold, Data.GetCurrentCost(Chart.CostType.Gold));
        }

        [Fact]
        public void UserData_CorruptGrowthLevelsResetTheGrowthTablesAndNothingElse()
        {
            Game.StartToTitle();
            var growth = Data.GetTable<User.GrowthLevelData>("GrwothData");
            var high = Data.GetTable<User.GrowthHighData>("GrowthHighData");
            var avatar = Data.GetTable<User.AvatarData>("AvatarData");
            double gold = Data.GetCurrentCost(Chart.CostType.Gold);

            // Exactly the limit is still a real level.
            growth.Level[0] = 100000;
            high.Level[0] = 7;
            // At the limit nothing is reset and no ranking sync is requested.
            Assert.Equal(0, Data.RepairClearlyCorruptedUserData().ResetValueCount);
            Assert.Equal(100000, growth.Level[0]);
            Assert.False(Data.ConsumeUserDataCorruptionRepairRankSync());

            growth.Level[0] = 100001;
            avatar.Limits[0] = 1;
            avatar.Levels[0] = 50;
            var result = Data.RepairClearlyCorruptedUserData();
            Assert.True(result.WasCorruptionDetected);
            // At least three, because both growth entries and the avatar level were changed, and
            // other entries may also count.
            Assert.True(result.ResetValueCount >= 3);
            // Every growth level is zero, including the high table's 7 that was itself in range.
            Assert.Equal(new[] { 0 }, growth.Level.Distinct());
            Assert.Equal(new[] { 0 }, high.Level.Distinct());
            Assert.Equal(1, avatar.Levels[0]);
            Assert.Equal(gold, Data.GetCurrentCost(Chart.CostType.Gold));
            Assert.True(Data.ConsumeUserDataCorruptionRepairRankSync());
            // The flag is consumed by the first call, so a second call returns false.
            Assert.False(Data.ConsumeUserDataCorruptionRepairRankSync());
        }

        [Fact]
        public void UserData_CorruptServerDataIsNotRepairedWhileTheRankingCleanupFails()
        {
            Game.StartToTitle();
            string uid = Uid;
            // Far enough over the limit that the load's over-cap clamp (at most cap - 10 off) leaves it corrupt.
            var growth = Data.GetTable<User.GrowthLevelData>("GrwothData");
            // With a clamp of at most 99990, 200001 still ends at 100011, over the 100000 limit.
            growth.Level[0] = 200001;
            growth.SaveData(true);
            Game.RunUntil(() => ServerJson(uid, "GrwothData") != null, 10);
            WaitForSavesAcknowledged();
            string corrupt = ServerJson(uid, "GrwothData");

            // The repair needs the server's cleanupOwnContaminatedRankingState, which is not here: the load fails with
            // the retry message, and the repaired values are not written over the server copy.
            Game.KillAndStartAgain();
            // The load is judged failed when the popup shows the localized network error
            // description.
            Game.RunUntil(() => ShownMessageText() == TextManager.Get("Popup/SystemMsg/Network_Error/Desc"), 30);
            Assert.False(Singleton<BackendManager>.Instance.IsLoadComplete);
            // The condition is never true, so the engine runs for the full limit, giving any stray
            // write time to reach the server before the comparison.
            Engine.RunUntil(() => false, 1);
            Assert.Equal(corrupt, ServerJson(uid, "GrwothData"));
        }
    }
}
