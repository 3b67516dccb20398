/*
 * Keeps a logged-in user's notice list, alert badge and app-wide configuration in step with the
 * Firebase Realtime Database "notices" and "appConfig" nodes. Initialize attaches value listeners
 * and starts a one-off appConfig fetch. Notice snapshots are parsed, filtered by start and end
 * dates taken at a +9 hour offset when no offset is written, and pushed to the alert badge and any
 * open mailbox popup. The appConfig data drives the minimum version check, map weather and a
 * persistent system message, which is shown only on the main scene. A generation counter plus the
 * subscribed user id let every late callback, queued action or coroutine detect that Disconnect
 * ran or the user changed, and drop its result. RankingSyncContext applies the same
 * capture-and-compare idea to user, account data generation and ranking pool.
 */
using Firebase.Auth;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Every asynchronous path here captures subscriptionGeneration when it starts and checks
/// IsSubscriptionCurrent before it touches shared state, so results from an earlier subscription
/// are dropped.
/// </summary>
public class FirebaseNoticeManager : Singleton<FirebaseNoticeManager>
{
    /// <summary>
    /// Built only from a notice's "reward" child; a missing type or id becomes 0, and a missing
    /// count reaches ConvertToInt64 as null and also becomes 0.
    /// </summary>
    public class RewardData
    {
        public int type;
        public int id;
        public long count;
    }

    /// <summary>
    /// noticeId is the database key of the notice. Dates are kept as raw strings and parsed only
    /// when IsNoticeActive filters the list. reward stays null unless hasReward is true and a
    /// "reward" child exists.
    /// </summary>
    public class NoticeItem
    {
        public string noticeId;
        public string title;
        public string content;
        public string summary;
        public string startDate;
        public string endDate;
        public bool hasReward;
        public RewardData reward;
    }

    /// <summary>
    /// Null before a successful Initialize and after Disconnect; GetNoticeList reads null as "not
    /// initialized yet".
    /// </summary>
    private DatabaseReference dbRef;
    private bool isSubscribed;
    /// <summary>
    /// Bumped when a new subscription starts and again in Disconnect. Example: subscribing sets it
    /// to 1, and Disconnect makes it 2, so a fetch that captured 1 fails IsSubscriptionCurrent when
    /// it completes.
    /// </summary>
    private int subscriptionGeneration;
    /// <summary>
    /// User id at subscribe time; if a different user is logged in later, old callbacks fail the
    /// currency check even when the generation matches.
    /// </summary>
    private string subscriptionUid;
    /// <summary>
    /// The exact delegate instances are stored because Disconnect must remove these same objects
    /// with -=.
    /// </summary>
    private EventHandler<ValueChangedEventArgs> noticesChangedHandler;
    private EventHandler<ValueChangedEventArgs> appConfigChangedHandler;

