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
    /// Job 9: equipment (weapon, core, ring), costumes, knight parts, artifacts and pets: equip, level, limit up and
    /// compose, through the screens' handlers and the DataManager methods they call.
    /// </summary>
    public class EquipmentTests
    {
        const EquipmentList.Type Weapon = EquipmentList.Type.Weapon;
        const int Tier5 = 1001, Tier4 = 1002, Tier3 = 1003;   // shipped weapon rows, grade 1; the new player holds 1001
        const int CostumeWeapon = 4001;                       // shipped costume row with a limit-1 row

        static DataManager Data => Singleton<DataManager>.Instance;
        static User.EquipmentData Weapons => Data.GetTable<User.EquipmentData>("WeaponData");

        static T Open<T>(Action<T> setData) where T : Popup
        {
            Singleton<PopupManager>.Instance.Open<T>(x => setData(x));
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<T>() != null, 10);
            return Singleton<PopupManager>.Instance.GetCurrentPopup<T>();
        }

        /// <summary>A screen part that lives inside another prefab, as the engine stand-in's placeholder gives it.</summary>
        static T Part<T>() where T : MonoBehaviour
        {
            return UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/UI/" + typeof(T).Name)).GetComponent<T>();
        }

        static void Give(CostItem.Type type, int id, double amount)
        {
            Data.ChargeCost(new CostItem.Data { type = type, typeId = id, amount = amount });
        }

        /// <summary>Waits until every queued user-data write is acknowledged, then reads the table from the database stand-in.</summary>
        static JToken SavedTable(string table)
        {
            bool flushed = false;
            Singleton<FirebaseUserDataManager>.Instance.FlushSync(() => flushed = true);
            Game.RunUntil(() => flushed, 20);
            string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
            DataSnapshot snapshot = FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("data").Child(table).GetValueAsync().Result;
            return snapshot.Exists ? JToken.Parse(snapshot.GetRawJsonValue()) : null;
        }

        [Fact]
        public void Equipment_LevelLimitComposeAndEquipChangeTheOwnedWeapons()
        {
            Game.StartToMain();
            Give(CostItem.Type.EQUIPMENT, Tier5, 8);
            Data.ChargeCost(Chart.CostType.EquipMTL, 1000);

            EquipmentList.Data item = Data.GetEquipmentData(Weapon, Tier5);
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
            Assert.Equal(1, Weapons.GetLevel(Tier4));

            Data.EquipEquipment(Weapon, Tier4);
            Assert.Equal(Tier4, Weapons.EquipmentId);
            Assert.True(Data.GetEquipmentData(Weapon, Tier4).isEquip);
            Assert.False(Data.GetEquipmentData(Weapon, Tier5).isEquip);
            Assert.Equal(Tier4, Data.GetTable<User.PlayerData>("PlayerData").Equipments[0].id);
            JToken saved = SavedTable("WeaponData");
            Assert.Equal(Tier4, (int)saved["EquipmentId"]);
            Assert.Equal(2, (double)saved["Count"][Array.IndexOf(Weapons.Id, Tier4)]);
        }
    }
}
