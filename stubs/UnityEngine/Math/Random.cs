// Stand-in for the engine's API: Random, a repeatable pseudo-random source (xorshift128, fixed default seed, InitState to reseed).
using System;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>The generator's whole state; saving and restoring it repeats the sequence.</summary>
        [Serializable]
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        const int DefaultSeed = 0x2545F491;
        static uint x, y, z, w;

        static Random() => InitState(DefaultSeed);

        public static void InitState(int seed)
        {
            x = (uint)seed;
            y = x * 1812433253u + 1u;
            z = y * 1812433253u + 1u;
            w = z * 1812433253u + 1u;
        }

        public static State state
        {
            get => new State { s0 = x, s1 = y, s2 = z, s3 = w };
            set
            {
                x = value.s0; y = value.s1; z = value.s2; w = value.s3;
                if ((x | y | z | w) == 0u) InitState(DefaultSeed);
            }
        }

        static uint NextUInt()
        {
            uint t = x ^ (x << 11);
            x = y; y = z; z = w;
            w = w ^ (w >> 19) ^ (t ^ (t >> 8));
            return w;
        }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (NextUInt() & 0x7FFFFFu) / 8388607f;

        /// <summary>An int in [minInclusive, maxExclusive); min when both are equal; the bounds are swapped when min is the larger.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive > maxExclusive) (minInclusive, maxExclusive) = (maxExclusive, minInclusive);
            ulong span = (ulong)((long)maxExclusive - minInclusive);
            return (int)(minInclusive + (long)(NextUInt() % span));
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float h = value * 2f - 1f;
                float angle = value * 2f * MathF.PI;
                float radius = MathF.Sqrt(Math.Max(0f, 1f - h * h));
                return new Vector3(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius, h);
            }
        }

        /// <summary>A uniformly distributed rotation.</summary>
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value * 2f * MathF.PI, u3 = value * 2f * MathF.PI;
                float a = MathF.Sqrt(1f - u1), b = MathF.Sqrt(u1);
                return new Quaternion(a * MathF.Sin(u2), a * MathF.Cos(u2), b * MathF.Sin(u3), b * MathF.Cos(u3));
            }
        }
    }
}
