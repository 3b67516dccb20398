/*
 * Sends analytics events that let a player's saved skill and coin data be reconstructed and
 * checked against save attempts. A cached Context is tied to the signed-in uid and account data
 * generation, and carries an event sequence, the hash of the last acknowledged save and a flag for
 * the first full snapshot. CaptureSave projects the save tables into compact JSON, hashes it,
 * returns null when nothing changed since the last acknowledged save, and sends a baseline
 * snapshot once per context. The caller then passes the returned trace to SaveStage for each
 * stage. Stage events are logged only when a retry or a stage other than send or ack occurs.
 * RecoveryAuditSnapshot does the projection, hashing and splitting into event-sized chunks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

public static class RecoveryAudit
{
    /// <summary>
    /// One Context exists per uid and generation pair; when either changes, CaptureContext builds a
    /// new one, which resets Sequence, LastAcknowledgedHash and BaselineEmitted and draws a fresh
    /// SessionId.
    /// </summary>
    public sealed class Context
    {
        internal readonly string OwnerUid;
        internal readonly int Generation;
        internal readonly string SessionId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Pre-incremented in Emit only after validation passes, so the first event logged in a
        /// context carries audit_seq 1 and rejected calls leave no gap.
        /// </summary>
        internal long Sequence;
        /// <summary>
        /// Set only when an ack is reached for a save whose snapshot was sent; CaptureSave skips
        /// any save whose payload hash equals it.
        /// </summary>
        internal string LastAcknowledgedHash;
        /// <summary>
        /// Becomes true after the first complete snapshot in this context; while false, each
        /// CaptureSave tries again to send one.
        /// </summary>
        internal bool BaselineEmitted;

        internal Context(string ownerUid, int generation)
        {
            OwnerUid = ownerUid;
            Generation = generation;
        }
    }

    /// <summary>
    /// One save attempt; BatchId links its snapshot parts to its stage events, and Payload is kept
    /// so the snapshot can still be sent later if a stage turns out to matter.
    /// </summary>
    public sealed class SaveTrace
    {
        internal readonly Context Context;
        internal readonly string BatchId = Guid.NewGuid().ToString("N");
        internal readonly string SnapshotId;
        internal readonly string Path;
        internal readonly string Hash;
        internal readonly string Payload;
        internal bool SnapshotEmitted;
        /// <summary>
        /// Once set by a non-routine stage, it stays set, so every later stage of this trace is
        /// logged too, including a plain first-attempt ack.
        /// </summary>
        internal bool Interesting;

        internal SaveTrace(Context context, string snapshotId, string path, string hash, string payload)
        {
            Context = context;
            SnapshotId = snapshotId;
            Path = path;
            Hash = hash;
            Payload = payload;
        }
    }

    /// <summary>
    /// Shared by every call; CaptureContext compares against it and replaces it.
    /// </summary>
    static Context current;

    /// <summary>
    /// Returns null when either manager is missing, no user is signed in, or anything throws.
    /// Otherwise it reuses the cached context while uid and generation are unchanged, so its
    /// counters persist across calls.
    /// </summary>
    public static Context CaptureContext()
    {
        try
        {
            if (!Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseUserDataManager>.HasInstance) return null;
            string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
            if (string.IsNullOrEmpty(uid)) return null;
            int generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
            if (current == null || current.OwnerUid != uid || current.Generation != generation)
                current = new Context(uid, generation);
            return current;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the live context only when it still belongs to the given uid and generation, so save
    /// data captured for an earlier account or generation is dropped rather than logged under the
    /// current one.
    /// </summary>
    static Context CaptureOwner(string ownerUid, int generation)
    {
        Context context = CaptureContext();
        return context != null && context.OwnerUid == ownerUid && context.Generation == generation ? context : null;
    }

    /// <summary>
    /// Validates everything before touching the sequence, then appends the four audit fields. The
    /// limit of 21 caller parameters leaves room for those four, giving at most 25 per event. Keys
    /// longer than 40 characters, values longer than 100, null entries and duplicate or reserved
    /// keys make the whole event fail with false.
    /// </summary>
    public static bool Emit(Context context, string eventName, params FirebaseManager.LogParam[] parameters)
    {
        try
        {
            // Reference comparison with the live context rejects a context that belongs to an
            // earlier uid or generation, even if it is otherwise valid.
            if (context == null || context != CaptureContext() || parameters == null || parameters.Length > 21 ||
                !Singleton<FirebaseManager>.HasInstance || !Singleton<FirebaseManager>.Instance.IsAvailable ||
                !Singleton<GameManager>.HasInstance) return false;
            List<FirebaseManager.LogParam> values = new List<FirebaseManager.LogParam>(parameters);
            // The set starts with the reserved names and also collects each caller key, so a
            // failed Add catches both a reserved key and a key repeated in the call.
            HashSet<string> reserved = new HashSet<string> { "audit_session", "audit_seq", "audit_uid", "audit_schema" };
            foreach (FirebaseManager.LogParam p in parameters)
                if (p == null || string.IsNullOrEmpty(p.key) || p.key.Length > 40 || p.value == null || p.value.Length > 100 ||
                    !reserved.Add(p.key)) return false;
            values.Add(P("audit_session", context.SessionId));
            values.Add(P("audit_seq", (++context.Sequence).ToString(CultureInfo.InvariantCulture)));
            values.Add(P("audit_uid", context.OwnerUid));
            values.Add(P("audit_schema", "1"));
            // The analytics user id is switched to the owner before logging, so the event is
            // attributed to the account whose data it describes.
            if (Singleton<FirebaseManager>.Instance.AnalyticsUserId != context.OwnerUid)
                Singleton<FirebaseManager>.Instance.SetUserId(context.OwnerUid);
            Singleton<FirebaseManager>.Instance.LogEvent(eventName, values.ToArray());
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns null when the owner is not current, analytics is unavailable, the tables project to
    /// nothing, or the projection is unchanged since the last acknowledged save. In those cases
    /// later SaveStage calls do nothing.
    /// </summary>
    public static SaveTrace CaptureSave(
        string ownerUid,
        int generation,
        System.Collections.Generic.IDictionary<string, string> tableJson,
        string path)
    {
        try
        {
            Context context = CaptureOwner(ownerUid, generation);
            if (context == null || !Singleton<FirebaseManager>.HasInstance ||
                !Singleton<FirebaseManager>.Instance.IsAvailable || !Singleton<GameManager>.HasInstance)
                return null;
            string payload = RecoveryAuditSnapshot.Project(tableJson);
            if (payload == null) return null;
            string hash = RecoveryAuditSnapshot.Hash(payload);
            if (hash == context.LastAcknowledgedHash) return null;
            string snapshotId = Guid.NewGuid().ToString("N");
            SaveTrace trace = new SaveTrace(context, snapshotId, path, hash, payload);
            // If the baseline send fails partway, both flags stay false, so the next save retries
            // the baseline and SaveStage can still send this trace's snapshot.
            if (!context.BaselineEmitted)
                context.BaselineEmitted = trace.SnapshotEmitted = EmitSnapshot(context, payload, snapshotId, "save", trace.BatchId, hash);
            return trace;
        }
        catch { return null; }
    }

    /// <summary>
    /// A stage is routine while the trace is not yet interesting, the attempt is at most 1, and the
    /// stage is send or ack. For example, send with attempt 1 is routine, while send with attempt 2
    /// or any other stage name is not.
    /// </summary>
    static bool Routine(SaveTrace trace, string stage, int attempt)
    {
        return !trace.Interesting && attempt <= 1 && (stage == "send" || stage == "ack");
    }

    /// <summary>
    /// Does nothing for a null trace or one whose context is no longer current. Routine stages log
    /// nothing, but a routine ack still advances the acknowledged hash if the snapshot went out.
    /// </summary>
    public static void SaveStage(SaveTrace trace, string stage, int attempt)
    {
        if (trace == null) return;
        try
        {
            if (trace.Context != CaptureContext()) return;
            if (Routine(trace, stage, attempt))
            {
                // Routine events remain bounded; the acknowledged hash advances
                // only when this save's snapshot was sent.
                if (stage == "ack" && trace.SnapshotEmitted) trace.Context.LastAcknowledgedHash = trace.Hash;
                return;
            }
            // Any non-routine stage first ensures the full snapshot is sent, so the logged stage
            // can be matched to the exact data being saved.
            trace.Interesting = true;
            if (!trace.SnapshotEmitted)
                trace.SnapshotEmitted = EmitSnapshot(trace.Context, trace.Payload, trace.SnapshotId, "save", trace.BatchId, trace.Hash);
            bool stageEmitted = Emit(trace.Context, "recovery_save",
                P("batch_id", trace.BatchId), P("snapshot_id", trace.SnapshotId), P("path", trace.Path),
                P("stage", stage), P("attempt", attempt.ToString(CultureInfo.InvariantCulture)));
            // The acknowledged hash moves only when both this ack event and the snapshot were
            // logged; otherwise the next identical save is still captured.
            if (stage == "ack" && stageEmitted && trace.SnapshotEmitted)
                trace.Context.LastAcknowledgedHash = trace.Hash;
        }
        catch { }
    }

    /// <summary>
    /// Sends a snapshot with batch id none under the given source label. It does not update
    /// LastAcknowledgedHash or BaselineEmitted, and it sends even when the data is unchanged.
    /// </summary>
    public static void Checkpoint(string ownerUid, int generation,
        System.Collections.Generic.IDictionary<string, string> rawTables, string source)
    {
        try
        {
            Context context = CaptureOwner(ownerUid, generation);
            if (context == null) return;
            string payload = RecoveryAuditSnapshot.Project(rawTables);
            if (payload != null)
                EmitSnapshot(context, payload, Guid.NewGuid().ToString("N"), source, "none",
                    RecoveryAuditSnapshot.Hash(payload));
        }
        catch { }
    }

    /// <summary>
    /// Sends one recovery_snapshot event per part. Each event holds 6 metadata fields plus up to 15
    /// chunk fields, 21 in total, which is exactly Emit's limit. It stops at the first failed part
    /// and returns false; parts already sent stay sent.
    /// </summary>
    static bool EmitSnapshot(Context context, string payload, string snapshotId, string source, string batchId, string hash)
    {
        List<string[]> parts = RecoveryAuditSnapshot.Split(payload);
        for (int p = 0; p < parts.Count; p++)
        {
            List<FirebaseManager.LogParam> values = new List<FirebaseManager.LogParam>
            {
                P("snapshot_id", snapshotId), P("batch_id", batchId), P("source", source), P("sha256", hash),
                P("part", p.ToString(CultureInfo.InvariantCulture)), P("parts", parts.Count.ToString(CultureInfo.InvariantCulture))
            };
            for (int c = 0; c < parts[p].Length; c++)
                values.Add(P("c" + c.ToString("D2", CultureInfo.InvariantCulture), parts[p][c]));
            if (!Emit(context, "recovery_snapshot", values.ToArray())) return false;
        }
        return true;
    }

    static FirebaseManager.LogParam P(string key, string value)
    {
        return new FirebaseManager.LogParam(key, value);
    }
}

/// <summary>
/// Builds a reduced, validated JSON view of three save tables, hashes it, and cuts it into pieces
/// that fit analytics parameter limits.
/// </summary>
public static class RecoveryAuditSnapshot
{
    /// <summary>
    /// Raw table JSON above this length is treated as invalid before parsing.
    /// </summary>
    const int MaxTableCharacters = 262144;
    const int MaxSkillEntries = 512;
    /// <summary>
    /// A projection above this length is replaced by a fixed error object, which also keeps Split's
    /// limit from being exceeded.
    /// </summary>
    public const int MaxPayloadCharacters = 32768;
    /// <summary>
    /// 90 characters fits under Emit's 100-character value limit, and 15 chunks plus 6 snapshot
    /// fields equal Emit's 21-parameter limit.
    /// </summary>
    public const int ChunkCharacters = 90;
    public const int ChunksPerPart = 15;

    /// <summary>
    /// Only SkillData, CoinData and CoinUseData are read, and missing tables are skipped. A table
    /// that fails any check is kept as an audit_error marker, so the failure itself is recorded.
    /// The result is null when no table is present or the input is null.
    /// </summary>
    public static string Project(IDictionary<string, string> tables)
    {
        if (tables == null) return null;
        JObject root = new JObject();
        foreach (string key in new[] { "SkillData", "CoinData", "CoinUseData" })
        {
            string json;
            if (!tables.TryGetValue(key, out json)) continue;
            try
            {
                // Throwing here sends null or oversize input to the same catch that writes the
                // audit_error marker.
                if (json == null || json.Length > MaxTableCharacters) throw new FormatException();
                using (Newtonsoft.Json.JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(json)))
                {
                    // Nesting deeper than 16 makes the reader throw, and the table is then marked
                    // invalid.
                    reader.MaxDepth = 16;
                    // Disables date parsing, so date-like strings stay as strings.
                    reader.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
                    JObject o = JObject.Load(reader);
                    // Anything left after the first object, whether it reads as another token or
                    // fails to parse, marks the table invalid instead of silently ignoring it.
                    if (reader.Read()) throw new FormatException();
                    if (key == "SkillData")
                    {
                        JObject s = new JObject();
                        foreach (string name in new[] { "Id", "Level", "Limit", "Count" })
                        {
                            // A missing or explicit-null field is kept as null. A present field
                            // must be an array of at most 512 finite numbers; otherwise the whole
                            // SkillData table becomes an error marker.
                            if (o[name] == null || o[name].Type == JTokenType.Null) s[name] = JValue.CreateNull();
                            else
                            {
                                JArray array = o[name] as JArray;
                                if (array == null || array.Count > MaxSkillEntries) throw new FormatException();
                                JArray copied = new JArray();
                                foreach (JToken value in array) copied.Add(Numeric(value));
                                s[name] = copied;
                            }
                        }
                        root[key] = s;
                    }
                    else
                    {
                        // CoinData takes SkillMTL from hasCoin and CoinUseData takes it from
                        // useCoin. When that wrapper is absent, it is read from the table root. If
                        // the wrapper is present but is not an object, SkillMTL becomes null.
                        string name = (key == "CoinData") ? "hasCoin" : "useCoin";
                        JToken value = ((o[name] ?? o) as JObject)?["SkillMTL"];
                        // A non-numeric SkillMTL throws in Numeric and marks the whole table
                        // invalid.
                        root[key] = new JObject { ["SkillMTL"] = value == null ? JValue.CreateNull() : Numeric(value) };
                    }
                }
            }
            catch { root[key] = new JObject { ["audit_error"] = "invalid_or_oversize" }; }
        }
        if (root.Count == 0) return null;
        string payload = root.ToString(Newtonsoft.Json.Formatting.None);
        // The substitute object is far shorter than the limit, so a non-null result always passes
        // Split's length check.
        return payload.Length <= MaxPayloadCharacters ? payload : "{\"audit_error\":\"projection_oversize\"}";
    }

    /// <summary>
    /// Accepts only integer or float tokens whose value is neither NaN nor infinite, and returns a
    /// copy for the projection.
    /// </summary>
    static JToken Numeric(JToken token)
    {
        if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float) throw new FormatException();
        double value = token.Value<double>();
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new FormatException();
        return token.DeepClone();
    }

    /// <summary>
    /// Returns the SHA-256 of the payload's UTF-8 bytes as 64 lowercase hex characters, so
    /// identical projections give identical strings for the acknowledged-hash comparison.
    /// </summary>
    public static string Hash(string payload)
    {
        using (var hasher = System.Security.Cryptography.SHA256.Create())
        {
            byte[] bytes = hasher.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload));
            var result = new System.Text.StringBuilder(64);
            foreach (byte b in bytes) result.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return result.ToString();
        }
    }

    /// <summary>
    /// Cuts the payload into 90-character chunks and groups them 15 per part. For example, 2000
    /// characters give 23 chunks, 22 full plus one of 20, split into parts of 15 and 8. The 32768
    /// maximum gives 365 chunks in 25 parts. An empty payload gives no parts.
    /// </summary>
    public static List<string[]> Split(string payload)
    {
        if (payload == null || payload.Length > MaxPayloadCharacters) throw new ArgumentException("payload");
        List<string[]> parts = new List<string[]>();
        int offset = 0;
        while (offset < payload.Length)
        {
            List<string> chunks = new List<string>();
            while (chunks.Count < ChunksPerPart && offset < payload.Length)
            {
                int length = Math.Min(ChunkCharacters, payload.Length - offset);
                chunks.Add(payload.Substring(offset, length));
                offset += length;
            }
            parts.Add(chunks.ToArray());
        }
        return parts;
    }
}
