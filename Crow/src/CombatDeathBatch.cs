/*
 * Accumulates kills and rewards until they are drained: AddKill and AddReward collect them, and
 * ConsumeKillCount and DrainRewards hand them out and reset them. Rewards that share type, cost
 * type and type id are summed into one entry, and entries come out in the order in which their key
 * first appeared.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// One summed reward entry, as filled in by DrainRewards.
/// </summary>
public readonly struct CombatReward
{
    public CombatReward(CostItem.Type type, Chart.CostType costType, int typeId, double amount)
    {
        Type = type;
        CostType = costType;
        TypeId = typeId;
        Amount = amount;
    }

    public CostItem.Type Type { get; }
    public Chart.CostType CostType { get; }
    public int TypeId { get; }
    public double Amount { get; }
}

public sealed class CombatDeathBatch
{
    private readonly Dictionary<RewardKey, double> rewardAmounts = new Dictionary<RewardKey, double>(8);
    /// <summary>
    /// The drain order comes from this list, not from the dictionary's enumeration.
    /// </summary>
    private readonly List<RewardKey> rewardOrder = new List<RewardKey>(8);
    private int killCount;

    public void AddKill()
    {
        killCount++;
    }

    public void AddReward(
        CostItem.Type type,
        Chart.CostType costType,
        int typeId,
        double amount)
    {
        var key = new RewardKey(type, costType, typeId);
        // A repeated key only adds to its total and leaves rewardOrder unchanged, so 10 and then 5
        // of the same key drain as one reward of 15 at the key's first position.
        if (rewardAmounts.TryGetValue(key, out var current))
        {
            rewardAmounts[key] = current + amount;
            return;
        }

        rewardAmounts.Add(key, amount);
        rewardOrder.Add(key);
    }

    public int ConsumeKillCount()
    {
        var result = killCount;
        killCount = 0;
        return result;
    }

    public void DrainRewards(List<CombatReward> destination)
    {
        // The destination is cleared first, so afterwards it holds only this drain's rewards.
        if (destination == null) throw new ArgumentNullException(nameof(destination));

        destination.Clear();
        for (var i = 0; i < rewardOrder.Count; i++)
        {
            var key = rewardOrder[i];
            destination.Add(new CombatReward(key.Type, key.CostType, key.TypeId, rewardAmounts[key]));
        }

        // Both collections are emptied, so rewards added after this call start new totals.
        rewardAmounts.Clear();
        rewardOrder.Clear();
    }

    private readonly struct RewardKey : IEquatable<RewardKey>
    {
        public RewardKey(CostItem.Type type, Chart.CostType costType, int typeId)
        {
            Type = type;
            CostType = costType;
            TypeId = typeId;
        }

        public CostItem.Type Type { get; }
        public Chart.CostType CostType { get; }
        public int TypeId { get; }

        public bool Equals(RewardKey other)
        {
            return Type == other.Type &&
                CostType == other.CostType &&
                TypeId == other.TypeId;
        }

        public override bool Equals(object obj)
        {
            return obj is RewardKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Overflow wraps around instead of throwing, and each field is mixed in by multiplying
            // by 397 and then applying xor.
            unchecked
            {
                var result = (int)Type;
                result = result * 397 ^ (int)CostType;
                result = result * 397 ^ TypeId;
                return result;
            }
        }
    }
}
