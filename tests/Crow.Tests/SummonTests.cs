using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

namespace Crow.Tests
{
    public class SummonTests
    {
        readonly ITestOutputHelper output;
        public SummonTests(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void Probe_Start()
        {
            Game.StartToMain();
            UnityEngine.Application.logMessageReceived += (m, st, t) => output.WriteLine("LOG " + t + " " + m);
            var dm = Singleton<DataManager>.Instance;
            dm.ChargeCost(Chart.CostType.Gem, 1000);
            dm.ChargeCost(Chart.CostType.CostumeMTL, 1000);
            var data = dm.GetGachaDatas().Single(x => x.type == Chart.GachaType.Costume);
            var bm = Singleton<BackendManager>.Instance;
            output.WriteLine("inflight " + typeof(BackendManager).GetField("summonInFlight", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(bm) + " userInfo " + (data.userInfo!=null));
            try { var pr = dm.PrepareLocalSummon(data, 10, false); output.WriteLine("prepared " + pr.Count); } catch (Exception e) { output.WriteLine(e.ToString()); }
            List<GachaRewardList.Data> got = null;
            Singleton<BackendManager>.Instance.Summon(data, data.count[1], new float[] { 0.1f, 0.1f, 0.1f, 0.1f, 0.1f, 0.1f }, false, r => got = r);
            output.WriteLine("got " + (got == null ? "null" : string.Join(",", got.Select(x => x.rewardData.type + ":" + x.rewardData.typeId + "x" + x.rewardData.amount))));
            output.WriteLine("cmtl " + dm.GetCurrentCost(Chart.CostType.CostumeMTL) + " gold " + dm.GetCurrentCost(Chart.CostType.Gold));
            foreach (var e in dm.GetEquipmentListDatas(EquipmentList.Type.Weapon))
                output.WriteLine(e.id + " lv" + e.level + " c" + e.count);
            var g = dm.GetTable<User.GachaData>("GachaData");
            output.WriteLine("gacha count " + g.Costume.count + " cur " + g.Costume.currentCount + " cdata " + string.Join(",", dm.GetTable<User.EquipmentData>("CostumeData").Count));
        }
    }
}
