/*
 * Produces a reproducible integer stream. Each Next call advances one 64-bit counter, mixes it
 * with SplitMix64, and maps the output into the requested range by rejection. Two instances built
 * with the same seed and given the same sequence of bounds therefore return identical numbers.
 */
using System;

namespace SelvaVia.Framework
{
    /// <summary>
    /// 确定性随机数生成器（SplitMix64）。所有状态纯数据，便于快照。
    /// </summary>
    public sealed class DeterministicRandom : IRandom
    {
        /// <summary>
        /// This is the only state. A new instance constructed with this value as its seed continues
        /// the same sequence from this point.
        /// </summary>
        private ulong _state;

        public DeterministicRandom(ulong seed)
        {
            _state = seed;
        }

        /// <summary>当前内部状态，可用于快照。</summary>
        public ulong State => _state;

        private ulong NextU64()
        {
            // The counter advances before mixing, so every call changes the state, even from seed
            // 0. Changing any constant or shift here changes every sequence produced from existing
            // seeds.
            _state += 0x9E3779B97F4A7C15UL;
            ulong z = _state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>返回 [0, maxExclusive) 的无偏整数。</summary>
        public int Next(int maxExclusive)
        {
            if (maxExclusive <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxExclusive), "maxExclusive 必须为正");
            }
            ulong bound = (ulong)maxExclusive;
            // This equals 2^64 mod bound, computed without overflowing. Rejecting any r below it
            // leaves a number of candidates that is an exact multiple of bound, so every residue
            // is equally likely. Example: bound 3 gives threshold 1, so only r = 0 is redrawn.
            // Bound 1 gives threshold 0, and the result is always 0.
            ulong threshold = (ulong.MaxValue - bound + 1UL) % bound;
            ulong r;
            do
            {
                r = NextU64();
            } while (r < threshold);
            // Since bound is at most int.MaxValue, the remainder always fits in an int.
            return (int)(r % bound);
        }
    }
}
