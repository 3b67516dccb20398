/*
 * Turns a finished local battle into a record holding a history row and its full hit log, and
 * builds, pages, merges and validates those structures as JSON envelopes. Capture assembles a
 * record and checks it with ValidateRecord before returning it. ValidateRecord rebuilds every
 * hit-log page through HitPage and parses the row through HistoryEnvelope, so a stored record is
 * checked the same way a served page would be. Merge combines local and legacy history snapshots
 * for one scope into a single envelope of the newest 20 rows, carrying over which rows were
 * recorded locally and their opponent ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    public static class ArenaLocalHistoryProjector
    {
        // One finalized local battle as a {source, history, hitLog} record.
        // This function never mutates replay.
        public static JObject Capture(
            string uid,
            string season,
            long updatedAt,
            ArenaReplayData replay,
            ArenaLocalReceipt receipt)
        {
            ArenaReplayValidation.ValidateClient(replay);
            // The receipt must describe the same outcome as the replay, and the timestamp must be
            // positive.
            if (receipt == null || receipt.Outcome != replay.result.outcome || updatedAt <= 0)
                throw new ArgumentException("Invalid local history receipt.");
            var attacker = ArenaReplayValidation.Actor(replay.actors, "attacker");
            var defender = ArenaReplayValidation.Actor(replay.actors, "defender");
            var history = new JObject
            {
                ["battleId"] = replay.battleId,
                ["seasonId"] = season,
                ["direction"] = "attack",
                ["updatedAt"] = updatedAt,
                ["opponentName"] = defender.name,
                ["outcome"] = receipt.Outcome,
                ["ratingBefore"] = receipt.RatingBefore,
                ["ratingDelta"] = receipt.RatingDelta,
                ["ratingAfter"] = receipt.RatingAfter,
            };
            var records = new JArray();
            // Only hit events belong to the hit log.
            foreach (var evt in replay.events.Where(e => e.type == "hit"))
            {
                int critTier = 0;
                // An empty status means an ordinary hit with tier 0; a null status fails the check
                // below and throws.
                if (evt.status != "")
                {
                    // The status must be exactly "critical:" plus one digit from 1 to 4, so
                    // "critical:3" gives tier 3 and "critical:5" or "critical:12" throws.
                    if (evt.status == null || evt.status.Length != 10
                        || !evt.status.StartsWith("critical:", StringComparison.Ordinal)
                        || evt.status[9] < '1' || evt.status[9] > '4')
                        throw new ArgumentException("Invalid local hit status.");
                    critTier = evt.status[9] - '0';
                }
                records.Add(new JObject
                {
                    ["timeMs"] = evt.timeMs,
                    ["source"] = evt.actorId,
                    ["target"] = evt.targetId,
                    ["skillId"] = evt.skillId,
                    ["damage"] = evt.value,
                    ["criticalTier"] = critTier,
                    ["hp"] = evt.hp,
                    ["mp"] = evt.mp,
                });
            }
            // The whole archive is stored as one page at offset 0 with no next offset; HitPage
            // later slices it into pages of 50.
            var hitLog = new JObject
            {
                ["schemaVersion"] = 1,
                ["projectId"] = ArenaEnvironment.ProjectId,
                ["mode"] = "dev-attack-hit-log",
                ["seasonId"] = season,
                ["battleId"] = replay.battleId,
                ["status"] = "OK",
                ["code"] = records.Count == 0 ? "NO_HITS" : "HIT_LOG_READY",
                ["outcome"] = receipt.Outcome,
                ["reason"] = replay.result.reason,
                ["durationMs"] = replay.durationMs,
                ["attackerName"] = attacker.name,
                ["defenderName"] = defender.name,
                ["attackerMaxHp"] = attacker.maxHp,
                ["defenderMaxHp"] = defender.maxHp,
                ["totalHits"] = records.Count,
                ["offset"] = 0,
                ["limit"] = 50,
                ["nextOffset"] = JValue.CreateNull(),
                ["records"] = records,
            };
            var pair = new JObject
            {
                ["source"] = "local",
                ["history"] = history, ["hitLog"] = hitLog,
            };
            // The freshly built record goes through the same checks as a stored one, so a record
            // that cannot be served is never returned.
            ValidateRecord(pair, uid, season);
            return pair;
        }

        public static JObject HistoryEnvelope(string season, IEnumerable<JObject> rows)
        {
            // Defensive: never alias caller-owned row objects into snapshot state.
            var records = new JArray(rows.Select(row => (JToken)row.DeepClone()));
            return new JObject
            {
                ["schemaVersion"] = 1,
                ["projectId"] = ArenaEnvironment.ProjectId,
                ["mode"] = "dev-attack-history",
                ["seasonId"] = season,
                ["status"] = "OK",
                ["code"] = records.Count == 0 ? "NO_HISTORY" : "HISTORY_READY",
                ["direction"] = "attack",
                ["limit"] = 20,
                ["latestOnly"] = true,
                ["records"] = records,
            };
        }

        public static JObject HistoryRow(ArenaBattleHistoryEntry row)
        {
            var wire = new JObject
            {
                ["battleId"] = row.BattleId,
                ["seasonId"] = row.SeasonId,
                ["direction"] = "attack",
                ["updatedAt"] = row.UpdatedAt,
                ["opponentName"] = row.OpponentName,
                ["outcome"] = row.Outcome,
                ["ratingBefore"] = row.RatingBefore,
                ["ratingDelta"] = row.RatingDelta,
                ["ratingAfter"] = row.RatingAfter,
            };
            // The guild name is written only when present, so rows without one carry no such
            // property.
            if (row.OpponentGuildName != null) wire["opponentGuildName"] = row.OpponentGuildName;
            return wire;
        }

        internal static bool ValidOpponentUid(string opponentUid, string ownerUid) =>
            !string.IsNullOrEmpty(opponentUid) && opponentUid != ownerUid && ValidUid(opponentUid);

        static bool ValidUid(string uid)
        {
            // Besides length and the three reserved names, only ASCII letters, digits, '_' and '-'
            // pass; an empty string passes here, which ValidOpponentUid rules out first.
            if (uid.Length > 128 || uid == "constructor" || uid == "prototype" || uid == "__proto__") return false;
            foreach (var ch in uid) if ((ch < 'A' || ch > 'Z') && (ch < 'a' || ch > 'z') && (ch < '0' || ch > '9')
                    && ch != '_' && ch != '-') return false;
            return true;
        }

        // Builds one hit-log page from a full record; never mutates full.
        public static ArenaBattleHitLogSnapshot HitPage(
            JObject full, string uid, int generation, string season, string battleId, int offset)
        {
            // Offsets must be multiples of 50 below 24000, matching the archive cap checked in
            // ValidateRecord.
            if (full == null || full["records"] as JArray is not JArray all
                || offset < 0 || offset >= 24000 || offset % 50 != 0)
                throw new ArgumentException("Local hit log unavailable.");
            // Every header property except records is deep-copied, so the page never shares tokens
            // with full.
            var expected = new JObject(full.Properties().Where(
                property => property.Name != "records").Select(
                property => new JProperty(property.Name, property.Value.DeepClone())));
            expected["offset"] = offset;
            expected["records"] = new JArray(all.Skip(offset).Take(50)
                .Select(row => row.DeepClone()));
            // With 120 records, offset 50 returns 50 rows and nextOffset 100, while offset 100
            // returns 20 rows and a null nextOffset.
            expected["nextOffset"] = offset + 50 < all.Count
                ? (JToken)(offset + 50) : JValue.CreateNull();
            return ArenaBattleHitLogSnapshot.Parse(expected, uid, generation, season, battleId, offset);
        }

        public static ArenaBattleHistorySnapshot Merge(ArenaBattleHistorySnapshot local, ArenaBattleHistorySnapshot legacy)
        {
            // Both snapshots must share season, project, requested uid and account generation,
            // otherwise the merge throws.
            if (local == null || legacy == null || local.SeasonId != legacy.SeasonId
                || local.ProjectId != legacy.ProjectId
                || local.RequestedUid != legacy.RequestedUid || local.RequestedAccountGeneration != legacy.RequestedAccountGeneration)
                throw new ArgumentException("History merge scope mismatch.");
            // Local rows come first and GroupBy keeps the first of each battle id, so a local row
            // wins over a legacy row for the same battle; ties in updatedAt sort by battle id.
            var merged = local.Records.Concat(legacy.Records)
                .GroupBy(row => row.BattleId, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderByDescending(row => row.UpdatedAt).ThenBy(row => row.BattleId, StringComparer.Ordinal).Take(20).ToArray();
            var envelope = HistoryEnvelope(local.SeasonId, merged.Select(HistoryRow));
            return ArenaBattleHistorySnapshot.Parse(
                envelope, local.RequestedUid, local.RequestedAccountGeneration)
                .WithLocalRecordings(new HashSet<string>(merged.Where(
                    row => row.IsLocalRecording).Select(row => row.BattleId),
                    StringComparer.Ordinal))
                .WithOpponentUids(merged.Where(row => row.OpponentUid != null)
                    .ToDictionary(row => row.BattleId, row => row.OpponentUid, StringComparer.Ordinal));
        }

        // Validates a {source, history, hitLog} record.
        internal static void ValidateRecord(JObject record, string uid, string season)
        {
            // A record must have exactly the three properties source, history and hitLog, with
            // source a string and history an object.
            if (record == null || record.Count != 3 || record["source"] == null
                || record["source"].Type != JTokenType.String
                || record["history"] as JObject is not JObject history
                || record["hitLog"] == null)
                throw new ArgumentException("Invalid local history record.");
            var source = (string)record["source"];
            if (source != "local" && source != "legacy")
                throw new ArgumentException("Invalid history provenance.");
            // The history row is checked by parsing it inside a one-row envelope with generation
            // 0.
            var row = ArenaBattleHistorySnapshot.Parse(HistoryEnvelope(season, new[] { history }), uid, 0).Records[0];
            // A JSON-null hit log is accepted for both local and legacy records.
            if (record["hitLog"].Type == JTokenType.Null) return;
            // Only local records carry a full hit archive; every page must
            // match the history row and keep hits in time order.
            if (source != "local" || record["hitLog"] is not JObject full
                || (full["records"] as JArray) is not JArray all || all.Count > 24000
                || (int?)full["totalHits"] != all.Count || (int?)full["offset"] != 0
                || full["nextOffset"] == null || full["nextOffset"].Type != JTokenType.Null)
                throw new ArgumentException("Invalid local hit archive.");
            // Starting at 0 rejects any negative hit time and requires times to stay in order
            // across page boundaries.
            int previous = 0;
            // The offset == 0 condition checks one page even for an empty archive, so the outcome
            // and opponent binding is always verified.
            for (int offset = 0; offset == 0 || offset < all.Count; offset += 50)
            {
                var page = HitPage(full, uid, 0, season, row.BattleId, offset);
                if (page.Outcome != row.Outcome || page.DefenderName != row.OpponentName)
                    throw new ArgumentException("Local result binding mismatch.");
                foreach (var item in page.Records)
                {
                    if (item.TimeMs < previous) throw new ArgumentException("Local hit order mismatch.");
                    previous = item.TimeMs;
                }
            }
        }
    }
}
