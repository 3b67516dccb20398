/*
 * Checks two Realtime Database nodes before entry, serverStatus and then version, each with a
 * five-second wait on realtimeSinceStartup. A timed-out or failed read continues to onOnline, so
 * an unreachable server does not hold up entry; only an explicit isOnline of false leads to
 * onMaintenance, and only a newer latest version leads to onForceUpdate. Parsed values are also
 * kept in public properties for later readers. Each check that runs to its end invokes exactly one
 * of the three callbacks.
 */
using System;
using System.Collections;
using Firebase.Database;
using UnityEngine;

public class FirebaseServerStatusManager : Singleton<FirebaseServerStatusManager>
{
    private const float RequestTimeoutSeconds = 5f;
    private DatabaseReference dbRef;

    // Parsed from serverStatus.
    public bool IsOnline { get; private set; } = true;
    public string MaintenanceTitle { get; private set; } = string.Empty;
    public string MaintenanceMsg { get; private set; } = string.Empty;
    /// <summary>
    /// 0 when serverStatus lacks the field.
    /// </summary>
    public long MaintenanceStartUtcMs { get; private set; }
    public long MaintenanceEndUtcMs { get; private set; }

    // Parsed from version.
    public string LatestVersion { get; private set; } = string.Empty;
    public bool ForceUpdate { get; private set; }

    protected override void Awake()
    {
        base.Awake();
    }

    public void Initialize()
    {
        dbRef = FirebaseDatabase.DefaultInstance.RootReference;
    }

    public void CheckServerStatus(
        UnityEngine.Events.UnityAction onOnline,
        UnityEngine.Events.UnityAction<string, string> onMaintenance,
        UnityEngine.Events.UnityAction<string, bool> onForceUpdate)
    {
        // Initialization is lazy, so callers need not call Initialize first.
        if (dbRef == null) Initialize();
        StartCoroutine(CheckCoroutine(onOnline, onMaintenance, onForceUpdate));
    }

    private IEnumerator CheckCoroutine(
        UnityEngine.Events.UnityAction onOnline,
        UnityEngine.Events.UnityAction<string, string> onMaintenance,
        UnityEngine.Events.UnityAction<string, bool> onForceUpdate)
    {
        var statusTask = dbRef.Child("serverStatus").GetValueAsync();
        var statusDeadline = Time.realtimeSinceStartup + RequestTimeoutSeconds;
        while (!statusTask.IsCompleted &&
               Time.realtimeSinceStartup < statusDeadline)
        {
            // Realtime-based, so the wait also runs while Time.timeScale is 0.
            // On timeout we proceed without blocking entry.
            yield return null;
        }

        if (!statusTask.IsCompleted)
        {
            Debug.LogWarning("[FirebaseServerStatusManager] serverStatus timed out after " +
                             $"{RequestTimeoutSeconds:F0}s – assuming online.");
            onOnline?.Invoke();
            yield break;
        }

        if (statusTask.IsFaulted || statusTask.IsCanceled)
        {
            Debug.LogWarning("[FirebaseServerStatusManager] CheckServerStatus failed – assuming online.");
            onOnline?.Invoke();
            yield break;
        }

        var statusSnap = statusTask.Result;

        // These defaults make an absent serverStatus node count as online with empty maintenance
        // text.
        bool isOnline = true;
        string maintTitle = string.Empty;
        string maintMsg = string.Empty;
        long maintStartUtc = 0L;
        long maintEndUtc = 0L;
        if (statusSnap.Exists)
        {
            // A direct cast, so isOnline has to be stored as a boolean.
            if (statusSnap.HasChild("isOnline")) isOnline = (bool)statusSnap.Child("isOnline").Value;
            if (statusSnap.HasChild("maintenanceTitle")) maintTitle = statusSnap.Child("maintenanceTitle").Value.ToString();
            if (statusSnap.HasChild("maintenanceMsg"))   maintMsg   = statusSnap.Child("maintenanceMsg").Value.ToString();
            if (statusSnap.HasChild("maintenanceStartUtc")) maintStartUtc = Convert.ToInt64(statusSnap.Child("maintenanceStartUtc").Value);
            if (statusSnap.HasChild("maintenanceEndUtc"))   maintEndUtc   = Convert.ToInt64(statusSnap.Child("maintenanceEndUtc").Value);
        }

        // Overwritten only after a completed read; a timeout or failure leaves the previous values
        // in place.
        IsOnline = isOnline;
        MaintenanceTitle = maintTitle;
        MaintenanceMsg = maintMsg;
        MaintenanceStartUtcMs = maintStartUtc;
        MaintenanceEndUtcMs = maintEndUtc;

        // Maintenance ends the check here, so the version node isn't read.
        if (!isOnline)
        {
            onMaintenance?.Invoke(maintTitle, maintMsg);
            yield break;
        }

        // Version check
        var versionTask = dbRef.Child("version").GetValueAsync();
        var versionDeadline = Time.realtimeSinceStartup + RequestTimeoutSeconds;
        while (!versionTask.IsCompleted &&
               Time.realtimeSinceStartup < versionDeadline)
        {
            // Realtime-based, so the wait also runs while Time.timeScale is 0.
            // On timeout we proceed without blocking entry.
            yield return null;
        }

        if (!versionTask.IsCompleted)
        {
            Debug.LogWarning("[FirebaseServerStatusManager] version check timed out after " +
                             $"{RequestTimeoutSeconds:F0}s – assuming online.");
            onOnline?.Invoke();
            yield break;
        }

        // A missing version node also continues to onOnline, and LatestVersion and ForceUpdate
        // keep their earlier values.
        if (versionTask.IsFaulted || versionTask.IsCanceled || !versionTask.Result.Exists)
        {
            onOnline?.Invoke();
            yield break;
        }

        var versionSnap = versionTask.Result;
        string latestVer = versionSnap.HasChild("latest") ? versionSnap.Child("latest").Value.ToString() : string.Empty;
        // False unless the node holds forceUpdate.
        bool forceUpdate = versionSnap.HasChild("forceUpdate") && (bool)versionSnap.Child("forceUpdate").Value;

        LatestVersion = latestVer;
        ForceUpdate = forceUpdate;

        // An empty latest version skips the comparison and counts as 0. Only a negative result
        // from Util.IsLatestVersion calls onForceUpdate, which passes the forceUpdate flag and
        // leaves the choice between a required and an optional update to the caller. Zero or a
        // positive result continues to onOnline.
        int cmpResult = string.IsNullOrEmpty(latestVer) ? 0 : Util.IsLatestVersion(Application.version, latestVer);
        if (cmpResult < 0)  // System: 서버 버전이 현재보다 높을 때 (업데이트 필요)
        {
            onForceUpdate?.Invoke(latestVer, forceUpdate);
        }
        else
        {
            onOnline?.Invoke();
        }
        yield break;
    }
}
