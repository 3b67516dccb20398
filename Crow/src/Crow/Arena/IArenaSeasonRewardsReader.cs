/*
 * Reads arena season rewards through success and failure callbacks, exposing current uid,
 * generation and readiness flags.
 */
using System;

namespace Crow.Arena
{
    public interface IArenaSeasonRewardsReader
    {
        string CurrentUid { get; }
        int CurrentGeneration { get; }
        bool IsDevReady { get; }
        bool CanReuse { get; }
        void Read(Action<ArenaSeasonRewardsSnapshot> success, Action<string> failure);
    }
}
