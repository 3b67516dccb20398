/*
 * Hosts the Arena candidate-selection popup inside a scene. Prepare instantiates the popup prefab
 * once, checks its fields and wires its buttons; Show then attaches a candidate session and the
 * scene's start and back callbacks. Button handlers go through CanAct, which blocks input while
 * the view is hidden, while an action is in flight, while the account is busy, or when the
 * eligibility callback refuses. The acting and leaving flags decide which buttons stay usable
 * after each Render, and the session's AccountChanged event clears acting when a request
 * completes. Hide detaches the session but keeps the instance for the next Show, while OnDestroy
 * removes the listeners and destroys it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Crow.Arena
{
    public sealed class ArenaSceneCandidatesView : MonoBehaviour
    {
        [SerializeField] private ArenaPopupLayout candidates;

        /// <summary>
        /// Every listener added by Bind. It is kept so DestroyInstance can remove exactly those
        /// actions and DisableButtons can reach every bound button.
        /// </summary>
        private readonly List<(Button button, UnityAction action)> listeners =
            new List<(Button, UnityAction)>();
        private ArenaPopupLayout instance;
        private ArenaCandidatePresenter presenter;
        private ArenaDevSession session;
        private Action start;
        private Action back;
        private Func<bool> canInteract;
        /// <summary>
        /// Set by RequestStart or RequestBack, and cleared by AccountChanged, ShowRequestMessage or
        /// the next Show.
        /// </summary>
        private bool acting;
        /// <summary>
        /// Set only by RequestBack; once it is set, Render keeps every bound button disabled until
        /// the next Show.
        /// </summary>
        private bool leaving;
        /// <summary>
        /// Container size at the last Fit; LateUpdate refits whenever the size differs.
        /// </summary>
        private Vector2 fittedSize;

        public bool IsVisible { get; private set; }

        public void Prepare()
        {
            if (instance != null) return;
            if (candidates == null)
                throw new InvalidOperationException("Arena candidate prefab is required.");
            try
            {
                instance = Instantiate(candidates, transform, false);
                instance.gameObject.SetActive(false);
                if (instance.Pages.Length != 1
                    || instance.Pages[0].id != "Candidates")
                    throw new InvalidOperationException(
                        "Arena candidates must contain only the Candidates page.");
                presenter = new ArenaCandidatePresenter(instance);
                // The results are discarded; these lookups run inside the try so that, if one
                // throws, the catch destroys the half-built instance before rethrowing.
                foreach (string field in new[]
                {
                    "Remaining", "RefreshLabel", "Caption"
                })
                    instance.Get<Text>("Candidates." + field);
                Bind("Close", RequestBack);
                Bind("Back", RequestBack);
                Bind("Start", RequestStart);
                Bind("Refresh", Refresh);
                for (int i = 0; i < 3; i++)
                {
                    // A per-iteration copy, so each Select button passes its own index rather than
                    // the loop's final value of 3.
                    int index = i;
                    foreach (string field in new[]
                    {
                        "Title", "Stats", "SelectLabel"
                    })
                        instance.Get<Text>("Candidates." + i + "." + field);
                    instance.Get<RectTransform>(
                        "Candidates." + i + ".Selected");
                    Bind(i + ".Select", () => Select(index));
                }
            }
            catch
            {
                DestroyInstance();
                throw;
            }
        }

        private void Bind(string field, UnityAction action)
        {
            var button = instance.Get<Button>("Candidates." + field);
            button.onClick.AddListener(action);
            listeners.Add((button, action));
        }

        public void Show(ArenaDevSession candidateSession, Func<bool> eligibility,
            Action onStart, Action onBack)
        {
            Prepare();
            if (candidateSession == null
                || candidateSession.Screen != ArenaDevScreen.Candidates
                || candidateSession.Remaining <= 0
                || !ArenaGuidePolicy.IsUnlocked(candidateSession.GuideIndex)
                || eligibility == null || onStart == null || onBack == null)
                throw new InvalidOperationException(
                    "An eligible candidate session and scene handlers are required.");
            // The previous session's handler is removed. Running -= before += keeps a session that
            // is shown again from getting a second subscription.
            if (session != null)
                session.AccountChanged -= AccountChanged;
            session = candidateSession;
            canInteract = eligibility;
            start = onStart;
            back = onBack;
            acting = leaving = false;
            session.AccountChanged -= AccountChanged;
            session.AccountChanged += AccountChanged;
            instance.gameObject.SetActive(true);
            instance.Show("Candidates", false);
            instance.Get<Button>("Candidates.Close").interactable = true;
            instance.Get<Button>("Candidates.Back").interactable = true;
            // Moves the view last among its siblings so it draws above them.
            transform.SetAsLastSibling();
            IsVisible = true;
            Render(null);
            Fit();
        }

        private bool CanAct()
        {
            return IsVisible && !acting && session != null
                && !session.AccountBusy
                && canInteract != null && canInteract();
        }

        private void AccountChanged()
        {
            if (!IsVisible || session == null) return;
            // A completed request frees input again, unless the view is leaving.
            if (!session.AccountBusy && !leaving)
                acting = false;
            Render(session.AccountMessage);
        }

        private void Select(int index)
        {
            if (!CanAct()) return;
            session.Select(index);
            Render(null);
        }

        public void ShowRequestMessage(string message)
        {
            // Messages for a stale identity or a closing view are ignored; otherwise acting is
            // cleared so the player can try again.
            if (!IsVisible || leaving || session == null
                || !session.AccountIdentityCurrent)
                return;
            acting = false;
            Render(message);
            if (!string.IsNullOrEmpty(message)
                && PopupManager.HasInstance)
                PopupManager.Instance.SimpleMessage(message);
        }

        private void Refresh()
        {
            // Server accounts refetch candidates unless a recovery is pending, and they never take
            // the local refresh path, even when the fetch is skipped.
            if (CanAct() && session.IsServerAccount)
            {
                if (!session.AccountHasRecovery)
                    session.FetchAccountCandidates();
                return;
            }
            if (!CanAct() || !session.Refresh()) return;
            Render(ArenaText.Get("Candidates/PreviewRefresh"));
        }

        private void Render(string notice)
        {
            // Select buttons are re-enabled on every render, before presenter.Render runs.
            for (int i = 0; i < 3; i++)
                instance.Get<Button>(
                    "Candidates." + i + ".Select").interactable = true;
            instance.Get<Text>("Candidates.Caption").text = session.IsServerAccount
                ? ArenaText.Get(session.EconomyEnabled
                    ? "Economy/AccountCaption" : "Caption/AccountBattle")
                : ArenaText.Get("Caption/Fixed");
            presenter.Render(session, notice);
            if (leaving)
            {
                DisableButtons();
                return;
            }
            // While idle or while a server request is busy, Close and Back stay usable.
            if (!acting || session.IsServerAccount && session.AccountBusy)
            {
                instance.Get<Button>("Candidates.Close").interactable = true;
                instance.Get<Button>("Candidates.Back").interactable = true;
            }
        }

        public void RequestStart()
        {
            // A pending recovery lets Start through with no selection or no remaining count, but
            // the guide must still be unlocked.
            if (!CanAct() || session.Selected < 0 && !session.AccountHasRecovery
                || (session.Remaining <= 0 && !session.AccountHasRecovery)
                || !ArenaGuidePolicy.IsUnlocked(session.GuideIndex))
                return;
            acting = true;
            DisableButtons();
            start();
        }

        public void RequestBack()
        {
            // Back is refused while acting, except for a server account whose request is still
            // busy.
            if (!IsVisible || leaving || session == null
                || canInteract == null || !canInteract()
                || acting && (!session.IsServerAccount || !session.AccountBusy)) return;
            acting = leaving = true;
            DisableButtons();
            back();
        }

        private void DisableButtons()
        {
            foreach ((Button button, UnityAction _) in listeners)
            {
                if (button != null) button.interactable = false;
            }
        }

        private void LateUpdate()
        {
            if (!IsVisible || !(transform is RectTransform container)) return;
            if (container.rect.size != fittedSize)
                Fit();
        }

        private void Fit()
        {
            if (!(transform is RectTransform container) || instance == null)
                return;
            var popup = (RectTransform)instance.transform;
            Vector2 size = container.rect.size;
            if (size.x <= 0f || size.y <= 0f
                || popup.rect.width <= 0f || popup.rect.height <= 0f)
                return;
            // Uniform scale to fit: a 1000 by 1000 container and a 1280 by 720 popup give
            // min(0.78125, 1.389) = 0.78125.
            float scale = Mathf.Min(
                size.x / popup.rect.width,
                size.y / popup.rect.height);
            popup.anchorMin = popup.anchorMax = popup.pivot =
                new Vector2(0.5f, 0.5f);
            popup.anchoredPosition = Vector2.zero;
            popup.localScale = Vector3.one * scale;
            var dim = popup.Find("Candidate Dim") as RectTransform;
            if (dim != null)
            {
                dim.anchorMin = dim.anchorMax = dim.pivot =
                    new Vector2(0.5f, 0.5f);
                dim.anchoredPosition = Vector2.zero;
                // Dividing by scale cancels the popup's scaling, so the dim covers the container;
                // in the example it is 1280 by 1280, drawn as 1000 by 1000.
                dim.sizeDelta = size / scale;
            }
            fittedSize = size;
        }

        /// <summary>
        /// Keeps the instance and its listeners for reuse; only the session, the callbacks and the
        /// visibility are cleared.
        /// </summary>
        public void Hide()
        {
            if (session != null)
                session.AccountChanged -= AccountChanged;
            IsVisible = false;
            session = null;
            canInteract = null;
            start = back = null;
            if (instance != null)
                instance.gameObject.SetActive(false);
        }

        private void DestroyInstance()
        {
            Hide();
            foreach ((Button button, UnityAction action) in listeners)
            {
                if (button != null)
                    button.onClick.RemoveListener(action);
            }
            listeners.Clear();
            presenter = null;
            if (instance != null)
            {
                // Destroy is used in Play mode, and DestroyImmediate handles teardown outside Play
                // mode.
                if (Application.isPlaying)
                    Destroy(instance.gameObject);
                else
                    DestroyImmediate(instance.gameObject);
            }
            instance = null;
        }

        private void OnDestroy()
        {
            DestroyInstance();
        }
    }
}
