using CommunityToolkit.Mvvm.ComponentModel;

namespace SpeedTest.Models;

/// <summary>
/// Represents a single active client connection on the server.
/// Observable for real-time UI binding of traffic statistics.
/// </summary>
public partial class ServerConnection : ObservableObject
{
 /// <summary>
 /// Unique identifier for this connection (first 8 hex characters of a new GUID).
 /// </summary>
 public string Id { get; init; } = Guid.NewGuid().ToString("N")[..8];

 /// <summary>
 /// IP:port of the remote client.
 /// </summary>
 public string RemoteEndpoint { get; init; } = "";

 /// <summary>
 /// Protocol used by this connection: "TCP" or "UDP".
 /// </summary>
 public string Protocol { get; init; } = "";

 /// <summary>
 /// Test direction from the client's perspective (e.g., "Upload", "Download", "Upload/Download").
 /// </summary>
 public string Direction { get; init; } = "";

 /// <summary>
 /// Timestamp when this connection was established.
 /// </summary>
 public DateTime ConnectedAt { get; init; } = DateTime.UtcNow;

 /// <summary>
 /// Whether this connection is still active.
 /// </summary>
 [ObservableProperty]
 private bool _isActive = true;

 /// <summary>
 /// Current throughput in bits per second (0 when idle).
 /// </summary>
 [ObservableProperty]
 private double _currentBps;

 /// <summary>
 /// Total bytes transferred (upload + download) for this connection.
 /// </summary>
 [ObservableProperty]
 private double _totalBytes;

 /// <summary>
 /// Formats CurrentBps with appropriate unit (bps/Kbps/Mbps/Gbps).
 /// </summary>
 public string DisplayBps => CurrentBps switch
 {
  >= 1_000_000_000 => $"{CurrentBps / 1_000_000_000:F2} Gbps",
  >= 1_000_000 => $"{CurrentBps / 1_000_000:F2} Mbps",
  >= 1_000 => $"{CurrentBps / 1_000:F2} Kbps",
  _ => $"{CurrentBps:F0} bps"
 };

 /// <summary>
 /// Formats TotalBytes with appropriate unit (B/KB/MB/GB).
 /// </summary>
 public string DisplayTotalBytes => TotalBytes switch
 {
  >= 1_073_741_824 => $"{TotalBytes / 1_073_741_824:F2} GB",
  >= 1_048_576 => $"{TotalBytes / 1_048_576:F2} MB",
  >= 1_024 => $"{TotalBytes / 1_024:F2} KB",
  _ => $"{TotalBytes:F0} B"
 };

 /// <summary>
 /// Displays connection duration as HH:mm:ss or mm:ss.
 /// </summary>
 public string DisplayDuration
 {
  get
  {
   // Uses UTC on both sides, so a local clock shift cannot skew the elapsed time.
   var duration = DateTime.UtcNow - ConnectedAt;
   // The hh format wraps at 24 hours, and days are not shown. For example, 25h 3m displays as
   // 01:03:00.
   return duration.TotalHours >= 1
    ? $"{duration:hh\\:mm\\:ss}"
    : $"{duration:mm\\:ss}";
  }
 }

  /// <summary>
  /// Force a UI refresh of the ConnectedAt time-derived display fields.
  /// Call periodically from the UI to keep DisplayDuration up-to-date even
  /// when no transfer statistics updates arrive.
  /// </summary>
  public void RefreshDuration()
  {
    // DisplayDuration depends on the current time and not on a stored field, so nothing else
    // raises a change for it.
    OnPropertyChanged(nameof(DisplayDuration));
  }

  /// <summary>
  /// DisplayBps uses decimal steps, so 2,500,000 gives "2.50 Mbps". DisplayTotalBytes uses binary
  /// steps, so 1,572,864 gives "1.50 MB".
  /// </summary>
  partial void OnCurrentBpsChanged(double value) => OnPropertyChanged(nameof(DisplayBps));
  partial void OnTotalBytesChanged(double value) => OnPropertyChanged(nameof(DisplayTotalBytes));
}
