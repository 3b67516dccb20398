// Stand-in for UnityEngine.Time (Unity engine), written from the game's calls.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>Real-clock time. Frame values change when the headless player starts a frame.</summary>
    public static class Time
    {
        /// <summary>
        /// Fixed here; in Unity this cap is Time.maximumDeltaTime, which can be set and defaults to
        /// one third of a second.
        /// </summary>
        private const double MaximumDeltaTime = 1.0 / 3.0;
        private static Stopwatch clock = Stopwatch.StartNew();
        private static double frameStart;
        private static double scaledTime;
        private static double unscaledDelta;
        private static double scaledDelta;
        private static int frames;
        private static float scale = 1f;

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static float time => (float)scaledTime;
        public static float deltaTime => (float)scaledDelta;
        public static float unscaledTime => (float)frameStart;
        public static double unscaledTimeAsDouble => frameStart;
        public static float unscaledDeltaTime => (float)unscaledDelta;
        public static int frameCount => frames;

        public static float timeScale
        {
            get { return scale; }
            set { scale = Math.Max(0f, value); }
        }

        internal static void BeginFrame()
        {
            double now = clock.Elapsed.TotalSeconds;
            unscaledDelta = frames == 0 ? 0.0 : now - frameStart;
            frameStart = now;
            scaledDelta = Math.Min(unscaledDelta, MaximumDeltaTime) * scale;
            scaledTime += scaledDelta;
            frames++;
        }

        internal static void Reset()
        {
            clock = Stopwatch.StartNew();
            frameStart = scaledTime = unscaledDelta = scaledDelta = 0;
            frames = 0;
            scale = 1f;
        }
    }
}
