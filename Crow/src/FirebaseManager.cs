/*
 * Wraps Firebase startup, analytics event logging and a few Crashlytics startup breadcrumbs behind
 * a singleton component. Start begins an asynchronous dependency check. Its main-thread
 * continuation gets the default app, subscribes to messaging events and sets isInitialize, and
 * every logging method returns silently until that flag is true. Log, LogNextFrame and the
 * first-acquisition helpers put six player context parameters, read from other singletons, in
 * front of the caller's pairs before sending to FirebaseAnalytics. IosStartupCrashTrace writes
 * Crashlytics keys only once the manager reports IsAvailable, and the manager replays the pause
 * state it cached before that point.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Firebase.Messaging;
using Firebase.Extensions;
using Firebase.Analytics;

using Debug = UnityEngine.Debug;
using Firebase;
using System.Text;

using Firebase.Crashlytics;

public class FirebaseManager : Singleton<FirebaseManager>
{
    /// <summary>
    /// Lets non-Live server types record analytics; it starts true and nothing in this class
    /// changes it, so the server-type gate in each logging method passes.
    /// </summary>
    bool isDevRecord = true;
    private FirebaseApp app;
    /// <summary>
    /// Set only when the default app was obtained and the messaging handlers were attached; it
    /// gates all logging and the unsubscribe in OnDestroy.
    /// </summary>
    private bool isInitialize;
    /// <summary>
    /// Stops a second dependency check from starting while one is running or after one has
    /// finished; RetryInitialization clears it.
    /// </summary>
    private bool isInitializationStarted;
    /// <summary>
    /// Cached so the pause state can be written to Crashlytics once Firebase is ready, because
    /// writes made before then are dropped.
    /// </summary>
    private bool appPaused;
    [SerializeField] private bool isDebugLog = false;
    /// <summary>
    /// True once an attempt has ended, whether it succeeded, failed or was cancelled; IsAvailable
    /// tells success apart from the other outcomes.
    /// </summary>
    public bool IsInitializationComplete { get; private set; }
    public bool IsAvailable => IsInitializationComplete && isInitialize;
    /// <summary>
    /// Holds the last id sent by SetUserId and stays null until then.
    /// </summary>
    public string AnalyticsUserId { get; private set; }

    void Start()
    {
        EnsureInitialized();
    }

    public void EnsureInitialized()
    {
        // Repeat calls, including the one from Start, are ignored while an attempt is running or
        // after it has finished.
        if (isInitializationStarted)
            return;

        isInitializationStarted = true;
        IsInitializationComplete = false;
        var depsTimer = Stopwatch.StartNew();
        BootTrace.Mark("firebase.ensure_initialized_begin");
        // The continuation runs on Unity's main thread, so getting the app and subscribing to
        // events happen there rather than on a worker thread.
        FirebaseApp.CheckAndFixDependenciesAsync().ContinueWithOnMainThread(task =>
        {
            // A faulted or cancelled check still marks completion so callers polling
            // IsInitializationComplete stop waiting; isInitialize stays false, which keeps
            // RetryInitialization usable.
            if (task.IsCanceled || task.IsFaulted)
            {
                Debug.LogError($"[FirebaseManager] dependency check failed after {depsTimer.ElapsedMilliseconds}ms: " + task.Exception?.GetBaseException().Message);
                IsInitializationComplete = true;
                return;
            }

            var status = task.Result;
            BootTrace.Mark("firebase.check_dependencies", $"took={depsTimer.ElapsedMilliseconds}ms status={status}");
            if (status != DependencyStatus.Available)
            {
                Debug.LogError($"[FirebaseManager] dependencies unavailable: {status}");
                IsInitializationComplete = true;
                return;
            }

            try
            {
                Debug.Log("[FirebaseManager] Creating FirebaseApp on main thread");
                using (BootTrace.Measure("firebase.default_instance"))
                    app = FirebaseApp.DefaultInstance;

                // Handlers are attached only after DefaultInstance returned; if it throws,
                // isInitialize stays false and OnDestroy will not try to detach them.
                FirebaseMessaging.TokenReceived += OnTokenReceived;
                FirebaseMessaging.MessageReceived += OnMessageReceived;
                isInitialize = true;
                Debug.Log("[FirebaseManager] FirebaseApp and Messaging ready");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            // Completion is set after the try block, so it holds for both the success path and the
            // exception path.
            IsInitializationComplete = true;
            if (isInitialize)
            {
                // Breadcrumbs are written only here, after isInitialize is true, because
                // IosStartupCrashTrace.Write drops anything sent while IsAvailable is false;
                // appPaused carries any pause that happened during the check.
                IosStartupCrashTrace.Mark("firebase.ready");
                IosStartupCrashTrace.RecordAppState(appPaused);
            }
        });
    }

    void OnApplicationPause(bool paused)
    {
        appPaused = paused;
        // Before Firebase is ready the state is only cached in appPaused, and EnsureInitialized
        // writes it later.
        if (IsAvailable)
            IosStartupCrashTrace.RecordAppState(paused);
    }

    public void RetryInitialization()
    {
        // Retries only after a finished, unsuccessful attempt: while an attempt is running or
        // after success it does nothing, so the event handlers are attached at most once.
        if (!IsInitializationComplete || isInitialize)
            return;

        isInitializationStarted = false;
        EnsureInitialized();
    }

    protected override void OnDestroy()
    {
        // Detaches only when initialization attached the handlers.
        if (isInitialize)
        {
            FirebaseMessaging.TokenReceived -= OnTokenReceived;
            FirebaseMessaging.MessageReceived -= OnMessageReceived;
        }
        base.OnDestroy();
    }

    public void OnTokenReceived(object sender, TokenReceivedEventArgs token)
    {
        Debug.Log("Received Registration Token: " + token.Token);
    }

    public void OnMessageReceived(object sender, MessageReceivedEventArgs e)
    {
        Debug.Log("Received a new message from: " + e.Message.From);
    }

    public void SetUserId(string id)
    {
        if ( isInitialize == false ) return;
        // These are the same two gates every logging method uses: nothing is sent before
        // initialization succeeds, and non-Live servers record only while isDevRecord is true.
        if ( Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live && isDevRecord==false ) return;

        FirebaseAnalytics.SetUserId(id);
        // Stored only after the Firebase call returned, so it matches what Analytics received.
        AnalyticsUserId = id;
    }
    
    public void LogEvent(string eventName)
    {
        if ( isInitialize == false ) return;
        if ( Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live && isDevRecord==false ) return;

        FirebaseAnalytics.LogEvent(eventName);
    }

    public void LogEvent(string eventName, string paramName, int paramValue)
    {
        if ( isInitialize == false ) return;
        if ( Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live && isDevRecord==false ) return;

        FirebaseAnalytics.LogEvent(eventName, paramName, paramValue);
    }

    public void LogEvent(string eventName, string paramName, float paramValue)
    {
        if ( isInitialize == false ) return;
        if ( Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live && isDevRecord==false ) return;

        FirebaseAnalytics.LogEvent(eventName, paramName, paramValue);
    }

    public void LogEvent(string eventName, string paramName, string paramValue)
    {
        if ( isInitialize == false ) return;
        if ( Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live && isDevRecord==false ) return;

        FirebaseAnalytics.LogEvent(eventName, paramName, paramValue);
    }

    /// <summary>
    /// Sends the caller's pairs as given, without the player context that Log adds; each LogParam
    /// becomes a string-valued Parameter.
    /// </summary>
    public void LogEvent(string eventName, params LogParam[] paramArray)
    {
        if ( isInitialize == false ) return;
        if ( Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live && isDevRecord==false ) return;

        Parameter[] parameters = new Parameter[paramArray.Length];
        for (int i = 0; i < paramArray.Length; i++)
        {
            parameters[i] = new Parameter(paramArray[i].key, paramArray[i].value);
        }

        FirebaseAnalytics.LogEvent(eventName, parameters);
    }

    /// <summary>
    /// Sends six context parameters first (in_date, user_lv, char_lv, server, stage_lv,
    /// combat_power), then the caller's pairs; with two extras the array has 8 entries and the
    /// extras sit at indices 6 and 7.
    /// </summary>
    public void Log(string eventName, params LogParam[] paramArray)
    {
        if ( isInitialize == false ) return;
        if ( Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live && isDevRecord==false ) return;

        // An explicitly passed null array takes the context-only branch instead of reading Length.
        if (paramArray != null)
        {
            Parameter[] parameters = new Parameter[paramArray.Length + 6];
            parameters[0] = new Parameter("in_date", Util.GetInDate());
            parameters[1] = new Parameter("user_lv", $"{Singleton<DataManager>.Instance.GetPlayerLevel()}");
            parameters[2] = new Parameter("char_lv", $"{Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.JobStage)}");
            parameters[3] = new Parameter("server", Singleton<DataManager>.Instance.CurrentServerName());
            parameters[4] = new Parameter("stage_lv", Singleton<DataManager>.Instance.GetMaxStageMissionComple());
            parameters[5] = new Parameter("combat_power", Singleton<StatusManager>.Instance.BattleScore.Value.ToCurrencyString());
            for (int i = 0; i < paramArray.Length; i++)
                parameters[i + 6] = new Parameter(paramArray[i].key, paramArray[i].value);
            FirebaseAnalytics.LogEvent(eventName, parameters);
        }
        else
        {
            Parameter[] parameters = new Parameter[6];
            parameters[0] = new Parameter("in_date", Util.GetInDate());
            parameters[1] = new Parameter("user_lv", $"{Singleton<DataManager>.Instance.GetPlayerLevel()}");
            parameters[2] = new Parameter("char_lv", $"{Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.JobStage)}");
            parameters[3] = new Parameter("server", Singleton<DataManager>.Instance.CurrentServerName());
            parameters[4] = new Parameter("stage_lv", Singleton<DataManager>.Instance.GetMaxStageMissionComple());
            parameters[5] = new Parameter("combat_power", Singleton<StatusManager>.Instance.BattleScore.Value.ToCurrencyString());
            FirebaseAnalytics.LogEvent(eventName, parameters);
        }

        // The debug output lists the caller's pairs first and the context pairs after them, the
        // reverse of the order sent to Analytics; the context values are read a second time for
        // it.
        if (isDebugLog)
        {
            paramArray = (paramArray ?? new FirebaseManager.LogParam[0]).Append(new LogParam("in_date", Util.GetInDate()))
                                                                        .Append(new LogParam("user_lv", $"{Singleton<DataManager>.Instance.GetPlayerLevel()}"))
                                                                        .Append(new LogParam("char_lv", $"{Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.JobStage)}"))
                                                                        .Append(new LogParam("server", Singleton<DataManager>.Instance.CurrentServerName()))
                                                                        .Append(new LogParam("stage_lv", Singleton<DataManager>.Instance.GetMaxStageMissionComple()))
                                                                        .Append(new LogParam("combat_power", Singleton<StatusManager>.Instance.BattleScore.Value.ToCurrencyString()))
                                                                        .ToArray();
            DebugLog(eventName, paramArray);
        }
    }

    /// <summary>
    /// Builds the parameters now, so the context values are captured at call time, but sends them
    /// one frame later through a coroutine on this component.
    /// </summary>
    public void LogNextFrame(string eventName, params LogParam[] paramArray)
    {
        if ( isInitialize == false ) return;
        if ( Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live && isDevRecord==false ) return;

        Parameter[] parameters = BuildParameters(paramArray);

        if (isDebugLog)
        {
            DebugLog(eventName, BuildDebugParams(paramArray));
        }

        // Unity stops coroutines when their component is disabled or destroyed, so in that case
        // the event is not sent.
        StartCoroutine(LogNextFrameCoroutine(eventName, parameters));
    }

    private Parameter[] BuildParameters(LogParam[] paramArray)
    {
        // Null counts as zero extras; the context fills indices 0 to 5 and extras follow from 6,
        // so three extras give a nine-element array.
        int extraCount = paramArray != null ? paramArray.Length : 0;
        Parameter[] parameters = new Parameter[extraCount + 6];

        parameters[0] = new Parameter("in_date", Util.GetInDate());
        parameters[1] = new Parameter("user_lv", $"{Singleton<DataManager>.Instance.GetPlayerLevel()}");
        parameters[2] = new Parameter("char_lv", $"{Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.JobStage)}");
        parameters[3] = new Parameter("server", Singleton<DataManager>.Instance.CurrentServerName());
        parameters[4] = new Parameter("stage_lv", Singleton<DataManager>.Instance.GetMaxStageMissionComple());
        parameters[5] = new Parameter("combat_power", Singleton<StatusManager>.Instance.BattleScore.Value.ToCurrencyString());

        for (int i = 0; i < extraCount; i++)
        {
            parameters[i + 6] = new Parameter(paramArray[i].key, paramArray[i].value);
        }

        return parameters;
    }

    private LogParam[] BuildDebugParams(LogParam[] paramArray)
    {
        // The collection initializer adds the six context entries after copying the caller's
        // entries, matching the debug order used by Log.
        var list = new List<LogParam>(paramArray ?? Array.Empty<LogParam>())
        {
            new LogParam("in_date", Util.GetInDate()),
            new LogParam("user_lv", $"{Singleton<DataManager>.Instance.GetPlayerLevel()}"),
            new LogParam("char_lv", $"{Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.JobStage)}"),
            new LogParam("server", Singleton<DataManager>.Instance.CurrentServerName()),
            new LogParam("stage_lv", Singleton<DataManager>.Instance.GetMaxStageMissionComple()),
            new LogParam("combat_power", Singleton<StatusManager>.Instance.BattleScore.Value.ToCurrencyString())
        };
        return list.ToArray();
    }

    private IEnumerator LogNextFrameCoroutine(string eventName, Parameter[] parameters)
    {
        // Yielding null resumes on the next frame, and the event is sent then.
        yield return null;
        FirebaseAnalytics.LogEvent(eventName, parameters);
    }

    private void DebugLog(string eventName, LogParam[] paramArray)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("FirebaseManager.Log : "); sb.Append(eventName);
        // Each pair goes on its own line below the event name.
        for (int i = 0; i < paramArray.Length; i++)
        {
            sb.AppendLine();
            sb.Append(paramArray[i].key);
            sb.Append(" : ");
            sb.Append(paramArray[i].value);
        }
        Debug.Log(sb);
    }
   
    /// <summary>
    /// Sends the category code, item id and source code as strings under log_equip_get through Log,
    /// so the context parameters are added.
    /// </summary>
    public void FirstGetEquipment(int type,int id,int from )
    {
        Log("log_equip_get",
            new LogParam("type",type.ToString()),
            new LogParam("idx", id.ToString()),
            new LogParam("ref", from.ToString()));
    }

    /// <summary>
    /// Maps the numeric type to a table: 1 weapon, 2 core, 4 ring, 5 costume. Any other value
    /// leaves the table null and logs nothing. A reward whose level reads 0 in that table is logged
    /// as a first acquisition, so the result depends on whether the table already includes the
    /// reward.
    /// </summary>
    public void CheckFirstGetEquipment( CostItem.Data[] rewards, int type,int from )
    {
        User.EquipmentData equipmentData = null;

        switch (type)
        {
            case 1:
                equipmentData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("WeaponData");
                break;
            case 2:
                equipmentData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("CoreData");
                break;
            case 4:
                equipmentData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("RingData");
                break;
            case 5:
                equipmentData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("CostumeData");
                break;
        }

        if ( equipmentData != null)
        {
            for (int i = 0; i < rewards.Length; i++)
            {
                // Every reward is looked up in the same table, whatever its own type.
                int id = rewards[i].typeId;

                if (equipmentData.GetLevel(id) == 0)
                {
                    FirstGetEquipment(type, id, from);
                }
            }
        }
    }

    /// <summary>
    /// Only entries of type EQUIPMENT are checked, and each one is routed by its own equipment type
    /// instead of a type passed in by the caller.
    /// </summary>
    public void CheckFirstGetEquipment( List<CostItem.Data> rewards, int from)
    {
        for (int i = 0; i < rewards.Count; i++)
        {
            var element = rewards[i];

            if (element.type == CostItem.Type.EQUIPMENT)
            {
                CheckFirstGetEquipment(element, from);
            }
        }
    }

    public void CheckFirstGetEquipment( CostItem.Data data, int from)
    {
        // Category codes match the array overload: weapon 1, core 2, ring 4. Other equipment types
        // fall through and log nothing.
        EquipmentList.Type type = Singleton<DataManager>.Instance.GetEquipmentType(data.typeId);

        switch (type)
        {
            case EquipmentList.Type.Weapon:
                if (Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("WeaponData").GetLevel(data.typeId) == 0)
                {
                    FirstGetEquipment(1, data.typeId, from);
                    return;
                }
                break;
            case EquipmentList.Type.Core:
                if (Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("CoreData").GetLevel(data.typeId) == 0)
                {
                    FirstGetEquipment(2, data.typeId, from);
                    return;
                }
                break;
            case EquipmentList.Type.Ring:
                if (Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("RingData").GetLevel(data.typeId) == 0)
                {
                    FirstGetEquipment(4, data.typeId, from);
                }
                break;
        }
    }

    public void CheckFirstGetSkill( CostItem.Data[] rewards, int from)
    {
        // One SkillData table serves all rewards; each reward at level 0 is logged with its skill
        // property cast to int as the type code.
        User.SkillData data = Singleton<DataManager>.Instance.GetTable<User.SkillData>("SkillData");

        for (int i = 0; i < rewards.Length; i++)
        {
            int id = rewards[i].typeId;

            if (data.GetLevel(id) == 0)
            {
                Log("log_skill_get",
                    new LogParam("type", ((int)Singleton<DataManager>.Instance.GetSkillData(id).limitInfo.Skill_Property).ToString()),
                    new LogParam("idx", id.ToString()),
                    new LogParam("ref", ((int)from).ToString()));
            }
        }
    }

  
    /// <summary>
    /// Key and value are both strings, so callers convert numbers before logging.
    /// </summary>
    public class LogParam
    {
        public string key;
        public string value;
        public LogParam( string key, string value)
        {
            this.key = key;
            this.value = value;
        }
    }

    public List<Chart.CostType> expensiveType = new List<Chart.CostType>();

    public class RewardLog
    {
        public string types;
        public string before;
        public string amount;
        public string after;
    }
}

/// <summary>
/// Writes a Crashlytics custom key plus a matching log line. Mark carries Conditional("UNITY_IOS"),
/// so calls to it are removed when that symbol is not defined, while RecordAppState calls remain on
/// every platform.
/// </summary>
internal static class IosStartupCrashTrace
{
    [Conditional("UNITY_IOS")]
    internal static void Mark(string checkpoint)
    {
        Write("ios_boot_checkpoint", checkpoint);
    }

    internal static void RecordAppState(bool paused)
    {
        // Each call overwrites the same custom key, so a crash report shows the last state
        // written.
        Write("ios_app_state", paused ? "paused" : "foreground");
    }

    private static void Write(string key, string value)
    {
        // Any exception from the checks or from the Crashlytics calls is caught and dropped, so
        // tracing cannot interrupt startup or pause handling.
        try
        {
            // Skips writing when no manager exists, Firebase is not ready, or Crashlytics
            // collection is disabled; Instance is read only after HasInstance is true.
            if (!Singleton<FirebaseManager>.HasInstance || !Singleton<FirebaseManager>.Instance.IsAvailable
                || !Crashlytics.IsCrashlyticsCollectionEnabled)
            {
                return;
            }

            Crashlytics.SetCustomKey(key, value);
            // Also adds a breadcrumb line in key=value form, for example ios_app_state=paused.
            Crashlytics.Log(key + "=" + value);
        }
        catch (Exception)
        {
        }
    }
}
