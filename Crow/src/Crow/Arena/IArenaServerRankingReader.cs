/*
 * Reads an arena server ranking snapshot through success or failure callbacks.
 */
using System;

namespace Crow.Arena
{
    public interface IArenaServerRankingReader
    {
        string CurrentUid { get; }
        bool IsDevReady { get; }
        void Read(Action<ArenaServerRankingSnapshot> success, Action<string> failure);
    }
}
