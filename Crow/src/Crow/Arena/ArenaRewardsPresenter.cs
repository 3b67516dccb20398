/*
 * Shows the Arena season rewards page. ArenaRewardsPresenter.Render fills the page's text fields
 * from a ranking state and a rewards-table state, then passes the table's bands to an optional
 * ArenaRewardBandsView. Ranking and rewards data are used only when their status is Ready. The
 * player's own rank counts toward the table only when both come from the same season. The bands
 * view builds a fixed pool on its first render, 20 rows with 10 item slots each, by cloning
 * authored rows and an item template; each render after that shows one row per band and hides the
 * rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Crow.Arena
{
    /// <summary>
    /// Pool of reward-band rows under content. Render can be called any number of times, because
    /// rows are built once and later renders only toggle and refill them. Each row's title and item
    /// container are found by the names of the serialized templates.
    /// </summary>
    public sealed class ArenaRewardBandsView : MonoBehaviour
    {
        public const int MaximumBands = 20;
        public const int MaximumItems = 10;
        /// <summary>
        /// Rows at index 0 to 4 show their Tier Trophy object if the row has one; later rows hide
        /// it.
        /// </summary>
        public const int TrophyRows   = 5;

        [SerializeField] private RectTransform[] authoredRows = Array.Empty<RectTransform>();
        [SerializeField] private RectTransform content;
        [SerializeField] private Text titleTemplate;
        [SerializeField] private RectTransform itemContainerTemplate;
        [SerializeField] private RectTransform itemTemplate;
        [SerializeField] private GameObject statusRoot;
        [SerializeField] private Text statusText;
        [SerializeField] private float itemSpacing = 4f;
        /// <summary>
        /// Added once per row in RowHeight, on top of the stacked item heights and the spacing
        /// between them.
        /// </summary>
        [SerializeField] private float rowPadding = 37f;

        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Set by the first Prepare call; later calls return at once, so the row pool is built only
        /// once per component.
        /// </summary>
        private bool prepared;
        /// <summary>
        /// Cached by Prepare from the first authored row and the item template; RowHeight uses them
        /// as the minimum row height and the per-item height.
        /// </summary>
        private float authoredRowHeight;
        private float authoredItemHeight;

        /// <summary>
        /// Render does nothing unless every template is assigned and at least one row is authored;
        /// RenderBands also checks this before rendering.
        /// </summary>
        public bool IsInstalled =>
            content != null
            && titleTemplate != null
            && itemContainerTemplate != null
            && itemTemplate != null
            && authoredRows.Length != 0;

        /// <summary>
        /// The status root is shown only when visible is true and the message is non-empty, so
        /// SetStatus(null, true) still hides it.
        /// </summary>
        public void SetStatus(string message, bool visible)
        {
            if (statusText != null)
                statusText.text = message ?? "";
            if (statusRoot != null)
                statusRoot.SetActive(visible && !string.IsNullOrEmpty(message));
        }

        public void Render(IReadOnlyList<ArenaSeasonRewardBand> bands, int ownRank)
        {
            if (!IsInstalled) return;
            Prepare();
            // Bands beyond the row pool are not shown, and a null list hides every row.
            int count = bands == null ? 0 : Math.Min(bands.Count, rows.Count);
            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                Row row = rows[rowIndex];
                if (rowIndex >= count)
                {
                    row.Root.gameObject.SetActive(false);
                    continue;
                }
                ArenaSeasonRewardBand band = bands[rowIndex];
                row.Root.gameObject.SetActive(true);
                row.Title.text = RankRange(band, ownRank);
                if (row.Trophy != null)
                    row.Trophy.SetActive(rowIndex < TrophyRows);
                // Slots past the band's item count are hidden, so a row reused for a band with
                // fewer items drops the extras from its previous render.
                for (int slot = 0; slot < row.Slots.Count; slot++)
                {
                    bool active = slot < band.Items.Count;
                    row.Slots[slot].Root.gameObject.SetActive(active);
                    if (active)
                        row.Slots[slot].Label.text = ItemLabel(band.Items[slot]);
                }
                // The height grows with the item count; rows without a LayoutElement keep their
                // current size.
                if (row.Layout != null)
                    row.Layout.preferredHeight = RowHeight(band.Items.Count);
            }
        }

        private static string RankRange(ArenaSeasonRewardBand band, int ownRank)
        {
            string range = band.StartRank == band.EndRank
                ? ArenaText.Get("Rewards/RankSingle", band.StartRank)
                : ArenaText.Get("Rewards/RankRange", band.StartRank, band.EndRank);
            // An ownRank of 0 means there is no usable rank, so no band is marked; otherwise the
            // matching band's range text is wrapped in the RankMine template.
            return ownRank > 0 && band.Contains(ownRank)
                ? ArenaText.Get("Rewards/RankMine", range)
                : range;
        }

        /// <summary>
        /// Worked example: with 3 items, an item height of 30, spacing 4 and padding 37, needed is
        /// 90 + 8 + 37 = 135, and the row uses the larger of 135 and the authored row height. Zero
        /// or one item always uses the authored height.
        /// </summary>
        private float RowHeight(int items)
        {
            if (items <= 1) return authoredRowHeight;
            float needed = items * authoredItemHeight
                + (items - 1) * itemSpacing
                + rowPadding;
            return Mathf.Max(authoredRowHeight, needed);
        }

        private static string ItemLabel(ArenaSeasonRewardItem item)
        {
            // Formats only the count, with group separators in the current culture; for example,
            // 12345 becomes 12,345 under an English culture.
            return item.Count.ToString("N0", CultureInfo.CurrentCulture);
        }

        private void Prepare()
        {
            if (prepared) return;
            prepared = true;
            var authored = new HashSet<RectTransform>();
            // Each authored row must be non-null, a direct child of content and listed only once,
            // because clones are also placed under content.
            foreach (RectTransform row in authoredRows)
            {
                if (row == null || row.parent != content
                    || !authored.Add(row))
                    throw new InvalidOperationException(
                        "Invalid authored Arena reward row.");
            }
            // Heights are read before any BuildRow call because BuildRow writes authoredRowHeight
            // into each row's LayoutElement.
            authoredRowHeight = AuthoredHeight(authoredRows[0]);
            authoredItemHeight = AuthoredHeight(itemTemplate);
            if (authoredRowHeight <= 0f || authoredItemHeight <= 0f)
                throw new InvalidOperationException(
                    "Arena reward rows have no authored height.");
            foreach (RectTransform root in authoredRows)
                rows.Add(BuildRow(root));

            // Missing rows are cloned from the last authored row, including any item slots it
            // already has, and named Reward Tier N by their 1-based position.
            while (rows.Count < MaximumBands)
            {
                RectTransform clone = Instantiate(
                    authoredRows[authoredRows.Length - 1],
                    content,
                    false);
                clone.name = "Reward Tier "
                    + (rows.Count + 1).ToString();
                rows.Add(BuildRow(clone));
            }
            foreach (Row row in rows)
            {
                // Tops every row up to 10 slots by cloning the item template into the row's item
                // container; slots already in the authored row count toward the 10.
                while (row.Slots.Count < MaximumItems)
                {
                    RectTransform clone = Instantiate(
                        itemTemplate,
                        row.ItemContainer,
                        false);
                    clone.name = "Reward Item "
                        + (row.Slots.Count + 1).ToString();
                    row.Slots.Add(new Slot
                    {
                        Root = clone,
                        Label = clone.GetComponentInChildren<Text>(true)
                    });
                }
                // Authored slots are checked too, so any child of the item container without a
                // Text beneath it makes preparation throw.
                foreach (Slot slot in row.Slots)
                {
                    if (slot.Label == null)
                        throw new InvalidOperationException("Arena reward item slot has no label.");
                }
            }
        }

        /// <summary>
        /// Finds the title and item container as children with the same names as the templates, so
        /// authored and cloned rows must keep those names. Every RectTransform child already under
        /// the item container becomes a slot, in sibling order.
        /// </summary>
        private Row BuildRow(RectTransform root)
        {
            var row = new Row { Root = root };
            row.Title = Find(root, titleTemplate.name)?.GetComponent<Text>();
            RectTransform items = Find(root, itemContainerTemplate.name);
            if (row.Title == null || items == null)
                throw new InvalidOperationException(
                    "Arena reward row is missing its authored title or item container.");
            row.ItemContainer = items;
            // The trophy is optional and is looked up by a fixed child name.
            Transform trophy = root.Find("Tier Trophy");
            row.Trophy = trophy != null ? trophy.gameObject : null;
            row.Layout = root.GetComponent<LayoutElement>();
            if (row.Layout != null)
                row.Layout.preferredHeight = authoredRowHeight;
            for (int i = 0; i < items.childCount; i++)
            {
                if (!(items.GetChild(i) is RectTransform child))
                    continue;
                row.Slots.Add(new Slot
                {
                    Root = child,
                    Label = child.GetComponentInChildren<Text>(true)
                });
            }
            return row;
        }

        /// <summary>
        /// A positive LayoutElement minHeight takes priority over the rect's current height.
        /// </summary>
        private static float AuthoredHeight(RectTransform target)
        {
            LayoutElement layout = target.GetComponent<LayoutElement>();
            if (layout != null && layout.minHeight > 0f)
                return layout.minHeight;
            return target.rect.height;
        }

        private static RectTransform Find(RectTransform root, string childName)
        {
            return root.Find(childName) as RectTransform;
        }

        private sealed class Row
        {
            public RectTransform Root;
            public Text Title;
            public RectTransform ItemContainer;
            public GameObject Trophy;
            public LayoutElement Layout;
            public readonly List<Slot> Slots = new List<Slot>();
        }

        private sealed class Slot
        {
            public RectTransform Root;
            public Text Label;
        }
    }

    /// <summary>
    /// Keeps no state of its own. Each call that finds Rewards.SeasonRank rewrites all the page's
    /// text fields from the states passed in, so it can be called again whenever either state
    /// changes.
    /// </summary>
    public static class ArenaRewardsPresenter
    {
        static public void Render(ArenaPopupLayout layout, ArenaServerRankingState ranking, ArenaOwnAppearanceSnapshot appearance = null, ArenaSeasonRewardsState rewards = null)
        {
            // A layout without the Rewards.SeasonRank text counts as having no rewards page and is
            // left untouched.
            if (!layout.TryGet<Text>("Rewards.SeasonRank", out Text seasonRank)) return;
            ArenaServerRankingSnapshot snapshot = ranking != null && ranking.Status == ArenaServerRankingStatus.Ready
                ? ranking.Snapshot : null;
            ArenaSeasonRewardsSnapshot table = rewards != null
                && rewards.Status == ArenaSeasonRewardsStatus.Ready
                ? rewards.Snapshot : null;
            // The appearance is dropped when it is no longer current, or when the ranking snapshot
            // was requested for a different uid. In that case both portraits get null instead of
            // another account's look.
            if (!ArenaOwnAppearanceCapture.IsCurrent(appearance)
                || (snapshot != null && !string.Equals(
                    snapshot.RequestedUid,
                    appearance.Uid,
                    StringComparison.Ordinal)))
                appearance = null;
            if (layout.TryGet<ArenaCharacterArt>("Rewards.Hero", out ArenaCharacterArt hero))
                hero.SetOwnAppearance(appearance);
            if (layout.TryGet<ArenaCharacterArt>("Rewards.OwnPortrait", out ArenaCharacterArt portrait))
                portrait.SetOwnAppearance(appearance);

            // ownRank is nonzero only when the ranking and the table agree on SeasonId; it drives
            // both the band highlight and the own-reward text.
            bool sameSeason = snapshot != null && table != null
                && string.Equals(snapshot.SeasonId, table.SeasonId, StringComparison.Ordinal);
            int ownRank = sameSeason && snapshot.OwnEntry != null ? snapshot.OwnEntry.Rank : 0;
            Set(layout, "SeasonRank", table == null
                ? ArenaText.Get("Rewards/Unconfirmed")
                : PhaseText(table));
            Set(layout, "Participation", table == null
                ? ArenaText.Get("Rewards/Participation")
                : ArenaText.Get("Rewards/Requirement", table.RequiredMatches, table.RequiredUtcDays));
            // Unlike ownRank, the displayed rank does not need a matching season.
            Set(layout, "OwnRank", snapshot?.OwnEntry != null
                ? ArenaText.Get("Rewards/Rank", snapshot.OwnEntry.Rank)
                : "—");
            Text ownName = layout.Get<Text>("Rewards.OwnName");
            if (snapshot?.OwnEntry != null)
                Crow.Guild.GuildNickname.Bind(
                    ownName, snapshot.OwnEntry.Uid, snapshot.OwnEntry.Nickname);
            else
            {
                Crow.Guild.GuildNickname.Clear(ownName);
                // Fallback order: a snapshot without an own entry means unregistered; no ranking
                // state means preview; otherwise Loading is told apart from any other non-Ready
                // status.
                ownName.text = snapshot != null
                    ? ArenaText.Get("Rewards/Unregistered")
                    : ranking == null
                        ? ArenaText.Get("Rewards/PreviewSelf")
                        : ranking.Status == ArenaServerRankingStatus.Loading
                            ? ArenaText.Get("Ranking/Loading")
                            : ArenaText.Get("Ranking/Failed");
            }
            Set(layout, "OwnReward", OwnReward(table, ownRank, sameSeason, snapshot));
            // EndsAt is in Unix milliseconds and is shown at a fixed UTC+9 offset; for example, an
            // EndsAt of 0 becomes 01/01 09:00.
            Set(layout, "SeasonTimer", snapshot != null
                ? ArenaText.Get("Season/End", DateTimeOffset.FromUnixTimeMilliseconds(
                        snapshot.EndsAt).ToOffset(TimeSpan.FromHours(9))
                    .ToString("MM/dd HH:mm", CultureInfo.InvariantCulture))
                : ArenaText.Get("Season/Preview"));
            Set(layout, "Caption", table == null
                ? ArenaText.Get("Rewards/Caption")
                : ArenaText.Get("Rewards/CaptionLive"));
            RenderBands(layout, rewards, table, ownRank);
        }

        private static void RenderBands(ArenaPopupLayout layout,
            ArenaSeasonRewardsState rewards, ArenaSeasonRewardsSnapshot table,
            int ownRank)
        {
            // The bands view is optional; a page without one, or with one that is not installed,
            // only gets its text fields.
            if (!layout.TryGet(
                    "Rewards.Bands",
                    out ArenaRewardBandsView bands)
                || !bands.IsInstalled)
                return;
            // A missing or disabled table passes null, which hides every band row.
            bands.Render(table != null && table.Enabled
                ? table.Bands : null, ownRank);
            // The first match wins: no rewards state, then loading, then error with the server's
            // message, then a disabled table, then an empty band list. Any other case gives null,
            // which hides the status.
            string status = rewards == null
                ? ArenaText.Get("Rewards/PreviewTable")
                : rewards.Status == ArenaSeasonRewardsStatus.Loading
                    ? ArenaText.Get("Rewards/Loading")
                    : rewards.Status == ArenaSeasonRewardsStatus.Error
                        ? rewards.Message
                        : table != null && !table.Enabled
                            ? ArenaText.Get("Rewards/NotConfigured")
                            : table != null && table.Bands.Count == 0
                                ? ArenaText.Get("Rewards/NotConfigured")
                                : null;
            bands.SetStatus(status, status != null);
        }

        private static string PhaseText(ArenaSeasonRewardsSnapshot table)
        {
            if (!table.Enabled) return ArenaText.Get("Rewards/Unconfirmed");
            switch (table.Phase)
            {
                case ArenaSeasonRewardPhase.Frozen:
                    return ArenaText.Get("Rewards/PhaseFrozen");
                case ArenaSeasonRewardPhase.Settling:
                    return ArenaText.Get("Rewards/PhaseSettling");
                default:
                    return ArenaText.Get("Rewards/PhaseLive");
            }
        }

        /// <summary>
        /// Checks run in order, so a disabled table reports Pending before any season mismatch, and
        /// a mismatch is reported before the unregistered case. Each reward item becomes one line
        /// made of a localized cost name and an N0 count, and all lines are wrapped in the Expected
        /// template.
        /// </summary>
        private static string OwnReward(
            ArenaSeasonRewardsSnapshot table, int ownRank, bool sameSeason,
            ArenaServerRankingSnapshot ranking)
        {
            if (table == null || !table.Enabled) return ArenaText.Get("Rewards/Pending");
            // A null ranking snapshot skips this check and falls through to Unregistered, because
            // ownRank is then 0.
            if (ranking != null && table != null && !sameSeason)
                return ArenaText.Get("Rewards/SeasonMismatch");
            if (ownRank <= 0) return ArenaText.Get("Rewards/Unregistered");
            ArenaSeasonRewardBand band = table.BandForRank(ownRank);
            if (band == null) return ArenaText.Get("Rewards/OutOfBand");
            var value = new StringBuilder();
            foreach (ArenaSeasonRewardItem item in band.Items)
            {
                if (value.Length > 0) value.Append('\n');
                value.Append(ArenaText.Get(
                    "Rewards/Item",
                    ArenaText.Get("Rewards/Cost/" + item.CostType),
                    item.Count.ToString("N0", CultureInfo.CurrentCulture)));
            }
            return ArenaText.Get("Rewards/Expected", value.ToString());
        }

        private static void Set(ArenaPopupLayout layout, string field, string value)
        {
            layout.Get<Text>("Rewards." + field).text = value;
        }
    }
}
