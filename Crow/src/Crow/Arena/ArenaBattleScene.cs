/*
 * Plays back a recorded arena battle replay inside a loaded map, then hands off to result and
 * next-opponent views. Start checks the pending replay in ArenaSceneFlow, loads a map prefab
 * through BundleManager under a real-time timeout, strips the map down to visuals, and prepares
 * the characters, effects and HUD. BeginPlayback starts the replay; Update then advances an
 * ArenaReplayCursor by scaled real time, feeds each event to PresentEvent, moves the actors and
 * refreshes the HUD. Finish runs a short end pose, and after a delay the result view appears; from
 * there StartNextBattle can reuse the same map for another replay. Each stage re-checks
 * ArenaSceneFlow.IsIdentityValid, and every failure goes through Fail, which sets the terminal
 * invalidated flag that the other methods check before acting.
 */
using System.Collections;
using System.Collections.Generic;
using static Chart;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Crow.Arena
{
    /// <summary>
    /// Only one instance is kept: a second one disables itself in Awake, and OnEnable does nothing
    /// for it.
    /// </summary>
    public sealed class ArenaBattleScene : MonoBehaviour
    {
        [SerializeField] Transform mapRoot;
        [Header("World presentation")]
        [SerializeField] string mapResourcePath = "Prefabs/Map/Map_CoinStage";
        /// <summary>
        /// When set, LoadMap deactivates every map child named exactly "SkySphere".
        /// </summary>
        [SerializeField] bool hideMapSkySphere = true;
        /// <summary>
        /// Multiplies replay-space x/z offsets into local units, e.g. with 0.5 a replay move from
        /// x=3 to x=5 moves the character 1 unit.
        /// </summary>
        [SerializeField, Min(0.1f)] float coordinateScale = 1f;
        /// <summary>
        /// Real-time limit for the map load in Start; ReferencesReady also fails values outside 1
        /// to 25.
        /// </summary>
        [SerializeField, Range(1f, 25f)] float initializationTimeoutSeconds = 20f;
        [SerializeField] GameObject editorMapPreview;
        [SerializeField] Camera battleCamera;
        /// <summary>
        /// The character art must sit under this anchor, or ReferencesReady fails.
        /// </summary>
        [SerializeField] Transform attackerAnchor;
        [SerializeField] Transform defenderAnchor;
        [SerializeField] ArenaWorldCharacterArt attacker;
        [SerializeField] ArenaWorldCharacterArt defender;
        [SerializeField] Transform effectsRoot;
        [SerializeField] ArenaBattleVfxCatalog vfxCatalog;
        [SerializeField] ArenaSceneResultView resultView;
        [SerializeField] ArenaSceneCandidatesView candidatesView;
        [SerializeField] ArenaActorGauges attackerGauges;
        [SerializeField] ArenaActorGauges defenderGauges;
        [SerializeField] ArenaStarpawFollower attackerFollower;
        [SerializeField] ArenaStarpawFollower defenderFollower;
        [SerializeField] ArenaFloatingDamageView damageView;
        [Header("Scene HUD")]
        [SerializeField] Text title;
        [SerializeField] Text timer;
        [SerializeField] Text attackerStats;
        [SerializeField] Text defenderStats;
        [SerializeField] Text combatLog;
        [SerializeField] Image attackerHp;
        [SerializeField] Image defenderHp;
        [SerializeField] Image timerBar;
        [SerializeField] Button speed1;
        [SerializeField] Button speed2;
        [SerializeField] Button resultButton;
        [SerializeField] Button returnButton;
        [SerializeField] GameObject errorPanel;
        [SerializeField] Text errorMessage;

        public static ArenaBattleScene Instance { get; private set; }
        /// <summary>
        /// Becomes true when Start ends or Fail runs; IsReady tells whether setup succeeded.
        /// BeginPlayback needs both.
        /// </summary>
        public bool InitializationFinished { get; private set; }
        public bool IsReady { get; private set; }
        /// <summary>
        /// Holds the battle camera's listener only while this code has disabled it, so
        /// ReconcileAudioListener re-enables only a listener it turned off itself.
        /// </summary>
        AudioListener suppressedAudioListener;
        /// <summary>
        /// Real-time wait between Finish and showing the result view.
        /// </summary>
        const float ResultDelaySeconds = 3f;
        ArenaReplayCursor cursor;
        Coroutine loadRoutine;
        Coroutine resultRoutine;
        float resultPresentationElapsed;
        GameObject loadedMap;
        /// <summary>
        /// Set by LoadMap on every path it finishes; Start polls it until the timeout.
        /// </summary>
        bool loadDone;
        /// <summary>
        /// Terminal flag: set by Fail, ReturnToMain and OnDestroy, and never cleared here.
        /// </summary>
        bool invalidated;
        /// <summary>
        /// Never reset, so BeginPlayback can act at most once; later battles start through
        /// StartNextBattle.
        /// </summary>
        bool startRequested;
        bool playing;
        bool completed;
        /// <summary>
        /// Any non-empty value makes Start fail with MapLoadFailed.
        /// </summary>
        string loadFailure;
        /// <summary>
        /// Replay time in milliseconds, clamped to the replay's durationMs.
        /// </summary>
        float elapsed;
        /// <summary>
        /// Scene-space positions captured once; cameraMidpointOffset places the camera relative to
        /// the actors' midpoint.
        /// </summary>
        Vector3 attackerOrigin, defenderOrigin, cameraMidpointOffset;
        /// <summary>
        /// When true, the next focus refresh moves the camera straight to its target instead of
        /// smoothing.
        /// </summary>
        bool sceneOriginsCaptured, snapCameraNext = true;
        Vector3 cameraTarget, cameraVelocity;
        const float CameraSmoothTime = 0.18f;
        float speed = 1f;
        /// <summary>
        /// Replay x/z of each actor when its cursor was created; subtracting it makes every replay
        /// start at the authored scene positions.
        /// </summary>
        Vector2 attackerReplayOrigin, defenderReplayOrigin;
        /// <summary>
        /// Sets, so a repeated status is counted once; only their counts reach the HUD.
        /// </summary>
        readonly HashSet<string> attackerStatuses = new HashSet<string>();
        readonly HashSet<string> defenderStatuses = new HashSet<string>();
        ArenaBattleVfxPlayer vfx;
        /// <summary>
        /// Keeps the omitted-visual warning to one per replay; PrepareNextReplay clears it.
        /// </summary>
        bool vfxWarningLogged;
        ArenaDevSession candidateSession;
        /// <summary>
        /// Guard against re-entering StartNextBattle while a start is in progress.
        /// </summary>
        bool startingNext;
        /// <summary>
        /// Snapshots currently applied to the characters; Update drops them when they go stale.
        /// </summary>
        ArenaOwnAppearanceSnapshot displayedOwnAppearance;
        ArenaPublicAppearanceSnapshot displayedDefenderAppearance;

        void Awake()
        {
            // The duplicate returns before wiring anything, so it never touches the shared HUD.
            if (Instance != null && Instance != this) { enabled = false; return; }
            Instance = this;
            // If an active EventSystem exists outside this hierarchy, every EventSystem under this
            // object is deactivated.
            foreach (var eventSystem in FindObjectsOfType<EventSystem>())
            {
                if (eventSystem.isActiveAndEnabled && !eventSystem.transform.IsChildOf(transform))
                {
                    foreach (var owned in GetComponentsInChildren<EventSystem>(true)) owned.gameObject.SetActive(false);
                    break;
                }
            }
            if (editorMapPreview != null) editorMapPreview.SetActive(false);
            // Followers start empty until a replay provides starpaw ids.
            attackerFollower?.SetReplayStarpaws(null);
            defenderFollower?.SetReplayStarpaws(null);
            // Speed and result buttons stay non-interactable until StartPreparedPlayback enables
            // them.
            SetControls(false);
            // Wired in Awake, unlike the other buttons, so the return button also works on the
            // error panel.
            if (returnButton != null) returnButton.onClick.AddListener(ReturnToMain);
            if (errorPanel != null) errorPanel.SetActive(false);
        }

        /// <summary>
        /// Runs once as a coroutine; each early exit goes through Fail, which also sets
        /// InitializationFinished.
        /// </summary>
        IEnumerator Start()
        {
            RefreshAudioListener();
            SetButtonCaption(speed1, ArenaText.Get("DevView/Speed", 1));
            SetButtonCaption(speed2, ArenaText.Get("DevView/Speed", 2));
            SetButtonCaption(resultButton, ArenaText.Get("BattleScene/ViewResult"));
            SetButtonCaption(returnButton, ArenaText.Get("BackToRanking"));
            // Reached when the scene opens without a pending replay, or after the account identity
            // changed.
            if (!ArenaSceneFlow.HasPending || !ArenaSceneFlow.IsIdentityValid)
            {
                Fail(ArenaText.Get("BattleScene/StartFromCandidates"));
                // Without these managers ReturnToMain cannot change scene, so the return button is
                // disabled and a restart hint is appended.
                if (!CustomSceneManager.HasInstance || !PopupManager.HasInstance)
                {
                    if (returnButton != null) returnButton.interactable = false;
                    if (errorMessage != null) errorMessage.text += ArenaText.Get("BattleScene/RestartFromBoot");
                }
                yield break;
            }
            if (!ReferencesReady()) { Fail(ArenaText.Get("BattleScene/ReferencesMissing")); yield break; }
            try
            {
                // The cursor constructor may throw on a malformed replay; that is reported as
                // ReplayInvalid.
                cursor = new ArenaReplayCursor(ArenaSceneFlow.PendingReplay, true);
                CaptureSceneOrigins();
                snapCameraNext = true;
                attackerReplayOrigin = new Vector2(cursor.Attacker.x, cursor.Attacker.z);
                defenderReplayOrigin = new Vector2(cursor.Defender.x, cursor.Defender.z);
            }
            catch (System.Exception) { Fail(ArenaText.Get("BattleScene/ReplayInvalid")); yield break; }
            title.text = ArenaText.Get("BattleScene/Preparing");
            // The map root stays inactive until loading and stripping have succeeded.
            mapRoot.gameObject.SetActive(false);
            // realtimeSinceStartup keeps the timeout independent of Time.timeScale.
            float began = Time.realtimeSinceStartup;
            loadRoutine = StartCoroutine(LoadMap());
            while (!loadDone && Time.realtimeSinceStartup - began < initializationTimeoutSeconds)
            {
                // Identity is re-checked every frame of the wait; Fail then stops the load
                // routine.
                if (!ArenaSceneFlow.IsIdentityValid) { Fail(ArenaText.Get("BattleScene/IdentityChanged")); yield break; }
                yield return null;
            }
            if (!loadDone) { Fail(ArenaText.Get("BattleScene/MapTimeout")); yield break; }
            // loadedMap stays null when the prefab never arrived or the scene became invalid
            // before instantiation.
            if (!string.IsNullOrEmpty(loadFailure) || loadedMap == null) { Fail(ArenaText.Get("BattleScene/MapLoadFailed")); yield break; }
            // Waits one frame; Unity removes objects passed to Destroy at the end of a frame, so
            // the stripped map components are gone before mapRoot is activated.
            yield return null;
            try
            {
                mapRoot.gameObject.SetActive(true);
                displayedOwnAppearance = ArenaSceneFlow.PendingOwnAppearance;
                attacker.SetOwnAppearance(displayedOwnAppearance);
                ApplyDefenderAppearance(ArenaSceneFlow.PendingDefenderAppearance);
                // A false result from either character is turned into an exception, so it ends in
                // PresentationFailed.
                if (!attacker.PrepareForReplay() || !defender.PrepareForReplay()) throw new System.InvalidOperationException("World character initialization failed.");
                // The effect player is built against the whole replay before playback begins.
                vfx = new ArenaBattleVfxPlayer(vfxCatalog, effectsRoot, battleCamera);
                vfx.Prepare(cursor.Replay);
                damageView.Prepare();
                ResetFollowers();
                resultView.Prepare();
                candidatesView.Prepare();
                // These listeners are added only after every step above succeeded.
                speed1.onClick.AddListener(UseSpeed1);
                speed2.onClick.AddListener(UseSpeed2);
                resultButton.onClick.AddListener(ShowResult);
                title.text = ArenaText.Get("BattleScene/Ready");
                RefreshHud();
                IsReady = true;
            }
            catch (System.Exception) { Fail(ArenaText.Get("BattleScene/PresentationFailed")); }
            // Set on both outcomes; IsReady stays false if the catch ran.
            InitializationFinished = true;
        }

        /// <summary>
        /// Public entry point that starts the first replay once Start has prepared it.
        /// </summary>
        public void BeginPlayback()
        {
            if (startRequested || completed || invalidated || !InitializationFinished || !IsReady) return;
            // Set before TryStart, so a second call does nothing even when this start fails.
            startRequested = true;
            ArenaReplayData pending;
            // TryStart returns the replay to play; StartPreparedPlayback throws unless it is the
            // same object the cursor was built from.
            if (!ArenaSceneFlow.IsIdentityValid || !ArenaSceneFlow.TryStart(out pending)) { Fail(ArenaText.Get("BattleScene/StartConditionsChanged")); return; }
            try { StartPreparedPlayback(pending); }
            catch (System.Exception) { Fail(ArenaText.Get("BattleScene/PlaybackPrepareFailed")); }
        }

        /// <summary>
        /// True only when every required reference is assigned, each character art sits under its
        /// anchor, the map path follows its prefix rules and the numeric settings are finite and in
        /// range.
        /// </summary>
        bool ReferencesReady() =>
            mapRoot != null && battleCamera != null && attackerAnchor != null && defenderAnchor != null &&
            attacker != null && defender != null && attacker.transform.IsChildOf(attackerAnchor) && defender.transform.IsChildOf(defenderAnchor) &&
            title != null && timer != null && attackerStats != null && defenderStats != null && combatLog != null && attackerHp != null && defenderHp != null &&
            speed1 != null && speed2 != null && resultButton != null && returnButton != null && errorPanel != null && errorMessage != null && effectsRoot != null &&
            vfxCatalog != null && resultView != null && candidatesView != null && attackerGauges != null && defenderGauges != null && attackerFollower != null &&
            defenderFollower != null && damageView != null &&
            !string.IsNullOrWhiteSpace(mapResourcePath) && mapResourcePath.StartsWith("Prefabs/Map/", System.StringComparison.Ordinal) && !mapResourcePath.Contains("..") &&
            coordinateScale > 0f && !float.IsNaN(coordinateScale) && !float.IsInfinity(coordinateScale) && initializationTimeoutSeconds >= 1f && initializationTimeoutSeconds <= 25f;

        /// <summary>
        /// Drives the BundleManager enumerator by hand because C# forbids yield return inside a try
        /// block that has a catch clause; MoveNext runs inside try, and the yield comes after it.
        /// </summary>
        IEnumerator LoadMap()
        {
            GameObject prefab = null;
            var loader = BundleManager.LoadGameObjectAsync(mapResourcePath, value => prefab = value);
            // Stepping stops as soon as the scene is invalidated, leaving the prefab unused.
            while (!invalidated)
            {
                bool advanced;
                object current;
                try { advanced = loader.MoveNext(); current = advanced ? loader.Current : null; }
                catch (System.Exception) { loadFailure = "load"; break; }
                // MoveNext returned false, so the loader has finished and the callback has set
                // prefab, if it was going to.
                if (!advanced) break;
                yield return current;
            }
            // The map is instantiated only while the scene and identity are still valid and the
            // loader produced a prefab.
            if (!invalidated && ArenaSceneFlow.IsIdentityValid && prefab != null)
            {
                try
                {
                    // worldPositionStays false keeps the prefab's local transform relative to
                    // mapRoot.
                    loadedMap = Instantiate(prefab, mapRoot, false);
                    loadedMap.name = "Arena Map Visual Instance";
                    if (hideMapSkySphere)
                    {
                        foreach (var child in loadedMap.GetComponentsInChildren<Transform>(true))
                            if (child.name == "SkySphere") child.gameObject.SetActive(false);
                    }
                    // Scripts, colliders and rigidbodies are removed so the map is visual only;
                    // enabled is cleared first because Destroy takes effect only at the end of the
                    // frame.
                    foreach (var script in loadedMap.GetComponentsInChildren<MonoBehaviour>(true)) { script.enabled = false; Destroy(script); }
                    foreach (var collider in loadedMap.GetComponentsInChildren<Collider>(true)) { collider.enabled = false; Destroy(collider); }
                    foreach (var collider2D in loadedMap.GetComponentsInChildren<Collider2D>(true)) { collider2D.enabled = false; Destroy(collider2D); }
                    foreach (var rb in loadedMap.GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);
                    foreach (var rb2D in loadedMap.GetComponentsInChildren<Rigidbody2D>(true)) Destroy(rb2D);
                    // Map cameras, listeners and audio sources are disabled rather than destroyed,
                    // leaving the battle camera to render and hear.
                    foreach (var camera in loadedMap.GetComponentsInChildren<Camera>(true)) camera.enabled = false;
                    foreach (var listener in loadedMap.GetComponentsInChildren<AudioListener>(true)) listener.enabled = false;
                    foreach (var source in loadedMap.GetComponentsInChildren<AudioSource>(true)) source.enabled = false;
                }
                catch (System.Exception) { loadFailure = "instantiate"; }
            }
            // Also reached after invalidation or an exception; Start then decides the outcome from
            // loadFailure and loadedMap.
            loadDone = true;
        }

        /// <summary>
        /// Per-frame order: drop stale appearances, handle Escape, pause under overlays, tick the
        /// post-battle presentation, and otherwise advance playback.
        /// </summary>
        void Update()
        {
            // Once the own-appearance snapshot is no longer current, the attacker reverts to its
            // default look.
            if (displayedOwnAppearance != null && !ArenaOwnAppearanceCapture.IsCurrent(displayedOwnAppearance)) { displayedOwnAppearance = null; attacker.SetOwnAppearance(null); }
            if (displayedDefenderAppearance != null && !ArenaSceneFlow.IsIdentityValid) { displayedDefenderAppearance = null; defender.SetPublicAppearance(null, null); }
            // Escape is read here only when no GameManager instance exists; HandleBack picks the
            // action.
            if (!GameManager.HasInstance && Input.GetKeyDown(KeyCode.Escape)) { HandleBack(); return; }
            // While the result or candidates overlay is visible, nothing advances; only the
            // identity is watched.
            if ((resultView != null && resultView.IsVisible) || (candidatesView != null && candidatesView.IsVisible))
            {
                if (!ArenaSceneFlow.IsIdentityValid) Fail(ArenaText.Get("BattleScene/ResultIdentityChanged"));
                return;
            }
            // Runs during the result delay, after Finish started resultRoutine, keeping the end
            // poses animated.
            if (resultRoutine != null && completed && !invalidated && cursor != null)
            {
                if (!ArenaSceneFlow.IsIdentityValid) { Fail(ArenaText.Get("BattleScene/ResultIdentityChanged")); return; }
                try { TickResultPresentation(Time.unscaledDeltaTime); }
                catch (System.Exception) { Fail(ArenaText.Get("BattleScene/PlaybackFailed")); }
                return;
            }
            if (!playing || cursor == null) return;
            if (!ArenaSceneFlow.IsIdentityValid) { Fail(ArenaText.Get("BattleScene/BattleIdentityChanged")); return; }
            try
            {
                // At 2x speed a 16 ms frame advances 32 ms of replay; the clamp keeps elapsed at
                // or below durationMs.
                float advanceSeconds = Time.unscaledDeltaTime * speed;
                elapsed = Mathf.Min(cursor.Replay.durationMs, elapsed + advanceSeconds * 1000f);
                // Advance calls PresentEvent for each event up to the new time, before the actors
                // are moved below.
                cursor.Advance((int)elapsed, PresentEvent);
                attacker.Tick(advanceSeconds); defender.Tick(advanceSeconds);
                MoveActor(attacker, cursor.Attacker, attackerOrigin, attackerReplayOrigin);
                MoveActor(defender, cursor.Defender, defenderOrigin, defenderReplayOrigin);
                FaceOpponent();
                TickFollowers(advanceSeconds);
                damageView.Advance(cursor.TimeMs);
                PresentVfx(null, cursor.TimeMs);
                RefreshHud();
                // Finish runs at most once, since it returns early once completed is set.
                if (cursor.Complete) Finish();
            }
            catch (System.Exception) { Fail(ArenaText.Get("BattleScene/PlaybackFailed")); }
        }

        /// <summary>
        /// Converts replay x/z into local position: with origin (2,0,1), replay origin (10,4),
        /// actor at (13,4) and scale 0.5, the result is (3.5,0,1).
        /// </summary>
        void MoveActor(ArenaWorldCharacterArt visual, ArenaReplayActor actor, Vector3 origin, Vector2 replayOrigin)
        {
            visual.transform.localPosition = origin + new Vector3((actor.x - replayOrigin.x) * coordinateScale, 0f, (actor.z - replayOrigin.y) * coordinateScale);
            var renderer = visual.animation.GetComponent<MeshRenderer>();
            // Sorting order is 500 minus ten times z, so z=4 gives 460 and actors farther along z
            // draw behind.
            if (renderer != null) renderer.sortingOrder = 500 - Mathf.RoundToInt(actor.z * 10f);
        }

        /// <summary>
        /// Captures origins only once; later replays reuse them after PrepareNextReplay puts the
        /// characters back there.
        /// </summary>
        void CaptureSceneOrigins()
        {
            if (sceneOriginsCaptured) return;
            attackerOrigin = attacker.transform.localPosition;
            defenderOrigin = defender.transform.localPosition;
            // The offset keeps the camera's authored distance but lines it up behind the midpoint
            // along its forward axis, e.g. distance 10 with forward (0,0,1) gives offset
            // (0,0,-10).
            float distance = Vector3.Distance(battleCamera.transform.position, ActorMidpoint());
            cameraMidpointOffset = -battleCamera.transform.forward * distance;
            sceneOriginsCaptured = true;
        }

        Vector3 ActorMidpoint() => (attacker.transform.position + defender.transform.position) * 0.5f;

        void RefreshCameraFocus()
        {
            if (attacker == null || defender == null) return;
            RefreshCameraFocus(ActorMidpoint());
        }

        /// <summary>
        /// Sets the smoothing target; LateUpdate moves toward it unless a snap is pending or the
        /// game is not playing.
        /// </summary>
        void RefreshCameraFocus(Vector3 midpoint)
        {
            if (!sceneOriginsCaptured || battleCamera == null) return;
            cameraTarget = midpoint + cameraMidpointOffset;
            if (snapCameraNext || !Application.isPlaying)
            {
                battleCamera.transform.position = cameraTarget;
                cameraVelocity = Vector3.zero;
                snapCameraNext = false;
            }
        }

        /// <summary>
        /// Runs after Update has moved the actors; SmoothDamp uses unscaled time and a 0.18 s
        /// smooth time.
        /// </summary>
        void LateUpdate()
        {
            if (!invalidated && cursor != null) RefreshCameraFocus();
            // While a snap is still pending, the camera is left in place rather than smoothed.
            if (!sceneOriginsCaptured || battleCamera == null || snapCameraNext) return;
            battleCamera.transform.position = Vector3.SmoothDamp(battleCamera.transform.position, cameraTarget, ref cameraVelocity, CameraSmoothTime, float.PositiveInfinity, Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Flips both skeletons on x to face each other; below 0.01 units of separation the
        /// previous facing is kept.
        /// </summary>
        void FaceOpponent()
        {
            var toDefender = defender.transform.position.x - attacker.transform.position.x;
            if (Mathf.Abs(toDefender) < 0.01f) return;
            // E.g. when the defender is left of the attacker, the attacker gets ScaleX -1 and the
            // defender +1.
            attacker.animation.Skeleton.ScaleX = toDefender < 0 ? -1 : 1;
            defender.animation.Skeleton.ScaleX = toDefender < 0 ? 1 : -1;
        }

        /// <summary>
        /// Called by the cursor during Advance, before MoveActor runs, so positions are taken from
        /// replay data instead of the transforms.
        /// </summary>
        void PresentEvent(ArenaReplayEvent item)
        {
            RefreshCameraFocus((ReplayWorldPosition(cursor.Attacker) + ReplayWorldPosition(cursor.Defender)) * 0.5f);
            // Any actorId other than "attacker" is treated as the defender.
            var actor = item.actorId == "attacker" ? attacker : defender;
            var statuses = item.actorId == "attacker" ? attackerStatuses : defenderStatuses;
            if (item.type == "move") actor.Play("move", true);
            ArenaBattleVfxCatalog.Definition definition;
            // A cast plays its animation only when the skill id is in the VFX catalog.
            if (item.type == "cast" && vfxCatalog.TryGet(item.skillId, out definition)) actor.Play(definition.animationName, false, definition.animationSpeed);
            if (item.type == "death") actor.PresentBattleEnd(true);
            // A null status is stored as an empty string, so a later statusEnd with null removes
            // it.
            if (item.type == "status") statuses.Add(item.status ?? "");
            if (item.type == "statusEnd") statuses.Remove(item.status ?? "");
            PresentVfx(item, item.timeMs);
            if (item.type == "hit")
            {
                var target = item.targetId == "attacker" ? cursor.Attacker : cursor.Defender;
                // Only a status of exactly "critical:N" with N from 1 to 4 yields tier N:
                // "critical:3" gives 3, and "critical:5" or "crit" gives 0.
                int criticalTier = item.status != null && item.status.Length == 10 && item.status.StartsWith("critical:", System.StringComparison.Ordinal) && item.status[9] >= '1' && item.status[9] <= '4' ? item.status[9] - '0' : 0;
                // A failing damage number only logs the single warning; playback continues.
                try { damageView.Present(item.value, criticalTier, ReplayWorldPosition(target), item.sequence, item.timeMs); }
                catch (System.Exception) { WarnVisualOmitted(); }
            }
        }

        /// <summary>
        /// Rebuilds every HUD element from the cursor's current state; it is called every playing
        /// frame and at each start or skip.
        /// </summary>
        void RefreshHud()
        {
            RefreshCameraFocus();
            // Counts down from a fixed 45 s: at TimeMs 30000 the timer shows 15 s, the bar is
            // about 0.333, and past 45 s both clamp to 0.
            timer.text = ArenaText.Get("BattleScene/Timer", Mathf.Max(0, 45000 - cursor.TimeMs) / 1000f, speed);
            timerBar.fillAmount = Mathf.Max(0, 45000 - cursor.TimeMs) / 45000f;
            BindActorText(attackerStats, cursor.Attacker, attackerStatuses, ArenaSceneFlow.PendingAttackerUid);
            BindActorText(defenderStats, cursor.Defender, defenderStatuses, ArenaSceneFlow.PendingDefenderUid);
            attackerHp.fillAmount = ArenaReplayValidation.Ratio(cursor.Attacker.hp, cursor.Attacker.maxHp);
            defenderHp.fillAmount = ArenaReplayValidation.Ratio(cursor.Defender.hp, cursor.Defender.maxHp);
            combatLog.text = "";
            // The HP gauge reuses the HUD bar's fill value computed just above.
            attackerGauges.Set(attackerHp.fillAmount, ArenaReplayValidation.Ratio(cursor.Attacker.mp, cursor.Attacker.maxMp));
            defenderGauges.Set(defenderHp.fillAmount, ArenaReplayValidation.Ratio(cursor.Defender.mp, cursor.Defender.maxMp));
            attackerGauges.Align(battleCamera, 500 - Mathf.RoundToInt(cursor.Attacker.z * 10f));
            defenderGauges.Align(battleCamera, 500 - Mathf.RoundToInt(cursor.Defender.z * 10f));
        }

        /// <summary>
        /// FaceOpponent runs first so the ScaleX sign passed below matches the new facing.
        /// </summary>
        void ResetFollowers()
        {
            FaceOpponent();
            attackerFollower.SetReplayStarpaws(cursor?.Attacker?.starpawIds);
            defenderFollower.SetReplayStarpaws(cursor?.Defender?.starpawIds);
            attackerFollower.ResetTo(attacker.transform.position, attacker.animation.Skeleton.ScaleX < 0f);
            defenderFollower.ResetTo(defender.transform.position, defender.animation.Skeleton.ScaleX < 0f);
        }

        void TickFollowers(float delta)
        {
            attackerFollower.Tick(delta, attacker.transform.position, attacker.animation.Skeleton.ScaleX < 0f);
            defenderFollower.Tick(delta, defender.transform.position, defender.animation.Skeleton.ScaleX < 0f);
        }

        /// <summary>
        /// Gives GuildNickname.Bind the uid, the replay name, and a builder that formats the stats
        /// with whatever name it supplies.
        /// </summary>
        static void BindActorText(Text label, ArenaReplayActor actor, HashSet<string> statuses, string uid)
        {
            Guild.GuildNickname.Bind(label, uid, actor.name,
                name => ActorText(actor, statuses, name));
        }

        /// <summary>
        /// hp and mp are passed through Display; a null skillIds counts as zero skills.
        /// </summary>
        static string ActorText(ArenaReplayActor actor, HashSet<string> statuses, string name) =>
            ArenaText.Get("BattleScene/ActorStats", name, ArenaReplayValidation.Display(actor.hp), ArenaReplayValidation.Display(actor.maxHp), ArenaReplayValidation.Display(actor.mp), ArenaReplayValidation.Display(actor.maxMp), actor.skillIds?.Length ?? 0, statuses.Count);

        /// <summary>
        /// Same mapping as MoveActor, converted to world space through the art's parent, so it is
        /// valid before the transforms are updated.
        /// </summary>
        Vector3 ReplayWorldPosition(ArenaReplayActor actor)
        {
            // Chosen by reference: any actor object that is not cursor.Attacker maps to the
            // defender.
            bool attackerActor = actor == cursor.Attacker;
            var visual = attackerActor ? attacker : defender;
            var origin = attackerActor ? attackerOrigin : defenderOrigin;
            var replayOrigin = attackerActor ? attackerReplayOrigin : defenderReplayOrigin;
            return visual.transform.parent.TransformPoint(origin + new Vector3((actor.x - replayOrigin.x) * coordinateScale, 0f, (actor.z - replayOrigin.y) * coordinateScale));
        }

        /// <summary>
        /// Called every frame with a null item to advance running effects, and per event to start
        /// new ones; failures only produce the one-time warning.
        /// </summary>
        void PresentVfx(ArenaReplayEvent item, int timeMs)
        {
            try
            {
                var a = ReplayWorldPosition(cursor.Attacker);
                var b = ReplayWorldPosition(cursor.Defender);
                vfx?.Advance(timeMs, a, b);
                if (item != null) vfx?.Present(item, a, b);
            }
            catch (System.Exception) { WarnVisualOmitted(); }
        }

        void WarnVisualOmitted()
        {
            if (vfxWarningLogged) return;
            vfxWarningLogged = true;
            Debug.LogWarning("[Arena] A replay visual was omitted; battle results are unchanged.");
        }

        /// <summary>
        /// Both speed choices reset to 1 whenever a replay starts.
        /// </summary>
        void UseSpeed1() => speed = 1f;
        void UseSpeed2() => speed = 2f;

        /// <summary>
        /// Skips to the end of the replay: the cursor jumps to completion, the HUD shows the final
        /// state, and Finish runs.
        /// </summary>
        void ShowResult()
        {
            if (!playing || completed || cursor == null) return;
            if (!ArenaSceneFlow.IsIdentityValid) { Fail(ArenaText.Get("BattleScene/IdentityChanged")); return; }
            try { cursor.Skip(); RefreshHud(); Finish(); }
            catch (System.Exception) { Fail(ArenaText.Get("BattleScene/ResultFailed")); }
        }

        void Finish()
        {
            // completed is set before TryCompleteInScene and cleared again if that fails, so Fail
            // reports the unknown completion state.
            if (completed) return;
            completed = true;
            playing = false;
            SetControls(false);
            ArenaDevSession finished;
            if (!ArenaSceneFlow.TryCompleteInScene(out finished)) { completed = false; Fail(ArenaText.Get("BattleScene/CompletionUnknown")); return; }
            BeginResultPresentation();
            // A non-null resultRoutine is what makes Update tick the end presentation during the
            // delay.
            resultRoutine = StartCoroutine(ShowResultAfterDelay(finished));
        }

        /// <summary>
        /// Clears effects, puts the actors at their final replay positions and starts end poses; a
        /// side loses when the other side is the winner or its hp string is "0".
        /// </summary>
        void BeginResultPresentation()
        {
            resultPresentationElapsed = 0f;
            vfx?.Clear();
            MoveActor(attacker, cursor.Attacker, attackerOrigin, attackerReplayOrigin);
            MoveActor(defender, cursor.Defender, defenderOrigin, defenderReplayOrigin);
            RefreshCameraFocus();
            FaceOpponent();
            attacker.PresentBattleEnd(cursor.Replay.winner == "defender" || cursor.Attacker.hp == "0");
            defender.PresentBattleEnd(cursor.Replay.winner == "attacker" || cursor.Defender.hp == "0");
        }

        /// <summary>
        /// Damage numbers keep running past the last replay time, e.g. 1.25 s into the delay they
        /// are advanced to TimeMs + 1250.
        /// </summary>
        void TickResultPresentation(float delta)
        {
            resultPresentationElapsed += delta;
            attacker.Tick(delta);
            defender.Tick(delta);
            TickFollowers(delta);
            damageView.Advance(cursor.TimeMs + Mathf.FloorToInt(resultPresentationElapsed * 1000f));
        }

        IEnumerator ShowResultAfterDelay(ArenaDevSession finished)
        {
            yield return new WaitForSecondsRealtime(ResultDelaySeconds);
            // Cleared first, so Update stops ticking the end presentation and
            // CancelResultPresentation has nothing left to stop.
            resultRoutine = null;
            // The scene may close or another battle may run while this local delay is pending.
            if (invalidated || !isActiveAndEnabled || !completed || playing || finished.Screen != ArenaDevScreen.Result || finished.LastReplay != cursor?.Replay) yield break;
            if (!ArenaSceneFlow.IsIdentityValid) { Fail(ArenaText.Get("BattleScene/ResultIdentityChanged")); yield break; }
            try
            {
                damageView?.Clear();
                // The result view calls ReturnFromResult with whether the player chose the next
                // candidate.
                resultView.Show(finished, ReturnFromResult, ArenaSceneFlow.PendingOwnAppearance);
            }
            catch (System.Exception) { Fail(ArenaText.Get("BattleScene/ResultViewFailed")); }
        }

        void CancelResultPresentation()
        {
            if (resultRoutine == null) return;
            StopCoroutine(resultRoutine);
            resultRoutine = null;
        }

        /// <summary>
        /// A changed identity aborts the flow; false returns through ArenaSceneFlow; true opens the
        /// candidates view in this scene.
        /// </summary>
        void ReturnFromResult(bool nextCandidate)
        {
            if (!ArenaSceneFlow.IsIdentityValid) { resultView.Hide(); ArenaSceneFlow.Abort(ArenaText.Get("BattleScene/AccountChanged")); return; }
            if (!nextCandidate) { ArenaSceneFlow.ReturnFromResult(false); return; }
            ArenaDevSession finished;
            if (!ArenaSceneFlow.TryOpenCandidatesInScene(out finished)) { Fail(ArenaText.Get("BattleScene/NextConditionsUnknown")); return; }
            try
            {
                candidateSession = finished;
                resultView.Hide();
                // The candidates view gets a guard that must still hold, StartNextBattle as its
                // start action, and a back action that returns through ReturnFromResult(false).
                candidatesView.Show(finished, () => ArenaSceneFlow.IsIdentityValid && completed && !invalidated && !playing, StartNextBattle, () => ReturnFromResult(false));
                // Server accounts load their candidates after the view is shown.
                if (finished.IsServerAccount) finished.FetchAccountCandidates(null);
            }
            catch (System.Exception) { Fail(ArenaText.Get("BattleScene/CandidatesViewFailed")); }
        }

        void StartNextBattle()
        {
            // Because && binds tighter than ||, the last clause returns only when nothing is
            // selected and the account has no recovery.
            if (startingNext || invalidated || playing || !completed || candidateSession == null || !candidatesView.IsVisible || candidateSession.Selected < 0 && !candidateSession.AccountHasRecovery) return;
            if (!ArenaSceneFlow.IsIdentityValid) { Fail(ArenaText.Get("BattleScene/IdentityChanged")); return; }
            // A server account must prepare its battle first; the callback re-enters
            // StartNextBattle only if this object still exists, the scene is valid and the same
            // session is active.
            if (candidateSession.IsServerAccount && !candidateSession.AccountBattlePrepared)
            {
                var requested = candidateSession;
                requested.RequestAccountBattle((ok, message) =>
                {
                    if (this == null || invalidated || candidateSession != requested || !ArenaSceneFlow.IsIdentityValid) return;
                    if (ok && requested.AccountBattlePrepared) StartNextBattle(); else candidatesView.ShowRequestMessage(message);
                });
                return;
            }
            // Cleared in finally, so a thrown start does not block later attempts.
            startingNext = true;
            try
            {
                var next = candidateSession.Candidates.candidates[candidateSession.Selected].replay;
                ApplyDefenderAppearance(candidateSession.AccountDefenderAppearance);
                // The replay is prepared before TryStartNextInScene; if the flow refuses, the
                // exception ends in Fail.
                PrepareNextReplay(next);
                ArenaReplayData pending;
                if (!ArenaSceneFlow.TryStartNextInScene(next, out pending)) throw new System.InvalidOperationException("Next candidate changed before starting.");
                // completed is cleared before StartPreparedPlayback so the candidates guard and
                // Finish see a running battle.
                completed = false;
                candidatesView.Hide();
                candidateSession = null;
                StartPreparedPlayback(pending);
            }
            catch (System.Exception) { Fail(ArenaText.Get("BattleScene/NextBattleFailed")); }
            finally { startingNext = false; }
        }

        /// <summary>
        /// Resets the scene for a new replay: characters back at their origins, new replay origins,
        /// cleared statuses and damage numbers, fresh followers, and a new effect player replacing
        /// the disposed one.
        /// </summary>
        void PrepareNextReplay(ArenaReplayData replay)
        {
            cursor = new ArenaReplayCursor(replay, true);
            CaptureSceneOrigins();
            snapCameraNext = true;
            attacker.transform.localPosition = attackerOrigin;
            defender.transform.localPosition = defenderOrigin;
            attackerReplayOrigin = new Vector2(cursor.Attacker.x, cursor.Attacker.z);
            defenderReplayOrigin = new Vector2(cursor.Defender.x, cursor.Defender.z);
            if (!attacker.PrepareForReplay() || !defender.PrepareForReplay()) throw new System.InvalidOperationException("World character reset failed.");
            attackerStatuses.Clear(); defenderStatuses.Clear();
            damageView.Clear();
            ResetFollowers();
            vfx?.Dispose();
            vfx = new ArenaBattleVfxPlayer(vfxCatalog, effectsRoot, battleCamera);
            vfx.Prepare(replay);
            elapsed = 0f; speed = 1f; vfxWarningLogged = false;
            // A zero tick applies the reset pose before the HUD is refreshed.
            FaceOpponent(); attacker.Tick(0f); defender.Tick(0f); RefreshHud();
        }

        /// <summary>
        /// The costume table is read only when there is an appearance and a DataManager; any
        /// exception falls back to the default look.
        /// </summary>
        void ApplyDefenderAppearance(ArenaPublicAppearanceSnapshot appearance)
        {
            try
            {
                var table = appearance != null && DataManager.HasInstance ? DataManager.Instance.GetChart<CostumeTable>("Costume") : null;
                defender.SetPublicAppearance(appearance, table);
                displayedDefenderAppearance = appearance;
            }
            catch (System.Exception) { displayedDefenderAppearance = null; defender.SetPublicAppearance(null, null); }
        }

        /// <summary>
        /// Shared by the first start and by next battles; it cancels any pending result delay and
        /// presents time-zero events.
        /// </summary>
        void StartPreparedPlayback(ArenaReplayData replay)
        {
            if (cursor.Replay != replay) throw new System.InvalidOperationException("Replay changed during preparation.");
            CancelResultPresentation();
            elapsed = 0f; speed = 1f; playing = true; completed = false; startRequested = true;
            // The title is chosen by replay mode; any unknown mode gets the fixed title.
            title.text = replay.mode == "dev-client-loadout" ? ArenaText.Get("BattleScene/TitleClient") : (replay.mode == "dev-account-loadout" ? ArenaText.Get("BattleScene/TitleAccount") : ArenaText.Get("BattleScene/TitleFixed"));
            if (displayedOwnAppearance != null) title.text += ArenaText.Get("BattleScene/OwnAppearanceSuffix");
            SetControls(true); cursor.Advance(0, PresentEvent);
            MoveActor(attacker, cursor.Attacker, attackerOrigin, attackerReplayOrigin);
            MoveActor(defender, cursor.Defender, defenderOrigin, defenderReplayOrigin);
            FaceOpponent(); RefreshHud();
        }

        /// <summary>
        /// Back priority: skip to the result while playing, then close candidates, then close the
        /// result, otherwise leave the scene.
        /// </summary>
        public void HandleBack()
        {
            if (playing) ShowResult();
            else if (candidatesView != null && candidatesView.IsVisible) candidatesView.RequestBack();
            else if (resultView != null && resultView.IsVisible) resultView.RequestReturn(false);
            else ReturnToMain();
        }

        /// <summary>
        /// Terminal error state: stops playback, the result delay and the map load, hides overlays
        /// and shows the message; null checks allow it to run before ReferencesReady has passed.
        /// </summary>
        void Fail(string message)
        {
            IsReady = false; InitializationFinished = true; SetControls(false); playing = false; invalidated = true; CancelResultPresentation(); vfx?.Clear();
            damageView?.Clear(); attackerFollower?.SetReplayStarpaws(null); defenderFollower?.SetReplayStarpaws(null); resultView?.Hide(); candidatesView?.Hide(); candidateSession = null;
            if (loadRoutine != null) StopCoroutine(loadRoutine);
            if (errorMessage != null) errorMessage.text = message;
            if (errorPanel != null) errorPanel.SetActive(true);
            if (title != null) title.text = ArenaText.Get("BattleScene/PreparationNotice");
        }

        void SetControls(bool value) { if (speed1 != null) speed1.interactable = value; if (speed2 != null) speed2.interactable = value; if (resultButton != null) resultButton.interactable = value; }
        /// <summary>
        /// Sets the first Text under the button, including inactive children.
        /// </summary>
        static void SetButtonCaption(Button button, string caption) { var text = button != null ? button.GetComponentInChildren<Text>(true) : null; if (text != null) text.text = caption; }
        void ReturnToMain()
        {
            playing = false; invalidated = true; CancelResultPresentation(); vfx?.Clear(); damageView?.Clear();
            // With a pending flow, a completed valid battle returns normally and anything else
            // aborts it.
            if (ArenaSceneFlow.HasPending) { if (completed && ArenaSceneFlow.IsIdentityValid) ArenaSceneFlow.ReturnFromResult(false); else ArenaSceneFlow.Abort(ArenaText.Get("BattleScene/PlaybackClosed")); return; }
            // Without a pending flow, the title scene is loaded only when both managers exist and
            // no scene change is in progress.
            if (CustomSceneManager.HasInstance && PopupManager.HasInstance && CustomSceneManager.Instance.state == CustomSceneManager.State.None) CustomSceneManager.Instance.GoScene(CustomSceneManager.Scene.Title, null, null);
        }

        void OnEnable()
        {
            // Only the active instance listens for scene changes.
            if (Instance != this) return;
            SceneManager.sceneLoaded += OnAudioSceneLoaded;
            SceneManager.sceneUnloaded += OnAudioSceneUnloaded;
            RefreshAudioListener();
        }

        void OnDisable() { CancelResultPresentation(); SceneManager.sceneLoaded -= OnAudioSceneLoaded; SceneManager.sceneUnloaded -= OnAudioSceneUnloaded; }
        void OnAudioSceneLoaded(Scene scene, LoadSceneMode mode) => RefreshAudioListener();
        void OnAudioSceneUnloaded(Scene scene) => RefreshAudioListener();

        void RefreshAudioListener()
        {
            ReconcileAudioListener(FindObjectsOfType<AudioListener>());
        }

        /// <summary>
        /// If any other active, enabled listener exists, the battle camera's listener is disabled
        /// and remembered; once none remain, it is re-enabled only if this code disabled it.
        /// </summary>
        void ReconcileAudioListener(AudioListener[] listeners)
        {
            var own = battleCamera != null ? battleCamera.GetComponent<AudioListener>() : null;
            // Nothing is done without a battle camera listener on an active object.
            if (own == null || !own.gameObject.activeInHierarchy) return;
            foreach (var listener in listeners)
            {
                if (listener == null || listener == own || !listener.isActiveAndEnabled) continue;
                if (own.enabled) { own.enabled = false; suppressedAudioListener = own; }
                return;
            }
            if (suppressedAudioListener == own) { own.enabled = true; suppressedAudioListener = null; }
        }

        void OnDestroy()
        {
            // Unsubscribes and cancels the result delay before disposing the effect player and
            // damage view.
            OnDisable();
            if (Instance == this) Instance = null;
            invalidated = true;
            vfx?.Dispose(); vfx = null; damageView?.Dispose();
        }
    }
}
