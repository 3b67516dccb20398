/*
 * Drives the guild entry button. Every quarter second of unscaled time it recomputes availability,
 * shows or hides the button through its CanvasGroup and LayoutElement, and prefetches guild data
 * while the button is visible. Outside dungeons it also tracks the guild milestone film per owner:
 * it reports the locked state once, then plays the film once when the guild unlocks. A click
 * queues the film and plays it before opening the guild if it is pending; otherwise the guild
 * opens directly. The film flags reset whenever the current owner changes.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Crow.Guild
{
    public sealed class GuildEntryButton : MonoBehaviour
    {
        [SerializeField] Text label;
        [SerializeField] CanvasGroup appearance;
        [SerializeField] LayoutElement layout;
        Button entryButton;
        /// <summary>
        /// Uses unscaled time, so polling continues while timeScale is 0.
        /// </summary>
        float nextRefresh;
        string filmOwner;
        /// <summary>
        /// checkedUnlocked stops further checks once the unlocked case is handled, observedLocked
        /// stops them while locked once that state was reported, and playingEntryFilm blocks a
        /// second playback at the same time.
        /// </summary>
        bool checkedUnlocked;
        bool observedLocked;
        bool playingEntryFilm;

        void OnEnable() { Refresh(); }
        void Update()
        {
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.25f;
            Refresh();
        }

        public void Refresh()
        {
            bool inDungeon = InDungeon;
            bool available = !inDungeon && GuildManager.CanShowEntry();
            if (label != null) label.text = GuildText.Get("Title");
            // A hidden entry is transparent, ignores input and is left out of layout, so it takes
            // no space.
            if (appearance != null) { appearance.alpha = available ? 1f : 0f; appearance.interactable = available; appearance.blocksRaycasts = available; }
            if (layout != null) layout.ignoreLayout = !available;
            if (entryButton == null) entryButton = GetComponent<Button>();
            if (entryButton != null) entryButton.interactable = available;
            if (available) Singleton<GuildManager>.Instance.Prefetch();
            if (!inDungeon) CheckGuildFilm(available);
        }

        static bool InDungeon { get { return Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type != BattleManager.Type.Normal; } }

        void CheckGuildFilm(bool unlocked)
        {
            string owner = MilestoneFilm.CurrentOwner;
            if (filmOwner != owner)
            {
                filmOwner = owner;
                checkedUnlocked = false;
                observedLocked = false;
            }
            // Returns early when this owner is already handled or already reported locked, or when
            // user data, managers or the contents-lock flag are not ready; those cases are retried
            // on the next poll.
            if (checkedUnlocked || (!unlocked && observedLocked) || string.IsNullOrEmpty(owner)
                || AppReviewMode.IsEnabled || !Singleton<FirebaseUserDataManager>.HasInstance || !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData
                || !Singleton<DataManager>.HasInstance || !Singleton<PopupManager>.HasInstance || !Singleton<PopupManager>.Instance.isContentsLock)
                return;
            var info = Singleton<DataManager>.Instance.GetContentsLockInfo(Chart.ContentsCategory.Guild, Chart.ContentsSubCategory.Main);
            // A locked caller is skipped when DataManager already reports the content unlocked, so
            // the two sources must agree before the locked state is reported.
            if (info == null || info.Lock_Type || (!unlocked && Singleton<DataManager>.Instance.IsContentsUnlocked(info))) return;
            bool observed = MilestoneFilm.ObserveGuild(owner, unlocked);
            if (!unlocked)
            {
                observedLocked = true;
                return;
            }
            // When the film is due but a popup is open or fading, checkedUnlocked stays false and
            // the next poll tries again.
            if (observed && (Singleton<PopupManager>.Instance.isOpen || Singleton<PopupManager>.Instance.isFade)) return;
            checkedUnlocked = true;
            if (observed) StartCoroutine(PlayOnEntry(owner, false));
        }

        public void Click()
        {
            if (!isActiveAndEnabled || InDungeon || !GuildManager.CanShowEntry()) return;
            string owner = MilestoneFilm.CurrentOwner;
            // The film is queued only when user data is complete; otherwise the guild opens
            // directly.
            if (Singleton<FirebaseUserDataManager>.HasInstance && Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData)
            {
                MilestoneFilm.Queue(owner, MilestoneFilm.Clip.Guild);
                if (MilestoneFilm.IsPending(owner, MilestoneFilm.Clip.Guild))
                {
                    checkedUnlocked = true;
                    StartCoroutine(PlayOnEntry(owner, true));
                    return;
                }
            }
            OpenGuildEntry();
        }

        IEnumerator PlayOnEntry(string uid, bool requestedByUser)
        {
            if (playingEntryFilm) yield break;
            playingEntryFilm = true;
            bool viewed = false;
            // viewed becomes true whenever the outcome callback runs, whatever the result; the
            // finally block clears the reentry flag.
            try { yield return MilestoneFilm.PlayPendingWithOutcome(this, MilestoneFilm.Clip.Guild, result => viewed = true); }
            finally { playingEntryFilm = false; }
            // The guild opens after the film only for a user click or a reported outcome, and only
            // if the owner did not change during playback.
            if ((requestedByUser || viewed) && uid == MilestoneFilm.CurrentOwner) OpenGuildEntry();
        }

        void OpenGuildEntry()
        {
            // Checked again because availability can change while a film plays.
            if (!isActiveAndEnabled || InDungeon || !GuildManager.CanShowEntry()) return;
            Singleton<GuildManager>.Instance.OpenEntry();
        }
    }
}
