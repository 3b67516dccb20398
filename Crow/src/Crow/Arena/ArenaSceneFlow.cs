/*
 * Runs one arena battle as a round trip from the Main scene to a separate Arena scene and back,
 * keeping its state in static fields that outlive scene loads. TryEnter creates the battle ticket
 * and loads Arena. OnArenaReady then either starts playback or aborts. Code inside the scene moves
 * the ticket on through TryStart, TryCompleteInScene, TryOpenCandidatesInScene and
 * TryStartNextInScene. ReturnFromResult and Abort route back to Main through ReturnToMain, and
 * TryRestore finally hands the session to the main view. Each step rechecks that the dev
 * environment is ready and that the signed-in user id still fits the ticket. When the scene
 * manager is busy, a return is queued and replayed from OnSceneSettled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Crow.Arena
{
    public static class ArenaSceneFlow
    {
        /// <summary>
        /// The one battle in flight. Null means no arena flow is active, and most members return
        /// early on null.
        /// </summary>
        private static ArenaSceneBattleTicket ticket;
        /// <summary>
        /// returning is set once the flow heads back to Main, which makes HasPending false.
        /// returnReady is set only after Main has loaded and passed its checks, and TryRestore
        /// requires it.
        /// </summary>
        private static bool returning, returnReady;
        /// <summary>
        /// entryUid is the user id captured at entry, which SameAccount compares against later.
        /// returnMessage carries a notice across the scene change into Main.
        /// </summary>
        private static string returnMessage, entryUid;
        private static ArenaOwnAppearanceSnapshot ownAppearance;
        /// <summary>
        /// Deferred work for OnSceneSettled, set while the scene manager is mid-transition.
        /// </summary>
        private static bool abortQueued, resultReturnQueued;
        /// <summary>
        /// Exposed only while the identity is still valid and the capture still reports the
        /// snapshot as current; otherwise null.
        /// </summary>
        public static ArenaOwnAppearanceSnapshot PendingOwnAppearance
            => IsIdentityValid && ArenaOwnAppearanceCapture.IsCurrent(ownAppearance) ? ownAppearance : null;
        public static ArenaPublicAppearanceSnapshot PendingDefenderAppearance
            => IsIdentityValid ? ticket.Session.AccountDefenderAppearance : null;
        /// <summary>
        /// The attacker uid is exposed only for server-account sessions.
        /// </summary>
        public static string PendingAttackerUid
            => IsIdentityValid && ticket.Session.IsServerAccount ? entryUid : null;
        public static string PendingDefenderUid
            => IsIdentityValid ? ticket.Session.AccountDefenderUid : null;
        /// <summary>
        /// False once returning is set, so in-scene calls stop working as soon as the trip back
        /// begins.
        /// </summary>
        public static bool HasPending => ticket != null && !returning;
        public static ArenaReplayData PendingReplay => HasPending ? ticket.Replay : null;

        /// <summary>
        /// Null when no auth manager exists, which makes SameAccount and every identity check fail.
        /// </summary>
        private static string CurrentUid => Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null;
        private static bool DevReady => ArenaEnvironment.Current == ArenaEnvironmentStatus.Ready;
        /// <summary>
        /// Ordinal match against the uid recorded at entry; an empty entryUid never matches.
        /// </summary>
        private static bool SameAccount => DevReady && !string.IsNullOrEmpty(entryUid) && string.Equals(entryUid, CurrentUid, StringComparison.Ordinal);
        public static bool IsIdentityValid => ticket != null && ticket.MatchesIdentity(DevReady, CurrentUid);
        public static bool HasReturn => ticket != null && returnReady;

        /// <summary>
        /// Also runs at subsystem registration, before the first scene loads, so no ticket or flag
        /// carries into a new play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            ticket = null;
            ownAppearance = null;
            resultReturnQueued = abortQueued = returnReady = returning = false;
            entryUid = returnMessage = null;
        }

        public static void OnSceneChanging(CustomSceneManager.Scene destination)
        {
            if (ticket == null) return;
            // && binds tighter than ||, so exactly two transitions keep state: entering Arena
            // before the battle starts and while not returning, or going to Main while returning.
            // Any other destination, such as Title or re-entering Arena after start, clears
            // everything.
            bool transientTransition = destination == CustomSceneManager.Scene.Arena && !ticket.Started && !returning
                || destination == CustomSceneManager.Scene.Main && returning;
            if (!transientTransition) Reset();
        }

        public static void OnSceneSettled()
        {
            // A queued result return is served first and the method returns; otherwise a queued
            // abort is replayed with the saved message.
            if (ticket != null && resultReturnQueued) { resultReturnQueued = false; ReturnToMain(null); return; }
            if (ticket != null && abortQueued) { abortQueued = false; Abort(returnMessage); }
        }

        public static bool TryEnter(ArenaDevSession session, PopupArena host, out string error)
        {
            error = null;
            // Entry needs no existing ticket, a host, and both managers present, with the scene
            // manager idle in Main.
            if (ticket != null || host == null || !Singleton<CustomSceneManager>.HasInstance
                || !Singleton<PopupManager>.HasInstance || Singleton<CustomSceneManager>.Instance.CurrentScene != CustomSceneManager.Scene.Main
                || Singleton<CustomSceneManager>.Instance.state != CustomSceneManager.State.None) { error = ArenaText.Get("SceneFlow/WaitTransition"); return false; }
            if (!DevReady || string.IsNullOrWhiteSpace(CurrentUid)) { error = ArenaText.Get("SceneFlow/CheckDevAccount"); return false; }
            if (!Application.CanStreamedLevelBeLoaded("Arena")) { error = ArenaText.Get("SceneFlow/SceneUnavailable"); return false; }
            // The ticket constructor may throw on unusable session data; that is reported as
            // invalid selected data.
            try { ticket = new ArenaSceneBattleTicket(session, CurrentUid); }
            catch (Exception) { error = ArenaText.Get("SceneFlow/SelectedDataInvalid"); return false; }
            // The uid is recorded only after the ticket has been built, so a failed entry leaves
            // entryUid untouched.
            returning = returnReady = false; entryUid = CurrentUid; returnMessage = null;
            // The bool result is ignored; PendingOwnAppearance still checks IsCurrent before
            // exposing the snapshot.
            ArenaOwnAppearanceCapture.TryCapture(out ownAppearance);
            Singleton<CustomSceneManager>.Instance.GoScene(CustomSceneManager.Scene.Arena, OnArenaReady);
            // The host is suspended only after the scene load has been requested.
            host.SuspendForBattleScene();
            return true;
        }

        private static void OnArenaReady()
        {
            // This callback can fire after a reset or after the return has begun; in that case it
            // does nothing.
            if (!HasPending) return;
            // An abort queued during the load is carried out now, before any readiness checks.
            if (abortQueued) { abortQueued = false; Abort(returnMessage); return; }
            if (!IsIdentityValid) { Abort(ArenaText.Get("SceneFlow/BattleCancelled")); return; }
            var scene = ArenaBattleScene.Instance;
            // The scene must exist, have finished initializing and report ready. The failure
            // message depends on whether the session is a server account.
            if (scene == null || !scene.InitializationFinished || !scene.IsReady)
                Abort(ticket.Session.IsServerAccount ? ArenaText.Get("SceneFlow/MapFailedServer") : ArenaText.Get("SceneFlow/MapFailedTest"));
            else scene.BeginPlayback();
        }

        public static bool TryStart(out ArenaReplayData replay)
        {
            replay = null;
            // The ticket checks its own start rules against the current identity; the replay is
            // handed out only on success.
            if (!HasPending || !ticket.TryStart(DevReady, CurrentUid)) return false;
            replay = ticket.Replay;
            return true;
        }

        public static void Complete()
        {
            if (!HasPending || ticket.Finished) return;
            ArenaDevSession unused;
            // Finishing is done through the same path as in-scene completion. If the ticket
            // refuses to finish, the flow aborts instead of showing a result.
            if (!TryCompleteInScene(out unused)) { Abort(ArenaText.Get("SceneFlow/ResultHidden")); return; }
            ReturnFromResult(false);
        }

        public static bool TryCompleteInScene(out ArenaDevSession session)
        {
            return TryCompleteInSceneForIdentity(DevReady, CurrentUid, out session);
        }

        /// <summary>
        /// The identity is read once by the public wrapper and passed down, so every check in one
        /// call sees the same values.
        /// </summary>
        private static bool TryCompleteInSceneForIdentity(bool devReady, string uid, out ArenaDevSession session)
        {
            session = null;
            if (!HasPending || ticket.Finished || !ticket.TryFinish(devReady, uid)) return false;
            session = ticket.Session;
            return true;
        }

        public static bool TryOpenCandidatesInScene(out ArenaDevSession session)
        {
            return TryOpenCandidatesInSceneForIdentity(DevReady, CurrentUid, out session);
        }

        private static bool TryOpenCandidatesInSceneForIdentity(bool devReady, string uid, out ArenaDevSession session)
        {
            session = null;
            if (!HasPending || !ticket.Finished || !ticket.MatchesIdentity(devReady, uid)) return false;
            var value = ticket.Session;
            // Candidates open only from the Result screen, with battles still remaining and the
            // guide unlocked; otherwise nothing changes.
            if (value.Screen != ArenaDevScreen.Result || value.Remaining <= 0 || !ArenaGuidePolicy.IsUnlocked(value.GuideIndex)) return false;
            value.Go(ArenaDevScreen.Candidates);
            session = value;
            return true;
        }

        public static bool TryStartNextInScene(ArenaReplayData expectedReplay, out ArenaReplayData replay)
        {
            return TryStartNextInSceneForIdentity(expectedReplay, DevReady, CurrentUid, out replay);
        }

        private static bool TryStartNextInSceneForIdentity(ArenaReplayData expectedReplay, bool devReady, string uid, out ArenaReplayData replay)
        {
            replay = null;
            if (!HasPending || !ticket.Finished || !ticket.MatchesIdentity(devReady, uid)) return false;
            var value = ticket.Session;
            // A next battle needs a selected candidate on the Candidates screen. With no battles
            // remaining it is still allowed if AccountBattlePrepared is set.
            if (value.Screen != ArenaDevScreen.Candidates || value.Selected < 0
                || (value.Remaining <= 0 && !value.AccountBattlePrepared)
                || !ArenaGuidePolicy.IsUnlocked(value.GuideIndex)
                || expectedReplay == null) return false;
            ArenaSceneBattleTicket next;
            try
            {
                // The caller's replay must be the very object held by the selected candidate, so a
                // stale reference is rejected. An out-of-range index throws and is caught below as
                // false.
                if (!ReferenceEquals(expectedReplay, value.Candidates.candidates[value.Selected].replay)) return false;
                next = new ArenaSceneBattleTicket(value, uid);
                if (!next.TryStart(devReady, uid)) return false;
            }
            catch (Exception)
            {
                return false;
            }
            // The new ticket is installed before the old one is invalidated. On any earlier
            // failure the current ticket stays untouched.
            var previous = ticket;
            ticket = next;
            previous.Invalidate();
            replay = next.Replay;
            return true;
        }

        public static void ReturnFromResult(bool nextCandidate)
        {
            if (!HasPending || !ticket.Finished) return;
            // A finished ticket whose identity no longer matches aborts with a not-restored notice
            // instead of returning normally.
            if (!IsIdentityValid) { Abort(ArenaText.Get("SceneFlow/ResultNotRestored")); return; }
            if (!TryPrepareResultReturn(nextCandidate, DevReady, CurrentUid)) return;
            // Returns at once when the scene manager is idle; otherwise OnSceneSettled does it
            // later.
            if (Singleton<CustomSceneManager>.Instance.state == CustomSceneManager.State.None)
                ReturnToMain(null);
            else
                resultReturnQueued = true;
        }

        private static bool TryPrepareResultReturn(bool nextCandidate, bool devReady, string uid)
        {
            if (!HasPending || !ticket.Finished || !ticket.MatchesIdentity(devReady, uid)) return false;
            var value = ticket.Session;
            // The session goes to Candidates only when asked and still allowed: battles remain and
            // the guide is unlocked. Otherwise it goes to Main.
            bool candidate = nextCandidate && value.Remaining > 0 && ArenaGuidePolicy.IsUnlocked(value.GuideIndex);
            value.Go(candidate ? ArenaDevScreen.Candidates : ArenaDevScreen.Main);
            returning = true;
            return true;
        }

        public static void Abort(string message)
        {
            if (!HasPending) return;
            // A ticket that has not started and still matches the identity is left valid. A
            // started one, or one that no longer matches the identity, is invalidated.
            if (ticket.Started || !IsIdentityValid) ticket.Invalidate();
            ReturnToMain(message);
        }

        private static void ReturnToMain(string message)
        {
            // While a transition runs, the return is queued as an abort. OnSceneSettled later
            // calls Abort with the saved message, which comes back here.
            if (Singleton<CustomSceneManager>.Instance.state != CustomSceneManager.State.None)
            {
                abortQueued = true;
                returnMessage = message;
                return;
            }
            // If the account changed since entry, or dev is not ready, all state is cleared and
            // the flow goes to Title instead of Main.
            if (!SameAccount) { Reset(); Singleton<CustomSceneManager>.Instance.GoScene(CustomSceneManager.Scene.Title); return; }
            returning = true; returnMessage = message;
            Singleton<CustomSceneManager>.Instance.GoScene(CustomSceneManager.Scene.Main, () =>
            {
                if (ticket == null) return;
                // Main must have an initialized BattleManager and the identity must still match;
                // otherwise a notice is shown and the state cleared.
                if (!Singleton<BattleManager>.HasInstance || !Singleton<BattleManager>.Instance.IsInitialSceneReady || !IsIdentityValid)
                {
                    // The notice is read before Reset, because Reset nulls returnMessage.
                    string notice = returnMessage ?? ArenaText.Get("SceneFlow/ReturnFailed");
                    Reset();
                    if (Singleton<PopupManager>.HasInstance) Singleton<PopupManager>.Instance.SimpleMessage(notice);
                    return;
                }
                // TryRestore requires this flag, so the session can be restored only after this
                // point.
                returnReady = true;
                Singleton<PopupManager>.Instance.OpenUnique<PopupArena>(null);
            });
        }

        public static bool TryRestore(ArenaDevView view)
        {
            // Restoring needs a completed return and a target view.
            if (!HasReturn || view == null) return false;
            if (!IsIdentityValid) { Reset(); return false; }
            // A battle that started but never finished is not restored.
            if (ticket.Started && !ticket.Finished) { Reset(); return false; }
            var value = ticket.Session;
            // The session and notice are copied out before Reset clears them, so the flow is idle
            // when the view takes over.
            string notice = returnMessage;
            Reset();
            view.RestoreSceneSession(value, notice);
            return true;
        }
    }

    /// <summary>
    /// Shows the win, loss or draw result popup inside the arena scene and reports which return
    /// button was pressed.
    /// </summary>
    public sealed class ArenaSceneResultView : MonoBehaviour
    {
        [SerializeField] private ArenaPopupLayout victory;
        [SerializeField] private ArenaPopupLayout defeat;
        [SerializeField] private ArenaPopupLayout draw;
        /// <summary>
        /// After a successful Prepare this holds exactly three layouts, in victory, defeat, draw
        /// order.
        /// </summary>
        private readonly List<ArenaPopupLayout> instances = new List<ArenaPopupLayout>();
        /// <summary>
        /// Each button with its lambda, so the exact delegate can be removed later.
        /// </summary>
        private readonly List<(Button, UnityAction)> listeners = new List<(Button, UnityAction)>();
        private Action<bool> onReturn;
        private ArenaDevSession session;
        private ArenaOwnAppearanceSnapshot ownAppearance;
        private bool leaving;
        public bool IsVisible { get; private set; }

        public void Prepare()
        {
            // A count of three means Prepare already succeeded, which makes repeated calls free.
            if (instances.Count == 3) return;
            if (victory == null || defeat == null || draw == null)
                throw new InvalidOperationException("Arena result prefab references are required.");
            try
            {
                foreach (var source in new[] { victory, defeat, draw })
                {
                    var layout = Instantiate(source, transform, false);
                    instances.Add(layout);
                    layout.gameObject.SetActive(false);
                    // A backdrop child with this name, if present, is hidden in every instance.
                    var decorativeBackdrop = layout.transform.Find("Result Arena Backdrop");
                    if (decorativeBackdrop != null) decorativeBackdrop.gameObject.SetActive(false);
                    layout.PreparePresentation();
                    if (layout.Pages.Length != 1) throw new InvalidOperationException("A result prefab must contain one page.");
                    string prefix = layout.Pages[0].id;
                    // The lookup results are discarded. They run inside the try so that anything
                    // they throw triggers the cleanup below.
                    foreach (string name in new[] { "Opponent", "Rating", "Coins", "Stats", "RatingBefore", "RatingAfter", "RatingDelta", "CoinAmount", "Remaining", "Difficulty", "OpponentRank", "Season", "GrantState", "Caption" })
                        layout.Get<Text>(prefix + "." + name);
                    layout.Get<RectTransform>(prefix + ".DailyDone");
                    // Close and Ranking request a plain return; Next requests the next candidate.
                    Bind(layout.Get<Button>(prefix + ".Close"), false);
                    Bind(layout.Get<Button>(prefix + ".Ranking"), false);
                    Bind(layout.Get<Button>(prefix + ".Next"), true);
                }
                // The page ids confirm that each prefab sits in its expected slot.
                if (instances[0].Pages[0].id != "ResultWin" || instances[1].Pages[0].id != "ResultLoss" || instances[2].Pages[0].id != "ResultDraw")
                    throw new InvalidOperationException("Arena result variants are incorrectly wired.");
            }
            catch
            {
                // On any failure, listeners and instances are removed and the exception is
                // rethrown, so a later Prepare starts from scratch. Destroy is used in play mode
                // and DestroyImmediate outside it.
                RemoveListeners();
                foreach (var layout in instances)
                    if (layout != null)
                    {
                        if (Application.isPlaying) Destroy(layout.gameObject);
                        else DestroyImmediate(layout.gameObject);
                    }
                instances.Clear();
                throw;
            }
        }

        private void Bind(Button button, bool next)
        {
            // The lambda captures next, so each button always calls RequestReturn with its fixed
            // flag.
            UnityAction action = () => RequestReturn(next);
            button.onClick.AddListener(action);
            listeners.Add((button, action));
        }

        public void Show(ArenaDevSession completedSession, Action<bool> returnAction, ArenaOwnAppearanceSnapshot appearance = null)
        {
            // Prepare runs first and may throw; later calls are no-ops.
            Prepare();
            if (completedSession == null || completedSession.Screen != ArenaDevScreen.Result || returnAction == null)
                throw new InvalidOperationException("A completed session and return handler are required.");
            // The old session's handler is removed first so events from a previous session do not
            // also trigger a refresh.
            if (session != null) session.AccountChanged -= RefreshEconomyResult;
            session = completedSession;
            session.AccountChanged += RefreshEconomyResult;
            onReturn = returnAction;
            leaving = false;
            // The appearance is kept only while it is still current; otherwise the result renders
            // without it.
            ownAppearance = ArenaOwnAppearanceCapture.IsCurrent(appearance) ? appearance : null;
            // Only the layout whose page id matches the presenter's choice is activated and
            // rendered.
            string page = ArenaResultPresenter.Page(session);
            foreach (var layout in instances)
            {
                bool selected = layout.Pages[0].id == page;
                layout.gameObject.SetActive(selected);
                if (!selected) continue;
                layout.Show(page, false);
                layout.Get<Button>(page + ".Close").interactable = true;
                layout.Get<Button>(page + ".Ranking").interactable = true;
                ArenaResultPresenter.Render(layout, session, ownAppearance);
            }
            // Moved to the last sibling so it draws above its siblings.
            transform.SetAsLastSibling();
            FitLayouts();
            IsVisible = true;
        }

        private void LateUpdate()
        {
            if (IsVisible)
            {
                var rootTransform = transform as RectTransform;
                // Refits whenever the root size differs from the last fitted size, including a fit
                // skipped earlier because the size was zero.
                if (rootTransform != null && rootTransform.rect.size != fittedSize) FitLayouts();
            }
            // Once the captured appearance stops being current, it is dropped and the active
            // layout is rendered again without it.
            if (!IsVisible || ownAppearance == null || ArenaOwnAppearanceCapture.IsCurrent(ownAppearance)) return;
            ownAppearance = null;
            foreach (var layout in instances)
                if (layout != null && layout.gameObject.activeSelf && session != null)
                    ArenaResultPresenter.Render(layout, session, null);
        }

        private void RefreshEconomyResult()
        {
            // Re-renders on account changes only while showing a Result-screen session whose
            // account identity is current.
            if (!IsVisible || session == null || session.Screen != ArenaDevScreen.Result || !session.AccountIdentityCurrent) return;
            foreach (var layout in instances)
                if (layout != null && layout.gameObject.activeSelf) ArenaResultPresenter.Render(layout, session, ownAppearance);
        }

        private void FitLayouts()
        {
            var root = transform as RectTransform;
            if (root == null) return;
            var available = root.rect.size;
            // A zero-size root is skipped without recording fittedSize, so LateUpdate retries
            // later.
            if (available.x <= 0f || available.y <= 0f) return;

            foreach (var layout in instances)
            {
                var rect = layout.transform as RectTransform;
                if (rect == null || rect.rect.width <= 0f || rect.rect.height <= 0f) continue;
                // Uniform fit-inside scale. For example, a 1920x1080 root and a 1280x960 layout
                // give min(1.5, 1.125) = 1.125.
                float scale = Mathf.Min(available.x / rect.rect.width, available.y / rect.rect.height);
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                rect.localScale = Vector3.one * scale;
                if (rect.Find("Result Dim") is RectTransform dim)
                {
                    dim.anchorMin = dim.anchorMax = dim.pivot = new Vector2(0.5f, 0.5f);
                    dim.anchoredPosition = Vector2.zero;
                    // Dividing by the scale makes the dim cover the whole root once it is scaled.
                    // With the numbers above it becomes about 1706.7x960, which renders as
                    // 1920x1080.
                    dim.sizeDelta = available / scale;
                }
            }
            // Remembered so LateUpdate can detect a resize.
            fittedSize = available;
        }

        public void RequestReturn(bool nextCandidate)
        {
            if (!IsVisible || leaving || session == null) return;
            // A next-candidate request is ignored when no battles remain or the guide is locked.
            if (nextCandidate && (session.Remaining <= 0 || !ArenaGuidePolicy.IsUnlocked(session.GuideIndex))) return;
            // leaving blocks a second return, and every bound button is disabled before the
            // handler runs. Show clears leaving again.
            leaving = true;
            foreach (var listener in listeners) if (listener.Item1 != null) listener.Item1.interactable = false;
            onReturn?.Invoke(nextCandidate);
        }

        public void Hide()
        {
            // The prepared instances are kept and only deactivated, so the view can be shown
            // again.
            if (session != null) session.AccountChanged -= RefreshEconomyResult;
            IsVisible = false;
            onReturn = null;
            session = null;
            ownAppearance = null;
            foreach (var layout in instances) if (layout != null) layout.gameObject.SetActive(false);
        }

        /// <summary>
        /// The root size used by the last completed fit.
        /// </summary>
        private Vector2 fittedSize;

        private void RemoveListeners()
        {
            foreach (var listener in listeners)
                if (listener.Item1 != null) listener.Item1.onClick.RemoveListener(listener.Item2);
            listeners.Clear();
        }

        private void OnDestroy()
        {
            if (session != null) session.AccountChanged -= RefreshEconomyResult;
            RemoveListeners();
            onReturn = null;
            session = null;
            ownAppearance = null;
            IsVisible = false;
        }
    }
}
