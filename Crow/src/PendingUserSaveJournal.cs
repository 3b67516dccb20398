/*
 * Stores pending per-row save data for one signed-in owner as JSON, under a storage key derived
 * from a hash of the owner ID. Serialize wraps a table map in a versioned envelope bound to the
 * owner, and TryDeserialize accepts it back only for the same owner and version. Merge and
 * Acknowledge return new maps, one combining newer rows and one dropping confirmed ones. An older
 * bare-map format can still be read.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

/// <summary>
/// Durable row-level journal.
/// </summary>
public static class PendingUserSaveJournal
{
    public const int CurrentVersion = 2;
    const string KeyPrefix = "PENDING_SAVE_V2_";
    /// <summary>
    /// Guards the one-entry cache below, which holds only the most recent owner ID and its key, so
    /// switching owners recomputes the hash.
    /// </summary>
    static readonly object PrefsKeyCacheLock = new object();
    static string cachedOwnerUid;
    static string cachedPrefsKey;

    [Serializable]
    public sealed class Envelope
    {
        public string ownerUid;
        public int version = CurrentVersion;
        public Dictionary<string, string> tables = new Dictionary<string, string>();
    }

    public static string GetPrefsKey(string ownerUid)
    {
        if (string.IsNullOrEmpty(ownerUid))
            return string.Empty;

        lock (PrefsKeyCacheLock)
        {
            if (string.Equals(cachedOwnerUid, ownerUid, StringComparison.Ordinal))
                return cachedPrefsKey;

            // The key is the prefix plus the lowercase hex SHA-256 of the UTF-8 owner ID, 64 hex
            // characters. The raw ID never appears in the key, and the same ID always maps to the
            // same key.
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(ownerUid));
                var builder = new StringBuilder(KeyPrefix, KeyPrefix.Length + hash.Length * 2);
                foreach (var b in hash)
                    builder.Append(b.ToString("x2"));

                cachedOwnerUid = ownerUid;
                cachedPrefsKey = builder.ToString();
                return cachedPrefsKey;
            }
        }
    }

    public static string GetQuarantinePrefsKey(string ownerUid)
    {
        var active = GetPrefsKey(ownerUid);
        return string.IsNullOrEmpty(active) ? string.Empty : active + "_QUARANTINE";
    }

    public static string Serialize(string ownerUid, Dictionary<string, string> tables)
    {
        if (string.IsNullOrEmpty(ownerUid))
            throw new ArgumentException("Owner UID is required.", "ownerUid");
        // Copy turns a null map into an empty one, so the envelope always has a tables object.
        return JsonConvert.SerializeObject(new Envelope { ownerUid = ownerUid, tables = Copy(tables) });
    }

    public static bool TryDeserialize(string rawJson, string expectedUid, out Dictionary<string, string> tables)
    {
        tables = null;
        if (string.IsNullOrEmpty(rawJson) || string.IsNullOrEmpty(expectedUid))
            return false;

        try
        {
            var envelope = JsonConvert.DeserializeObject<Envelope>(rawJson);
            // Any version other than 2, an owner ID that differs even by case, or an empty table
            // map is rejected; malformed JSON lands in the catch and also returns false.
            if (envelope == null || envelope.version != CurrentVersion)
                return false;
            if (!string.Equals(envelope.ownerUid, expectedUid, StringComparison.Ordinal))
                return false;
            if (envelope.tables == null || envelope.tables.Count == 0)
                return false;

            tables = Copy(envelope.tables);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryDeserializeLegacy(string rawJson, out Dictionary<string, string> tables)
    {
        tables = null;
        if (string.IsNullOrEmpty(rawJson))
            return false;
        try
        {
            // The legacy format is a bare JSON object of string to string with no owner or
            // version, so any non-empty map of that shape is accepted.
            var legacy = JsonConvert.DeserializeObject<Dictionary<string, string>>(rawJson);
            if (legacy == null || legacy.Count == 0)
                return false;
            tables = Copy(legacy);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Legacy journal keys predate owner binding. They are adopted only when the
    /// owner is known and the caller is not explicitly signed out.
    /// </summary>
    public static bool CanMigrateLegacy(string ownerUid, bool isExplicitlySignedOut, string rawJson, out Dictionary<string, string> tables)
    {
        tables = null;
        if (isExplicitlySignedOut || string.IsNullOrEmpty(ownerUid))
            return false;
        return TryDeserializeLegacy(rawJson, out tables);
    }

    public static Dictionary<string, string> Merge(
        Dictionary<string, string> current,
        Dictionary<string, string> latest)
    {
        // Works on a copy, so neither input is changed. For a key in both, latest wins: current
        // {a:1,b:1} and latest {b:2} give {a:1,b:2}.
        var result = Copy(current);
        if (latest == null)
            return result;
        foreach (var pair in latest)
            result[pair.Key] = pair.Value;
        return result;
    }

    /// <summary>
    /// Removes only rows whose revision remains exactly what was acknowledged.
    /// A quit/login snapshot saved during an in-flight write therefore survives.
    /// </summary>
    public static Dictionary<string, string> Acknowledge(
        Dictionary<string, string> current,
        Dictionary<string, string> acknowledged)
    {
        var result = Copy(current);
        if (acknowledged == null)
            return result;
        foreach (var pair in acknowledged)
        {
            string currentRevision;
            // Example: current {a:r2,b:r1} with acknowledged {a:r1,b:r1} leaves {a:r2}, because
            // row a changed after the acknowledged write.
            if (result.TryGetValue(pair.Key, out currentRevision) &&
                string.Equals(currentRevision, pair.Value, StringComparison.Ordinal))
            {
                result.Remove(pair.Key);
            }
        }
        return result;
    }

    static Dictionary<string, string> Copy(Dictionary<string, string> source)
    {
        return source != null ? new Dictionary<string, string>(source) : new Dictionary<string, string>();
    }
}
