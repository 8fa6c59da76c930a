using System;
using System.Collections.Generic;
using System.Linq;

namespace SpeedTest.Models
{
    // Throughput stability of a speed test, scored 0–100 from its
    // instantaneous-throughput samples.
    //
    // Primary scorer is based on the coefficient of variation (CoV) of each
    // direction's samples after the omit window; the worst direction wins.
    // When no direction has enough usable samples we fall back to a
    // min/max-spread heuristic that scores "speed didn't dip far below its
    // peak".
    public static class BandwidthStability
    {
        // Minimum sample count per direction for the CoV calculation.
        public const int MIN_SAMPLES = 6;

        // CoV at which the score reaches 0.
        public const double COV_CEILING = 0.5;

        /// <summary>
        /// Compute a 0–100 stability score from throughput samples.
        /// Returns (score, cov) where cov is the coefficient of variation
        /// (stddev / mean) as a percentage, or null when the sample set is
        /// too small or degenerate to compute one.
        /// </summary>
        /// <param name="minBps">Min-bps spread fallback (used when CoV is degenerate).</param>
        /// <param name="maxBps">Max-bps spread fallback.</param>
        public static (double stabilityScore, double? cov) Compute(
            IReadOnlyList<BandwidthSample>? samples,
            int omitSeconds,
            double minBps,
            double maxBps)
        {
            // Primary: CoV across the post-omit steady-state window.
            double worstScore = double.MaxValue;
            double? worstRawCov = null;
            // A null or empty list skips straight to the min/max fallback.
            if (samples != null && samples.Count > 0)
            {
                // Samples before omitSeconds are excluded. Each direction is scored separately, so
                // a bidirectional test is judged by its worse side.
                foreach (var group in samples
                    .Where(s => s.ElapsedSeconds >= omitSeconds)
                    .GroupBy(s => s.Direction))
                {
                    // Drop leading and trailing zero-bps samples from each
                    // direction's series before computing the CoV; genuine
                    // mid-test zero bursts stay as real instability signals.
                    var bpsSeries = TrimZeroEdges(group.Select(s => s.BitsPerSecond).ToList());
                    // Counted after trimming, so a series with many zero edges can drop below the
                    // minimum and be ignored.
                    if (bpsSeries.Count < MIN_SAMPLES) continue;
                    var mean = bpsSeries.Average();
                    // Guards against dividing by zero. After trimming, the mean is positive unless
                    // the samples are negative.
                    if (mean <= 0) continue;
                    // Population variance (divides by n, not n−1). Example: [90,110,90,110,90,110]
                    // gives mean 100, stddev 10, cov 0.1, score 100·(1−0.04)=96.
                    var variance = bpsSeries.Sum(v => (v - mean) * (v - mean)) / bpsSeries.Count;
                    var stddev = Math.Sqrt(variance);
                    var cov = stddev / mean;

                    // CoV at the ceiling → 0, CoV of 0 (perfectly flat) → 100.
                    // The (cov/ceiling)² curve is gentler near stable values
                    // than a linear map.
                    var score = Math.Max(0, 100 * (1 - Math.Pow(cov / COV_CEILING, 2)));
                    if (score < worstScore)   // worst direction wins
                    {
                        worstScore = score;
                        worstRawCov = cov;
                    }
                }
            }

            // The CoV is returned as a percentage, for example 0.1 becomes 10.
            if (worstRawCov.HasValue) return (worstScore, worstRawCov * 100);

            // Fallback: min-vs-max spread across the whole test.
            double fallback = 100;
            // With maxBps of 0 or less the fallback stays at 100, a perfect score.
            if (maxBps > 0)
            {
                // Example: min 60, max 100 gives spread 0.4 and a score of 100·(1−0.16)=84. The
                // clamp keeps min>max or negative inputs within 0–1.
                var spread = Math.Clamp((maxBps - minBps) / maxBps, 0, 1);
                fallback = Math.Max(0, 100 * (1 - spread * spread));
            }
            return (fallback, null);
        }

        // Strip leading and trailing zero-bps samples from a per-direction
        // series, keeping the mid-series samples untouched.
        private static List<double> TrimZeroEdges(List<double> series)
        {
            int start = 0;
            while (start < series.Count && series[start] <= 0) start++;
            int end = series.Count - 1;
            while (end >= start && series[end] <= 0) end--;
            // An all-zero series returns empty, which then fails the MIN_SAMPLES check.
            return start <= end ? series.GetRange(start, end - start + 1) : new List<double>();
        }
    }
}
