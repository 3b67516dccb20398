/*
 * Gives arena prefetch code the uid, generation, unlock state and a clock, plus ranking fetches
 * through callbacks and a battle-state check.
 */
using System;

namespace Crow.Arena
{
    public interface IArenaPrefetchHost
    {
        string Uid { get; }
        int Generation { get; }
        bool Unlocked { get; }
        double Clock();
        void FetchRanking(Action<ArenaServerRankingSnapshot> success, Action<string> failure);
        void WarmHome(string uid, int generation);
        bool InBattle(string uid, int generation);
    }
}
