/*
 * Holds the arena session's core state, drives the local mock mode and exposes the shop surface
 * for both modes. In mock mode, Go, Select, Refresh, Start and FinishReplay move through the
 * screens and change rating, coins, attempts and purchases locally. In server mode, the mock
 * mutators refuse and Start hands over to the account presentation path. Shop queries and
 * purchases then go through the attached ArenaShopLocalController, gated by CanUseAccountEconomy,
 * and its battle-credit events are matched against the battle recorded by ReconcileEconomyBattle.
 */
using System;
using System.Collections.Generic;
using static Chart;

namespace Crow.Arena
{
    public sealed partial class ArenaDevSession
    {
        /// <summary>
        /// -1 lets the first server revision through ApplyAccount's staleness check; a new season
        /// sets it back to -1.
        /// </summary>
        private long accountRevision = -1;
        public ArenaDevCandidateSet Candidates { get; private set; }
        /// <summary>
        /// Kept parallel to Candidates.candidates in server mode; empty in mock mode.
        /// </summary>
        public ArenaAccountOpponent[] AccountOpponents { get; private set; } = new ArenaAccountOpponent[0];
        /// <summary>
        /// -1 means no selection.
        /// </summary>
        public int Selected { get; private set; } = -1;
        public ArenaDevScreen Screen { get; private set; }
        /// <summary>
        /// Mock defaults; CreateAccount overrides rating, attempts and refreshes before server
        /// state arrives.
        /// </summary>
        public int Remaining { get; private set; } = 3;
        public int DailyLimit { get; private set; } = 3;
        public int Rating { get; private set; } = 1060;
        public int GuideIndex { get; private set; } = 95;
        public int Refreshes { get; private set; } = 1;
        public int Day { get; private set; } = 1;
        public int Coins { get; private set; }
        /// <summary>
        /// -1 means unknown; both reset-ticket gates stay false until the server reports a balance.
        /// </summary>
        public int ResetTicketBalance { get; private set; } = -1;
        public int RatingBefore { get; private set; }
        public int SeasonWins { get; private set; }
        public int LastCoins { get; private set; }
        /// <summary>
        /// Indexed directly by sku; Purchase and CanPurchase only accept skus that pass
        /// IsActiveProduct (1 and above).
        /// </summary>
        public int[] Purchased { get; } = new int[ArenaEconomySnapshot.SkuIds.Length];
        public ArenaReplayData LastReplay { get; private set; }

        public ArenaDevSession(ArenaDevCandidateSet candidates)
        {
            Candidates = candidates ?? throw new ArgumentNullException(nameof(candidates));
        }

        public static string[] ProductNames
        {
            get
            {
                // Builds a new array on each read.
                var names = new string[ArenaEconomySnapshot.SkuIds.Length];
                for (var i = 0; i < names.Length; i++) names[i] = ArenaText.ProductName(i);
                return names;
            }
        }

        public static readonly IReadOnlyList<int> ActiveProductIds = Array.AsReadOnly(new[]
        { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 });

        public static bool IsActiveProduct(int sku)
        {
            // Accepts skus from 1 up to one less than the SkuIds length.
            return sku >= 1 && sku < ArenaEconomySnapshot.SkuIds.Length;
        }

        public static int Limit(int sku)
        {
            // For example, skus 1 to 3 allow 5 purchases, sku 10 allows 1, and every other sku
            // allows 3.
            return sku <= 3 ? 5 : sku == 10 ? 1 : 3;
        }

        public static int Price(int sku)
        {
            // For example, sku 10 costs 100, sku 1 costs 60, and every other sku costs 40.
            return sku == 10 ? 100 : sku == 1 ? 60 : 40;
        }

        public static int Amount(int sku)
        {
            // For example, sku 2 gives 100000, sku 3 gives 30000, and every other sku gives 1.
            return sku == 3 ? 30000 : sku == 2 ? 100000 : 1;
        }

        public void Go(ArenaDevScreen screen)
        {
            // No navigation while a battle is shown; Battle and Result are only reached through
            // Start and FinishReplay.
            if (Screen == ArenaDevScreen.Battle) return;
            if (screen == ArenaDevScreen.Battle || screen == ArenaDevScreen.Result) return;
            // Candidates also needs the guide unlocked and an attempt left.
            if (screen == ArenaDevScreen.Candidates && (!ArenaGuidePolicy.IsUnlocked(GuideIndex) || Remaining == 0)) return;

            // Lets an in-flight account request notice the navigation.
            if (IsServerAccount) accountNavigationEpoch++;
            Screen = screen;
            if (screen == ArenaDevScreen.Candidates) Selected = -1;
        }

        public void Select(int candidate)
        {
            // Selection is frozen while a request runs or a battle is awaiting recovery.
            if (Screen == ArenaDevScreen.Candidates && candidate >= 0 && candidate < Candidates.candidates.Length
                && !AccountBusy && !AccountHasRecovery) Selected = candidate;
        }

