using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Crow.Tests
{
    /// <summary>
    /// Skills: level, limit, break, equip, presets, potential, produce and bonus, through the skill screens'
    /// handlers and the DataManager methods they call.
    /// </summary>
    public class SkillTests
    {
        const int First = 3000, Second = 2000;   // shipped skills: 3000 is the new player's, with a limit-1 row and a potential row

        static DataManager Data => Singleton<DataManager>.Instance;
        static User.SkillData Skills => Data.GetTable<User.SkillData>("SkillData");

        static T Open<T>(Action<T> setData) where T : Popup
        {
            Singleton<PopupManager>.Instance.Open<T>(x => setData(x));
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<T>() != null, 10);
            return Singleton<PopupManager>.Instance.GetCurrentPopup<T>();
        }

        /// <summary>The popup that a handler opened.</summary>
        static T Shown<T>() where T : Popup
        {
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<T>() != null, 10);
            return Singleton<PopupManager>.Instance.GetCurrentPopup<T>();
        }

        /// <summary>The skill screen, which the level, limit and break popups page through.</summary>
        static void OpenSkillScreen()
        {
            Singleton<UIManager>.Instance.OpenPopup<MainPopupSkill>();
            Game.RunUntil(() => Singleton<UIManager>.Instance.GetCurrentPopup<MainPopupSkill>() != null, 10);
        }

        /// <summary>A list row as the engine stand-in's placeholder gives it.</summary>
        static T Row<T>() where T : MonoBehaviour
        {
            return UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/UI/" + typeof(T).Name)).GetComponent<T>();
        }

        static void GiveSkill(int id, double amount)
        {
            Data.ChargeCost(new CostItem.Data { type = CostItem.Type.SKILL, typeId = id, amount = amount });
        }

        [Fact]
        public void Skill_LevelLimitAndBreakChangeTheOwnedSkill()
        {
            Game.StartToMain();
            OpenSkillScreen();
            GiveSkill(First, 5);
            Data.ChargeCost(Chart.CostType.SkillMTL, 1000);
            int index = Array.IndexOf(Skills.Id, First);

            SkillList.Data skill = Data.GetSkillData(First);
            double price = skill.GetLevelupPrice();
            Open<PopupSkillLevelup>(x => x.SetData(skill)).ClickLevelup();
            Assert.Equal(2, Skills.Level[index]);
            Assert.Equal(1000 - price, Data.GetCurrentCost(Chart.CostType.SkillMTL));

            // Limit up at Max_Level uses Skill_Count_Limit_1_1 = 2 copies.
            Skills.SetLimitLevel(First, 0, skill.limitInfo.Max_Level);
            Open<PopupSkillLimit>(x => x.SetData(Data.UpdateSkillData(First))).ClickLevelup();
            Assert.Equal(1, Skills.Limit[index]);
            Assert.Equal(3, Skills.Count[index]);

            // Breaking every copy gives SkillProductMTL_Per_Skill_Grade_1 = 1 material each.
            Open<PopupSkillBreak>(x => x.SetData(Data.GetSkillData(First))).ClickBreak();
            Assert.Equal(0, Skills.Count[index]);
            Assert.Equal(3, Data.GetCurrentCost(Chart.CostType.SkillProduceMTL));

            JToken saved = Game.SavedTable("SkillData");
            Assert.Equal(1, (int)saved["Limit"][index]);
            Assert.Equal(0, (double)saved["Count"][index]);
        }

        [Fact]
        public void Skill_EquipAndPresetsKeepOneSkillSetPerPreset()
        {
            Game.StartToMain();
            GiveSkill(Second, 1);

            Data.EquipActiveSkill(Second, 1);
            Assert.Equal(new[] { First, Second, -1, -1, -1, -1 }, Skills.Preset[1]);
            // The battle casts it as its HUD button does, once it is ready and an enemy is in its range: MP is spent,
            // the enemies are hit, then the cooldown runs.
            BattleManager battle = Singleton<BattleManager>.Instance;
            battle.UpdatePlayerCharacterSkill();
            CharacterSkill skill = battle.GetPlayerSkill(Second);
            Game.RunUntil(() => skill.state == CharacterSkill.State.Ready && battle.GetPlayerCharacter().TryGetNearestAttackTarget(skill.maxRange, out _), 30);
            Func<double> enemyHp = () => UnityEngine.Object.FindObjectsByType<CharacterEnemy>(FindObjectsSortMode.None).Sum(x => x.GetHp().currentHP);
            double mp = battle.GetPlayerCharacter().GetMP(), hp = enemyHp();
            battle.Skill(Second);
            Assert.Equal(mp - skill.consumeMp, battle.GetPlayerCharacter().GetMP(), 6);
            Assert.True(enemyHp() < hp);
            Game.RunUntil(() => skill.currentCool.Value > 0, 5);
            // A skill already in the set is not moved to another slot.
            Data.EquipActiveSkill(Second, 3);
            Assert.Equal(new[] { First, Second, -1, -1, -1, -1 }, Skills.Preset[1]);

            Data.SetSkillSetNum(BattleManager.Type.Normal, 2);
            Assert.Equal(2, Data.GetSkillSetNum(BattleManager.Type.Normal));
            Assert.False(Skills.IsEquip(First));
            Data.EquipActiveSkill(Second, 0);
            Assert.Equal(new[] { Second, -1, -1, -1, -1, -1 }, Skills.Preset[2]);

            Data.SetSkillSetNum(BattleManager.Type.Normal, 1);
            Assert.True(Skills.IsEquip(First));
            Data.UnEquipActiveSkill(Second);
            Assert.Equal(new[] { First, -1, -1, -1, -1, -1 }, Skills.Preset[1]);
            Assert.Equal(new[] { Second, -1, -1, -1, -1, -1 }, Skills.Preset[2]);

            JToken saved = Game.SavedTable("SkillData");
            JToken presets = JToken.Parse((string)saved["Preset"]);
            Assert.Equal(Second, (int)presets["2"][0]);
            Assert.Equal(-1, (int)presets["1"][1]);
        }

        [Fact]
        public void Skill_PotentialProduceAndBonusPayAndGrow()
        {
            Game.StartToMain();
            Data.ChargeCost(Chart.CostType.SkillProduceMTL, 10);

            // Potential: a slot needs its limit and the one before it rolled; short of the unlock price nothing is rolled.
            Chart.SkillPotentialInfo potential = Data.GetChart<Chart.SkillPotentialTable>("SkillPotential").rows.Single(x => x.Skill_Id == First);
            Open<PopupSkillPotential>(x => x.SetData(Data.GetSkillData(First)));
            Action click = () => UnityEngine.Object.FindObjectsByType<SkillPotentialListItem>(FindObjectsSortMode.None).Single(x => x.GetData() != null).ClickItem();
            Assert.False(Skills.IsPotentialAvailable(First, 0, 1));
            Assert.False(Skills.CanChangePotential(First, 1, 0));
            click();
            Assert.Equal(0, Skills.GetPotential(First, 0).grade);

            // The first change of slot 1 pays Potential_Unlock_Price_Value and rolls within Min..Max; it then stays open
            // whatever the limit, and a reroll pays Potential_Reset_Price_Value.
            Data.ChargeCost(Chart.CostType.SkillMTL, potential.Potential_Unlock_Price_Value + potential.Potential_Reset_Price_Value);
            click();
            User.SkillPotentialData rolled = Skills.GetPotential(First, 0);
            Assert.Equal(1, rolled.grade);
            Assert.InRange(rolled.value, potential.Potential_Passive_Skill_Min_Value, potential.Potential_Passive_Skill_Max_Value);
            Assert.Equal(potential.Potential_Reset_Price_Value, Data.GetCurrentCost(Chart.CostType.SkillMTL));
            Assert.True(Skills.CanChangePotential(First, 1, 0));
            Assert.True(Skills.IsPotentialAvailable(First, 0, 5));
            click();
            Assert.Equal(0, Data.GetCurrentCost(Chart.CostType.SkillMTL));

            // Produce: SkillProduce_Value material for one skill of the row's list.
            double owned = Skills.Count.Sum();
            SkillProduceListItem produce = Row<SkillProduceListItem>();
            produce.SetData(Data.GetSkillProduceListData()[0]);
            produce.ClickItem();
            Assert.Equal(0, Data.GetCurrentCost(Chart.CostType.SkillProduceMTL));
            Assert.Equal(owned + 1, Skills.Count.Sum());

            // Bonus: exp from casting skills of an attribute buys its bonus level.
            SkillBonusList.Data bonus = Data.GetSkillBonusListData().Single(x => x.info.Skill_Property == Chart.SkillAttribute.Battle);
            int need = bonus.GetNeedExp();
            for (int i = 0; i < need + 5; i++) Data.ChargeSkillExp(Chart.SkillAttribute.Battle);
            SkillBonusListItem row = Row<SkillBonusListItem>();
            row.SetData(bonus);
            row.ClickLevelup();
            var saved = Data.GetTable<User.PeriodData>("PeriodicData").SkillBonus.Single(x => x.attribute == Chart.SkillAttribute.Battle);
            Assert.Equal(1, saved.level);
            Assert.Equal(5, saved.exp);
        }

        [Fact]
        public void Skill_LevelupAndLimitRefuseWhatIsShortAndHandOverAtMaxLevel()
        {
            Game.StartToMain();
            OpenSkillScreen();
            int index = Array.IndexOf(Skills.Id, First);
            SkillList.Data skill = Data.GetSkillData(First);
            // Level n pays Level_Up_Price * n^Level_Up_Price_Rate.
            Skills.SetLimitLevel(First, 0, 3);
            Assert.Equal(skill.limitInfo.Level_Up_Price * Math.Pow(3, skill.limitInfo.Level_Up_Price_Rate), Data.UpdateSkillData(First).GetLevelupPrice());

            // Without the material the level stays.
            PopupSkillLevelup levelup = Open<PopupSkillLevelup>(x => x.SetData(Data.GetSkillData(First)));
            levelup.ClickLevelup();
            Assert.Equal(3, Skills.Level[index]);
            levelup.Close();

            // Below Max_Level the limit popup hands over to the level-up popup, and at Max_Level the other way round.
            Open<PopupSkillLimit>(x => x.SetData(Data.GetSkillData(First))).ClickLevelup();
            levelup = Shown<PopupSkillLevelup>();
            Assert.Null(Singleton<PopupManager>.Instance.GetCurrentPopup<PopupSkillLimit>());
            Skills.SetLimitLevel(First, 0, skill.limitInfo.Max_Level);
            levelup.SetData(Data.UpdateSkillData(First));
            levelup.ClickLevelup();
            PopupSkillLimit limit = Shown<PopupSkillLimit>();
            Assert.Null(Singleton<PopupManager>.Instance.GetCurrentPopup<PopupSkillLevelup>());

            // One copy short of Skill_Count_Limit_1_1: the limit stays and no copy is used.
            GiveSkill(First, 1);
            limit.SetData(Data.UpdateSkillData(First));
            limit.ClickLevelup();
            Assert.Equal(0, Skills.Limit[index]);
            Assert.Equal(1, Skills.Count[index]);
        }

        [Fact]
        public void Skill_LimitPopupPagedBackFromAMaxedSkillShowsTheLimitCaption()
        {
            Game.StartToMain();
            GiveSkill(First, 2);
            GiveSkill(Second, 1);
            Skills.SetLimitLevel(First, 0, 100);
            Skills.SetLimitLevel(Second, 0, 100);
            Data.UpdateSkillData(First);
            Data.UpdateSkillData(Second);
            OpenSkillScreen();

            // First can break its limit; Second has no limit row left and shows MAX.
            PopupSkillLimit limit = Open<PopupSkillLimit>(x => x.SetData(Data.GetSkillData(First)));
            limit.ClickRight();
            limit.ClickRight();
            ButtonUtil button = (ButtonUtil)typeof(PopupSkillLimit).GetField("limitButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(limit);
            Text caption = (Text)typeof(ButtonUtil).GetField("text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(button);
            Assert.Equal(TextManager.Get("Skill/Limit/Btn/Limit"), caption.text);
        }

        [Fact]
        public void Skill_ProduceTakesTheDrawnSkillAndSpendsNothingForAnUnknownOne()
        {
            Game.StartToMain();
            Data.ChargeCost(Chart.CostType.SkillProduceMTL, 10);
            Func<int[], float[], SkillProduceList.Data> row = (list, percents) => new SkillProduceList.Data(
                new Chart.SkillProduceInfo { SkillProduceTable_Id = 9, Grade = 1, SkillProduce_List = list, SkillProduce_Percent = percents, SkillProduce_Value = 10 });

            // A share of 0 is never drawn; shares that fall short of the draw give the last skill.
            Assert.Equal(Second, Data.ProduceSkill(row(new[] { First, Second }, new[] { 0f, 100f })).typeId);
            Assert.Equal(Second, Data.ProduceSkill(row(new[] { First, Second }, new[] { 0f, 0f })).typeId);
            Assert.Null(Data.ProduceSkill(row(new int[0], new float[0])));

            // A drawn skill that is not in the chart: the click spends no material and grants nothing.
            double owned = Skills.Count.Sum();
            SkillProduceListItem item = Row<SkillProduceListItem>();
            item.SetData(row(new[] { 999, First }, new[] { 100f, 0f }));
            item.ClickItem();
            Assert.Equal(10, Data.GetCurrentCost(Chart.CostType.SkillProduceMTL));
            Assert.Equal(owned, Skills.Count.Sum());

            // Bonus levels above 1 need Level_Exp * level^Level_Exp_Rate.
            SkillBonusList.Data bonus = Data.GetSkillBonusListData().First();
            bonus.level = 4;
            Assert.Equal((int)Math.Round(bonus.info.Level_Exp * Math.Pow(4, bonus.info.Level_Exp_Rate)), bonus.GetNeedExp());
        }
    }
}
