/*
 * Computes five sub-scores for network quality (bandwidth, latency, jitter, packet loss and
 * integrity) from a list of test results and draws them into a QuestPDF column. The output is
 * either a one-row strip showing each score and its weight, or a three-column table with a short
 * explanation per metric. Both render methods repeat the same scoring rules, so any change to one
 * score must be made in both, or the strip and the table will disagree. The remaining methods are
 * pure string formatters that turn rate caps, durations and data patterns from the config and
 * results into report text.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SpeedTest.Models;

namespace SpeedTest.Reporting;

public static partial class PdfReportGenerator
{
    /// <summary>
    /// Each metric is scored from the worst value across all results. The five weights add up to
    /// 1.0, but here they are only printed as labels and no weighted total is computed.
    /// </summary>
    private static void RenderGradeBreakdown(ColumnDescriptor col, List<TestResult> results,
        double lossThreshold, int corruptThreshold, double latencyThreshold, double jitterThreshold,
        double latencyWarn, double jitterWarn, ReportColors c)
    {
        // Zero latencies are filtered out so results without latency data cannot count as the
        // worst value. If no positive value exists, the score stays at 100.
        var latencyValues = results.Where(r => r.AverageLatencyMs > 0).Select(r => r.AverageLatencyMs).ToList();
        double worstLatency = latencyValues.Count > 0 ? latencyValues.Max() : 0;
        double latencyScore = worstLatency > 0 ? ThresholdScore(worstLatency, latencyWarn, latencyThreshold) : 100;

        var jitterValues = results.Where(r => r.JitterMs > 0).Select(r => r.JitterMs).ToList();
        double worstJitter = jitterValues.Count > 0 ? jitterValues.Max() : 0;
        double jitterScore = worstJitter > 0 ? ThresholdScore(worstJitter, jitterWarn, jitterThreshold) : 100;

        var udpResults = results.Where(r => r.Protocol == TestProtocol.UDP).ToList();
        double worstLoss = udpResults.Count > 0 ? udpResults.Max(r => r.PacketLossPercent) : 0;
        // A non-positive lossThreshold falls back to 1.0 percent, so QuadraticScore never receives
        // a zero threshold.
        double effectiveLossThreshold = lossThreshold > 0 ? lossThreshold : 1.0;
        double lossScore = worstLoss > 0 ? QuadraticScore(worstLoss, effectiveLossThreshold) : 100;
        // Loss above the effective threshold forces the score to zero whatever QuadraticScore
        // returned. For example, with a threshold of 1.0 and a worst loss of 1.5, the score is 0.
        if (worstLoss > effectiveLossThreshold) lossScore = 0;

        // Integrity is all or nothing. Summed corrupt packets must not exceed corruptThreshold,
        // and no result may have moved zero bytes. With corruptThreshold 0, a single corrupt
        // packet gives 0.
        long totalCorrupt = results.Sum(r => r.CorruptPackets);
        bool hasFail = results.Any(r => r.TotalBytes == 0);
        double integrityScore = totalCorrupt <= corruptThreshold && !hasFail ? 100 : 0;

        double bandwidthScore = 100;
        var bandwidthResults = results.Where(r => r.BandwidthStabilityScore.HasValue).ToList();
        // Takes the lowest stability score among the results that have one. GetValueOrDefault
        // cannot hit the default here, because the list was filtered on HasValue.
        if (bandwidthResults.Count > 0)
            bandwidthScore = bandwidthResults.Min(r => r.BandwidthStabilityScore).GetValueOrDefault();
        else
        {
            // The fallback scores the min-max spread of the result with the highest average
            // throughput. An empty list leaves the score at 100.
            var primaryResult = results.OrderByDescending(r => r.AverageBitsPerSecond).FirstOrDefault();
            if (primaryResult != null && primaryResult.MaxBitsPerSecond > 0)
            {
                // Spread is taken relative to the maximum, which the Max > 0 check keeps from
                // being zero. A spread of 20% gives 100 × (1 − 0.04) = 96, 50% gives 75, and min 0
                // gives 0. Math.Max stops the score going below zero.
                double spreadPct = (primaryResult.MaxBitsPerSecond - primaryResult.MinBitsPerSecond) / primaryResult.MaxBitsPerSecond * 100;
                bandwidthScore = Math.Max(0, 100.0 * (1 - Math.Pow(spreadPct / 100.0, 2)));
            }
        }

        var metrics = new[]
        {
            ("BANDWIDTH", bandwidthScore, 0.35),
            ("LATENCY", latencyScore, 0.30),
            ("JITTER", jitterScore, 0.15),
            ("PACKET LOSS", lossScore, 0.10),
            ("INTEGRITY", integrityScore, 0.10),
        };

        col.Item()
            .PaddingTop(8)
            .Table(table =>
            {
                table.ColumnsDefinition(cd =>
                {
                    // Builds nine columns: five equal metric columns with a 1-point divider column
                    // before every metric except the first.
                    for (int i = 0; i < 5; i++)
                    {
                        if (i > 0) cd.ConstantColumn(1);
                        cd.RelativeColumn();
                    }
                });

                // Cells fill row by row in the order they are added. Emitting a divider cell
                // before each metric after the first keeps all nine cells aligned with the column
                // definition in one row.
                foreach (var (m, i) in metrics.Select((m, i) => (m, i)))
                {
                    if (i > 0)
                        table.Cell().Background(c.DividerColor);

                    string metricColor = ScoreToColor(m.Item2);
                    table.Cell().PaddingHorizontal(4).PaddingVertical(4).Column(cc =>
                    {
                        cc.Item().AlignCenter().Text(m.Item1).FontSize(6.5f).LetterSpacing(0.04f).FontColor(c.TextMuted);
                        cc.Item().PaddingTop(2).AlignCenter().Text($"{m.Item2:F0}").FontSize(16).Bold().FontColor(metricColor);
                        // The weight is printed as a percentage, so 0.35 becomes "35% weight".
                        cc.Item().AlignCenter().Text($"{m.Item3 * 100:F0}% weight").FontSize(7).FontColor(c.TextLight);
                    });
                }
            });
    }

    /// <summary>
    /// Scores the same five metrics as RenderGradeBreakdown. Instead of the weight, each row gets a
    /// text explaining the measured value behind the score.
    /// </summary>
    private static void RenderMetricBreakdownText(ColumnDescriptor col, List<TestResult> results,
        double lossThreshold, int corruptThreshold, double latencyThreshold, double jitterThreshold,
        double latencyWarn, double jitterWarn, ReportColors c)
    {
        // hasNqScore is true when some result has a grade and the result with the lowest
        // NetworkQualityScore is not graded "N/A".
        bool hasNqScore = results.Any(r => !string.IsNullOrEmpty(r.NetworkQualityGrade))
            && results.OrderBy(r => r.NetworkQualityScore).FirstOrDefault()?.NetworkQualityGrade != "N/A";

        // The method exits when every result's grade is null or empty, and then hasNqScore is
        // false as well. An empty results list also exits here, because All is true on an empty
        // sequence.
        if (!hasNqScore && results.All(r => string.IsNullOrEmpty(r.NetworkQualityGrade)))
            return;

        // These score calculations must match RenderGradeBreakdown line for line, or the two views
        // of the same report will disagree.
        var latencyValues = results.Where(r => r.AverageLatencyMs > 0).Select(r => r.AverageLatencyMs).ToList();
        double worstLatency = latencyValues.Count > 0 ? latencyValues.Max() : 0;
        double latencyScore = worstLatency > 0 ? ThresholdScore(worstLatency, latencyWarn, latencyThreshold) : 100;

        var jitterValues = results.Where(r => r.JitterMs > 0).Select(r => r.JitterMs).ToList();
        double worstJitter = jitterValues.Count > 0 ? jitterValues.Max() : 0;
        double jitterScore = worstJitter > 0 ? ThresholdScore(worstJitter, jitterWarn, jitterThreshold) : 100;

        var udpResults = results.Where(r => r.Protocol == TestProtocol.UDP).ToList();
        double worstLoss = udpResults.Count > 0 ? udpResults.Max(r => r.PacketLossPercent) : 0;
        double effectiveLossThreshold = lossThreshold > 0 ? lossThreshold : 1.0;
        double lossScore = worstLoss > 0 ? QuadraticScore(worstLoss, effectiveLossThreshold) : 100;
        if (worstLoss > effectiveLossThreshold) lossScore = 0;

        long totalCorrupt = results.Sum(r => r.CorruptPackets);
        bool hasFail = results.Any(r => r.TotalBytes == 0);
        double integrityScore = totalCorrupt <= corruptThreshold && !hasFail ? 100 : 0;

        double bandwidthScore = 100;
        string bwVariation = "Stable throughput";
        var bandwidthResults = results.Where(r => r.BandwidthStabilityScore.HasValue).ToList();
        if (bandwidthResults.Count > 0)
        {
            // Ordering ascending selects the same lowest score that Min picks in the strip, but it
            // keeps the whole result so its variation percent can be shown.
            var worstBw = bandwidthResults.OrderBy(r => r.BandwidthStabilityScore).First();
            bandwidthScore = worstBw.BandwidthStabilityScore!.Value;
            // The score bands are: 90 or more is consistent, 60 or more is moderate, anything
            // lower is high. A score of 75 reads "moderate variation".
            string stability = bandwidthScore >= 90 ? "consistent" : bandwidthScore >= 60 ? "moderate variation" : "high variation";
            bwVariation = worstBw.BandwidthVariationPercent.HasValue
                ? $"Variation ±{worstBw.BandwidthVariationPercent.Value:F1}%, {stability}"
                : $"Spread-based (few samples), {stability}";
        }
        else
        {
            var primaryResult = results.OrderByDescending(r => r.AverageBitsPerSecond).FirstOrDefault();
            if (primaryResult != null && primaryResult.MaxBitsPerSecond > 0)
            {
                double spreadPct = (primaryResult.MaxBitsPerSecond - primaryResult.MinBitsPerSecond) / primaryResult.MaxBitsPerSecond * 100;
                bandwidthScore = Math.Max(0, 100.0 * (1 - Math.Pow(spreadPct / 100.0, 2)));
                // When min equals max the spread is zero. The score stays 100 and the default
                // "Stable throughput" text is kept.
                if (spreadPct > 0)
                    bwVariation = $"Spread {spreadPct:F1}%, {(bandwidthScore >= 90 ? "consistent" : bandwidthScore >= 60 ? "moderate variation" : "high variation")}";
            }
        }

        // The third item is the explanation text. Latency and jitter are compared against the
        // failure thresholds, not the warn levels used in scoring.
        var metrics = new[]
        {
            ("BANDWIDTH", bandwidthScore, bwVariation),
            ("LATENCY", latencyScore, worstLatency > 0 ? $"{worstLatency:F1}ms vs {latencyThreshold:F1}ms threshold" : "No latency data (TCP)"),
            ("JITTER", jitterScore, worstJitter > 0 ? $"{worstJitter:F2}ms vs {jitterThreshold:F2}ms tolerance" : "No jitter data (TCP)"),
            ("PACKET LOSS", lossScore, udpResults.Count > 0 ? $"{FormatLoss(worstLoss)} loss rate" : "0% (TCP reliable)"),
            ("INTEGRITY", integrityScore, integrityScore >= 100 ? $"{results.Sum(r => r.TotalPacketsChecked):N0} verified, {totalCorrupt:N0} corrupt" : $"{totalCorrupt:N0} corrupt packets detected"),
        };

        col.Item()
            .PaddingTop(8)
            .Table(table =>
            {
                table.ColumnsDefinition(cd =>
                {
                    // Fixed widths hold the label and the "NN/100" score. The rest holds the
                    // explanation, clamped to two lines with an ellipsis.
                    cd.ConstantColumn(62);
                    cd.ConstantColumn(35);
                    cd.RelativeColumn();
                });

                foreach (var m in metrics)
                {
                    string metricColor = ScoreToColor(m.Item2);
                    table.Cell().PaddingVertical(2).Text(m.Item1).FontSize(6.5f).Bold().FontColor(c.TextMuted);
                    table.Cell().PaddingVertical(2).Text($"{m.Item2:F0}/100").FontSize(6.5f).Bold().FontColor(metricColor);
                    table.Cell().PaddingVertical(2).Text(m.Item3).FontSize(6.5f).FontColor(c.TextLight).ClampLines(2, "…");
                }
            });
    }

    /// <summary>
    /// Picks the largest power-of-1000 unit the value reaches, and G4 keeps up to four significant
    /// digits. 1,500,000,000 becomes "1.5 Gbit/s" and 500 becomes "0.5 Kbit/s". Zero or negative
    /// means no cap.
    /// </summary>
    private static string FormatBpsForConfig(long bps)
    {
        if (bps <= 0) return "Unlimited";
        if (bps >= 1_000_000_000_000L) return $"{bps / 1e12:G4} Tbit/s";
        if (bps >= 1_000_000_000L) return $"{bps / 1e9:G4} Gbit/s";
        if (bps >= 1_000_000L) return $"{bps / 1e6:G4} Mbit/s";
        return $"{bps / 1e3:G4} Kbit/s";
    }

    /// <summary>
    /// The configured direction decides which cap is shown. Upload uses EffectiveUploadBps and
    /// download uses BandwidthLimitBps.
    /// </summary>
    private static string FormatCapForConfig(TestConfig c)
    {
        long dl = c.BandwidthLimitBps;
        long ul = c.EffectiveUploadBps;

        if (c.Direction == TestDirection.Upload)
        {
            if (ul <= 0) return "Unlimited";
            return FormatBpsForConfig(ul);
        }
        if (c.Direction == TestDirection.Download)
        {
            if (dl <= 0) return "Unlimited";
            return FormatBpsForConfig(dl);
        }

        // Bidirectional
        if (dl > 0 || ul > 0)
        {
            // Differing caps show both sides. A side with zero is rendered by FormatBpsForConfig
            // as "Unlimited", so a 100 Mbit/s download cap with no upload cap gives "↓ 100 Mbit/s
            // / ↑ Unlimited".
            if (dl != ul)
                return $"↓ {FormatBpsForConfig(dl)} / ↑ {FormatBpsForConfig(ul)}";
            return FormatBpsForConfig(dl);
        }
        return "Unlimited";
    }

    /// <summary>
    /// Works like FormatCapForConfig, but chooses what to show from the directions actually present
    /// in the results rather than from the configured direction.
    /// </summary>
    private static string FormatCapForScope(TestConfig c, IReadOnlyList<TestResult> results)
    {
        long dl = c.BandwidthLimitBps;
        long ul = c.EffectiveUploadBps;

        if (dl <= 0 && ul <= 0) return "Unlimited";

        // Any result that is not Upload counts as download, and any that is not Download counts as
        // upload, so bidirectional results count as both.
        bool hasDownload = results.Any(r => r.Direction != TestDirection.Upload);
        bool hasUpload = results.Any(r => r.Direction != TestDirection.Download);

        if (hasDownload && hasUpload)
        {
            if (dl != ul)
                return $"↓ {FormatBpsForConfig(dl)} / ↑ {FormatBpsForConfig(ul)}";
            return FormatBpsForConfig(dl);
        }
        // With no results both flags are false, and control falls through to the download-only
        // return.
        if (hasUpload && !hasDownload)
            return ul > 0 ? FormatBpsForConfig(ul) : "Unlimited";
        // only download
        return dl > 0 ? FormatBpsForConfig(dl) : "Unlimited";
    }

    /// <summary>
    /// Examples: 90 minutes gives "1.5 h", 120 seconds gives "2 min" and 45 seconds gives "45 s".
    /// </summary>
    private static string FormatDurationForConfig(TimeSpan d)
    {
        if (d.TotalHours >= 1) return $"{d.TotalHours:0.#} h";
        if (d.TotalSeconds >= 60) return $"{d.TotalMinutes:F0} min";
        return $"{d.TotalSeconds:F0} s";
    }

    /// <summary>
    /// For duration-terminated runs that stopped early, shows the actual time over the limit. With
    /// a 10-minute limit and a shortest positive result of 300 seconds, the text is "5 / 10
    /// minutes".
    /// </summary>
    private static string HeroDurationText(TestConfig config0, List<TestResult> results)
    {
        TimeSpan limit = config0.Duration;
        if (config0.TerminationMode == TerminationMode.Duration && limit.TotalSeconds > 0)
        {
            var actualSeconds = results.Where(r => r.Duration > TimeSpan.Zero).Select(r => r.Duration.TotalSeconds).ToList();
            if (actualSeconds.Count > 0)
            {
                double minActual = actualSeconds.Min();
                // The 5% tolerance lets runs that end slightly short still show only the
                // configured limit.
                if (minActual < limit.TotalSeconds * 0.95)
                {
                    if (limit.TotalHours >= 1)
                        return $"{minActual / 3600.0:0.#} / {limit.TotalHours:0.#} hours";
                    if (limit.TotalMinutes >= 1)
                        return $"{minActual / 60.0:0.#} / {limit.TotalMinutes:0.#} minutes";
                    return $"{minActual:0} / {limit.TotalSeconds:0} seconds";
                }
            }
        }
        return FormatDurationLong(limit);
    }

    private static string FormatDurationLong(TimeSpan d)
    {
        // The singular form is chosen by exact equality, so exactly one hour reads "1 hour" while
        // 1.5 hours reads "1.5 hours". 57 minutes falls through to the minutes branch.
        if (d.TotalHours >= 1) return $"{d.TotalHours:0.#} hour{(d.TotalHours == 1 ? "" : "s")}";
        if (d.TotalMinutes >= 1) return $"{d.TotalMinutes:0.#} minute{(d.TotalMinutes == 1 ? "" : "s")}";
        return $"{d.TotalSeconds:0.#} second{(d.TotalSeconds == 1 ? "" : "s")}";
    }

    private static string FormatTestDuration(TimeSpan d)
    {
        // The hh format wraps at 24, so whole days are prefixed separately. 1 day, 2 h, 3 min and
        // 4 s becomes "1d 02:03:04". Shorter durations add tenths of a second instead.
        if (d.TotalDays >= 1) return $"{(int)d.TotalDays}d {d:hh\\:mm\\:ss}";
        return $"{d:hh\\:mm\\:ss\\.f}";
    }

    /// <summary>
    /// Maps each known pattern to its descriptive text. Values not listed fall back to the enum
    /// member name.
    /// </summary>
    private static string FormatPatternSpec(DataPattern pattern)
    {
        return pattern switch
        {
            DataPattern.Zeros => "All Zeros (0x00) - ITU-T O.150 PRBS baseline",
            DataPattern.Ones => "All Ones (0xFF) - Maximum signal amplitude",
            DataPattern.Alt55 => "Alternating 0x55 (01010101) - ITU-T O.150 / MIL-STD-188-125 clock recovery pattern",
            DataPattern.AltAA => "Alternating 0xAA (10101010) - Complementary clock recovery pattern",
            DataPattern.Random => "Pseudo-Random (PRBS) - Per ITU-T O.150 / RFC 2544 Sec. 9 random payload",
            DataPattern.Incrementing => "Incrementing Byte (0x00-0xFF) - Sequential pattern for data integrity verification",
            DataPattern.MicrowaveStress => "Microwave Stress (0xCC/0x33/0xF0/0x0F) - High bit-transition pattern per MIL-STD-188-164A EMI susceptibility",
            DataPattern.HighBitToggle => "High Bit Toggle (0xFF/0x00) - Maximum transition density for signal integrity testing",
            DataPattern.Custom => "Custom User-Defined Byte Pattern",
            _ => pattern.ToString()
        };
    }
}
