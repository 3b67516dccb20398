using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>Builds an inert owner set from already-valid costume records.</summary>
    public static class ArenaCostumeSourceBuilder
    {
        public const string SourceRulesVersion = "arena-costume-source-v1";

        /// <summary>
        /// A nullable stat list that is absent or empty needs values that are absent or empty too.
        /// Otherwise both arrays must exist, match in length and hold at most 64 entries.
        /// </summary>
        static void Align<T>(Chart.Stat[] stats, T[] values, bool nullable)
        {
            if (nullable && (stats == null || stats.Length == 0))
            {
                Need(values == null || values.Length == 0,
                    ArenaCombatSourceError.RepairRequired);
                return;
            }
            Need(stats != null && values != null && stats.Length == values.Length &&
                stats.Length <= 64, ArenaCombatSourceError.RepairRequired);
        }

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
            var value = Enum.GetName(typeof(T), item);
            // Undefined values give a null name and fail. The Max member is rejected the same way.
            Need(value != null && value != "Max", ArenaCombatSourceError.RepairRequired);
            return new JValue(value);
        }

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
            return new JValue(ArenaCombatSourceBuilder.Float32(item));
        }

        static JToken F64(double item)
        {
            Need(!double.IsNaN(item) && !double.IsInfinity(item), ArenaCombatSourceError.NonfiniteValue);
            return new JValue(ArenaCombatSourceBuilder.Float64(item));
        }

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
            public ArenaCombatSourceError Error { get; }
            public SourceException(ArenaCombatSourceError error) { Error = error; }
        }

    }
}
