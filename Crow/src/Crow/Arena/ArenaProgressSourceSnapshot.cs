using Crow;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>
    /// Immutable carrier for account-stat inputs. It records generation and
    /// chart identity but intentionally does not claim a combat-ready chart.
    /// </summary>
    public sealed class ArenaProgressSourceSnapshot
    {
        public string Uid { get; }
        public int AccountDataGeneration { get; }
        public string ChartGeneration { get; }
        public bool Compiled => false;
        public bool CombatReady => false;
        private readonly string json;

        /// <summary>
        /// The JSON is serialized once here, so later edits to the passed JObject do not change
        /// this snapshot.
        /// </summary>
        internal ArenaProgressSourceSnapshot(JObject value)
        {
            json = value.ToString(Newtonsoft.Json.Formatting.None);
            Uid = (string)value["uid"];
            AccountDataGeneration = (int)value["accountDataGeneration"];
            ChartGeneration = (string)value["chartGeneration"];
        }

        /// <summary>
        /// Each call parses afresh, so a caller editing the result cannot alter the stored text.
        /// </summary>
        public JObject ToJson() { return JObject.Parse(json); }
        public string ToJsonString() { return json; }
    }
}
