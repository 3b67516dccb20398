/*
 * Keeps a per-user presence record in Firebase Realtime Database and watches the serverStatus
 * node, handing BackendManager the maintenance revision when the server goes offline; two static
 * classes support maintenance access. Initialize must run first: it takes the root reference and
 * calls Connect, which binds to the current auth UID, writes presence and subscribes to status
 * changes, and Disconnect undoes both. A status change back to online clears
 * MaintenanceAccessSession. MaintenanceAccessCredential counts rapid taps and builds a pipe-joined
 * enrollment string around a device permit kept in PlayerPrefs, while MaintenanceAccessSession
 * holds an in-memory admission checked against revision, expiry and UID.
 */
using System;
using Firebase.Database;
using Firebase.Extensions;
using UnityEngine;

/// <summary>
/// RTDB로 접속 상태(presence)를 기록하고, 서버 상태 변경을 받아 점검 처리를 BackendManager에 넘기는 알림 채널.
/// </summary>
public class BackendNotificationManager : Singleton<BackendNotificationManager>
{
    /// <summary>
    /// Set once by Initialize and never cleared, so Connect is a no-op until Initialize has run,
    /// and a second Initialize does nothing.
    /// </summary>
    private bool isInit = false;
    private DatabaseReference dbRef = null;
    /// <summary>
    /// UID that the presence path and listeners are bound to; Connect compares it with the auth UID
    /// to tell a repeated call from an account switch.
    /// </summary>
    private string currentUid = string.Empty;

    /// <summary>
    /// Kept after RemoveListeners; RegisterListeners reassigns it on each connect.
    /// </summary>
    private DatabaseReference serverStatusRef = null;

    public bool isConnect { get; private set; } = false;

    protected override void Awake()
    {
        base.Awake();
    }

    // ── 초기화 ───────────────────────────────────────────────
    public void Initialize()
    {
        if (isInit)
            return;
        isInit = true;

        dbRef = FirebaseDatabase.DefaultInstance.RootReference;
        Connect();
    }

    // ── 연결 ─────────────────────────────────────────────────
    public void Connect()
    {
        if (!isInit)
            return;

        string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
        if (string.IsNullOrEmpty(uid))
            return;

        // With the same UID while connected it returns early, so the handler is not subscribed
        // twice; with a different UID it drops the old subscription first, then writes presence
        // under the new UID.
        if (isConnect)
        {
            if (currentUid == uid)
                return;

            Debug.LogWarning("[BackendNotificationManager] Firebase Auth UID changed while RTDB listeners were active. Removing stale listeners before reconnecting.");
            RemoveListeners();
            isConnect = false;
        }

        currentUid = uid;

        SetPresenceOnline();
        RegisterListeners();

        isConnect = true;
        Debug.Log("[BackendNotificationManager] Connected");
    }

    public void Disconnect()
    {
        if (!isConnect)
            return;

        RemoveListeners();
        // Listeners are removed before the offline write, and currentUid is kept so that write
        // hits the same presence record Connect set online.
        SetPresenceOffline();

        isConnect = false;
        Debug.Log("[BackendNotificationManager] Disconnected");
    }

    // ── Presence ─────────────────────────────────────────────
    private void SetPresenceOnline()
    {
        DatabaseReference presenceRef = dbRef.Child("presence").Child(currentUid);
        presenceRef.Child("online").SetValueAsync(true);
        presenceRef.Child("lastSeen").SetValueAsync(ServerValue.Timestamp);
        // The OnDisconnect writes are held by the server and applied if the client connection
        // drops without Disconnect being called, so the record does not stay online after a lost
        // connection.
        presenceRef.Child("online").OnDisconnect().SetValue(false);
        presenceRef.Child("lastSeen").OnDisconnect().SetValue(ServerValue.Timestamp);
    }

    private void SetPresenceOffline()
    {
        DatabaseReference presenceRef = dbRef.Child("presence").Child(currentUid);
        presenceRef.Child("online").SetValueAsync(false);
        presenceRef.Child("lastSeen").SetValueAsync(ServerValue.Timestamp);
    }