    /// <summary>
    /// All five conditions must hold: still subscribed, same generation, an auth manager exists, it
    /// reports a login, and its user id equals the one captured at subscribe time.
    /// </summary>
    private bool IsSubscriptionCurrent(int generation)
    {
        return isSubscribed
            && generation == subscriptionGeneration
            && Singleton<FirebaseAuthManager>.HasInstance
            && Singleton<FirebaseAuthManager>.Instance.IsLoggedIn
            && Singleton<FirebaseAuthManager>.Instance.UserId == subscriptionUid;
    }

    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>
    /// Returns before dbRef is set when nobody is logged in, and GetNoticeList relies on that null.
    /// Repeated calls never attach a second pair of listeners, but they do re-read the scene state,
    /// reattach the popup handler and start another appConfig fetch.
    /// </summary>
    public void Initialize()
    {
        if (!Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseAuthManager>.Instance.IsLoggedIn)
        {
            Debug.Log("[FirebaseNoticeManager] Initialization deferred until authentication completes.");
            return;
        }

        dbRef = FirebaseDatabase.DefaultInstance.RootReference;

        if (!isSubscribed)
        {
            // Pre-increment gives the new subscription a value no earlier closure holds; both
            // lambdas capture this local, not the field.
            int generation = ++subscriptionGeneration;
            subscriptionUid = Singleton<FirebaseAuthManager>.Instance.UserId;
            noticesChangedHandler = (sender, args) =>
            {
                if (IsSubscriptionCurrent(generation))
                    OnNoticesChanged(sender, args);
            };
            appConfigChangedHandler = (sender, args) =>
            {
                if (IsSubscriptionCurrent(generation))
                    OnAppConfigChanged(sender, args);
            };

            // Set before the listeners are attached, so any callback raised after attachment
            // already sees the subscription as current.
            isSubscribed = true;
            dbRef.Child("notices").ValueChanged += noticesChangedHandler;
            dbRef.Child("appConfig").ValueChanged += appConfigChangedHandler;
        }

        // Seeds the main-scene flag from the scene manager, which Disconnect reset to false; only
        // the Main scene in state None counts as active.
        isMainSceneActive = Singleton<CustomSceneManager>.HasInstance
            && Singleton<CustomSceneManager>.Instance.CurrentScene == CustomSceneManager.Scene.Main
            && Singleton<CustomSceneManager>.Instance.state == CustomSceneManager.State.None;
        AttachSystemMessageVisibilityChanged();
        ReconcileSystemNoticePresentation();
        // Fetches appConfig once so the system notice can appear without waiting for a change
        // event.
        StartCoroutine(LoadInitialAppConfigNotice());
    }

    const string SYSTEM_NOTICE_VISIBLE_KEY = "SystemNoticeVisibleState";

    /// <summary>
    /// Preference key is per user, e.g. "SystemNoticeVisibleState_" followed by the uid, and falls
    /// back to "guest" when no user id is available.
    /// </summary>
    private string GetSystemNoticeVisiblePreferenceKey()
    {
        var uid = Singleton<FirebaseAuthManager>.Instance?.UserId ?? "guest";
        return SYSTEM_NOTICE_VISIBLE_KEY + "_" + uid;
    }

