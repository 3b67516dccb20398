/*
 * Immutable value types for the arena shop. An offer pairs a SKU with what it grants, its price,
 * its daily limit and optionally the dungeon whose entry it sells. An outcome reports a purchase
 * result together with the spend, the grant, today's purchase count, a UTC date string and a
 * marker string.
 */
using System;

namespace Crow.Arena
{
    public readonly struct ArenaShopOffer
    {
        public readonly string SkuId;
        public readonly Chart.CostType GrantType;
        public readonly long GrantAmount;
        public readonly int Price;
        public readonly int DailyLimit;
        /// <summary>
        /// Null means the offer is not a dungeon key, which is what IsDungeonKey tests.
        /// </summary>
        public readonly BattleManager.Type? Dungeon;

        public ArenaShopOffer(string skuId, Chart.CostType grantType, long grantAmount,
                              int price, int dailyLimit, BattleManager.Type? dungeon = null)
        {
            SkuId = skuId; GrantType = grantType; GrantAmount = grantAmount;
            Price = price; DailyLimit = dailyLimit; Dungeon = dungeon;
        }

        public bool IsDungeonKey => Dungeon != null;

        /// <summary>
        /// Maps the offer's dungeon to its content subcategory for seven dungeon types. It returns
        /// null for non-key offers and for any dungeon type not listed here.
        /// </summary>
        public Chart.ContentsSubCategory? LockSubCategory
        {
            get
            {
                switch (Dungeon)
                {
                    case BattleManager.Type.SkillStage:     return Chart.ContentsSubCategory.SkillStage;
                    case BattleManager.Type.CoinStage:      return Chart.ContentsSubCategory.CoinStage;
                    case BattleManager.Type.TreasureStage:  return Chart.ContentsSubCategory.TreasureStage;
                    case BattleManager.Type.AvatarStage:    return Chart.ContentsSubCategory.AvatarStage;
                    case BattleManager.Type.EquipmentStage: return Chart.ContentsSubCategory.EquipmentStage;
                    case BattleManager.Type.DefenseStage:   return Chart.ContentsSubCategory.DefenseStage;
                    case BattleManager.Type.CostumeStage:   return Chart.ContentsSubCategory.CostumeStage;
                    default: return null;
                }
            }
        }
    }

    public readonly struct ArenaShopOutcome
    {
        public readonly ArenaShopResult Result;
        public readonly long Spend;
        public readonly Chart.CostType GrantType;
        public readonly long GrantAmount;
        public readonly int PurchasedToday;
        public readonly string UtcDate;
        public readonly string Marker;

        public ArenaShopOutcome(ArenaShopResult result, long spend, Chart.CostType grantType,
                                long grantAmount, int purchasedToday, string utcDate, string marker)
        {
            Result = result; Spend = spend; GrantType = grantType; GrantAmount = grantAmount;
            PurchasedToday = purchasedToday; UtcDate = utcDate; Marker = marker;
        }

        /// <summary>
        /// True only for ArenaShopResult.Ok. Every other result value counts as not OK.
        /// </summary>
        public bool IsOk => Result == ArenaShopResult.Ok;
    }
}