    // ── 리스너 등록/해제 ─────────────────────────────────────
    private void RegisterListeners()
    {
        serverStatusRef = dbRef.Child("serverStatus");
        serverStatusRef.ValueChanged += OnServerStatusChanged;
    }

    private void RemoveListeners()
    {
        if (serverStatusRef != null)
            serverStatusRef.ValueChanged -= OnServerStatusChanged;
    }

    private void OnServerStatusChanged(object sender, ValueChangedEventArgs args)
    {
        if (args.DatabaseError != null)
            return;

        DataSnapshot snapshot = args.Snapshot;
        if (snapshot == null || !snapshot.Exists)
            return;

        // A missing isOnline child counts as online; only an explicit false reaches the
        // maintenance path.
        bool serverIsOnline = !snapshot.HasChild("isOnline") || (bool)snapshot.Child("isOnline").Value;
        if (serverIsOnline)
        {
            // Going back online clears any maintenance admission, so a later maintenance has to be
            // admitted anew.
            MaintenanceAccessSession.Reset();
            return;
        }

        // Stays 0 when the child is missing or its text does not parse, since TryParse writes 0 on
        // failure; e.g. "7" gives 7 and "abc" gives 0.
        int maintenanceRevision = 0;
        if (snapshot.HasChild("maintenanceRevision"))
            int.TryParse(snapshot.Child("maintenanceRevision").Value?.ToString(), out maintenanceRevision);

        // The BackendManager call is queued on the dispatcher instead of being made inside the
        // database callback, and the local revision is captured in the queued action.
        UnityMainThreadDispatcher.Enqueue(() =>
        {
            Debug.LogWarning("[Notification] OnServerStatusChanged: server is offline");
            Singleton<BackendManager>.Instance.HandleServerMaintenanceDetected(maintenanceRevision);
        });
    }

    public void NotifyNewMail()
    {
        UnityMainThreadDispatcher.Enqueue(() =>
        {
            // The HasInstance guard means nothing happens when no AlertManager exists when the
            // action runs.
            if (Singleton<AlertManager>.HasInstance)
                Singleton<AlertManager>.Instance.RefreshMailAlert();
        });
    }
}

/// <summary>
/// 점검 접근 등록용 연속 탭 판정과, PlayerPrefs에 보관하는 기기별 허가 토큰을 다룬다.
/// 서버 검증과 만료는 항상 최종 상태를 소유한다.
/// </summary>
public static class MaintenanceAccessCredential
{
    public const int RequiredEnrollmentTaps = 5;
    const float EnrollmentTapWindowSeconds = 8f;
    const string PermitPreferenceKey = "Crow.MaintenanceAccess.Permit";
    static float enrollmentTapStartedAt = 0f;

    public static int EnrollmentTapCount { get; private set; } = 0;
    /// <summary>
    /// True as soon as any permit string is stored; in this code only GetOrCreatePermit writes one.
    /// </summary>
    public static bool HasPermit { get { return !string.IsNullOrEmpty(GetPermit()); } }

    public static bool RegisterEnrollmentTap(float realtimeSinceStartup)
    {
        // A new sequence starts on the first tap, when the clock is behind the start time, or when
        // more than 8 seconds have passed since the sequence's first tap; e.g. taps at 1.0 and 9.5
        // s give 8.5 > 8, so the count restarts at 1.
        if (EnrollmentTapCount == 0 ||
            realtimeSinceStartup < enrollmentTapStartedAt ||
            realtimeSinceStartup - enrollmentTapStartedAt > EnrollmentTapWindowSeconds)
        {
            EnrollmentTapCount = 1;
            enrollmentTapStartedAt = realtimeSinceStartup;
            return false;
        }

        EnrollmentTapCount++;
        // Taps at 1, 2, 3, 4 and 5 s reach counts 2 to 5; the fifth returns true and resets the
        // count to 0, so the next tap starts a new sequence.
        if (EnrollmentTapCount < RequiredEnrollmentTaps)
            return false;

        ResetEnrollmentTapSequence();
        return true;
    }

    public static void ResetEnrollmentTapSequence()
    {
        EnrollmentTapCount = 0;
        enrollmentTapStartedAt = 0f;
    }

