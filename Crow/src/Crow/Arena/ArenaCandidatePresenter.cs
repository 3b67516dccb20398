/*
 * Fills the arena candidate-selection popup from an ArenaDevSession: header texts, three candidate
 * slots, and the refresh and start buttons. Widgets are found by string id through
 * ArenaPopupLayout. Get is used for widgets the layout must have and TryGet for optional ones, so
 * one code path serves both a basic and an enhanced layout. The enhanced layout is recognized by a
 * timer text or a selection check mark. For server accounts, each slot takes its difficulty,
 * skills and appearance from the account opponent list; otherwise it takes them from the
 * candidate's replay data.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using static Chart;
using Crow.Guild;

namespace Crow.Arena
{
    public sealed class ArenaCandidatePresenter
    {
        private readonly ArenaPopupLayout layout;

        public ArenaCandidatePresenter(ArenaPopupLayout layout)
        {
            this.layout = layout;
            layout.PreparePresentation();
        }

        /// <summary>
        /// Text throws through Get when the widget is missing, whereas OptionalText silently skips
        /// it.
        /// </summary>
        private void Text(string id, string value) { layout.Get<Text>(id).text = value; }
        private void OptionalText(string id, string value)
        {
            Text text;
            if (layout.TryGet(id, out text)) text.text = value;
        }

        private void Enabled(string id, bool value) { layout.Get<Button>(id).interactable = value; }

        public void Render(ArenaDevSession session, string notice)
        {
            // Rendering is only valid while the session is on the candidates screen.
            if (session == null || session.Screen != ArenaDevScreen.Candidates)
                throw new InvalidOperationException("Candidate session required.");
            // The practice notice takes priority over the passed notice. With neither, the caption
            // is left as it was.
            if (session.IsPracticeMode)
                OptionalText("Candidates.Caption", session.PracticeNotice);
            else if (!string.IsNullOrEmpty(notice))
                OptionalText("Candidates.Caption", "DEV · " + notice);
            bool enhancedLayout = layout.TryGet<Text>("Candidates.Timer", out _)
                         || layout.TryGet<RectTransform>("Candidates.0.SelectedCheck", out _);
            Text("Candidates.Remaining", ArenaText.Get(enhancedLayout ? "Candidates/TodayRemaining" : "Candidates/SelectRemaining", session.Remaining, session.DailyLimit));
            OptionalText("Candidates.Timer", session.IsServerAccount
                ? ArenaText.Get("Season/Dev", session.AccountSeason)
                : ArenaText.Get("Season/Preview"));
            OptionalText("Candidates.StartLabel", session.Remaining == 0 ? ArenaText.Get("DailyDone") : ArenaText.Get("Candidates/Start"));
            // Exactly three slots are drawn whatever the candidate count; the extra slots show a
            // placeholder.
            for (int i = 0; i < 3; i++)
            {
                string prefix = "Candidates." + i;
                int difficulty = i;
                // Offline, the slot index serves as the difficulty. For server accounts, the
                // opponent's difficulty string maps to its index in easy, equal, challenge, giving
                // -1 when the string is unknown or no opponent exists for the slot.
                if (session.IsServerAccount)
                    difficulty = i < session.AccountOpponents.Length
                        ? Array.IndexOf(new[] { "easy", "equal", "challenge" }, session.AccountOpponents[i].Difficulty)
                        : -1;
                string difficultyName = ArenaText.Difficulty(difficulty);
                Transform indexBanner = layout.Get<Text>(prefix + ".Title").transform.parent.Find("Difficulty Banner");
                Text indexName = indexBanner == null ? null : indexBanner.Find("Difficulty")?.GetComponent<Text>();
                if (indexName != null) indexName.text = difficultyName;
                Image indexBannerImage;
                if (indexBanner != null && indexBanner.TryGetComponent(out indexBannerImage))
                {
                    // A difficulty of -1 is clamped to the first colour.
                    indexBannerImage.color = new[] { new Color32(35, 140, 177, 255), new Color32(51, 58, 191, 255), new Color32(225, 42, 29, 255) }[Mathf.Max(0, difficulty)];
                }
                Image starpaw;
                if (layout.TryGet<Image>(prefix + ".Starpaw", out starpaw))
                    starpaw.gameObject.SetActive(!session.IsServerAccount);
                // The placeholder reads as loading or as no candidate. It also disables selection
                // and clears the art and skill icons.
                if (i >= session.Candidates.candidates.Length)
                {
                    GuildNickname.Clear(layout.Get<Text>(prefix + ".Title"));
                    Text(prefix + ".Title", session.AccountCandidatesLoading ? ArenaText.Get("Candidates/Checking") : ArenaText.Get("Candidates/None"));
                    Text(prefix + ".Stats", session.AccountCandidatesLoading ? ArenaText.Get("Candidates/LoadingDetail") : ArenaText.Get("Candidates/NoneDetail"));
                    Text(prefix + ".SelectLabel", ArenaText.Get("Candidates/Select"));
                    OptionalText(prefix + ".Rating", "");
                    OptionalText(prefix + ".Power", "");
                    OptionalText(prefix + ".ScoreChange", "");
                    Enabled(prefix + ".Select", false);
                    layout.Get<RectTransform>(prefix + ".Selected").gameObject.SetActive(false);
                    RectTransform emptyCheck;
                    if (layout.TryGet<RectTransform>(prefix + ".SelectedCheck", out emptyCheck)) emptyCheck.gameObject.SetActive(false);
                    RenderCandidateAppearance(prefix, null);
                    layout.Get<Button>(prefix + ".Select").gameObject.SetActive(true);
                    RenderCandidateSkills(prefix, null);
                    continue;
                }

                ArenaDevCandidate candidate = session.Candidates.candidates[i];
                // The opponent is used only when the account identity is current. Its uid and
                // appearance apply only when its CandidateId matches this candidate.
                ArenaAccountOpponent accountOpponent = session.IsServerAccount && session.AccountIdentityCurrent && i < session.AccountOpponents.Length ? session.AccountOpponents[i] : null;
                RenderCandidateAppearance(prefix, accountOpponent != null && accountOpponent.CandidateId == candidate.id ? accountOpponent : null);
                ArenaReplayActor defend = candidate.replay == null ? null : ArenaReplayValidation.Actor(candidate.replay.actors, "defender");
                // Server accounts show the opponent's saved skills; others show the defender's
                // skills from the candidate replay, which can be null.
                int[] displayedSkills = session.IsServerAccount
                    ? i < session.AccountOpponents.Length ? session.AccountOpponents[i].SkillIds : null
                    : defend?.skillIds;
                RectTransform check;
                bool enhanced = layout.TryGet(prefix + ".SelectedCheck", out check);
                bool selected = session.Selected == i;
                Text title = layout.Get<Text>(prefix + ".Title");
                // Turning off rich text makes markup characters in a name display literally.
                title.supportRichText = false;
                GuildNickname.Bind(
                    title,
                    accountOpponent != null && accountOpponent.CandidateId == candidate.id ? accountOpponent.Uid : null,
                    candidate.name,
                    name => enhanced ? name : difficultyName + "  |  " + name);
                string powerText = ArenaBattleHitLogView.Number(candidate.power);
                Text(prefix + ".Stats", ArenaText.Get("Candidates/Stats", candidate.rank, powerText, string.Join(", ", displayedSkills ?? new int[0])) + "\n" + (session.IsServerAccount ? ArenaText.Get("Candidates/SavedLoadout") : ArenaText.Get("Candidates/Starpaws", defend?.starpawIds?.Length ?? 0)));
                OptionalText(prefix + ".Rating", ArenaText.Get("Candidates/NoRating"));
                OptionalText(prefix + ".Power", enhanced ? powerText : ArenaText.Get("Candidates/Power", powerText));
                int[] guards = { 10, 8, 6 };
                // The lost points are capped by the slot guard and by the rating above 1000. For
                // example, rating 1005 in slot 0 gives min(10,5)=5 and shows "-5". A rating of
                // 1000 or less shows "0". Wins show 10, 20 or 30 by slot.
                int losePoints = Mathf.Min(guards[i], Mathf.Max(0, session.Rating - 1000));
                OptionalText(prefix + ".ScoreChange", session.IsPracticeMode ? session.PracticeNotice : session.IsServerAccount ? ArenaText.Get("Candidates/ServerRating") : ArenaText.Get("Candidates/RatingChange", new[] { 10, 20, 30 }[i], losePoints == 0 ? "0" : "-" + losePoints));
                layout.Get<RectTransform>(prefix + ".Selected").gameObject.SetActive(selected);
                // In the enhanced layout, the check mark replaces the select button once the slot
                // is chosen.
                if (enhanced)
                {
                    check.gameObject.SetActive(selected);
                    layout.Get<Button>(prefix + ".Select").gameObject.SetActive(!selected);
                }
                Text(prefix + ".SelectLabel", ArenaText.Get(selected ? "Candidates/Selected" : "Candidates/Select"));
                // Selection is locked while an account request is busy or a recovery is pending.
                Enabled(prefix + ".Select", !session.AccountBusy && !session.AccountHasRecovery);
                RenderCandidateSkills(prefix, displayedSkills);
            }
            // Server accounts overwrite this label on the next line.
            Text("Candidates.RefreshLabel", enhancedLayout
                ? (session.Refreshes > 0 ? ArenaText.Get("Candidates/FreeRefresh") : ArenaText.Get("Candidates/RefreshDone"))
                : ArenaText.Get("Candidates/RefreshRemaining", session.Refreshes));
            if (session.IsServerAccount) Text("Candidates.RefreshLabel", ArenaText.Get("Candidates/Refresh"));
            Enabled("Candidates.Refresh", session.IsServerAccount ? !session.AccountBusy && !session.AccountHasRecovery : session.Refreshes > 0);
            // Start needs an idle account and either a selection with plays remaining or a pending
            // recovery.
            Enabled("Candidates.Start", !session.AccountBusy && ((session.Selected >= 0 && session.Remaining > 0) || session.AccountHasRecovery));
            // Priority order is loading, then busy, then retry, and otherwise the default start
            // text.
            if (session.AccountCandidatesLoading)
                OptionalText("Candidates.StartLabel", ArenaText.Get("Candidates/Loading"));
            else if (session.AccountBusy)
                OptionalText("Candidates.StartLabel", ArenaText.Get("Server/Processing"));
            else if (session.AccountRecoveryRetryRequired)
                OptionalText("Candidates.StartLabel", ArenaText.Get("Account/Retry"));
            else
                OptionalText("Candidates.StartLabel", ArenaText.Get("Candidates/Start"));
        }
        /// <summary>
        /// The art is looked up under the slot's Character id first, then as an "Opponent
        /// Character" object beside the title. Without either, nothing is drawn.
        /// </summary>
        private void RenderCandidateAppearance(string prefix, ArenaAccountOpponent opponent)
        {
            ArenaCharacterArt art;
            if (!layout.TryGet(prefix + ".Character", out art))
                art = layout.Get<Text>(prefix + ".Title").transform.parent
                    .Find("Opponent Character")?.GetComponent<ArenaCharacterArt>();
            if (art == null) return;
            ArenaPublicAppearanceSnapshot appearance = opponent?.Appearance;
            // A snapshot whose uid differs from the opponent's is discarded.
            if (appearance != null && appearance.Uid != opponent.Uid) appearance = null;
            try
            {
                // The costume chart is loaded only when there is an appearance to dress and a
                // DataManager exists.
                CostumeTable costumes = appearance != null && Singleton<DataManager>.HasInstance
                    ? Singleton<DataManager>.Instance.GetChart<CostumeTable>("Costume")
                    : null;
                art.SetPublicAppearance(appearance, costumes);
            }
            catch
            {
                // Any failure falls back to the default look with no snapshot.
                art.SetPublicAppearance(null, null);
            }
        }

        private void RenderCandidateSkills(string prefix, int[] skillIds)
        {
            // There are six skill slots, and slots absent from the layout are skipped. Each icon
            // sprite is copied from a layout image with id Candidates.SkillIcon.<skillId>. A zero
            // id or a missing icon hides the image and blanks the id text.
            for (int slot = 0; slot < 6; slot++)
            {
                string id = prefix + ".Skill." + slot;
                Image image;
                if (!layout.TryGet(id, out image)) continue;
                int skillId = skillIds != null && slot < skillIds.Length ? skillIds[slot] : 0;
                Image icon;
                Sprite sprite = skillId > 0 && layout.TryGet("Candidates.SkillIcon." + skillId, out icon) ? icon.sprite : null;
                image.sprite = sprite; image.enabled = sprite != null;
                OptionalText(id + ".Id", skillId > 0 ? skillId.ToString(CultureInfo.InvariantCulture) : "");
            }
        }
    }
}
