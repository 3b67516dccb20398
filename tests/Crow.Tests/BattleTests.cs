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
            Action dump = () => output.WriteLine($"t={Time.realtimeSinceStartup} type={bm.type} stage={bm.currentStage} isBattle={bm.isBattle} ready={bm.IsInitialSceneReady} fin={bm.IsInitialSceneLoadFinished} kill={bm.currentProgressKill.Value} time={bm.currentProgressStageTime.Value} gold={dm.GetCurrentCost(Chart.CostType.Gold)} exp={dm.GetTable<User.PlayerData>("PlayerData").Exp} normal={dm.GetStageIdx(BattleManager.Type.Normal)} sel={dm.GetNormalStageIdx()} player={bm.GetPlayerCharacter() != null} enemies={UnityEngine.Object.FindObjectsByType<CharacterEnemy>(FindObjectsSortMode.None).Length} score={Singleton<StatusManager>.Instance.BattleScore.Value} auto={Singleton<GameManager>.Instance.isAutoStageMove}");
            dump();
            for (int i = 0; i < 6; i++) { Engine_Run(5); dump(); }
        }

        static void Engine_Run(double s)
        {
            double end = Time.realtimeSinceStartup + s;
            UnityEngine.Headless.Engine.RunUntil(() => Time.realtimeSinceStartup >= end, s + 5);
        }
    }
}
