/*
 * Holds one throughput reading per interval; latency, jitter and retransmit fields default to
 * zero, Timestamp to null.
 */
using System;

namespace SpeedTest.Models
{
    /// <summary>
    /// BandwidthStability drops samples before the omit window by ElapsedSeconds and scores each
    /// Direction separately.
    /// </summary>
    public record BandwidthSample(
        double ElapsedSeconds,
        double BitsPerSecond,
        TestDirection Direction,
        double LatencyMs = 0,
        double JitterMs = 0,
        double IdleLatencyMs = 0,
        DateTime? Timestamp = null,
        long TcpRetransmits = 0   // segments retransmitted during this interval (0 for UDP/Web)
    );
}
