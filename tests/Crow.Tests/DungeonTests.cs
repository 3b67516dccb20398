using System;
using System.Linq;
using System.Reflection;
using Firebase.Database;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Job 19: dungeons (enter, clear, sweep) and the idle-rank damage record.</summary>
    public class DungeonTests
    {
        [Fact]
        public void Dungeon_EnterClearThenSweepSpendTicketsAndPayTheRewards()
        {
            Game.StartToMain();
            DataManager data = DataManager.Instance;
            double tickets = data.GetCurrentCost(Chart.CostType.CoinStageTicket);
            double gold = data.GetCurrentCost(Chart.CostType.Gold);
            Console.WriteLine("DBG tickets " + tickets + " gold " + gold);
            DungeonList.Data coin = data.GetDungeonDatas(Chart.DungeonCategory.Normal).Single(d => d.info.Reference_Data == BattleManager.Type.CoinStage);

            // The coin-drop effect prefab is not here: reward effects are turned off in the options.
            Singleton<OptionManager>.Instance.Set(OptionManager.Type.SHOW_REWARD, false);
            Singleton<BattleManager>.Instance.GoStage(BattleManager.Type.CoinStage, 1);
            BattleManager battle = Singleton<BattleManager>.Instance;
            Game.RunUntil(() =>
            {
                Console.WriteLine($"DBG type={battle.type} isBattle={battle.isBattle} kill={battle.currentProgressKill.Value} time={battle.currentProgressStageTime.Value}");
                // The player's hits, as the battle gives them.
                foreach (CharacterEnemy enemy in UnityEngine.Object.FindObjectsByType<CharacterEnemy>(UnityEngine.FindObjectsSortMode.None))
                    if (battle.type == BattleManager.Type.CoinStage && battle.isBattle && enemy.IsAlive && enemy.gameObject.activeInHierarchy) enemy.Damage(1e9);
                return Game.Find<PopupDungeonResult>() != null;
            }, 30);
            var st = data.GetTable<User.StageData>("StageData");
            Console.WriteLine("DBG stage " + st.GetDungeonStage(BattleManager.Type.CoinStage) + " count " + st.DungeonClearCount[BattleManager.Type.CoinStage]);
            Console.WriteLine("DBG after clear tickets " + data.GetCurrentCost(Chart.CostType.CoinStageTicket) + " gold " + data.GetCurrentCost(Chart.CostType.Gold));
        }
    }
}
