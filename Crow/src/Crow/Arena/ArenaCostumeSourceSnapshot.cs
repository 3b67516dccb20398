using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>Inert owner-only source snapshot for a future local Arena combat request.</summary>
    public sealed class ArenaCostumeSourceSnapshot
    {
        readonly string json;

        public string Uid { get; }
        public int AccountDataGeneration { get; }
        public string ChartGeneration { get; }

        // Source construction is not a command result and cannot authenticate
        // a local or remote combat request.
        public bool Compiled => false;
        public bool CombatReady => false;

        internal ArenaCostumeSourceSnapshot(JObject value)
        {
            // Immutable against caller and capture mutations after validation.
            json = value.ToString(Formatting.None);
            // Identity is read from top-level fields of the already validated object.
            Uid = (string)value["uid"];
            AccountDataGeneration = (int)value["accountDataGeneration"];
            ChartGeneration = (string)value["chartGeneration"];
        }

        /// <summary>
        /// Re-parses the stored string, so each call returns a fresh tree and editing it cannot
        /// change this snapshot.
        /// </summary>
        public JObject ToJson() => JObject.Parse(json);
        public string ToJsonString() => json;
    }
}