        public bool Refresh()
        {
            if (IsServerAccount) return false;
            // Refresh only uses up a refresh and clears the selection; the candidate list itself
            // is unchanged.
            if (Screen != ArenaDevScreen.Candidates || Refreshes == 0) return false;
            Refreshes--; Selected = -1; return true;
        }

        public bool Start()
        {
            // In server mode, rating and coins come from the server, so Start only shows the
            // prepared result.
            if (IsServerAccount) return StartAccountPresentation();
            if (Screen != ArenaDevScreen.Candidates || Selected < 0 || Remaining == 0 || !ArenaGuidePolicy.IsUnlocked(GuideIndex))
                return false;
            var replay = Candidates.candidates[Selected].replay;
            ArenaReplayValidation.Validate(replay);
            LastReplay = replay; RatingBefore = Rating;
            LastCoins = replay.result.outcome == "win" ? 100 : 50;
            // The change depends on the slot. A win in slot 0, 1 or 2 gives +10, +20 or +30; a
            // loss gives -10, -8 or -6; any other outcome gives 0.
            var delta = replay.result.outcome == "win" ? new[] { 10, 20, 30 }[Selected]
                : replay.result.outcome == "loss" ? new[] { -10, -8, -6 }[Selected] : 0;
            // Rating never drops below 1000; at 1005, a slot-0 loss gives 995, which is raised to
            // 1000.
            Rating = System.Math.Max(1000, Rating + delta);
            completedMatches++;
            // When the floor keeps the rating unchanged, the reach marker stays where it was.
            if (Rating != RatingBefore) ratingReachedAt = completedMatches;
            if (replay.result.outcome == "win") SeasonWins++;
            // The guide index never goes back below 96 after a mock battle.
            Coins += LastCoins; Remaining--; GuideIndex = Math.Max(GuideIndex, 96);
            Screen = ArenaDevScreen.Battle;
            return true;
        }

        public void FinishReplay() { if (Screen == ArenaDevScreen.Battle) Screen = ArenaDevScreen.Result; }

