/*
 * Decides whether the player may enter the Arena from the guide mission table and the player's
 * guide progress index, and combines that with service availability and environment readiness.
 * IsUnlocked fails closed: a missing, malformed or inconsistent table counts as locked. CanEnter
 * loads both data sources from DataManager and returns false if any of them is absent.
 */
using System.Collections.Generic;
using UnityEngine;
using static Chart;
using User;

namespace Crow.Arena
{
    /// <summary>Guide mission gate for Arena access; never mutates guide progress.</summary>
    public static class ArenaEntryPolicy
    {
        public const int UnlockMissionId = 3056;
        public const int UnlockSortIndex = 56;

        /// <summary>Never grants Arena access; dev cheats do not bypass the guide.</summary>
        public static bool CanBypassGuideWithDevCheat(ArenaEnvironmentStatus environment, bool contentsLocked) => false;

        /// <summary>Requires this exact row, sort order, signed index and non-duplicated positive table identity.</summary>
        public static bool IsUnlocked(GuideMissionInfo[] rows, int? rawIndex)
        {
            // The progress index must be strictly above 56, so reaching sort index 56 exactly is
            // not enough.
            if (rows == null || rows.Length == 0 || rawIndex == null || rawIndex.Value <= UnlockSortIndex) return false;
            bool found = false;
            var identifiers = new HashSet<int>();
            var sortIndices = new HashSet<int>();
            for (int i = 0; i < rows.Length; i++)
            {
                var row = rows[i];
                // A single null row, a non-positive id or sort index, or a repeated id or sort
                // index makes the whole table count as locked.
                if (row == null || row.GuideMission_Id <= 0 || row.Sort_Index <= 0 || !identifiers.Add(row.GuideMission_Id) || !sortIndices.Add(row.Sort_Index)) return false;
                // The unlock mission must sit exactly at sort index 56; finding it anywhere else
                // locks the Arena.
                if (row.GuideMission_Id == UnlockMissionId) { if (row.Sort_Index != UnlockSortIndex) return false; found = true; }
            }
            return found;
        }

        /// <summary>Kept for compatibility; enabled status is intentionally irrelevant to access.</summary>
        public static bool CanEnter() { return CanEnter(ArenaEnvironment.Current); }

        /// <summary>
        /// All three must hold: service availability, a Ready environment, and the guide gate.
        /// </summary>
        public static bool CanUseService() { return ArenaServiceAvailability.IsAvailable && ArenaEnvironment.Current == ArenaEnvironmentStatus.Ready && CanEnter(); }

        public static string GetBlockedMessage()
        {
            // When the guide gate fails, the guide notice is formatted with the sort index 56.
            // Otherwise the block comes from service or environment state and the disabled text is
            // shown.
            if (!CanEnter()) return string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/GuideMission"), UnlockSortIndex);
            return ArenaText.Get("Environment/Disabled");
        }

        /// <summary>
        /// The environment argument is not read; the result depends only on the guide data.
        /// </summary>
        internal static bool CanEnter(ArenaEnvironmentStatus environment)
        {
            if (!DataManager.HasInstance) return false;
            var manager = DataManager.Instance;
            var table = manager.GetChart<GuideMissionTable>("GuideMission");
            var data = manager.GetTable<MissionData>("MissionData");
            if (table == null || data == null) return false;
            return IsUnlocked(table.rows, data.GuideIdx);
        }
    }
}
