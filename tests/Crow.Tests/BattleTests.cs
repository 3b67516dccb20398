using System.Linq;
using System.Reflection;
using Firebase.Auth;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Job 6: stage battle progression (kill rewards, boss clear, stage missions, auto stage move).</summary>
    public class BattleTests
    {
        static DataManager DM => Singleton<DataManager>.Instance;
        static BattleManager Battle => Singleton<BattleManager>.Instance;
        static double Gold => DM.GetCurrentCost(Chart.CostType.Gold);
        static double Gem => DM.GetCurrentCost(Chart.CostType.Gem);
        static User.StageData Stages => DM.GetTable<User.StageData>("StageData");

        static CharacterEnemy Enemy(Chart.EnemyType type)
        {
            return Object.FindObjectsByType<CharacterEnemy>(FindObjectsSortMode.None).FirstOrDefault(x => x.IsAlive && x.enemyType == type);
        }

        /// <summary>Runs until the stage is loaded and its enemies of the given type are on the field.</summary>
        static void Fighting(int stage, Chart.EnemyType type = Chart.EnemyType.Normal)
        {
            Game.RunUntil(() => Battle.currentStage == stage && Battle.IsInitialSceneReady && Battle.isBattle && Enemy(type) != null, 20);
        }

        /// <summary>A hit that takes the enemy's whole health, then the frame that settles the kill.</summary>
        static void Kill(Chart.EnemyType type)
        {
            int kills = Battle.currentProgressKill.Value;
            Enemy(type).Damage(1e15);
            if (type == Chart.EnemyType.Normal) Game.RunUntil(() => Battle.currentProgressKill.Value > kills, 5);
        }

        static JObject Saved(string table)
        {
            string uid = FirebaseAuth.DefaultInstance.CurrentUser.UserId;
            var task = FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("data").Child(table).GetValueAsync();
            Game.RunUntil(() => task.IsCompleted, 10);
            string json = task.Result.GetRawJsonValue();
            return json == null ? null : JObject.Parse(json);
        }

        [Fact]
        public void Battle_KillsPayTheStageDropsAndTheBossClearOpensTheNextStage()
        {
            Game.StartToMain();
            Fighting(1);
            var status = Singleton<StatusManager>.Instance;
            double gold = Gold;
            double exp = DM.GetTable<User.PlayerData>("PlayerData").Exp;

            Kill(Chart.EnemyType.Normal);
            // Stage 1 pays 10 gold and 5 exp for enemy 1001.
            Assert.Equal(gold + 10 * status.GoldRate, Gold, 3);
            Assert.Equal(exp + 5 * status.ExpRate, DM.GetTable<User.PlayerData>("PlayerData").Exp, 3);

            // The stage select sends the player to the boss stage.
            Battle.GoStage(BattleManager.Type.Normal, 2);
            Fighting(2, Chart.EnemyType.Boss);
            gold = Gold;
            Kill(Chart.EnemyType.Boss);
            Fighting(3);

            Assert.Equal(gold + 100 * status.GoldRate, Gold, 3);
            Assert.Contains(2, Stages.ClearedBossStage);
            Assert.Equal(3, Stages.NormalStage);
            Assert.Equal(3, DM.GetNormalStageIdx());
            Game.RunUntil(() => (int?)Saved("StageData")?["NormalStage"] == 3, 10);
        }

        [Fact]
        public void Battle_StageMissionCompletesOnKillsInTimeIsClaimedOnceAndFailsWhenTimeRunsOut()
        {
            Game.StartToMain();
            Fighting(1);
            // Stage 1: 10 kills within 60 seconds pays 5 gems.
            Battle.currentProgressKill.Value = 9;
            Kill(Chart.EnemyType.Normal);
            Assert.Equal(User.MissionProgressType.Complete, DM.GetStageMissionProgress(1, 1));

            double gem = Gem;
            // The first tier's receive button on the stage mission panel.
            var panel = Game.Find<StageMissionObj>();
            panel.UpdateProgress();
            var tier = ((StageMissionReward[])typeof(StageMissionObj).GetField("rewardObjs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel))[0];
            tier.ClickReceive();
            Assert.Equal(gem + 5, Gem);
            Assert.Equal(User.MissionProgressType.Received, DM.GetStageMissionProgress(1, 1));
            panel.UpdateProgress();
            tier.ClickReceive();
            Assert.Equal(gem + 5, Gem);

            Battle.GoStage(BattleManager.Type.Normal, 3);
            Fighting(3);
            Battle.currentProgressStageTime.Value = 61;
            Game.RunUntil(() => Battle.normalStageMissionData[0].progress == User.MissionProgressType.Failed, 5);
            Battle.currentProgressKill.Value = 20;
            Kill(Chart.EnemyType.Normal);
            Assert.Equal(User.MissionProgressType.Failed, Battle.normalStageMissionData[0].progress);
            Assert.Equal(User.MissionProgressType.None, DM.GetStageMissionProgress(3, 1));
        }

        [Fact]
        public void Battle_BossStageTimeOutReturnsToTheReachedStageWithoutAClear()
        {
            Game.StartToMain();
            Fighting(1);
            Battle.GoStage(BattleManager.Type.Normal, 2);
            Fighting(2, Chart.EnemyType.Boss);

            Battle.currentProgressStageTime.Value = DM.GetStageData(BattleManager.Type.Normal, 2).Stage_Limit_time;
            Fighting(1);

            Assert.Empty(Stages.ClearedBossStage);
            Assert.Equal(1, Stages.NormalStage);
        }

        [Fact]
        public void Battle_AutoStageMoveTakesTheMissionRewardAndMovesToTheNextStageWithOpenMissions()
        {
            Game.StartToMain();
            Fighting(1);
            // Reach stage 3 through the boss, then go back to stage 1.
            Battle.GoStage(BattleManager.Type.Normal, 2);
            Fighting(2, Chart.EnemyType.Boss);
            Kill(Chart.EnemyType.Boss);
            Fighting(3);
            Battle.GoStage(BattleManager.Type.Normal, 1);
            Fighting(1);

            // The free turn of the auto stage move popup.
            DM.AddAutoStageMoveFree();
            Assert.True(Singleton<GameManager>.Instance.isAutoStageMove);
            Assert.InRange(DM.RemainAutoStageMoveTime(), 1, (int)DM.GetConstValue("StageMoveAutoAds_Reward_Time"));

            double gem = Gem;
            Battle.currentProgressKill.Value = 9;
            Kill(Chart.EnemyType.Normal);

            Assert.Equal(gem + 5, Gem);
            Assert.Equal(User.MissionProgressType.Received, DM.GetStageMissionProgress(1, 1));
            Assert.Equal(1, Battle.autoStageCount);
            Fighting(3);
        }
    }
}
