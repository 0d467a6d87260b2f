/*
 * Maps replay input sample positions to ranges of SDR output samples, using fixed preset constants
 * or a decimation factor and filter history derived from a custom rate. Support turns a fractional
 * interval into whole samples and maps its ends through Lower and Upper. Interior inverts that
 * mapping by binary search.
 */
using System;

namespace CYDELIN.Feeder.Core.Tuning
{
    /// <summary>Exact input-sample/SDR-output relation for one replay path.</summary>
    public sealed class ReplaySampleMap
    {
        private readonly int factor;
        private readonly int history;
        private readonly bool custom;
        public int IqRateHz { get; }
        private ReplaySampleMap(int rate, int factor, int history, bool custom)
        {
            IqRateHz = rate;
            this.factor = factor;
            this.history = history;
            this.custom = custom;
        }

        public static ReplaySampleMap Preset() => new(2116800, 48, 2690, false);
        public static ReplaySampleMap Custom(int rate)
        {
            // Adding 1 and then OR-ing with 1 forces an odd tap count, and narrower transition
            // bands give more taps.
            int Taps(double pass, double stop) => (int)Math.Ceiling(62.05 / (14.36 * (stop - pass))) + 1 | 1;
            if (rate < 176400 || rate > 3200000) throw new ArgumentOutOfRangeException(nameof(rate));
            var firstTaps = Taps(10000.0 / rate, 0.0625);
            var secondTaps = Taps(4500.0 / (rate / 8.0), 8000.0 / (rate / 8.0));
            // The factor is 8 times a value of at least one: rate 960000 gives 960000/8/60000 = 2,
            // so the factor is 16.
            return new(rate, 8 * Math.Max(1, (int)Math.Floor(rate / 8.0 / 60000d)),
                firstTaps - 1 + 8 * (secondTaps - 1), true);
        }

        /// <summary>Tuner interval, expanded by 56 samples on each side for packet-level support.</summary>
        public ReplaySupport Support(double start, double end, bool packet = false)
        {
            if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end <= start || end > 4e9)
                throw new ArgumentException("Invalid replay coordinates.");
            // Start 2.5 and end 7.2 become samples 2 through 7, widened by 56 on each side for
            // packets.
            var first = (long)Math.Floor(start) - (packet ? 56 : 0);
            var last = (long)Math.Ceiling(end) - 1 + (packet ? 56 : 0);
            return new(Lower(first), Upper(last));
        }

        private long Phase(long sample) => (long)Math.Floor((decimal)sample * IqRateHz / (decimal)(factor * 44100));
        /// <summary>
        /// For the preset, sample 100 maps to 4800+47-2690 = 2157 through 101*48 = 4848.
        /// </summary>
        private long Lower(long sample) => custom ? (Phase(sample) - 14) * factor - 1 - history : sample * factor + factor - 1 - history;
        private long Upper(long sample) => custom ? (Phase(sample) + 17) * factor : (sample + 1) * factor;
        internal (long Start, long End) Interior(long start, long end, long through)
        {
            long First(Func<long,bool> predicate)
            {
                long low = 0, high = through;
                // Finds the smallest k that meets the predicate, or through if none does, and
                // relies on Lower and Upper rising with k.
                while (low < high) { var mid = low + (high - low) / 2; if (predicate(mid)) high = mid; else low = mid + 1; }
                return low;
            }
            var a = First(k => Lower(k) >= start);
            var b = First(k => Upper(k) > end);
            return (a, Math.Max(a, b));
        }
    }
}
