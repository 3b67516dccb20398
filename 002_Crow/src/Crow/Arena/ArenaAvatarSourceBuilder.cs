using System;
using Newtonsoft.Json.Linq;
namespace Crow.Arena
{
    public static class ArenaAvatarSourceBuilder
    {
        public const string SourceRulesVersion = "arena-avatar-source-v1";
        public const int MaxIds = 128;
        public const int MaxRows = 4096;
        public const int MaxStats = 64;
        public const int MaxJsonBytes = 262144;
        /// <summary>
        /// Rejects values with no enum name and the "Max" sentinel.
        /// </summary>
        private static string Name<T>(T value) where T : struct // 종류 파트의 문자열을 반환
        { var name = Enum.GetName(typeof(T), value); Require(name != null && name != "Max", ArenaCombatSourceError.RepairRequired); return name; }
        /// <summary>
        /// A null array becomes JSON null, not an empty array. Any NaN or infinite element fails
        /// the whole build.
        /// </summary>
        private static JToken Numbers(double[] values)
        {
            if (values == null) return JValue.CreateNull(); var array = new JArray();
            foreach (var value in values) { Require(!double.IsNaN(value) && !double.IsInfinity(value), ArenaCombatSourceError.NonfiniteValue); array.Add(ArenaCombatSourceBuilder.Float64(value)); }
            return array;
        }
        private static void Require(bool condition, // 조건을 충족했는지 확인
            ArenaCombatSourceError error = ArenaCombatSourceError.RepairRequired) // 예외 종류 파트용
        { if (!condition) throw new SourceException(error); }
        private sealed class SourceException : Exception
        { public ArenaCombatSourceError Error { get; } public SourceException(ArenaCombatSourceError error) { Error = error; } }
    }
    /// <summary>
    /// Keeps only the serialized text. ToJson returns a fresh parse each time, and Compiled and
    /// CombatReady are always false.
    /// </summary>
    public sealed class ArenaAvatarSourceSnapshot
    {
        private readonly string json;
        public string Uid { get; } public int AccountDataGeneration { get; }
        public string ChartGeneration { get; }
        public bool Compiled => false; public bool CombatReady => false;
        internal ArenaAvatarSourceSnapshot(JObject value)
        {  // cache envelope
            json = value.ToString(Newtonsoft.Json.Formatting.None); Uid = (string)value["uid"];
            AccountDataGeneration = (int)value["accountDataGeneration"]; ChartGeneration = (string)value["chartGeneration"];
        }
        public JObject ToJson() => JObject.Parse(json);
        public string ToJsonString() => json;
    }
}
