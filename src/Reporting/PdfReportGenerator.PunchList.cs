/*
 * Renders parts of a PDF report as QuestPDF table cells and builds the certification checklist
 * rows for a set of test results. The per-test stability score is computed from half-second slot
 * averages and feeds the checklist's stability count. For latency, jitter and loss, the worst
 * value across tests is converted to points, and each status comes from comparing those points
 * with 50 and with StableThroughputScore. Throughput floor checks and their failure text come from
 * CertificationVerdict.
 */
using System.Net.NetworkInformation;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SpeedTest.Models;
using SpeedTest.Services;

namespace SpeedTest.Reporting;

public static partial class PdfReportGenerator
{
    /// <summary>
    /// Adds exactly two cells, a bold label and then a plain value, so in a two-column table each
    /// call fills one row.
    /// </summary>
    private static void AddInfoRow(TableDescriptor table, string label, string value, ReportColors c)
    {
        table.Cell().Padding(2).Text(label)
            .Bold().FontSize(10).FontColor(c.TextDark);
        table.Cell().Padding(2).Text(value)
            .FontSize(10).FontColor(c.TextDark);
    }

    /// <summary>
    /// Adds one cell laid out left to right: a 3-point accent strip, a 20x20 icon recolored through
    /// RecolorIcon, then a small muted uppercase label stacked above the value.
    /// </summary>
    private static void AddConfigTile(TableDescriptor table, string iconSvg, string label, string value, ReportColors c)
    {
        table.Cell().Padding(2).Container()
            .Background(c.TileBg)
            .Row(row =>
            {
                row.ConstantItem(3).Background(c.Accent);
                row.RelativeItem().Padding(4).Row(inner =>
                {
                    inner.ConstantItem(20).AlignMiddle()
                        .Width(20).Height(20)
                        .Svg(RecolorIcon(iconSvg, c));
                    inner.RelativeItem().PaddingLeft(6).Column(col =>
                    {
                        // Invariant casing keeps the label's capitals the same under any current
                        // culture.
                        col.Item().Text(label.ToUpperInvariant())
                            .FontSize(7).FontColor(c.TextMuted).LetterSpacing(0.04f);
                        col.Item().PaddingTop(1).Text(value)
                            .FontSize(10).FontColor(c.TextDark);
                    });
                });
            });
    }

    // Per-test throughput stability in [0,100]; 100 = perfectly flat. Prefers the persisted
    // BandwidthStabilityScore when one is present.
    private static double ThroughputStabilityScore(TestResult r)
    {
        // A stored score is returned as is, and the samples are not examined.
        if (r.BandwidthStabilityScore is double s) return s;

        const double MaxStabilityScore = 100.0;

        // Collect per-direction, per-slot stability scores; take the lowest.
        double worstScore = MaxStabilityScore;
        bool anyQualified = false;

        // Each direction is scored separately, so samples from different directions are never
        // averaged into one slot.
        foreach (var directionGroup in r.Samples.GroupBy(s => s.Direction))
        {
            // Doubling, rounding and halving put samples into half-second slots; for example, 1.2
            // s gives 2.4, which rounds to 2 and lands in slot 1.0, while 1.3 s lands in slot 1.5.
            // Math.Round rounds halves to even, so 1.25 s goes to slot 1.0.
            var slots = directionGroup
                .GroupBy(s => Math.Round(s.ElapsedSeconds * 2.0) / 2.0)
                .Select(slot => slot.Average(x => x.BitsPerSecond))
                .ToList();

            double peak = slots.Count > 0 ? slots.Max() : 0;
            // Skips a direction whose slot peak is not positive, which avoids dividing by zero.
            if (peak <= 0) continue;

            double trough = slots.Min();
            double ratio = Math.Clamp((peak - trough) / peak, 0.0, 1.0);
            // The spread is squared, so small dips cost little; a peak of 100 and a trough of 50
            // give a ratio of 0.5 and a score of 75, and a trough of 0 gives a score of 0.
            double score = Math.Max(0.0, MaxStabilityScore * (1.0 - ratio * ratio));

            if (score < worstScore)
            {
                worstScore = score;
                // The flag is set only when a score falls strictly below 100, so perfectly flat
                // slots send the method to the fallback.
                anyQualified = true;
            }
        }

        if (anyQualified) return worstScore;

        // Fallback: min/max spread when no slot score fell below the maximum.
        if (r.MaxBitsPerSecond <= 0) return MaxStabilityScore;
        // The fallback applies the same squared formula to the run's overall min and max, and a
        // non-positive max scores 100.
        double fb = Math.Clamp((r.MaxBitsPerSecond - r.MinBitsPerSecond) / r.MaxBitsPerSecond, 0.0, 1.0);
        return Math.Max(0.0, MaxStabilityScore * (1.0 - fb * fb));
    }

