// Stand-in for Unity.Profiling.ProfilerMarker (Unity engine profiler), written from the game's calls. No profiler here: scopes do nothing.
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }

        public AutoScope Auto() => default;

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
