/*
 * Holds the growth source as an immutable compact JSON string, together with the uid and
 * generations read from its skillPet section at construction. ToJson reparses the string, so each
 * caller gets its own tree. Compiled and CombatReady are constant false. ArenaLocalReceipt is a
 * plain result record with public fields and no checks.
 */
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>
    /// Local, never authoritative equipment source; it is neither compiled nor combat ready.
    /// </summary>
    public sealed class ArenaGrowthSourceSnapshot
    {
        public string Uid { get; }
        public int AccountDataGeneration { get; }
        public string ChartGeneration { get; }
        public bool Compiled { get { return false; } }
        public bool CombatReady { get { return false; } }

        private readonly string json;

        /// <summary>
        /// The tree is serialized first, so later edits to the passed tree do not change the stored
        /// text.
        /// </summary>
        internal ArenaGrowthSourceSnapshot(JObject value)
        {
            json = value.ToString(Newtonsoft.Json.Formatting.None);
            Uid = (string)value["skillPet"]["uid"];
            AccountDataGeneration = (int)value["skillPet"]["accountDataGeneration"];
            ChartGeneration = (string)value["skillPet"]["chartGeneration"];
        }

        public JObject ToJson() { return JObject.Parse(json); }

        public string ToJsonString() { return json; }
    }

    /// <summary>Compact, non-secret local match receipt.</summary>
    public sealed class ArenaLocalReceipt
    {
        public string Outcome;
        public int RatingBefore;
        public int RatingAfter;
        public int RatingDelta;
        public int Coins;
        public string OperationId;
    }
}
