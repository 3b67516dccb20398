/*
 * Snapshots the game's chart tables into one JObject for arena battle calculation. CaptureShared
 * first checks the thread, the account identity and the DataManager instance. It reuses the cached
 * snapshot while the same manager reports the same chart generation. Otherwise a CaptureBuilder
 * copies each listed table's rows by reflection and records one reference check per table. The
 * result is cached only if identity, manager, generation and every table are still unchanged after
 * copying. Capture gives callers a deep clone, while CaptureShared returns the cached object
 * itself.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Crow.Arena
{
    public static class ArenaClientChartCapture
    {
        /// <summary>
        /// The three cache fields are set together, and only after a capture passes its final
        /// checks.
        /// </summary>
        private static DataManager cachedManager;
        private static string cachedGeneration;
        private static JObject cachedCharts;

        public static JObject Capture(string uid, int accountGeneration)
        {
            // Cloning keeps callers from changing the shared cached snapshot.
            return (JObject)CaptureShared(uid, accountGeneration).DeepClone();
        }

        internal static JObject CaptureShared(string uid, int accountGeneration)
        {
            // Must run on the Unity main thread for the current identity; a stale
            // accountGeneration throws before any chart is read.
            if (!ArenaCombatSourceCapture.IsUnityMainThread() ||
                !ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, accountGeneration) ||
                !Singleton<DataManager>.HasInstance)
                throw new InvalidOperationException("Arena charts are not ready.");
            var manager = Singleton<DataManager>.Instance;
            var generation = manager.ActiveChartGeneration;
            if (string.IsNullOrEmpty(generation))
                throw new InvalidOperationException("Arena chart generation missing.");
            // The cache key is the manager reference plus its generation string; a new manager or
            // a new generation forces a full copy.
            if (ReferenceEquals(manager, cachedManager) && generation == cachedGeneration &&
                cachedCharts != null) return cachedCharts;
            var builder = new CaptureBuilder(manager);
            // Each call adds one key to the snapshot. The first argument is the snapshot key and
            // the second is the chart name looked up, and the two are equal in every call here.
            builder.Add("Skill", "Skill", (Chart.SkillTable t) => t.rows);
            builder.Add("SpiritStat", "SpiritStat", (Chart.PetTable t) => t.rows);
            builder.Add("KnightParts", "KnightParts", (Chart.KnightPartsTable t) => t.rows);
            builder.Add("KnightPartsPoten", "KnightPartsPoten", (Chart.KnightPartsPotenTable t) => t.rows);
            builder.Add("RewardBuff", "RewardBuff", (Chart.RewardBuffTable t) => t.rows);
            builder.Add("GuideMission", "GuideMission", (Chart.GuideMissionTable t) => t.rows);
            builder.Add("OfflineReward", "OfflineReward", (Chart.OfflineRewardTable t) => t.rows);
            builder.Add("Const", "Const", (Chart.ConstTable t) => t.rows);
            builder.Add("Artifact", "Artifact", (Chart.ArtifactTable t) => t.rows);
            builder.Add("StatGrow", "StatGrow", (Chart.GrowthLevelTable t) => t.rows);
            builder.Add("PossesionList", "PossesionList", (Chart.PossesionListTable t) => t.rows);
            builder.Add("Weapon", "Weapon", (Chart.WeaponTable t) => t.rows);
            builder.Add("Core", "Core", (Chart.CoreTable t) => t.rows);
            builder.Add("Ring", "Ring", (Chart.RingTable t) => t.rows);
            builder.Add("Avatar", "Avatar", (Chart.AvatarTable t) => t.rows);
            builder.Add("Costume", "Costume", (Chart.CostumeTable t) => t.rows);
            builder.Add("CostumeBonus", "CostumeBonus", (Chart.CostumeBonusTable t) => t.rows);
            builder.Add("SetEffect", "SetEffect", (Chart.CostumeSetEffectTable t) => t.rows);
            builder.Add("HighStatGrow", "HighStatGrow", (Chart.HighLevelTable t) => t.rows);
            builder.Add("LevelStatGrow", "LevelStatGrow", (Chart.GrowthUpgradeTable t) => t.rows);
            builder.Add("Treasure", "Treasure", (Chart.GrowthRuneTable t) => t.rows);
            builder.Add("JobStage", "JobStage", (Chart.JobStageTable t) => t.rows);
            builder.Add("SkillBonus", "SkillBonus", (Chart.SkillBonusTable t) => t.rows);
            // Checked again after copying because the identity or charts may have changed while
            // the tables were read; on any change the capture throws and nothing is cached.
            if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, accountGeneration) ||
                !ReferenceEquals(manager, Singleton<DataManager>.Instance) ||
                generation != manager.ActiveChartGeneration || !builder.Unchanged())
                throw new InvalidOperationException("Arena chart generation changed.");
            cachedManager = manager;
            cachedGeneration = generation;
            cachedCharts = builder.Result;
            return cachedCharts;
        }

        /// <summary>
        /// Collects the table copies into Result and keeps one reference check per table for
        /// Unchanged.
        /// </summary>
        private sealed class CaptureBuilder
        {
            private readonly DataManager manager;
            private readonly List<Func<bool>> checks = new List<Func<bool>>();
            /// <summary>
            /// Caches each row type's public instance fields, so reflection runs once per type
            /// within a capture.
            /// </summary>
            private readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
            /// <summary>
            /// Counts every copied value, nulls included, across all tables of one capture.
            /// </summary>
            private int nodes;
            public readonly JObject Result = new JObject();

            public CaptureBuilder(DataManager manager) { this.manager = manager; }

            public void Add<T>(string name, string tableName, Func<T, Array> rows) where T : class
            {
                // A null chart and a null rows array both throw, naming the snapshot key.
                var table = manager.GetChart<T>(tableName);
                var data = table == null ? null : rows(table);
                if (data == null) throw new InvalidOperationException("Missing Arena chart: " + name);
                Result[name] = Copy(data);
                // The check holds only if the same chart object is still registered and still
                // returns the same rows array; element changes inside that array are not detected.
                checks.Add(() => ReferenceEquals(table, manager.GetChart<T>(tableName)) &&
                    ReferenceEquals(data, rows(table))); 
            }

            public bool Unchanged()
            {
                // Stops at the first check that fails.
                foreach (var check in checks) if (!check()) return false;
                return true;
            }

            private JToken Copy(object value, int depth = 0)
            {
                // Depth starts at 0 for a rows array, so a field of a row is at depth 2. More than
                // 1,000,000 values or a depth above 12 aborts the capture.
                if (++nodes > 1000000 || depth > 12) throw new InvalidOperationException("Arena chart snapshot exceeds bounds.");
                if (value == null) return JValue.CreateNull();
                var type = value.GetType();
                // Enums are written as their Int32 value widened to long.
                if (type.IsEnum) return new JValue((long)Convert.ToInt32(value));
                // Primitive, string and decimal values are copied directly as JSON values.
                if (type.IsPrimitive || value is string || value is decimal) return new JValue(value);
                if (value is Array array)
                {
                    var elements = new JArray();
                    foreach (var item in array) elements.Add(Copy(item, depth + 1));
                    return elements;
                }
                // Any other object must be of a type nested in Chart. Its public instance fields
                // become JSON properties under their field names, and properties are not copied.
                if (type.DeclaringType != typeof(Chart)) throw new InvalidOperationException("Unexpected Arena chart DTO.");
                if (!fields.TryGetValue(type, out var list))
                    fields[type] = list = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
                var result = new JObject();
                foreach (var field in list) result[field.Name] = Copy(field.GetValue(value), depth + 1);
                return result;
            }
        }
    }
}