        public ArenaRankingEntry[] RankingSnapshot()
        {
            // 104 generated rows plus the player's own row at index 104.
            var entries = new ArenaRankingEntry[105];
            for (var i = 0; i < 104; i++)
            {
                // Rows run from 104 down to 1. Row 104 gets rating 1000 + 104 % 12 * 10 = 1080,
                // 104 % 3 = 2 wins and power 110400.
                var descending = 104 - i;
                entries[i] = new ArenaRankingEntry("arena-dev-" + descending.ToString("000"),
                    "검증 냥이 " + descending.ToString("000"), 1000 + descending % 12 * 10,
                    descending % 3, 0,
                    (100000 + descending * 100).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // The player's row uses the live rating, wins and reach marker, with a fixed power.
            entries[104] = new ArenaRankingEntry(RankingUid, "나 (DEV)", Rating, SeasonWins, ratingReachedAt, "110000");
            return entries;
        }

        public bool Purchase(int sku)
        {
            if (IsServerAccount) return false;
            // Requires the Shop screen, an active sku under its limit, and enough coins.
            if (Screen != ArenaDevScreen.Shop || !IsActiveProduct(sku) || Purchased[sku] >= Limit(sku) || Coins < Price(sku)) return false;
            Coins -= Price(sku); Purchased[sku]++; return true;
        }

        public void AdvanceMockDay()
        {
            if (IsServerAccount) return;
            if (Screen == ArenaDevScreen.Battle) return;
            // Starts a new mock day: attempts and refreshes are refilled and purchase counts
            // cleared; rating and coins are kept.
            Day++; Remaining = 3; Refreshes = 1; Selected = -1; Array.Clear(Purchased, 0, Purchased.Length);
        }

        public void SetMockGuide(int index)
        {
            if (IsServerAccount) return;
            // Indexes below 1 are ignored; a valid index sends the user back to Main.
            if (Screen == ArenaDevScreen.Battle || index < 1) return;
            GuideIndex = index; Screen = ArenaDevScreen.Main;
        }

        public ArenaShopLocalController Economy { get; private set; }
        /// <summary>
        /// The server economy needs a ready, current, non-practice account.
        /// </summary>
        private bool CanUseAccountEconomy => IsServerAccount && AccountReady && AccountIdentityCurrent && !accountPracticeMode;
        public bool EconomyRewardConfirmed { get; private set; }
        public bool EconomyRewardFailed { get; private set; }
        /// <summary>
        /// Mock mode spends local coins. Server mode gives 0 unless the economy is usable and its
        /// controller is current.
        /// </summary>
        public long SpendableCoins => !IsServerAccount ? Coins
            : !CanUseAccountEconomy || Economy == null || !Economy.IsCurrent ? 0 : Economy.SpendableCoins;
        public bool EconomyEnabled => CanUseAccountEconomy && Economy != null && Economy.IsCurrent && Economy.Enabled;

        public bool CanPurchase(int sku)
        {
            // Mirrors the checks in Purchase so the UI can show the same decision.
            if (!IsServerAccount) return Screen == ArenaDevScreen.Shop && IsActiveProduct(sku)
                && Purchased[sku] < Limit(sku) && Coins >= Price(sku);
            return CanUseAccountEconomy && Screen == ArenaDevScreen.Shop && Economy?.CanPurchase(sku) == true;
        }

        public int ShopRemaining(int sku)
        {
            if (!IsServerAccount) return Limit(sku) - Purchased[sku];
            // Any missing controller or item counts as nothing left.
            return !CanUseAccountEconomy ? 0 : Economy?.Item(sku)?.Remaining ?? 0;
        }

        public string ShopQuantity(int sku)
        {
            if (!IsServerAccount) return Amount(sku) <= 1 ? ArenaText.Get("Shop/One")
                : ArenaText.Get("Economy/Quantity", Amount(sku));
            // A missing item shows the pending-bundle text instead of a quantity.
            return !CanUseAccountEconomy || Economy?.Item(sku) is not { } item
                ? ArenaText.Get("Shop/BundlePending") : ArenaText.Get("Economy/Quantity", item.Amount);
        }

        public string ShopCaption(int sku, bool artLayout = false)
        {
            // Checks run in order, and the first failing one picks the caption: practice,
            // unavailable, loading, missing bundle, sold out, too few coins, item unavailable,
            // then the price.
            if (IsPracticeMode) return PracticeNotice;
            if (IsServerAccount && !CanUseAccountEconomy) return ArenaText.Get("Economy/Unavailable");
            if (IsServerAccount && (Economy == null || !Economy.Ready || !Economy.IsCurrent))
                return ArenaText.Get(Economy?.Busy == true ? "Economy/Loading" : "Economy/Unavailable");
            if (IsServerAccount && Economy.Item(sku) == null) return ArenaText.Get("Shop/BundlePending");
            if (ShopRemaining(sku) <= 0) return ArenaText.Get("Shop/SoldOut");
            if (SpendableCoins < Price(sku)) return ArenaText.Get("Shop/Insufficient");
            if (IsServerAccount) {
                var item = Economy.Item(sku);
                if (item == null || !item.Value.Available) return ArenaText.Get("Economy/Unavailable");
            }
            return ArenaText.Get(artLayout ? "Shop/Price" : "Shop/BuyPrice", Price(sku));
        }

        /// <summary>
        /// A failure takes priority over an unconfirmed credit; after confirmation, zero coins
        /// shows the no-reward text.
        /// </summary>
        public string EconomyRewardText => IsPracticeMode ? PracticeNotice
            : ArenaText.Get(EconomyRewardFailed ? "Economy/RewardRetry"
                : !EconomyRewardConfirmed ? "Economy/Loading"
                : LastCoins > 0 ? "Economy/GrantSaved" : "Economy/NoReward");

        public void AttachEconomy(ArenaShopLocalController controller)
        {
            // Only one controller can ever be attached, and only in server mode.
            if (!IsServerAccount || Economy != null || controller == null)
                throw new InvalidOperationException("Arena economy attachment is invalid.");
            Economy = controller;
            Economy.Changed += () => AccountChanged?.Invoke();
            Economy.BattleReconciled += (season, command, coins) =>
            {
                // Events for any battle other than the one recorded by ReconcileEconomyBattle are
                // ignored.
                if (!CanUseAccountEconomy || season != economyBattleSeason || command != economyBattleCommand) return;
                LastCoins = coins; EconomyRewardConfirmed = true; EconomyRewardFailed = false;
                AccountChanged?.Invoke();
            };
            Economy.BattleReconciliationFailed += (season, command) =>
            {
                if (!CanUseAccountEconomy || season != economyBattleSeason || command != economyBattleCommand) return;
                EconomyRewardFailed = true; AccountChanged?.Invoke();
            };
        }

        public void RefreshEconomy(Action<bool> done = null)
        {
            if (!CanUseAccountEconomy || Economy == null) { done?.Invoke(false); return; }
            // The controller decides how to refresh and reports through done.
            Economy.Refresh(done);
        }
        private void ReconcileEconomyBattle(string season, string command, int coins)
        {
            // The battle is recorded first so the controller's later events can be matched to it.
            economyBattleSeason = season; economyBattleCommand = command;
            if (!CanUseAccountEconomy)
            {
                LastCoins = 0;
                EconomyRewardConfirmed = false;
                EconomyRewardFailed = false;
                return;
            }
            // Coins stay at zero until the controller confirms the credit. Without a controller,
            // the credit is marked failed at once.
            LastCoins = 0; EconomyRewardConfirmed = false; EconomyRewardFailed = Economy == null;
            Economy?.CreditBattle(season, command, coins);
        }

        public void PurchaseEconomy(int sku, Action<bool> done)
        {
            // Uses the same gate as the UI; a refusal reports false without contacting the
            // controller.
            if (!CanPurchase(sku) || Economy == null) { done?.Invoke(false); return; }
            Economy.Purchase(sku, done);
        }
    }
}
