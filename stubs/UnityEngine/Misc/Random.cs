// Stand-in for UnityEngine.Random (Unity engine), written from the game's calls.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random rng = new System.Random();

        // Integer range: min inclusive, max exclusive (min when max <= min).
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            lock (rng) return rng.Next(minInclusive, maxExclusive);
        }

        // Float range: both ends inclusive.
        public static float Range(float minInclusive, float maxInclusive)
        {
            double t;
            lock (rng) t = rng.NextDouble();
            return (float)(minInclusive + (maxInclusive - minInclusive) * t);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle, radius;
                lock (rng) { angle = rng.NextDouble() * Math.PI * 2.0; radius = Math.Sqrt(rng.NextDouble()); }
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }
    }
}
