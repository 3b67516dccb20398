/*
 * Drives equipment, costume, knight part, artifact and pet growth through the screens' handlers
 * and the DataManager calls they make, then checks the user tables, the material balances and, in
 * places, the saved database copy. Each test begins with Game.StartToMain, which builds a new
 * world on an empty data folder, so no test sees another's changes. Materials and copies are
 * granted with ChargeCost before acting. Popups come from Open, which waits for the PopupManager
 * to report them, and parts that live inside other prefabs come from Part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Crow.Tests
{
    /// <summary>
    /// Equipment (weapon, core, ring), costumes, knight parts, artifacts and pets: equip, level, limit up and
    /// compose, through the screens' handlers and the DataManager methods they call.
    /// </summary>
    public class EquipmentTests
    {
        const EquipmentList.Type Weapon = EquipmentList.Type.Weapon;
        /// <summary>
        /// Compose moves copies 1001 to 1002 to 1003, and the tests treat 1003 as the tier with
        /// nothing after it.
        /// </summary>
        const int Tier5 = 1001, Tier4 = 1002, Tier3 = 1003;   // shipped weapon rows, grade 1; the new player holds 1001
        const int CostumeWeapon = 4001;                       // shipped costume row with a limit-1 row

        /// <summary>
        /// Reads the singleton on every access, so after StartToMain it always gives the current
        /// world's instance.
        /// </summary>
        static DataManager Data => Singleton<DataManager>.Instance;
        /// <summary>
        /// Fetched again on each use rather than cached, so it never holds a table from an earlier
        /// world.
        /// </summary>
        static User.EquipmentData Weapons => Data.GetTable<User.EquipmentData>("WeaponData");

        /// <summary>
        /// Fails the test with "timed out" if the popup is not current within 10 seconds, so the
        /// handler call after Open never runs on a null popup.
        /// </summary>
        static T Open<T>(Action<T> setData) where T : Popup
        {
            Singleton<PopupManager>.Instance.Open<T>(x => setData(x));
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<T>() != null, 10);
            return Singleton<PopupManager>.Instance.GetCurrentPopup<T>();
        }

        /// <summary>A screen part that lives inside another prefab, as the engine stand-in's placeholder gives it.</summary>
        static T Part<T>() where T : MonoBehaviour
        {
            // The prefab path is built from the type name, so the class name must match the prefab
            // file under Prefabs/UI.
            return UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/UI/" + typeof(T).Name)).GetComponent<T>();
        }

        static void Give(CostItem.Type type, int id, double amount)
        {
            // Goes through the same ChargeCost path as rewards; for EQUIPMENT and COSTUME the
            // amount is a number of copies.
            Data.ChargeCost(new CostItem.Data { type = type, typeId = id, amount = amount });
        }

        [Fact]
        public void Equipment_LevelLimitComposeAndEquipChangeTheOwnedWeapons()
        {
            Game.StartToMain();
            // Count trace for Tier5: 8 after this grant, 6 after the limit up uses 2, 0 after
            // compose uses 6 in two merges of 3.
            Give(CostItem.Type.EQUIPMENT, Tier5, 8);
            Data.ChargeCost(Chart.CostType.EquipMTL, 1000);

            EquipmentList.Data item = Data.GetEquipmentData(Weapon, Tier5);
            // The price is read before the click because levelling up changes what the next level
            // costs.
            double price = item.GetLevelupCost();
            Open<PopupEquipmentLevelup>(x => x.SetData(item)).ClickLevelup();
            Assert.Equal(2, Weapons.GetLevel(Tier5));
            Assert.Equal(1000 - price, Data.GetCurrentCost(Chart.CostType.EquipMTL));

            // Limit up uses the copies the limit needs (Equipment_Count_Limit_1_1 = 2).
            Open<PopupEquipmentLimit>(x => x.SetData(Data.GetEquipmentData(Weapon, Tier5))).ClickLevelup();
            Assert.Equal(1, Weapons.GetLimit(Tier5));
            Assert.Equal(6, Weapons.GetCount(Tier5));

            // Compose starts at the most merges: 6 copies at 3 a merge give 2 of the next tier.
            Open<PopupEquipmentCompose>(x => x.SetData(Data.GetEquipmentData(Weapon, Tier5))).ClickCompose();
            Assert.Equal(0, Weapons.GetCount(Tier5));
            Assert.Equal(2, Weapons.GetCount(Tier4));
            // A tier made by compose starts at level 1, the same as an owned item that was never
            // levelled.
            Assert.Equal(1, Weapons.GetLevel(Tier4));

            // Equipping moves the isEquip flag from Tier5 to Tier4 and also updates the player's
            // Equipments[0] entry.
            Data.EquipEquipment(Weapon, Tier4);
            Assert.Equal(Tier4, Weapons.EquipmentId);
            Assert.True(Data.GetEquipmentData(Weapon, Tier4).isEquip);
            Assert.False(Data.GetEquipmentData(Weapon, Tier5).isEquip);
            Assert.Equal(Tier4, Data.GetTable<User.PlayerData>("PlayerData").Equipments[0].id);
            // SavedTable flushes the queued writes first, so this reads what the database holds
            // and not the in-memory table.
            JToken saved = Game.SavedTable("WeaponData");
            Assert.Equal(Tier4, (int)saved["EquipmentId"]);
            // Count is indexed by the id's position in Weapons.Id, so the two arrays are expected
            // to stay parallel.
            Assert.Equal(2, (double)saved["Count"][Array.IndexOf(Weapons.Id, Tier4)]);
        }

        [Fact]
        public void Equipment_ComposeAllCarriesNewCopiesDownTheTiersAndShortMaterialChangesNothing()
        {
            Game.StartToMain();
            Give(CostItem.Type.EQUIPMENT, Tier5, 10);
            Give(CostItem.Type.EQUIPMENT, Tier4, 1);

            // The compose-all selection: owned items that have a next tier (tier 3 has none).
            List<EquipmentList.Data> selected = Data.GetEquipmentListDatas(Weapon)
                .Where(x => x.level > 0 && Data.GetComposeEquipmentId(Weapon, x.limitInfo.Grade, x.limitInfo.Tier) > 0).ToList();
            Assert.Equal(new[] { Tier5, Tier4 }, selected.Select(x => x.id).OrderBy(x => x));
            // The returned map holds Tier3 alone; the 3 tier-4 copies made along the way do not
            // appear in it.
            Dictionary<int, double> made = Data.ComposeEquipment(Weapon, selected);

            // 10 tier-5 make 3 tier-4 (1 left); those 3 join the 1 held and make 1 tier-3 (1 left).
            Assert.Equal(new Dictionary<int, double> { { Tier3, 1 } }, made);
            Assert.Equal(1, Weapons.GetCount(Tier5));
            Assert.Equal(1, Weapons.GetCount(Tier4));
            Assert.Equal(1, Weapons.GetCount(Tier3));
            Assert.Equal(1, Weapons.GetLevel(Tier3));

            // Too few copies, or no next tier: nothing is used or made.
            Assert.Null(Data.ComposeEquipment(Data.GetEquipmentData(Weapon, Tier4), 1));
            Assert.Null(Data.ComposeEquipment(Data.GetEquipmentData(Weapon, Tier3), 1));
            // Limit up also returns null when the copies the limit needs are not held.
            Assert.Null(Data.LimitUpEquipment(Data.GetEquipmentData(Weapon, Tier4)));
            // Counts taken after the three refusals, still 1 each, show that nothing was used.
            Assert.Equal(new double[] { 1, 1, 1 }, new[] { Tier5, Tier4, Tier3 }.Select(Weapons.GetCount));
            Assert.Equal(0, Weapons.GetLimit(Tier4));
        }

        [Fact]
        public void Equipment_LevelupPaysTheGrowingPriceAndStopsWithoutMaterialOrAtMaxLevel()
        {
            Game.StartToMain();
            // Levels 0 and 1 pay Level_Up_Price; level n pays price * n^Level_Up_Price_Rate, rounded.
            Chart.WeaponInfo row = Data.GetChart<Chart.WeaponTable>("Weapon").rows.First(x => x.WeaponTable_Id == Tier5 && x.Limit == 0);
            Weapons.SetLevel(Tier5, 3);
            // The level is set directly, so the item is rebuilt here to make GetLevelupCost see
            // level 3.
            EquipmentList.Data item = Data.UpdateEquipmentData(Weapon, Tier5);
            double price = Math.Round(row.Level_Up_Price * Math.Pow(3, row.Level_Up_Price_Rate));
            Assert.Equal(price, item.GetLevelupCost());

            // Short of the price by one: nothing is paid and the level stays.
            Data.ChargeCost(Chart.CostType.EquipMTL, price - 1);
            PopupEquipmentLevelup popup = Open<PopupEquipmentLevelup>(x => x.SetData(item));
            popup.ClickLevelup();
            Assert.Equal(3, Weapons.GetLevel(Tier5));
            Assert.Equal(price - 1, Data.GetCurrentCost(Chart.CostType.EquipMTL));

            // At Max_Level the click does nothing, whatever is held.
            Data.ChargeCost(Chart.CostType.EquipMTL, 1000000);
            Weapons.SetLevel(Tier5, row.Max_Level);
            // The popup keeps the data it was given, so it is handed the rebuilt max-level item
            // before the next click.
            popup.SetData(Data.UpdateEquipmentData(Weapon, Tier5));
            popup.ClickLevelup();
            Assert.Equal(row.Max_Level, Weapons.GetLevel(Tier5));
            // The balance is the earlier price - 1 plus the 1000000 just charged, so nothing was
            // taken.
            Assert.Equal(price - 1 + 1000000, Data.GetCurrentCost(Chart.CostType.EquipMTL));
        }

        [Fact]
        public void Costume_LevelLimitAndEquipKeepTheWornCopyInStep()
        {
            Game.StartToMain();
            var costumes = Data.GetTable<User.EquipmentData>("CostumeData");
            var player = Data.GetTable<User.PlayerData>("PlayerData");
            // Three copies: one is the worn copy, and two are for the limit up further down.
            Give(CostItem.Type.COSTUME, CostumeWeapon, 3);
            Data.ChargeCost(Chart.CostType.EquipMTL, 1000);

            Data.EquipCostume(CostumeWeapon, Chart.CostumeParts.Weapon);
            Assert.Equal(CostumeWeapon, player.GetEquipCostumeId(Chart.CostumeParts.Weapon));
            Assert.True(Data.GetCostumeData(CostumeWeapon).isEquip);

            CostumeList.Data costume = Data.GetCostumeData(CostumeWeapon);
            double price = costume.GetLevelupPrice();
            Open<PopupCostumeLevelup>(x => x.SetData(costume)).ClickLevelup();
            Assert.Equal(2, costumes.GetLevel(CostumeWeapon));
            Assert.Equal(1000 - price, Data.GetCurrentCost(Chart.CostType.EquipMTL));
            // The worn entry in PlayerData follows the costume's level, not only the costume
            // table.
            Assert.Equal(2, player.CostumeEquipments[0].level);

            // Limit up uses Costume_Count_Limit_1_1 = 2 copies; too few refuses without a change.
            Assert.NotNull(Data.LimitupCostume(CostumeWeapon, costume.needLimitCount));
            Assert.Equal(1, costumes.GetLimit(CostumeWeapon));
            // 3 copies minus the 2 the limit took leave 1.
            Assert.Equal(1, costumes.GetCount(CostumeWeapon));
            Assert.Equal(1, player.CostumeEquipments[0].limit);
            // Asking for 2 copies with 1 held returns null and leaves the limit at 1.
            Assert.Null(Data.LimitupCostume(CostumeWeapon, 2));
            Assert.Equal(1, costumes.GetLimit(CostumeWeapon));

            // Equipping the worn costume again takes it off.
            Data.EquipCostume(CostumeWeapon, Chart.CostumeParts.Weapon);
            Assert.Equal(0, player.GetEquipCostumeId(Chart.CostumeParts.Weapon));
            Assert.False(Data.GetCostumeData(CostumeWeapon).isEquip);
        }

        [Fact]
        public void KnightParts_BoxesOpenIntoNumberedPartsThatEquipAndBreak()
        {
            Game.StartToMain();
            var parts = Data.GetTable<User.KnightPartsData>("KnightPartsData");
            parts.GetDatas();
            // Two RandomParts1 boxes raise HasCountHelmet, the count of unopened helmet boxes,
            // rather than creating parts.
            Data.ChargeCost(new CostItem.Data { type = CostItem.Type.KNIGHTPARTS, costType = Chart.CostType.RandomParts1, amount = 2 });
            Assert.Equal(2, parts.HasCountHelmet);

            KnightPartsList.Data first = parts.OpenBox(Chart.KnightPartsType.Helmet);
            KnightPartsList.Data second = parts.OpenBox(Chart.KnightPartsType.Helmet);
            // With no box left, opening returns null and nothing is added.
            Assert.Null(parts.OpenBox(Chart.KnightPartsType.Helmet));
            Assert.Equal(0, parts.HasCountHelmet);
            // Ids: the type's first table digit times 10,000,000 plus the number opened so far.
            Assert.Equal(new[] { 10000001, 10000002 }, parts.HasIds);
            Assert.Equal(Chart.KnightPartsType.Helmet, first.info.Parts_Type);
            // A new part holds exactly one potential, stored under its id in HasPotential.
            Assert.Single(first.potenDatas);
            Assert.Equal(1, parts.HasPotential[first.id].Length);

            // Equip toggles: the first call puts the part on and the second, further down, takes
            // it off.
            parts.Equip(first);
            Assert.True(parts.IsEquip(first));
            // An equipped part cannot be broken; the null return means refused.
            Assert.Null(parts.Break(first));
            parts.Equip(first);
            Assert.False(parts.IsEquip(first));
            // Breaking removes both the id from HasIds and the part's potentials.
            Assert.NotNull(parts.Break(first));
            Assert.Equal(new[] { second.id }, parts.HasIds);
            Assert.False(parts.HasPotential.ContainsKey(first.id));
            // A broken part's number is not given out again.
            Data.ChargeCost(new CostItem.Data { type = CostItem.Type.KNIGHTPARTS, costType = Chart.CostType.RandomParts1, amount = 1 });
            // The counter keeps counting past the broken 10000001, so the next part is 3, not 1.
            Assert.Equal(10000003, parts.OpenBox(Chart.KnightPartsType.Helmet).id);
        }

        [Fact]
        public void Artifact_SubsLevelFirstAndTheMainFollowsThem()
        {
            Game.StartToMain();
            // Each relic is levelled with its own piece type, Artifact_Res_Image followed by its
            // id.
            const int Main = 71001, Sub = 71002;
            var artifacts = Data.GetTable<User.ArtifactData>("ArtifactData");
            Data.ChargeCost(Chart.CostType.Artifact_Res_Image_71001, 10);
            Data.ChargeCost(Chart.CostType.Artifact_Res_Image_71002, 10);
            MainPopupArtifactDetail screen = Part<MainPopupArtifactDetail>();
            // The selection handler is private, so it is reached by reflection to act as the
            // player's tap.
            MethodInfo select = typeof(MainPopupArtifactDetail).GetMethod("ClickArtifactItem", BindingFlags.NonPublic | BindingFlags.Instance);
            // Reads the artifact list again on each call, so the level it returns is the current
            // one.
            Func<int, ArtifactItem.Data> item = id => Data.GetArtifactDatas().Single(x => x.id == id);

            // The main relic may not pass the lowest sub relic of its category.
            select.Invoke(screen, new object[] { item(Main) });
            screen.ClickLevelup();
            // Refused before paying: the main relic's level and its pieces are both unchanged.
            Assert.Equal(0, artifacts.GetLevel(Main));
            Assert.Equal(10, Data.GetCurrentCost(Chart.CostType.Artifact_Res_Image_71001));

            // Upgrade_Price 1 + level * Upgrade_Price_Rate 1, paid in the relic's own pieces.
            select.Invoke(screen, new object[] { item(Sub) });
            screen.ClickLevelup();
            screen.ClickLevelup();
            Assert.Equal(2, artifacts.GetLevel(Sub));
            Assert.Equal(2, item(Sub).level);
            // Levels 0 to 1 cost 1 + 0·1 = 1 and levels 1 to 2 cost 1 + 1·1 = 2, leaving 10 - 3 =
            // 7.
            Assert.Equal(10 - 1 - 2, Data.GetCurrentCost(Chart.CostType.Artifact_Res_Image_71002));

            select.Invoke(screen, new object[] { item(Main) });
            // With the sub at level 2, the main relic may now go from 0 to 1.
            screen.ClickLevelup();
            Assert.Equal(1, artifacts.GetLevel(Main));
            // The main relic's level now adds to the Attack_Up_Per artifact stat.
            Assert.True(Data.GetArtifactStat(Chart.Stat.Attack_Up_Per) > 0);
        }

        [Fact]
        public void Pet_LevelupPaysFlameAndEquipSetsTheBattlePet()
        {
            Game.StartToMain();
            var pets = Data.GetTable<User.PetData>("FlameData");
            PetList.Data pet = Data.GetPetListDatas().First();
            double price = pet.GetNeedCost();
            // Exactly one level's price is charged, so the second click below has nothing to pay
            // with.
            Data.ChargeCost(Chart.CostType.FlameMTL, price);
            PetListItem item = Part<PetListItem>();
            item.SetData(pet);

            item.ClickLevelup();
            // The second click is refused: the level stays at 1 and the flame balance is 0.
            item.ClickLevelup();
            Assert.Equal(1, pets.GetLevel(pet.id));
            Assert.Equal(0, Data.GetCurrentCost(Chart.CostType.FlameMTL));

            item.ClickEquip();
            Assert.Equal(pet.id, pets.EquipmentId);
            // Equipping sets both the table's EquipmentId and the pet GetEquipSpirit reports to
            // battle.
            Assert.Equal(pet.id, Data.GetEquipSpirit().id);
            Assert.Equal(pet.id, (int)Game.SavedTable("FlameData")["EquipmentId"]);
        }
    }
}
