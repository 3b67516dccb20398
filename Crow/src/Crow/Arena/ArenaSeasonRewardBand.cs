/*
 * Holds one reward tier for an inclusive rank range with its read-only items; for example, a band
 * from 1 to 3 contains rank 3.
 */
using System;
using System.Collections.Generic;

namespace Crow.Arena
{
    public sealed class ArenaSeasonRewardBand
    {
        public int StartRank { get; }
        public int EndRank { get; }
        public IReadOnlyList<ArenaSeasonRewardItem> Items { get; }
        internal ArenaSeasonRewardBand(int startRank, int endRank, ArenaSeasonRewardItem[] items)
        {
            StartRank = startRank; EndRank = endRank; Items = Array.AsReadOnly(items);
        }
        public bool Contains(int rank) { return rank >= StartRank && rank <= EndRank; }
    }
}
