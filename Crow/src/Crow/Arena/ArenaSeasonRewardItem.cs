/*
 * Holds one season reward entry: a cost type and its count.
 */
namespace Crow.Arena
{
    public sealed class ArenaSeasonRewardItem
    {
        public string CostType { get; }
        public int Count { get; }
        internal ArenaSeasonRewardItem(string costType, int count) { CostType = costType; Count = count; }
    }
}
