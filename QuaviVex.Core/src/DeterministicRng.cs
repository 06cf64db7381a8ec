using System.Collections.Generic;

namespace QuaviVex.Core
{
    /// <summary>
    /// Deterministic PRNG (xorshift64) so a run is reproducible from a seed.
    /// </summary>
    public sealed class DeterministicRng
    {
        private ulong state;

        public DeterministicRng(int seed)
        {
            // Spread a small seed across the internal state.
            state = (ulong)(uint)seed * 0x9E3779B97F4A7C15UL + 7146057691288625177UL;
            // Zero is a fixed point of xorshift, so every output would be 0 forever.
            if (state == 0UL) state = 1UL;
        }

        /// <summary>Returns a uniformly distributed unsigned 64-bit value.</summary>
        public ulong NextULong()
        {
            // Shift amounts and their order fix the sequence for every seed; changing them breaks
            // reproducibility of saved seeds.
            state ^= state << 13;
            state ^= state >> 7;
            state ^= state << 17;
            return state;
        }

        /// <summary>Returns an int in [0, maxExclusive).</summary>
        public int Next(int maxExclusive)
        {
            if (maxExclusive <= 0) throw new System.ArgumentOutOfRangeException("maxExclusive");
            // Next(1) always returns 0.
            return (int)(NextULong() % (ulong)maxExclusive);
        }

        /// <summary>Fisher-Yates shuffle, in place.</summary>
        public void Shuffle<T>(IList<T> list)
        {
            for (var i = list.Count - 1; i > 0; i--)
            {
                // j ranges over 0..i inclusive, so an element may stay where it is.
                var j = Next(i + 1);
                var tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }
    }
}
