using System.Reflection;
using System.Text.Json.Serialization;

namespace SpeedTest.Models;

public class TestConfig
{
    public int Port { get; set; } = 7201;
    public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>Upload traffic pattern chosen by the user.</summary>
    public DataPattern DataPattern { get; set; } = DataPattern.Zeros;
    public TestProtocol Protocol { get; set; }
    public TestDirection Direction { get; set; }
    public string Host { get; set; } = "127.0.0.1";
    public int Streams { get; set; } = 1;
    public int PacketSize { get; set; } = 1400;
    public byte CustomByte { get; set; }
    public bool DontFragment { get; set; }
    public long BandwidthLimitBps { get; set; }  /// <summary>Max bandwidth in bits/s. 0 = unlimited. For display purposes, equals effective download bandwidth.</summary>
    public long BandwidthLimitUpBps { get; set; }  /// <summary>Upload bandwidth limit in bits/s. 0 = use BandwidthLimitBps for both directions ("Apply to all").</summary>
    /// <summary>
    /// Zero upload cap falls back to the shared limit. For example, Bps=100M with UpBps=0 gives
    /// 100M, and UpBps=20M gives 20M. Computed, so it is excluded from JSON.
    /// </summary>
    [JsonIgnore] public long EffectiveUploadBps => BandwidthLimitUpBps > 0 ? BandwidthLimitUpBps : BandwidthLimitBps;
    /// <summary>
    /// Seeded from the tick count when not set, so two configs made at different moments differ
    /// unless the seed is copied.
    /// </summary>
    public int RandomSeed { get; set; } = Environment.TickCount;
    public string BindAddress { get; set; } = "";  /// <summary>Empty = all interfaces (dual-stack).</summary>
    public int OmitSeconds { get; set; }  /// <summary>Warm-up seconds before measurement begins.</summary>
    public int DscpValue { get; set; }  /// <summary>DSCP code point for IP_TOS (0-63).</summary>
    public int SocketBufferSizeKB { get; set; }
    public int UdpRampUpMs { get; set; } = 100;
    public TerminationMode TerminationMode { get; set; }
    public long TerminationBytes { get; set; }  /// <summary>Termination: stop when this many bytes are transferred.</summary>
    public long TerminationPackets { get; set; }  /// <summary>Termination: stop when this many packets are sent.</summary>
    /// <summary>Client application version (e.g., "1.1.3").</summary>
    public string ClientVersion { get; set; } = "";

    /// <summary>
    /// Returns client application version string (e.g. "0.4.9").
    /// </summary>
    public static string GetAppVersion()
    {
        Version? v = Assembly.GetExecutingAssembly().GetName().Version;
        return v is null ? "unknown" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>
    /// A pure upload test reports no download cap (0). Every other direction reports
    /// BandwidthLimitBps.
    /// </summary>
    public long ResultDownCapBps() => Direction == TestDirection.Upload ? 0 : BandwidthLimitBps;

    /// <summary>
    /// A pure download test reports no upload cap. Otherwise the effective upload limit applies,
    /// which includes the shared-limit fallback.
    /// </summary>
    public long ResultUpCapBps() => Direction == TestDirection.Download ? 0 : EffectiveUploadBps;

    /// <summary>Maximum allowed test duration.</summary>
    [JsonIgnore]
    public static readonly TimeSpan MaxDuration = TimeSpan.FromHours(720);
}
