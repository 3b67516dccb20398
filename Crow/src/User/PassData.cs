/*
 * Tracks, for each pass type, which reward steps have been claimed on four tracks (free, ads,
 * purchase, purchase2), plus a purchased category per type and a LastDate string. The JSON
 * constructor loads either a flat layout, with one key per type and track, or a single
 * "rewardDatas" field. It then registers the loaded values with DataManager and pads every track
 * to the number of Pass chart rows of that type. GetParam compares the current values with the
 * registered ones and emits only the keys that differ. The Reward and Purchase methods change one
 * value and save at once. CheckDate clears the Access and Monster flags when LastDate.IsFutureDate
 * reports true for the current UTC time.
 */
using static Chart;
using LitJson;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static Chart.PassInfoTable;

namespace User
{
    public class PassData : UserData
    {
        /// <summary>
        /// Each PassReward holds four bool arrays indexed by reward step. GetParam reads types 1 to
        /// 5 directly, so each of those types must have an entry before it runs.
        /// </summary>
        public Dictionary<PassType, PassReward> rewardDatas = new Dictionary<PassType, PassReward>();
        /// <summary>
        /// Maps a pass type to its bought category. IsPurchased checks with &gt;=, so a stored 2
        /// also satisfies a check for category 1.
        /// </summary>
        public Dictionary<PassType, int> purchased = new Dictionary<PassType, int>();
        public Dictionary<PassType, int> purchased2 = new Dictionary<PassType, int>();
        public string LastDate; // 마지막으로 받은 날짜

