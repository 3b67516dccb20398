/*
 * Drives an arena popup built from an ArenaPopupLayout. The constructor wires named buttons to a
 * dispatch callback that takes an action string and an integer argument. Render pushes the state
 * of an ArenaDevSession into the popup matching the current screen. Keys checked with TryGet may
 * be absent from the layout, while keys passed straight to Bind, Text or Enabled are looked up
 * without a check. Each bound listener is recorded so Dispose can remove it. Rewards, candidate
 * and detailed result rendering are handed to other presenters that share the same layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crow.Guild;
using static Chart;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Crow.Arena
{
    public sealed class ArenaPrefabPresenter : IDisposable
    {
        readonly ArenaPopupLayout layout;
        readonly ArenaCandidatePresenter candidatePresenter;
        /// <summary>
        /// Each entry pairs a button with the exact delegate added to it, because RemoveListener
        /// only detaches the same delegate instance.
        /// </summary>
        readonly List<ValueTuple<Button, UnityEngine.Events.UnityAction>> listeners = new List<ValueTuple<Button, UnityEngine.Events.UnityAction>>();

        public ArenaPrefabPresenter(ArenaPopupLayout layout, Action<string, int> dispatch)
        {
            this.layout = layout;
            layout.PreparePresentation();
            candidatePresenter = new ArenaCandidatePresenter(layout);
            Button button;
            // The out value is unused here; TryGet only decides whether this optional button is
            // bound.
            if (layout.TryGet("Header.Close", out button)) Bind("Header.Close", () => dispatch("close", 0));
            // Error is skipped because Error.Close is bound separately below, and binding it here
            // too would fire two dispatches per click. Closing PurchaseConfirm sends the same
            // action as its Cancel button, not the generic popupClose.
            foreach (ArenaPopupLayout.Popup popup in layout.Popups)
                if (popup.id != "Error" && layout.TryGet(popup.id + ".Close", out button))
                    Bind(popup.id + ".Close", () => dispatch(popup.id == "PurchaseConfirm" ? "cancelPurchase" : "popupClose", 0));
            Bind("Error.Close", () => dispatch("close", 0));
            Bind("Ranking.Battle", () => dispatch("rankingBattle", 0));
            Bind("Ranking.Rewards", () => dispatch("rewards", 0));
            Bind("Ranking.Shop", () => dispatch("shop", 0));
            if (layout.TryGet("Ranking.History", out button)) Bind("Ranking.History", () => dispatch("history", 0));
            if (layout.TryGet("Ranking.AttackPreset", out button)) Bind("Ranking.AttackPreset", () => dispatch("attackPreset", 0));
            if (layout.TryGet("Ranking.DefensePreset", out button)) Bind("Ranking.DefensePreset", () => dispatch("defensePreset", 0));
            if (layout.TryGet("History.Back", out button)) Bind("History.Back", () => dispatch("ranking", 0));
            if (layout.TryGet("History.Refresh", out button)) Bind("History.Refresh", () => dispatch("historyRefresh", 0));
            if (layout.TryGet("HitLog.Back", out button)) Bind("HitLog.Back", () => dispatch("hitLogBack", 0));
            if (layout.TryGet("HitLog.Previous", out button)) Bind("HitLog.Previous", () => dispatch("hitLogPrevious", 0));
            if (layout.TryGet("HitLog.Next", out button)) Bind("HitLog.Next", () => dispatch("hitLogNext", 0));
            if (layout.TryGet("HitLog.Retry", out button)) Bind("HitLog.Retry", () => dispatch("hitLogRetry", 0));
            Bind("Rewards.Back", () => dispatch("ranking", 0));
            Bind("Shop.Ranking", () => dispatch("ranking", 0));
            Bind("Shop.Self", () => dispatch("shop", 0));
            Bind("Shop.NextDay", () => dispatch("nextDay", 0));
            Bind("PurchaseConfirm.Cancel", () => dispatch("cancelPurchase", 0));
            Bind("PurchaseConfirm.Buy", () => dispatch("buy", 0));
            Bind("Candidates.Refresh", () => dispatch("refresh", 0));
            Bind("Candidates.Back", () => dispatch("ranking", 0));
            Bind("Candidates.Start", () => dispatch("start", 0));
            // The integer argument carries the chosen speed, 1 here and 2 for Speed2.
            Bind("Battle.Speed1", () => dispatch("speed", 1));
            Bind("Battle.Speed2", () => dispatch("speed", 2));
            Bind("Battle.Skip", () => dispatch("skip", 0));
            // Runs again on every shop render, so the slot-0 controls stay disabled and hidden.
            HideRetiredGold();
            // Each active product's buy button sends its own id, e.g. id 3 binds "Shop.3.Buy" to
            // ("confirmPurchase", 3).
            foreach (int sku in ArenaDevSession.ActiveProductIds) { int itemSku = sku; Bind("Shop." + sku + ".Buy", () => dispatch("confirmPurchase", itemSku)); }
            // The copy into candidate is required because a for-loop variable is shared across
            // iterations; without it all three lambdas would send 3 instead of 0, 1 and 2.
            for(int i=0;i<3;i++){ int candidate=i; Bind("Candidates."+i+".Select", () => dispatch("select", candidate)); }
            // Each of the three result popups gets the same pair: Ranking returns to the ranking
            // screen, Next goes to candidates.
            foreach(string result in new[]{"ResultWin","ResultLoss","ResultDraw"}){ Bind(result+".Ranking", () => dispatch("ranking", 0)); Bind(result+".Next", () => dispatch("candidates", 0)); }
        }

        /// <summary>
        /// Uses Get rather than TryGet, so every key passed here is expected to exist in the
        /// layout.
        /// </summary>
        void Bind(string key, UnityEngine.Events.UnityAction action)
        {
            Button button = layout.Get<Button>(key); button.onClick.AddListener(action); listeners.Add(ValueTuple.Create(button, action));
        }

        /// <summary>
        /// The null check uses Unity's overloaded equality, which skips buttons already destroyed.
        /// Clearing the list makes a second Dispose do nothing.
        /// </summary>
        public void Dispose() { foreach (ValueTuple<Button, UnityEngine.Events.UnityAction> item in listeners) if (item.Item1 != null) item.Item1.onClick.RemoveListener(item.Item2); listeners.Clear(); }
        void Text(string id, string value) { layout.Get<Text>(id).text = value; }
        /// <summary>
        /// Unlike Text, a missing element is silently skipped.
        /// </summary>
        void OptionalText(string id, string value) { Text text; if (layout.TryGet(id, out text)) text.text = value; }
        void Enabled(string id, bool value) { layout.Get<Button>(id).interactable = value; }
        /// <summary>
        /// Returns an empty string when there is no reset-ticket product. Otherwise it prefers the
        /// store's price string and falls back to Price_Value with group separators, e.g. 1200
        /// becomes "1,200".
        /// </summary>
        static string ResetTicketPrice()
        {
            ShopInfo product = ArenaDevSession.ResetTicketShopInfo();
            if (product == null) return "";
            string price = Singleton<global::IAPManager>.Instance.GetShopPriceString(product);
            return string.IsNullOrEmpty(price) ? product.Price_Value.ToString("N0", CultureInfo.InvariantCulture) : price;
        }

        void HideRetiredGold()
        {
            Button oldGold;
            // Only disables the slot-0 buy button, and hides the parent of its stock text so the
            // whole entry disappears.
            if (layout.TryGet("Shop.0.Buy", out oldGold)) oldGold.interactable = false;
            Text text;
            if (layout.TryGet("Shop.0.Stock", out text)) text.transform.parent.gameObject.SetActive(false);
        }

        public void Render(ArenaDevSession session, string caption, string failure, int pendingPurchase, string notice, ArenaServerRankingState serverRanking = null, ArenaOwnAppearanceSnapshot ownAppearance = null, ArenaSeasonRewardsState seasonRewards = null)
        {
            // Caption precedence: start from the ranking or fixture caption, then let a server
            // account replace it, then let practice mode replace that. The own-appearance suffix
            // is appended last, whichever caption won.
            string shownCaption = serverRanking == null ? ArenaText.Get("Caption/Fixture", caption) : ArenaText.Get("Caption/Ranking");
            if (session != null && session.IsServerAccount)
                shownCaption = ArenaText.Get(session.EconomyEnabled ? "Economy/AccountCaption" : "Caption/AccountBattle") + " · " + session.AccountMessage;
            if (session?.IsPracticeMode == true) shownCaption = session.PracticeNotice;
            if (ArenaOwnAppearanceCapture.IsCurrent(ownAppearance)) shownCaption += " · " + ArenaText.Get("Caption/OwnAppearance");
            Text captionText; if (layout.TryGet("Header.Caption", out captionText)) captionText.text = shownCaption;
            // The same caption is copied into every popup that has a Caption text, so switching
            // popups never shows a stale header.
            foreach (ArenaPopupLayout.Popup popup in layout.Popups) { Text popupCaption; if (layout.TryGet(popup.id + ".Caption", out popupCaption)) popupCaption.text = shownCaption; }
            // Any failure, or a missing session, shows only the Error popup and returns before the
            // session is read. The message falls back to the fixture error text.
            if (failure != null || session == null)
            {
                layout.Show("Error", false);
                Text("Error.Message", failure ?? ArenaText.Get("Error/Fixture"));
                return;
            }
            // The Result screen maps to a popup by outcome, and any outcome other than "win" or
            // "loss" shows ResultDraw. Main reuses the Ranking popup; every other screen uses its
            // enum name, e.g. Shop shows "Shop".
            string id = session.Screen == ArenaDevScreen.Result ? (session.LastReplay.result.outcome == "win" ? "ResultWin" : session.LastReplay.result.outcome == "loss" ? "ResultLoss" : "ResultDraw") :
                (session.Screen == ArenaDevScreen.Main ? "Ranking" : session.Screen.ToString());
            // The second argument is true only on the Shop screen with an active pending purchase.
            // Screens without a case below fall to default and return after Show.
            layout.Show(id, id == "Shop" && ArenaDevSession.IsActiveProduct(pendingPurchase)); switch (session.Screen)
            {
                default: return;
                case ArenaDevScreen.Rewards: ArenaRewardsPresenter.Render(layout, serverRanking, ownAppearance, seasonRewards); return;
                case ArenaDevScreen.Main:
                case ArenaDevScreen.Ranking:
                    {
                        // Server data takes priority; without it the local preview ranking,
                        // preview day and preview rating and coins are shown.
                        if (serverRanking != null) RenderServerRanking(serverRanking, ownAppearance);
                        else { ArenaRankingView rankingView; if (layout.TryGet("Ranking.Data", out rankingView)) rankingView.Render(session.RankingSnapshot(), "arena-dev-self"); OptionalText("Ranking.Season", ArenaText.Get("Season/PreviewDay", session.Day)); OptionalText("Ranking.MyRank", ArenaText.Get("Ranking/PreviewOwn", session.Rating, session.SpendableCoins)); }
                        RenderSeasonRemaining(session);
                        // A GuideIndex of 96 or above switches to the finished guide text.
                        OptionalText("Ranking.Guide", session.GuideIndex >= 96 ? ArenaText.Get("Ranking/GuideDone") : ArenaText.Get("Ranking/Guide"));
                        // For server accounts the label follows a priority chain: busy, then
                        // recovery retry, then use a ticket, then buy a ticket, then remaining
                        // battles. Other sessions show the remaining count, labelled as a test
                        // battle when server ranking data is present.
                        OptionalText("Ranking.BattleLabel", session.IsServerAccount ? (session.AccountBusy ? ArenaText.Get("Server/Checking") : session.AccountRecoveryRetryRequired ? ArenaText.Get("Account/Retry") : session.CanUseResetTicket ? ArenaText.Get("ResetTicket/Use", session.ResetTicketBalance) : session.CanBuyResetTicket ? ArenaText.Get("ResetTicket/Buy", ResetTicketPrice()) : ArenaText.Get("Ranking/ServerBattle", session.Remaining, session.DailyLimit)) : ArenaText.Get(serverRanking != null ? "Ranking/TestBattle" : "Ranking/Battle", session.Remaining, session.DailyLimit));
                        // Battle stays clickable at zero remaining if recovery or a reset ticket
                        // can be used or bought, e.g. Remaining 0 with CanUseResetTicket true.
                        // Being busy or saving a preset always disables it.
                        Enabled("Ranking.Battle", !session.AccountBusy && !session.ArenaPresetSaving && (session.Remaining > 0 || session.AccountHasRecovery || session.CanUseResetTicket || session.CanBuyResetTicket));
                        // These overrides must run after the texts above, since they rewrite
                        // Ranking.Guide and Ranking.MyRank.
                        if (session.IsServerAccount) OptionalText("Ranking.Guide", session.AccountMessage);
                        if (session.IsPracticeMode) OptionalText("Ranking.MyRank", session.PracticeNotice);
                        Enabled("Ranking.Shop", !session.IsPracticeMode);
                        return;
                    }
                case ArenaDevScreen.Shop:
                    {
                        // The presence of a Shop.ResetText element marks the legacy layout. Only
                        // that layout gets Shop.Caption, and the flag also changes the balance
                        // format and the buy captions below.
                        Text resetText; bool legacyResetCopy=layout.TryGet("Shop.ResetText", out resetText); if(legacyResetCopy) OptionalText("Shop.Caption", session.IsPracticeMode ? session.PracticeNotice : ArenaText.Get(session.IsServerAccount ? "Economy/AccountCaption" : "Shop/Caption"));
                        // The legacy layout shows the bare number, e.g. 12345 as "12,345";
                        // otherwise the localized balance template is used.
                        Text("Shop.Balance", legacyResetCopy ? session.SpendableCoins.ToString("N0", CultureInfo.InvariantCulture) : ArenaText.Get("Shop/Balance", session.SpendableCoins));
                        // Practice text wins; server accounts with no notice get the economy
                        // notice; otherwise the notice is shown as given, even if empty.
                        Text("Shop.Notice", session.IsPracticeMode ? session.PracticeNotice : session.IsServerAccount && string.IsNullOrEmpty(notice) ? ArenaText.Get("Economy/ShopNotice") : notice);
                        if (session.IsServerAccount) {
                            OptionalText("Shop.ResetText", ArenaText.Get("Economy/DailyReset"));
                            // With no Economy object, Busy != true evaluates true, so the button
                            // is enabled unless the session is in practice mode.
                            Button refresh; if (layout.TryGet("Shop.Self", out refresh)) { Text label = refresh.GetComponentInChildren<Text>(true); if (label != null) label.text = ArenaText.Get("Economy/Refresh"); refresh.interactable = !session.IsPracticeMode && session.Economy?.Busy != true; }
                            // The label reads Retry while the economy has a pending recovery, and
                            // Refresh otherwise.
                            Button next; if (layout.TryGet("Shop.NextDay", out next)) { Text label = next.GetComponentInChildren<Text>(true); if (label != null) label.text = ArenaText.Get(session.Economy?.HasRecovery == true ? "Economy/Retry" : "Economy/Refresh"); next.interactable = !session.IsPracticeMode && session.Economy?.Busy != true; }
                        }
                        // When a Quantity element exists the quantity goes there; otherwise it is
                        // prefixed to the stock text with a newline. The confirm text is filled
                        // only for an active pending purchase, matching the flag passed to Show.
                        HideRetiredGold(); foreach (int sku in ArenaDevSession.ActiveProductIds) { string base_=session.ShopQuantity(sku); OptionalText("Shop."+sku+".Name", ArenaText.ProductName(sku)); Text quantity; bool formatted=layout.TryGet("Shop."+sku+".Quantity", out quantity); if(formatted) quantity.text=base_; Text("Shop."+sku+".Stock", (formatted?"":base_+"\n")+ArenaText.Get("Shop/Stock", session.ShopRemaining(sku), ArenaDevSession.Limit(sku))); Text("Shop."+sku+".BuyLabel", session.ShopCaption(sku,legacyResetCopy)); Enabled("Shop."+sku+".Buy", session.CanPurchase(sku)); } if(!ArenaDevSession.IsActiveProduct(pendingPurchase))return; Text("PurchaseConfirm.Text", ArenaText.Get("Shop/Confirm", ArenaText.ProductName(pendingPurchase), ArenaDevSession.Price(pendingPurchase))); return;
                    }
                case ArenaDevScreen.Candidates: candidatePresenter.Render(session, notice); return;
                case ArenaDevScreen.Battle: return;
                case ArenaDevScreen.Result:
                    // The opponent line receives the defender's account uid, the defender's name
                    // from the replay, and a formatter that wraps the name in the result template.
                    GuildNickname.Bind(layout.Get<Text>(id + ".Opponent"), session.AccountDefenderUid, ArenaReplayValidation.Actor(session.LastReplay.actors, "defender").name, name => ArenaText.Get("Result/Opponent", name));
                    // The sign is added by hand for non-negative deltas: 1480 to 1500 shows "+20",
                    // 1500 to 1480 shows "-20", and no change shows "+0".
                    int delta = session.Rating - session.RatingBefore;
                    Text(id+".Rating", session.IsPracticeMode ? session.PracticeNotice : (serverRanking != null ? ArenaText.Get("Result/TestRating")+"\n" : "")+ArenaText.Get("Result/Rating", session.RatingBefore, session.Rating, (delta>=0?"+":"")+delta));
                    Text(id+".Coins", session.IsPracticeMode ? ArenaText.Get("Remaining", session.Remaining, session.DailyLimit) : ArenaText.Get("Result/CoinsRemaining", session.LastCoins, session.Remaining, session.DailyLimit));
                    // Only "hit" and "heal" events are counted, and any actorId other than
                    // "attacker" counts toward the defender.
                    int attackerHits=0, defenderHits=0, attackerHeals=0, defenderHeals=0; foreach(ArenaReplayEvent item in session.LastReplay.events){ if(item.type=="hit"){ if(item.actorId=="attacker") attackerHits++; else defenderHits++; } if(item.type=="heal"){ if(item.actorId=="attacker") attackerHeals++; else defenderHeals++; } }
                    // Duration in milliseconds is shown as seconds with one decimal, e.g. 12340
                    // becomes "12.3".
                    Text(id+".Stats", ArenaText.Get("Result/Stats", (session.LastReplay.durationMs/1000f).ToString("0.0",CultureInfo.InvariantCulture), ArenaReplayValidation.Display(session.LastReplay.result.attackerHp), ArenaReplayValidation.Display(session.LastReplay.result.defenderHp), attackerHits, defenderHits, attackerHeals, defenderHeals));
                    // When no battles remain, the daily-done marker is shown and Next is disabled.
                    // The detailed result presenter runs only if this result popup has a
                    // RatingBefore text.
                    layout.Get<RectTransform>(id+".DailyDone").gameObject.SetActive(session.Remaining==0); Enabled(id+".Next", session.Remaining>0); Text resultRatingText; if (layout.TryGet(id+".RatingBefore", out resultRatingText)) ArenaResultPresenter.Render(layout, session, ownAppearance);
                    return;
            }
        }

        /// <summary>
        /// Public so the remaining-time label can be refreshed without a full Render. Sessions that
        /// are missing or not server accounts always get the preview text, whatever the season
        /// phase.
        /// </summary>
        public void RenderSeasonRemaining(ArenaDevSession session)
        {
            Text label; if (!layout.TryGet("Ranking.RemainTime", out label)) return;
            if (session == null || !session.IsServerAccount) label.text = ArenaText.Get("Season/Preview");
            else switch (ArenaSeasonClock.Phase)
            {
                case ArenaSeasonPhase.Scheduled: label.text = ArenaText.Get("Season/RemainToStart", ArenaSeasonClock.Format(ArenaSeasonClock.RemainingToStart)); break;
                case ArenaSeasonPhase.InProgress: label.text = ArenaText.Get("Season/Remain", ArenaSeasonClock.Format(ArenaSeasonClock.RemainingToEnd)); break;
                case ArenaSeasonPhase.Ended: label.text = ArenaText.Get("Season/Closed"); break;
                default: label.text = ArenaText.Get("Season/RemainUnknown"); break;
            }
        }

        void RenderServerRanking(ArenaServerRankingState state, ArenaOwnAppearanceSnapshot ownAppearance)
        {
            // A snapshot is used only when the status is Ready; loading and error states render as
            // if there were no data.
            ArenaServerRankingSnapshot snapshot = state.Status == ArenaServerRankingStatus.Ready ? state.Snapshot : null;
            ArenaRankingView view; if (layout.TryGet("Ranking.Data", out view)) {
                view.RenderServer(snapshot, ownAppearance);
                bool loading = state.Status == ArenaServerRankingStatus.Loading;
                // Status precedence: loading, then the error message, then an empty-ranking notice
                // for a ready snapshot with zero entries; otherwise null is passed.
                string dataStatus = loading ? ArenaText.Get("Ranking/Loading") : state.Status == ArenaServerRankingStatus.Error ? state.Message : snapshot != null && snapshot.TotalCount == 0 ? ArenaText.Get("Ranking/Empty") : null; view.SetStatus(dataStatus, loading); }
            if (snapshot == null)
            {
                OptionalText("Ranking.Season", state.Message);
                OptionalText("Ranking.MyRank", state.Status == ArenaServerRankingStatus.Loading ? ArenaText.Get("Ranking/Loading") : ArenaText.Get("Ranking/Failed"));
                return;
            }
            // EndsAt is Unix milliseconds shown at a fixed UTC+9 offset, e.g. EndsAt 0 formats as
            // "01/01 09:00".
            DateTimeOffset window = DateTimeOffset.FromUnixTimeMilliseconds(snapshot.EndsAt).ToOffset(TimeSpan.FromHours(9));
            string end = window.ToString("MM/dd HH:mm", CultureInfo.InvariantCulture);
            OptionalText("Ranking.Season", ArenaText.Get("Ranking/Season", snapshot.SeasonId, end, snapshot.TotalCount));
            string own = snapshot.OwnEntry == null ? ArenaText.Get("Ranking/Unregistered") : ArenaText.Get("Ranking/Own", snapshot.OwnEntry.Rank, snapshot.OwnEntry.Rating.ToString("N0", CultureInfo.InvariantCulture));
            // An empty ranking keeps the own-rank text but prefixes the empty notice.
            OptionalText("Ranking.MyRank", snapshot.TotalCount == 0 ? ArenaText.Get("Ranking/Empty") + " · " + own : own);
        }

    }
}
