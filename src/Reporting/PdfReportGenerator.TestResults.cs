/*
 * Builds the test-results section of the PDF report and reduces a set of results to summary
 * quality ratings. RenderTestResults writes a four-column QuestPDF table of label/value pairs for
 * one result. It takes one of two layouts: a bidirectional layout that splits the raw samples by
 * direction, or a single-figure layout that reads the result's stored aggregates. The protocol
 * then decides whether UDP jitter and loss rows or TCP retransmit rows follow.
 * ComputeQualityMetrics grades the worst value of each metric across all results against warn and
 * fail thresholds and returns five rows of label, value, pass, warn and score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using OxyPlot.SkiaSharp;
using SpeedTest.Models;

namespace SpeedTest.Reporting
{
    /// <summary>
    /// Generates PDF speed test reports.
    /// </summary>
    public static partial class PdfReportGenerator
    {
        /// <summary>
        /// Table cells fill left to right, four per row, so labels and values must always be added
        /// in pairs of pairs. Each conditional block therefore either adds two full pairs or pads
        /// with an empty label/value pair to keep the grid aligned. lossThreshold colours packet
        /// loss in both layouts, while latencyThreshold only affects the Latency Increase row of
        /// the single-direction layout.
        /// </summary>
        private static void RenderTestResults(ColumnDescriptor col, TestResult result, TestConfig config,
            double latencyThreshold, double lossThreshold, ReportColors c)
        {
            col.Item().PaddingTop(4).Table(table =>
            {
                // Four equal-width columns laid out as label, value, label, value.
                table.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(1);
                    cd.RelativeColumn(1);
                    cd.RelativeColumn(1);
                    cd.RelativeColumn(1);
                });

                // Headers
                TableHeaderLeft(table, "Metric", c);
                // Headers repeat per half so each side of the row reads as its own Metric/Value
                // pair.
                TableHeaderLeft(table, "Value", c);
                TableHeaderLeft(table, "Metric", c);
                TableHeaderLeft(table, "Value", c);

                // A bidirectional result with no samples falls through to the else layout and
                // shows the result's stored aggregates instead of per-direction figures.
                if (result.Direction == TestDirection.Bidirectional && result.Samples.Count > 0)
                {
                    // Samples are split on their own Direction, so any sample marked neither
                    // Upload nor Download is left out of both sets.
                    var upSamples = result.Samples.Where(s => s.Direction == TestDirection.Upload).ToList();
                    var dnSamples = result.Samples.Where(s => s.Direction == TestDirection.Download).ToList();
                    var upVals = upSamples.Select(s => s.BitsPerSecond).ToList();
                    var dnVals = dnSamples.Select(s => s.BitsPerSecond).ToList();
                    // LINQ Average, Min and Max throw on an empty sequence, so each is guarded and
                    // a direction with no samples reports 0.
                    var uploadAvg = upVals.Count > 0 ? upVals.Average() : 0;
                    var uploadMin = upVals.Count > 0 ? upVals.Min() : 0;
                    var uploadMax = upVals.Count > 0 ? upVals.Max() : 0;
                    var downloadAvg = dnVals.Count > 0 ? dnVals.Average() : 0;
                    var downloadMin = dnVals.Count > 0 ? dnVals.Min() : 0;
                    var downloadMax = dnVals.Count > 0 ? dnVals.Max() : 0;

                    TableLabel(table, "Throughput", c);
                    // A hand-built cell stacks two lines, with an up arrow in PassGreen for upload
                    // and a down arrow in Accent for download.
                    table.Cell().BorderBottom(0.5f).BorderColor(c.DividerColor).Padding(3).Column(cc =>
                    {
                        cc.Item().Text(t => {
                            t.Span("\u2191 ").FontSize(9).FontColor(c.PassGreen);
                            t.Span(FormatBps(uploadAvg)).FontSize(9).FontColor(c.TextDark);
                        });
                        cc.Item().Text(t => {
                            t.Span("\u2193 ").FontSize(9).FontColor(c.Accent);
                            t.Span(FormatBps(downloadAvg)).FontSize(9).FontColor(c.TextDark);
                        });
                    });

                    TableLabel(table, "Total Transferred", c);
                    TableValue(table, FormatBytes(result.TotalBytes), c);

                    TableLabel(table, "Min / Max", c);
                    table.Cell().BorderBottom(0.5f).BorderColor(c.DividerColor).Padding(3).Column(cc =>
                    {
                        cc.Item().Text(t => {
                            t.Span("\u2191 ").FontSize(9).FontColor(c.PassGreen);
                            t.Span(FormatBpsRange(uploadMin, uploadMax)).FontSize(9).FontColor(c.TextDark);
                        });
                        cc.Item().Text(t => {
                            t.Span("\u2193 ").FontSize(9).FontColor(c.Accent);
                            t.Span(FormatBpsRange(downloadMin, downloadMax)).FontSize(9).FontColor(c.TextDark);
                        });
                    });

                    TableLabel(table, "Test Duration", c);
                    TableValue(table, FormatTestDuration(result.Duration), c);

                    TableLabel(table, "Idle Latency", c);
                    // A latency of zero or below is treated as not measured and prints N/A rather
                    // than 0.00 ms.
                    TableValue(table, result.IdleLatencyMs > 0 ? $"{result.IdleLatencyMs:F2} ms" : "N/A", c);

                    TableLabel(table, "Loaded Latency", c);
                    TableValue(table, result.AverageLatencyMs > 0 ? $"{result.AverageLatencyMs:F2} ms" : "N/A", c);

                    // A UDP result gets a jitter and a loss pair. Any other protocol gets Streams
                    // plus an empty pair, so both branches add exactly one full row.
                    if (result.Protocol == TestProtocol.UDP)
                    {
                        TableLabel(table, "Jitter (RFC 3550)", c);
                        TableValue(table, $"{result.JitterMs:F2} ms", c);

                        TableLabel(table, "Packet Loss", c);
                        // The comparison is strict: loss equal to the threshold stays dark, and
                        // only loss above it turns red.
                        var lossColor = result.PacketLossPercent > lossThreshold ? c.FailRed : c.TextDark;
                        long lost = PacketsLost(result);
                        // The lost-packet count is prefixed only when positive. For example, 12
                        // lost gives "12" followed by two spaces and the formatted percentage,
                        // while 0 lost shows the percentage alone.
                        TableValueColor(table, lost > 0 ? $"{lost:N0}  {FormatLoss(result.PacketLossPercent)}" : FormatLoss(result.PacketLossPercent), lossColor, c);
                    }
                    else
                    {
                        TableLabel(table, "Streams", c);
                        // A Streams value of 0, 1 or less prints "1".
                        TableValue(table, config.Streams > 1 ? config.Streams.ToString() : "1", c);
                        TableLabel(table, "", c);
                        TableValue(table, "", c);
                    }

                    TableLabel(table, "Data Integrity", c);
                    // PASS/FAIL is only claimed when packets were actually checked. For example, 3
                    // corrupt out of 10000 checked prints "FAIL (3 / 10,000 corrupt)" in red; N0
                    // groups digits according to the current culture.
                    if (result.TotalPacketsChecked > 0)
                    {
                        bool failed = result.CorruptPackets > 0;
                        string text = failed
                            ? $"FAIL ({result.CorruptPackets:N0} / {result.TotalPacketsChecked:N0} corrupt)"
                            : $"PASS ({result.TotalPacketsChecked:N0} checked)";
                        TableValueColor(table, text, failed ? c.FailRed : c.TextDark, c);
                    }
                    else
                    {
                        TableValue(table, "N/A (send only)", c);
                    }

                    TableLabel(table, "Corrupt Packets", c);
                    var corruptColor = result.CorruptPackets > 0 ? c.FailRed : c.TextDark;
                    // Any corruption count above zero is shown in red, even when the integrity row
                    // above reads N/A.
                    TableValueColor(table, result.CorruptPackets > 0 ? $"{result.CorruptPackets:N0}" : "0", corruptColor, c);

                    // Retransmits use WarnOrange rather than FailRed, and the percentage from
                    // CertificationVerdict.RetransmitRatePercent is printed only when the count is
                    // positive.
                    if (result.Protocol == TestProtocol.TCP)
                    {
                        TableLabel(table, "TCP Retransmits", c);
                        var retxColor = result.TcpRetransmits > 0 ? c.WarnOrange : c.TextDark;
                        double retxRate = CertificationVerdict.RetransmitRatePercent(result);
                        TableValueColor(table, result.TcpRetransmits > 0 ? $"{result.TcpRetransmits:N0}  {retxRate:F2}%" : "0", retxColor, c);

                        TableLabel(table, "TCP Connect Time", c);
                        TableValue(table, result.TcpConnectionTimeMs > 0 ? $"{result.TcpConnectionTimeMs:F2} ms" : "N/A", c);
                    }

                    // The network-quality row appears only when a grade string exists. Its colour
                    // comes from the numeric score, and an empty pair completes the row.
                    if (!string.IsNullOrEmpty(result.NetworkQualityGrade))
                    {
                        TableLabel(table, "Network Quality", c);
                        var nqColor = ScoreToColor(result.NetworkQualityScore);
                        TableValueColor(table, $"{result.NetworkQualityGrade} ({result.NetworkQualityScore:F0}/100)", nqColor, c);

                        TableLabel(table, "", c);
                        TableValue(table, "", c);
                    }
                }
                else
                {
                    // This layout reads the result's precomputed average, minimum and maximum
                    // throughput instead of recomputing them from samples.
                    TableLabel(table, "Average Throughput", c);
                    TableValue(table, FormatBps(result.AverageBitsPerSecond), c);

                    TableLabel(table, "Total Transferred", c);
                    TableValue(table, FormatBytes(result.TotalBytes), c);

                    TableLabel(table, "Minimum Throughput", c);
                    TableValue(table, FormatBps(result.MinBitsPerSecond), c);

                    TableLabel(table, "Maximum Throughput", c);
                    TableValue(table, FormatBps(result.MaxBitsPerSecond), c);

                    TableLabel(table, "Idle Latency", c);
                    TableValue(table, result.IdleLatencyMs > 0 ? $"{result.IdleLatencyMs:F2} ms" : "N/A", c);

                    TableLabel(table, "Loaded Latency", c);
                    TableValue(table, result.AverageLatencyMs > 0 ? $"{result.AverageLatencyMs:F2} ms" : "N/A", c);

                    TableLabel(table, "Latency Increase", c);
                    // The increase is only meaningful when both idle and loaded latency were
                    // measured; otherwise the row prints N/A.
                    if (result.IdleLatencyMs > 0 && result.AverageLatencyMs > 0)
                    {
                        // The increase is clamped at zero so a loaded latency below idle shows
                        // +0.00. Here the threshold is inclusive: idle 10 ms, loaded 35 ms and
                        // threshold 20 gives +25.00 ms in red, and exactly 20 would also be red.
                        double increase = Math.Max(0, result.AverageLatencyMs - result.IdleLatencyMs);
                        var increaseColor = increase >= latencyThreshold ? c.FailRed : c.TextDark;
                        TableValueColor(table, $"+{increase:F2} ms", increaseColor, c);
                    }
                    else
                    {
                        TableValue(table, "N/A", c);
                    }

                    TableLabel(table, "Test Duration", c);
                    TableValue(table, FormatTestDuration(result.Duration), c);

                    // Same UDP-versus-other split as the bidirectional layout, keeping each row at
                    // two full pairs.
                    if (result.Protocol == TestProtocol.UDP)
                    {
                        TableLabel(table, "Jitter (RFC 3550)", c);
                        TableValue(table, $"{result.JitterMs:F2} ms", c);

                        TableLabel(table, "Packet Loss", c);
                        var lossColor = result.PacketLossPercent > lossThreshold ? c.FailRed : c.TextDark;
                        long lost = PacketsLost(result);
                        TableValueColor(table, lost > 0 ? $"{lost:N0}  {FormatLoss(result.PacketLossPercent)}" : FormatLoss(result.PacketLossPercent), lossColor, c);
                    }
                    else
                    {
                        TableLabel(table, "Streams", c);
                        TableValue(table, config.Streams > 1 ? config.Streams.ToString() : "1", c);
                        TableLabel(table, "", c);
                        TableValue(table, "", c);
                    }

                    // Integrity and corruption rows follow the same rules as in the bidirectional
                    // layout.
                    TableLabel(table, "Data Integrity", c);
                    if (result.TotalPacketsChecked > 0)
                    {
                        bool failed = result.CorruptPackets > 0;
                        string text = failed
                            ? $"FAIL ({result.CorruptPackets:N0} / {result.TotalPacketsChecked:N0} corrupt)"
                            : $"PASS ({result.TotalPacketsChecked:N0} checked)";
                        TableValueColor(table, text, failed ? c.FailRed : c.TextDark, c);
                    }
                    else
                    {
                        TableValue(table, "N/A (send only)", c);
                    }

                    TableLabel(table, "Corrupt Packets", c);
                    var corruptColor = result.CorruptPackets > 0 ? c.FailRed : c.TextDark;
                    TableValueColor(table, result.CorruptPackets > 0 ? $"{result.CorruptPackets:N0}" : "0", corruptColor, c);

                    if (result.Protocol == TestProtocol.TCP)
                    {
                        TableLabel(table, "TCP Retransmits", c);
                        var retxColor = result.TcpRetransmits > 0 ? c.WarnOrange : c.TextDark;
                        double retxRate = CertificationVerdict.RetransmitRatePercent(result);
                        TableValueColor(table, result.TcpRetransmits > 0 ? $"{result.TcpRetransmits:N0}  {retxRate:F2}%" : "0", retxColor, c);

                        TableLabel(table, "TCP Connect Time", c);
                        TableValue(table, result.TcpConnectionTimeMs > 0 ? $"{result.TcpConnectionTimeMs:F2} ms" : "N/A", c);
                    }

                    if (!string.IsNullOrEmpty(result.NetworkQualityGrade))
                    {
                        TableLabel(table, "Network Quality", c);
                        var nqColor = ScoreToColor(result.NetworkQualityScore);
                        TableValueColor(table, $"{result.NetworkQualityGrade} ({result.NetworkQualityScore:F0}/100)", nqColor, c);

                        TableLabel(table, "", c);
                        TableValue(table, "", c);
                    }
                }
            });
        }


        /// <summary>
        /// Always returns five tuples in a fixed order: latency, latency increase, jitter, packet
        /// loss and data integrity. For each metric, pass means at or under the warn level, warn
        /// means above warn but at or under the fail threshold, and neither flag set means a
        /// failure.
        /// </summary>
        private static List<(string label, string value, bool pass, bool warn, double score)> ComputeQualityMetrics(
            List<TestResult> results, double lossThreshold, int corruptThreshold,
            double latencyThreshold, double jitterThreshold,
            double latencyWarn, double jitterWarn, double lossWarn, int corruptWarn)
        {
            // Each warn level is clamped so it never exceeds its fail threshold. For example,
            // latencyWarn 50 with latencyThreshold 30 becomes 30, which leaves no warn band.
            // corruptWarn is not clamped.
            latencyWarn = Math.Min(latencyWarn, latencyThreshold);
            jitterWarn = Math.Min(jitterWarn, jitterThreshold);
            lossWarn = Math.Min(lossWarn, lossThreshold);

            // hasLoad is true when some result has an idle reading and either some result lacks
            // matching pre- and post-test idle readings (within 1 ms of each other) or some loaded
            // latency exceeds idle by more than 2 ms. For an empty list, Any is false, so hasLoad
            // is false.
            bool anyIdle = results.Any(r => r.IdleLatencyMs > 0);
            bool allMeasured = results.All(r => r.IdleLatencyMs > 0 && r.PostIdleLatencyMs > 0 && Math.Abs(r.IdleLatencyMs - r.PostIdleLatencyMs) < 1);
            bool anyDegraded = results.Any(r => r.IdleLatencyMs > 0 && r.AverageLatencyMs > 0 && (r.AverageLatencyMs - r.IdleLatencyMs) > 2);
            bool hasLoad = anyIdle && (!allMeasured || anyDegraded);

            // Only positive readings count. The worst value is the maximum, and -1 marks that no
            // reading existed.
            var loadedVals = results.Where(r => r.AverageLatencyMs > 0).Select(r => r.AverageLatencyMs).ToList();
            var idleVals = results.Where(r => r.IdleLatencyMs > 0).Select(r => r.IdleLatencyMs).ToList();
            double worstLat = loadedVals.Count > 0 ? loadedVals.Max() : -1;
            double worstIdle = idleVals.Count > 0 ? idleVals.Max() : -1;
            // With no latency reading the metric passes and scores 100.
            var latPass = worstLat < 0 || worstLat <= latencyWarn;
            var latWarn = !latPass && (worstLat < 0 || worstLat <= latencyThreshold);
            var latScore = worstLat > 0 ? ThresholdScore(worstLat, latencyWarn, latencyThreshold) : 100;
            string latValue;
            // When load was detected the value shows idle and loaded to one decimal, for example
            // "12.3 / 48.0 ms"; otherwise it shows the loaded figure to two decimals.
            if (hasLoad && worstIdle >= 0 && worstLat >= 0)
                latValue = $"{worstIdle:F1} / {worstLat:F1} ms";
            else if (worstLat >= 0)
                latValue = $"{worstLat:F2} ms";
            else
                latValue = "N/A";

            // The increase is graded against the same latency warn and fail levels. The worst
            // difference is taken first and then clamped at zero, so differences of -3 and 4 give
            // +4.00 ms, and all-negative differences give +0.00 ms with a score of 100.
            var withIdle = results.Where(r => r.IdleLatencyMs > 0 && r.AverageLatencyMs > 0).ToList();
            double worstIncrease = -1;
            if (withIdle.Count > 0)
                worstIncrease = Math.Max(0, withIdle.Max(r => r.AverageLatencyMs - r.IdleLatencyMs));
            var incPass = worstIncrease < 0 || worstIncrease <= latencyWarn;
            var incWarn = !incPass && (worstIncrease < 0 || worstIncrease <= latencyThreshold);
            var incScore = worstIncrease > 0 ? ThresholdScore(worstIncrease, latencyWarn, latencyThreshold) : 100;
            string incValue = worstIncrease >= 0 ? $"+{worstIncrease:F2} ms" : "N/A";

            // Zero jitter is excluded as unmeasured, so results without jitter readings do not
            // pull the worst value down.
            var jitVals = results.Where(r => r.JitterMs > 0).Select(r => r.JitterMs).ToList();
            double worstJit = jitVals.Count > 0 ? jitVals.Max() : -1;
            var jitPass = worstJit < 0 || worstJit <= jitterWarn;
            var jitWarn = !jitPass && (worstJit < 0 || worstJit <= jitterThreshold);
            var jitScore = worstJit > 0 ? ThresholdScore(worstJit, jitterWarn, jitterThreshold) : 100;
            string jitValue = worstJit >= 0 ? $"{worstJit:F2} ms" : "N/A";

            // Loss comes only from UDP results. With none, the worst loss is 0, which passes and
            // prints "0% (TCP)".
            var udpResults = results.Where(r => r.Protocol == TestProtocol.UDP).ToList();
            double worstLoss = udpResults.Count > 0 ? udpResults.Max(r => r.PacketLossPercent) : 0;
            // A zero or negative loss threshold is replaced by 1 for scoring only, so
            // QuadraticScore always has a positive scale. The pass and warn checks still use the
            // raw threshold.
            double effLossT = lossThreshold > 0 ? lossThreshold : 1;
            var lossPass = worstLoss <= lossWarn;
            var lossWarning = !lossPass && worstLoss <= lossThreshold;
            var lossScore = worstLoss > 0 ? QuadraticScore(worstLoss, effLossT) : 100;
            // Loss above the effective threshold overrides the quadratic result with a score of 0.
            if (worstLoss > effLossT) lossScore = 0;
            string lossValue = udpResults.Count > 0 ? FormatLoss(worstLoss) : "0% (TCP)";

            // Corruption is summed over every result. Any result that transferred zero bytes fails
            // integrity outright, whatever the corruption count.
            long totalChecked = results.Sum(r => r.TotalPacketsChecked);
            long totalCorrupt = results.Sum(r => r.CorruptPackets);
            bool anyNoBytes = results.Any(r => r.TotalBytes == 0);
            var integPass = totalCorrupt <= corruptWarn && !anyNoBytes;
            var integWarn = !integPass && totalCorrupt <= corruptThreshold && !anyNoBytes;
            // The integrity score is binary, either 100 or 0, unlike the graded scores of the
            // other metrics.
            var integScore = (totalCorrupt <= corruptThreshold && !anyNoBytes) ? 100 : 0;
            string integValue;
            // With packets checked, the value shows the corrupt total on failure and the checked
            // total on success. For example, 2 corrupt with a fail threshold of 0 prints "FAIL
            // (2)". With nothing checked and bytes transferred, it prints a bare "PASS".
            if (anyNoBytes) integValue = "FAIL";
            else if (totalChecked > 0) integValue = totalCorrupt > corruptThreshold ? $"FAIL ({totalCorrupt:N0})" : $"PASS ({totalChecked:N0})";
            else integValue = "PASS";

            // The label switches to "Idle / Loaded" when hasLoad is true, matching the two-figure
            // value format.
            return new List<(string label, string value, bool pass, bool warn, double score)>
            {
                (hasLoad ? "Idle / Loaded" : "Latency", latValue, latPass, latWarn, latScore),
                ("Latency Increase", incValue, incPass, incWarn, incScore),
                ("Jitter", jitValue, jitPass, jitWarn, jitScore),
                ("Packet Loss", lossValue, lossPass, lossWarning, lossScore),
                ("Data Integrity", integValue, integPass, integWarn, integScore),
            };
        }
    }
}
