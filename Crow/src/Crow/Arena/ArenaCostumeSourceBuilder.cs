/*
 * Checks a player's owned costumes, three equipped slots and three chart tables, then packs them
 * into one JSON envelope wrapped in a snapshot. TryBuild runs its checks in a fixed order:
 * identity, presence, array shape and size, the ownership map, slots, costume rows and their
 * coverage, bonus rows, set rows, and finally the envelope size. Every check goes through Need,
 * which throws SourceException, and the single catch turns the first failure into the out error
 * code. The helpers both check a value and convert it to its JSON form, so one pass over each
 * table does both jobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>Builds an inert owner set from already-valid costume records.</summary>
    public static class ArenaCostumeSourceBuilder
    {
        /// <summary>
        /// Written into the sourceRulesVersion field of every envelope built here.
        /// </summary>
        public const string SourceRulesVersion = "arena-costume-source-v1";

        /// <summary>
        /// Packs the costume record, the three equipped costume slots and the costume, bonus and
        /// set effect rows. Every saved id needs a row at its saved limit, every costume row must
        /// belong to a saved id, one row per (id, Limit). A slot holds -1 or 0 for none, or a saved
        /// id. Failures return false with the error set.
        /// </summary>
        public static bool TryBuild(string uid, int generation, string chartGeneration,
            User.EquipmentData owner, User.PlayerData player,
            IReadOnlyList<Chart.CostumeInfo> rows, IReadOnlyList<Chart.CostumeBonusInfo> bonusRows,
            IReadOnlyList<Chart.CostumeSetEffectInfo> setRows,
            out ArenaCostumeSourceSnapshot snapshot, out ArenaCombatSourceError error)
        {
            // Both outs are set first, so any failed build returns with snapshot still null; error
            // stays None only on success.
            snapshot = null;
            error = ArenaCombatSourceError.None;
            try
            {
                // uid must be 1 to 128 characters with no control characters, DEL or any of . # $
                // [ ] /, and generation must be positive. chartGeneration may be up to 256
                // characters and excludes space as well as control characters and DEL.
                Need(!string.IsNullOrWhiteSpace(uid) && uid.Length <= 128
                    && !uid.Any(c => c < 32 || c == 127 || ".#$[]/".IndexOf(c) >= 0) && generation > 0
                    && !string.IsNullOrWhiteSpace(chartGeneration) && chartGeneration.Length <= 256
                    && !chartGeneration.Any(c => c <= 32 || c == 127), ArenaCombatSourceError.InvalidIdentity);
                Need(owner != null && player != null && rows != null && bonusRows != null && setRows != null,
                    ArenaCombatSourceError.NotReady);
                // Id, Level and Limit are parallel arrays, so index i describes one owned costume;
                // this rule fails with the default RepairRequired.
                Need(owner.Id != null && owner.Level != null && owner.Limit != null
                    && owner.Id.Length == owner.Level.Length && owner.Id.Length == owner.Limit.Length);
                // These caps are checked before any loop, which bounds all later work.
                Need(owner.Id.Length <= 256 && rows.Count <= 4096 && bonusRows.Count <= 4096 && setRows.Count <= 4096,
                    ArenaCombatSourceError.SizeLimit);
                // Maps each owned costume id to its saved limit. Level is checked only for being
                // nonnegative and is copied into the envelope without being kept here.
                var limits = new Dictionary<int, int>();
                for (int i = 0; i < owner.Id.Length; i++)
                {
                    // The ContainsKey test turns a duplicate id into RepairRequired, so
                    // Dictionary.Add never throws an exception that the catch would not handle.
                    Need(owner.Id[i] > 0 && owner.Level[i] >= 0 && owner.Limit[i] >= 0 && !limits.ContainsKey(owner.Id[i]));
                    limits.Add(owner.Id[i], owner.Limit[i]);
                }

                // One slot per costume part: weapon, head, body.
                Need(player.CostumeEquipments != null && player.CostumeEquipments.Length == 3);
                var slots = new JArray();
                foreach (var slot in player.CostumeEquipments)
                {
                    // A null slot is written as id 0 with level 0 and limit 0.
                    int id = slot == null ? 0 : slot.id;
                    // Ids -1 and 0 pass as an empty slot, and id 5 passes only if 5 is owned. Id
                    // -2 fails.
                    Need(id >= -1 && (id <= 0 || limits.ContainsKey(id)));
                    slots.Add(new JObject { ["id"] = id, ["level"] = Nonnegative(slot == null ? 0 : slot.level), ["limit"] = Nonnegative(slot == null ? 0 : slot.limit) });
                }

                // keys holds "id:limit" strings, for example "12:3". A false result from Add marks
                // a second row for the same pair.
                var keys = new HashSet<string>();
                var covered = new HashSet<int>();
                var costumes = new JArray();
                foreach (var row in rows)
                {
                    // A row for a costume the player does not own is rejected.
                    Need(row != null && limits.ContainsKey(row.CostumeTable_Id) && keys.Add(row.CostumeTable_Id + ":" + row.Limit));
                    // For costume rows the skill list may be absent. All four companion arrays
                    // must then be absent or empty too.
                    Align(row.Possesion_Skill, row.Possesion_Skill_Value, true);
                    Align(row.Possesion_Skill, row.Possesion_Skill_Rate_Type, true);
                    Align(row.Possesion_Skill, row.Possesion_Skill_Rate_Value, true);
                    Align(row.Possesion_Skill, row.Possesion_Skill_Max_Level, true);
                    covered.Add(row.CostumeTable_Id);
                    costumes.Add(new JObject
                    {
                        ["CostumeTable_Id"] = row.CostumeTable_Id, ["Set_Id"] = Nonnegative(row.Set_Id),
                        ["Limit"] = Nonnegative(row.Limit), ["Max_Level"] = Nonnegative(row.Max_Level),
                        ["Costume_Point"] = Nonnegative(row.Costume_Point), ["Costume_Type"] = Name(row.Costume_Type),
                        ["Possesion_Skill"] = Array(row.Possesion_Skill, x => Name(x)),
                        ["Possesion_Skill_Value"] = Array(row.Possesion_Skill_Value, F64),
                        ["Possesion_Skill_Rate_Type"] = Array(row.Possesion_Skill_Rate_Type, x => Name(x)),
                        ["Possesion_Skill_Rate_Value"] = Array(row.Possesion_Skill_Rate_Value, F32),
                        ["Possesion_Skill_Max_Level"] = Array(row.Possesion_Skill_Max_Level, Nonnegative)
                    });
                }
                // Every owned id needs at least one row.
                Need(covered.SetEquals(limits.Keys));
                // One of those rows must sit at exactly the saved limit. Owned id 12 at limit 3
                // with rows 12:0 and 12:1 fails here, and adding a 12:3 row makes it pass.
                foreach (var pair in limits)
                    Need(keys.Contains(pair.Key + ":" + pair.Value));

                // The set is reused for the set rows after the Clear below, so bonus ids and set
                // ids are each checked for uniqueness on their own.
                var ids = new HashSet<int>();
                var bonuses = new JArray();
                foreach (var row in bonusRows)
                {
                    Need(row != null && row.CostumeBonusTable_Id > 0 && ids.Add(row.CostumeBonusTable_Id));
                    // Bonus rows pass false, so both arrays must exist and match in length.
                    Align(row.Possesion_Skill, row.Possesion_Skill_Value, false);
                    bonuses.Add(new JObject
                    {
                        ["CostumeBonusTable_Id"] = row.CostumeBonusTable_Id, ["Costume_Point"] = Nonnegative(row.Costume_Point),
                        ["Possesion_Skill"] = Array(row.Possesion_Skill, x => Name(x)),
                        ["Possesion_Skill_Value"] = Array(row.Possesion_Skill_Value, F32)
                    });
                }

                ids.Clear();
                var sets = new JArray();
                foreach (var row in setRows)
                {
                    Need(row != null && row.CostumeSetTable_Id > 0 && ids.Add(row.CostumeSetTable_Id));
                    Align(row.Set_Skill_Type, row.Set_Skill_Value, false);
                    sets.Add(new JObject
                    {
                        ["CostumeSetTable_Id"] = row.CostumeSetTable_Id, ["Set_Id"] = Nonnegative(row.Set_Id),
                        ["Set_Skill_Type"] = Array(row.Set_Skill_Type, x => Name(x)),
                        ["Set_Skill_Value"] = Array(row.Set_Skill_Value, F64)
                    });
                }

                // compiled and combatReady are always false here, so the envelope only carries
                // source data.
                var source = new JObject
                {
                    ["schemaVersion"] = 1,
                    ["projectId"] = ArenaEnvironment.ProjectId,
                    ["uid"] = uid,
                    ["accountDataGeneration"] = generation,
                    ["chartGeneration"] = chartGeneration,
                    ["sourceRulesVersion"] = SourceRulesVersion,
                    ["compiled"] = false,
                    ["combatReady"] = false,
                    ["data"] = new JObject
                    {
                        ["CostumeData"] = new JObject { ["Id"] = new JArray(owner.Id), ["Level"] = new JArray(owner.Level), ["Limit"] = new JArray(owner.Limit) },
                        ["PlayerData"] = new JObject { ["CostumeEquipments"] = slots }
                    },
                    ["charts"] = new JObject { ["costume"] = costumes, ["costumeBonus"] = bonuses, ["setEffect"] = sets }
                };
                // The size check runs on the finished envelope, so an oversized result fails with
                // SizeLimit after all other rules have passed.
                Need(ArenaProgressSourceBuilder.IsEnvelopeWithinLimits(source, 512 * 1024), ArenaCombatSourceError.SizeLimit);
                snapshot = new ArenaCostumeSourceSnapshot(source);
                return true;
            }
            catch (SourceException thrown)
            {
                // Only SourceException is caught. Any other exception leaves TryBuild.
                error = thrown.Error;
                return false;
            }
        }

        /// <summary>
        /// A nullable stat list that is absent or empty needs values that are absent or empty too.
        /// Otherwise both arrays must exist, match in length and hold at most 64 entries.
        /// </summary>
        static void Align<T>(Chart.Stat[] stats, T[] values, bool nullable)
        {
            // Only the nullable path allows an absent or empty skill list. With nullable false, a
            // null stats array fails.
            if (nullable && (stats == null || stats.Length == 0))
            {
                Need(values == null || values.Length == 0,
                    ArenaCombatSourceError.RepairRequired);
                return;
            }
            Need(stats != null && values != null && stats.Length == values.Length &&
                stats.Length <= 64, ArenaCombatSourceError.RepairRequired);
        }

        /// <summary>
        /// A list of more than 64 entries fails here with SizeLimit. Lists that went through Align
        /// have already been held to 64 there with RepairRequired.
        /// </summary>
        static JToken Array<T>(T[] items, Func<T, JToken> convert)
        {
            // A null array is written as JSON null rather than an empty array, so absence stays
            // distinct from empty.
            if (items == null) return JValue.CreateNull();
            Need(items.Length <= 64, ArenaCombatSourceError.SizeLimit);
            var result = new JArray();
            foreach (var item in items) result.Add(convert(item));
            return result;
        }

        static JToken Name<T>(T item) where T : struct
        {
            // The enum member's name is stored, not its number. A value that is not exactly one
            // member, such as a combination of members, yields null.
            var value = Enum.GetName(typeof(T), item);
            // Undefined values give a null name and fail. The Max member is rejected the same way.
            Need(value != null && value != "Max", ArenaCombatSourceError.RepairRequired);
            return new JValue(value);
        }

        /// <summary>
        /// Used for chart integers and for slot level and limit alike, so a negative value anywhere
        /// gives RepairRequired.
        /// </summary>
        static JToken Nonnegative(int item)
        {
            Need(item >= 0, ArenaCombatSourceError.RepairRequired);
            return new JValue(item);
        }

        static JToken F32(float item)
        {
            // Only finite numbers reach the shared formatter. NaN and infinities fail with
            // NonfiniteValue.
            Need(!float.IsNaN(item) && !float.IsInfinity(item), ArenaCombatSourceError.NonfiniteValue);
            // Float32 from ArenaCombatSourceBuilder produces the stored form of the number.
            return new JValue(ArenaCombatSourceBuilder.Float32(item));
        }

        static JToken F64(double item)
        {
            Need(!double.IsNaN(item) && !double.IsInfinity(item), ArenaCombatSourceError.NonfiniteValue);
            return new JValue(ArenaCombatSourceBuilder.Float64(item));
        }

        /// <summary>
        /// When a rule passes no code, it fails with RepairRequired.
        /// </summary>
        static void Need(bool condition,
            ArenaCombatSourceError error = ArenaCombatSourceError.RepairRequired)
        {
            // Every rule throws, so the first failed rule aborts the whole build with its own
            // error code.
            if (!condition) throw new SourceException(error);
        }

        /// <summary>Keeps validation and response discard structurally linked.</summary>
        sealed class SourceException : Exception
        {
            /// <summary>
            /// Carries the failing rule's code to the catch in TryBuild.
            /// </summary>
            public ArenaCombatSourceError Error { get; }
            public SourceException(ArenaCombatSourceError error) { Error = error; }
        }

    }
}