        public PassData() { }
        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="json"></param>
        public PassData(string tableName, JsonData json)
        {
            this.tableName = tableName;
            // The presence of "Accessfree" selects the flat per-type layout over the "rewardDatas"
            // field.
            if (json.ContainsKey("Accessfree"))
            {
                // Walks the PassType values 1 to 5. A type with no "{type}free" key is skipped and
                // gets no rewardDatas entry.
                for (int i = 1; i < 6; i++)
                {
                    var type = (PassType)i;
                    JsonData freeJson = Util.JField(json, $"{type}free");
                    if (freeJson == null)
                        continue;

                    JsonData lls = Util.JList(freeJson);
                    JsonData llss = Util.JList(Util.JField(json, $"{type}ads"));
                    JsonData lll = Util.JList(Util.JField(json, $"{type}purchase"));
                    JsonData llsss = Util.JList(Util.JField(json, $"{type}purchase2"));
                    // The free list sets the size of all four tracks. A shorter or missing ads or
                    // purchase list leaves the extra steps false, and longer ones are cut off. For
                    // example, three free items and two ads items give an ads track of [a0, a1,
                    // false].
                    rewardDatas.Add(type, new PassReward(lls.Count));
                    for (int j = 0; j < lls.Count; j++)
                    {
                        var data = rewardDatas[type];
                        data.free.SetBoolArrayValue(j, Util.JBool(lls[j]));
                        data.ads.SetBoolArrayValue(j, llss != null && j < llss.Count && Util.JBool(llss[j]));
                        data.purchase.SetBoolArrayValue(j, lll != null && j < lll.Count && Util.JBool(lll[j]));
                        data.purchase2.SetBoolArrayValue(j, llsss != null && j < llsss.Count && Util.JBool(llsss[j]));
                    }

                    var newFree = rewardDatas[type].free.ToPlainValues();
                    var newAds = rewardDatas[type].ads.ToPlainValues();
                    var newPurchase = rewardDatas[type].purchase.ToPlainValues();
                    var newPurchase2 = rewardDatas[type].purchase2.ToPlainValues();

                    // These are the baselines that GetParam later passes to IsChangeUserData under
                    // the same keys. Only the flat layout registers per-type tracks; the
                    // "rewardDatas" branch registers none.
                    Singleton<DataManager>.Instance.RegistUserData(tableName, $"{type}free", newFree);
                    Singleton<DataManager>.Instance.RegistUserData(tableName, $"{type}ads", newAds);
                    Singleton<DataManager>.Instance.RegistUserData(tableName, $"{type}purchase", newPurchase);
                    Singleton<DataManager>.Instance.RegistUserData(tableName, $"{type}purchase2", newPurchase2);
                }
            }
            else if (json.ContainsKey("rewardDatas"))
            {
                Util.AddJsonData(rewardDatas, json, "rewardDatas");
            }

            Util.AddJsonData(purchased, json, "purchased");
            Util.AddJsonData(purchased2, json, "purchased2");

            var last = Util.JField(json, "LastDate");
            // A missing LastDate falls back to today's UTC date from ACManager.
            LastDate = last != null ? Util.JS(last) : Singleton<ACManager>.Instance.dateTimeUtc.ToDate();

            Singleton<DataManager>.Instance.RegistUserData(tableName, "purchased", purchased.ToPlainValues());
            Singleton<DataManager>.Instance.RegistUserData(tableName, "purchased2", purchased2.ToPlainValues());
            Singleton<DataManager>.Instance.RegistUserData(tableName, "LastDate", LastDate);

            // Registration above runs before this padding, so the registered baselines are the
            // unpadded arrays. Each track grows with false entries up to the row count for its
            // type, for example from 8 to 10 when the chart has 10 rows of that type. Longer
            // arrays are never shortened.
            var passTable = Singleton<DataManager>.Instance.GetChart<PassTable>("Pass");
            foreach (var pair in rewardDatas)
            {
                var data = passTable.rows.Where(x => x.Pass_Type == pair.Key).ToArray();
                if (pair.Value.free.Length < data.Length)
                {
                    var start = pair.Value.free.Length;
                    var end = data.Length;
                    for (int i = start; i < end; i++)
                        pair.Value.free = pair.Value.free.Append(false).ToArray();
                }
                if (pair.Value.ads.Length < data.Length)
                {
                    var start = pair.Value.ads.Length;
                    var end = data.Length;
                    for (int i = start; i < end; i++)
                        pair.Value.ads = pair.Value.ads.Append(false).ToArray();
                }
                if (pair.Value.purchase.Length < data.Length)
                {
                    var start = pair.Value.purchase.Length;
                    var end = data.Length;
                    for (int i = start; i < end; i++)
                        pair.Value.purchase = pair.Value.purchase.Append(false).ToArray();
                }
                if (pair.Value.purchase2.Length < data.Length)
                {
                    var start = pair.Value.purchase2.Length;
                    var end = data.Length;
                    for (int i = start; i < end; i++)
                        pair.Value.purchase2 = pair.Value.purchase2.Append(false).ToArray();
                }
            }
        }

        /// <summary>
        /// Adds a PassReward, sized by GetPassTableLength, for every pass type in the PassInfoTable
        /// that has none yet. Existing entries keep their flags, and LastDate is reset to today.
        /// </summary>
        public override UserData Create(string name)
        {
            tableName = name;
            var passTable = Singleton<DataManager>.Instance.GetPassInfoTable();
            for (int i = 0; i < passTable.rows.Length; i++)
            {
                var add = passTable.rows[i];
                if (rewardDatas.ContainsKey(add.Pass_Type))
                    continue;
                rewardDatas.Add(add.Pass_Type, new PassReward(Singleton<DataManager>.Instance.GetPassTableLength(add.Pass_Type)));
            }
            LastDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
            return this;
        }