    // Builds the Certification Checklist punch-list rows.
    private static List<(string Label, string Status, string Detail)> BuildCertificationPunchList(
        List<TestResult> results,
        double lossThreshold, double corruptThreshold, double latencyThreshold, double jitterThreshold,
        double latencyWarn, double jitterWarn, CertThresholds t)
    {
        int stable = results.Count(r => ThroughputStabilityScore(r) >= StableThroughputScore);
        // With no results the ratio is 1.0, so the stability row passes as 0/0.
        double stableRatio = results.Count > 0 ? (double)stable / results.Count : 1.0;

        // Tests without a positive average latency are ignored, and DefaultIfEmpty keeps Max from
        // throwing on an empty sequence. A zero worst value scores 100 and shows N/A.
        double latencyMax = results.Where(r => r.AverageLatencyMs > 0).Select(r => r.AverageLatencyMs).DefaultIfEmpty(0).Max();
        double latencyPts = latencyMax > 0 ? ThresholdScore(latencyMax, latencyWarn, latencyThreshold) : 100;
        // A score of 50 or more avoids FAIL, and PASS also requires reaching
        // StableThroughputScore.
        bool latencyPass = latencyPts >= 50;

        double jitterMax = results.Select(r => r.JitterMs).DefaultIfEmpty(0).Max();
        double jitterPts = jitterMax > 0 ? ThresholdScore(jitterMax, jitterWarn, jitterThreshold) : 100;
        bool jitterPass = jitterPts >= 50;

        double lossMax = results.Select(r => r.PacketLossPercent).DefaultIfEmpty(0).Max();
        double lossPts = lossMax > 0 ? QuadraticScore(lossMax, lossThreshold) : 100;
        bool lossPass = lossPts >= 50;

        // All returns true on an empty list, so no results means integrity passes.
        bool dataOk = results.All(r => r.CorruptPackets <= corruptThreshold);
        long totalCorrupt = results.Sum(r => r.CorruptPackets);

        // TCP retransmits, summed across this host's TCP tests; only shown when the
        // test actually had TCP runs.
        var tcpRuns = results.Where(r => r.Protocol == TestProtocol.TCP).ToList();
        long tcpRetr = tcpRuns.Sum(r => r.TcpRetransmits);
        int lossyTcpRuns = tcpRuns.Count(r => r.TcpRetransmits > 0);

        var measuredResults = results.Where(r => r.TotalBytes > 0).ToList();
        // The throughput floor is checked only when a download or upload floor is positive. Tests
        // that moved no bytes are excluded from the check.
        bool hasThroughputThresholds = t.ThroughputFailMbps > 0 || t.ThroughputUpFailMbps > 0;
        bool throughputMeetsTarget = !hasThroughputThresholds ||
            measuredResults.All(r => CertificationVerdict.MeetsThroughputFloor(r, t));
        var throughputFailure = measuredResults.FirstOrDefault(r => !CertificationVerdict.MeetsThroughputFloor(r, t));
        // The failure detail joins the protocol, the direction and the reason from the first
        // measured test below its floor.
        string throughputTargetDetail = !hasThroughputThresholds
            ? "No floor set"
            : throughputMeetsTarget switch
            {
                true  => "All tested directions meet floor",
                false when throughputFailure != null =>
                    $"{throughputFailure.Protocol} {throughputFailure.Direction}{
                        CertificationVerdict.ThroughputFailReason(throughputFailure, t)}",
                _     => "Below floor",
            };

        var punchList = new List<(string Label, string Status, string Detail)>
        {
            ("Throughput meets target",
                !hasThroughputThresholds || throughputMeetsTarget ? "PASS" : "FAIL",
                throughputTargetDetail),
            ("Throughput stability",
                stableRatio >= 0.8 ? "PASS" : stableRatio >= 0.5 ? "WARN" : "FAIL",
                $"{stable}/{results.Count} tests stable"),
            ("Latency within threshold",
                latencyPts >= StableThroughputScore ? "PASS" : latencyPass ? "WARN" : "FAIL",
                latencyMax > 0 ? $"Worst: {latencyMax:F1} ms" : "N/A"),
            ("Jitter acceptable",
                jitterPts >= StableThroughputScore ? "PASS" : jitterPass ? "WARN" : "FAIL",
                jitterMax > 0 ? $"Worst: {jitterMax:F2} ms" : "N/A"),
            ("Packet loss within threshold",
                lossPts >= StableThroughputScore ? "PASS" : lossPass ? "WARN" : "FAIL",
                "Worst: " + FormatLoss(lossMax)),
            ("Data integrity verified",
                dataOk ? "PASS" : "FAIL",
                dataOk ? "CRC32 verified" : totalCorrupt + " corrupt packets"),
        };

        // The retransmit row appears only when at least one TCP test ran.
        if (tcpRuns.Count > 0)
        {
            // Zero retransmits pass, 1 to 100 warn and more fail. The detail pluralizes "test", as
            // in "250 across 1 TCP test".
            string retrStatus = tcpRetr == 0 ? "PASS" : tcpRetr <= 100 ? "WARN" : "FAIL";
            string retrDetail = $"{tcpRetr} across {tcpRuns.Count} TCP test{(tcpRuns.Count != 1 ? "s" : "")}";
            punchList.Add(("TCP retransmits", retrStatus, retrDetail));
        }

        return punchList;
    }
}
