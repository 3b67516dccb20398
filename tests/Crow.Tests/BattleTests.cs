using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Crow.Tests
{
    /// <summary>Job 6: stage battle progression.</summary>
    public class BattleTests
    {
        readonly ITestOutputHelper output;
        public BattleTests(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void Probe_StartToMain()
        {
            Game.StartToMain();
            var bm = Game.Find<BattleManager>();
            var dm = Singleton<DataManager>.Instance;
            Action dump = () => Console.WriteLine($"PROBE t={Time.realtimeSinceStartup} type={bm.type} stage={bm.currentStage} isBattle={bm.isBattle} ready={bm.IsInitialSceneReady} fin={bm.IsInitialSceneLoadFinished} kill={bm.currentProgressKill.Value} time={bm.currentProgressStageTime.Value} gold={dm.GetCurrentCost(Chart.CostType.Gold)} exp={dm.GetTable<User.PlayerData>("PlayerData").Exp} normal={dm.GetStageIdx(BattleManager.Type.Normal)} sel={dm.GetNormalStageIdx()} player={bm.GetPlayerCharacter() != null} enemies={UnityEngine.Object.FindObjectsByType<CharacterEnemy>(FindObjectsSortMode.None).Length} score={Singleton<StatusManager>.Instance.BattleScore.Value} auto={Singleton<GameManager>.Instance.isAutoStageMove}");
            dump();
            foreach (var e in UnityEngine.Object.FindObjectsByType<CharacterEnemy>(FindObjectsSortMode.None))
                Console.WriteLine($"PROBE enemy {e.name} type={e.enemyType} alive={e.IsAlive} active={e.gameObject.activeInHierarchy}");
            var en = UnityEngine.Object.FindObjectsByType<CharacterEnemy>(FindObjectsSortMode.None).First(x => x.IsAlive);
            en.Damage(1e9);
            Engine_Run(1); dump();
            bm.GoStage(BattleManager.Type.Normal, 2);
            Engine_Run(3); dump();
            foreach (var e in UnityEngine.Object.FindObjectsByType<CharacterEnemy>(FindObjectsSortMode.None))
                Console.WriteLine($"PROBE enemy {e.name} type={e.enemyType} alive={e.IsAlive} active={e.gameObject.activeInHierarchy}");
            var boss = UnityEngine.Object.FindObjectsByType<CharacterEnemy>(FindObjectsSortMode.None).FirstOrDefault(x => x.IsAlive && x.enemyType == Chart.EnemyType.Boss);
            if (boss != null) { boss.Damage(1e9); Engine_Run(3); dump(); }
            Console.WriteLine("PROBE cleared=" + string.Join(",", dm.GetTable<User.StageData>("StageData").ClearedBossStage));
        }

        static void Engine_Run(double s)
        {
            double end = Time.realtimeSinceStartup + s;
            UnityEngine.Headless.Engine.RunUntil(() => Time.realtimeSinceStartup >= end, s + 5);
        }
    }
}
