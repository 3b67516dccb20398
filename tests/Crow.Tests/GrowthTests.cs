/*
 * Drives the growth screen's tabs (stat levels, high stats, upgrades, runes, options), the avatar
 * levelup popup and the reward buff popup on a new game started by Game.StartToMain. Rows are
 * looked up in the screen's private list fields by reflection, and their own click handlers are
 * used, so each purchase goes through the same code as a tap. Each test then checks the level
 * tables, the balances, and the stat sums that DataManager and StatusManager report. Refusals are
 * checked by asserting that levels and balances did not change.
 */
using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Growth (stat growth, upgrades and runes, options, avatars, reward buff).</summary>
    public class GrowthTests
    {
        static DataManager DM => Singleton<DataManager>.Instance;
        static StatusManager Status => Singleton<StatusManager>.Instance;

        /// <summary>
        /// A private instance field is read by name; a wrong name makes GetField return null, and
        /// the GetValue call then throws NullReferenceException.
        /// </summary>
        static F Field<F>(object owner, string name)
        {
            return (F)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>The growth screen from the bottom menu, on the given tab.</summary>
        static MainPopupGrowth OpenGrowth(int tab)
        {
            // The popup is opened and waited for before ClickTab; the tests use tabs 0 for stat
            // levels, 1 for upgrades, 2 for runes and 3 for options.
            Singleton<UIManager>.Instance.OpenPopup<MainPopupGrowth>();
            Game.RunUntil(() => Singleton<UIManager>.Instance.GetCurrentPopup<MainPopupGrowth>() != null, 10);
            var popup = Singleton<UIManager>.Instance.GetCurrentPopup<MainPopupGrowth>();
            popup.ClickTab(tab);
            return popup;
        }

        /// <summary>The row of a screen list that shows the matching data, as the player sees it.</summary>
        static ListItem<T> Row<T>(object screen, string list, Func<T, bool> match) where T : class
        {
            // Only active rows are matched, so hidden list items are skipped and the row found is
            // one the player can see.
            return Field<CustomList<T>>(screen, list).GetList().First(x => x.gameObject.activeSelf && match(x.GetData()));
        }

        static T Opened<T>() where T : Popup
        {
            // It also waits until the popup is active in the hierarchy, not only until it exists,
            // so its handlers run on a shown popup.
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<T>() != null
                && Singleton<PopupManager>.Instance.GetCurrentPopup<T>().gameObject.activeInHierarchy, 10);
            return Singleton<PopupManager>.Instance.GetCurrentPopup<T>();
        }

        static void Spend(Chart.CostType type)
        {
            // Uses the whole current balance, leaving the cost type at 0 before a refusal is
            // tested.
            DM.UseCost(type, DM.GetCurrentCost(type));
        }

        [Fact]
        public void Growth_StatLevelupTakesTheGoldAndRaisesTheLevelTheStatAndTheBattleScore()
        {
            Game.StartToMain();
            DM.ChargeCost(Chart.CostType.Gold, 1000);
            // The starting balance is read after the charge, so any gold the new player already
            // had is counted.
            double gold = DM.GetCurrentCost(Chart.CostType.Gold);
            double attack = Status.Attack_Up_Val;
            double score = Status.BattleScore.Value;
            var popup = OpenGrowth(0);
            int id = Row<GrowthLevelupList.Data>(popup, "levelupList", x => x.info.Passive_Skill == Chart.Stat.Attack_Up_Val).GetData().id;
            double cost = 0;
            // The row is found again on each pass, and the cost of each single level is read
            // before its click, when the level is still the old one.
            for (int i = 0; i < 3; i++)
            {
                var row = Row<GrowthLevelupList.Data>(popup, "levelupList", x => x.id == id);
                cost += row.GetData().GetNeedCoin(1);
                row.ClickCountItem(1);
            }
            popup.GrowthLevelClickComplete();

            Assert.Equal(3, DM.GetTable<User.GrowthLevelData>("GrwothData").GetLevel(id));
            // Compared to 3 decimal places, since gold is a double.
            Assert.Equal(gold - cost, DM.GetCurrentCost(Chart.CostType.Gold), 3);
            // Attack_Up_Val grows 2 a level.
            Assert.Equal(attack + 6, Status.Attack_Up_Val, 3);
            // The battle score is polled for up to 5 seconds rather than read at once, as it is
            // not asserted to change on the click itself.
            Game.RunUntil(() => Status.BattleScore.Value > score, 5);
        }

        [Fact]
        public void Growth_StatLevelupIsRefusedWithoutTheGoldAndStopsAtTheMaximumLevel()
        {
            Game.StartToMain();
            DM.ChargeCost(Chart.CostType.Gold, 1000);
            var popup = OpenGrowth(0);
            var row = Row<GrowthLevelupList.Data>(popup, "levelupList", x => x.info.Passive_Skill == Chart.Stat.Attack_Up_Val);
            var growth = DM.GetTable<User.GrowthLevelData>("GrwothData");
            int id = row.GetData().id;
            for (int i = 0; i < 5; i++) row.ClickCountItem(1);
            Assert.Equal(5, growth.GetLevel(id));

            // Costs rise with the level (A·L³ − B·L² + C·L): level 5 costs 52 gold, levels 5 and 6 cost 115.
            row = Row<GrowthLevelupList.Data>(popup, "levelupList", x => x.id == id);
            Assert.Equal(52, row.GetData().GetNeedCoin(1));
            // 115 = 52 for level 5 plus 63 for level 6.
            Assert.Equal(115, row.GetData().GetNeedCoin(2));

            Spend(Chart.CostType.Gold);
            // 51 gold is one short of the 52 that level 5 costs.
            DM.ChargeCost(Chart.CostType.Gold, 51);
            row.ClickCountItem(1);
            Assert.Equal(5, growth.GetLevel(id));
            // A refused tap takes no gold.
            Assert.Equal(51, DM.GetCurrentCost(Chart.CostType.Gold));

            // At the maximum level a tap buys nothing and takes nothing, on the stat and the high stat tabs.
            DM.ChargeCost(Chart.CostType.Gold, 1e9);
            double gold = DM.GetCurrentCost(Chart.CostType.Gold);
            growth.SetLevel(id, row.GetData().info.Max_Stat_Level_Count);
            // The level was set directly, so Refresh rebuilds the rows before the row is fetched
            // and tapped.
            popup.Refresh();
            Row<GrowthLevelupList.Data>(popup, "levelupList", x => x.id == id).ClickCountItem(1);
            Assert.Equal(row.GetData().info.Max_Stat_Level_Count, growth.GetLevel(id));

            popup.ClickLevelupTab(1);
            var high = Row<GrowthLevelupHighList.Data>(popup, "levelupHighList", x => x.info.Passive_Skill == Chart.Stat.Attack_Up_Per);
            int max = high.GetData().info.Max_Stat_Level_Count;
            DM.GetTable<User.GrowthHighData>("GrowthHighData").SetLevel(high.GetData().id, max);
            popup.Refresh();
            Row<GrowthLevelupHighList.Data>(popup, "levelupHighList", x => x.id == high.GetData().id).ClickCountItem(1);
            Assert.Equal(max, DM.GetTable<User.GrowthHighData>("GrowthHighData").GetLevel(high.GetData().id));
            // Gold is compared after taps on both tabs, so neither max-level tap took any.
            Assert.Equal(gold, DM.GetCurrentCost(Chart.CostType.Gold));
        }

        [Fact]
        public void Growth_UpgradeSpendsLevelPointsUpToTheStageCapAndARuneLevelSpendsOneRune()
        {
            Game.StartToMain();
            var popup = OpenGrowth(1);
            var upgrade = Row<GrowthUpgradeList.Data>(popup, "upgradeList", x => x.info.Passive_Skill == Chart.Stat.Attack_Up_Per);
            int upgradeId = upgrade.GetData().id;
            var upgrades = DM.GetTable<User.GrowthUpgradeData>("GrowthLevelData");
            Spend(Chart.CostType.LevelPoint);

            // With no level points the tap is refused and the level stays at 0.
            upgrade.ClickCountItem(1);
            Assert.Equal(0, upgrades.GetLevel(upgradeId));

            // Before any job stage is cleared the first step (10 levels) is the cap.
            DM.ChargeCost(Chart.CostType.LevelPoint, 12);
            // 12 taps with 12 points: 10 levels at 1 point each reach the cap and 2 points remain.
            for (int i = 0; i < 12; i++) Row<GrowthUpgradeList.Data>(popup, "upgradeList", x => x.id == upgradeId).ClickCountItem(1);
            Assert.Equal(10, upgrades.GetLevel(upgradeId));
            Assert.Equal(2, DM.GetCurrentCost(Chart.CostType.LevelPoint));
            // The stat total is 10 at level 10, one per upgrade level.
            Assert.Equal(10, DM.GetGrowthUpgradeStat(Chart.Stat.Attack_Up_Per));

            popup.ClickTab(2);
            var runes = DM.GetTable<User.GrowthRuneData>("TreasureData");
            Func<ListItem<GrowthRuneList.Data>> rune = () => Row<GrowthRuneList.Data>(popup, "runeList", x => x.id == 10100);
            rune().ClickItem();
            Assert.Equal(0, runes.GetLevel(10100));

            // 2 runes are granted; one level uses one, leaving 1.
            DM.ChargeRune(10100, 2);
            rune().ClickItem();
            Assert.Equal(1, runes.GetLevel(10100));
            Assert.Equal(1, DM.GetRuneCount(10100));
            Assert.Equal(1, DM.GetGrowthRuneStat(Chart.Stat.Attack_Up_Per));

            // The success rate falls 10 points every 5 levels, down to 50.
            var data = rune().GetData();
            data.level = 12;
            // Level 12 is two steps of 5, so 100 - 20 = 80; level 40 would go below 50 and is held
            // at 50.
            Assert.Equal(80, data.GetCurrentRate());
            data.level = 40;
            Assert.Equal(50, data.GetCurrentRate());
        }

        [Fact]
        public void Growth_UpgradeListSkipsAChartRowTheSavedUpgradesHaveNoLevelFor()
        {
            Game.StartToMain();
            var upgrades = DM.GetTable<User.GrowthUpgradeData>("GrowthLevelData");
            int rows = DM.GetChart<Chart.GrowthUpgradeTable>("LevelStatGrow").rows.Length;
            // Saved before the chart gained its last row.
            upgrades.Id = upgrades.Id.Take(rows - 1).ToArray();
            upgrades.Level = upgrades.Level.Take(rows - 1).ToArray();

            // The chart row with no saved level is left out, giving rows - 1 entries.
            Assert.Equal(rows - 1, DM.GetGrowthUpgradeDatas().Count);
        }

        [Fact]
        public void Growth_ExpUpToTheLastLevelRowReachesTheLastLevel()
        {
            Game.StartToMain();
            var player = DM.GetTable<User.PlayerData>("PlayerData");
            var levels = DM.GetChart<Chart.LevelTable>("Level").rows.OrderBy(x => x.LevelTable_Id).ToArray();
            // The first row's exp is never needed: the last level takes the exp of every other row.
            double total = levels.Skip(1).Sum(x => x.Exp);

            // Charging the gap to the total brings the player's exp to the sum of every row but
            // the first.
            DM.ChargeCost(new CostItem.Data { type = CostItem.Type.COST, costType = Chart.CostType.Exp, amount = total - player.Exp });
            Assert.Equal(levels.Last().LevelTable_Id, player.Level);
        }

        [Fact]
        public void Growth_OptionRollNeedsAnOpenSlotAndMaterialAndKeepsALockedSlot()
        {
            Game.StartToMain();
            DM.ChargeCost(Chart.CostType.AvatarMTL, 100);
            var popup = OpenGrowth(3);
            var job = DM.GetTable<User.GrowthOptionData>("JobData");
            // Reads the current preset on each call, so values are taken after each roll.
            Func<User.OptionData> slot1 = () => job.Preset[job.PresetNumber][0];

            // No job stage cleared: every slot is closed and nothing is spent.
            popup.ClickOption();
            Assert.Equal(100, DM.GetCurrentCost(Chart.CostType.AvatarMTL));

            // Clearing job stage 1 opens the first option slot.
            DM.GetTable<User.StageData>("StageData").ClearDungeonStage(BattleManager.Type.JobStage, 1, 1);
            popup.Refresh();
            popup.ClickOption();
            Assert.Equal(100 - DM.GetConstValue("Job_Possesion_Gacha_Price_Value_0"), DM.GetCurrentCost(Chart.CostType.AvatarMTL));
            Assert.Contains(slot1().id, new[] { Chart.Stat.Attack_Up_Per, Chart.Stat.Hp_Up_Per });
            // The rolled slot holds Attack_Up_Per or Hp_Up_Per with a value from 1 to 5, and that
            // value is the stat total.
            Assert.InRange(slot1().value, 1, 5);
            Assert.Equal(slot1().value, DM.GetGrowthOptionStat(slot1().id));

            var rolled = slot1().value;
            // Tapping the option row with idx 1 locks that slot.
            Row<GrowthOptionList.Data>(popup, "optionList", x => x.idx == 1).ClickItem();
            Assert.True(slot1().isLock);
            double material = DM.GetCurrentCost(Chart.CostType.AvatarMTL);
            popup.ClickOption();
            // With its only open slot locked, the roll spends no material and the value is kept.
            Assert.Equal(material, DM.GetCurrentCost(Chart.CostType.AvatarMTL));
            Assert.Equal(rolled, slot1().value);
        }

        [Fact]
        public void Growth_AvatarLevelupSpendsMaterialAndIsRefusedWithoutIt()
        {
            Game.StartToMain();
            // Only an avatar with a limit above 0 is used for the levelup popup.
            var avatar = DM.GetAvatarDatas().First(x => x.limit > 0);
            Singleton<PopupManager>.Instance.Open<PopupAvatarLevelup>(x => x.SetData(avatar));
            var popup = Opened<PopupAvatarLevelup>();
            int level = avatar.level;
            double cost = avatar.GetNeedLevelupCost();
            double attack = DM.GetAvatarStat(Chart.Stat.Attack_Up_Per);
            Spend(Chart.CostType.AvatarMTL);

            popup.ClickLevelup();
            Assert.Equal(level, DM.GetTable<User.AvatarData>("AvatarData").GetLevel(avatar.id));

            // Charging one more than the cost shows that the levelup takes exactly the cost,
            // leaving 1.
            DM.ChargeCost(Chart.CostType.AvatarMTL, cost + 1);
            popup.ClickLevelup();
            Assert.Equal(level + 1, DM.GetTable<User.AvatarData>("AvatarData").GetLevel(avatar.id));
            Assert.Equal(1, DM.GetCurrentCost(Chart.CostType.AvatarMTL));
            Assert.True(DM.GetAvatarStat(Chart.Stat.Attack_Up_Per) > attack);
        }

        [Fact]
        public void Growth_RewardBuffStartsFreeGainsExpFromKillsAndLevelsUpToTheLastTier()
        {
            Game.StartToMain();
            Singleton<PopupManager>.Instance.Open<PopupBuff>();
            var popup = Opened<PopupBuff>();
            // Waits until the buff list is filled before looking up rows.
            Game.RunUntil(() => Field<BuffList>(popup, "buffList").GetList().Count > 0, 5);
            var period = DM.GetTable<User.PeriodData>("PeriodicData");
            Func<User.RewardBuff> gold = () => period.RewardBuff.Single(x => x.stat == Chart.Stat.Gold_Up_Val);
            Func<ListItem<BuffList.Data>> row = () => Row<BuffList.Data>(popup, "buffList", x => x.statType == Chart.Stat.Gold_Up_Val);

            // Kills feed only running buffs.
            DM.ChargeRewardBuffExp(10);
            // Before the buff runs, the 10 exp is not added.
            Assert.Equal(0, gold().exp);

            UnityEngine.Headless.Engine.RunFrame();
            row().ClickItem();
            int first = DM.GetRewardBuffRemainTime(Chart.Stat.Gold_Up_Val);
            // The remaining time may already have dropped by up to 5 seconds from
            // RewardBuff_First_Apply_Time.
            Assert.InRange(first, DM.GetConstValue("RewardBuff_First_Apply_Time") - 5, DM.GetConstValue("RewardBuff_First_Apply_Time"));
            Assert.True(Status.GoldRate > 1);

            DM.ChargeRewardBuffExp(150);
            Assert.Equal(150, gold().exp);
            popup.UpdatePopup();
            row().ClickItem();
            Assert.Equal(2, gold().level);
            // Reaching level 2 used 100 of the 150 exp, leaving 50.
            Assert.Equal(50, gold().exp);

            // Level 2 is the last tier of the table.
            Assert.False(DM.LevelupRewardBuff(Chart.Stat.Gold_Up_Val));
            Assert.Equal(2, gold().level);
        }
    }
}
