/*
 * Drives the dungeon flow through the menu, detail, result and sweep popups and checks tickets,
 * gold, stage progress and clear counts in DataManager and in the saved database data. A second
 * test covers the idle-rank damage record, its single reward tier and the weekly rollover of the
 * score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Firebase.Database;
using UnityEngine;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Dungeons (enter, clear, sweep) and the idle-rank damage record.</summary>
    public class DungeonTests
    {
        [Fact]
        public void Dungeon_EnterClearThenSweepSpendTicketsAndPayTheRewards()
        {
            Game.StartToMain();
            DataManager data = DataManager.Instance;
            var stages = data.GetTable<User.StageData>("StageData");
            // The player starts with two coin-stage tickets. The entry uses one and the sweep the
            // other, leaving none for the no-ticket check.
            Assert.Equal(2, data.GetCurrentCost(Chart.CostType.CoinStageTicket));
            // The gold reward of coin dungeon stage 1 is read once and reused. The played clear
            // must pay at least this amount, since idle play can add gold, while the sweep pays
            // exactly this amount.
            double reward = data.GetDungeonStageData(BattleManager.Type.CoinStage, 1).rewardDatas.Single(r => r.costType == Chart.CostType.Gold).amount;
            double gold = data.GetCurrentCost(Chart.CostType.Gold);

            // Entered as the player does: the dungeon menu, the coin dungeon's row, enter; the idle battle fights it.
            Singleton<UIManager>.Instance.ClickDungeon();
            DungeonListItem row = null;
            // Polls until the menu shows an active row whose reference is the coin dungeon,
            // because rows appear only after the menu opens.
            Game.RunUntil(() => (row = UnityEngine.Object.FindObjectsByType<DungeonListItem>(FindObjectsSortMode.None)
                .FirstOrDefault(x => x.gameObject.activeInHierarchy && x.GetData()?.info.Reference_Data == BattleManager.Type.CoinStage)) != null, 10);
            row.ClickItem();
            PopupDungeonDetail detail = null;
            Game.RunUntil(() => (detail = Game.Find<PopupDungeonDetail>()) != null, 10);
            detail.ClickEnter();
            // Keeps the row's data so the detail popup can be reopened for the sweep after the
            // result.
            DungeonList.Data coin = row.GetData();
            BattleManager battle = Singleton<BattleManager>.Instance;
            Assert.Equal(BattleManager.Type.CoinStage, battle.type);
            Game.RunUntil(() => Game.Find<PopupDungeonResult>() != null, 60);
            Assert.Equal(1, data.GetCurrentCost(Chart.CostType.CoinStageTicket));
            // Clearing stage 1 moves the coin dungeon's current stage to 2.
            Assert.Equal(2, stages.GetDungeonStage(BattleManager.Type.CoinStage));
            Assert.Equal(1, stages.DungeonClearCount[BattleManager.Type.CoinStage]);
            Assert.True(data.GetCurrentCost(Chart.CostType.Gold) >= gold + reward);

            // The sweep clears the last cleared stage once per ticket held.
            gold = data.GetCurrentCost(Chart.CostType.Gold);
            PopupDungeonSweep sweep = null;
            // Reopens the detail popup directly with the kept data instead of navigating the menu
            // again.
            Singleton<PopupManager>.Instance.Open<PopupDungeonDetail>(p => { p.SetData(coin); detail = p; });
            Game.RunUntil(() => detail.isActiveAndEnabled, 10);
            detail.ClickSweep();
            Game.RunUntil(() => (sweep = Game.Find<PopupDungeonSweep>()) != null, 10);
            sweep.ClickSweep();
            // One ticket held gives one sweep: gold rises by exactly one reward, tickets go from 1
            // to 0, and the clear count goes from 1 to 2.
            Assert.Equal(gold + reward, data.GetCurrentCost(Chart.CostType.Gold));
            Assert.Equal(0, data.GetCurrentCost(Chart.CostType.CoinStageTicket));
            Assert.Equal(2, stages.DungeonClearCount[BattleManager.Type.CoinStage]);

            // Without a ticket nothing is cleared, spent or paid.
            Assert.Null(data.ClearDungeon(BattleManager.Type.CoinStage, 1, 1));
            Assert.Equal(gold + reward, data.GetCurrentCost(Chart.CostType.Gold));
            Assert.Equal(2, stages.DungeonClearCount[BattleManager.Type.CoinStage]);

            DatabaseReference saved = FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(FirebaseAuthManager.Instance.UserId).Child("data");
            // Saves reach the database asynchronously, so this polls for up to 20 seconds until
            // the stored ticket count reads 0. A missing value maps to -1, so the loop keeps
            // waiting.
            Game.RunUntil(() => Convert.ToInt64(saved.Child("CoinData").Child("hasCoin").Child("CoinStageTicket").GetValueAsync().Result.Value ?? -1L) == 0, 20);
            // DungeonClearCount is stored as a JSON string keyed by the dungeon type's integer
            // value.
            var clears = Newtonsoft.Json.Linq.JObject.Parse((string)saved.Child("StageData").Child("DungeonClearCount").GetValueAsync().Result.Value);
            Assert.Equal(2, (int)clears[((int)BattleManager.Type.CoinStage).ToString()]);
        }

        [Fact]
        public void Dungeon_IdleRankKeepsTheBestDamageForTheWeekAndItsReward()
        {
            Game.StartToTitle();
            DataManager data = DataManager.Instance;
            var rank = data.GetTable<User.RankData>("RankData");
            var stages = data.GetTable<User.StageData>("StageData");
            Func<IdleRankDamageRewardList.Data> reward = () => data.GetIdleRankDamageRewardDatas().Single();
            // The single damage reward tier needs 1000 damage.
            Assert.Equal(1000, reward().damage);

            // 500 is below the 1000 needed, so the tier is not achieved. 1500 reaches it and makes
            // it rewardable until it is claimed.
            rank.UpdateScoreIdleRank(500);
            Assert.Equal(500, data.GetIdleRankDamage());
            Assert.False(reward().isAchieve);
            rank.UpdateScoreIdleRank(1500);
            Assert.True(reward().isRewardable);
            data.RewardIdleRankDamage(reward().idx);
            Assert.True(reward().isReceive);
            Assert.False(reward().isRewardable);
            // The stage record only rises.
            stages.UpdateIdleRankScore(800);
            Assert.Equal(1500, stages.IdleRankDamage);

            // A score from an earlier week moves to last week's and this week's starts at zero.
            rank.IdleRankPlayTime = ACManager.Instance.dateTimeUtc.AddDays(-7).ToAll();
            Assert.Equal(0, data.GetIdleRankDamage());
            Assert.Equal(1500, rank.IdleRankPre);
        }
    }
}
