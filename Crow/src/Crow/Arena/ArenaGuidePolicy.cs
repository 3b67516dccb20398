/*
 * Static rules for one arena guide step: threshold checks on the current guide index, plus
 * migration of a saved index and of saved per-ID counts onto a new ID list. Each method is a pure
 * function with no shared state.
 */
using System;
using System.Collections.Generic;
namespace Crow.Arena
{
    public static class ArenaGuidePolicy
    {
        public const int UnlockMissionId = 3056;
        public const int BattleMissionId = 3095;
        public const string DescriptionKey = "GuideMission/Desc/ArenaBattleOnce";
        public static bool IsUnlocked(int currentGuideIndex)
        {
            return currentGuideIndex > 56;
        }
        public static bool KeepsCompletionSpeedBonus(int currentGuideIndex)
        {
            return currentGuideIndex >= 95;
        }
        public static int MigrateIndex(int current, bool eligibleLegacy91, bool arenaAlreadyCompleted)
        {
            if (current < 1) throw new ArgumentOutOfRangeException("current");
            // Completion is checked before the index-91 case, so it wins: 40 becomes 96, while 120
            // stays 120.
            if (arenaAlreadyCompleted) return Math.Max(current, 96);
            // Only exactly 91 with eligibility moves to 95; every other index passes through
            // unchanged.
            return (current == 91 && eligibleLegacy91) ? 95 : current;
        }
        public static double[] MigrateCounts(int[] savedIds, double[] counts, int[] newIds)
        {
            if (savedIds == null || counts == null || newIds == null || savedIds.Length != counts.Length)
                throw new ArgumentException("Guide ID/count mapping is required.");
            var saved = new Dictionary<int, double>();
            for (int i = 0; i < savedIds.Length; i++)
            {
                // Non-positive or duplicate IDs and NaN, infinite or negative counts throw, so no
                // partial result is returned.
                if (savedIds[i] <= 0 || saved.ContainsKey(savedIds[i]) || double.IsNaN(counts[i]) || double.IsInfinity(counts[i]) || counts[i] < 0) throw new ArgumentException("Invalid saved guide mapping.");
                saved.Add(savedIds[i], counts[i]);
            }
            var seen = new HashSet<int>();
            var result = new double[newIds.Length];
            for (int i = 0; i < newIds.Length; i++)
            {
                if (newIds[i] <= 0 || !seen.Add(newIds[i])) throw new ArgumentException("Invalid new guide mapping.");
                // A missing ID leaves the default 0: saved {5:2} with new [7,5] gives [0,2].
                saved.TryGetValue(newIds[i], out result[i]);
            }
            return result;
        }
    }
}
