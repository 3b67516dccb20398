using System;
using System.IO;
using System.Linq;
using Crow.Arena;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Headless;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Job 18: the arena's entry policy, the duel computed on the device, local history and economy.</summary>
    public class ArenaTests
    {
        const string Seed = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
        const string BattleId = "client_0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        /// <summary>A compiled fighter as the actor compiler hands it to the duel, with one active skill.</summary>
        static JObject Fighter(string uid, string name, double attack, double hp)
        {
            return new JObject
            {
                ["uid"] = uid, ["name"] = name,
                ["stats"] = new JObject
                {
                    ["maxHp"] = hp, ["maxMp"] = 100, ["attack"] = attack, ["dynamicAttackMultiplier"] = 1, ["attackSpeed"] = 1,
                    ["moveSpeed"] = 3, ["hpRecovery"] = 0, ["mpRecovery"] = 10, ["basicAttackBonusPercent"] = 0, ["globalActiveBonusPercent"] = 0,
                    ["attributeDamageBonusPercent"] = new JObject { ["Battle"] = 0, ["Spirit"] = 0, ["Blast"] = 0 },
                    ["criticalChancePercent"] = new JArray(10, 0, 0, 0), ["criticalDamageBonusPercent"] = new JArray(50, 0, 0, 0),
                    ["basicHitDelaySeconds"] = 0.25, ["basicAnimationSeconds"] = 0.5, ["criticalBasicCooldownCount"] = 0,
                    ["damageVarianceMin"] = 0.875, ["damageVarianceMax"] = 1.125, ["basicAttackCount"] = 1,
                },
                ["skills"] = new JArray(ArenaClientDuelContent.Skill(3000)),
                ["passives"] = new JArray(), ["starpaws"] = new JArray(),
            };
        }

        [Fact]
        public void Arena_Explore()
        {
            Game.StartToMain();
            string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
            Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData").GuideIdx = 57;
            Singleton<DataManager>.Instance.SaveAllData();
            Game.SavedTable("MissionData");
            Singleton<FirebaseFunctionsManager>.Instance.GetArenaSeasonWindow(null);
            var root = Firebase.Database.FirebaseDatabase.DefaultInstance.RootReference;
            JObject data = JObject.Parse(root.Child("users").Child(uid).Child("data").GetValueAsync().Result.GetRawJsonValue());
            Console.WriteLine("TABLES " + string.Join(",", data.Properties().Select(p => p.Name)));
            data["PlayerData"]["nickname"] = "Rival";
            root.Child("users").Child("rival-1").Child("data").SetRawJsonValueAsync(data.ToString()).Wait();
            Game.RunUntil(() => ArenaServiceAvailability.IsAvailable, 20);
            Console.WriteLine("CanUse " + ArenaEntryPolicy.CanUseService() + " env " + ArenaEnvironment.Current);
            var button = new GameObject("ArenaEntry").AddComponent<ArenaEntryButton>();
            button.Click();
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<PopupArena>() != null, 10);
            Engine.RunUntil(() => false, 15);
            var layout = Game.Find<ArenaPopupLayout>();
            Action<string> press = id => { Console.WriteLine("PRESS " + id + " " + layout.Get<UnityEngine.UI.Button>(id).interactable); layout.Get<UnityEngine.UI.Button>(id).onClick.Invoke(); Engine.RunUntil(() => false, 5); Dump(); };
            Dump();
            press("Ranking.Battle");
            press("Candidates.0.Select");
            try { var charts = ArenaClientChartCapture.Capture(uid, FirebaseUserDataManager.Instance.AccountDataGeneration); Console.WriteLine("CAPTURE ok");
                JObject saved = JObject.Parse(root.Child("users").Child(uid).Child("data").GetValueAsync().Result.GetRawJsonValue());
                ArenaClientActorCompiler.Compile(saved, charts, uid, "Me", "attacker", 1, new string[0]); Console.WriteLine("COMPILE ok"); } catch (Exception e) { Console.WriteLine("CAPTURE " + e); }
            Debug.unityLogger.filterLogType = LogType.Log;
            layout.Get<UnityEngine.UI.Button>("Candidates.Start").onClick.Invoke();
            string last = null;
            Engine.RunUntil(() => { var vv = Game.Find<ArenaDevView>(); string now = (vv == null ? "noview" : vv.Session.Screen + " " + vv.Session.AccountBattlePrepared + " " + vv.Session.AccountMessage) + " " + Singleton<CustomSceneManager>.Instance.CurrentScene + " arena " + (ArenaBattleScene.Instance == null ? "-" : ArenaBattleScene.Instance.InitializationFinished + "/" + ArenaBattleScene.Instance.IsReady + " " + ((UnityEngine.UI.Text)typeof(ArenaBattleScene).GetField("errorMessage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ArenaBattleScene.Instance))?.text + " " + ((UnityEngine.UI.Text)typeof(ArenaBattleScene).GetField("title", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ArenaBattleScene.Instance))?.text); if (now != last) Console.WriteLine("STATE " + now + " @" + Time.frameCount + ""); last = now; return false; }, 10);
            Engine.RunUntil(() => false, 20);
            Dump();
        }

        static void Dump()
        {
            var v = Game.Find<ArenaDevView>();
            if (v != null) Console.WriteLine("NOTICE " + typeof(ArenaDevView).GetField("notice", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(v) + " screen " + v.Session?.Screen + " prepared " + v.Session?.AccountBattlePrepared);
            Console.WriteLine("SCENE " + Singleton<CustomSceneManager>.Instance.CurrentScene + " TEXTS " + string.Join(" | ", UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None).Select(t => t.text).Where(t => t.StartsWith("Arena") || t.Contains("Rival") || t.Contains("Scene"))));
        }

        [Fact]
        public void Arena_ALocalDuelIsScoredAndKeptInTheLocalHistory()
        {
            Game.NewWorld();
            JObject replay = ArenaClientDuel.Run(BattleId, Seed, Fighter("me", "Me", 60, 2000), Fighter("rival", "Rival", 20, 2000));
            var data = replay.ToObject<ArenaReplayData>();
            ArenaReplayValidation.ValidateClient(data);
            Assert.Equal("win", data.result.outcome);
            Assert.Equal("attacker", data.winner);
            Assert.Contains(data.events, e => e.type == "hit");

            // The season's local standing: the battle is started (an attempt spent) and resolved.
            var standing = new User.ArenaLocalData();
            ArenaLocalEconomy.ApplySeed(standing, JObject.Parse("{'migrationId':'m1','seed':{'seasonId':'2025-01-06','rating':1100,'wins':0,'matches':0,'playDays':[],'utcDate':'2025-01-06','todayUsed':0,'todayResets':0}}"),
                null, null);
            Assert.True(ArenaLocalEconomy.BeginBattle(standing, 3, new JObject { ["battleId"] = BattleId, ["difficulty"] = "equal" }));
            ArenaLocalReceipt receipt = ArenaLocalEconomy.ApplyResult(standing, BattleId, "equal", data.result.outcome, "2025-01-06");
            Assert.Equal(1120, receipt.RatingAfter);
            Assert.Equal(100, receipt.Coins);
            Assert.Equal(2, ArenaLocalEconomy.Remaining(standing, 3));
            Assert.False(ArenaLocalEconomy.HasPending(standing));

            var scope = new ArenaLocalHistoryScope(ArenaEnvironment.ProjectId, ArenaEnvironment.DatabaseUrl, "me", standing.SeasonId);
            ArenaLocalHistoryRepository history = ArenaLocalHistoryRuntime.Repository;
            history.Capture(scope, ArenaLocalHistoryProjector.Capture("me", standing.SeasonId, 1736150400000, data, receipt), "rival");
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "ArenaLocalHistory-v1", scope.OwnerKey + ".json")));
            bool imported;
            ArenaBattleHistorySnapshot read = new ArenaLocalHistoryRepository(Path.Combine(Application.persistentDataPath, "ArenaLocalHistory-v1"))
                .ReadHistory(scope, 1, out imported);
            ArenaBattleHistoryEntry row = read.Records.Single();
            Assert.Equal(BattleId, row.BattleId);
            Assert.Equal("Rival", row.OpponentName);
            Assert.Equal("rival", row.OpponentUid);
            Assert.Equal("win", row.Outcome);
            Assert.Equal(20, row.RatingDelta);
            Assert.True(row.IsLocalRecording);
            Assert.Equal(data.events.Count(e => e.type == "hit"), history.ReadHitLog(scope, 1, BattleId, 0).TotalHits);
        }

        [Fact]
        public void Arena_EntryNeedsTheExactGuideRowAndAnIndexPastIt()
        {
            Func<int, int, Chart.GuideMissionInfo> row = (id, sort) => new Chart.GuideMissionInfo { GuideMission_Id = id, Sort_Index = sort };
            var rows = new[] { row(1, 1), row(3056, 56), row(3057, 57) };
            Assert.True(ArenaEntryPolicy.IsUnlocked(rows, 57));
            Assert.False(ArenaEntryPolicy.IsUnlocked(rows, 56));
            Assert.False(ArenaEntryPolicy.IsUnlocked(rows, null));
            Assert.False(ArenaEntryPolicy.IsUnlocked(new[] { row(1, 1), row(3056, 55) }, 99));
            Assert.False(ArenaEntryPolicy.IsUnlocked(new[] { row(1, 1), row(2, 1), row(3056, 56) }, 99));
            Assert.False(ArenaEntryPolicy.IsUnlocked(new[] { row(1, 1), null, row(3056, 56) }, 99));
            Assert.False(ArenaEntryPolicy.IsUnlocked(new[] { row(1, 1) }, 99));

            // A new player is far from the unlock row, and is told which guide step opens the arena.
            Game.StartToTitle();
            Assert.False(ArenaEntryPolicy.CanEnter());
            Assert.False(ArenaEntryPolicy.CanUseService());
            Assert.Equal(string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/GuideMission"), 56), ArenaEntryPolicy.GetBlockedMessage());
        }

        [Fact]
        public void Arena_DuelIsDeterministicAndRefusesBadInput()
        {
            JObject first = ArenaClientDuel.Run(BattleId, Seed, Fighter("me", "Me", 30, 1500), Fighter("rival", "Rival", 30, 1500));
            JObject again = ArenaClientDuel.Run(BattleId, Seed, Fighter("me", "Me", 30, 1500), Fighter("rival", "Rival", 30, 1500));
            Assert.Equal((string)first["digest"], (string)again["digest"]);
            string otherSeed = Seed.Substring(1) + "0";
            Assert.NotEqual((string)first["digest"], (string)ArenaClientDuel.Run(BattleId, otherSeed, Fighter("me", "Me", 30, 1500), Fighter("rival", "Rival", 30, 1500))["digest"]);
            // The weaker side loses whichever side it is on.
            Assert.Equal("loss", (string)ArenaClientDuel.Run(BattleId, Seed, Fighter("me", "Me", 5, 1500), Fighter("rival", "Rival", 60, 1500))["result"]["outcome"]);

            Action<string, Func<JObject>> refused = (code, run) => Assert.Equal(code, Assert.Throws<ArgumentException>(() => run()).Message);
            refused("ARENA_ACCOUNT_SELF_BATTLE", () => ArenaClientDuel.Run(BattleId, Seed, Fighter("me", "Me", 30, 1500), Fighter("me", "Me", 30, 1500)));
            refused("INVALID_ARENA_ACCOUNT_BATTLE_ID", () => ArenaClientDuel.Run(BattleId, Seed.ToUpperInvariant(), Fighter("me", "Me", 30, 1500), Fighter("rival", "Rival", 30, 1500)));
            refused("INVALID_ARENA_RULES", () => ArenaClientDuel.Run(BattleId, Seed, Fighter("me", "Me", 30, 1500), Fighter("rival", "Rival", 30, 1500), ArenaClientDuel.RulesVersionV2));
            JObject tooStrong = Fighter("me", "Me", 30, 1500);
            tooStrong["skills"][0]["boxX"] = 99;
            refused("INVALID_ARENA_ACCOUNT_GEOMETRY", () => ArenaClientDuel.Run(BattleId, Seed, tooStrong, Fighter("rival", "Rival", 30, 1500)));

            // v3 calibrates a shared opening: the window must end on a 50 ms tick.
            Func<int, JObject> rules = ms => new JObject { ["hpMultiplier"] = 2, ["normalization"] = ArenaClientDuel.NormalizationSharedOpening, ["calibrationMs"] = ms };
            Assert.Equal(3000, ArenaClientDuel.CalibrationMs(rules(3000)));
            refused("INVALID_ARENA_RULES", () => { ArenaClientDuel.CalibrationMs(rules(3010)); return null; });
            JObject v3 = ArenaClientDuel.Run(BattleId, Seed, Fighter("me", "Me", 60, 100), Fighter("rival", "Rival", 60, 100), ArenaClientDuel.RulesVersionV3, rules(3000));
            Assert.Equal(ArenaClientDuel.RulesVersionV3, (string)v3["rulesVersion"]);
            Assert.True((long)v3["actors"][0]["maxHp"] > 100);
            Assert.True((int)v3["result"]["durationMs"] > 3000);
        }

        [Fact]
        public void Arena_LocalEconomyRatesAttemptsTicketsAndTheStandingQueue()
        {
            Assert.Equal(-8, ArenaLocalEconomy.RatingDelta("equal", "loss"));
            Assert.Equal(30, ArenaLocalEconomy.RatingDelta("challenge", "win"));
            Assert.Equal(0, ArenaLocalEconomy.RatingDelta("unknown", "draw"));
            Assert.Equal(50, ArenaLocalEconomy.Coins("draw"));

            var data = new User.ArenaLocalData { MigrationId = "m1", SeasonId = "2025-01-06", Rating = 1004 };
            var pending = new JObject { ["battleId"] = "b1", ["difficulty"] = "easy" };
            Assert.True(ArenaLocalEconomy.BeginBattle(data, 2, pending));
            Assert.False(ArenaLocalEconomy.BeginBattle(data, 2, pending));
            Assert.Equal("BATTLE_PENDING", ArenaLocalEconomy.UseResetTicket(data, 2));
            // A battle left unresolved (the app closed) counts as a loss, never below the floor.
            ArenaLocalReceipt crash = ArenaLocalEconomy.ApplyCrashLoss(data, "2025-01-06");
            Assert.Equal(1000, crash.RatingAfter);
            Assert.Equal(-4, crash.RatingDelta);
            Assert.True(ArenaLocalEconomy.BeginBattle(data, 2, new JObject { ["battleId"] = "b2", ["difficulty"] = "challenge" }));
            ArenaLocalEconomy.ApplyResult(data, "b2", "challenge", "win", "2025-01-07");
            Assert.False(ArenaLocalEconomy.BeginBattle(data, 2, pending));
            Assert.Equal(1, data.Wins);
            Assert.Equal(2, data.Matches);
            Assert.Equal(new[] { "2025-01-06", "2025-01-07" }, ArenaLocalEconomy.PlayDays(data));

            // Reset tickets come from cumulative drains and restore the full daily limit once a day.
            Assert.Equal("EMPTY", ArenaLocalEconomy.UseResetTicket(data, 2));
            Assert.Equal(2, ArenaLocalEconomy.ApplyDrain(data, 2));
            Assert.Equal(0, ArenaLocalEconomy.ApplyDrain(data, 1));
            Assert.Null(ArenaLocalEconomy.UseResetTicket(data, 2));
            Assert.Equal("NOT_EXHAUSTED", ArenaLocalEconomy.UseResetTicket(data, 2));
            Assert.Equal(2, ArenaLocalEconomy.Remaining(data, 2));
            data.AttemptsUsed = 2;
            Assert.Equal("CAP", ArenaLocalEconomy.UseResetTicket(data, 2));
            Assert.True(ArenaLocalEconomy.RollDay(data, "2025-01-08"));
            Assert.Equal(2, ArenaLocalEconomy.Remaining(data, 2));

            // Each result queues the cumulative standing, chained on the published revision.
            var queue = ArenaLocalEconomy.OutboxEntries(data);
            Assert.Equal(2, queue.Count);
            Assert.Equal(ArenaLocalEconomy.OperationId("m1", "2025-01-06", "b1"), (string)queue[0]["operationId"]);
            Assert.Equal(new double[] { 0, 1 }, queue.Select(e => (double)e["expectedRevision"]));
            ArenaLocalEconomy.SettleOutboxHead(data, "not-the-head", "OK", null, 5);
            Assert.Equal(2, ArenaLocalEconomy.OutboxEntries(data).Count);
            ArenaLocalEconomy.SettleOutboxHead(data, (string)queue[0]["operationId"], "OK", null, 1);
            Assert.Equal(1, data.PublishedRevision);
            ArenaLocalEconomy.SettleOutboxHead(data, (string)queue[1]["operationId"], "REJECTED", "STALE_REVISION", 7);
            JObject resynced = ArenaLocalEconomy.OutboxHead(data);
            Assert.Equal(7, (double)resynced["expectedRevision"]);
            Assert.Equal(1030, (int)resynced["rating"]);
            Assert.NotEqual((string)queue[1]["operationId"], (string)resynced["operationId"]);

            // A new season resets the standing and drops the queue.
            Assert.True(ArenaLocalEconomy.SyncSeason(data, new JObject { ["seasonId"] = "2025-01-13" }, null));
            Assert.Equal(1000, data.Rating);
            Assert.Null(ArenaLocalEconomy.OutboxHead(data));
        }
    }
}
