/*
 * Tracks, per user ID in PlayerPrefs, which notice IDs have been seen, kept as one newline-joined
 * string. HasUnseen seeds the set the first time it checks a user, and MarkSeen adds an ID while
 * pruning IDs that are no longer in the active list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class NoticeSeenStore
{
    const string KeyPrefix = "NOTICE_SEEN_";
    const char Separator = '\n';

    public static bool HasUnseen(string uid, List<FirebaseNoticeManager.NoticeItem> active)
    {
        if (string.IsNullOrEmpty(uid) || active == null)
            return false;

        var key = KeyPrefix + uid;
        if (!PlayerPrefs.HasKey(key))
        {
            // The first check for a user records every current notice as seen and reports nothing
            // new, so only notices that arrive later count as unseen.
            Save(key, ActiveIds(active, null));
            return false;
        }

        var seen = Load(key);
        for (var i = 0; i < active.Count; i++)
        {
            var id = active[i]?.noticeId;
            if (!string.IsNullOrEmpty(id) && !seen.Contains(id))
                return true;
        }
        return false;
    }

    public static void MarkSeen(string uid, string noticeId, List<FirebaseNoticeManager.NoticeItem> active)
    {
        if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(noticeId))
            return;

        var key = KeyPrefix + uid;
        var seen = Load(key);
        seen.Add(noticeId);
        if (active != null)
        {
            var ids = ActiveIds(active, null);
            ids.Add(noticeId);
            // Keeps only IDs still active plus the one just marked, so the stored set does not
            // grow with expired notices: seen {a,b}, active [b,c], mark c gives {b,c}.
            seen.IntersectWith(ids);
        }
        Save(key, seen);
    }

    static HashSet<string> ActiveIds(List<FirebaseNoticeManager.NoticeItem> active, HashSet<string> into)
    {
        var ids = into ?? new HashSet<string>();
        for (var i = 0; i < active.Count; i++)
        {
            var id = active[i]?.noticeId;
            if (!string.IsNullOrEmpty(id))
                ids.Add(id);
        }
        return ids;
    }

    static HashSet<string> Load(string key)
    {
        var ids = new HashSet<string>();
        var raw = PlayerPrefs.GetString(key, string.Empty);
        if (string.IsNullOrEmpty(raw))
            return ids;
        // Empty pieces are dropped, so an empty stored string or stray separators load as no IDs.
        foreach (var piece in raw.Split(Separator, StringSplitOptions.None))
            if (!string.IsNullOrEmpty(piece))
                ids.Add(piece);
        return ids;
    }

    static void Save(string key, HashSet<string> ids)
    {
        PlayerPrefs.SetString(key, string.Join(Separator.ToString(), ids));
    }
}
