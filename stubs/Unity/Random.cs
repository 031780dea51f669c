// Stand-in for the Unity engine: the seeded, repeatable random number source Random.
using System;

namespace UnityEngine
{
    // xorshift128; the same seed always gives the same sequence.
    public static class Random
    {
        public const int DefaultSeed = 12345;

        private static uint s0, s1, s2, s3;

        static Random()
        {
            InitState(DefaultSeed);
        }

        public static void InitState(int seed)
        {
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
        }

        private static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // Uniform in [0, 1], both ends included.
        public static float value => (Next() & 0x7FFFFFu) / (float)0x7FFFFF;

        // Uniform in [min, max], both ends included.
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * value;

        // Uniform in [min, max); min when max <= min.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
                return minInclusive;
            long span = (long)maxExclusive - minInclusive;
            return (int)(minInclusive + (long)(Next() % (ulong)span));
        }

        // Uniform point in the disc of radius 1.
        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = value * 2.0 * Math.PI;
                double radius = Math.Sqrt(value);
                return new Vector2((float)(radius * Math.Cos(angle)), (float)(radius * Math.Sin(angle)));
            }
        }
    }
}
