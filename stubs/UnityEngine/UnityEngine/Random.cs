// Stand-in for the Unity engine (UnityEngine.CoreModule): Random, a seedable xorshift128 generator whose state can be saved and restored.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] private uint s0;
            [SerializeField] private uint s1;
            [SerializeField] private uint s2;
            [SerializeField] private uint s3;

            internal State(uint s0, uint s1, uint s2, uint s3)
            {
                this.s0 = s0;
                this.s1 = s1;
                this.s2 = s2;
                this.s3 = s3;
            }

            internal uint Next()
            {
                var t = s0 ^ (s0 << 11);
                s0 = s1;
                s1 = s2;
                s2 = s3;
                s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
                return s3;
            }
        }

        private static State current = Seeded((ulong)DateTime.UtcNow.Ticks ^ (ulong)Environment.ProcessId);

        public static State state
        {
            get => current;
            set => current = value;
        }

        public static void InitState(int seed) => current = Seeded((ulong)(uint)seed);

        /// <summary>A number in [0, 1], both ends included.</summary>
        private static float value => (current.Next() & 0x7FFFFF) / (float)0x7FFFFF;

        /// <summary>A float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int in [minInclusive, maxExclusive); minInclusive when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            var span = (uint)(maxExclusive - minInclusive);
            return minInclusive + (int)(current.Next() % span);
        }

        private static State Seeded(ulong seed)
        {
            // SplitMix64 spreads the seed over the four words (never all zero).
            uint Step()
            {
                seed += 0x9E3779B97F4A7C15UL;
                var z = seed;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return (uint)(z ^ (z >> 31));
            }
            var state = new State(Step(), Step(), Step(), Step() | 1u);
            return state;
        }
    }
}