    public static string GetPermit()
    {
        return PlayerPrefs.GetString(PermitPreferenceKey, string.Empty);
    }

    /// <summary>
    /// Returns empty for a blank UID without touching the permit; otherwise it joins the trimmed
    /// UID, permit, platform key and app version with '|', creating and saving a permit on first
    /// use.
    /// </summary>
    public static string BuildEnrollment(string firebaseUid)
    {
        if (string.IsNullOrWhiteSpace(firebaseUid))
            return string.Empty;

        return string.Join("|", new[]
        {
            firebaseUid.Trim(),
            GetOrCreatePermit(),
            AppRuntimeConfig.PlatformKey,
            Application.version
        });
    }

    static string GetOrCreatePermit()
    {
        string existing = GetPermit();
        if (!string.IsNullOrEmpty(existing))
            return existing;

        // 32 random bytes become 64 lowercase hex characters, stored and saved so later calls and
        // HasPermit see the same value.
        byte[] bytes = new byte[32];
        using (System.Security.Cryptography.RandomNumberGenerator rng =
               System.Security.Cryptography.RandomNumberGenerator.Create())
            rng.GetBytes(bytes);

        System.Text.StringBuilder builder = new System.Text.StringBuilder(bytes.Length * 2);
        for (int i = 0; i < bytes.Length; i++)
            builder.Append(bytes[i].ToString("x2"));

        string permit = builder.ToString();
        PlayerPrefs.SetString(PermitPreferenceKey, permit);
        PlayerPrefs.Save();
        return permit;
    }
}

/// <summary>
/// 현재 실행에서 서버가 승인했고 만료되지 않은 운영 사유를 추적한다.
/// 서버 검증/만료는 항상 최종 판단을 내리므로 PlayerPrefs에 저장하지 않는다.
/// </summary>
public static class MaintenanceAccessSession
{
    /// <summary>
    /// Held only in static memory, so an admission ends with the process.
    /// </summary>
    static int admittedRevision = 0;
    static long expiresAtUtcMs = 0;
    static string admittedUid = string.Empty;

    /// <summary>
    /// Sets expiry to long.MaxValue, so the admission never expires by time; both shorter overloads
    /// bind to an empty UID, which the UID-checking overload never matches.
    /// </summary>
    public static void Activate(int maintenanceRevision)
    {
        Activate(maintenanceRevision, long.MaxValue);
    }

    public static void Activate(int maintenanceRevision, long expiresAt)
    {
        Activate(maintenanceRevision, expiresAt, string.Empty);
    }

    public static void Activate(int maintenanceRevision, long expiresAt, string firebaseUid)
    {
        // A revision of zero or below stores 0 with expiry 0, which makes every
        // IsActiveForRevision check false.
        admittedRevision = maintenanceRevision > 0 ? maintenanceRevision : 0;
        expiresAtUtcMs = admittedRevision > 0 ? expiresAt : 0;
        admittedUid = firebaseUid ?? string.Empty;
    }

    public static bool IsActiveForRevision(int maintenanceRevision, string firebaseUid)
    {
        // Needs the revision check plus a non-empty UID equal to the admitted one; e.g. after
        // Activate(3, t, "u1"), a query for (3, "u2") is false.
        return IsActiveForRevision(maintenanceRevision) &&
            !string.IsNullOrEmpty(firebaseUid) &&
            admittedUid == firebaseUid;
    }

    public static bool IsActiveForRevision(int maintenanceRevision)
    {
        // Expiry is exclusive and compared with the current UTC Unix milliseconds; a query for
        // revision 0 is always false.
        return maintenanceRevision > 0 &&
            admittedRevision == maintenanceRevision &&
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < expiresAtUtcMs;
    }

    public static bool IsBoundToRevision(int maintenanceRevision)
    {
        // Unlike IsActiveForRevision, this ignores expiry and UID, so an expired admission still
        // counts as bound.
        return maintenanceRevision > 0 && admittedRevision == maintenanceRevision;
    }

    public static void Reset()
    {
        admittedRevision = 0;
        expiresAtUtcMs = 0;
        admittedUid = string.Empty;
    }
}

public class SendQueueManager : MonoBehaviour
{
}
