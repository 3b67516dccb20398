/*
 * Draws one row of the arena battle history. The row shows the opponent's name, the local time of
 * the battle, the rating change, the before and after ratings, and a background that depends on
 * the outcome. BindDetails can be called again on the same row: it first removes the listener it
 * added last time, so each call leaves at most one details handler attached.
 * ArenaBattleHistoryEntry is an immutable record of a single attack, and only code in the same
 * assembly can create one.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
namespace Crow.Arena
{
    public sealed class ArenaBattleHistoryRow : MonoBehaviour
    {
        public Text opponent, playedAt, ratingDelta, ratingSummary;
        public Image outcomeBackground; public Button details;
        private UnityEngine.Events.UnityAction openDetails;
        public Sprite victorySprite, defeatSprite, drawSprite;
        public void Render(ArenaBattleHistoryEntry entry)
        {
            // Rich text is turned off so that tag-like text inside a player name is shown
            // literally.
            opponent.supportRichText = false;
            Crow.Guild.GuildNickname.Clear(opponent);
            var rawOpponent = string.IsNullOrEmpty(entry.OpponentName)
                ? ArenaText.Get("History/UnknownOpponent") : entry.OpponentName;
            // GuildNickname.Bind receives the uid only when no guild name is known and both a uid
            // and a real name are present. Every other case, including the fallback text for an
            // unknown opponent, goes through Format.
            if (entry.OpponentGuildName == null && !string.IsNullOrEmpty(entry.OpponentUid)
                && !string.IsNullOrEmpty(entry.OpponentName))
                Crow.Guild.GuildNickname.Bind(opponent, entry.OpponentUid,
                    rawOpponent, null);
            else
                opponent.text = Crow.Guild.GuildNickname.Format(rawOpponent,
                    entry.OpponentGuildName);
            // UpdatedAt is treated as Unix milliseconds and shown in the device's local time zone.
            // The invariant culture keeps the MM/dd HH:mm pattern the same in every locale.
            playedAt.text = DateTimeOffset.FromUnixTimeMilliseconds(entry.UpdatedAt).ToLocalTime().ToString("MM/dd HH:mm", CultureInfo.InvariantCulture);
            // Only positive values get an explicit plus sign, because N0 already puts a minus sign
            // on negatives. For example, 1234 gives "+1,234", -5 gives "-5", and 0 gives "0".
            ratingDelta.text = ArenaText.Get("History/Points", (entry.RatingDelta > 0 ? "+" : "") + entry.RatingDelta.ToString("N0", CultureInfo.InvariantCulture));
            ratingSummary.text = ArenaText.Get("History/Rating", entry.RatingBefore.ToString("N0", CultureInfo.InvariantCulture), entry.RatingAfter.ToString("N0", CultureInfo.InvariantCulture));
            // Only the exact strings "win" and "loss" select their own sprites. Any other value,
            // including null, falls back to drawSprite.
            outcomeBackground.sprite = entry.Outcome == "win" ? victorySprite : entry.Outcome == "loss" ? defeatSprite : drawSprite;
        }
        /// <summary>
        /// The previous handler is removed before a new one is attached, so clicking a reused row
        /// never opens an older entry. A null entry or a null callback leaves the button disabled
        /// and without a handler.
        /// </summary>
        public void BindDetails(ArenaBattleHistoryEntry entry, Action<ArenaBattleHistoryEntry> selected)
        {
            if (details == null) return;
            if (openDetails != null) details.onClick.RemoveListener(openDetails);
            openDetails = entry == null || selected == null ? null : new UnityEngine.Events.UnityAction(() => selected(entry));
            details.interactable = openDetails != null;
            if (openDetails != null) details.onClick.AddListener(openDetails);
        }
    }
    /// <summary>
    /// Direction is always "attack". IsLocalRecording and OpponentUid are optional and default to
    /// false and null.
    /// </summary>
    public sealed class ArenaBattleHistoryEntry
    {
        public string BattleId { get; } public string SeasonId { get; } public string Direction { get; } public long UpdatedAt { get; }
        public string OpponentName { get; }
        public string OpponentGuildName { get; }
        public string OpponentUid { get; }
        public string Outcome { get; } public int RatingBefore { get; } public int RatingDelta { get; } public int RatingAfter { get; }
        public bool IsLocalRecording { get; }
        internal ArenaBattleHistoryEntry(string battleId, string seasonId, long updatedAt, string opponentName,
            string outcome, int ratingBefore, int ratingDelta, int ratingAfter,
            string opponentGuildName = null, bool isLocalRecording = false, string opponentUid = null)
        {
            OpponentUid = opponentUid; BattleId = battleId; SeasonId = seasonId; Direction = "attack";
            UpdatedAt = updatedAt; OpponentName = opponentName; Outcome = outcome;
            OpponentGuildName = opponentGuildName;
            RatingBefore = ratingBefore; RatingDelta = ratingDelta; RatingAfter = ratingAfter;
            IsLocalRecording = isLocalRecording;
        }
    }
}
