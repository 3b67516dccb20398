/*
 * Keeps one player's Arena battle history for the current season in a JSON file on disk, plus a
 * small side file that maps battle ids to opponent uids. A scope checks the project, database URL,
 * uid and season, and hashes the first three into an owner key that names both files. The
 * repository runs all file work under one static lock. It reads through a cache keyed on path,
 * length and write time, and treats any file that fails its strict shape checks as empty. Writes
 * go to a temp file that then replaces the target. Captures and legacy imports keep at most 20
 * rows, newest first, and every history write prunes opponent entries for rows that were dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    public sealed class ArenaLocalHistoryScope
    {
        public string ProjectId { get; }
        public string DatabaseUrl { get; }
        public string Uid { get; }
        public string SeasonId { get; }
        public string OwnerKey { get; }

        /// <summary>
        /// Rejects any project or database other than ArenaEnvironment's (trailing slashes
        /// ignored), uids outside 1–128 letters, digits, '_' or '-', three reserved property names,
        /// and malformed seasons.
        /// </summary>
        public ArenaLocalHistoryScope(string projectId, string databaseUrl, string uid, string seasonId)
        {
            if (projectId != ArenaEnvironment.ProjectId
                || databaseUrl?.TrimEnd('/') != ArenaEnvironment.DatabaseUrl.TrimEnd('/')
                || uid == null || !Regex.IsMatch(uid, @"\A[A-Za-z0-9_-]{1,128}\z", RegexOptions.CultureInvariant)
                || uid == "constructor" || uid == "prototype" || uid == "__proto__"
                || !ValidSeason(seasonId)) throw new ArgumentException("Invalid local history scope.");
            ProjectId = projectId; DatabaseUrl = databaseUrl.TrimEnd('/'); Uid = uid; SeasonId = seasonId;
            // OwnerKey is the 64-character lowercase hex SHA-256 of project, URL and uid joined by
            // NUL. The season is left out, so one file per owner spans seasons and Read/ForScope
            // must sort out season mismatches.
            using (SHA256 hash = SHA256.Create())
                OwnerKey = string.Concat(hash.ComputeHash(Encoding.UTF8.GetBytes(
                    ProjectId + "\0" + DatabaseUrl + "\0" + Uid)).Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Requires the exact 10-character yyyy-MM-dd form and a real calendar day, so a day that
        /// does not exist in its month fails. The fixed width also makes ordinal string comparison
        /// of seasons follow date order.
        /// </summary>
        internal static bool ValidSeason(string season) =>
            season != null && season.Length == 10
            && DateTime.TryParseExact(season, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _);
    }

    public sealed class ArenaLocalHistoryRepository
    {
        /// <summary>
        /// Upper bound for the constructor's byteLimit; the history file is never read or written
        /// above the chosen limit.
        /// </summary>
        public const int MaximumBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Opponent files larger than this are ignored by ReadOpponents.
        /// </summary>
        const int MaximumOpponentsBytes = 64 * 1024;
        /// <summary>
        /// Static, so every repository instance in the process shares one lock, while the cache
        /// fields below stay per instance.
        /// </summary>
        static readonly object FileGate = new object();
        /// <summary>
        /// throwOnInvalid is true, so invalid UTF-8 throws; Read and ReadOpponents catch that and
        /// fall back to empty data.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        readonly string root;
        readonly int byteLimit;
        /// <summary>
        /// Cache of the last document read or written. It is reused only while the file's path,
        /// length and last-write ticks all still match.
        /// </summary>
        string cachedPath;
        long cachedLength;
        long cachedWriteTicks;
        JObject cachedDocument;

        public ArenaLocalHistoryRepository(string root, int byteLimit = MaximumBytes)
        {
            // byteLimit must lie in 4096..MaximumBytes.
            if (string.IsNullOrWhiteSpace(root) || byteLimit < 4096 || byteLimit > MaximumBytes)
                throw new ArgumentException("Invalid local history storage.");
            this.root = root;
            this.byteLimit = byteLimit;
        }

        public string PathFor(ArenaLocalHistoryScope scope) =>
            Path.Combine(root, scope.OwnerKey + ".json");
        public string OpponentsPathFor(ArenaLocalHistoryScope scope) =>
            Path.Combine(root, scope.OwnerKey + ".opponents.json");

        public void DeleteOwner(ArenaLocalHistoryScope scope)
        {
            lock (FileGate)
            {
                string path = PathFor(scope);
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
                string opponents = OpponentsPathFor(scope);
                if (File.Exists(opponents)) File.Delete(opponents);
                if (File.Exists(opponents + ".tmp")) File.Delete(opponents + ".tmp");
                // Only drops the cache when it belongs to this owner; Read would also notice the
                // missing file on its own.
                if (cachedPath == path) cachedDocument = null;
            }
        }

        public ArenaBattleHistorySnapshot ReadHistory(ArenaLocalHistoryScope scope, int generation, out bool legacyImported)
        {
            lock (FileGate)
            {
                JObject document = Read(scope);
                // The flag says whether ImportLegacy already ran for this stored document.
                legacyImported = (bool)document["legacyImported"];
                var rows = ((JArray)document["records"]).Cast<JObject>().ToArray();
                // Battle ids of rows captured locally, which the snapshot uses to tell recordings
                // that carry their own hit log.
                var recordings = new HashSet<string>(rows.Where(row => (string)row["source"] == "local")
                    .Select(row => (string)row["history"]["battleId"]), StringComparer.Ordinal);
                return ArenaBattleHistorySnapshot.Parse(
                    ArenaLocalHistoryProjector.HistoryEnvelope(scope.SeasonId, rows.Select(row => (JObject)row["history"])),
                    scope.Uid, generation).WithLocalRecordings(recordings).WithOpponentUids(ReadOpponents(scope));
            }
        }

        public bool IsLocalRecording(ArenaLocalHistoryScope scope, string battleId)
        {
            // False both when no row matches and when the matching row came from a legacy import.
            lock (FileGate) return (string)Find(Read(scope), battleId)?["source"] == "local";
        }

        public ArenaBattleHitLogSnapshot ReadHitLog(ArenaLocalHistoryScope scope, int generation,
            string battleId, int offset)
        {
            lock (FileGate)
            {
                JObject row = Find(Read(scope), battleId);
                // Legacy rows store a null hitLog, and Write may null a local row's hitLog to fit
                // the byte limit; both cases throw here.
                if ((string)row?["source"] != "local" || !(row["hitLog"] is JObject document))
                    throw new ArgumentException("Local hit log unavailable.");
                var snapshot = ArenaLocalHistoryProjector.HitPage(document, scope.Uid, generation,
                    scope.SeasonId, battleId, offset);
                string opponentUid;
                // Adds the defender uid only when the opponents file still has an entry for this
                // battle.
                return ReadOpponents(scope).TryGetValue(battleId, out opponentUid)
                    ? snapshot.WithDefenderUid(opponentUid) : snapshot;
            }
        }

        public void Capture(ArenaLocalHistoryScope scope, JObject record, string opponentUid = null)
        {
            // Validation runs before taking the lock, so a bad record never touches the file.
            ArenaLocalHistoryProjector.ValidateRecord(record, scope.Uid, scope.SeasonId);
            if ((string)record["source"] != "local") throw new ArgumentException("Expected a local recording.");
            lock (FileGate)
            {
                // writing=true returns a private clone, so a failed write cannot corrupt the
                // cached document. It also throws if a newer season is already stored.
                JObject document = Read(scope, true);
                JObject existing = Find(document, (string)record["history"]["battleId"]);
                // Capturing the same local battle twice is a no-op; a legacy row with the same
                // battle id is replaced by the local one.
                if ((string)existing?["source"] == "local") return;
                var rows = ((JArray)document["records"]).Cast<JObject>().Where(row => row != existing).ToList();
                rows.Add((JObject)record.DeepClone());
                // The new row can itself be trimmed if 20 other rows have a later updatedAt.
                InstallRows(document, rows);
                Write(scope, document);
                // The opponent is stored only after the history is on disk, and any failure there
                // is swallowed.
                if (ArenaLocalHistoryProjector.ValidOpponentUid(opponentUid, scope.Uid))
                    try { RememberOpponent(scope, document, (string)record["history"]["battleId"], opponentUid); }
                    catch (Exception) { /* History is already durable; attribution is best-effort. */ }
            }
        }

        /// <summary>
        /// Returns an empty map on a missing, oversized, unparsable or mismatched file. At most 20
        /// valid entries are kept, and non-string values are skipped.
        /// </summary>
        Dictionary<string, string> ReadOpponents(ArenaLocalHistoryScope scope)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                string path = OpponentsPathFor(scope);
                if (!File.Exists(path) || new FileInfo(path).Length > MaximumOpponentsBytes) return result;
                JObject document = JObject.Parse(Utf8.GetString(File.ReadAllBytes(path)));
                if ((int?)document["schemaVersion"] != 1 || (string)document["uid"] != scope.Uid
                    || (string)document["seasonId"] != scope.SeasonId
                    || !(document["opponents"] is JObject opponents)) return result;
                foreach (var pair in opponents)
                {
                    string uid = pair.Value?.Type == JTokenType.String ? (string)pair.Value : null;
                    if (ArenaLocalHistoryProjector.ValidOpponentUid(uid, scope.Uid) && result.Count < 20)
                        result[pair.Key] = uid;
                }
            }
            catch (Exception) { result.Clear(); }
            return result;
        }

        void RememberOpponent(ArenaLocalHistoryScope scope, JObject document, string battleId, string opponentUid)
        {
            // Battle ids still present after InstallRows' 20-row trim; opponent entries for any
            // other battle are discarded.
            var recordedBattleIds = new HashSet<string>(((JArray)document["records"]).OfType<JObject>()
                .Select(row => (string)row["history"]["battleId"]), StringComparer.Ordinal);
            var current = ReadOpponents(scope);
            var next = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in current)
                if (recordedBattleIds.Contains(pair.Key)) next[pair.Key] = pair.Value;
            // If the captured battle was trimmed away, its opponent is not stored.
            if (recordedBattleIds.Contains(battleId)) next[battleId] = opponentUid;
            WriteOpponents(scope, next);
        }

        void WriteOpponents(ArenaLocalHistoryScope scope, IReadOnlyDictionary<string, string> opponents)
        {
            string path = OpponentsPathFor(scope), temp = path + ".tmp";
            // An empty map deletes the file instead of writing an empty object, which
            // PruneOpponents relies on to clear stale entries.
            if (opponents.Count == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            var rows = new JObject();
            foreach (var pair in opponents) rows[pair.Key] = pair.Value;
            var document = new JObject { ["schemaVersion"] = 1, ["uid"] = scope.Uid,
                                         ["seasonId"] = scope.SeasonId, ["opponents"] = rows };
            byte[] bytes = Utf8.GetBytes(document.ToString(Formatting.None));
            Directory.CreateDirectory(root);
            try
            {
                File.WriteAllBytes(temp, bytes);
                // File.Replace needs an existing target, so a first write moves the temp file into
                // place; the finally removes any temp left by a failure.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>Imports the previously supported owner cache once. It never overwrites local rows.</summary>
        public void ImportLegacy(ArenaLocalHistoryScope scope, ArenaBattleHistorySnapshot snapshot)
        {
            // The snapshot must match this uid, season and project and hold only server rows;
            // local recordings in it are refused.
            if (snapshot == null || snapshot.RequestedUid != scope.Uid || snapshot.SeasonId != scope.SeasonId
                || snapshot.ProjectId != scope.ProjectId
                || snapshot.Records.Any(row => row.IsLocalRecording))
                throw new ArgumentException("Legacy history scope mismatch.");
            lock (FileGate)
            {
                JObject document = Read(scope, true);
                // Makes the import one-shot. The flag is set even when the snapshot adds no rows.
                if ((bool)document["legacyImported"]) return;
                var rows = ((JArray)document["records"]).Cast<JObject>().ToList();
                var existing = new HashSet<string>(rows.Select(row => (string)row["history"]["battleId"]), StringComparer.Ordinal);
                // HashSet.Add returns false for ids already stored or repeated in the snapshot, so
                // existing rows, local ones included, always win.
                foreach (var record in snapshot.Records)
                    if (existing.Add(record.BattleId))
                        rows.Add(new JObject {
                            ["source"] = "legacy",
                            ["history"] = ArenaLocalHistoryProjector.HistoryRow(record),
                            ["hitLog"] = JValue.CreateNull()
                        });
                document["legacyImported"] = true;
                InstallRows(document, rows);
                Write(scope, document);
            }
        }

        /// <summary>
        /// Sorts by history.updatedAt descending, breaks ties by battleId in ordinal order, and
        /// keeps the first 20. With 21 rows, the one with the smallest updatedAt is dropped; on
        /// equal times, the larger battleId goes first.
        /// </summary>
        static void InstallRows(JObject document, IEnumerable<JObject> rows) =>
            document["records"] = new JArray(rows.OrderByDescending(row => (long)row["history"]["updatedAt"])
                .ThenBy(row => (string)row["history"]["battleId"], StringComparer.Ordinal).Take(20));

        /// <summary>
        /// Returns the first row whose history.battleId matches, or null when none does.
        /// </summary>
        static JObject Find(JObject document, string battleId) =>
            ((JArray)document["records"]).OfType<JObject>().FirstOrDefault(row => (string)row["history"]["battleId"] == battleId);

        /// <summary>
        /// Exactly seven properties, which Read's document.Count != 7 check expects.
        /// </summary>
        static JObject Empty(ArenaLocalHistoryScope scope) => new JObject {
            ["schemaVersion"] = 1, ["projectId"] = scope.ProjectId, ["databaseUrl"] = scope.DatabaseUrl,
            ["uid"] = scope.Uid, ["seasonId"] = scope.SeasonId, ["legacyImported"] = false,
            ["records"] = new JArray()
        };

        /// <summary>
        /// Returns the stored document for this scope, or a fresh empty one for any missing,
        /// oversized, malformed or foreign file. Callers must hold FileGate.
        /// </summary>
        JObject Read(ArenaLocalHistoryScope scope, bool writing = false)
        {
            JObject document;
            try
            {
                string path = PathFor(scope);
                if (!File.Exists(path))
                {
                    if (cachedPath == path) cachedDocument = null;
                    return Empty(scope);
                }
                var info = new FileInfo(path);
                // Cache hit: the file looks unchanged, so parsing and validation are skipped.
                if (cachedPath == path && cachedDocument != null && info.Length == cachedLength
                    && info.LastWriteTimeUtc.Ticks == cachedWriteTicks)
                    return ForScope(scope, cachedDocument, writing);
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length > byteLimit) return Empty(scope);
                    byte[] bytes = new byte[stream.Length];
                    int offset = 0;
                    // Read may return fewer bytes than asked, so it loops until the buffer is
                    // full; a zero count means the file shrank.
                    while (offset < bytes.Length)
                    {
                        int count = stream.Read(bytes, offset, bytes.Length - offset);
                        if (count == 0) throw new IOException("Truncated history.");
                        offset += count;
                    }
                    // A byte left after the stated length means the file grew during the read, so
                    // its contents are not trusted.
                    if (stream.ReadByte() != -1) return Empty(scope);
                    // DateParseHandling.None keeps date-like text as strings, so the
                    // JTokenType.String checks below still hold; MaxDepth limits nesting.
                    using (var reader = new JsonTextReader(new StringReader(Utf8.GetString(bytes)))
                        { MaxDepth = 24, DateParseHandling = DateParseHandling.None })
                    {
                        document = JObject.Load(reader, new Newtonsoft.Json.Linq.JsonLoadSettings
                            { DuplicatePropertyNameHandling = Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error });
                        // Any token after the root object makes the file invalid.
                        if (reader.Read()) return Empty(scope);
                    }
                }
                // The stored season only needs to be well formed here; ForScope compares it with
                // the scope's season.
                if (document.Count != 7 || document["schemaVersion"]?.Type != JTokenType.Integer
                    || (int)document["schemaVersion"] != 1 || document["projectId"]?.Type != JTokenType.String
                    || (string)document["projectId"] != scope.ProjectId
                    || document["databaseUrl"]?.Type != JTokenType.String
                    || (string)document["databaseUrl"] != scope.DatabaseUrl
                    || document["uid"]?.Type != JTokenType.String || (string)document["uid"] != scope.Uid
                    || document["seasonId"]?.Type != JTokenType.String
                    || !ArenaLocalHistoryScope.ValidSeason((string)document["seasonId"])
                    || document["legacyImported"]?.Type != JTokenType.Boolean
                    || !(document["records"] is JArray rows) || rows.Count > 20) return Empty(scope);
                string season = (string)document["seasonId"];
                // Each row is checked against the stored season. Any exception from this or the
                // parse below is caught and yields an empty document.
                foreach (JToken item in rows) ArenaLocalHistoryProjector.ValidateRecord(item as JObject, scope.Uid, season);
                // Parsing the full envelope proves the rows form a valid snapshot; the result is
                // discarded.
                ArenaBattleHistorySnapshot.Parse(ArenaLocalHistoryProjector.HistoryEnvelope(season, rows.Select(row => (JObject)row["history"])), scope.Uid, 0);
                // The document is cached before the season check, so the cache may hold another
                // season's data and ForScope still filters it.
                cachedPath = path; cachedLength = info.Length; cachedWriteTicks = info.LastWriteTimeUtc.Ticks; cachedDocument = document;
            }
            catch (InvalidOperationException) when (writing) { throw; }
            catch (Exception) { return Empty(scope); }
            return ForScope(scope, document, writing);
        }

        static JObject ForScope(ArenaLocalHistoryScope scope, JObject document, bool writing)
        {
            string season = (string)document["seasonId"];
            // Readers share the cached instance and must not mutate it; writers get a deep clone.
            if (season == scope.SeasonId) return writing ? (JObject)document.DeepClone() : document;
            // An older stored season yields an empty document, so the next write replaces it; a
            // newer one blocks writers and reads as empty.
            if (writing && string.CompareOrdinal(season, scope.SeasonId) > 0)
                throw new InvalidOperationException("A newer Arena season is already stored.");
            return Empty(scope);
        }

        void Write(ArenaLocalHistoryScope scope, JObject document)
        {
            // The rows are live references into document, so nulling a hitLog below changes the
            // serialized output.
            var rows = ((JArray)document["records"]).Cast<JObject>().ToArray();
            byte[] bytes = Utf8.GetBytes(document.ToString(Formatting.None));
            // Evict oldest first while never removing the summary/import state that proves import idempotency.
            for (int index = rows.Length - 1; bytes.Length > byteLimit && index >= 0; index--)
            {
                // Rows are in newest-first order, so walking from the end drops the oldest hit
                // logs first, re-serializing each time until the size fits.
                rows[index]["hitLog"] = JValue.CreateNull();
                bytes = Utf8.GetBytes(document.ToString(Formatting.None));
            }
            // Throws before touching disk when even summaries alone exceed the limit.
            if (bytes.Length > byteLimit) throw new IOException("Local history summaries exceed storage limit.");
            Directory.CreateDirectory(root);
            string path = PathFor(scope), temp = path + ".tmp";
            try
            {
                // Flush(true) forces the bytes to disk before the temp file replaces the live
                // file.
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                var info = new FileInfo(path);
                // The written document, a writer's clone, becomes the new cache entry, matched to
                // the replaced file's length and time.
                cachedPath = path; cachedLength = info.Length; cachedWriteTicks = info.LastWriteTimeUtc.Ticks; cachedDocument = document;
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            // Runs after the history is on disk; pruning failures are ignored.
            try { PruneOpponents(scope, document); } catch (Exception) { /* Optional attribution cache. */ }
        }

        /// <summary>
        /// Rewrites the opponents file with only entries whose battle is still recorded. The file
        /// is deleted when none remain, including when it was unreadable, since ReadOpponents then
        /// returns an empty map.
        /// </summary>
        void PruneOpponents(ArenaLocalHistoryScope scope, JObject document)
        {
            if (!File.Exists(OpponentsPathFor(scope))) return;
            var recorded = new HashSet<string>(((JArray)document["records"]).OfType<JObject>()
                .Select(row => (string)row["history"]["battleId"]), StringComparer.Ordinal);
            var current = ReadOpponents(scope);
            // Nothing to prune when every current entry still has a recorded battle.
            if (current.Count > 0 && current.Keys.All(recorded.Contains)) return;
            var next = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in current)
                if (recorded.Contains(pair.Key)) next[pair.Key] = pair.Value;
            WriteOpponents(scope, next);
        }
    }
}
