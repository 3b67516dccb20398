/*
 * Persists at most one pending Arena gem purchase per project and uid in PlayerPrefs, and fills
 * the Arena result popup from a finished session. The store hashes the identity into a key and
 * writes a compact eight-field JSON record. Encode and Decode both check the identity and the
 * purchase values, so a record read back must match the account that wrote it. The purchase flow's
 * Reload catches any exception from Read and treats it as a storage failure. The presenter picks a
 * page by outcome, sets the hero appearance, then writes rating, coins, difficulty, season and
 * button state into named widgets.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Crow.Arena {
    /// <summary>
    /// Durable app-process crash recovery for one unresolved request. Detached/force-killed
    /// operations have an unknown outcome, so this intentionally does not clear it.
    /// Keys are project+uid hashed.
    /// </summary>
    public sealed class ArenaResetTicketGemPlayerPrefsStore : IArenaResetTicketGemPendingStore {
        /// <summary>
        /// Validates first, so a blank identity throws instead of hashing; BitConverter emits
        /// dashed uppercase pairs, which are stripped and lowercased into 64 hex characters after
        /// the prefix.
        /// </summary>
        static string Key(string projectId, string uid) {
            ValidateIdentity(projectId, uid);
            using (var hash = SHA256.Create()) {
                return "arena.gem-purchase.v1." + BitConverter.ToString(
                    hash.ComputeHash(Encoding.UTF8.GetBytes(projectId + ":" + uid))).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Each part must be 1 to 128 characters and not whitespace only; otherwise
        /// ArgumentException.
        /// </summary>
        static void ValidateIdentity(string projectId, string uid) {
            // An empty or blank identity must not share a global path.
            if (string.IsNullOrWhiteSpace(projectId) || projectId.Length > 128 ||
                string.IsNullOrWhiteSpace(uid) || uid.Length > 128)
                throw new ArgumentException("Invalid Arena purchase identity.");
        }
        /// <summary>
        /// The round trip through ToString("N") requires the canonical 32-digit lowercase form, so
        /// an uppercase or braced id fails. Price must be a positive whole number no larger than
        /// 2^53-1, where doubles still hold every integer exactly; 12.5 fails the Truncate check.
        /// TicketCount must be 1 to 10000.
        /// </summary>
        public static void Validate(ArenaResetTicketGemPendingPurchase value) {
            Guid guid;
            if (value == null || !Guid.TryParseExact(value.PurchaseId, "N", out guid) ||
                guid.ToString("N") != value.PurchaseId || value.ShopTableId <= 0 ||
                double.IsNaN(value.Price) || double.IsInfinity(value.Price) || value.Price <= 0 ||
                value.Price != Math.Truncate(value.Price) || value.Price > 9007199254740991d ||
                value.TicketCount < 1 || value.TicketCount > 10000)
                throw new ArgumentException("Invalid pending Arena gem purchase.");
        }
        /// <summary>
        /// Writes the identity alongside the purchase so Decode can reject a record that does not
        /// belong to the caller.
        /// </summary>
        public static string Encode(string projectId, string uid, ArenaResetTicketGemPendingPurchase value) {
            ValidateIdentity(projectId, uid); Validate(value);
            return new Newtonsoft.Json.Linq.JObject {
                ["schemaVersion"] = 1, ["projectId"] = projectId, ["uid"] = uid,
                ["purchaseId"] = value.PurchaseId, ["shopTableId"] = value.ShopTableId,
                ["price"] = value.Price, ["ticketCount"] = value.TicketCount,
                ["mayHaveCommitted"] = value.MayHaveCommitted
            }.ToString(Newtonsoft.Json.Formatting.None);
        }
        /// <summary>
        /// A missing key reaches here as "" from Read and yields null, meaning nothing is pending.
        /// </summary>
        public static ArenaResetTicketGemPendingPurchase Decode(string projectId, string uid, string json) {
            ValidateIdentity(projectId, uid);
            if (string.IsNullOrEmpty(json)) return null;
            // Oversized input is refused before parsing; JObject.Parse throws on malformed JSON,
            // and that exception propagates to the caller.
            if (json.Length > 2048) throw new ArgumentException("Arena gem purchase record is too large.");
            var root = Newtonsoft.Json.Linq.JObject.Parse(json);
            // Exactly the current v1 fields. Missing, extra, identity-mismatched, or type-coerced
            // fields stay blocked in the exact local bucket and never submit a request.
            if (root.Count != 8 || root["schemaVersion"]?.Type != Newtonsoft.Json.Linq.JTokenType.Integer ||
                (int)root["schemaVersion"] != 1 || root["projectId"]?.Value<string>() != projectId ||
                root["uid"]?.Value<string>() != uid || root["purchaseId"]?.Type != Newtonsoft.Json.Linq.JTokenType.String ||
                root["shopTableId"]?.Type != Newtonsoft.Json.Linq.JTokenType.Integer ||
                root["ticketCount"]?.Type != Newtonsoft.Json.Linq.JTokenType.Integer ||
                (root["price"]?.Type != Newtonsoft.Json.Linq.JTokenType.Integer &&
                 root["price"]?.Type != Newtonsoft.Json.Linq.JTokenType.Float) ||
                root["mayHaveCommitted"]?.Type != Newtonsoft.Json.Linq.JTokenType.Boolean)
                throw new ArgumentException("Invalid Arena gem purchase binding.");
            // Price is accepted as Integer or Float because a whole double may be serialized as
            // 100.0.
            var value = new ArenaResetTicketGemPendingPurchase {
                PurchaseId = (string)root["purchaseId"], ShopTableId = (int)root["shopTableId"],
                Price = (double)root["price"], TicketCount = (int)root["ticketCount"],
                MayHaveCommitted = (bool)root["mayHaveCommitted"]
            };
            // The type checks above do not limit ranges; a Float price of 1.5 passes them and is
            // rejected here.
            Validate(value);
            return value;
        }
        public ArenaResetTicketGemPendingPurchase Read(string projectId, string uid) {
            return Decode(projectId, uid, PlayerPrefs.GetString(Key(projectId, uid), ""));
        }
        /// <summary>
        /// Encode runs before SetString, so an invalid value throws without overwriting the stored
        /// record; PlayerPrefs.Save flushes it to disk so it survives a killed process.
        /// </summary>
        public void Save(string projectId, string uid, ArenaResetTicketGemPendingPurchase value) {
            PlayerPrefs.SetString(Key(projectId, uid), Encode(projectId, uid, value)); PlayerPrefs.Save();
        }
        /// <summary>
        /// Used after a success or an exact no-commit rejection; the flush makes the removal
        /// durable.
        /// </summary>
        public void Clear(string projectId, string uid) {
            PlayerPrefs.DeleteKey(Key(projectId, uid)); PlayerPrefs.Save();
        }
    }

    /// <summary>Result popup presentation only; no debits or rank settlement.</summary>
    public static class ArenaResultPresenter {
        /// <summary>
        /// Any outcome other than "win" or "loss" maps to the draw page.
        /// </summary>
        public static string Page(ArenaDevSession session) {
            return session.LastReplay.result.outcome == "win" ? "ResultWin" :
                session.LastReplay.result.outcome == "loss" ? "ResultLoss" : "ResultDraw";
        }
        public static void Render(ArenaPopupLayout layout, ArenaDevSession session, ArenaOwnAppearanceSnapshot appearance = null) {
            if (session == null || session.Screen != ArenaDevScreen.Result || session.LastReplay == null) {
                throw new InvalidOperationException("An already-finished Arena session is required.");
            }
            string page = Page(session);
            // A snapshot that is no longer current is dropped, so the hero gets null rather than
            // stale appearance data.
            if (!ArenaOwnAppearanceCapture.IsCurrent(appearance)) appearance = null;
            ApplyOwnHero(layout, page, appearance);
            ArenaReplayActor defender = ArenaReplayValidation.Actor(session.LastReplay.actors, "defender");
            // Local sessions use the clamped slot as the difficulty. Server accounts look up the
            // opponent's difficulty string, and an unknown string or a slot past AccountOpponents
            // gives -1, shown as the recovered label.
            int index = Mathf.Clamp(session.Selected, 0, 2);
            int selectedDifficulty = index;
            if (session.IsServerAccount) {
                selectedDifficulty = -1;
                if (index < session.AccountOpponents.Length) {
                    selectedDifficulty = Array.IndexOf(
                        new[] { "easy", "equal", "challenge" }, session.AccountOpponents[index].Difficulty);
                }
            }
            int resultRating = session.IsServerAccount ? session.AccountResultRating : session.Rating;
            // Example: before 1500, after 1488 gives -12, shown as "-12"; zero shows as "+0".
            int delta = resultRating - session.RatingBefore;
            bool practice = session.IsPracticeMode;
            Crow.Guild.GuildNickname.Bind(layout.Get<Text>(page + ".Opponent"),
                session.AccountDefenderUid, defender.name, null);
            // In practice mode the notice replaces the rating and coin lines, and the numeric
            // fields below show a dash.
            Set(layout, page + ".Rating", practice ? session.PracticeNotice :
                ArenaText.Get("Result/Rating", session.RatingBefore, resultRating, Signed(delta)) +
                " · " + ArenaText.Get(session.IsServerAccount ? "Result/ServerRating" : "Result/TestRating"));
            Set(layout, page + ".Coins", practice ? session.PracticeNotice :
                ArenaText.Get("Result/Coins", session.LastCoins));
            // durationMs 12345 becomes 12.345 seconds and is shown as "12.3".
            Set(layout, page + ".Stats", ArenaText.Get("Result/Duration", (session.LastReplay.durationMs / 1000f).ToString("0.0", CultureInfo.InvariantCulture)));
            Set(layout, page + ".RatingBefore", practice ? "—" : session.RatingBefore.ToString("N0", CultureInfo.InvariantCulture));
            Set(layout, page + ".RatingAfter", practice ? "—" : resultRating.ToString("N0", CultureInfo.InvariantCulture));
            Set(layout, page + ".RatingDelta", practice ? "—" : Signed(delta));
            Set(layout, page + ".CoinAmount", practice ? "—" : "+" + session.LastCoins);
            Set(layout, page + ".Remaining", ArenaText.Get("Remaining", session.Remaining, session.DailyLimit));
            Set(layout, page + ".Difficulty", selectedDifficulty < 0 ? ArenaText.Get("Result/Recovered") : ArenaText.Difficulty(selectedDifficulty));
            int rank = session.Candidates.candidates[index].rank;
            // A rank of zero or less is shown as a dash.
            Set(layout, page + ".OpponentRank", rank > 0 ? rank + "." : "—");
            Set(layout, page + ".Season", session.IsServerAccount ?
                ArenaText.Get("Result/Season", session.AccountResultSeason) :
                ArenaText.Get("Season/Preview"));
            Set(layout, page + ".GrantState", session.IsServerAccount ?
                session.EconomyRewardText : ArenaText.Get("NoGrant"));
            Set(layout, page + ".Caption", session.IsServerAccount ?
                session.EconomyRewardText : ArenaText.Get("Caption/Fixed"));
            Image tag;
            // The background is optional. Difficulty -1 falls back to the first color through
            // Mathf.Max.
            if (layout.TryGet<Image>(page + ".DifficultyBackground", out tag)) {
                tag.color = new[] {
                    new Color32(35,140,177,255), new Color32(51,58,191,255), new Color32(225,42,29,255)
                }[Mathf.Max(0, selectedDifficulty)];
            }
            layout.Get<RectTransform>(page + ".DailyDone").gameObject.SetActive(session.Remaining == 0);
            // Next is enabled only while attempts remain and the current guide step is unlocked.
            layout.Get<Button>(page + ".Next").interactable = session.Remaining > 0 && ArenaGuidePolicy.IsUnlocked(session.GuideIndex);
        }
        /// <summary>
        /// A registered hero component is used first. Otherwise the matching runtime page is
        /// searched at two possible child paths, and a missing illustration is skipped.
        /// </summary>
        static void ApplyOwnHero(ArenaPopupLayout layout, string page,
            ArenaOwnAppearanceSnapshot appearance) {
            ArenaCharacterArt art;
            if (layout.TryGet<ArenaCharacterArt>(page + ".Hero", out art)) {
                art.SetOwnAppearance(appearance);
                return;
            }
            foreach (var candidate in layout.RuntimePages) {
                if (candidate.id != page || candidate.root == null) continue;
                var root = candidate.root.transform;
                var hero = root.Find("Result Illustration - Replace Character") ??
                           root.Find("Popup Frame/Screens/" + page + "/Result Illustration - Replace Character");
                if (hero != null)
                    hero.GetComponent<ArenaCharacterArt>()?.SetOwnAppearance(appearance);
            }
        }
        /// <summary>
        /// The plus sign is added for zero and above; negatives carry their own minus.
        /// </summary>
        static string Signed(int value) { return (value >= 0 ? "+" : "") + value.ToString(CultureInfo.InvariantCulture); }
        static void Set(ArenaPopupLayout layout, string key, string text) { layout.Get<Text>(key).text = text; }
    }
}
