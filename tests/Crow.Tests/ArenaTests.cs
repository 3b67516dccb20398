using System;
using System.Linq;
using Crow.Arena;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using UnityEngine.UI;
using Xunit;

namespace Crow.Tests
{
    /// <summary>The arena's entry policy, the duel computed on the device, local history and economy.</summary>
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

        /// <summary>
        /// The arena job as the player does it: past the guide unlock, the entry button opens the arena home with
        /// another user's saved data as a candidate; the duel is computed on the device, played in the Arena scene,
        /// scored, published to the server and kept in the local history.
        /// </summary>
        [Fact]
        public void Arena_APlayerPastTheUnlockFightsACandidateAndTheResultIsScoredAndKept()
        {
            Game.StartToMain();
            string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
            var mission = Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData");
            mission.GuideIdx = ArenaEntryPolicy.UnlockSortIndex + 1;
            mission.SaveData();
            Game.SavedTable("MissionData");
            // The game's first critical save (the guild wallet's first seed) writes every table; the own side is read from them.
            DatabaseReference root = FirebaseDatabase.DefaultInstance.RootReference;
            Game.RunUntil(() => root.Child("users").Child(uid).Child("data").Child("WeaponData").GetValueAsync().Result.Exists, 20);
            // Another user's saved data is the candidate.
            JObject rival = JObject.Parse(root.Child("users").Child(uid).Child("data").GetValueAsync().Result.GetRawJsonValue());
            rival["PlayerData"]["nickname"] = "Rival";
            root.Child("users").Child("rival").Child("data").SetRawJsonValueAsync(rival.ToString()).Wait();
            // As the Title asks once the entry rule passes.
            Singleton<FirebaseFunctionsManager>.Instance.GetArenaSeasonWindow(null);
            Game.RunUntil(() => ArenaEntryPolicy.CanUseService(), 20);

            Game.Find<ArenaEntryButton>().Click();
            Func<ArenaDevSession> session = () => Game.Find<ArenaDevView>()?.Session;
            Game.RunUntil(() => session()?.AccountReady == true, 20);
            ArenaPopupLayout layout = Game.Find<ArenaPopupLayout>();
            Action<string> press = id => layout.Get<Button>(id).onClick.Invoke();
            press("Ranking.Battle");
            Game.RunUntil(() => session().AccountOpponents.Length > 0, 20);
            Assert.Equal("Rival", session().AccountOpponents.Single().Nickname);
            press("Candidates.0.Select");
            press("Candidates.Start");
            // The duel plays in the Arena scene; its result shows there, and its ranking button returns to Main.
            Game.RunUntil(() => Game.Find<ArenaSceneResultView>()?.IsVisible == true, 90);
            ArenaPopupLayout shown = Game.Find<ArenaSceneResultView>().GetComponentsInChildren<ArenaPopupLayout>().Single();
            shown.Get<Button>(shown.Pages[0].id + ".Ranking").onClick.Invoke();
            Game.RunUntil(() => Singleton<CustomSceneManager>.Instance.CurrentScene == CustomSceneManager.Scene.Main && session() != null, 20);

            var standing = Singleton<DataManager>.Instance.GetTable<User.ArenaLocalData>("ArenaLocalData");
            Assert.Equal(1, standing.Matches);
            Assert.Equal(2, session().Remaining);
            // The standing is published to the server's season table.
            DatabaseReference published = root.Child("arena").Child("standings").Child(standing.SeasonId).Child(uid);
            Game.RunUntil(() => published.GetValueAsync().Result.Exists, 20);
            Assert.Equal("1", published.Child("matches").GetValueAsync().Result.GetRawJsonValue());
            // The duel is kept in this device's history, with the candidate as the opponent.
            var scope = new ArenaLocalHistoryScope(ArenaEnvironment.ProjectId, ArenaEnvironment.DatabaseUrl, uid, standing.SeasonId);
            bool imported;
            ArenaBattleHistoryEntry row = ArenaLocalHistoryRuntime.Repository.ReadHistory(scope, 1, out imported).Records.Single();
            Assert.Equal("Rival", row.OpponentName);
            Assert.Equal(Math.Max(1000, 1000 + ArenaLocalEconomy.RatingDelta("equal", row.Outcome)), standing.Rating);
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

            // A new player is far from the unlock row: the entry is refused and tells which guide step opens the arena.
            Game.StartToMain();
            Assert.False(ArenaEntryPolicy.CanEnter());
            Assert.False(ArenaEntryPolicy.CanUseService());
            Assert.Equal(string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/GuideMission"), 56), ArenaEntryPolicy.GetBlockedMessage());
            Game.Find<ArenaEntryButton>().Click();
            Assert.False(UnityEngine.Headless.Engine.RunUntil(() => Game.Find<PopupArena>() != null, 2));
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
        public void Arena_DuelRecoversMpAfterACastSpendsItAll()
        {
            // The skill costs 40 MP: a side with 40 MP is left at zero by its first cast and recovers from there.
            JObject me = Fighter("me", "Me", 30, 1500);
            me["stats"]["maxMp"] = 40;
            JObject duel = ArenaClientDuel.Run(BattleId, Seed, me, Fighter("rival", "Rival", 30, 1500));
            Assert.Contains(duel["events"], e => (string)e["type"] == "heal" && (string)e["status"] == "mp" && (string)e["actorId"] == "attacker");
            Assert.True(duel["events"].Count(e => (string)e["type"] == "cast" && (int)e["skillId"] == 3000 && (string)e["actorId"] == "attacker") > 1);
        }

        /// <summary>
        /// The player's own side as the device compiles it for a duel: the saved tables of the first full save
        /// (edited as input), against the charts the game captures for the arena.
        /// </summary>
        static JObject CompileOwnSide(Action<JObject> input)
        {
            string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
            DatabaseReference data = FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("data");
            Game.RunUntil(() => data.Child("WeaponData").GetValueAsync().Result.Exists, 20);
            JObject saved = JObject.Parse(data.GetValueAsync().Result.GetRawJsonValue());
            input(saved);
            JObject charts = ArenaClientChartCapture.Capture(uid, Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration);
            return (JObject)ArenaClientActorCompiler.Compile(saved, charts, uid, "Me", "attacker", 0, new string[0])["stats"];
        }

        [Fact]
        public void Arena_FighterRecoversMpFromTheMpRegenerationItOwns()
        {
            Game.StartToMain();
            // A growth option of 5 Mp_Recover_Per_Second (the options count once the job stage 1 is cleared).
            JObject stats = CompileOwnSide(saved =>
            {
                saved["StageData"]["DungeonStage"] = new JObject { ["21"] = 1, ["12"] = 1, ["23"] = 2 };
                JObject preset = JObject.Parse((string)saved["JobData"]["Preset"]);
                preset["1"] = new JArray(new JObject { ["isLock"] = false, ["value"] = 5, ["id"] = (int)Chart.Stat.Mp_Recover_Per_Second, ["grade"] = 1 });
                saved["JobData"]["Preset"] = preset;
            });
            // Char_Hp_Recover_Per_Second and Char_Mp_Recover_Per_Second are 1 each.
            Assert.Equal(1, (double)stats["hpRecovery"]);
            Assert.Equal(6, (double)stats["mpRecovery"]);
        }

        [Fact]
        public void Arena_FighterHpHasTheAvatarBonusFromItsMinimumLevel()
        {
            Game.StartToMain();
            // Avatar 1 to level 15 past its first limit: its second skill, Hp_Up_Per 1 + 0.5 a level, starts at level 10.
            DataManager manager = Singleton<DataManager>.Instance;
            for (int i = 1; i < 10; i++) manager.LevelupAvatar(1);
            manager.LimitupAvatar(1);
            for (int i = 0; i < 5; i++) manager.LevelupAvatar(1);
            manager.GetTable<User.AvatarData>("AvatarData").SaveData();
            Game.SavedTable("AvatarData");
            JObject stats = CompileOwnSide(saved => { });
            // The duel's HP is the game's own, times 100 and the arena's HP multiplier.
            Assert.Equal(Singleton<StatusManager>.Instance.Hp * 100 * ArenaClientActorCompiler.DefaultHpMultiplier, (double)stats["maxHp"]);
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
