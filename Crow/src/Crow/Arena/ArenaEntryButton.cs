/*
 * Drives the Arena entry button, refreshing its lock state on enable and then every 0.25 seconds
 * of unscaled time. Each refresh sets the labels, badge, alpha and interactivity from
 * ArenaEntryPolicy.CanUseService and, while unlocked, asks the shared prefetcher to warm up. Click
 * runs the same check again before it opens the popup or shows the blocked message.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Crow.Arena
{
    /// <summary>Arena entry button with a separately localized locked state.</summary>
    public sealed class ArenaEntryButton : MonoBehaviour
    {
        [SerializeField] private Text label; [SerializeField] private Text lockedLabel; [SerializeField] private GameObject lockBadge; [SerializeField] private CanvasGroup appearance;
        private Button entryButton; private float nextRefresh;
        private void OnEnable() { Refresh(); }
        private void Update()
        {
            // Unscaled time keeps the throttle running while the game's time scale is paused.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.25f;
            Refresh();
        }
        public void Refresh() { RefreshState(); }
        private bool RefreshState()
        {
            bool unlocked = ArenaEntryPolicy.CanUseService();
            string text = ArenaText.Get("Title");
            // The plain label is hidden only when locked and a separate locked label exists; with
            // no locked label it stays visible in both states.
            if (label != null) { label.text = text; label.gameObject.SetActive(unlocked || lockedLabel == null); }
            if (lockedLabel != null) lockedLabel.text = text;
            if (entryButton == null) entryButton = GetComponent<Button>();
            if (entryButton != null) entryButton.interactable = unlocked;
            // Runs on every unlocked refresh. Request itself skips repeat warm-ups and fetches for
            // the same identity.
            if (unlocked) ArenaEntry.Prefetch.Request();
            if (lockBadge != null) lockBadge.SetActive(!unlocked);
            if (appearance != null) appearance.alpha = unlocked ? 1f : 0.6f;
            return unlocked;
        }
        /// <summary>Opens the Arena popup when unlocked; otherwise shows the blocked message.</summary>
        public void Click()
        {
            // Re-evaluates the gate at click time so a state change since the last refresh is not
            // missed.
            bool unlocked = RefreshState();
            if (!PopupManager.HasInstance) return;
            if (!unlocked) PopupManager.Instance.SimpleMessage(ArenaEntryPolicy.GetBlockedMessage());
            else PopupManager.Instance.OpenUnique<PopupArena>();
        }
    }
}
