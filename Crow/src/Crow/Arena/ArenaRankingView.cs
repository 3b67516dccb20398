/*
 * A MonoBehaviour that binds ranking data onto three podium items, a list of rows for ranks four
 * to one hundred and an optional own-rank row, and shows a status line with animated dots. Render
 * takes local entries, sorts them through ArenaRankingOrder.All and numbers them by position;
 * RenderServer shows server rows with their own rank and attaches own and public appearances only
 * when the requested identity is still current. Both call Prepare, which checks the inspector
 * references once and fills the list to 97 rows by cloning the template. SetStatus stores the
 * status state that Update reads to animate the dots, and OnDisable clears it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Crow.Arena
{
    /// <summary>
    /// Presentation-only adapter for the shared three-podium and list-row UI.
    /// Callers pass an already deterministic 100-row snapshot. The view never
    /// sorts authenticated/server rows by its own presentation policy.
    /// </summary>
    public sealed class ArenaRankingView : MonoBehaviour
    {
        /// <summary>
        /// Must hold exactly three distinct items, shown as ranks one to three.
        /// </summary>
        [SerializeField] private RankingListItem[] podiums = new RankingListItem[3];
        [SerializeField] private RectTransform content;
        [SerializeField] private RankingListItem rowTemplate;
        /// <summary>
        /// Each must be a direct child of content, and there may be at most 97.
        /// </summary>
        [SerializeField] private RankingListItem[] authoredRows = Array.Empty<RankingListItem>();
        [SerializeField] private RankingListItem myRow;
        [SerializeField] private GameObject statusRoot;
        [SerializeField] private Text statusText;

        /// <summary>
        /// Authored rows followed by clones; the row at index i shows rank i + 4.
        /// </summary>
        private readonly List<RankingListItem> rows = new List<RankingListItem>();
        private string statusMessage;
        private bool statusLoading;
        /// <summary>
        /// -1 never equals a computed dot count, so the first Update after a change always writes
        /// the text.
        /// </summary>
        private int statusDots = -1;
        private float statusStartedAt;
        private bool prepared;
        public RankingListItem[] Podiums => podiums;
        public IReadOnlyList<RankingListItem> Rows => rows;

        /// <summary>
        /// Invalid entries make ArranRankingOrder.All throw after the status is cleared but before
        /// any item is touched. Only the first hundred sorted entries fill podiums and rows, but
        /// the own row may show a rank beyond one hundred.
        /// </summary>
        public void Render(IEnumerable<ArenaRankingEntry> entries, string ownUid = null)
        {
            SetStatus(null, false);
            ArenaRankingEntry[] ordered = ArenaRankingOrder.All(entries);
            Prepare();
            for (int i = 0; i < podiums.Length; ++i)
                Bind(podiums[i], ordered, i);
            for (int i = 0; i < rows.Count; ++i)
                Bind(rows[i], ordered, i + 3);
            if (myRow != null)
            {
                // The own row is found by ordinal uid match; a missing ownUid or no match clears
                // and hides it.
                int index = string.IsNullOrEmpty(ownUid) ? -1
                    : Array.FindIndex(ordered, entry => entry.Uid == ownUid);
                if (index < 0)
                {
                    myRow.ClearArenaSnapshot();
                    myRow.gameObject.SetActive(false);
                    return;
                }
                Bind(myRow, ordered, index);
            }
        }

        /// <summary>Displays a server-validated one-hundred slot snapshot.</summary>
        public void RenderServer(ArenaServerRankingSnapshot snapshot,
                                 ArenaOwnAppearanceSnapshot appearance = null)
        {
            // A null snapshot leaves any status message, such as a loading text, in place while
            // all items are hidden.
            if (snapshot != null) SetStatus(null, false);
            Prepare();
            // The own appearance is dropped unless it is still current and belongs to the uid the
            // snapshot was requested for.
            if (snapshot == null || !ArenaOwnAppearanceCapture.IsCurrent(appearance) ||
                !string.Equals(snapshot.RequestedUid, appearance.Uid, StringComparison.Ordinal))
                appearance = null;
            // Public podium appearances are attached only while the requested uid and account
            // generation are still the current identity.
            bool currentIdentity = snapshot != null &&
                ArenaOwnAppearanceCapture.IsCurrentIdentity(snapshot.RequestedUid,
                    snapshot.RequestedAccountGeneration);
            for (int i = 0; i < podiums.Length; ++i)
            {
                ArenaServerRankingEntry entry = snapshot != null &&
                    i < snapshot.Entries.Count ? snapshot.Entries[i] : null;
                BindServer(podiums[i], entry, appearance);
                // The requester's own podium is skipped here; it gets only the own appearance from
                // BindServer.
                if (!currentIdentity || entry == null ||
                    string.Equals(entry.Uid, snapshot.RequestedUid, StringComparison.Ordinal))
                    continue;
                ArenaPublicAppearanceSnapshot publicSnapshot = null;
                // Exactly one candidate with a matching uid is used; two matches reset it to null,
                // and null is still passed on so the podium drops any earlier appearance.
                foreach (ArenaPublicAppearanceSnapshot candidate in snapshot.PodiumAppearances)
                {
                    if (candidate == null || !string.Equals(candidate.Uid, entry.Uid,
                            StringComparison.Ordinal)) continue;
                    if (publicSnapshot != null) { publicSnapshot = null; break; }
                    publicSnapshot = candidate;
                }
                podiums[i].SetArenaPublicAppearance(publicSnapshot, entry.Uid,
                    snapshot.RequestedUid, snapshot.RequestedAccountGeneration);
            }
            for (int i = 0; i < rows.Count; ++i)
            {
                BindServer(rows[i], snapshot != null && i + 3 < snapshot.Entries.Count
                    ? snapshot.Entries[i + 3] : null, appearance);
            }
            if (myRow != null)
                BindServer(myRow, snapshot?.OwnEntry, appearance);
        }

        /// <summary>
        /// Unlike Bind, the rank and uid come from the server entry, and the own appearance is
        /// attached only to the item whose uid matches it.
        /// </summary>
        private static void BindServer(RankingListItem item, ArenaServerRankingEntry entry,
                                       ArenaOwnAppearanceSnapshot appearance)
        {
            if (entry == null)
            {
                item.ClearArenaSnapshot();
                item.gameObject.SetActive(false);
                return;
            }
            item.gameObject.SetActive(true);
            item.SetArenaSnapshot(entry.Rank, entry.Nickname, entry.Rating, entry.Uid);
            item.SetArenaOwnAppearance(appearance != null && string.Equals(entry.Uid,
                appearance.Uid, StringComparison.Ordinal) ? appearance : null);
        }

        /// <summary>
        /// Rank is the position plus one, and no uid is passed for locally sorted rows.
        /// </summary>
        private static void Bind(RankingListItem item, ArenaRankingEntry[] entries, int index)
        {
            if (index >= entries.Length)
            {
                item.ClearArenaSnapshot();
                item.gameObject.SetActive(false);
                return;
            }
            ArenaRankingEntry entry = entries[index];
            item.gameObject.SetActive(true);
            item.SetArenaSnapshot(index + 1, entry.Nickname, entry.Rating, null);
        }

        /// <summary>
        /// Throws InvalidOperationException for missing references, a podium count other than
        /// three, or any item used twice across podiums, authored rows and the own row. The
        /// prepared flag is set only at the end, so a failed call is retried on the next render.
        /// </summary>
        private void Prepare()
        {
            if (prepared) return;
            if (podiums == null || podiums.Length != 3 || content == null ||
                rowTemplate == null || authoredRows == null)
                throw new InvalidOperationException("Missing Arena ranking presentation references.");
            var fixedItems = new HashSet<RankingListItem>();
            foreach (RankingListItem podium in podiums)
            {
                if (podium == null || !fixedItems.Add(podium))
                    throw new InvalidOperationException("Arena podiums must contain ranks one, two and three.");
            }
            if (authoredRows.Length > ArenaRankingOrder.MaximumRank - 3)
                throw new InvalidOperationException("Too many authored Arena ranking rows.");
            foreach (RankingListItem row in authoredRows)
            {
                if (row == null || row.transform.parent != content || !fixedItems.Add(row))
                    throw new InvalidOperationException("Invalid authored Arena ranking row.");
            }
            if (myRow != null && !fixedItems.Add(myRow))
                throw new InvalidOperationException("The Arena own-rank row must be separate from ranked entries.");

            // Keep authored rank four at index zero, then keep adding inactive
            // clones of the same prefab until the server's fixed 100-row result
            // can be represented.
            rows.AddRange(authoredRows);
            while (rows.Count < ArenaRankingOrder.MaximumRank - 3)
            {
                RankingListItem row = UnityEngine.Object.Instantiate(rowTemplate, content, false);
                // Names follow the rank shown: with five authored rows, the first clone sits at
                // index 5 and is named "Arena Rank 009".
                row.name = "Arena Rank " + (rows.Count + 4).ToString("000");
                row.gameObject.SetActive(false);
                rows.Add(row);
            }
            // Sibling order is forced to match rank order, pushing any other children of content
            // after the rows.
            for (int i = 0; i < rows.Count; ++i)
                rows[i].transform.SetSiblingIndex(i);
            prepared = true;
        }

        /// <summary>
        /// Does nothing without both status references. Loading animates only when a message is
        /// visible; while animating, Update owns the text, so it is written here only on a change
        /// or for a static message.
        /// </summary>
        public void SetStatus(string message, bool loading)
        {
            if (statusRoot == null || statusText == null) return;
            bool visible = !string.IsNullOrEmpty(message);
            bool animated = visible && loading;
            // Reset the phase only when the foreground status changes.
            bool changed = statusMessage != message || statusLoading != animated;
            if (changed)
            {
                statusStartedAt = Time.unscaledTime;
                statusDots = -1;
            }
            statusMessage = message; statusLoading = animated;
            statusRoot.SetActive(visible);
            // Rich text is turned off so the message is shown literally.
            statusText.supportRichText = false;
            if (changed || !animated)
                statusText.text = visible ? message + (animated ? "..." : "") : "";
        }

        private void Update()
        {
            if (!statusLoading || statusRoot == null || !statusRoot.activeInHierarchy ||
                statusText == null) return;
            // The dots cycle 1, 2, 3 every 0.4 s of unscaled time: at 0.9 s, 0.9 / 0.4 gives 2, 2
            // % 3 is 2, so three dots show; at 1.3 s the count wraps to one dot.
            int dots = 1 + (int)((Time.unscaledTime - statusStartedAt) / 0.4f) % 3;
            if (dots == statusDots) return;
            statusDots = dots;
            statusText.text = statusMessage + new string('.', dots);
        }

        /// <summary>
        /// Clearing on disable stops a stale loading status from showing again when the view is
        /// re-enabled.
        /// </summary>
        private void OnDisable() { SetStatus(null, false); }
    }
}
