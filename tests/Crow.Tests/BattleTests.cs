using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Crow.Tests
{
    /// <summary>The idle stage battle fights by itself (kill rewards, level-up, boss clear, stage missions, auto stage move).</summary>
    public class BattleTests
    {
        static DataManager DM => Singleton<DataManager>.Instance;
        static BattleManager Battle => Singleton<BattleManager>.Instance;
        static double Gold => DM.GetCurrentCost(Chart.CostType.Gold);
        static double Gem => DM.GetCurrentCost(Chart.CostType.Gem);
        static User.StageData Stages => DM.GetTable<User.StageData>("StageData");
        static User.PlayerData Player => DM.GetTable<User.PlayerData>("PlayerData");

        static CharacterEnemy Enemy(Chart.EnemyType type)
        {
            return Object.FindObjectsByType<CharacterEnemy>(FindObjectsSortMode.None).FirstOrDefault(x => x.IsAlive && x.enemyType == type);
        }

        /// <summary>Runs until the stage is loaded and its enemies of the given type are on the field.</summary>
        static void Fighting(int stage, Chart.EnemyType type = Chart.EnemyType.Normal)
        {
            Game.RunUntil(() => Battle.currentStage == stage && Battle.IsInitialSceneReady && Battle.isBattle && Enemy(type) != null, 20);
        }

        /// <summary>Runs until the battle's own attacks have settled the next kill.</summary>
        static void NextKill()
        {
            int kills = Battle.currentProgressKill.Value;
            Game.RunUntil(() => Battle.currentProgressKill.Value > kills, 30);
        }

        [Fact]
        public void Battle_FightsByItselfPaysKillsLevelsUpAndTheBossClearOpensTheNextStage()
        {
            Game.StartToMain();
            Fighting(1);
            var status = Singleton<StatusManager>.Instance;
            // The hot time (open every day) multiplies the drops.
            float hot = Singleton<DataManager>.Instance.GetHottimeVal(Chart.CostType.Gold);
            double rate = (hot > 0 ? hot : 1) * status.GoldRate;
            double gold = Gold;
            Player.Exp = 99;

            NextKill();
            // Stage 1 pays 10 gold and 5 exp for enemy 1001; 100 exp reaches level 2, whose popup closes by itself.
            Assert.Equal(gold + 10 * rate, Gold, 3);
            Assert.Equal(2, Player.Level);
            Game.RunUntil(() => Game.Find<PopupLevelup>() != null);
            Game.RunUntil(() => Game.Find<PopupLevelup>() == null || !Game.Find<PopupLevelup>().isActiveAndEnabled, 10);

            // The stage select sends the player to the boss stage; the boss hits back until it falls.
            Battle.GoStage(BattleManager.Type.Normal, 2);
            Fighting(2, Chart.EnemyType.Boss);
            HPObject hp = Battle.GetPlayerCharacter().GetHp();
            gold = Gold;
            Game.RunUntil(() => hp.currentHP < hp.maxHP, 30);
            Fighting(3);

            Assert.Equal(gold + 100 * rate, Gold, 3);
            Assert.Contains(2, Stages.ClearedBossStage);
            Assert.Equal(3, DM.GetNormalStageIdx());
            Assert.Equal(3, (int)Game.SavedTable("StageData")["NormalStage"]);
        }

        [Fact]
        public void Battle_StageMissionCompletesOnKillsInTimeIsClaimedOnceAndFailsWhenTimeRunsOut()
        {
            Game.StartToMain();
            Fighting(1);
            // Stage 1, first tier: 10 kills within 60 seconds pays 5 gems.
            Battle.currentProgressKill.Value = 9;
            NextKill();
            Assert.Equal(User.MissionProgressType.Complete, DM.GetStageMissionProgress(1, 1));
            Assert.Equal(User.MissionProgressType.None, DM.GetStageMissionProgress(1, 2));

            double gem = Gem;
            // The first tier's receive button on the stage mission panel.
            var panel = Game.Find<StageMissionObj>();
            var tier = ((StageMissionReward[])typeof(StageMissionObj).GetField("rewardObjs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel))[0];
            tier.ClickReceive();
            Assert.Equal(gem + 5, Gem);
            Assert.Equal(User.MissionProgressType.Received, DM.GetStageMissionProgress(1, 1));
            tier.ClickReceive();
            Assert.Equal(gem + 5, Gem);

            Battle.GoStage(BattleManager.Type.Normal, 3);
            Fighting(3);
            Battle.currentProgressStageTime.Value = 61;
            Game.RunUntil(() => Battle.normalStageMissionData[0].progress == User.MissionProgressType.Failed, 5);
            Battle.currentProgressKill.Value = 20;
            NextKill();
            Assert.Equal(User.MissionProgressType.Failed, Battle.normalStageMissionData[1].progress);
            Assert.Equal(User.MissionProgressType.None, DM.GetStageMissionProgress(3, 2));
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
        public void Battle_AutoStageMoveTakesTheMissionRewardsAndMovesToTheNextStageWithOpenMissions()
        {
            Game.StartToMain();
            Fighting(1);
            // Stage 3 has been entered, then the player went back to stage 1.
            Battle.GoStage(BattleManager.Type.Normal, 3);
            Fighting(3);
            Battle.GoStage(BattleManager.Type.Normal, 1);
            Fighting(1);

            // The free turn of the auto stage move popup.
            DM.AddAutoStageMoveFree();
            Assert.True(Singleton<GameManager>.Instance.isAutoStageMove);

            double gem = Gem;
            Battle.currentProgressKill.Value = 39;
            NextKill();

            Assert.Equal(gem + 4 * 5, Gem);
            Assert.Equal(User.MissionProgressType.Received, DM.GetStageMissionProgress(1, 4));
            Assert.Equal(1, Battle.autoStageCount);
            Fighting(3);
        }
    }
}
