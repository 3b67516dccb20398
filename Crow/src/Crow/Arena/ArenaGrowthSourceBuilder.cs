/*
 * Builds a local equipment source on top of the skill and pet combat source. It first delegates to
 * ArenaCombatSourceBuilder, then matches each owned knight part to exactly one chart row and each
 * potential option to exactly one potential chart row, validates the three presets, and assembles
 * a JSON tree that embeds the combat source. Validation failures throw a private exception that
 * TryBuild catches and turns into an error code with a false result. The finished tree is checked
 * for depth, node count, array length and UTF-8 size before it is wrapped in an
 * ArenaGrowthSourceSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>
    /// Extends the combat source with inert local account/chart equipment rows.
    /// Any error stops the build.
    /// </summary>
    public static class ArenaGrowthSourceBuilder
    {
        public const string SourceRulesVersion = "arena-growth-source-v1";
        public const int MaxParts = 128;
        public const int MaxPotentialsPerPart = 64;
        /// <summary>
        /// Limit on the compact UTF-8 serialization of the whole root, checked after the tree
        /// bounds.
        /// </summary>
        public const int MaxJsonBytes = 512 * 1024;

        /// <summary>
        /// Carries the error code out of nested helpers; TryBuild catches only this type, so other
        /// exceptions pass through.
        /// </summary>
        private sealed class SourceException : Exception
        {
            public ArenaCombatSourceError Error { get; }
            public SourceException(ArenaCombatSourceError error) { Error = error; }
        }

        /// <summary>
        /// Returns false with snapshot null and an error code on any rejection. When the combat
        /// builder fails first, its error is passed through unchanged.
        /// </summary>
        public static bool TryBuild(
            string uid, int generation, string chartGeneration,
            IReadOnlyList<int> formation,
            User.SkillData skills, User.PetData pets,
            IReadOnlyList<Chart.SkillInfo> skillRows, IReadOnlyList<Chart.PetInfo> petRows,
            User.KnightPartsData parts,
            IReadOnlyList<Chart.KnightPartsInfo> partRows, IReadOnlyList<Chart.KnightPartsPotenInfo> potentialRows,
            out ArenaGrowthSourceSnapshot snapshot, out ArenaCombatSourceError error)
        {
            snapshot = null;
            ArenaCombatSourceSnapshot combat;
            if (!ArenaCombatSourceBuilder.TryBuild(uid, generation, chartGeneration, formation,
                skills, pets, skillRows, petRows, out combat, out error)) return false;
            try
            {
                // Missing part data or tables count as not ready, while inconsistent part lists
                // count as account data that needs repair.
                Require(parts != null && partRows != null && potentialRows != null, ArenaCombatSourceError.NotReady);
                Require(parts.HasIds != null && parts.HasSourceIds != null && parts.HasLevels != null
                    && parts.HasBonusSkillValue != null && parts.HasPotential != null, ArenaCombatSourceError.RepairRequired);
                var count = parts.HasIds.Count;
                // All five per-part lists must be parallel and indexed by the same position.
                Require(count <= MaxParts && partRows.Count <= 4096 && potentialRows.Count <= 4096, ArenaCombatSourceError.SizeLimit);
                Require(parts.HasSourceIds.Count == count && parts.HasLevels.Count == count
                    && parts.HasBonusSkillValue.Count == count && parts.HasPotential.Count == count, ArenaCombatSourceError.RepairRequired);

                // localIds catches duplicate local ids and later validates preset entries; charts
                // and potentialCharts collect each referenced row once for the output.
                var localIds = new HashSet<int>();
                var charts = new Dictionary<int, Chart.KnightPartsInfo>();
                var potentialCharts = new Dictionary<int, Chart.KnightPartsPotenInfo>();
                var potentials = new JObject();
                var bonusValues = new JArray();
                for (var index = 0; index < count; index++)
                {
                    var local = parts.HasIds[index]; var source = parts.HasSourceIds[index];
                    // Local ids must be positive and unique, and source ids must be positive.
                    Require(local > 0 && localIds.Add(local) && source > 0, ArenaCombatSourceError.RepairRequired);
                    // No First: unrelated chart rows earlier in the table must not hide a duplicate key.
                    Chart.KnightPartsInfo chart = null;
                    foreach (var row in partRows)
                    {
                        Require(row != null, ArenaCombatSourceError.RepairRequired);
                        if (row.KnightPartsTable_Id == source)
                        {
                            Require(chart == null, ArenaCombatSourceError.RepairRequired);
                            chart = row;
                        }
                    }
                    // The owned level must lie between 0 and the matched row's Max_Level.
                    Require(chart != null && chart.Max_Level >= 0 && parts.HasLevels[index] >= 0 && parts.HasLevels[index] <= chart.Max_Level, ArenaCombatSourceError.RepairRequired);
                    Require(chart.Parts_Grade >= 0 && chart.Set_Group_Id >= 0, ArenaCombatSourceError.RepairRequired);
                    // Several owned parts may share a source id; the dictionary keeps one chart
                    // entry for all of them.
                    charts[source] = chart;
                    bonusValues.Add(F64(parts.HasBonusSkillValue[index]));
                    User.OptionData[] options;
                    // Potentials are keyed by local id rather than by position, and an entry must
                    // exist even when it holds no options.
                    Require(parts.HasPotential.TryGetValue(local, out options) && options != null, ArenaCombatSourceError.RepairRequired);
                    Require(options.Length <= MaxPotentialsPerPart, ArenaCombatSourceError.SizeLimit);
                    var optionArray = new JArray();
                    foreach (var option in options)
                    {
                        Require(option != null && option.grade >= 0, ArenaCombatSourceError.RepairRequired);
                        var id = Name(option.id);
                        Chart.KnightPartsPotenInfo chartPotential = null;
                        // Like the part lookup, this scans every row, so two rows with the same
                        // part type and option id fail the build.
                        foreach (var potentialChart in potentialRows)
                        {
                            Require(potentialChart != null, ArenaCombatSourceError.RepairRequired);
                            if (potentialChart.Parts_Type == chart.Parts_Type && potentialChart.PossesionList == option.id)
                            {
                                Require(chartPotential == null, ArenaCombatSourceError.RepairRequired);
                                chartPotential = potentialChart;
                            }
                        }
                        Require(chartPotential != null && chartPotential.KnightPartsPotenTable_Id > 0, ArenaCombatSourceError.RepairRequired);
                        Chart.KnightPartsPotenInfo repeated;
                        // One potential table id may back several options, but it must not map to
                        // a different type and option pair.
                        if (potentialCharts.TryGetValue(chartPotential.KnightPartsPotenTable_Id, out repeated))
                            Require(repeated.Parts_Type == chartPotential.Parts_Type
                                && repeated.PossesionList == chartPotential.PossesionList, ArenaCombatSourceError.RepairRequired);
                        potentialCharts[chartPotential.KnightPartsPotenTable_Id] = chartPotential;
                        // Option values go through F64, so NaN or infinity fails with
                        // NonfiniteValue.
                        optionArray.Add(new JObject { ["id"] = id, ["value"] = F64(option.value), ["grade"] = option.grade });
                    }
                    // Keys are the local ids in invariant form; uniqueness was checked above, so
                    // Add never meets an existing key.
                    potentials.Add(local.ToString(CultureInfo.InvariantCulture), optionArray);
                }
                // Requires exactly three presets, with PresetNumber selecting one of them counting
                // from 1.
                Require(parts.Preset != null && parts.Preset.Length == 3 && parts.PresetNumber >= 1 && parts.PresetNumber <= 3, ArenaCombatSourceError.RepairRequired);
                var presets = new JArray();
                foreach (var preset in parts.Preset)
                {
                    Require(preset != null && preset.Length == 3, ArenaCombatSourceError.RepairRequired);
                    var used = new HashSet<int>();
                    foreach (var id in preset)
                        Require(id >= -1 && (id <= 0 || (localIds.Contains(id) && used.Add(id))), ArenaCombatSourceError.RepairRequired);
                    presets.Add(new JArray(preset));
                }
                var chartArray = new JArray();
                // Sorting by table id makes the output order independent of the input order.
                foreach (var row in charts.Values.OrderBy(r => r.KnightPartsTable_Id)) chartArray.Add(Part(row));
                var potentialChartArray = new JArray();
                foreach (var row in potentialCharts.Values.OrderBy(r => r.KnightPartsPotenTable_Id))
                    potentialChartArray.Add(new JObject
                    {
                        ["KnightPartsPotenTable_Id"] = row.KnightPartsPotenTable_Id,
                        ["Parts_Type"] = Name(row.Parts_Type), ["PossesionList"] = Name(row.PossesionList)
                    });
                var skillOrder = new JArray();
                // Records the key order of skills.Potential as its enumerator yields it.
                foreach (var entry in skills.Potential) skillOrder.Add(entry.Key);
                // schemaVersion 1, compiled false and combatReady false are fixed values, and
                // cacheParity is always the literal unverified.
                var root = new JObject
                {
                    ["schemaVersion"] = 1, ["sourceRulesVersion"] = SourceRulesVersion,
                    ["compiled"] = false, ["combatReady"] = false,
                    ["skillPet"] = combat.ToJson(), ["skillPotentialOrder"] = skillOrder,
                    ["knightParts"] = new JObject
                    {
                        ["HasIds"] = new JArray(parts.HasIds), ["HasSourceIds"] = new JArray(parts.HasSourceIds),
                        ["HasLevels"] = new JArray(parts.HasLevels), ["HasBonusSkillValue"] = bonusValues,
                        ["HasPotential"] = potentials, ["PresetNumber"] = parts.PresetNumber, ["Preset"] = presets,
                        ["charts"] = chartArray, ["potentialCharts"] = potentialChartArray, ["cacheParity"] = "unverified"
                    }
                };
                // The tree bounds are checked before serializing, so the byte count is taken on a
                // tree already limited in depth and size.
                var nodes = 0; ValidateJsonBounds(root, 0, ref nodes);
                Require(Encoding.UTF8.GetByteCount(root.ToString(Newtonsoft.Json.Formatting.None)) <= MaxJsonBytes, ArenaCombatSourceError.SizeLimit);
                // The snapshot reads the uid and generations back from the embedded skillPet
                // object.
                snapshot = new ArenaGrowthSourceSnapshot(root);
                error = ArenaCombatSourceError.None;
                return true;
            }
            catch (SourceException exception) { error = exception.Error; return false; }
        }

        /// <summary>
        /// Serializes one chart row; Set_Skill and Set_Skill_Value must be parallel arrays of at
        /// most MaxPotentialsPerPart entries.
        /// </summary>
        private static JObject Part(Chart.KnightPartsInfo row)
        {
            Require(row.Set_Skill != null && row.Set_Skill_Value != null && row.Set_Skill.Length == row.Set_Skill_Value.Length, ArenaCombatSourceError.RepairRequired);
            Require(row.Set_Skill.Length <= MaxPotentialsPerPart, ArenaCombatSourceError.SizeLimit);
            return new JObject
            {
                ["KnightPartsTable_Id"] = row.KnightPartsTable_Id, ["Parts_Type"] = Name(row.Parts_Type), ["Parts_Grade"] = row.Parts_Grade,
                ["Max_Level"] = row.Max_Level, ["Equip_Skill"] = Name(row.Equip_Skill), ["Equip_Skill_Value"] = F64(row.Equip_Skill_Value),
                ["Equip_Skill_Rate_Type"] = Name(row.Equip_Skill_Rate_Type), ["Equip_Skill_Rate_Value"] = F32(row.Equip_Skill_Rate_Value),
                ["Bonus_Skill"] = Name(row.Bonus_Skill), ["Set_Group_Id"] = row.Set_Group_Id, ["Special_Skill"] = Name(row.Special_Skill),
                ["Special_Skill_Value"] = F32(row.Special_Skill_Value), ["Set_Skill"] = new JArray(row.Set_Skill.Select(Name<Chart.Stat>)),
                ["Set_Skill_Value"] = new JArray(row.Set_Skill_Value.Select(F32))
            };
        }

        /// <summary>
        /// The value must have a declared enum name other than Max, so undefined numeric values and
        /// the Max member both fail as RepairRequired.
        /// </summary>
        private static string Name<T>(T value) where T : struct
        {
            var name = Enum.GetName(typeof(T), value);
            Require(name != null && name != "Max", ArenaCombatSourceError.RepairRequired);
            return name;
        }

        /// <summary>
        /// Every token, leaves included, counts toward the shared node total. Depth rises by one
        /// per nested container, so with the root at depth 0 the check allows 17 levels.
        /// </summary>
        private static void ValidateJsonBounds(JToken value, int depth, ref int nodes)
        {
            Require(++nodes <= 20000 && depth <= 16, ArenaCombatSourceError.SizeLimit);
            var obj = value as JObject;
            if (obj != null) { foreach (var child in obj.Properties()) ValidateJsonBounds(child.Value, depth + 1, ref nodes); return; }
            var arr = value as JArray;
            if (arr != null)
            {
                Require(arr.Count <= 4096, ArenaCombatSourceError.SizeLimit);
                foreach (var child in arr) ValidateJsonBounds(child, depth + 1, ref nodes);
            }
        }

        /// <summary>
        /// Checks the value is finite, then uses the combat builder's number text, keeping float
        /// encoding the same in both sources.
        /// </summary>
        private static string F64(double value) { Require(!double.IsNaN(value) && !double.IsInfinity(value), ArenaCombatSourceError.NonfiniteValue); return ArenaCombatSourceBuilder.Float64(value); }
        private static string F32(float value) { Require(!float.IsNaN(value) && !float.IsInfinity(value), ArenaCombatSourceError.NonfiniteValue); return ArenaCombatSourceBuilder.Float32(value); }
        /// <summary>
        /// With no code given, a failure reports RepairRequired.
        /// </summary>
        private static void Require(bool condition, ArenaCombatSourceError error = ArenaCombatSourceError.RepairRequired)
        {
            if (!condition)
                throw new SourceException(error);
        }
    }
}
