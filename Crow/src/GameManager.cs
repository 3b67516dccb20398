using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using System;
using Newtonsoft.Json;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class GameManager : Singleton<GameManager>
{
    const string TermsUrlKo = "https://studio.example/kkamnyang/legal/terms.html";
    const string TermsUrlEn = "https://studio.example/kkamnyang/legal/terms-en.html";
    const string PrivacyUrlKo = "https://studio.example/kkamnyang/legal/privacy.html";
    const string PrivacyUrlEn = "https://studio.example/kkamnyang/legal/privacy-en.html";
    const string SupportUrlKo = "https://studio.example/kkamnyang/support/";
    const string SupportUrlEn = "https://studio.example/kkamnyang/support/en.html";

    public enum URLType
    {
        QA,
        Terms,
        Privacy,
    }
    public static string URL(URLType type)
    {
        switch (type)
        {
            case URLType.QA:
                return TextManager.Instance.locale != Locale.KOR
                    ? SupportUrlEn : SupportUrlKo;
            case URLType.Terms:
                return TextManager.Instance.locale != Locale.KOR
                    ? TermsUrlEn : TermsUrlKo;
            case URLType.Privacy:
                return TextManager.Instance.locale != Locale.KOR
                    ? PrivacyUrlEn : PrivacyUrlKo;
        }

        return string.Empty;
    }

#region TestValue
    public string TestID = "";
    public int TestAdDays = 0;
    #endregion


    public enum ServerType
    {
        None,
        Dev,
        Test,
        Live
    }

    [SerializeField] ServerType _serverType;
    public ServerType serverType
    {
        get { return _serverType; }
        set
        {
            _serverType = value;

            ADManager.Instance.Initialize();
            isConnectReady = true;
        }
    }

    [Serializable]
    class ServerSetting
    {
        public ServerType server;
        public LogType[] logType;
        public bool report;
        public bool message;
        public bool simple;
        public bool isCheat;
        public bool defaultUnlock;
        public string chatUUID;
    }

    public bool buffFinish = false;

    public float defaultWidth = 1080;
    public float defaultHeight = 1920;

    private static Vector2 resolution;

    [SerializeField] GameObject[] independantObj;

    public bool deleteSave;
    public bool LOG = false;

    [SerializeField] float dragThresholdCM = 0.5f;
    const float inchToCm = 2.54f;


    public Rect GetSafeArea()
    {

        return Screen.safeArea;
    }


    private void RefreshResolution()
    {
        foreach (SafeArea safeArea in FindObjectsByType<SafeArea>(FindObjectsSortMode.None))
            safeArea.Refresh();


        if (BattleManager.HasInstance)
            BattleManager.Instance.UpdateMainTexture();
    }

    [SerializeField] EventSystem eventSystem;

    public bool isConnectReady = false;
    bool isReported = false;


    public bool isAuto
    {
        get
        {
            if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Auto, Chart.ContentsSubCategory.Main))
            {
                if (PlayerPrefs.GetInt("AUTO_SKILL") == 1)
                    PlayerPrefs.SetInt("AUTO_SKILL", 0);

                return false;
            }
            return PlayerPrefs.HasKey("AUTO_SKILL") &&
                   PlayerPrefs.GetInt("AUTO_SKILL") == 1;
        }
        set
        {
            DataManager.Instance.UpdateMissionCount(Chart.MissionType.Menu_Touch, 1, 9);
            PlayerPrefs.SetInt("AUTO_SKILL", value ? 1 : 0);
        }
    }

    public bool isAutoStageMove
    {
        get
        {
            if (!DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Stage, Chart.ContentsSubCategory.StageMoveAuto)
                || DataManager.Instance.RemainAutoStageMoveTime() == 0)
            {
                if (PlayerPrefs.GetInt("AUTO_STAGE_MOVE") == 1)
                    PlayerPrefs.SetInt("AUTO_STAGE_MOVE", 0);

                return false;
            }
            
            return PlayerPrefs.HasKey("AUTO_STAGE_MOVE") &&
                   PlayerPrefs.GetInt("AUTO_STAGE_MOVE") == 1;
        }
        set
        {
            PlayerPrefs.SetInt("AUTO_STAGE_MOVE", value ? 1 : 0);
            BattleManager.Instance.CheckAutoStageMove();
            UIManager.Instance.UpdateAutoStageMove();
        }
    }




    void SetDragThreshold()
    {
        if (eventSystem != null)
        {
            eventSystem.pixelDragThreshold = (int)(dragThresholdCM * Screen.dpi / inchToCm);
        }
    }

    public void DelayKillGame()
    {
        StartCoroutine(KillGame());
    }
    IEnumerator KillGame()
    {
        yield return Yielders.Get(5);
        Application.Quit();
    }


    [SerializeField] ServerSetting[] serverSettings;

    protected override void Awake()
    {
        base.Awake();

        if (!ReferenceEquals(Instance, this))
            return;

        System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("en-US");
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;

        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        Debug.unityLogger.filterLogType = LogType.Warning;

        if (deleteSave)
        {
            PlayerPrefs.DeleteAll();
        }
        DontDestroyOnLoad(gameObject);

        for (int i = 0; i < independantObj.Length; i++)
        {
            independantObj[i].transform.SetParent(null);
        }

        SetDragThreshold();

        GraphicsQuality.Initialize();
        StartCoroutine(GraphicsQuality.ProbeRoutine());

        Application.logMessageReceived -= LogCallback;
        Application.logMessageReceived += LogCallback;

        ADManager.Instance.Initialize();
    }

    protected override void OnDestroy()
    {
        Application.logMessageReceived -= LogCallback;
        base.OnDestroy();
    }

    public bool IsCurrentServerCheat
    {
        get
        {
            return serverSettings.SingleOrDefault(x => x.server == serverType).isCheat;
        }
    }
    public string CurrentChatUUID
    {
        get
        {
            return serverSettings.SingleOrDefault(x => x.server == serverType).chatUUID;
        }
    }
    public bool IsCurrentServerUnlock
    {
        get
        {
            return serverSettings.SingleOrDefault(x => x.server == serverType).defaultUnlock;
        }
    }

    void LogCallback(string condition, string stackTrace, LogType type)
    {
        var setting = serverSettings.SingleOrDefault((x) => x.server == serverType);

        if(setting != null && setting.logType.Contains(type))
        {
            if (setting.report && !isReported)
            {
                if (FirebaseFunctionsManager.HasInstance && FirebaseAuthManager.HasInstance
                    && FirebaseAuthManager.Instance.IsLoggedIn)
                {
                    isReported = true;
                    FirebaseFunctionsManager.Instance.ReportClientError(condition, stackTrace, type);
                }

            }

            if(setting.simple && PopupManager.HasInstance)
            {
                PopupManager.Instance.SimpleMessage(condition);
            }

            if(setting.message && PopupManager.HasInstance)
            {
                PopupManager.Instance.Message(condition + "\n" + stackTrace);
            }
        }
    }

    void SaveLog(string condition, string stackTrace)
    {
        if (!DataHandler.HasData("ErrorLog"))
        {
            DataHandler.SaveData("Start ErrorLog", "ErrorLog");

        }

        StartCoroutine(DataHandler.LoadData("ErrorLog", (log) =>
        {
            log += "\n" + System.DateTime.UtcNow.ToString() + "\n" + condition + "\n" + stackTrace;
            DataHandler.SaveData(log, "ErrorLog");
        }));
    }

    protected override void OnApplicationQuit()
    {
        Debug.Log("OnApplicationQuit");

        if (!hasAcknowledgedQuitSave)
            SaveBeforeSuspend();

        if (TextManager.Instance.IsInit)
            LocalNotificationManager.Instance.ScheduleNoti();

        BackendNotificationManager.Instance.Disconnect();

        base.OnApplicationQuit();
    }

    bool hasAcknowledgedQuitSave;
    
    bool isCheckResume = false;
    bool isCheckPause = false;
    bool isQuitSaveInProgress = false;

    float checkSleepTime = 0;
    bool isCharacterSleep;
    bool isSleepMode;
    int sleepModeTime = 300;
    int characterSleep = 10;

    const float IdleFrameCapSeconds = 30f;
    const float IdleFrameCapMaxStep = 0.5f;
    float idleFrameCapTimer;

    public void OnApplicationPause(bool pauseStatus)
    {
        Debug.Log("OnApplicationPause   pause : " + pauseStatus);

        if (pauseStatus)
            CheckPause();
        else
        {
            isCheckPause = false;

            ResetIdleFrameCap();
            CheckResume();
        }
    }

    public void OnApplicationFocus(bool focus)
    {
        Debug.Log("OnApplicationFocus focus : " + focus);
        
        if(focus == false)
            CheckPause();
        else
        {
            isCheckPause = false;

            ResetIdleFrameCap();
            CheckResume();
        }
    }

    void CheckPause()
    {
        if (isCheckPause || hasAcknowledgedQuitSave)
            return;
        
        isCheckPause = true;
        if(BackendManager.Instance.IsLoadComplete)
        {
            SaveBeforeSuspend();
        }

        if(TextManager.Instance.IsInit)
            LocalNotificationManager.Instance.ScheduleNoti();

        BackendNotificationManager.Instance.Disconnect();
    }
    void CheckResume()
    {
        if (isCheckResume)
            return;

        isCheckResume = true;

        if(BackendManager.Instance.IsLoadComplete)
        {
            if(CustomSceneManager.Instance.CurrentScene == CustomSceneManager.Scene.Main)
            {
                BackendManager.Instance.CheckAccessToken();

                BackendNotificationManager.Instance.Connect();
            }
        }

        LocalNotificationManager.Instance.CancelAwayReminders();

        StartCoroutine(UpdateOnlineTime());
    }




    [SerializeField]
    GradeData[] gradeDatas;
    [SerializeField]
    GradeInfo[] gradeInfos;
    [SerializeField]
    TierInfo[] tierInfos;
    [SerializeField]
    SkillGradeInfo[] skillGradeInfos;
    [SerializeField]
    SkillAttributeInfo[] skillAttributeInfos;
    [Serializable]
    public class GradeData
    {
        public GameData.Grade grade;
        public Color color;
        public Sprite rewardFrame;
        public Sprite equipmentFrame;
        public Sprite smallText;
        public Sprite largeText;
    }

    public float skillDistanceRate = 0.005f;
    public float skillRangeRate = 1.5f;

    public const int TierLength = 5;
    public float[] GachaRewardDelay;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !MilestoneFilm.SkipActive())
            OnEscapeKey();

        if (Input.GetKeyDown(KeyCode.Menu))
            OnApplicationPause(true);



        UpdateIdleFrameCap();

        if(CustomSceneManager.Instance.CurrentScene == CustomSceneManager.Scene.Main)
        {
            if (Input.anyKeyDown || Input.anyKey)
            {
                isCharacterSleep = false;
                isSleepMode = false;
                checkSleepTime = 0;

                if (UIManager.HasInstance)
                    UIManager.Instance.CharacterWakeup();
            }
            else
            {
                checkSleepTime += Time.deltaTime;

                if (checkSleepTime > characterSleep && isCharacterSleep == false)
                {
                    isCharacterSleep = true;

                    if (UIManager.HasInstance)
                        UIManager.Instance.CharacterSleep();
                }

                if (checkSleepTime > sleepModeTime && isSleepMode == false)
                {
                    isSleepMode = true;

                    checkSleepTime = 0;

                    if (DataManager.Instance.CheckUnlock(Chart.ContentsCategory.Saving_Mode, Chart.ContentsSubCategory.Main) && OptionManager.Instance.Get(OptionManager.Type.LOW_SPEC))
                        PopupManager.Instance.Open<PopupSleepmode>();
                }
            }
        }

        if (resolution.x != Screen.width || resolution.y != Screen.height)
        {
            resolution = new Vector2(Screen.width, Screen.height);
            RefreshResolution();
        }
    }

    void UpdateIdleFrameCap()
    {
        bool interacting = Input.touchCount > 0 || Input.anyKey;

        if(IsIdleFrameCapAllowed() == false || interacting)
        {
            ResetIdleFrameCap();
            return;
        }

        idleFrameCapTimer += Mathf.Min(Time.unscaledDeltaTime, IdleFrameCapMaxStep);

        if(idleFrameCapTimer >= IdleFrameCapSeconds)
            GraphicsQuality.SetIdle(true);
    }

    void ResetIdleFrameCap()
    {
        idleFrameCapTimer = 0;
        GraphicsQuality.SetIdle(false);
    }

    static bool IsIdleFrameCapAllowed()
    {
        if(CustomSceneManager.Instance.CurrentScene != CustomSceneManager.Scene.Main)
            return false;

        return BattleManager.HasInstance
            && BattleManager.Instance.type == BattleManager.Type.Normal;
    }

    void OnEscapeKey()
    {
        if (!PopupManager.Instance.ClosePopup())
        {
            if (CustomSceneManager.Instance.CurrentScene == CustomSceneManager.Scene.Arena)
            {
                Crow.Arena.ArenaBattleScene.Instance?.HandleBack();
                return;
            }

            if (!UIManager.HasInstance)
                PopupManager.Instance.Message(TextManager.Get("Popup/SystemMsg/Game_Exit/Title"), TextManager.Get("Popup/SystemMsg/Game_Exit/Desc"), true, (confirm) =>
                {
                    if (confirm)
                        RequestQuitAfterSave();
                });
            else
            {
                if (!UIManager.Instance.ClosePopup())
                {
                    if (BattleManager.HasInstance)
                    {
                        if (BattleManager.Instance.type == BattleManager.Type.Normal)
                            PopupManager.Instance.Message(TextManager.Get("Popup/SystemMsg/Game_Exit/Title"), TextManager.Get("Popup/SystemMsg/Game_Exit/Desc"), true, (confirm) =>
                            {
                                if (confirm)
                                    RequestQuitAfterSave();
                            });
                        else
                            PopupManager.Instance.Open<PopupDungeonExit>();
                    }
                    else
                    {
                        PopupManager.Instance.Message(TextManager.Get("Popup/SystemMsg/Game_Exit/Title"), TextManager.Get("Popup/SystemMsg/Game_Exit/Desc"), true, (confirm) =>
                        {
                            if (confirm)
                                RequestQuitAfterSave();
                        });
                    }
                }
            }
        }
    }
    


    private void OnEnable()
    {
    }

    private void OnDisable()
    {
    }
    IEnumerator UpdateOnlineTime()
    {
        yield return Yielders.EndOfFrame;

        const float resumeServerTimeTimeoutSeconds = 12f;
        float elapsed = 0f;
        while (!ACManager.Instance.isOnlineTime && elapsed < resumeServerTimeTimeoutSeconds)
        {
            elapsed += Time.unscaledDeltaTime;
            yield return Yielders.EndOfFrame;
        }

        isCheckResume = false;

        if (!ACManager.Instance.isOnlineTime)
        {
            Debug.LogWarning("[GameManager] Resume server-time refresh is still pending; continuing without blocking.");
            yield break;
        }

        if(BackendManager.Instance.IsLoadComplete)
            DataManager.Instance.SetOnlineTime();
    }

    void SaveBeforeSuspend()
    {
        if (BackendManager.Instance.IsLoadComplete)
            DataManager.Instance.SetOnlineTime();

        FirebaseUserDataManager.Instance.FlushForAppSuspend();
        FirebaseUserDataManager.FlushPendingSaveJournal();
    }

    void RequestQuitAfterSave()
    {
        if (isQuitSaveInProgress)
            return;

        if (!BackendManager.HasInstance || !BackendManager.Instance.IsLoadComplete
            || !FirebaseUserDataManager.HasInstance
            || !FirebaseAuthManager.HasInstance || !FirebaseAuthManager.Instance.IsLoggedIn)
        {
            Application.Quit();
            return;
        }

        isQuitSaveInProgress = true;

        if (PopupManager.HasInstance)
            PopupManager.Instance.Loading("", false, 2);

        DataManager.Instance.SetOnlineTime();
        FirebaseUserDataManager.Instance.FlushForAccountExit(success =>
        {
            isQuitSaveInProgress = false;

            if (PopupManager.HasInstance)
                PopupManager.Instance.CloseLoading();

            if (success)
            {
                hasAcknowledgedQuitSave = true;
                Application.Quit();
                return;
            }

            if (!PopupManager.HasInstance)
                return;

            PopupManager.Instance.Message(
                TextManager.Get("Popup/SystemMsg/Network_Error/Title"),
                TextManager.Get("Popup/SystemMsg/Network_Error/Desc"),
                false,
                _ => RequestQuitAfterSave());
            PopupManager.Instance.MessageButtonText(
                TextManager.Get("Popup/SystemMsg/Network_Error/Btn/Retry"),
                "",
                "");
        });
    }





    [SerializeField] OptionGradeInfo[] optionGradeInfos;

    public const int KnightPartsMaxCount = 30;

    public static void Log(string message)
    {
        Debug.Log(message);
    }
    public void SaveGame(UnityAction completeAction)
    {
    }
    public void SendingBugReport()
    {
        string targetAddress = "support@studio.example";
        string subject = EscapeURL("[Kkamnyang Knight] Support");
        string resultData = "";
        string body = EscapeURL(
            "Please describe the issue, when it occurred, and how to reproduce it.\n\n\n\n" +
            "________Device Model : " + SystemInfo.deviceModel +
            "\n\nDevice OS : " + SystemInfo.operatingSystem +
            "\n\nErrorLog : "  + PlayerPrefs.GetString("ERROR_LOG") +
            "\n\nPlayerData : " + resultData +
            "\n\n________");
        Application.OpenURL("mailto:" + targetAddress + "?subject=" + subject + "&body=" + body);
    }
    private string EscapeURL(string url)
        => UnityEngine.Networking.UnityWebRequest.EscapeURL(url).Replace("+", "%20");

    public Color GetGradeColor(GameData.Grade grade)
    {
        for (int i = 0; i < gradeDatas.Length; i++)
        {
            if (gradeDatas[i].grade == grade)
                return gradeDatas[i].color;
        }

        return Color.white;
    }

        public Sprite GetEquipmentFrame(GameData.Grade grade)
        {
            for (int i = 0; i < gradeDatas.Length; i++)
            {
                if (gradeDatas[i].grade == grade)
                    return gradeDatas[i].equipmentFrame;
            }

            return null;
        }

        public Sprite GetGradeSmallText(GameData.Grade grade)
        {
            for (int i = 0; i < gradeDatas.Length; i++)
            {
                if (gradeDatas[i].grade == grade)
                    return gradeDatas[i].smallText;
            }

            return null;
        }

        public Sprite GetGradeLargeText(GameData.Grade grade)
        {
            for (int i = 0; i < gradeDatas.Length; i++)
            {
                if (gradeDatas[i].grade == grade)
                    return gradeDatas[i].largeText;
            }

            return null;
        }

        public Sprite GetRewardFrame(GameData.Grade grade)
        {
            for (int i = 0; i < gradeDatas.Length; i++)
            {
                if (gradeDatas[i].grade == grade)
                    return gradeDatas[i].rewardFrame;
            }

            return null;
        }
    
    public void StartReadyReview()
    {
    }
    
    public void Review()
    {
#if UNITY_IOS
        UnityEngine.iOS.Device.RequestStoreReview();
#endif
    }


    public GradeInfo GetGradeInfo(int grade)
    {
        return gradeInfos.SingleOrDefault(x => x.grade == grade);
    }
    public GradeInfo GetCostGradeInfo(Chart.CostType type)
    {
        return gradeInfos.SingleOrDefault(x => x.grade == DataManager.Instance.GetCostGrade(type));
    }

    public TierInfo GetTierInfo(int tier)
    {
        return tierInfos.SingleOrDefault(x => x.tier == tier);
    }
    public SkillGradeInfo GetSkillGradeInfo(int grade)
    {
        return skillGradeInfos.SingleOrDefault(x => x.grade == grade);
    }
    public SkillAttributeInfo GetSkillAttributeInfo(Chart.SkillAttribute attribute)
    {
        return skillAttributeInfos.SingleOrDefault(x => x.attribute == attribute);
    }
    public OptionGradeInfo GetOptionGradeInfo(int grade)
    {
        return optionGradeInfos.SingleOrDefault(x => x.grade == grade);
    }



    [SerializeField]
    Sprite[] avatarBgSprites;
    
    public Sprite GetAvatarBGSprite(int idx)
    {
        if(idx >= 0 && idx < avatarBgSprites.Length && avatarBgSprites[idx] != null)
            return avatarBgSprites[idx];
        return avatarBgSprites.First();
    }
}

[Serializable]
public class GradeInfo
{
    public int grade;
    public Sprite bgSprite;
    public Color color;
    public string text;
    public Sprite frameSprite;
    public Sprite nameSprite;
}
[Serializable]
public class TierInfo
{
    public int tier;
    public Sprite tierSprite;
}

public class OfflineReward
{
    public int offlineTime;
    public int currentChapter;
    public int currentStage;
}

[Serializable]
public class SkillGradeInfo
{
    public int grade;
    public Sprite bgSprite;
    public Sprite frameSprite;
    public Sprite nameSprite;
    public Sprite randomSprite;
    public string text;
}
[Serializable]
public class SkillAttributeInfo
{
    public Chart.SkillAttribute attribute;
    public Sprite sprite;
    public Sprite spriteGray;
}
[Serializable]
public class OptionGradeInfo
{
    public int grade;
    public Sprite frameSprite;
}
