/*
 * Keeps the children of a user's server data root that were not loaded as local tables, so that a
 * rebuilt root can carry them next to the local tables. Capture copies those children into JSON
 * tokens once and binds the copy to an owner uid and a generation number. IsBoundTo lets callers
 * check that the snapshot still matches that uid and generation. BuildReplacementRoot then merges
 * the preserved entries with the local tables, and local entries take priority.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

public sealed class UserDataRootSnapshot
{
    /// <summary>
    /// Ordinal-keyed and filled only in Capture; no member changes it afterwards.
    /// </summary>
    private readonly Dictionary<string, JToken> preserved;

    public string OwnerUid { get; }
    public int Generation { get; }
    public int PreservedCount
    {
        get { return preserved.Count; }
    }

    public IEnumerable<string> PreservedKeys
    {
        get { return preserved.Keys; }
    }

    private UserDataRootSnapshot(string ownerUid, int generation, Dictionary<string, JToken> entries)
    {
        OwnerUid = ownerUid;
        Generation = generation;
        preserved = entries;
    }

    /// <summary>
    /// Requires a non-empty owner. A null serverChildren keeps nothing, and a null loadedTableNames
    /// excludes nothing. Children with empty keys, null values or names in loadedTableNames are
    /// skipped, and a repeated key keeps its last value.
    /// </summary>
    public static UserDataRootSnapshot Capture(
        string ownerUid,
        int generation,
        IEnumerable<KeyValuePair<string, object>> serverChildren,
        ICollection<string> loadedTableNames)
    {
        if (string.IsNullOrEmpty(ownerUid))
        {
            throw new ArgumentException("Owner UID is required.", "ownerUid");
        }

        Dictionary<string, JToken> entries =
            new Dictionary<string, JToken>(StringComparer.Ordinal);
        if (serverChildren != null)
        {
            foreach (KeyValuePair<string, object> child in serverChildren)
            {
                if (string.IsNullOrEmpty(child.Key))
                {
                    continue;
                }

                if (loadedTableNames != null && loadedTableNames.Contains(child.Key))
                {
                    continue;
                }

                if (child.Value == null)
                {
                    continue;
                }

                entries[child.Key] = ToToken(child.Value);
            }
        }

        return new UserDataRootSnapshot(ownerUid, generation, entries);
    }

    /// <summary>
    /// Both values must match, and the uid comparison is ordinal and case-sensitive. For example,
    /// the same uid with generation 4 against a snapshot taken at generation 3 returns false.
    /// </summary>
    public bool IsBoundTo(string ownerUid, int generation)
    {
        return generation == Generation &&
            string.Equals(ownerUid, OwnerUid, StringComparison.Ordinal);
    }

    /// <summary>
    /// A preserved key that also appears in localTables is skipped, and then every local entry is
    /// written. Preserved tokens are deep-cloned before conversion, so the returned root shares no
    /// tokens with the snapshot.
    /// </summary>
    public Dictionary<string, object> BuildReplacementRoot(
        IDictionary<string, object> localTables)
    {
        Dictionary<string, object> root =
            new Dictionary<string, object>(StringComparer.Ordinal);

        foreach (KeyValuePair<string, JToken> item in preserved)
        {
            if (localTables != null && localTables.ContainsKey(item.Key))
            {
                continue;
            }

            root[item.Key] = JsonHelper.ToObject(item.Value.DeepClone());
        }

        if (localTables != null)
        {
            foreach (KeyValuePair<string, object> item in localTables)
            {
                root[item.Key] = item.Value;
            }
        }

        return root;
    }

    /// <summary>
    /// Strings are checked before IEnumerable so they stay strings instead of becoming arrays of
    /// characters. Dictionaries are checked before IEnumerable so they become objects with
    /// stringified keys. Numeric types not in the list, such as decimal, throw
    /// NotSupportedException.
    /// </summary>
    private static JToken ToToken(object value)
    {
        if (value == null)
        {
            return JValue.CreateNull();
        }

        JToken token = value as JToken;
        if (token != null)
        {
            return token.DeepClone();
        }

        string text = value as string;
        if (text != null)
        {
            return new JValue(text);
        }

        IDictionary dictionary = value as IDictionary;
        if (dictionary != null)
        {
            JObject obj = new JObject();
            foreach (DictionaryEntry entry in dictionary)
            {
                obj[Convert.ToString(entry.Key)] = ToToken(entry.Value);
            }

            return obj;
        }

        IEnumerable enumerable = value as IEnumerable;
        if (enumerable != null)
        {
            JArray array = new JArray();
            foreach (object item in enumerable)
            {
                array.Add(ToToken(item));
            }

            return array;
        }

        if (value is bool || value is int || value is long || value is double ||
            value is float || value is short || value is byte || value is uint ||
            value is ulong)
        {
            return new JValue(value);
        }

        throw new NotSupportedException(
            "Unsupported RTDB value type: " + value.GetType().Name);
    }
}
