namespace SpeedTest.Models;

/// <summary>
/// One point in a jitter series: seconds since the test started and the jitter measured at that
/// moment, in milliseconds. Used for plotting jitter over time. The TestResult class below keeps
/// these points in JitterSamples, one per sample, alongside the single averaged JitterMs figure.
/// </summary>
public record JitterSample(double ElapsedSeconds, double JitterMs);

/// <summary>
/// Records the outcome of a single Litmus test run, including bandwidth,
/// latency, jitter, packet-loss, and TCP diagnostics.
/// </summary>
public class TestResult
{
    /// <summary>Average throughput in bits per second over the entire test.</summary>
    public double AverageBitsPerSecond { get; set; }
    /// <summary>Minimum observed throughput during the test, in bits per second.</summary>
    public double MinBitsPerSecond { get; set; }
    /// <summary>Maximum observed throughput during the test, in bits per second.</summary>
    public double MaxBitsPerSecond { get; set; }
    /// <summary>Round-trip time measured before any test traffic, in milliseconds.</summary>
    public double IdleLatencyMs { get; set; }
    /// <summary>Round-trip time measured after the test concludes, in milliseconds.</summary>
    public double PostIdleLatencyMs { get; set; }
    /// <summary>Mean round-trip latency sampled throughout the test, in milliseconds.</summary>
    public double AverageLatencyMs { get; set; }
    /// <summary>Average inter-packet variation in latency, in milliseconds.</summary>
    public double JitterMs { get; set; }
    /// <summary>Percentage of expected packets that were lost or never received (0–100).</summary>
    public double PacketLossPercent { get; set; }
    /// <summary>Total bytes that were sent or received during the test.</summary>
    public long TotalBytes { get; set; }
    /// <summary>Number of data packets that failed integrity or checksum verification.</summary>
    public long CorruptPackets { get; set; }
    /// <summary>Total number of packets inspected for integrity, including corrupt ones.</summary>
    public long TotalPacketsChecked { get; set; }
    /// <summary>Wall-clock duration of the test.</summary>
    public TimeSpan Duration { get; set; }
    /// <summary>Transport protocol used for the test (TCP, UDP, or both).</summary>
    public TestProtocol Protocol { get; set; }
    /// <summary>Direction of data transfer during the test (upload, download, or both).</summary>
    public TestDirection Direction { get; set; }
    /// <summary>Payload pattern written into each data packet (random, zeros, etc.).</summary>
    public DataPattern DataPattern { get; set; }
    /// <summary>Number of TCP segments that had to be retransmitted during the test.</summary>
    public long TcpRetransmits { get; set; }
    /// <summary>Time taken to establish the initial TCP connection, in milliseconds.</summary>
    public double TcpConnectionTimeMs { get; set; }
    /// <summary>Downstream bandwidth cap enforced on the client, in bits per second; 0 if uncapped.</summary>
    public long BandwidthLimitBps { get; set; }
    /// <summary>Upstream bandwidth cap enforced on the client, in bits per second; 0 if uncapped.</summary>
    public long BandwidthLimitUpBps { get; set; }
    /// <summary>Composite network-quality score.</summary>
    public double NetworkQualityScore { get; set; }
    /// <summary>Letter grade derived from NetworkQualityScore.</summary>
    public string NetworkQualityGrade { get; set; } = "";
    /// <summary>Measure of how consistent throughput was across individual samples; null if unavailable.</summary>
    public double? BandwidthStabilityScore { get; set; }
    /// <summary>Variation of throughput across samples, expressed as a percentage; null if unavailable.</summary>
    public double? BandwidthVariationPercent { get; set; }
    /// <summary>Local IP address that was used as the source of the test traffic.</summary>
    public string SourceAddress { get; set; } = "";

    /// <summary>Individual bandwidth measurements taken at regular intervals during the test.</summary>
    public List<BandwidthSample> Samples { get; set; } = [];
    /// <summary>Discrete events indicating where packets were lost.</summary>
    public List<PacketLossEvent> PacketLossEvents { get; set; } = [];
    /// <summary>Non-fatal issues encountered during the test.</summary>
    public List<string> Warnings { get; set; } = [];

    /// <summary>Per-sample jitter values recorded during the test.</summary>
    public List<JitterSample> JitterSamples { get; set; } = [];
}