        /// <summary>
        /// Returns false while ACManager is not on online time. The method does not save, so a
        /// caller that gets true must persist the change.
        /// </summary>
        public bool CheckDate()
        {
            if (!Singleton<ACManager>.Instance.isOnlineTime)
                return false;

            if (LastDate == null)
                LastDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();

            // Only the Access and Monster types are cleared, and only their free, ads and purchase
            // tracks. Their purchase2 tracks, all other types and the purchased categories stay
            // unchanged.
            if (LastDate.IsFutureDate(Singleton<ACManager>.Instance.dateTimeUtc))
            {
                // The loop is bounded by the free length but also indexes ads and purchase. Those
                // two must be at least as long, which holds when all four are sized from the free
                // list and padded to the same row count.
                for (int i = 0; i < rewardDatas[PassType.Access].free.Length; i++)
                {
                    rewardDatas[PassType.Access].free[i] = false;
                    rewardDatas[PassType.Access].ads[i] = false;
                    rewardDatas[PassType.Access].purchase[i] = false;
                }
                for (int i = 0; i < rewardDatas[PassType.Monster].free.Length; i++)
                {
                    rewardDatas[PassType.Monster].free[i] = false;
                    rewardDatas[PassType.Monster].ads[i] = false;
                    rewardDatas[PassType.Monster].purchase[i] = false;
                }
                LastDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each key is added only when its current plain value differs from the registered one, by
        /// IsChangeUserData, so an unchanged pass writes nothing.
        /// </summary>
        public override Param GetParam()
        {
            Param param = new Param();
            for (int i = 1; i < 6; i++)
            {
                var type = (PassType)i;

                if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, $"{type}free", rewardDatas[type].free.ToPlainValues()))
                    param.Add($"{type}free", rewardDatas[type].free.ToPlainValues());
                if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, $"{type}ads", rewardDatas[type].ads.ToPlainValues()))
                    param.Add($"{type}ads", rewardDatas[type].ads.ToPlainValues());
                if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, $"{type}purchase", rewardDatas[type].purchase.ToPlainValues()))
                    param.Add($"{type}purchase", rewardDatas[type].purchase.ToPlainValues());
                if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, $"{type}purchase2", rewardDatas[type].purchase2.ToPlainValues()))
                    param.Add($"{type}purchase2", rewardDatas[type].purchase2.ToPlainValues());
            }
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "purchased", purchased.ToPlainValues()))
                param.Add("purchased", purchased.ToPlainValues());
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "purchased2", purchased2.ToPlainValues()))
                param.Add("purchased2", purchased2.ToPlainValues());
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "LastDate", LastDate))
                param.Add("LastDate", LastDate);

            // This entry is always added and is empty. Saved data therefore has no usable
            // "rewardDatas" and is read back through the flat per-type branch of the constructor.
            param.Add("rewardDatas", "");
            return param;
        }

        /// <summary>
        /// Throws if the type has no entry or if idx is outside the track, before anything is
        /// saved.
        /// </summary>
        public void RewardFree(PassType type, int idx)
        {
            rewardDatas[type].free[idx] = true;
            SaveData(false, true);
        }

        public void RewardAds(PassType type, int idx)
        {
            rewardDatas[type].ads[idx] = true;
            SaveData(false, true);
        }

        public void RewardPurchase(PassType type, int idx)
        {
            rewardDatas[type].purchase[idx] = true;
            SaveData(false, true);
        }

        public void RewardPurchase2(PassType type, int idx)
        {
            rewardDatas[type].purchase2[idx] = true;
            SaveData(false, true);
        }

        /// <summary>
        /// A type that was never bought returns false for any category.
        /// </summary>
        public bool IsPurchased(PassType type, int category)
        {
            if (!purchased.ContainsKey(type))
                return false;

            return purchased[type] >= category;
        }

        public bool IsPurchased2(PassType type, int category)
        {
            if (!purchased2.ContainsKey(type))
                return false;

            return purchased2[type] >= category;
        }

        /// <summary>
        /// Overwrites any earlier category, even with a lower one, and saves immediately.
        /// </summary>
        public void Purchase(PassType type, int category)
        {
            if (purchased.ContainsKey(type))
                purchased[type] = category;
            else
                purchased.Add(type, category);
            SaveData(false, true);
        }
        public void Purchase2(PassType type, int category)
        {
            if (purchased2.ContainsKey(type))
                purchased2[type] = category;
            else
                purchased2.Add(type, category);
            SaveData(false, true);
        }
    }
}
