/*
 * Turns a TestResult and CertThresholds into pass, fail and warning verdicts, plus a short text
 * explaining throughput failures. Throughput is checked for each direction the test ran.
 * Bidirectional tests average their samples separately by direction. The floor is lowered to 70%
 * of a configured bandwidth cap when the cap cannot reach it. The overloads that take plain
 * numbers check only loss, corruption and byte count, or only latency and jitter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpeedTest.Models;

public static class CertificationVerdict
{
    /// <summary>
    /// Assumed payload size of one TCP segment. It is used to estimate the segment count from the
    /// byte total.
    /// </summary>
    private const double TcpMssBytes = 1448;

    public static double ThroughputMbps(TestResult r) => r.AverageBitsPerSecond / 1_000_000.0;

    /// <summary>
    /// For bidirectional results, only samples tagged with the requested direction are averaged.
    /// Other results use the overall average whatever direction is passed.
    /// </summary>
    public static double ThroughputMbps(TestResult r, TestDirection dir)
    {
        if (r.Direction == TestDirection.Bidirectional)
        {
            var selected = r.Samples.Where(s => s.Direction == dir).Select(s => s.BitsPerSecond);
            // With no matching samples the average is 0 rather than an exception, so that
            // direction then fails any positive floor.
            var avg = selected.DefaultIfEmpty(0).Average();
            return avg / 1_000_000.0;
        }

        return ThroughputMbps(r);
    }

    /// <summary>
    /// Download and any other direction share the download cap. A cap of 0 means no cap.
    /// </summary>
    public static long CapBps(TestResult r, TestDirection dir) => dir switch
    {
        TestDirection.Upload   => r.BandwidthLimitUpBps,
        _                       => r.BandwidthLimitBps
    };

    private static bool Exercises(TestResult r, TestDirection dir) =>
        r.Direction == TestDirection.Bidirectional || r.Direction == dir;

    /// <summary>
    /// Extra latency under load over idle latency. It is zero if either reading is missing, and
    /// never negative.
    /// </summary>
    public static double BufferbloatMs(TestResult r) =>
        (r.IdleLatencyMs > 0 && r.AverageLatencyMs > 0) ? Math.Max(0, r.AverageLatencyMs - r.IdleLatencyMs) : 0;

    public static double RetransmitRatePercent(TestResult r)
    {
        if (r.TotalBytes <= 0 || r.TcpRetransmits <= 0) return 0;
        // For example, 14,480,000 bytes is 10,000 segments, so 50 retransmits give 0.5%.
        var segments = r.TotalBytes / TcpMssBytes;
        return segments > 0 ? (r.TcpRetransmits / segments) * 100.0 : 0;
    }

    public const double ShapingHeadroom = 0.7;
    private const double ThroughputTolerance = 0.97;

    /// <summary>
    /// Lowers the floor when the cap cannot reach it. For example, a 40 Mbps cap gives 28 Mbps of
    /// headroom, so a 50 Mbps floor becomes 28. A 100 Mbps cap gives 70, so the floor stays at 50.
    /// </summary>
    public static double EffectiveThroughputFloorMbps(long bandwidthLimitBps, double floorMbps)
    {
        if (floorMbps <= 0) return 0;
        var capMbps = bandwidthLimitBps > 0 ? bandwidthLimitBps / 1_000_000.0 : 0;
        if (capMbps > 0 && capMbps * ShapingHeadroom < floorMbps)
            return capMbps * ShapingHeadroom;
        return floorMbps;
    }

    public static double EffectiveThroughputFloorMbps(TestResult r, TestDirection dir, CertThresholds t)
    {
        var floor = dir == TestDirection.Upload ? t.EffectiveThroughputUpFailMbps : t.ThroughputFailMbps;
        return EffectiveThroughputFloorMbps(CapBps(r, dir), floor);
    }

    /// <summary>
    /// When no cap limits the floor, the result may fall 3% short. For example, a 100 Mbps floor
    /// passes at 97 Mbps. Against a cap-lowered floor there is no such slack.
    /// </summary>
    private static bool MeetsFloor(double throughputMbps, double floorMbps, long capBps)
    {
        if (floorMbps <= 0) return true;
        var capMbps = capBps > 0 ? capBps / 1_000_000.0 : 0;
        if (capMbps > 0 && capMbps * ShapingHeadroom < floorMbps)
            return throughputMbps >= capMbps * ShapingHeadroom;
        return throughputMbps >= floorMbps * ThroughputTolerance;
    }

    /// <summary>
    /// A direction the test did not run always passes.
    /// </summary>
    private static bool MeetsDir(TestResult r, TestDirection dir, double floorMbps) =>
        !Exercises(r, dir) || MeetsFloor(ThroughputMbps(r, dir), floorMbps, CapBps(r, dir));

    public static bool MeetsThroughputFloor(TestResult r, CertThresholds t) =>
        MeetsDir(r, TestDirection.Download, t.ThroughputFailMbps)
        && MeetsDir(r, TestDirection.Upload, t.EffectiveThroughputUpFailMbps);

    public static bool MeetsThroughputWarn(TestResult r, CertThresholds t) =>
        MeetsDir(r, TestDirection.Download, t.ThroughputWarnMbps)
        && MeetsDir(r, TestDirection.Upload, t.EffectiveThroughputUpWarnMbps);

    /// <summary>
    /// Lists only the directions that fell short, showing measured against effective floor. For
    /// example, " (throughput ↓ 41.2 &lt; 50)". It returns an empty string when nothing failed.
    /// </summary>
    public static string ThroughputFailReason(TestResult r, CertThresholds t)
    {
        var parts = new[]
        {
            DirPart(TestDirection.Download, t.ThroughputFailMbps),
            DirPart(TestDirection.Upload, t.EffectiveThroughputUpFailMbps),
        };
        var failed = parts.Where(p => p != null).ToList();
        return failed.Count > 0 ? $" (throughput {string.Join(", ", failed)} Mbps)" : "";

        string? DirPart(TestDirection dir, double floorMbps)
        {
            if (!Exercises(r, dir)) return null;
            if (MeetsFloor(ThroughputMbps(r, dir), floorMbps, CapBps(r, dir))) return null;
            var arrow = dir == TestDirection.Upload ? "↑" : "↓";
            var effFloor = EffectiveThroughputFloorMbps(CapBps(r, dir), floorMbps);
            return $"{arrow} {ThroughputMbps(r, dir):0.#} < {effFloor:0.#}";
        }
    }

    /// <summary>
    /// Loss is rounded to two decimals before the comparison, so 1.004% passes a 1% limit. A result
    /// with zero bytes always fails.
    /// </summary>
    public static bool IsTestPass(TestResult r, CertThresholds t) =>
        Math.Round(r.PacketLossPercent, 2) <= t.LossFailPercent
        && r.CorruptPackets <= t.CorruptFail
        && r.TotalBytes > 0
        && MeetsThroughputFloor(r, t);

    /// <summary>
    /// An empty result list never passes.
    /// </summary>
    public static bool IsSuitePass(IReadOnlyList<TestResult> results, CertThresholds t) =>
        results.Count > 0 && results.All(r => IsTestPass(r, t));

    public static bool IsTestPass(TestResult r, double lossThresholdPercent, long corruptThreshold) =>
        Math.Round(r.PacketLossPercent, 2) <= lossThresholdPercent
        && r.CorruptPackets <= corruptThreshold
        && r.TotalBytes > 0;

    public static bool IsSuitePass(IReadOnlyList<TestResult> results, double lossThresholdPercent, long corruptThreshold) =>
        results.Count > 0 && results.All(r => IsTestPass(r, lossThresholdPercent, corruptThreshold));

    /// <summary>
    /// Returns true on the first check that breaches its limit. Each check with a zero limit is
    /// skipped.
    /// </summary>
    public static bool HasQualityWarning(TestResult r, CertThresholds t)
    {
        if (t.LatencyWarnMs > 0 && r.AverageLatencyMs > t.LatencyWarnMs) return true;
        if (t.JitterWarnMs > 0 && r.JitterMs > t.JitterWarnMs) return true;
        if (t.LossWarnPercent > 0 && Math.Round(r.PacketLossPercent, 2) > t.LossWarnPercent) return true;
        if (t.CorruptWarn > 0 && r.CorruptPackets > t.CorruptWarn) return true;
        if (!MeetsThroughputWarn(r, t)) return true;
        if (t.BufferbloatWarnMs > 0 && BufferbloatMs(r) > t.BufferbloatWarnMs) return true;
        if (t.RetransWarnPct > 0 && RetransmitRatePercent(r) > t.RetransWarnPct) return true;
        return false;
    }

    public static bool HasQualityWarning(TestResult r, double latencyThresholdMs, double jitterThresholdMs)
    {
        var latencyExceeded = latencyThresholdMs > 0 && r.AverageLatencyMs > latencyThresholdMs;
        var jitterExceeded = jitterThresholdMs > 0 && r.JitterMs > jitterThresholdMs;
        return latencyExceeded || jitterExceeded;
    }
}
