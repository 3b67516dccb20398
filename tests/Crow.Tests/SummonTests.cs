using System;
using System.Collections.Generic;
using System.Linq;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Crow.Tests
{
    /// <summary>
    /// The summon rolled on the device (BackendManager.Summon, which the summon screen's buttons call:
    /// DataManager.PrepareLocalSummon, then SummonResult) and its rates from the GachaRate chart (LocalGachaPolicy).
    /// </summary>
    public class SummonTests
    {
        static DataManager Data => Singleton<DataManager>.Instance;

        static SummonList.Data Gacha(Chart.GachaType type) => Data.GetGachaDatas().Single(x => x.type == type);

        static Chart.GachaRateInfo Rate(Chart.GachaType type) =>
            Data.GetChart<Chart.GachaRateTable>("GachaRate").rows.Single(x => x.Gacha_Type == type && x.Gacha_Level == 1);

        /// <summary>The summon as the summon screen's buttons make it; the rewards its callback receives, or null when it was not committed.</summary>
        static List<GachaRewardList.Data> Summon(SummonList.Data data, int count, bool ads = false, float[] delays = null)
        {
            List<GachaRewardList.Data> result = null;
            Singleton<BackendManager>.Instance.Summon(data, count, delays ?? Singleton<GameManager>.Instance.GachaRewardDelay, ads, r => result = r);
            return result;
        }

        [Fact]
        public void Summon_RollsOnTheDeviceAndGrantsTheRewards()
        {
            Game.StartToMain();
            Data.ChargeCost(Chart.CostType.Gem, 1000);
            SummonList.Data gacha = Gacha(Chart.GachaType.Weapon);
            var weapons = Data.GetTable<User.EquipmentData>("WeaponData");
            double owned = weapons.Count.Sum();

            List<GachaRewardList.Data> rewards = Summon(gacha, gacha.count[1]);

            // The pull is paid in gems, the price the summon buttons show.
            Assert.Equal(gacha.count[1], rewards.Count);
            Assert.All(rewards, r => Assert.Equal(CostItem.Type.EQUIPMENT, r.rewardData.type));
            Assert.Equal(1000 - gacha.price * gacha.count[1], Data.GetCurrentCost(Chart.CostType.Gem));
            Assert.Equal(owned + gacha.count[1], weapons.Count.Sum());
            foreach (var same in rewards.GroupBy(r => r.rewardData.typeId))
                Assert.True(weapons.GetCount(same.Key) >= same.Count() && weapons.GetLevel(same.Key) >= 1);
            User.GachaInfo info = Data.GetTable<User.GachaData>("GachaData").Weapon;
            Assert.Equal(gacha.count[1], info.count);
            Assert.Equal(gacha.count[1], info.currentCount);
            Assert.Equal(gacha.count[1], (int)Game.SavedTable("GachaData")["Weapon"]["count"]);
        }

        [Fact]
        public void Summon_ExpEnoughForTheMaxLevelReportsThatLevelToTheMissions()
        {
            Game.StartToMain();
            // A mission on the weapon summon level (group 1), as the Mission chart may hold one.
            var chart = Data.GetChart<Chart.MissionTable>("Mission");
            Chart.MissionInfo mission = chart.rows.First(x => x.Category == Chart.MissionCategory.Weekly);
            mission.Mission_Type = Chart.MissionType.Gacha_Step_Equipment;
            mission.Mission_Id = 1;
            chart.rows = chart.rows.ToArray();
            SummonList.Data gacha = Gacha(Chart.GachaType.Weapon);
            Data.ChargeCost(Chart.CostType.Gem, gacha.price * gacha.count[2] * 4);

            // Four largest pulls give the exp of every level up to the max at once.
            for (int i = 0; i < 4; i++)
                Assert.NotNull(Summon(gacha, gacha.count[2]));
            gacha = Gacha(Chart.GachaType.Weapon);

            int max = (int)Data.GetConstValue("Weapon_Gacha_Max_Level");
            Assert.Equal(max, gacha.currentLevel);
            var missions = Data.GetTable<User.MissionData>("MissionData");
            Assert.Equal(max, missions.Count[Array.IndexOf(missions.Id, mission.MissionTable_Id)]);
        }

        [Fact]
        public void Summon_CostumeBannerPreviewsItsLevelRewardBox()
        {
            Game.StartToMain();
            Singleton<UIManager>.Instance.ClickSummon();
            Game.RunUntil(() => Singleton<UIManager>.Instance.GetCurrentPopup<MainPopupSummon>() != null, 10);
            SummonListItem banner = UnityEngine.Object.FindObjectsByType<SummonListItem>(UnityEngine.FindObjectsSortMode.None)
                .Single(x => x.gameObject.activeInHierarchy && x.GetData().type == Chart.GachaType.Costume);
            var item = (CostItem)typeof(SummonListItem).GetField("rewardItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(banner);
            CostItem.Data preview = item.GetData();
            Assert.Equal(CostItem.Type.RANDOM_BOX, preview.type);
            Assert.Equal(Rate(Chart.GachaType.Costume).Gacha_Reward_Id, preview.typeId);
        }

        [Fact]
        public void Summon_ChartRatesGiveTheGradeAndTierOfEachPull()
        {
            Game.StartToTitle();
            Assert.Equal(new double[] { 100, 0, 0, 0, 0, 0 }, Data.GetLocalGachaGradePercents(Chart.GachaType.Weapon, 1));

            // Weapon row: Common 100, Tier_Percent 50,50,0,0,0. Equipment tiers run backwards: the first share is tier 5.
            var pool = new[] { new LocalGachaPolicy.Candidate(1002, 1, 4), new LocalGachaPolicy.Candidate(1001, 1, 5) };
            LocalGachaPolicy.Distribution weapons = LocalGachaPolicy.Build(Rate(Chart.GachaType.Weapon), pool, false);
            Assert.Equal(new[] { 1001, 1002 }, weapons.Entries.Select(x => x.ItemId));
            Assert.Equal(1001, weapons.Draw(() => 0.49).ItemId);
            Assert.Equal(1002, weapons.Draw(() => 0.5).ItemId);
            Assert.Throws<ArgumentOutOfRangeException>(() => weapons.Draw(() => 1.0));

            // Rate-up doubles Mythic, at least to 0.08, and takes the difference from Common.
            var rare = new Chart.GachaRateInfo { Gacha_Type = Chart.GachaType.Weapon, Common = 99.97f, Mythic = 0.03f };
            double[] up = LocalGachaPolicy.GetGradePercents(rare, true);
            Assert.Equal(0.08, up[5], 4);
            Assert.Equal(99.92, up[0], 4);
            rare.Common = 99.8f;
            rare.Mythic = 0.2f;
            Assert.Equal(0.4, LocalGachaPolicy.GetGradePercents(rare, true)[5], 4);
            // A Mythic share is refused where grade 6 cannot be obtained, and rate-up is refused for skills.
            Assert.Throws<InvalidOperationException>(() => LocalGachaPolicy.GetGradePercents(rare, false, 5));
            Assert.Throws<InvalidOperationException>(() => LocalGachaPolicy.GetGradePercents(Rate(Chart.GachaType.Skill), true));
        }

        [Fact]
        public void Summon_RateRowsThatCannotBeRolledAreRefused()
        {
            Game.StartToTitle();
            var pool = new[] { new LocalGachaPolicy.Candidate(1001, 1, 5), new LocalGachaPolicy.Candidate(1002, 1, 4) };
            Chart.GachaRateInfo row = Rate(Chart.GachaType.Weapon);
            // Grades that do not add up to 100.
            var grades = new Chart.GachaRateInfo { Gacha_Type = row.Gacha_Type, Common = 90, Rare = 5, Tier_Percent = row.Tier_Percent };
            Assert.Throws<InvalidOperationException>(() => LocalGachaPolicy.Build(grades, pool, false));
            // Tier shares that are not one per equipment tier.
            var tiers = new Chart.GachaRateInfo { Gacha_Type = row.Gacha_Type, Common = 100, Tier_Percent = new[] { 50f, 50f } };
            Assert.Throws<InvalidOperationException>(() => LocalGachaPolicy.Build(tiers, pool, false));
            // A share with no item in it, an empty pool, and an item twice.
            Assert.Throws<InvalidOperationException>(() => LocalGachaPolicy.Build(row, pool.Take(1).ToList(), false));
            Assert.Throws<InvalidOperationException>(() => LocalGachaPolicy.Build(row, new LocalGachaPolicy.Candidate[0], false));
            Assert.Throws<InvalidOperationException>(() => LocalGachaPolicy.Build(row, pool.Concat(pool.Take(1)).ToList(), false));
            // A summon level with no GachaRate row: the summon fails whole and nothing is spent.
            SummonList.Data gacha = Gacha(Chart.GachaType.Weapon);
            gacha.currentLevel = 3;
            Data.ChargeCost(Chart.CostType.Gem, gacha.price * gacha.count[0]);
            Assert.Null(Summon(gacha, gacha.count[0]));
            Assert.Equal(gacha.price * gacha.count[0], Data.GetCurrentCost(Chart.CostType.Gem));
            Assert.Equal(0, Data.GetTable<User.GachaData>("GachaData").Weapon.count);
        }

        [Fact]
        public void Summon_NeedsThePriceMergesTheLargestPullAndFailsWholeOnABadPresentation()
        {
            Game.StartToMain();
            SummonList.Data gacha = Gacha(Chart.GachaType.Costume);
            User.GachaInfo info = Data.GetTable<User.GachaData>("GachaData").Costume;
            var costumes = Data.GetTable<User.EquipmentData>("CostumeData");

            // Short of the price (costume summons are paid in costume material): nothing is rolled or spent.
            Data.ChargeCost(Chart.CostType.CostumeMTL, gacha.price * gacha.count[1] - 1);
            Assert.Null(Summon(gacha, gacha.count[1]));
            Assert.Equal(0, info.count);
            Assert.Equal(0, costumes.Count.Sum());

            // A presentation delay that does not cover the grade fails the whole summon before anything is spent.
            Data.ChargeCost(Chart.CostType.CostumeMTL, gacha.price * gacha.count[2] + 1);
            double wallet = Data.GetCurrentCost(Chart.CostType.CostumeMTL);
            Assert.Null(Summon(gacha, gacha.count[0], delays: new float[0]));
            Assert.Equal(wallet, Data.GetCurrentCost(Chart.CostType.CostumeMTL));
            Assert.Equal(0, info.count);

            // The largest pull shows each costume once with its total.
            List<GachaRewardList.Data> rewards = Summon(gacha, gacha.count[2]);
            Assert.Equal(rewards.Count, rewards.Select(x => x.rewardData.typeId).Distinct().Count());
            Assert.Equal(gacha.count[2], rewards.Sum(x => x.rewardData.amount));
            Assert.Equal(gacha.count[2], costumes.Count.Sum());
            Assert.Equal(gacha.count[2], info.count);
            Assert.Equal(wallet - gacha.price * gacha.count[2], Data.GetCurrentCost(Chart.CostType.CostumeMTL));
        }

        [Fact]
        public void Summon_AdPullIsFreeCountsTheAdAndWaitsOutTheCooldown()
        {
            Game.StartToMain();
            SummonList.Data gacha = Gacha(Chart.GachaType.Weapon);
            var weapons = Data.GetTable<User.EquipmentData>("WeaponData");
            double owned = weapons.Count.Sum();
            int pull = gacha.GetAdsRewardCount();

            List<GachaRewardList.Data> rewards = Summon(gacha, pull, ads: true);

            Assert.Equal(pull, rewards.Count);
            Assert.Equal(owned + pull, weapons.Count.Sum());
            User.GachaInfo info = Data.GetTable<User.GachaData>("GachaData").Weapon;
            Assert.Equal(1, info.adsCount);
            Assert.Equal(1, info.adsTotalCount);
            Assert.Equal(pull, info.count);
            // The next ad pull waits for the cooldown; costume pulls are never free.
            Assert.Null(Summon(gacha, pull, ads: true));
            Assert.Null(Summon(Gacha(Chart.GachaType.Costume), 1, ads: true));
            Assert.Equal(1, info.adsCount);
        }
    }
}
