/*
 * Runs the battle scene as a singleton: it loads a stage map, places the player, spawns enemy
 * groups, counts battle seconds and kills, and decides clear or failure for each stage type.
 * GoStage is the single entry for switching stages: it raises stageTransitionVersion, stops the
 * previous stage's coroutines, fades out, and then runs LoadBackground, which instantiates the map
 * and calls Initialize. Initialize starts a per-type intro coroutine that ends by calling
 * CompleteStageInitialization, while RevealStageWhenReady polls for that flag before fading back
 * in. On Normal stages, non-boss kills and their rewards are batched and flushed in LateUpdate. A
 * guild boss preview mode swaps the map for three bosses whose HP is tracked by ledgers, and a
 * generation counter makes callbacks from a cancelled fight stop counting.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crow.Guild;
using Firebase.Auth;
using UnityEngine;
using UnityEngine.Events;
using UniRx;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

public class BattleManager : Singleton<BattleManager>
{
    /// <summary>
    /// Values are grouped in tens by stage family. GoStage requires a Dungeon chart row for every
    /// value except Normal and IdleRankStage, and it refuses GuildBossPreview outright.
    /// </summary>
    public enum Type
    {
        Normal = 0,
        SkillStage = 11,
        CoinStage = 12,
        EquipmentStage = 13,
        TreasureStage = 14,

        AvatarStage = 21,
        CostumeStage = 22,
        JobStage = 23,

        GateStage = 31,
        DefenseStage = 32,
        IdleRankStage = 33,

        RaidStage = 41,

        GuildBossPreview = 51
    }

    /// <summary>
    /// Dev-only combat preview. Uses the real battle controllers while progression
    /// writes are disabled by IsGuildBossPreviewMode.
    /// </summary>
    public bool IsGuildBossPreviewMode => type == Type.GuildBossPreview;
    /// <summary>
    /// Update, StartBattle and PauseBattle do nothing while the manager is in preview mode but this
    /// is false, for example after the run has ended and before the player returns to a normal
    /// stage.
    /// </summary>
    public bool IsGuildBossPreviewActive =>
        IsGuildBossPreviewMode && guildPreviewRun != null && guildPreviewRun.IsActive;
    /// <summary>
    /// Both properties are null when no run exists. Snapshot is called on every read, so each
    /// caller gets its own progress object.
    /// </summary>
    public GuildBossPreviewProgress CurrentGuildBossPreviewProgress => guildPreviewRun?.Snapshot();
    public string CurrentGuildBossPreviewRunId => guildPreviewRun?.RunId;
    /// <summary>
    /// Raised only by PublishGuildPreviewProgress, which calls each subscriber separately so that
    /// one throwing listener does not stop the others.
    /// </summary>
    public event System.Action<GuildBossPreviewProgress> GuildBossPreviewProgressChanged;

    /// <summary>
    /// Returns 0 when no manager exists. CancelGuildCombat raises the counter, so code that
    /// captures it when scheduling work can later tell whether that work belongs to a fight that
    /// has since been cancelled.
    /// </summary>
    public static int CurrentGuildCombatGeneration
    {
        get
        {
            return Singleton<BattleManager>.HasInstance
                ? Singleton<BattleManager>.Instance.guildCombatGeneration
                : 0;
        }
    }
    /// <summary>
    /// With no manager, every generation counts as current. Otherwise the value must match and
    /// combat must be open. Example: a callback captures 4, CancelGuildCombat raises the counter to
    /// 5, and this then returns false for that callback.
    /// </summary>
    public static bool IsGuildCombatGenerationCurrent(int generation)
    {
        return !Singleton<BattleManager>.HasInstance
            || (generation == Singleton<BattleManager>.Instance.guildCombatGeneration
                && Singleton<BattleManager>.Instance.IsGuildCombatOpen);
    }
    /// <summary>
    /// Always true outside preview mode. In preview mode, reading this property ticks the run
    /// first, which can end it and deliver its result, so reading it has side effects.
    /// </summary>
    public bool IsGuildCombatOpen
    {
        get
        {
            if (!IsGuildBossPreviewMode)
            {
                return true;
            }

            TickGuildBossPreview();
            return IsGuildBossPreviewActive && isBattle;
        }
    }
    /// <summary>
    /// Set in Start from the "Enemy_Body_Collision" constant, true only when that constant equals
    /// 1.
    /// </summary>
    public bool IsEnemyDynamicRigidbody = false;

    /// <summary>
    /// sharedMainTexture remembers the camera's original target so ReleaseRuntimeMainTexture can
    /// put it back. runtimeMainTexture is a private copy that gets resized, and mainTextureViews
    /// lists the RawImages that were switched over to that copy.
    /// </summary>
    RenderTexture sharedMainTexture;
    RenderTexture runtimeMainTexture;
    readonly List<RawImage> mainTextureViews = new List<RawImage>();

    public int currentChapter { get; private set; }
    public int currentStage { get; private set; }

    public Type type { get; private set; }
    public bool IsInitialSceneLoadFinished { get; private set; }
    public bool IsInitialSceneReady { get; private set; }
    /// <summary>
    /// Groups are taken from battleGroupPooler when a stage starts and handed back in Initialize,
    /// or when a preview starts.
    /// </summary>
    List<BattleGroup> currentBattleGroup = new List<BattleGroup>();
    ObjectPooler<BattleGroup> battleGroupPooler = new ObjectPooler<BattleGroup>("Prefabs/Battle/");
    /// <summary>
    /// Reused on every skill refresh. Its capacity of 6 is only an initial size, not a limit.
    /// </summary>
    readonly List<SkillList.Data> currentSkillBuffer = new List<SkillList.Data>(6);
    /// <summary>
    /// Collects Normal-stage non-boss kills and batchable rewards until FlushPendingNormalDeaths
    /// consumes them.
    /// </summary>
    readonly CombatDeathBatch normalDeathBatch = new CombatDeathBatch();
    readonly List<CombatReward> combatRewardFlushBuffer = new List<CombatReward>(8);
    /// <summary>
    /// One instance is refilled for each flushed reward before it is charged, so no reward object
    /// is allocated per kill.
    /// </summary>
    readonly CostItem.Data combatRewardChargeBuffer = new CostItem.Data();
    /// <summary>
    /// Holds rewards that CheckAutoStageMove claimed automatically. GetAutoRewards summarizes it,
    /// and ClearAutoRewards empties it.
    /// </summary>
    List<CostItem.Data> autoStageMoveRewards = new List<CostItem.Data>();
    /// <summary>
    /// Both timeouts are measured with Time.realtimeSinceStartup, so pausing game time or changing
    /// time scale does not stretch them.
    /// </summary>
    const float PRELOAD_TIMEOUT_SECONDS = 15f;
    const float STAGE_TRANSITION_TIMEOUT_SECONDS = 35f;

    /// <summary>
    /// Called at the start of every transition. RevealStageWhenReady waits for
    /// IsInitialSceneLoadFinished to become true again.
    /// </summary>
    void ResetStageInitializationState()
    {
        IsInitialSceneLoadFinished = false;
        IsInitialSceneReady = false;
    }

    /// <summary>
    /// IsInitialSceneLoadFinished becomes true on success and on failure alike; isReady is what
    /// tells them apart. TryStartGuildBossCombat only starts a preview when IsInitialSceneReady is
    /// true.
    /// </summary>
    void CompleteStageInitialization(bool isReady)
    {
        IsInitialSceneReady = isReady;
        IsInitialSceneLoadFinished = true;
    }

    [SerializeField] JoyStick joystick;
    [SerializeField] CharacterPlayer playerCharacter;
    [SerializeField] CharacterSpirit playerSpirit;
    public Background background;
    [SerializeField] string playerCharacterPath;
    [SerializeField] CameraController camController;
    Chart.StageInfo stageInfo;
    Coroutine stageRevealCoroutine;
    Coroutine stageInitializationCoroutine;
    /// <summary>
    /// Incremented by GoStage, by preview start and by account reset. Fade callbacks, the reveal
    /// coroutine and enemy preloading capture this value and stop if it has changed, so an older
    /// transition cannot finish on top of a newer one.
    /// </summary>
    int stageTransitionVersion;

    [SerializeField] float shakeDuration;
    Coroutine shakeCoroutine;

    public IntReactiveProperty currentProgressStageTime;
    public IntReactiveProperty currentProgressKill;
    public BattleSkillIndicator skillIndicator;
    [SerializeField] Camera mainCam;
    /// <summary>
    /// On Normal stages this multiplies the orthographic size, or the tangent of the half field of
    /// view, so the view is wider than in dungeons.
    /// </summary>
    const float NormalStageViewScale = 1.15f;
    [SerializeField] IndicatorManager indicatorManager;
    Coroutine stagePlayTimeCoroutine;

    /// <summary>
    /// Number of zoom option levels. DefaultZoom is half of it rounded by Mathf.RoundToInt, which
    /// rounds halves to even: a value of 5 gives RoundToInt(2.5) = 2.
    /// </summary>
    public int camZoomStep = 5;
    [SerializeField] float zoomMin = 4.7f;
    [SerializeField] float zoomMax = 10f;
    [SerializeField] float perspectiveFovMin = 35f;
    [SerializeField] float perspectiveFovMax = 60f;
    public List<Chart.CostType> skipDrop = new List<Chart.CostType>();

    /// <summary>
    /// The handler is removed before it is added so that the same handler is never registered
    /// twice. UpdateMainTexture runs immediately, so the render target matches the safe area before
    /// the first frame.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        Singleton<StatusManager>.Instance.UpdateBattleScore();
        UpdateMainTexture();
        GraphicsQuality.TierApplied -= UpdateMainTexture;
        GraphicsQuality.TierApplied += UpdateMainTexture;
        Singleton<MissionManager>.Instance.Initialize();
    }


    /// <summary>
    /// Without a DataManager, TestInitialize only marks the stage as ready and loads no map.
    /// Otherwise the collision flag is read before FirstInitialize starts the first stage.
    /// </summary>
    void Start()
    {
        if (Singleton<DataManager>.HasInstance == false)
        {
            TestInitialize();
        }
        else
        {
            IsEnemyDynamicRigidbody = Singleton<DataManager>.Instance.GetConstValue("Enemy_Body_Collision") == 1;
            FirstInitialize();
        }
    }

    /// <summary>
    /// Ends any preview as Aborted so its finished callback still receives a result, and removes
    /// the camera override. Pending Normal kills are flushed so their rewards reach DataManager
    /// before teardown.
    /// </summary>
    protected override void OnDestroy()
    {
        GraphicsQuality.TierApplied -= UpdateMainTexture;
        ReleaseRuntimeMainTexture();
        FinishGuildBossPreview(GuildBossPreviewEndReason.Aborted);
        RestoreGuildPreviewCamera();
        if (Singleton<SoundManager>.HasInstance)
        {
            Singleton<SoundManager>.Instance.StopAllSkillCastHum();
        }
        FlushPendingNormalDeaths();
        base.OnDestroy();
        timeObserver?.Dispose();
    }

    /// <summary>
    /// Resizes the camera target to the safe area times the render scale. For example, a 1080x2340
    /// safe area at scale 0.75 becomes 810x1755, and each side is at least 1 pixel. It does nothing
    /// when no RawImage shows the texture, and it returns early when the size already matches so
    /// the texture is not recreated.
    /// </summary>
    public void UpdateMainTexture()
    {
        if (mainCam == null || mainCam.targetTexture == null)
        {
            return;
        }

        if (!EnsureRuntimeMainTexture()) return;
        RenderTexture texture = mainCam.targetTexture;
        Rect safeArea = Singleton<GameManager>.Instance.GetSafeArea();
        float renderScale = GraphicsQuality.RenderScale;
        int width = Mathf.Max(1, Mathf.RoundToInt(safeArea.width * renderScale));
        int height = Mathf.Max(1, Mathf.RoundToInt(safeArea.height * renderScale));
        // The viewport is reset to the full target because the target texture is already sized to
        // the safe area.
        mainCam.rect = new Rect(0f, 0f, 1f, 1f);
        if (texture.IsCreated() && texture.width == width && texture.height == height) return;

        // Unity does not allow changing the size of a created RenderTexture, so the texture is
        // released, resized and created again.
        texture.Release();
        texture.width = width;
        texture.height = height;
        texture.Create();
    }

    /// <summary>
    /// Runs its setup only once, while runtimeMainTexture is null. It copies the original texture's
    /// descriptor and filtering into a new texture, so later resizing affects only this copy. Every
    /// RawImage, including inactive ones, that shows the original is switched to the copy, and so
    /// is the camera.
    /// </summary>
    bool EnsureRuntimeMainTexture()
    {
        if (runtimeMainTexture != null) return true;
        RenderTexture sourceTexture = mainCam.targetTexture;
        var views = Object.FindObjectsByType<RawImage>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);
        mainTextureViews.Clear();
        for (int index = 0; index < views.Length; index++)
        {
            if (views[index].texture == sourceTexture) mainTextureViews.Add(views[index]);
        }
        // With no view to update, a resized texture would be shown nowhere, so the shared texture
        // is left as it is and the caller skips resizing.
        if (mainTextureViews.Count == 0)
        {
            Debug.LogWarning("[BattleManager] No RawImage shows the battle texture; leaving it unscaled.");
            return false;
        }

        runtimeMainTexture = new RenderTexture(sourceTexture.descriptor)
        {
            name = sourceTexture.name + " (Runtime)",
            filterMode = sourceTexture.filterMode,
            wrapMode = sourceTexture.wrapMode
        };
        sharedMainTexture = sourceTexture;
        mainCam.targetTexture = runtimeMainTexture;
        for (int index = 0; index < mainTextureViews.Count; index++)
            mainTextureViews[index].texture = runtimeMainTexture;
        return true;
    }

    /// <summary>
    /// Hands back the original texture only to the camera and views that still point at the runtime
    /// copy, then releases and destroys the copy. After this, EnsureRuntimeMainTexture would build
    /// a new copy.
    /// </summary>
    void ReleaseRuntimeMainTexture()
    {
        if (runtimeMainTexture == null) return;
        if (mainCam != null && mainCam.targetTexture == runtimeMainTexture)
            mainCam.targetTexture = sharedMainTexture;
        for (int index = 0; index < mainTextureViews.Count; index++)
        {
            if (mainTextureViews[index] != null && mainTextureViews[index].texture == runtimeMainTexture)
                mainTextureViews[index].texture = sharedMainTexture;
        }
        mainTextureViews.Clear();
        runtimeMainTexture.Release();
        Destroy(runtimeMainTexture);
        runtimeMainTexture = null;
        sharedMainTexture = null;
    }

    /// <summary>
    /// The preview is ticked before anything else, because the tick can end the run and stop input
    /// for the rest of the frame. On IdleRankStage the joystick is ignored, and IdleRankIntro and
    /// CompleteSkill position the player instead.
    /// </summary>
    void Update()
    {
        TickGuildBossPreview();
        if (IsGuildBossPreviewMode && !IsGuildBossPreviewActive)
        {
            return;
        }

        if (playerCharacter != null)
        {
            if (type != Type.IdleRankStage)
            {
                playerCharacter.StickMove(joystick.GetMoveVector());
            }
        }
    }

    /// <summary>
    /// Because flushing happens once per frame, every non-boss kill in that frame is processed as
    /// one batch in ProcessEnemyKills.
    /// </summary>
    void LateUpdate()
    {
        FlushPendingNormalDeaths();
    }

    public CharacterPlayer GetPlayerCharacter()
    {
        return playerCharacter;
    }

    public Character GetDefenseObj()
    {
        return background.GetDefenseObj();
    }

    /// <summary>
    /// Starts the saved Normal stage without GoStage, so there is no fade, no version change and no
    /// stage-change log. LoadBackground ends by calling Initialize, which finishes setting up the
    /// stage.
    /// </summary>
    void FirstInitialize()
    {
        ResetStageInitializationState();
        Singleton<ACManager>.Instance.EnsureOnlineTimeForLaunch();
        Singleton<SoundManager>.Instance.PlayBGM("BGM_Main_Common");

        // 첫 진입시 최근 클리어 스테이지로 시작
        int stage = Singleton<DataManager>.Instance.GetNormalStageIdx();
        type = Type.Normal;
        stageInfo = Singleton<DataManager>.Instance.GetStageData(type, stage);
        currentChapter = stageInfo.Chapter_Info;
        currentStage = stageInfo.Idx;

        if (Singleton<DataManager>.Instance.IsCompleteGuideMission() == false)
        {
            Singleton<GuideTooltipManager>.Instance?.StartGuideShowTime();
        }

        if (backgroundCoroutine != null)
            StopCoroutine(backgroundCoroutine);
        backgroundCoroutine = StartCoroutine(LoadBackground());

        Singleton<DataManager>.Instance.UpdatePlayerLevel(); // 맵로딩 후 실행

        Singleton<UIManager>.Instance.CheckAuto();

        Singleton<MissionManager>.Instance.RegistKillProgress();

        Singleton<DataManager>.Instance.UpdateEventCoinType();
    }

    /// <summary>
    /// Reloads the current type and stage through GoStage. In preview mode it does nothing, because
    /// GoStage refuses the preview type.
    /// </summary>
    public void Retry()
    {
        if (IsGuildBossPreviewMode)
        {
            return;
        }

        GoStage(type, currentStage);
    }

    /// <summary>
    /// If the attendance popup is already open, it is only refreshed. Otherwise the popup opens
    /// automatically only on Normal stages, at most once for each attendance.lastDate value (stored
    /// in PlayerPrefs), only while the free reward has not been taken and only after attendance is
    /// unlocked.
    /// </summary>
    public void CheckOpenAttendance()
    {
        if (Singleton<PopupManager>.Instance.GetCurrentPopup<PopupAttendance>() != null)
        {
            Singleton<PopupManager>.Instance.UpdatePopup<PopupAttendance>();
            return;
        }

        if (type != Type.Normal)
        {
            return;
        }

        var attendance = Singleton<DataManager>.Instance.GetTable<User.AttendanceData>("AttendanceData");
        if (PlayerPrefs.HasKey("AUTO_OPEN_ATTENDANCE_DATE") && PlayerPrefs.GetString("AUTO_OPEN_ATTENDANCE_DATE") == attendance.lastDate)
        {
            return;
        }

        if (!attendance.rewardFree && Singleton<DataManager>.Instance.CheckUnlock(Chart.ContentsCategory.Attendance, Chart.ContentsSubCategory.Main))
        {
            Singleton<PopupManager>.Instance.OpenUnique<PopupAttendance>(null);
            PlayerPrefs.SetString("AUTO_OPEN_ATTENDANCE_DATE", attendance.lastDate);
        }
    }

    /// <summary>
    /// The single path for changing stages. Validation comes first, so a refused call leaves the
    /// current stage untouched. It then cancels the previous transition, switches type and stage
    /// data, logs the change, updates missions and music, and defers the map load until the
    /// fade-out has finished.
    /// </summary>
    public void GoStage(Type type, int stageId = 1)
    {
        // Ignored while LeaveGuildBossPreview is running, because that method is itself reached
        // from GoStage and must not start a second transition.
        if (guildLeaving)
        {
            return;
        }

        // The flag survives only for the return trip from a preview to the stage saved when the
        // preview began. Any other target clears it. While it is set, stage-change logging,
        // mission counters, the option preset change and mission UI refreshes are skipped.
        guildRestoringNormal = guildRestoringNormal && IsGuildBossPreviewMode
            && type == Type.Normal && stageId == guildNormalReturnStage;
        // A preview can only start through TryStartGuildBossAuthorized, never from here.
        if (type == Type.GuildBossPreview)
        {
            return;
        }
        if (type == Type.JobStage && !Singleton<DataManager>.Instance.CanEnterJobStage(stageId))
        {
            return;
        }
        switch (type)
        {
            case Type.Normal:
            case Type.IdleRankStage:
                break;
            default:
                if (Singleton<DataManager>.Instance.GetDungeonInfo(type) == null)
                {
                    Debug.LogError($"[BattleManager] GoStage aborted: no Dungeon chart row for {type}.");
                    return;
                }
                break;
        }

        // Tears down the preview actors and map before the new stage's data is loaded.
        if (IsGuildBossPreviewMode)
        {
            LeaveGuildBossPreview();
        }
        if (Singleton<SoundManager>.HasInstance)
        {
            Singleton<SoundManager>.Instance.StopAllSkillCastHum();
        }

        FlushPendingNormalDeaths();
        isBattle = false;

        var prevType = this.type;
        var prevStage = currentStage;

        // The new version makes every pending fade callback, reveal and enemy preload from earlier
        // calls give up. The matching coroutines are also stopped directly.
        int transitionVersion = ++stageTransitionVersion;
        if (backgroundCoroutine != null)
        {
            StopCoroutine(backgroundCoroutine);
            backgroundCoroutine = null;
        }
        if (stageRevealCoroutine != null)
        {
            StopCoroutine(stageRevealCoroutine);
            stageRevealCoroutine = null;
        }
        if (stageInitializationCoroutine != null)
        {
            StopCoroutine(stageInitializationCoroutine);
            stageInitializationCoroutine = null;
        }
        ResetStageInitializationState();

        this.type = type;
        // Cached status values are invalidated because the option preset and the skill set both
        // depend on the stage type.
        StatusManager.InvalidateIfPresent();
        stageInfo = Singleton<DataManager>.Instance.GetStageData(type, stageId);
        currentChapter = stageInfo.Chapter_Info;
        currentStage = stageInfo.Idx;

        // Logged only when the type or stage really changes, so a retry of the same stage is not
        // counted as a change.
        if (!guildRestoringNormal && (prevType != type || prevStage != currentStage))
        {
            Singleton<FirebaseManager>.Instance.Log("log_stage_change", new FirebaseManager.LogParam("from_type", ((int)prevType).ToString()),
                new FirebaseManager.LogParam("from_stage", prevStage.ToString()), new FirebaseManager.LogParam("to_type", ((int)type).ToString()),
                new FirebaseManager.LogParam("to_stage", currentStage.ToString()));
        }

        if (type == Type.Normal)
        {
            Singleton<SoundManager>.Instance.PlayBGM("BGM_Main_Common");
            if (!guildRestoringNormal)
            {
                Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Main_Stage_Enter, 1, stageId);
                Singleton<DataManager>.Instance.SetOnlineTime();

                // The first entry into a chapter and stage creates its mission progress entry. The
                // map-enter log is sent only on that first entry.
                var mission = Singleton<DataManager>.Instance.GetTable<User.StageMissionData>("StageJudgmentData");

                if (!mission.progress.ContainsKey(currentChapter))
                    mission.progress.Add(currentChapter, new Dictionary<int, User.MissionProgressType[]>());

                if (!mission.progress[currentChapter].ContainsKey(stageId))
                {
                    Singleton<FirebaseManager>.Instance.Log("log_map_enter", new FirebaseManager.LogParam("idx", stageId.ToString()));
                    mission.CreateProgress(currentChapter, stageId);
                }
            }
        }
        else
        {
            // Not null here, because the check above has already rejected dungeon types without a
            // chart row.
            Chart.DungeonInfo info = Singleton<DataManager>.Instance.GetDungeonInfo(type);
            if (type == Type.IdleRankStage)
                Singleton<SoundManager>.Instance.PlayBGM("BGM_IdleRank");
            else {
                switch (info.Category)
                {
                    case Chart.DungeonCategory.Normal:
                    case Chart.DungeonCategory.Special:
                        Singleton<SoundManager>.Instance.PlayBGM("BGM_Dungeon_Normal");
                        break;
                    case Chart.DungeonCategory.Boss:
                        Singleton<SoundManager>.Instance.PlayBGM("BGM_Dungeon_Boss");
                        break;
                }
            }

            // Dungeon_Enter is passed the stage id as its count and the type as its parameter,
            // while Dungeon_Any_Enter counts one entry.
            Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Dungeon_Enter, stageId, (int)type, false);
            Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Dungeon_Any_Enter, 1);
        }
        // Loading starts only after the fade-out. The version check drops this callback if another
        // GoStage happened during the fade, so only the latest stage is loaded. Active effects are
        // returned first so the old stage's effects do not remain on the new map.
        Singleton<UIManager>.Instance.FadeOut(() =>
        {
            if (transitionVersion != stageTransitionVersion)
            {
                return;
            }
            if (Singleton<EffectManager>.HasInstance)
            {
                Singleton<EffectManager>.Instance.ReturnActiveEffects();
            }
            backgroundCoroutine = StartCoroutine(LoadBackground());
            stageRevealCoroutine = StartCoroutine(RevealStageWhenReady(transitionVersion));
        });
    }

    /// <summary>
    /// Waits until initialization finishes, a newer transition starts, or 35 seconds of real time
    /// pass. A timeout is recorded as finished but not ready, and the screen fades in even after a
    /// failure, so the player is never left on a black screen. It then waits a frame, forces canvas
    /// layout and waits for the end of the frame, so the UI is laid out before it becomes visible.
    /// </summary>
    IEnumerator RevealStageWhenReady(int transitionVersion)
    {
        float deadline = Time.realtimeSinceStartup + STAGE_TRANSITION_TIMEOUT_SECONDS;
        while (transitionVersion == stageTransitionVersion
            && !IsInitialSceneLoadFinished
            && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }
        if (transitionVersion != stageTransitionVersion)
        {
            yield break;
        }
        if (!IsInitialSceneLoadFinished)
        {
            Debug.LogError($"[BattleManager] Stage transition initialization timed out after {STAGE_TRANSITION_TIMEOUT_SECONDS} seconds.");
            CompleteStageInitialization(false);
        }
        else if (!IsInitialSceneReady)
        {
            Debug.LogError("[BattleManager] Stage transition initialization failed.");
        }

        yield return null;
        Canvas.ForceUpdateCanvases();
        yield return Yielders.EndOfFrame;
        if (transitionVersion != stageTransitionVersion)
        {
            yield break;
        }

        stageRevealCoroutine = null;
        Singleton<UIManager>.Instance.FadeIn(null);
    }

    /// <summary>
    /// Only marks the stage ready. Used when no DataManager exists, so nothing waits on a map.
    /// </summary>
    void TestInitialize()
    {
        CompleteStageInitialization(true);
    }

    public CharacterAttack.Data GetPlayerSkillData(int id)
    {
        // SingleOrDefault returns null when no skill has the id and throws if two skills share it.
        return playerCharacter.GetSkillList().SingleOrDefault(x => x.id == id);
    }

    public CharacterSkill GetPlayerSkill(int id)
    {
        return playerCharacter?.GetSkill(id);
    }

    /// <summary>
    /// In preview mode, battle can only start while the run is active.
    /// </summary>
    public void StartBattle()
    {
        if (IsGuildBossPreviewMode && !IsGuildBossPreviewActive)
        {
            return;
        }
        isBattle = true;
    }

    /// <summary>
    /// Ends any preview as an account change before stopping battle.
    /// </summary>
    public void StopForAccountReset()
    {
        if (IsGuildBossPreviewMode)
        {
            ResetGuildPreviewForAccount();
        }
        if (Singleton<SoundManager>.HasInstance)
        {
            Singleton<SoundManager>.Instance.StopAllSkillCastHum();
        }
        isBattle = false;
    }

    [SerializeField]
    Vector3 defaultCharacterScale;

    /// <summary>
    /// Runs at the end of LoadBackground once the map exists. It prepares the player, resets the
    /// kill and time counters, returns the previous stage's groups and indicators to their pools,
    /// then branches by stage type. Each branch ends with a coroutine or a direct call that reaches
    /// CompleteStageInitialization.
    /// </summary>
    public void Initialize()
    {
        if (playerCharacter == null)
        {
            playerCharacter = (CharacterPlayer)characterPooler.Get(playerCharacterPath,
                transform, defaultCharacterScale, Vector3.zero);
        }

        playerCharacter.IsAuto = Singleton<GameManager>.Instance.isAuto;
        playerCharacter.gameObject.SetActive(true);
        // PC_Location is read as a pair of map coordinates and needs at least two entries.
        // Otherwise the map's own start position is used.
        if(stageInfo.PC_Location != null && stageInfo.PC_Location.Length > 1)
        {
            playerCharacter.SetPosition(background.GetPosition(stageInfo.PC_Location[0], stageInfo.PC_Location[1]));
        }
        else
        {
            playerCharacter.SetPosition(background.playerStartPosition.position);
        }

        // On the return trip from a preview the option preset is left unchanged, so the preset
        // chosen before the preview stays in place.
        if (!guildRestoringNormal)
        {
            Singleton<DataManager>.Instance.ChangeOptionPreset(type);
        }
        UpdatePlayerCharacterStat();
        playerCharacter.UpdateSkin();
        if (Singleton<UIManager>.HasInstance)
        {
            Singleton<UIManager>.Instance.UpdateCharacterSkin();
        }
        playerCharacter.Init();
        // Normal stages call SkillCoolAll, while every other type calls SkillCoolDownAll.
        if (type == Type.Normal)
            playerCharacter.SkillCoolAll();
        else
            playerCharacter.SkillCoolDownAll();

        currentProgressKill.Value = 0;

        // Restarting the timer also resets currentProgressStageTime to 0 before the new stage
        // starts.
        if (stagePlayTimeCoroutine != null)
        {
            StopCoroutine(stagePlayTimeCoroutine);
        }
        stagePlayTimeCoroutine = StartCoroutine(CheckStageTime());

        for (int i = 0; i < currentBattleGroup.Count; i++)
        {
            currentBattleGroup[i].RemoveCharacter();
            currentBattleGroup[i].gameObject.SetActive(false);

            battleGroupPooler.Put(currentBattleGroup[i]);
        }

        enemies.Clear();
        currentBattleGroup.Clear();
        indicatorManager.RemoveAll();
        // The idle-rank boss is already placed in the map, so it is registered as the only enemy
        // and initialization completes before the intro plays. The time observer checks the result
        // whenever the second count changes.
        if (type == Type.IdleRankStage)
        {
            needTime = stageInfo.Stage_Limit_time;
            if(timeObserver != null)
            {
                timeObserver.Dispose();
            }

            timeObserver = currentProgressStageTime.DistinctUntilChanged().Subscribe((_) =>
            {
                CheckDungeonClear();
            });

            CharacterEnemy boss = background.GetBossCharacter();

            boss.Init();

            Singleton<UIManager>.Instance.StageSetting(type, stageInfo, boss, needEnemyCount, needTime);

            AddEnemy(boss);
            background.SetBossData(stageInfo.GetEnemyGroups()[0].enemyDatas[0]);
            CompleteStageInitialization(true);
            stageInitializationCoroutine = StartCoroutine(IdleRankIntro());
        }
        else if (type == Type.DefenseStage)
        {
            // The defense object's HP is taken from the chart only when Defense_Hp is positive.
            var defenseObj = GetDefenseObj();
            if (defenseObj != null && stageInfo.Defense_Hp > 0)
            {
                defenseObj.GetHp().Set(stageInfo.Defense_Hp);
            }
            UpdateCameraZoom();
            camController.Target(playerCharacter.transform);
            spawnEnemyCount = 0;
            // needEnemyCount of 0 lets IsSpawnAvailable return true for as long as battle runs, so
            // defense waves have no kill target, and clearing depends only on surviving until the
            // time limit.
            needEnemyCount = 0;
            needTime = stageInfo.Stage_Limit_time;
            if (timeObserver != null)
            {
                timeObserver.Dispose();
            }

            timeObserver = currentProgressStageTime.DistinctUntilChanged().Subscribe((_) =>
            {
                CheckDungeonClear();
            });

            stageInitializationCoroutine = StartCoroutine(DefenseIntro());
        }
        else
        {
            // 기본 카메라 줌인
            UpdateCameraZoom();

            camController.Target(playerCharacter.transform);

            spawnEnemyCount = 0;
            // No time observer is created here for Normal stages. DelayStartBattle subscribes once
            // the groups exist and it knows whether a boss is present.
            if (type == Type.Normal)
            {
                needEnemyCount = 0;
                normalStageMissionData = Singleton<DataManager>.Instance.GetStageMissionDatas(currentStage);
                if (timeObserver != null)
                    timeObserver.Dispose();
                needTime = stageInfo.Stage_Limit_time;
            }
            else
            {
                // Other dungeons clear once Enemy_Count kills are reached within Stage_Limit_time.
                needEnemyCount = stageInfo.Enemy_Count;
                needTime = stageInfo.Stage_Limit_time;

                if (timeObserver != null)
                {
                    timeObserver.Dispose();
                }

                timeObserver = currentProgressStageTime.DistinctUntilChanged().Subscribe((_) =>
                {
                    CheckDungeonClear();
                });
            }

            stageInitializationCoroutine = StartCoroutine(DelayStartBattle());
            // Enemy preloading runs alongside DelayStartBattle rather than before it, so it does
            // not delay the start.
            StartEnemyPreload();
        }

        playerSpirit.UpdateSpirit();
        playerSpirit.SetCharacter(playerCharacter);

        Singleton<UIManager>.Instance.UpdateSkillSet();
        // On the return trip from a preview, only lock visuals are refreshed. The mission, guide
        // and attendance refreshes below are skipped.
        if (guildRestoringNormal)
        {
            if (Singleton<ContentLockManager>.HasInstance)
            {
                Singleton<ContentLockManager>.Instance.RefreshLockVisuals();
            }
            return;
        }

        Singleton<UIManager>.Instance.UpdateGuideMission();
        Singleton<UIManager>.Instance.UpdateAlertStageSelect();
        Singleton<UIManager>.Instance.UpdateStageMission(true);

        if (Singleton<ContentLockManager>.HasInstance)
        {
            Singleton<ContentLockManager>.Instance.UpdateContents();
        }

        var attendanceTable = Singleton<DataManager>.Instance.GetTable<User.AttendanceData>("AttendanceData");
        attendanceTable?.OpenNewAttendanceForExistingAccount();

        Singleton<DataManager>.Instance.CheckNewMissionWindowStart();

        CheckOpenAttendance();
    }

    Coroutine enemyPreloadCoroutine;
    const int EnemyPrewarmMultiplier = 1;

    /// <summary>
    /// Stops any earlier preload and starts a new one bound to the current transition version.
    /// </summary>
    void StartEnemyPreload()
    {
        if (enemyPreloadCoroutine != null)
        {
            StopCoroutine(enemyPreloadCoroutine);
        }

        enemyPreloadCoroutine = StartCoroutine(PreLoadStageEnemies(stageTransitionVersion));
    }

    /// <summary>
    /// Counts how often each resource name appears across all enemy groups and asks the character
    /// pool to prepare that many. For example, groups [A, A, B] and [A] give A = 3 and B = 1.
    /// Entries with a missing name are skipped, and the loop stops between resources once a newer
    /// transition begins.
    /// </summary>
    IEnumerator PreLoadStageEnemies(int transitionVersion)
    {
        Dictionary<string, int> totalSpawnCounts = new Dictionary<string, int>();
        Chart.EnemyGroup[] enemyGroups = stageInfo?.GetEnemyGroups();

        if (enemyGroups != null)
        {
            for (int groupIndex = 0; groupIndex < enemyGroups.Length; groupIndex++)
            {
                Chart.EnemyData[] enemyDatas = enemyGroups[groupIndex]?.enemyDatas;

                if (enemyDatas == null)
                {
                    continue;
                }

                for (int enemyIndex = 0; enemyIndex < enemyDatas.Length; enemyIndex++)
                {
                    string resourceName = enemyDatas[enemyIndex]?.info?.Res_Name;

                    if (string.IsNullOrEmpty(resourceName))
                    {
                        continue;
                    }

                    totalSpawnCounts.TryGetValue(resourceName, out var totalSpawnCount);
                    totalSpawnCounts[resourceName] = totalSpawnCount + 1;
                }
            }
        }

        foreach (var enemySpawn in totalSpawnCounts)
        {
            if (transitionVersion != stageTransitionVersion)
            {
                break;
            }

            // Async-only creation. Enemies stay inactive and are not rendered until BattleGroup spawns them.
            yield return characterPooler.PreLoadAsync(
                "Enemy/" + enemySpawn.Key,
                enemySpawn.Value,
                transform);
        }

        enemyPreloadCoroutine = null;
    }

    const string bossIntroAttackAniKey = "attack";
    /// <summary>
    /// Idle-rank boss attack motions are spaced between these two values in seconds; see
    /// IdleRankBossMotion.
    /// </summary>
    const float bossMotionIntervalMin = 3f;
    const float bossMotionIntervalMax = 7f;
    /// <summary>
    /// Set by IdleRankIntro. A value of Vector3.zero means unset, and CompleteSkill then does not
    /// move the player.
    /// </summary>
    Vector3 idleRankBattlePosition;
    Coroutine idleRankBossMotionCoroutine;
    Coroutine idleRankCameraLockCoroutine;

    /// <summary>
    /// Stops the motion and camera loops left from an earlier idle-rank run, then waits for the end
    /// of the frame so the newly loaded map has rendered. The camera zooms to 4.5 on the boss over
    /// 0.5 s, the boss plays its attack once and then loops idle, and the camera zooms out to 9 on
    /// the player over 0.8 s before battle begins.
    /// </summary>
    IEnumerator IdleRankIntro()
    {
        if (idleRankBossMotionCoroutine != null)
        {
            StopCoroutine(idleRankBossMotionCoroutine);
            idleRankBossMotionCoroutine = null;
        }
        if (idleRankCameraLockCoroutine != null)
        {
            StopCoroutine(idleRankCameraLockCoroutine);
            idleRankCameraLockCoroutine = null;
        }
        yield return Yielders.EndOfFrame;

        var boss = background.GetBossCharacter();

        camController.Zoom(4.5f, 0.5f, boss.transform);
        yield return Yielders.Get(0.6f);
        boss.SetAnimation(bossIntroAttackAniKey, false);
        boss.AddAnimation(boss.spineIdleKey, true, 0f);
        // Waits for the attack animation, but never less than 0.5 s, so a missing or very short
        // clip still leaves a pause.
        yield return Yielders.Get(Mathf.Max(boss.GetAnimationDuration(bossIntroAttackAniKey), 0.5f));

        camController.Zoom(9f, 0.8f, playerCharacter.transform);
        yield return Yielders.Get(0.8f);

        // 시작 순간 보스 방향의 사거리 90% 지점으로만 옮기고 이후 추격은 그대로 둔다.
        var start = BattlePlane.ToPlane(boss.transform.position);
        // The point lies on the line from the boss toward the player, at 90% of the player's
        // attack range from the boss. For example, a boss at (0,0), a player at (10,0) and a range
        // of 5 give (4.5,0). If both stand on the same spot, the direction is zero and the point
        // is the boss position.
        var player = BattlePlane.ToPlane(playerCharacter.transform.position);
        var direction = (player - start).normalized;
        idleRankBattlePosition = BattlePlane.ToWorldPosition(
            start + direction * playerCharacter.GetAttackRange() * 0.9f);

        Singleton<UIManager>.Instance.UpdateAlertBoss();
        StartBattle();

        // CompleteSkill later returns the player to this same position after each skill.
        playerCharacter.Move(idleRankBattlePosition);
        idleRankBossMotionCoroutine = StartCoroutine(IdleRankBossMotion(boss));
        idleRankCameraLockCoroutine = StartCoroutine(IdleRankCameraLock());
        stageInitializationCoroutine = null;
    }

    /// <summary>
    /// Keeps following the player until a target is within attack range, then fixes the camera on
    /// the player's position at that moment. If battle stops first, the camera is left unchanged.
    /// </summary>
    IEnumerator IdleRankCameraLock()
    {
        while (isBattle && !playerCharacter.HasAttackTarget(
            playerCharacter.GetAttackRange()))
        {
            yield return Yielders.EndOfFrame;
        }
        if (isBattle)
        {
            camController.Target(playerCharacter.transform.position);
        }
        idleRankCameraLockCoroutine = null;
    }

    /// <summary>
    /// Random.Range with integers excludes the upper bound, so the wait is 30 to 69 tenths, that is
    /// 3.0 to 6.9 seconds. The state is checked again after each wait, because battle may end or
    /// the boss may die while waiting.
    /// </summary>
    IEnumerator IdleRankBossMotion(CharacterEnemy boss)
    {
        while (isBattle && boss != null && boss.IsAlive)
        {
            float waitSeconds = UnityEngine.Random.Range(
                (int)(bossMotionIntervalMin * 10),
                (int)(bossMotionIntervalMax * 10)) * 0.1f;
            yield return Yielders.Get(waitSeconds);

            if (!isBattle || boss == null || !boss.IsAlive)
            {
                break;
            }

            boss.SetAnimation(bossIntroAttackAniKey, false);
            boss.AddAnimation(boss.spineIdleKey, true, 0f);
        }

        idleRankBossMotionCoroutine = null;
    }

    Coroutine backgroundCoroutine;

    /// <summary>
    /// Waits for the end of the frame, sets the UI, then marks initialization complete before
    /// spawning so the screen can fade in. isBattle is set before the groups are created, as it is
    /// in DelayStartBattle.
    /// </summary>
    IEnumerator DefenseIntro()
    {
        yield return Yielders.EndOfFrame;
        Singleton<UIManager>.Instance.StageSetting(type, stageInfo, null, needEnemyCount, needTime);
        CompleteStageInitialization(true);
        Singleton<UIManager>.Instance.UpdateAlertBoss();

        camController.isPause = false;
        camController.SnapToTarget();
        isBattle = true;

        // 오브젝트 배치
        var enemyGroups = stageInfo.GetEnemyGroups();
        for (int i = 0; i < enemyGroups.Length; i++)
        {
            BattleGroup bg = battleGroupPooler.Get("battle_group",
                transform, Vector3.one, Vector3.zero);
            bg.SetData(enemyGroups[i]);

            currentBattleGroup.Add(bg);
        }

        stageInitializationCoroutine = null;
    }

    /// <summary>
    /// Waits up to 15 s each for the skill asset preload and the frequent UI preload, stopping
    /// either one on timeout, and then spawns the groups. The skill preload is the one started by
    /// UpdatePlayerCharacterSkill during Initialize, which is still running here only when the
    /// skill set changed.
    /// </summary>
    IEnumerator DelayStartBattle()
    {
        float preloadDeadline = Time.realtimeSinceStartup + PRELOAD_TIMEOUT_SECONDS;
        while (skillPreloadCoroutine != null && Time.realtimeSinceStartup < preloadDeadline)
        {
            yield return null;
        }
        if (skillPreloadCoroutine != null)
        {
            Debug.LogWarning("[BattleManager] Skill asset preload timed out. Continuing with runtime fallback.");
            StopCoroutine(skillPreloadCoroutine);
            skillPreloadCoroutine = null;
        }

        if (Singleton<UIManager>.HasInstance)
        {
            bool uiPreloadComplete = false;
            Coroutine uiPreload = StartCoroutine(PreLoadFrequentUi(() => uiPreloadComplete = true));
            preloadDeadline = Time.realtimeSinceStartup + PRELOAD_TIMEOUT_SECONDS;
            while (!uiPreloadComplete && Time.realtimeSinceStartup < preloadDeadline)
            {
                yield return null;
            }
            if (!uiPreloadComplete)
            {
                Debug.LogWarning("[BattleManager] Frequent UI preload timed out. Continuing with runtime fallback.");
                StopCoroutine(uiPreload);
            }
        }

        // Let the first scene frame render before possibly synchronous Spine,
        // AudioClip, or prefab creation work during the first spawn wave.
        yield return Yielders.EndOfFrame;
        isBattle = true;
        {
            var enemyGroups = stageInfo.GetEnemyGroups();
            for (int i = 0; i < enemyGroups.Length; i++)
            {
                BattleGroup bg = battleGroupPooler.Get("battle_group",
                    transform, Vector3.one, Vector3.zero);
                bg.SetData(enemyGroups[i]);

                currentBattleGroup.Add(bg);
            }

            CharacterEnemy boss = null;
            // The first group that reports a boss decides whether this Normal stage is a boss
            // stage.
            for (int i = 0; i < currentBattleGroup.Count; i++)
            {
                boss = currentBattleGroup[i].GetBossCharacter();
                if (boss != null)
                {
                    break;
                }
            }

            if (type == Type.Normal)
            {
                // A ReactiveProperty sends its current value when subscribed. On the return trip
                // that first value is skipped, so the restored stage does not check missions or
                // the boss timeout against a stale time before the timer has produced a new value.
                System.IObservable<int> stageTime = guildRestoringNormal
                    ? currentProgressStageTime.Skip(1)
                    : currentProgressStageTime;
                if (boss != null)
                {
                    timeObserver = stageTime.DistinctUntilChanged().Subscribe((_) =>
                    {
                        CheckNormalBossClear();
                    });
                    // A boss stage shows one target and the time limit. A stage without a boss
                    // shows neither, and it tracks missions instead.
                    Singleton<UIManager>.Instance.StageSetting(type, stageInfo, boss, 1, needTime);
                }
                else
                {
                    timeObserver = stageTime.DistinctUntilChanged().Subscribe((_) =>
                    {
                        CheckStageMission();
                    });

                    Singleton<UIManager>.Instance.StageSetting(type, stageInfo, null, 0, 0);
                }

                // 보스 스폰 후 보스 유무 확인해서 체크하기 보스 스폰시 mission 체크 갱신되므로 현재 체크하고 있는 카운터에 대한 업데이트가 필요 함.
                if (!guildRestoringNormal)
                {
                    UpdateNormalStageMission();
                }
            }
            else
            {
                Singleton<UIManager>.Instance.StageSetting(type, stageInfo, boss, needEnemyCount, needTime);
            }
            Singleton<UIManager>.Instance.UpdateAlertBoss();
            CompleteStageInitialization(true);
            // The return trip ends here, so later GoStage calls behave normally.
            guildRestoringNormal = false;
            stageInitializationCoroutine = null;
        }
    }

    /// <summary>
    /// The completion callback sits in a finally block, so it also fires when the UI preload
    /// throws, and DelayStartBattle's wait loop then ends at once rather than at its timeout.
    /// </summary>
    IEnumerator PreLoadFrequentUi(System.Action onComplete)
    {
        try
        {
            yield return Singleton<UIManager>.Instance.PreLoadFrequentUiAsync();
        }
        finally
        {
            onComplete?.Invoke();
        }
    }

    /// <summary>
    /// After a skill, puts the idle-rank player back at the battle position chosen in
    /// IdleRankIntro. On other stage types, or before that position is set, it does nothing.
    /// </summary>
    public void CompleteSkill()
    {
        if (type == Type.IdleRankStage && idleRankBattlePosition != Vector3.zero)
        {
            playerCharacter.transform.position = idleRankBattlePosition;
        }
    }

    /// <summary>
    /// ResetSkill finishes all live projectiles and explosions before the old map is destroyed. The
    /// map prefab is loaded asynchronously from "Prefabs/Map/" plus Map_Img. If it is missing,
    /// initialization is marked finished but not ready, so RevealStageWhenReady still fades in. The
    /// camera is bounded by the map's sprite if it has one, otherwise by its rectangle, and then
    /// Initialize runs.
    /// </summary>
    IEnumerator LoadBackground()
    {
        ResetSkill();
        if (background != null)
        {
            background.KillTweener();
            Destroy(background.gameObject);
            background = null;
        }

        string mapPath = "Prefabs/Map/" + stageInfo.Map_Img;
        GameObject mapPrefab = null;

        yield return BundleManager.LoadGameObjectAsync(mapPath, asset =>
        {
            mapPrefab = asset;
        });

        if (mapPrefab == null)
        {
            Debug.LogError($"[BattleManager] Map prefab not found: {mapPath}");
            CompleteStageInitialization(false);
            backgroundCoroutine = null;
            yield break;
        }

        GameObject map = Instantiate(mapPrefab, transform);
        map.transform.position = Vector3.zero;
        this.background = map.GetComponent<Background>();

        if (this.background.camBound != null)
        {
            camController.SetBoundarySprite(this.background.camBound);
        }
        else
        {
            camController.SetBoundaryRect(this.background.bound);
        }

        Initialize();

        backgroundCoroutine = null;
    }

    /// <summary>
    /// needEnemyCount of 0 means there is no kill target. needTime is the stage limit in whole
    /// seconds and is compared with currentProgressStageTime.
    /// </summary>
    int needEnemyCount;
    int needTime;
    public int spawnEnemyCount = 0;

    /// <summary>
    /// Only one time subscription exists at a time; it is disposed before each replacement.
    /// </summary>
    System.IDisposable timeObserver;

    /// <summary>
    /// With 10 kills needed and 10 spawned this returns false; with 0 needed it returns true as
    /// long as battle runs. It always returns false while battle is stopped.
    /// </summary>
    public bool IsSpawnAvailable()
    {
        if (isBattle == false)
            return false;

        if (needEnemyCount <= 0)
            return true;

        return needEnemyCount > spawnEnemyCount;
    }

    public List<StageMissionList.Data> normalStageMissionData;

    /// <summary>
    /// Creates the player from the pool if it does not exist yet, so the stats can be set even
    /// before Initialize. All stat reads happen inside one passive-value scope and one profiler
    /// sample.
    /// </summary>
    public void UpdatePlayerCharacterStat()
    {
        using (RefreshCharacterMarker.Auto())
        {
            if (playerCharacter == null)
            {
                playerCharacter = (CharacterPlayer)characterPooler.Get(playerCharacterPath,
                    transform, defaultCharacterScale, Vector3.zero);
            }

            using (Singleton<StatusManager>.Instance.BeginPassiveValueScope())
            {
                playerCharacter.SetRecoverHP(Singleton<StatusManager>.Instance.Hp_Recover_Per_Second,
                    Singleton<StatusManager>.Instance.Hp_Recover_Per_Monster_Kill);
                playerCharacter.SetRecoverMP(Singleton<StatusManager>.Instance.Mp_Recover_Per_Second,
                    Singleton<StatusManager>.Instance.Mp_Recover_Per_Monster_Kill);
                playerCharacter.UpdateMoveSpeed();
                UpdatePlayerCharacterAttack();
                UpdatePlayerCharacterSkill();
            }
        }
    }

    public void UpdatePlayerCharacterAttack()
    {
        using (Singleton<StatusManager>.Instance.BeginPassiveValueScope())
        {
            playerCharacter.SetBasicAttack(
                Singleton<StatusManager>.Instance.Critical_Chance_Val,
                Singleton<StatusManager>.Instance.Upgrade_Critical_Chance_Val,
                Singleton<StatusManager>.Instance.Upgrade2_Critical_Chance_Val,
                Singleton<StatusManager>.Instance.Upgrade3_Critical_Chance_Val,
                Singleton<StatusManager>.Instance.ActualAttack,
                Singleton<StatusManager>.Instance.CriticalDamage,
                Singleton<StatusManager>.Instance.UpgradeCriticalDamage,
                Singleton<StatusManager>.Instance.Upgrade2CriticalDamage,
                Singleton<StatusManager>.Instance.Upgrade3CriticalDamage,
                Singleton<StatusManager>.Instance.BaseDamagePerAttackMin,
                Singleton<StatusManager>.Instance.BaseDamagePerAttackMax);
        }
    }

    /// <summary>
    /// The comparison is made before SetSkill, because afterwards the ids would always match. The
    /// asset preload restarts only when the skill set actually changed.
    /// </summary>
    public void UpdatePlayerCharacterSkill()
    {
        Singleton<DataManager>.Instance.FillCurrentSkillDatas(type, currentSkillBuffer);
        bool skillChanged = !playerCharacter.HasSameSkillIds(currentSkillBuffer);

        using (Singleton<StatusManager>.Instance.BeginPassiveValueScope())
        {
            playerCharacter.SetSkill(currentSkillBuffer);
        }
        if (skillChanged)
        {
            StartSkillAssetPreload();
        }
    }

    Coroutine skillPreloadCoroutine;

    /// <summary>
    /// Restarting replaces any unfinished preload, so only the latest skill set gets loaded.
    /// </summary>
    void StartSkillAssetPreload()
    {
        if (skillPreloadCoroutine != null)
        {
            StopCoroutine(skillPreloadCoroutine);
        }
        skillPreloadCoroutine = StartCoroutine(PreLoadCurrentSkillAssets());
    }

    /// <summary>
    /// Collects unique effect, sound and explosion paths from every skill, plus two base sounds and
    /// each skill's cast sound (id 0 when it has no attack data), then loads them one after
    /// another. For projectiles the largest count per path wins: skills needing 3 and 5 of the same
    /// projectile give 5. The finally block clears the handle even on an exception, so
    /// DelayStartBattle stops waiting.
    /// </summary>
    IEnumerator PreLoadCurrentSkillAssets()
    {
        try
        {
            CharacterSkill[] skillAssets = playerCharacter.GetSkillsForPreload();
            var effectPaths = new HashSet<string>();
            var soundPaths = new HashSet<string> { "SFX_Attack_Normal_Sword", "SFX_Skill_Cast_Loop" };
            var projectileCounts = new Dictionary<string, int>();
            var explosionPaths = new HashSet<string>();

            for (int i = 0; i < skillAssets.Length; i++)
            {
                CharacterSkill skill = skillAssets[i];
                soundPaths.Add(SoundManager.GetSkillCastSoundPath(skill.attackData?.id ?? 0));
                if (!string.IsNullOrEmpty(skill.PreloadEffectPath))
                {
                    effectPaths.Add(skill.PreloadEffectPath);
                }

                if (!string.IsNullOrEmpty(skill.PreloadSoundPath))
                {
                    soundPaths.Add(skill.PreloadSoundPath);
                }

                if (!string.IsNullOrEmpty(skill.PreloadFinishSoundPath))
                {
                    soundPaths.Add(skill.PreloadFinishSoundPath);
                }

                if (!string.IsNullOrEmpty(skill.PreloadProjectilePath))
                {
                    int requiredCount = skill.PreloadProjectileCount;
                    if (!projectileCounts.TryGetValue(skill.PreloadProjectilePath, out int currentCount) || requiredCount > currentCount)
                    {
                        projectileCounts[skill.PreloadProjectilePath] = requiredCount;
                    }
                }

                if (!string.IsNullOrEmpty(skill.PreloadExplosionPath))
                {
                    explosionPaths.Add(skill.PreloadExplosionPath);
                }
            }

            if (Singleton<EffectManager>.HasInstance)
            {
                if (!fieldCoinPoolPreloaded)
                {
                    // Warm every reward batch that a terminal reward might spawn.
                    int maximumVisibleBatches = stageInfo == null || stageInfo.Reward_Type == null ? 0 : stageInfo.Reward_Type.Length;
                    int equipmentBatches = stageInfo == null || stageInfo.Equipment_Id == null ? 0 : stageInfo.Equipment_Id.Length;
                    int eventCoinBatch = Singleton<DataManager>.Instance.eventCoinDropCostType == Chart.CostType.None ? 0 : 1;
                    int warmupBatches = Mathf.Max(4, maximumVisibleBatches + equipmentBatches + eventCoinBatch);
                    yield return Singleton<EffectManager>.Instance.PreLoadAsync("field_coin", warmupBatches);
                    fieldCoinPoolPreloaded = true;
                }

                foreach (string effectPath in effectPaths)
                {
                    yield return Singleton<EffectManager>.Instance.PreLoadAsync(effectPath, 1);
                }
            }

            // Compared by reference, so the reward sprites are loaded again only when a different
            // StageInfo object is in use.
            if (preloadedRewardStageInfo != stageInfo)
            {
                EffectCoinDrop.PreLoadStageRewardSprites(stageInfo);
                preloadedRewardStageInfo = stageInfo;
                yield return null;
            }

            if (Singleton<SoundManager>.HasInstance)
            {
                foreach (string soundPath in soundPaths)
                {
                    yield return Singleton<SoundManager>.Instance.PreLoadEffectAsync(soundPath);
                }
            }

            foreach (KeyValuePair<string, int> projectileStock in projectileCounts)
            {
                yield return projectilePooler.PreLoadAsync(projectileStock.Key, projectileStock.Value, transform);
            }

            // Each explosion pools one instance. Its prefab is then loaded again only to read the
            // sound path from it and preload that sound.
            foreach (string explosionPath in explosionPaths)
            {
                yield return explosionPooler.PreLoadAsync(explosionPath, 1, transform);

                GameObject explosionPrefab = null;
                yield return BundleManager.LoadGameObjectAsync("Prefabs/Explosion/" + explosionPath, asset =>
                {
                    explosionPrefab = asset;
                });
                Explosion explosionPreload = explosionPrefab != null
                    ? explosionPrefab.GetComponent<Explosion>()
                    : null;
                if (explosionPreload != null && Singleton<SoundManager>.HasInstance)
                {
                    yield return Singleton<SoundManager>.Instance.PreLoadEffectAsync(explosionPreload.SoundPath);
                }
            }
        }
        finally
        {
            skillPreloadCoroutine = null;
        }
    }

    public void ChargePlayerCharacterHP(double hp)
    {
        if (playerCharacter != null)
        {
            playerCharacter.ChargeHP(hp);
        }
    }

    public void ChargePlayerCharacterMP(double hp)
    {
        if (playerCharacter != null)
        {
            playerCharacter.ChargeMP(hp);
        }
    }

    public void UpdatePlayerCharacterSpeed()
    {
    }

    bool fieldCoinPoolPreloaded;
    Chart.StageInfo preloadedRewardStageInfo;
    bool isFlushingNormalDeaths;

    /// <summary>
    /// In preview mode, kills are handled by HandleGuildBossPreviewDeath instead. On Normal stages,
    /// non-boss kills are only counted here and processed at the next flush. Bosses and all other
    /// stage types are processed at once, with the enemy passed in so EquipmentStage can tell
    /// whether it was the boss.
    /// </summary>
    public void EnemyKill(CharacterEnemy enemy)
    {
        if (IsGuildBossPreviewMode)
        {
            return;
        }
        if (type == Type.Normal && enemy.enemyType != Chart.EnemyType.Boss)
        {
            normalDeathBatch.AddKill();
            return;
        }

        ProcessEnemyKills(enemy, 1);
    }

    /// <summary>
    /// Null rewards are ignored. Only COST and EQUIPMENT rewards on Normal stages are batched;
    /// anything else is charged immediately.
    /// </summary>
    public void QueueEnemyReward(CostItem.Data reward)
    {
        if (IsGuildBossPreviewMode)
        {
            return;
        }
        if (reward == null)
        {
            return;
        }

        bool canBatch = reward.type == CostItem.Type.COST || reward.type == CostItem.Type.EQUIPMENT;
        if (type != Type.Normal || !canBatch)
        {
            Singleton<DataManager>.Instance.ChargeCost(reward);
            return;
        }

        normalDeathBatch.AddReward(reward.type, reward.costType, reward.typeId, reward.amount);
    }

    /// <summary>
    /// Consumes the batched kill count and rewards, processes the kills, then charges each reward
    /// inside one DataManager reward batch and one background-save scope. The guard stops re-entry,
    /// since processing kills can reach GoStage, which flushes again. If DataManager is missing,
    /// the drained rewards are not charged, because the finally block clears the buffer.
    /// </summary>
    void FlushPendingNormalDeaths()
    {
        using var flushSample = PerfMarkers.KillFlush.Auto();
        if (isFlushingNormalDeaths)
        {
            return;
        }

        int killCount = normalDeathBatch.ConsumeKillCount();
        normalDeathBatch.DrainRewards(combatRewardFlushBuffer);
        if (killCount <= 0 && combatRewardFlushBuffer.Count == 0)
        {
            return;
        }

        isFlushingNormalDeaths = true;
        ContentLockManager.BeginBackgroundSaves();
        try
        {
            if (killCount > 0)
            {
                ProcessEnemyKills(null, killCount);
            }

            if (!Singleton<DataManager>.HasInstance)
            {
                return;
            }

            Singleton<DataManager>.Instance.BeginCombatRewardBatch();
            try
            {
                for (int index = 0; index < combatRewardFlushBuffer.Count; index++)
                {
                    CombatReward reward = combatRewardFlushBuffer[index];
                    combatRewardChargeBuffer.type = reward.Type;
                    combatRewardChargeBuffer.costType = reward.CostType;
                    combatRewardChargeBuffer.typeId = reward.TypeId;
                    combatRewardChargeBuffer.amount = reward.Amount;
                    // percent and duration are reset because the shared buffer keeps values from
                    // the previous reward.
                    combatRewardChargeBuffer.percent = 0;
                    combatRewardChargeBuffer.duration = 0;
                    Singleton<DataManager>.Instance.ChargeCost(combatRewardChargeBuffer);
                }
            }
            finally
            {
                Singleton<DataManager>.Instance.EndCombatRewardBatch();
            }
        }
        finally
        {
            combatRewardFlushBuffer.Clear();
            isFlushingNormalDeaths = false;
            ContentLockManager.EndBackgroundSaves();
        }
    }

    static readonly Unity.Profiling.ProfilerMarker RefreshCharacterMarker =
        new Unity.Profiling.ProfilerMarker("Combat.RefreshCharacter");

    /// <summary>
    /// Called with a null enemy for batched Normal kills and with the dying enemy otherwise. It
    /// adds to the kill counter and then checks the stage's rule: missions on Normal, a boss kill
    /// on EquipmentStage, and CheckDungeonClear for everything else. Counts of zero or below do
    /// nothing.
    /// </summary>
    void ProcessEnemyKills(CharacterEnemy enemy, int killCount)
    {
        using var processSample = PerfMarkers.ProcessEnemyKills.Auto();
        if (killCount <= 0)
        {
            return;
        }

        currentProgressKill.Value += killCount;
        if (type == Type.Normal)
        {
            CheckStageMission();
        }
        else if (type == Type.EquipmentStage)
        {
            // 보스가 죽으면 클리어 보상
            if (enemy != null && enemy.enemyType == Chart.EnemyType.Boss && needTime > currentProgressStageTime.Value)
            {
                isBattle = false;

                //치트 시 클리어 보상을 받지 못함.
                List<CostItem.Data> rewards = Singleton<DataManager>.Instance.ClearDungeon(type, currentStage, 1);
                // When ClearDungeon returns null, no result popup opens and no open missions are
                // counted, but the table transaction below still runs.
                if (rewards != null)
                {
                    Singleton<PopupManager>.Instance.Open<PopupDungeonResult>(x => x.SetData(true,
                        Singleton<DataManager>.Instance.GetDungeonInfo(type),
                        Singleton<DataManager>.Instance.GetDungeonStageData(type, currentStage),
                        rewards));
                    Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Dungeon_Open, currentStage + 1, (int)type, false);
                    Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Dungeon_Any_Open, currentStage + 1, (int)type);
                }
                // 서버에 스테이지 정보가 저장될 수 있도록 즉시 저장하거나 스테이지 변환시 저장하도록 함.
                Singleton<BackendManager>.Instance.TransactionTable();
            }
        }
        else
        {
            CheckDungeonClear();
        }

        if (playerCharacter != null)
        {
            playerCharacter.EnemyKill(killCount);
        }

        // 몬스터 처치 누적
        if (Singleton<DataManager>.HasInstance)
        {
            Singleton<DataManager>.Instance.AddMonsterKill(killCount);
        }
    }

    /// <summary>
    /// Battle stops in every case. The reward popup, stage clear and log happen only on a Normal
    /// stage with a living player, and the game then moves to the Normal stage index that
    /// DataManager returns.
    /// </summary>
    public void BossKill(List<CostItem.Data> reward)
    {
        if (IsGuildBossPreviewMode)
        {
            return;
        }
        isBattle = false;
        if (type != Type.Normal || !playerCharacter.IsAlive)
        {
            return;
        }

        var fb = Util.GetFBRewardLog(reward);

        Singleton<PopupManager>.Instance.Open<PopupReward>(x => x.SetData(reward));

        Singleton<DataManager>.Instance.ClearNormalBossStage(stageInfo.Idx);
    
        Singleton<FirebaseManager>.Instance.Log("log_map_boss", new FirebaseManager.LogParam("idx", currentStage.ToString()),
            new FirebaseManager.LogParam("result", "1"), new FirebaseManager.LogParam("reward_type", fb.types),
            new FirebaseManager.LogParam("before_quan", fb.before), new FirebaseManager.LogParam("reward_quan", fb.amount),
            new FirebaseManager.LogParam("after_quan", fb.after));

        //다음 스테이지 이동
        GoStage(Type.Normal, Singleton<DataManager>.Instance.GetNormalStageIdx());
    }

    /// <summary>
    /// Runs only on Normal stages whose chart type is also Normal, so boss stages skip mission
    /// checks.
    /// </summary>
    public void UpdateNormalStageMission()
    {
        if (type == Type.Normal && Singleton<DataManager>.Instance.GetStageData(Type.Normal, currentStage).Stage_Type == Chart.StageType.Normal)
        {
            normalStageMissionData = Singleton<DataManager>.Instance.GetStageMissionDatas(currentStage);
            CheckStageMission();
            CheckAutoStageMove();
        }
    }

    /// <summary>
    /// Only acts when auto stage move is on. Any failed mission makes it move to the next auto
    /// stage, or refresh the mission UI when there is none. Completed missions are claimed, charged
    /// and added to autoStageMoveRewards, and the stage widens the min and max range. When no
    /// mission is left unclaimed, the game also moves on.
    /// </summary>
    public void CheckAutoStageMove()
    {
        if (Singleton<GameManager>.Instance.isAutoStageMove)
        {
            if (normalStageMissionData.Exists(x => x.progress == User.MissionProgressType.Failed))
            {
                Chart.StageInfo move = Singleton<DataManager>.Instance.GetNextAutoStageInfo();
                if (move != null)
                {
                    GoStage(Type.Normal, move.Idx);
                }
                else
                {
                    Singleton<UIManager>.Instance.UpdateStageMission(true);
                }
            }
            else if (normalStageMissionData.Exists(x => x.progress == User.MissionProgressType.Complete))
            {
                for (int i = 0; i < normalStageMissionData.Count; i++)
                {
                    if (normalStageMissionData[i].progress == User.MissionProgressType.Complete)
                    {
                        Singleton<DataManager>.Instance.ReceiveStageMission(currentStage, normalStageMissionData[i].idx);
                        Singleton<DataManager>.Instance.ChargeCost(normalStageMissionData[i].reward);
                        Singleton<UIManager>.Instance.UpdateStageMission(true);
                        autoStageMoveRewards.Add(normalStageMissionData[i].reward);
                        autoStageMin = currentStage;
                        autoStageMax = currentStage;
                        // autoStageCount grows by one for each stage whose missions have all been
                        // received.
                        if (Singleton<DataManager>.Instance.IsAllReceiveStageMission(currentStage))
                        {
                            autoStageCount++;
                        }
                        Singleton<UIManager>.Instance.UpdateAlertAutoStageMoveReward();
                    }
                }
            }
            if (!normalStageMissionData.Exists(x => x.progress != User.MissionProgressType.Received))
            {
                Chart.StageInfo move = Singleton<DataManager>.Instance.GetNextAutoStageInfo();
                if (move != null)
                {
                    GoStage(Type.Normal, move.Idx);
                }
                else
                {
                    Singleton<UIManager>.Instance.UpdateStageMission(true);
                }
            }
        }
    }

    /// <summary>
    /// idx is 1-based: idx 1 refers to element 0. Only a Complete mission on the current stage
    /// becomes Received.
    /// </summary>
    public void ReceiveStageMissionReward(int stage, int idx)
    {
        if (stage == currentStage && normalStageMissionData[idx - 1].progress == User.MissionProgressType.Complete)
        {
            normalStageMissionData[idx - 1].progress = User.MissionProgressType.Received;
        }
    }

    /// <summary>
    /// On a Normal boss stage, reaching the time limit counts as a boss timeout: battle stops, the
    /// game returns to DataManager's Normal stage index, and a result of "3" is logged.
    /// </summary>
    void CheckNormalBossClear()
    {
        if (needTime <= currentProgressStageTime.Value)
        {
            isBattle = false;
            //로비로...
            GoStage(Type.Normal, Singleton<DataManager>.Instance.GetStageIdx(Type.Normal));

            Singleton<FirebaseManager>.Instance.Log("log_map_boss", new FirebaseManager.LogParam("idx", currentStage.ToString()), new FirebaseManager.LogParam("result", "3"));
        }
    }

    int _autoStageMin;
    int _autoStageMax;

    /// <summary>
    /// The setter only lowers the value, and 0 means unset. Setting 5, then 3, then 7 leaves 3.
    /// autoStageMax below only raises its value. ClearAutoRewards writes the fields directly,
    /// because the max setter would ignore 0.
    /// </summary>
    public int autoStageMin
    {
        get
        {
            return _autoStageMin;
        }
        set
        {
            if (_autoStageMin == 0 || _autoStageMin > value)
            {
                _autoStageMin = value;
            }
        }
    }

    public int autoStageMax
    {
        get
        {
            return _autoStageMax;
        }
        set
        {
            if (_autoStageMax == 0 || _autoStageMax < value)
            {
                _autoStageMax = value;
            }
        }
    }
    public int autoStageCount { get; private set; }

    /// <summary>
    /// Walks the missions in order. A mission completes when kills &gt;= count and time &lt;= its
    /// time. It fails when kills &lt; count and time &gt; its time. Once one fails, every later
    /// unresolved mission fails in the same pass. For example, with count 50 and time 60, 50 kills
    /// at 30 s completes it and 40 kills at 61 s fails it. Short of kills but still within the
    /// time, it stays None.
    /// </summary>
    void CheckStageMission()
    {
        using var checkSample = PerfMarkers.CheckStageMission.Auto();
        if (normalStageMissionData == null)
        {
            return;
        }

        bool isFailed = false;
        bool isChanged = false;

        for (int i = 0; i < normalStageMissionData.Count; i++)
        {
            if (normalStageMissionData[i].progress == User.MissionProgressType.None)
            {
                if (isFailed == true)
                {
                    normalStageMissionData[i].progress = User.MissionProgressType.Failed;
                    isChanged = true;
                }
                else
                {
                    if (normalStageMissionData[i].count <= currentProgressKill.Value && currentProgressStageTime.Value <= normalStageMissionData[i].time)
                    {
                        normalStageMissionData[i].progress = User.MissionProgressType.Complete;
                        isChanged = true;

                        Singleton<DataManager>.Instance.CompleteStageMission(currentStage, normalStageMissionData[i].idx);
                        // A completion can trigger an automatic stage move while the loop is still
                        // running.
                        CheckAutoStageMove();
                        //StageSelect 팝업 갱신 (Complete 메시지 갱신)
                        Singleton<PopupManager>.Instance.UpdatePopup<PopupStageSelect>();
                        Singleton<UIManager>.Instance.UpdateAlertStageSelect();
                    }

                    if (normalStageMissionData[i].count > currentProgressKill.Value && currentProgressStageTime.Value > normalStageMissionData[i].time)
                    {
                        Singleton<UIManager>.Instance.UpdateGuideMission();
                        normalStageMissionData[i].progress = User.MissionProgressType.Failed;
                        isFailed = true;
                        isChanged = true;
                    }
                }
            }
        }

        // StageSelect 팝업 갱신 (스테이지 클리어 실패 메시지 갱신)
        if (isFailed)
        {
            Singleton<PopupManager>.Instance.UpdatePopup<PopupStageSelect>();
            CheckAutoStageMove();
        }

        Singleton<UIManager>.Instance.UpdateStageMission(isChanged);
    }

    public bool isBattle { get; private set; }

    public void PauseBattle(bool isPause)
    {
        if (IsGuildBossPreviewMode && !IsGuildBossPreviewActive)
        {
            return;
        }
        isBattle = !isPause;
    }

    /// <summary>
    /// Called by the time observers whenever the second count changes, and after each dungeon kill.
    /// Defense clears when the player is alive at the time limit; if ClearDungeon returns null, the
    /// game goes back to Normal. Other kill dungeons clear on reaching needEnemyCount before the
    /// limit. IdleRankStage and EquipmentStage are excluded here, because they end on the time
    /// limit and on the boss kill.
    /// </summary>
    void CheckDungeonClear()
    {
        if (IsGuildBossPreviewMode)
        {
            return;
        }
        if (isBattle == false || type == Type.Normal)
            return;

        if (type == Type.DefenseStage && needTime <= currentProgressStageTime.Value && playerCharacter != null && playerCharacter.IsAlive)
        {
            isBattle = false;

            //치트 시 클리어 보상을 받지 못함.
            List<CostItem.Data> rewards = Singleton<DataManager>.Instance.ClearDungeon(type, currentStage, 1);
            if (rewards != null)
            {
                Singleton<PopupManager>.Instance.Open<PopupDungeonResult>(x => x.SetData(true,
                    Singleton<DataManager>.Instance.GetDungeonInfo(type),
                    Singleton<DataManager>.Instance.GetDungeonStageData(type, currentStage),
                    rewards));

                // 서버에 스테이지 정보가 저장될 수 있도록 즉시 저장하거나 스테이지 변환시 저장하도록 함.
                Singleton<BackendManager>.Instance.TransactionTable();
            }
            else
            {
                GoStage(Type.Normal, Singleton<DataManager>.Instance.GetNormalStageIdx());
            }
            return;
        }
        else if ((type != Type.IdleRankStage && type != Type.EquipmentStage && type != Type.DefenseStage && needEnemyCount <= currentProgressKill.Value && needTime > currentProgressStageTime.Value))
        {
            isBattle = false;
            //치트 시 클리어 보상을 받지 못함.
            List<CostItem.Data> rewards = Singleton<DataManager>.Instance.ClearDungeon(type, currentStage, 1);
            if (rewards != null)
            {
                Singleton<PopupManager>.Instance.Open<PopupDungeonResult>(x => x.SetData(true,
                    Singleton<DataManager>.Instance.GetDungeonInfo(type),
                    Singleton<DataManager>.Instance.GetDungeonStageData(type, currentStage),
                    rewards));

                // 서버에 스테이지 정보가 저장될 수 있도록 즉시 저장하거나 스테이지 변환시 저장하도록 함.
                Singleton<BackendManager>.Instance.TransactionTable();
            }
        }

        // Reaching the limit ends the run. For idle rank, the record is the negated current boss
        // HP (HP -1500 gives 1500). It is saved only when it beats the stored score, and a result
        // popup shows both values. Other dungeons show a failure popup and log result "3".
        if (currentProgressStageTime.Value >= needTime)
        {
            isBattle = false;
            if (type == Type.IdleRankStage)
            {
                bool canEnter = false;
                // When canEnter ends up true, inside the ranking reset time window and with more
                // than the prepare duration left before the next day (non-Live servers) or the
                // next week (Live), a message is shown, the record is skipped and the game returns
                // to Normal.
                if (ExtensionMethods.IsRankingResetTime(Singleton<ACManager>.Instance.dateTimeUtc))
                {
                    if (Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live)
                    {
                        if (ExtensionMethods.GetRemainTimeNextDayUtc(Singleton<ACManager>.Instance.dateTimeUtc) > ExtensionMethods.rankingResetPrepareDuration)
                        {
                            canEnter = true;
                        }
                    }
                    else if (ExtensionMethods.GetRemainTimeNextWeekUtc(Singleton<ACManager>.Instance.dateTimeUtc) > ExtensionMethods.rankingResetPrepareDuration)
                    {
                        canEnter = true;
                    }
                }
                if (canEnter)
                {
                    Singleton<PopupManager>.Instance.Message(TextManager.Get("Popup/Notice/Dungeon/IdleRankStage/Reset/Enter_Impossible"), x => GoStage(Type.Normal, Singleton<DataManager>.Instance.GetNormalStageIdx()));
                    return;
                }
                else
                {
                    double currentRecord = -background.GetBossCharacter().GetHp().currentHP;
                    //기록 판정
                    User.RankData rank = Singleton<DataManager>.Instance.GetTable<User.RankData>("RankData");
                    double oldRecord = rank.GetCurrentIdleRankScore();
                    if (oldRecord < currentRecord)
                    {
                        Singleton<DataManager>.Instance.GetTable<User.RankData>("RankData").UpdateScoreIdleRank(currentRecord);
                    }

                    Singleton<PopupManager>.Instance.Open<PopupDungeonResult>(x =>
                    {
                        x.SetData(false, Singleton<DataManager>.Instance.GetDungeonInfo(type), Singleton<DataManager>.Instance.GetDungeonStageData(type, currentStage), null);
                        x.SetIdleRankDamage(currentRecord, oldRecord);
                    });
                    Singleton<FirebaseManager>.Instance.Log("log_dg_result", new FirebaseManager.LogParam("idx", Singleton<DataManager>.Instance.GetDungeonTableId(type).ToString()),
                        new FirebaseManager.LogParam("result", "1"),
                        new FirebaseManager.LogParam("rec_now", currentRecord.ToCurrencyString()),
                        new FirebaseManager.LogParam("rec_season", oldRecord.ToCurrencyString()));
                }
                Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Dungeon_Clear, currentStage, (int)type, false);
                Singleton<BackendManager>.Instance.TransactionTable();
            }
            else
            {
                Singleton<PopupManager>.Instance.Open<PopupDungeonResult>(x => x.SetData(false,
                    Singleton<DataManager>.Instance.GetDungeonInfo(type),
                    Singleton<DataManager>.Instance.GetDungeonStageData(type, currentStage), null));

                Singleton<FirebaseManager>.Instance.Log("log_dg_result", new FirebaseManager.LogParam("idx", Singleton<DataManager>.Instance.GetDungeonTableId(type).ToString()),
                    new FirebaseManager.LogParam("stage", currentStage.ToString()), new FirebaseManager.LogParam("result", "3"));
            }
        }
    }

    /// <summary>
    /// Counts whole seconds of active battle only: time spent with isBattle false is not counted.
    /// For example, 2.7 s of battle gives 2. The loop ends when the player dies or is missing,
    /// which freezes the counter.
    /// </summary>
    IEnumerator CheckStageTime()
    {
        currentProgressStageTime.Value = 0;
        float time = 0;
        while (playerCharacter != null && playerCharacter.IsAlive)
        {
            yield return null;
            if (isBattle)
            {
                time += Time.deltaTime;
                currentProgressStageTime.Value = Mathf.FloorToInt(time);
            }
        }

        stagePlayTimeCoroutine = null;
    }

    public List<StageMissionList.Data> GetStageMissionDatas()
    {
        return normalStageMissionData;
    }

    public void PlayerCharacterAuto(bool isAuto)
    {
        if (playerCharacter != null)
        {
            playerCharacter.IsAuto = isAuto;
        }
    }

    public List<Character> GetEnemies()
    {
        return enemies;
    }

    /// <summary>
    /// Preview actors and the preview player are handled first. When the player dies, battle stops.
    /// On a Normal stage, an open popup or an early guide step sends the player back one stage,
    /// skipping a boss stage (10 → 9, or 8 if 9 is a boss; stage 1 stays 1). Otherwise the fail
    /// popup opens, if no scene change is under way. Enemies are removed from the list and
    /// indicators, then returned to the pool.
    /// </summary>
    public void PutCharacter(Character character)
    {
        if (TryPutGuildPreviewCharacter(character))
        {
            return;
        }

        if (character.GetType() == typeof(CharacterPlayer))
        {
            bool wasBattle = isBattle;
            isBattle = false;
            if (type == Type.Normal)
            {
                if (Singleton<PopupManager>.Instance.GetCurrentPopup() != null
                    || Singleton<UIManager>.Instance.GetPopupCount() > 0
                    || Singleton<DataManager>.Instance.GetGuideIdx() <= 1)
                {
                    int stage = currentStage > 1 ? currentStage - 1 : currentStage;
                    if (Singleton<DataManager>.Instance.GetStageData(Type.Normal, stage).Stage_Type == Chart.StageType.Boss)
                    {
                        stage--;
                    }
                    GoStage(Type.Normal, stage);
                }
                else if (Singleton<CustomSceneManager>.Instance.state == CustomSceneManager.State.None)
                {
                    Singleton<PopupManager>.Instance.Open<PopupStageFail>(null);
                }

                if (Singleton<DataManager>.Instance.GetStageData(Type.Normal, currentStage).Stage_Type == Chart.StageType.Normal)
                {
                    Singleton<FirebaseManager>.Instance.Log("log_map_defeat", new FirebaseManager.LogParam("idx", currentStage.ToString()));
                }
                else
                {
                    Singleton<FirebaseManager>.Instance.Log("log_map_boss", new FirebaseManager.LogParam("idx", currentStage.ToString()),
                        new FirebaseManager.LogParam("result", "2"));
                }
                return;
            }

            // If battle had already stopped, for example after a defense clear, the player's
            // removal does not open a failure popup.
            if (type == Type.DefenseStage && !wasBattle)
            {
                return;
            }

            Singleton<PopupManager>.Instance.Open<PopupDungeonResult>(x => x.SetData(false,
                Singleton<DataManager>.Instance.GetDungeonInfo(type),
                Singleton<DataManager>.Instance.GetDungeonStageData(type, currentStage), null));

            Singleton<FirebaseManager>.Instance.Log("log_dg_result", new FirebaseManager.LogParam("idx", Singleton<DataManager>.Instance.GetDungeonTableId(type).ToString()),
                new FirebaseManager.LogParam("stage", currentStage.ToString()), new FirebaseManager.LogParam("result", "2"));
            return;
        }

        if (enemies.Contains(character))
        {
            enemies.Remove(character);
        }
        indicatorManager.RemoveEnemy(character.transform);
        characterPooler.Put(character);
    }

    public void ShakeCam(float strength)
    {
        if (Singleton<OptionManager>.Instance.Get(OptionManager.Type.CAM_SHAKE))
        {
            camController.Shake(shakeDuration, strength);
        }
    }

    /// <summary>
    /// A new delayed shake replaces one that is still waiting; the camera shake option is checked
    /// when the shake is scheduled.
    /// </summary>
    public void ShakeCam(float strength, float delay)
    {
        if (Singleton<OptionManager>.Instance.Get(OptionManager.Type.CAM_SHAKE))
        {
            if (shakeCoroutine != null)
            {
                StopCoroutine(shakeCoroutine);
            }
            shakeCoroutine = StartCoroutine(DelayShakeCam(strength, delay));
        }
    }

    IEnumerator DelayShakeCam(float strength, float delay)
    {
        yield return Yielders.Get(delay);
        ShakeCam(strength);
        shakeCoroutine = null;
    }

    public void ChangeSkin(string skinName)
    {
        playerCharacter.SetSkin(skinName);
    }

    public void UpdateSkin()
    {
        playerCharacter.UpdateSkin();
    }

    public void UpdateSpirit()
    {
        playerSpirit.UpdateSpirit();
    }

    /// <summary>
    /// Active projectiles and explosions are tracked so that ResetSkill can finish every live one
    /// when the stage changes.
    /// </summary>
    public Projectile GetProjectile(string path)
    {
        Projectile projectile = projectilePooler.Get(path);
        currentProjectiles.Add(projectile);
        return projectile;
    }

    public void PutProjectile(Projectile projectile)
    {
        currentProjectiles.Remove(projectile);
        projectilePooler.Put(projectile);
    }

    public Explosion GetExplosion(string path)
    {
        Explosion explosion = explosionPooler.Get(path);
        currentExplosions.Add(explosion);
        return explosion;
    }

    public void PutExplosion(Explosion explosion)
    {
        currentExplosions.Remove(explosion);
        explosionPooler.Put(explosion);
    }

    /// <summary>
    /// Works on array copies, because finishing an object may change the tracked lists while the
    /// loop runs. Entries that are null or destroyed are skipped.
    /// </summary>
    void ResetSkill()
    {
        if (Singleton<SoundManager>.HasInstance)
        {
            Singleton<SoundManager>.Instance.StopAllSkillCastHum();
        }

        Projectile[] projectiles = currentProjectiles.ToArray();
        for (int i = 0; i < projectiles.Length; i++)
        {
            if (projectiles[i] != null)
            {
                projectiles[i].Complete();
            }
        }

        Explosion[] explosions = currentExplosions.ToArray();
        for (int i = 0; i < explosions.Length; i++)
        {
            if (explosions[i] != null)
            {
                explosions[i].Complete();
            }
        }
    }

    public Character GetCharacter(string path)
    {
        return characterPooler.Get(path, transform, defaultCharacterScale, Vector3.zero);
    }

    public void DragSkillButton(CharacterSkill skill, float angle, float distance)
    {
        skillIndicator.ShowIndicator(skill, angle, distance, playerCharacter.transform.position);
    }

    public void Skill(int id, float angle, float distance)
    {
        if (playerCharacter != null && playerCharacter.IsAlive)
        {
            playerCharacter.Skill(id, angle, distance);
        }
        skillIndicator.Hide();
    }

    public void Skill(int id)
    {
        if (playerCharacter != null && playerCharacter.IsAlive)
        {
            playerCharacter.Skill(id);
        }
        skillIndicator.Hide();
    }

    public float GetEnemyAngle()
    {
        return playerCharacter.GetEnemyAngle();
    }

    public int DefaultZoom => Mathf.RoundToInt(camZoomStep * 0.5f);

    /// <summary>
    /// Does nothing while the preview camera override is active. The zoom option runs from 1 to
    /// camZoomStep and maps to 0..1: with 5 steps, option 3 gives 0.5. In orthographic mode that is
    /// 7.35, or 8.4525 on Normal stages. In perspective mode Normal widens the FOV: 60° has tan 30°
    /// = 0.5774, times 1.15 is 0.664, so the FOV becomes about 67.2°.
    /// </summary>
    public void UpdateCameraZoom()
    {
        if (guildPreviewCamera != null)
        {
            return;
        }

        float zoomRate = (float)(Singleton<OptionManager>.Instance.GetNum(OptionManager.Type.CAM_ZOOM) - 1) / (float)(camZoomStep - 1);
        if (mainCam.orthographic)
        {
            float size = Mathf.Lerp(zoomMin, zoomMax, zoomRate);
            mainCam.orthographicSize = type == Type.Normal ? size * NormalStageViewScale : size;
            return;
        }

        float fov = Mathf.Lerp(perspectiveFovMin, perspectiveFovMax, zoomRate);
        if (type == Type.Normal)
        {
            float halfHeight = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * NormalStageViewScale;
            fov = 2f * Mathf.Atan(halfHeight) * Mathf.Rad2Deg;
        }
        mainCam.fieldOfView = fov;
    }

    public Camera GetMainCam()
    {
        return mainCam;
    }

    public void FadeBG(float duration)
    {
        background.Fadeout(duration);
    }

    public void AddEnemyIndicator(Transform tr)
    {
        indicatorManager.AddEnemy(tr);
    }

    public void AddEnemy(Character character)
    {
        enemies.Add(character);
    }

    public List<CostItem.Data> GetAutoRewards()
    {
        // The stored list is replaced by the result of Summary, so later additions go to that
        // result.
        autoStageMoveRewards = autoStageMoveRewards.Summary();
        return autoStageMoveRewards;
    }

    public void ClearAutoRewards()
    {
        autoStageMoveRewards.Clear();
        _autoStageMin = 0;
        _autoStageMax = 0;
        autoStageCount = 0;
        Singleton<UIManager>.Instance.UpdateAlertAutoStageMoveReward();
    }

    List<Character> enemies = new List<Character>();
    ObjectPooler<Character> characterPooler = new ObjectPooler<Character>("Prefabs/Character/");
    ObjectPooler<Projectile> projectilePooler = new ObjectPooler<Projectile>("Prefabs/Projectile/");
    ObjectPooler<Explosion> explosionPooler = new ObjectPooler<Explosion>("Prefabs/Explosion/");
    List<Projectile> currentProjectiles = new List<Projectile>();
    List<Explosion> currentExplosions = new List<Explosion>();
    public ObjectPooler<CharacterSkill> skillPooler = new ObjectPooler<CharacterSkill>("Prefabs/Battle/Skill/");
    /// <summary>
    /// The three bosses of the running preview, instantiated under the preview map rather than
    /// taken from a pool.
    /// </summary>
    readonly List<CharacterEnemy> guildPreviewActors = new List<CharacterEnemy>(3);
    /// <summary>
    /// Lets each boss death credit the player only once.
    /// </summary>
    readonly HashSet<CharacterEnemy> guildPreviewDeaths = new HashSet<CharacterEnemy>();
    GuildBossPreviewRun guildPreviewRun;
    GameObject guildPreviewMap;
    System.IDisposable guildPreviewCamera;
    bool guildRestoringNormal;
    int guildNormalReturnStage;
    /// <summary>
    /// The account uid and data generation at preview start. Every tick compares them with the
    /// current account, and a mismatch resets the preview.
    /// </summary>
    string guildPreviewUid;
    int guildPreviewAccountGeneration = -1;
    int guildCombatGeneration;
    /// <summary>
    /// guildResultDelivered makes the finished callback run at most once per run.
    /// guildTerminalProgressPublished does the same for the final progress event.
    /// </summary>
    bool guildResultDelivered;
    bool guildTerminalProgressPublished;
    /// <summary>
    /// Set during LeaveGuildBossPreview. GoStage and ReturnFromGuildBossPreview refuse to act while
    /// it is true.
    /// </summary>
    bool guildLeaving;
    System.Action<GuildBossPreviewResult> guildPreviewFinished;

    /// <summary>
    /// Always refuses and returns false with an error message. A preview can only start through
    /// TryStartGuildBossAuthorized.
    /// </summary>
    public bool TryStartGuildBossPreview(
        Crow.Guild.GuildBossPreviewEncounter encounter,
        GameObject mapPrefab,
        System.Action<Crow.Guild.GuildBossPreviewResult> finished,
        out string error)
    {
        error = "길드 보스 미리보기는 Dev 계정에서만 실행할 수 있습니다.";
        return false;
    }

    /// <summary>
    /// Rejects an empty session id, a start time that is not finite or lies in the future, or 120 s
    /// or more of monotonic time since the start. With a start of 100, a call at 219.9 passes and
    /// one at 220 fails. The session id becomes the run id.
    /// </summary>
    public bool TryStartGuildBossAuthorized(
        Crow.Guild.GuildBossPreviewEncounter encounter,
        GameObject mapPrefab,
        string sessionId,
        double startedAtMonotonic,
        System.Action<Crow.Guild.GuildBossPreviewResult> finished,
        out string error)
    {
        error = "서버 전투 시간이 종료되었습니다.";
        if (string.IsNullOrEmpty(sessionId)
            || double.IsNaN(startedAtMonotonic)
            || double.IsInfinity(startedAtMonotonic)
            || startedAtMonotonic > Time.realtimeSinceStartupAsDouble
            || Time.realtimeSinceStartupAsDouble - startedAtMonotonic >= 120.0)
        {
            return false;
        }
        return TryStartGuildBossCombat(
            encounter, mapPrefab, sessionId, startedAtMonotonic,
            finished, out error);
    }

    /// <summary>
    /// All validation happens before any state changes, so a refusal leaves the Normal stage
    /// running. It requires play mode, a readable account, a ready Normal stage with a player,
    /// stage 1 to 30, a duration of 120, a 64-character lowercase hex catalog generation and
    /// exactly three bosses. The map must carry a GuildBossMap that validates itself and must hold
    /// no pre-placed enemies or battle groups.
    /// </summary>
    bool TryStartGuildBossCombat(
        Crow.Guild.GuildBossPreviewEncounter encounter,
        GameObject mapPrefab,
        string runId,
        double startedAtMonotonic,
        System.Action<Crow.Guild.GuildBossPreviewResult> finished,
        out string error)
    {
        error = "길드 보스 전투를 시작할 계정 상태를 확인해 주세요.";
        if (!Application.isPlaying || !TryReadGuildPreviewAccount(
            out string previewUid, out int previewGeneration))
        {
            return false;
        }
        if (type != Type.Normal || !IsInitialSceneReady || playerCharacter == null)
        {
            error = "일반 전투 준비가 끝난 뒤 미리보기를 시작해 주세요.";
            return false;
        }
        if (encounter == null
            || encounter.Stage < 1 || encounter.Stage > 30
            || encounter.DurationSeconds != 120
            || !IsGuildPreviewGeneration(encounter.CatalogGeneration)
            || encounter.Bosses == null || encounter.Bosses.Count != 3)
        {
            error = "길드 보스 미리보기 데이터가 올바르지 않습니다.";
            return false;
        }
        GuildBossMap map = mapPrefab != null
            ? mapPrefab.GetComponent<GuildBossMap>()
            : null;
        if (map == null || !map.TryValidate(out error))
        {
            return false;
        }
        if (mapPrefab.GetComponentsInChildren<CharacterEnemy>(true).Length != 0
            || mapPrefab.GetComponentsInChildren<BattleGroup>(true).Length != 0)
        {
            error = "미리보기 맵에는 미리 배치된 적 또는 추가 소환 그룹을 둘 수 없습니다.";
            return false;
        }

        var definitions = new GuildBossPreviewEnemy[3];
        var enemyCharts = new Chart.EnemyInfo[3];
        // Each boss must have the id at its index, a prefab with CharacterEnemy, and a positive
        // finite attack. Its base HP must parse and its chart row must be a boss. Every failure,
        // including parse exceptions, is caught below as one error.
        int[] bossIds = { 201001, 201005, 201015 };
        try
        {
            for (int index = 0; index < 3; index++)
            {
                GuildBossPreviewEnemy boss = encounter.Bosses[index];
                if (boss == null || boss.Prefab == null
                    || boss.EnemyId != bossIds[index]
                    || boss.Prefab.GetComponent<CharacterEnemy>() == null
                    || boss.Attack <= 0
                    || double.IsNaN(boss.Attack)
                    || double.IsInfinity(boss.Attack))
                {
                    throw new System.ArgumentException();
                }
                GuildBossHpLedger.ParseBaseHp(boss.BaseHp);
                enemyCharts[index] = Singleton<DataManager>.Instance.GetEnemyInfo(
                    boss.EnemyId);
                if (enemyCharts[index] == null
                    || enemyCharts[index].Enemy_Type
                        != Chart.EnemyType.Boss)
                {
                    throw new System.ArgumentException();
                }
                // A ledger is built here only to check that it accepts the base HP scaled by
                // BossHpDownPer; if construction throws, the boss is rejected.
                new GuildBossHpLedger(
                    boss.BaseHp,
                    double.Parse(
                        boss.BaseHp,
                        System.Globalization.CultureInfo.InvariantCulture)
                    * Singleton<StatusManager>.Instance.BossHpDownPer);
                definitions[index] = new GuildBossPreviewEnemy(
                    boss.EnemyId,
                    boss.BaseHp,
                    boss.Attack,
                    boss.Prefab);
            }
        }
        catch (System.Exception)
        {
            error = "보스 HP, 공격력 또는 프리팹을 확인해 주세요.";
            return false;
        }

        // From here on the preview starts. The return stage is remembered, and pending kills are
        // flushed while the type is still Normal, so they are charged under Normal rules.
        int previewStage = encounter.Stage;
        string catalogGeneration = encounter.CatalogGeneration;
        guildNormalReturnStage = currentStage;
        guildRestoringNormal = false;
        FlushPendingNormalDeaths();

        try
        {
            // The camera override is acquired before any teardown, so if it fails the Normal stage
            // is still intact.
            guildPreviewCamera = camController.BeginFramingOverride(
                Vector3.zero, 28f, 55f);
        }
        catch (System.Exception)
        {
            error = "길드 보스 미리보기 카메라를 준비하지 못했습니다.";
            return false;
        }

        // Raising the version makes pending transitions give up. Coroutines stop, pending combat
        // is cancelled, and live skill objects, groups and enemies go back to their pools. The
        // enemy list is walked backwards because PutCharacter removes entries from it.
        isBattle = false;
        stageTransitionVersion++;
        StopGuildPreviewTransitionWork();
        CancelGuildCombat();
        ResetSkill();
        if (Singleton<EffectManager>.HasInstance)
        {
            Singleton<EffectManager>.Instance.ReturnActiveEffects();
        }
        foreach (BattleGroup battleGroup in currentBattleGroup)
        {
            battleGroup.RemoveCharacter();
            battleGroup.gameObject.SetActive(false);
            battleGroupPooler.Put(battleGroup);
        }
        for (int index = enemies.Count - 1; index >= 0; index--)
        {
            Character enemy = enemies[index];
            if (enemy == null)
            {
                enemies.RemoveAt(index);
                continue;
            }
            enemy.gameObject.SetActive(false);
            PutCharacter(enemy);
        }
        currentBattleGroup.Clear();
        enemies.Clear();
        indicatorManager.RemoveAll();
        if (background != null)
        {
            background.KillTweener();
            background.gameObject.SetActive(false);
            Destroy(background.gameObject);
        }

        // From this point IsGuildBossPreviewMode is true, so EnemyKill, QueueEnemyReward, Retry
        // and CheckDungeonClear do nothing.
        type = Type.GuildBossPreview;
        StatusManager.InvalidateIfPresent();
        guildPreviewUid = previewUid;
        guildPreviewAccountGeneration = previewGeneration;
        guildPreviewFinished = finished;
        guildResultDelivered = false;
        guildTerminalProgressPublished = false;
        try
        {
            guildPreviewMap = Instantiate(mapPrefab, transform);
            guildPreviewMap.transform.position = Vector3.zero;
            guildPreviewMap.SetActive(true);
            var mapAuthoring = guildPreviewMap.GetComponent<GuildBossMap>();
            background = mapAuthoring.Background;
            Vector3 framingFocus = background.playerStartPosition.position;
            foreach (Transform bossSpawn in mapAuthoring.BossSpawnPoints)
            {
                framingFocus += bossSpawn.position;
            }
            // The focus is the average of the player start and the spawn points, divided by 4 for
            // the player plus three bosses. For example, player (0,0,0) and bosses (3,0,0),
            // (6,0,0), (3,0,6) give (3,0,1.5).
            camController.SetFramingOverrideFocus(framingFocus / 4f);
            if (background.camBound != null)
            {
                camController.SetBoundarySprite(background.camBound);
            }
            else
            {
                camController.SetBoundaryRect(background.bound);
            }

            // A stand-alone StageInfo with 3 enemies and a 120 s limit, so no map image or enemy
            // groups are loaded.
            stageInfo = new Chart.StageInfo
            {
                Idx = previewStage,
                Enemy_Count = 3,
                Stage_Limit_time = 120
            };
            playerCharacter.SetPosition(background.playerStartPosition.position);
            UpdatePlayerCharacterStat();
            playerCharacter.UpdateSkin();
            playerCharacter.Init();
            playerCharacter.SkillCoolDownAll();
            UpdateCameraZoom();
            camController.Target(playerCharacter.transform);

            var ledgers = new GuildBossHpLedger[3];
            for (int index = 0; index < 3; index++)
            {
                // Bosses are created under the preview map, so destroying the map removes them. An
                // old ledger is unbound before SetData. Each boss's ledger is built from its base
                // HP and the max HP it has after Init.
                var enemy = Instantiate(
                    definitions[index].Prefab,
                    mapAuthoring.BossSpawnPoints[index].position,
                    Quaternion.identity,
                    guildPreviewMap.transform).GetComponent<CharacterEnemy>();
                guildPreviewActors.Add(enemy);
                enemy.GetHp().UnbindGuildBossLedger();
                enemy.SetData(new Chart.EnemyData
                {
                    enemyId = definitions[index].EnemyId,
                    info = enemyCharts[index],
                    hp = double.Parse(definitions[index].BaseHp, System.Globalization.CultureInfo.InvariantCulture),
                    damage = definitions[index].Attack
                });
                enemy.Init();
                enemy.IsAuto = true;
                enemy.ChasePlayer(playerCharacter);
                ledgers[index] = new GuildBossHpLedger(
                    definitions[index].BaseHp,
                    enemy.GetHp().maxHP);
                AddEnemy(enemy);
                AddEnemyIndicator(enemy.transform);
            }
            guildPreviewRun = new GuildBossPreviewRun(
                runId, previewStage, catalogGeneration,
                ledgers, startedAtMonotonic);
            // The generation is captured once. The ledger callbacks stop counting after
            // CancelGuildCombat raises it, so late hits from a cancelled fight are not recorded.
            int runGeneration = guildCombatGeneration;
            for (int index = 0; index < 3; index++)
            {
                guildPreviewActors[index].GetHp().BindGuildBossLedger(
                    ledgers[index],
                    () => IsGuildCombatGenerationCurrent(runGeneration),
                    PublishGuildPreviewProgress);
            }

            playerSpirit.UpdateSpirit();
            playerSpirit.SetCharacter(playerCharacter);
            Singleton<UIManager>.Instance.UpdateSkillSet();
            CompleteStageInitialization(true);
            isBattle = true;
            Singleton<UIManager>.Instance.GuildBossSetting(
                previewStage, guildPreviewActors);
            PublishGuildPreviewProgress();
            error = null;
            return true;
        }
        catch (System.Exception exception)
        {
            Debug.LogError($"[GuildBossPreview] Initialization failed: {exception.GetType().Name}");
            FinishGuildBossPreview(GuildBossPreviewEndReason.Aborted);
            ReturnFromGuildBossPreview();
            error = "미리보기 전투 초기화에 실패했습니다.";
            return false;
        }
    }

    /// <summary>
    /// Accepts exactly 64 characters, each a digit or a lowercase a-f. Uppercase hex is rejected.
    /// </summary>
    static bool IsGuildPreviewGeneration(string value)
    {
        if (value == null || value.Length != 64)
        {
            return false;
        }
        foreach (char character in value)
        {
            bool digit = character >= '0' && character <= '9';
            bool lowerHex = character >= 'a' && character <= 'f';
            if (!digit && !lowerHex)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Succeeds only when user data is complete and no account change is in progress, both managers
    /// exist, the default Firebase app has the expected project id, and a uid is present. On
    /// failure the outputs stay null and -1.
    /// </summary>
    static bool TryReadGuildPreviewAccount(out string uid, out int generation)
    {
        uid = null;
        generation = -1;
        if (!Singleton<FirebaseUserDataManager>.HasInstance
            || Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress
            || !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData
            || !Singleton<FirebaseAuthManager>.HasInstance)
        {
            return false;
        }

        var app = Firebase.FirebaseApp.DefaultInstance;
        if (app == null || app.Options.ProjectId != "your-firebase-project-id")
        {
            return false;
        }
        uid = Singleton<FirebaseAuthManager>.Instance.UserId;
        if (string.IsNullOrEmpty(uid))
        {
            return false;
        }
        generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
        return true;
    }

    /// <summary>
    /// Stops every stage coroutine and the time subscription and clears their handles. It does not
    /// change stageTransitionVersion; its callers do that themselves.
    /// </summary>
    void StopGuildPreviewTransitionWork()
    {
        if (backgroundCoroutine != null)
        {
            StopCoroutine(backgroundCoroutine);
        }
        if (stageRevealCoroutine != null)
        {
            StopCoroutine(stageRevealCoroutine);
        }
        if (stageInitializationCoroutine != null)
        {
            StopCoroutine(stageInitializationCoroutine);
        }
        if (stagePlayTimeCoroutine != null)
        {
            StopCoroutine(stagePlayTimeCoroutine);
        }
        if (enemyPreloadCoroutine != null)
        {
            StopCoroutine(enemyPreloadCoroutine);
        }
        backgroundCoroutine = null;
        stageRevealCoroutine = null;
        stageInitializationCoroutine = null;
        stagePlayTimeCoroutine = null;
        enemyPreloadCoroutine = null;
        timeObserver?.Dispose();
        timeObserver = null;
    }

    /// <summary>
    /// The generation is raised before pending attacks are cancelled, so any callback they trigger
    /// already sees the new value.
    /// </summary>
    void CancelGuildCombat()
    {
        guildCombatGeneration++;
        if (playerCharacter != null)
        {
            playerCharacter.CancelGuildPendingCombat();
        }
        foreach (Character enemy in enemies)
        {
            if (enemy is CharacterEnemy actor && actor != null)
            {
                actor.CancelGuildPendingCombat();
            }
        }
        if (Singleton<SoundManager>.HasInstance)
        {
            Singleton<SoundManager>.Instance.StopAllSkillCastHum();
        }
    }

    /// <summary>
    /// Runs from Update and from IsGuildCombatOpen. An account that no longer matches the one saved
    /// at start resets the whole preview. Otherwise an active run is ticked with monotonic time,
    /// and any result it produced is delivered.
    /// </summary>
    void TickGuildBossPreview()
    {
        if (!IsGuildBossPreviewMode || guildPreviewRun == null) return;
        if (!TryReadGuildPreviewAccount(out string uid, out int generation)
            || uid != guildPreviewUid
            || generation != guildPreviewAccountGeneration)
        {
            ResetGuildPreviewForAccount();
            return;
        }
        if (!guildPreviewRun.IsActive) return;
        guildPreviewRun.Tick(Time.realtimeSinceStartupAsDouble);
        DeliverGuildPreviewResult();
    }

    /// <summary>
    /// The final progress is published only once: the flag is set even when there are no listeners,
    /// so later calls return early. Each listener's exception is logged without stopping the rest.
    /// </summary>
    void PublishGuildPreviewProgress()
    {
        GuildBossPreviewProgress progress = CurrentGuildBossPreviewProgress;
        if (progress == null || (progress.IsFinished && guildTerminalProgressPublished))
        {
            return;
        }
        if (progress.IsFinished)
        {
            guildTerminalProgressPublished = true;
        }
        if (GuildBossPreviewProgressChanged == null)
        {
            return;
        }

        foreach (System.Action<GuildBossPreviewProgress> listener
                 in GuildBossPreviewProgressChanged.GetInvocationList())
        {
            try
            {
                listener(progress);
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }

    /// <summary>
    /// Marks the result delivered before the callback runs, so re-entrant calls from the callback
    /// do nothing. Battle stops, pending combat and skill objects are cleared, and final progress
    /// is published before the callback receives the result. An exception from the callback is
    /// logged.
    /// </summary>
    void DeliverGuildPreviewResult()
    {
        if (guildPreviewRun?.Result == null || guildResultDelivered) return;
        GuildBossPreviewResult result = guildPreviewRun.Result;
        var finished = guildPreviewFinished;
        guildResultDelivered = true;
        isBattle = false;
        CancelGuildCombat();
        ResetSkill();
        PublishGuildPreviewProgress();
        try
        {
            finished?.Invoke(result);
        }
        catch (System.Exception exception)
        {
            Debug.LogException(exception);
        }
    }

    /// <summary>
    /// Does nothing without a run. Finish is called with the reason and the current monotonic time,
    /// then any resulting result is delivered.
    /// </summary>
    void FinishGuildBossPreview(GuildBossPreviewEndReason reason)
    {
        if (guildPreviewRun == null) return;
        guildPreviewRun.Finish(reason, Time.realtimeSinceStartupAsDouble);
        DeliverGuildPreviewResult();
    }

    public void AbortGuildBossPreview()
    {
        FinishGuildBossPreview(GuildBossPreviewEndReason.Aborted);
    }

    public void HandleGuildBossPreviewPlayerDeath()
    {
        if (!IsGuildBossPreviewMode) return;
        FinishGuildBossPreview(GuildBossPreviewEndReason.Defeated);
    }

    /// <summary>
    /// Returns whether the death was handled here: true for preview actors, and for other enemies
    /// true only while in preview mode. A boss credits the player's kill once, only while the run
    /// is active, the ledger shows it dead and the player is alive. The run then observes the
    /// death, which can end it.
    /// </summary>
    public bool HandleGuildBossPreviewDeath(CharacterEnemy enemy)
    {
        if (!guildPreviewActors.Contains(enemy))
        {
            return IsGuildBossPreviewMode;
        }
        if (IsGuildBossPreviewActive && enemy != null
            && enemy.GetHp().HasGuildBossLedger
            && !enemy.GetHp().GuildBossIsAlive
            && guildPreviewDeaths.Add(enemy)
            && playerCharacter != null && playerCharacter.IsAlive)
        {
            playerCharacter.EnemyKill(1);
        }
        guildPreviewRun?.ObserveBossDeath(Time.realtimeSinceStartupAsDouble);
        DeliverGuildPreviewResult();
        PublishGuildPreviewProgress();
        return true;
    }

    /// <summary>
    /// In preview mode the player is never pooled and defeat is not handled here, because
    /// HandleGuildBossPreviewPlayerDeath does that. Preview bosses are unbound and deactivated
    /// rather than pooled.
    /// </summary>
    bool TryPutGuildPreviewCharacter(Character character)
    {
        if (IsGuildBossPreviewMode && character == playerCharacter)
        {
            return true;
        }
        if (!(character is CharacterEnemy actor) || !guildPreviewActors.Contains(actor))
        {
            return false;
        }
        enemies.Remove(character);
        indicatorManager.RemoveEnemy(character.transform);
        actor.GetHp().UnbindGuildBossLedger();
        actor.gameObject.SetActive(false);
        return true;
    }

    /// <summary>
    /// If the account changed, the preview is reset instead of returning. Otherwise the restoring
    /// flag is set before GoStage, which keeps it because the target equals the saved stage.
    /// </summary>
    public bool ReturnFromGuildBossPreview()
    {
        if (!IsGuildBossPreviewMode || guildLeaving) return false;
        if (!TryReadGuildPreviewAccount(out string uid, out int generation)
            || uid != guildPreviewUid
            || generation != guildPreviewAccountGeneration)
        {
            ResetGuildPreviewForAccount();
            return false;
        }
        guildRestoringNormal = true;
        GoStage(Type.Normal, guildNormalReturnStage);
        return true;
    }

    /// <summary>
    /// Ends the run with the given reason, removes the bosses and the preview map, and clears the
    /// run and account state. background is cleared with the map because it was a component of that
    /// map. The finally block clears guildLeaving even if teardown throws.
    /// </summary>
    void LeaveGuildBossPreview(
        GuildBossPreviewEndReason reason = GuildBossPreviewEndReason.Aborted)
    {
        if (guildLeaving) return;
        guildLeaving = true;
        try
        {
            FinishGuildBossPreview(reason);
            CancelGuildCombat();
            ResetSkill();
            RestoreGuildPreviewCamera();

            foreach (CharacterEnemy actor in guildPreviewActors)
            {
                if (actor != null)
                {
                    actor.GetHp().UnbindGuildBossLedger();
                    actor.gameObject.SetActive(false);
                    enemies.Remove(actor);
                }
            }
            guildPreviewActors.Clear();
            guildPreviewDeaths.Clear();
            if (guildPreviewMap != null)
            {
                guildPreviewMap.SetActive(false);
                Destroy(guildPreviewMap);
                guildPreviewMap = null;
                background = null;
            }
            guildPreviewRun = null;
            guildPreviewFinished = null;
            guildPreviewUid = null;
            guildPreviewAccountGeneration = -1;
        }
        finally
        {
            guildLeaving = false;
        }
    }

    void RestoreGuildPreviewCamera()
    {
        guildPreviewCamera?.Dispose();
        guildPreviewCamera = null;
    }

    /// <summary>
    /// Leaves the preview as an account change, stops transition work, invalidates pending
    /// transitions and falls back to type Normal with battle stopped. No stage is loaded here; the
    /// next GoStage loads one.
    /// </summary>
    void ResetGuildPreviewForAccount()
    {
        LeaveGuildBossPreview(GuildBossPreviewEndReason.AccountChanged);
        StopGuildPreviewTransitionWork();
        stageTransitionVersion++;
        guildRestoringNormal = false;
        guildNormalReturnStage = 0;
        type = Type.Normal;
        isBattle = false;
        ResetStageInitializationState();
    }
}
