/*
 * Holds the warn and fail limits used to judge a test result, built from app settings by
 * FromSettings. Every limit is clamped to zero or more. A limit of zero switches that check off:
 * CertificationVerdict skips most zero limits explicitly, and its throughput floor check passes
 * any floor at or below zero.
 */
using System;

namespace SpeedTest.Models;

public sealed record CertThresholds(
    double LossWarnPercent, double LossFailPercent,
    long CorruptWarn, long CorruptFail,
    double ThroughputWarnMbps, double ThroughputFailMbps,
    double ThroughputUpWarnMbps, double ThroughputUpFailMbps,
    double LatencyWarnMs, double LatencyFailMs,
    double JitterWarnMs, double JitterFailMs,
    double BufferbloatWarnMs, double BufferbloatFailMs,
    double RetransWarnPct, double RetransFailPct)
{
    /// <summary>
    /// An upload limit of zero falls back to the download limit. For example, ThroughputUpWarnMbps
    /// 0 with ThroughputWarnMbps 50 gives an effective upload warn of 50.
    /// </summary>
    public double EffectiveThroughputUpWarnMbps => ThroughputUpWarnMbps > 0 ? ThroughputUpWarnMbps : ThroughputWarnMbps;
    public double EffectiveThroughputUpFailMbps => ThroughputUpFailMbps > 0 ? ThroughputUpFailMbps : ThroughputFailMbps;

    /// <summary>
    /// Math.Max clamps negative settings to zero, which means that check is disabled.
    /// </summary>
    public static CertThresholds FromSettings(AppSettings s) => new(
        LossWarnPercent:      Math.Max(0, s.PacketLossWarn),
        LossFailPercent:      Math.Max(0, s.PacketLossThreshold),
        CorruptWarn:          Math.Max(0, s.IntegrityWarn),
        CorruptFail:          Math.Max(0, s.IntegrityThreshold),
        ThroughputWarnMbps:   Math.Max(0, s.ThroughputWarnMbps),
        ThroughputFailMbps:   Math.Max(0, s.ThroughputFailMbps),
        ThroughputUpWarnMbps: Math.Max(0, s.ThroughputUpWarnMbps),
        ThroughputUpFailMbps: Math.Max(0, s.ThroughputUpFailMbps),
        LatencyWarnMs:        Math.Max(0, s.LatencyWarnMs),
        LatencyFailMs:        Math.Max(0, s.LatencyThresholdMs),
        JitterWarnMs:         Math.Max(0, s.JitterWarnMs),
        JitterFailMs:         Math.Max(0, s.JitterThresholdMs),
        BufferbloatWarnMs:    Math.Max(0, s.BufferbloatWarnMs),
        BufferbloatFailMs:    Math.Max(0, s.BufferbloatFailMs),
        RetransWarnPct:       Math.Max(0, s.RetransWarnPercent),
        RetransFailPct:       Math.Max(0, s.RetransFailPercent));
}