    private bool GetSystemNoticeVisiblePreference()
    {
        var key = GetSystemNoticeVisiblePreferenceKey();
        // A missing key counts as visible, so a user who never toggled the message sees it; a
        // stored 1 means visible and 0 means hidden.
        return !PlayerPrefs.HasKey(key) || PlayerPrefs.GetInt(key) == 1;
    }
    private void SetSystemNoticeVisiblePreference(bool isVisible)
    {
        PlayerPrefs.SetInt(GetSystemNoticeVisiblePreferenceKey(), isVisible ? 1 : 0);
        // Writes to disk at once rather than waiting for application exit.
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Raised by PopupManager when the user shows or hides the persistent message; the choice is
    /// stored for the current user only.
    /// </summary>
    private void OnSystemMessageVisibilityChanged(bool isVisible)
    {
        SetSystemNoticeVisiblePreference(isVisible);
    }

    private IEnumerator LoadInitialAppConfigNotice()
    {
        // Captured before the await so the result can be discarded if Disconnect or a user change
        // happens while the request is pending.
        int generation = subscriptionGeneration;
        Task<DataSnapshot> task = dbRef.Child("appConfig").GetValueAsync();
        // WaitUntil polls once per frame, so ShowSystemNotice below runs on the main thread.
        yield return new WaitUntil(() => task.IsCompleted);
        if (!IsSubscriptionCurrent(generation))
            yield break;
        // On failure the current system notice state is left as it was.
        if (task.IsFaulted || task.IsCanceled || task.Exception != null)
            yield break;

        ShowSystemNotice(task.Result);
    }

    private void Update()
    {
        // PopupManager may not exist yet when Initialize runs; this retries each frame until it
        // appears, and the attached flag stops it from repeating afterwards.
        if (isSubscribed
            && Singleton<PopupManager>.HasInstance
            && !isSystemMessageVisibilityHandlerAttached)
        {
            AttachSystemMessageVisibilityChanged();
            ReconcileSystemNoticePresentation();
        }
    }

    public void SetMainSceneActive(bool isActive, bool enableNoticeByDefault = false)
    {
        // Forces the stored preference back to visible only when the scene becomes active and the
        // caller asks for it; deactivation never changes the preference.
        if (isActive && enableNoticeByDefault)
            SetSystemNoticeVisiblePreference(true);

        isMainSceneActive = isActive;
        ReconcileSystemNoticePresentation();
    }

    public void Disconnect()
    {
        // The generation is bumped first so listener callbacks and main-thread actions already
        // queued fail their currency check even if they run later in this frame.
        subscriptionGeneration++;
        StopAllCoroutines();

        // Listeners are removed only when both a reference and a live subscription exist; calling
        // Disconnect again just bumps the generation and resets the same fields.
        if (dbRef != null && isSubscribed)
        {
            dbRef.Child("notices").ValueChanged -= noticesChangedHandler;
            dbRef.Child("appConfig").ValueChanged -= appConfigChangedHandler;
        }

        if (Singleton<PopupManager>.HasInstance)
            Singleton<PopupManager>.Instance.ClearPersistentSystemMessage();
        DetachSystemMessageVisibilityChanged();

        isSubscribed = false;
        subscriptionUid = null;
        noticesChangedHandler = null;
        appConfigChangedHandler = null;
        latestActiveNotices = null;
        isMainSceneActive = false;
        // Clears the badge so the next user does not inherit the previous user's alert.
        if (Singleton<AlertManager>.HasInstance)
            Singleton<AlertManager>.Instance.SetHasNotice(false);
        dbRef = null;
        isSystemNoticeEnabled = false;
        currentSystemNoticeMessage = null;
        currentSystemNoticeSignature = null;
    }

    bool isSystemMessageVisibilityHandlerAttached;

    void AttachSystemMessageVisibilityChanged()
    {
        if (isSystemMessageVisibilityHandlerAttached || !Singleton<PopupManager>.HasInstance)
            return;
        Singleton<PopupManager>.Instance.PersistentSystemMessageVisibilityChanged += OnSystemMessageVisibilityChanged;
        isSystemMessageVisibilityHandlerAttached = true;
    }

    /// <summary>
    /// The flag is cleared even when PopupManager is gone, so a later Attach can subscribe to a new
    /// popup manager.
    /// </summary>
    void DetachSystemMessageVisibilityChanged()
    {
        if (!isSystemMessageVisibilityHandlerAttached)
            return;
        if (Singleton<PopupManager>.HasInstance)
            Singleton<PopupManager>.Instance.PersistentSystemMessageVisibilityChanged -= OnSystemMessageVisibilityChanged;
        isSystemMessageVisibilityHandlerAttached = false;
    }

    protected override void OnDestroy()
    {
        // Disconnect runs before the base teardown so the database listeners and popup handler are
        // removed while this object is still intact.
        Disconnect();
        base.OnDestroy();
    }

    void OnNoticesChanged(object sender, ValueChangedEventArgs args)
    {
        // Errors and null snapshots are ignored, keeping the previously cached list and badge.
        if (args.DatabaseError != null || args.Snapshot == null)
            return;

        var activeNotices = ParseActiveNoticeList(args.Snapshot);
        // Cached so MarkNoticeSeen can recompute the badge without another fetch.
        latestActiveNotices = activeNotices;
        PublishNoticeAlert(activeNotices);
        if (Singleton<PopupManager>.HasInstance)
        {
            // Only a mailbox popup that is currently on top is refreshed; otherwise it reads the
            // list when it next asks for it.
            var popup = Singleton<PopupManager>.Instance.GetCurrentPopup<PopupMailbox>();
            popup?.SetNoticeData(activeNotices);
        }
    }

    /// <summary>맵 날씨 설정을 적용한다.</summary>
    static void ApplyMapWeather(string json)
    {
        try
        {
            // An empty or missing value passes null to MapWeatherConfig.Apply; malformed JSON
            // throws inside JToken.Parse before Apply runs and is only logged.
            MapWeatherConfig.Apply(string.IsNullOrEmpty(json) ? null : JToken.Parse(json));
        }
        catch (Exception e)
        {
            Debug.LogWarning("[FirebaseNoticeManager] invalid mapWeather: " + e.Message);
        }
    }

    void OnAppConfigChanged(object sender, ValueChangedEventArgs args)
    {
        if (args.DatabaseError != null || args.Snapshot == null)
            return;

        // Reads minVersion under the platform key as a string, or an empty string when that node
        // is absent.
        DataSnapshot platformSnapshot = args.Snapshot.Child("minVersion").Child(AppRuntimeConfig.PlatformKey);
        string minimumVersion = platformSnapshot.Exists && platformSnapshot.Value != null
            ? platformSnapshot.Value.ToString()
            : string.Empty;
        DataSnapshot weatherSnapshot = args.Snapshot.Child("mapWeather");
        string weatherJson = weatherSnapshot.Exists ? weatherSnapshot.GetRawJsonValue() : null;
        // Values are copied out of the snapshot before enqueueing, and the generation is captured
        // so the queued work can detect a disconnect before it runs.
        int generation = subscriptionGeneration;
        UnityMainThreadDispatcher.Enqueue(() =>
        {
            if (!IsSubscriptionCurrent(generation))
                return;

            ApplyMapWeather(weatherJson);
            // When ApplyMinimumVersion returns true, BackendManager is not told about the version.
            if (AppRuntimeConfig.ApplyMinimumVersion(minimumVersion))
                return;
            if (!Singleton<BackendManager>.HasInstance)
                return;
            Singleton<BackendManager>.Instance.HandleMinimumVersionDetected(minimumVersion);
        });
        // Called directly in the listener callback rather than inside the queued action.
        ShowSystemNotice(args.Snapshot);
    }

    public void GetNoticeList(UnityAction<List<NoticeItem>> callback)
    {
        // Lazily initializes; if still not logged in, the callback gets an empty list at once
        // instead of waiting.
        if (dbRef == null)
            Initialize();

        if (dbRef == null)
        {
            callback?.Invoke(new List<NoticeItem>());
            return;
        }

        StartCoroutine(GetNoticeListCoroutine(callback));
    }

    IEnumerator GetNoticeListCoroutine(UnityAction<List<NoticeItem>> callback)
    {
        int generation = subscriptionGeneration;
        // Children come back ordered by their startDate value, and ParseActiveNoticeList keeps
        // that order.
        Task<DataSnapshot> task = dbRef.Child("notices").OrderByChild("startDate").GetValueAsync();

        yield return new WaitUntil(() => task.IsCompleted);
        // The callback is not invoked at all when the subscription changed while the request was
        // pending.
        if (!IsSubscriptionCurrent(generation))
            yield break;

        // task.Result is read only after the fault and cancel checks; a missing node also yields
        // an empty list.
        if (task.IsFaulted
            || task.IsCanceled
            || !task.Result.Exists)
        {
            callback?.Invoke(new List<NoticeItem>());
            yield break;
        }

        callback?.Invoke(ParseActiveNoticeList(task.Result));
    }

    public void HasNoticeAlert(UnityAction<bool> callback)
    {
        GetNoticeList(list =>
        {
            // Overwrites the cache that the live listener also fills, so MarkNoticeSeen sees the
            // newest fetched list.
            latestActiveNotices = list;

            // 읽음 상태를 추적할 수 없고 확인 가능한 보상도 없으면 빨간 배지를 숨긴다.
            bool hasUnseen = ContainsUnreceivedRewardNotice(list) || HasUnseenNotice(list);
            callback?.Invoke(hasUnseen);
        });
    }

    /// <summary>
    /// Null until the first listener event or HasNoticeAlert result, and reset to null by
    /// Disconnect.
    /// </summary>
    private List<NoticeItem> latestActiveNotices;

    /// <summary>
    /// Message and signature are null whenever the notice is disabled; see SetSystemNoticeState.
    /// </summary>
    private bool isSystemNoticeEnabled;
    private bool isMainSceneActive;
    private string currentSystemNoticeMessage;
    private string currentSystemNoticeSignature;

    /// <summary>
    /// Leaves the badge untouched when reward history is not loaded and nothing is unseen. Example:
    /// history missing and no unseen notice gives no call; history loaded with nothing pending
    /// gives SetHasNotice(false).
    /// </summary>
    public void PublishNoticeAlert(List<NoticeItem> list)
    {
        if (!Singleton<AlertManager>.HasInstance || list == null)
            return;

        bool rewardHistoryReady = IsRewardHistoryReady();
        bool hasReward = rewardHistoryReady && ContainsUnreceivedRewardNotice(list);
        bool hasNotice = HasUnseenNotice(list);

        if (rewardHistoryReady || hasNotice)
            Singleton<AlertManager>.Instance.SetHasNotice(hasReward || hasNotice);
    }

    public static bool HasUnseenNotice(List<NoticeItem> list)
    {
        if (!Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseAuthManager>.Instance.IsLoggedIn)
            return false;
        // Returns false whenever nobody is logged in, since seen state is stored per user id.
        return NoticeSeenStore.HasUnseen(Singleton<FirebaseAuthManager>.Instance.UserId, list);
    }

    public void MarkNoticeSeen(string noticeId)
    {
        if (!Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseAuthManager>.Instance.IsLoggedIn)
            return;

        // The cached list is passed along with the id; the badge is recomputed only if a list has
        // been cached.
        NoticeSeenStore.MarkSeen(Singleton<FirebaseAuthManager>.Instance.UserId, noticeId, latestActiveNotices);
        if (latestActiveNotices != null)
            PublishNoticeAlert(latestActiveNotices);
    }

    public void HasNoticeReward(UnityAction<bool> callback)
    {
        GetNoticeList(list =>
        {
            callback?.Invoke(ContainsUnreceivedRewardNotice(list));
        });
    }

    private static bool IsRewardHistoryReady()
    {
        // Reward history counts as loaded once DataManager holds the "PeriodicData" user data.
        return Singleton<DataManager>.HasInstance
            && Singleton<DataManager>.Instance.HasUserData("PeriodicData");
    }

    /// <summary>
    /// 보상을 받지 않은 확정 수령 보상이 하나라도 존재하는지 검사합니다.
    /// </summary>
    public static bool ContainsUnreceivedRewardNotice(List<NoticeItem> list)
    {
        // Answers false until history is loaded, so a notice whose reward was already received is
        // not counted as pending.
        if (!IsRewardHistoryReady())
            return false;

        return ContainsUnreceivedRewardNotice(
            list,
            noticeId => Singleton<DataManager>.Instance.IsRewardedNotice(noticeId));
    }

    /// <summary>
    /// 주입된 기존 수령 기록과 대조해 아직 수령하지 않은 확정 보상을 판정합니다.
    /// </summary>
    public static bool ContainsUnreceivedRewardNotice(List<NoticeItem> list, Func<string, bool> isRewarded)
    {
        // Null list or predicate gives false. A notice counts only if it is non-null, has
        // hasReward set, has a non-empty id and the predicate says it was not rewarded; the reward
        // payload itself is not checked.
        return list != null
            && isRewarded != null
            && list.Exists(notice => notice != null
                && notice.hasReward
                && !string.IsNullOrEmpty(notice.noticeId)
                && !isRewarded(notice.noticeId));
    }

    private List<NoticeItem> ParseActiveNoticeList(DataSnapshot root)
    {
        var activeNotices = new List<NoticeItem>();
        // One timestamp is taken so every notice is judged against the same instant.
        long now = GetCurrentKstUnixTime();
        foreach (DataSnapshot child in root.Children)
        {
            NoticeItem notice = ParseNotice(child);
            if (IsNoticeActive(notice, now))
                activeNotices.Add(notice);
        }
        return activeNotices;
    }

    private NoticeItem ParseNotice(DataSnapshot snap)
    {
        // Missing fields become empty strings; summary uses a null check on the value instead of
        // HasChild. hasReward accepts true, non-zero numbers and strings such as "true" or "1".
        var notice = new NoticeItem
        {
            noticeId = snap.Key,
            title = snap.HasChild("title") ? snap.Child("title").Value.ToString() : "",
            content = snap.HasChild("content") ? snap.Child("content").Value.ToString() : "",
            summary = snap.Child("summary").Value?.ToString() ?? "",
            startDate = snap.HasChild("startDate") ? snap.Child("startDate").Value.ToString() : "",
            endDate = snap.HasChild("endDate") ? snap.Child("endDate").Value.ToString() : "",
            hasReward = TryGetBooleanValue(snap, "hasReward", false)
        };

        if (notice.hasReward && snap.HasChild("reward"))
        {
            DataSnapshot rewardSnapshot = snap.Child("reward");
            notice.reward = new RewardData
            {
                type = rewardSnapshot.HasChild("type") ? ConvertToInt32(rewardSnapshot.Child("type").Value) : 0,
                id = rewardSnapshot.HasChild("id") ? ConvertToInt32(rewardSnapshot.Child("id").Value) : 0,
                count = ConvertToInt64(rewardSnapshot.Child("count").Value)
            };
        }
        return notice;
    }

    private void ShowSystemNotice(DataSnapshot appConfigSnapshot)
    {
        // A null snapshot, a missing systemNotice node and a disabled notice all clear the state
        // through the same call.
        if (appConfigSnapshot == null)
        {
            SetSystemNoticeState(false, null, null);
            return;
        }

        DataSnapshot noticeSnapshot = appConfigSnapshot.Child("systemNotice");
        if (noticeSnapshot == null || !noticeSnapshot.Exists)
        {
            SetSystemNoticeState(false, null, null);
            return;
        }

        bool enabled = TryGetBooleanValue(noticeSnapshot, "enabled", false);
        string message = GetStringValue(noticeSnapshot, "message", string.Empty);
        string updatedAt = GetStringValue(noticeSnapshot, "updatedAt", "0");
        // Enabled also requires a message that is not blank. Example: updatedAt "5" and message
        // "Hello" give the signature "5|Hello", which changes whenever either part changes.
        bool isEnabled = enabled && !string.IsNullOrWhiteSpace(message);
        string signature = isEnabled ? updatedAt + "|" + message : null;
        SetSystemNoticeState(isEnabled, message, signature);
    }

    private void SetSystemNoticeState(bool isEnabled, string message, string signature)
    {
        // Message and signature are kept only while enabled, and ReconcileSystemNoticePresentation
        // re-evaluates display after each change.
        isSystemNoticeEnabled = isEnabled;
        currentSystemNoticeMessage = isEnabled ? message : null;
        currentSystemNoticeSignature = isEnabled ? signature : null;
        ReconcileSystemNoticePresentation();
    }

    private void ReconcileSystemNoticePresentation()
    {
        // Without a popup manager nothing happens here; Update calls this again once one appears.
        if (!Singleton<PopupManager>.HasInstance)
            return;

        // The message is shown only on the active main scene with an enabled notice whose message
        // and signature are both non-blank; any other combination clears the persistent message.
        bool shouldShow = isMainSceneActive
            && isSystemNoticeEnabled
            && !string.IsNullOrWhiteSpace(currentSystemNoticeMessage)
            && !string.IsNullOrWhiteSpace(currentSystemNoticeSignature);
        if (!shouldShow)
        {
            Singleton<PopupManager>.Instance.ClearPersistentSystemMessage();
            return;
        }

        // The raw text goes through SystemNoticeMessageFormatter with TextManager.Get as its
        // lookup, and the stored per-user visibility is passed along with the signature.
        string formattedMessage = SystemNoticeMessageFormatter.Format(currentSystemNoticeMessage, TextManager.Get);
        Singleton<PopupManager>.Instance.SetPersistentSystemMessage(
            formattedMessage,
            currentSystemNoticeSignature,
            GetSystemNoticeVisiblePreference());
    }

    private bool TryGetBooleanValue(DataSnapshot source, string key, bool defaultValue)
    {
        // A missing key or null value returns the default without calling ConvertToBool.
        if (!source.HasChild(key) || source.Child(key).Value == null)
            return defaultValue;
        return ConvertToBool(source.Child(key).Value, defaultValue);
    }

    private bool ConvertToBool(object value, bool defaultValue)
    {
        // Numbers are true when non-zero. Strings try bool.TryParse first, then an invariant
        // number, so "True" gives true, "0" gives false and "2.5" gives true; anything else gives
        // the default.
        switch (value)
        {
            case bool boolValue:
                return boolValue;
            case long longValue:
                return longValue != 0L;
            case int intValue:
                return intValue != 0;
            case double doubleValue:
                return Math.Abs(doubleValue) > double.Epsilon;
            case float floatValue:
                return Math.Abs(floatValue) > float.Epsilon;
            case string text:
                if (bool.TryParse(text, out bool parsedBool))
                    return parsedBool;
                if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsedNumber))
                    return Math.Abs(parsedNumber) > double.Epsilon;
                return defaultValue;
            default:
                return defaultValue;
        }
    }

    private string GetStringValue(DataSnapshot source, string key, string fallback = "")
    {
        if (!source.HasChild(key) || source.Child(key).Value == null)
            return fallback;
        // The value is trimmed, so a whitespace-only entry comes back as an empty string rather
        // than the fallback.
        return source.Child(key).Value.ToString().Trim();
    }

    private int ConvertToInt32(object value)
    {
        switch (value)
        {
            case int intValue:
                return intValue;
            case long longValue:
                // Out-of-range longs are clamped, e.g. 3000000000 becomes 2147483647, instead of
                // wrapping.
                return (int)Math.Clamp(longValue, int.MinValue, int.MaxValue);
            case float floatValue:
                // Floating values are truncated toward zero, so 2.9 becomes 2.
                return (int)floatValue;
            case double doubleValue:
                return (int)doubleValue;
            case string text:
                // NumberStyles.Any with the invariant culture accepts forms such as "1,000"; a
                // text that fits only a long is clamped as above, and anything else gives 0.
                if (int.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out int parsedInt))
                    return parsedInt;
                if (long.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out long parsedLong))
                    return (int)Math.Clamp(parsedLong, int.MinValue, int.MaxValue);
                return 0;
            default:
                return 0;
        }
    }

    private long ConvertToInt64(object value)
    {
        switch (value)
        {
            case long longValue:
                return longValue;
            case int intValue:
                return intValue;
            case float floatValue:
                return (long)floatValue;
            case double doubleValue:
                return (long)doubleValue;
            case string text:
                if (long.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out long parsedLong))
                    return parsedLong;
                // A decimal string such as "12.9" fails the long parse and is truncated to 12
                // through the double path.
                if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsedDouble))
                    return (long)parsedDouble;
                return 0L;
            default:
                return 0L;
        }
    }

    private long GetCurrentKstUnixTime()
    {
        // Unix milliseconds do not depend on the offset, so this equals the current UTC instant
        // and compares directly with ParseNoticeDateTicks results.
        return DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9)).ToUnixTimeMilliseconds();
    }

    public static bool IsNoticeActive(NoticeItem item, long now)
    {
        // A null notice or one without an id is never active.
        if (item == null || string.IsNullOrEmpty(item.noticeId))
            return false;

        long start = ParseNoticeDateTicks(item.startDate);
        long end = ParseNoticeDateTicks(item.endDate);
        // A non-blank date that fails to parse makes the notice inactive, e.g. an end date of
        // "soon" yields 0 and the notice is dropped.
        if ((!string.IsNullOrWhiteSpace(item.startDate) && start == 0L)
            || (!string.IsNullOrWhiteSpace(item.endDate) && end == 0L))
            return false;

        // Blank bounds are open-ended, and both bounds are inclusive of now.
        return (start == 0L || start <= now) && (end == 0L || end >= now);
    }

    /// <summary>
    /// Tries formats with an explicit offset first, then offset-less formats read as +9 hours, then
    /// a general parse; 0 means blank or unparseable.
    /// </summary>
    private static long ParseNoticeDateTicks(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0L;

        string trimmed = value.Trim();
        if (DateTimeOffset.TryParseExact(trimmed, NOTICE_DATE_FORMATS_WITH_OFFSET, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset withOffset))
            return withOffset.ToUnixTimeMilliseconds();

        // The T separator is replaced with a space before the offset-less formats are matched.
        if (DateTime.TryParseExact(trimmed.Replace("T", " "), NOTICE_DATE_FORMATS_NO_OFFSET, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime noOffset))
            return new DateTimeOffset(noOffset, TimeSpan.FromHours(9)).ToUnixTimeMilliseconds();

        if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTimeOffset parsed))
        {
            // A general parse that ends with a zero offset keeps its wall-clock time and is
            // reinterpreted at +9 hours.
            if (parsed.Offset == TimeSpan.Zero)
                return new DateTimeOffset(parsed.DateTime, TimeSpan.FromHours(9)).ToUnixTimeMilliseconds();
            return parsed.ToUnixTimeMilliseconds();
        }

        return 0L;
    }

    /// <summary>
    /// Tried first in ParseNoticeDateTicks; a match keeps its written offset.
    /// </summary>
    private static readonly string[] NOTICE_DATE_FORMATS_WITH_OFFSET =
    {
        "yyyy-MM-dd HH:mm:sszzz",
        "yyyy-MM-ddTHH:mm:sszzz",
        "yyyy-MM-dd HH:mm:ssZ",
        "yyyy-MM-ddTHH:mm:ssZ"
    };

    /// <summary>
    /// Matched only after the offset formats fail, and read as +9 hour wall-clock time.
    /// </summary>
    private static readonly string[] NOTICE_DATE_FORMATS_NO_OFFSET =
    {
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-dd HH:mm",
        "yyyy-MM-ddTHH:mm",
        "yyyy-MM-dd HH:mm:ss.fff",
        "yyyy-MM-ddTHH:mm:ss.fff"
    };
}
/// <summary>
/// Snapshot of user id, account data generation and ranking pool id, compared later to tell whether
/// ranking work still belongs to the same account and pool.
/// </summary>
public readonly struct RankingSyncContext
{
    public readonly string Uid;
    public readonly int Generation;
    public readonly string Pool;

    public RankingSyncContext(string uid, int generation, string pool)
    {
        Uid = uid;
        Generation = generation;
        Pool = pool;
    }

    public bool Matches(string uid, int generation, string pool)
    {
        // A context with an empty uid or pool never matches, so the default value from Capture is
        // never current.
        return !string.IsNullOrEmpty(Uid)
            && !string.IsNullOrEmpty(Pool)
            && Uid == uid
            && Generation == generation
            && Pool == pool;
    }

    public static RankingSyncContext Capture()
    {
        // Returns the default, empty context when either manager lacks an instance.
        if (!Singleton<FirebaseAuthManager>.HasInstance
            || !Singleton<FirebaseUserDataManager>.HasInstance)
        {
            return default;
        }

        return new RankingSyncContext(
            Singleton<FirebaseAuthManager>.Instance.UserId,
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration,
            CommunityServerRouter.CurrentRankingPoolId);
    }

    public bool IsCurrent
    {
        get
        {
            // Recaptures the live values on every read; e.g. a context taken in pool A stops being
            // current once the router reports pool B, even for the same user and generation.
            var current = Capture();
            return Matches(current.Uid, current.Generation, current.Pool);
        }
    }
}
