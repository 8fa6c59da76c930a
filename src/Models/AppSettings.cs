using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SpeedTest.Models
{
    /// <summary>
    /// Serialized as a whole to a per-user JSON file. Properties missing from the file keep the
    /// initializer values below, so a new property needs a sensible default.
    /// </summary>
    public class AppSettings
    {
        // Client connection settings
        public string Host { get; set; } = "";
        public int Port { get; set; } = 7201;
        public bool IsServerMode { get; set; } = false;

        // Server settings
        public int ServerPort { get; set; } = 7201;

        // Test configuration
        public TestProtocol SelectedProtocol { get; set; }
        public TestDirection SelectedDirection { get; set; } = TestDirection.Download;
        public DataPattern SelectedPattern { get; set; }
        public double DurationValue { get; set; } = 30;
        public string SelectedDurationUnit { get; set; } = "Seconds";
        public int Streams { get; set; } = 1;
        public int PacketSize { get; set; } = 1400;
        public byte CustomByte { get; set; } = 0x00;
        public int OmitSeconds { get; set; } = 2;

        // Server state
        public bool WasServerRunning { get; set; } = false;

        // Integrity thresholds
        public int IntegrityThreshold { get; set; }
        public int IntegrityWarn { get; set; }

        // Color threshold settings
        public double LatencyThresholdMs { get; set; } = 100;
        public double LatencyWarnMs { get; set; } = 50;
        public double JitterThresholdMs { get; set; } = 10;
        public double JitterWarnMs { get; set; } = 5;
        public double PacketLossThreshold { get; set; } = 0.05;
        public double PacketLossWarn { get; set; } = 0.02;
        public double BufferbloatWarnMs { get; set; } = 30;
        public double BufferbloatFailMs { get; set; } = 100;
        public double RetransWarnPercent { get; set; } = 0.5;
        public double RetransFailPercent { get; set; } = 2.0;
        public double ThroughputWarnMbps { get; set; } = 0;
        public double ThroughputFailMbps { get; set; } = 0;
        public double ThroughputUpWarnMbps { get; set; } = 0;
        public double ThroughputUpFailMbps { get; set; } = 0;

        // Port range settings
        public int PortRangeStart { get; set; }
        public int PortRangeEnd { get; set; }

        // Network settings
        public bool DontFragment { get; set; } = false;

        // Traffic shaping
        public string SelectedShapingUnit { get; set; } = "Mbit";
        public double ShapingValue { get; set; } = 0;
        public double UploadShapingValue { get; set; } = 0;

        // UI settings
        public ChartStyle ChartStyle { get; set; }
        public ThemeMode Theme { get; set; }
        public bool AdvancedExpanded { get; set; } = false;

        // QoS DSCP marking (0 disables)
        public int DscpValue { get; set; } = 0;

        // Advanced TCP settings
        public int SocketBufferSizeKB { get; set; } = 0;

        // Test termination mode
        public int SelectedTerminationMode { get; set; } = 0;
        public double TerminationBytesValue { get; set; }
        public string TerminationBytesUnit { get; set; } = "MB";
        public long TerminationPackets { get; set; } = 0;

        // Host CPU alert settings.
        public double CpuWarningThreshold { get; set; } = 90;
        public bool CpuAlertEnabled { get; set; } = true;
        public bool CpuAlertBroadcastEnabled { get; set; } = true;

        // Report details (user-editable note embedded in exports)
        public string ReportDetails { get; set; } = "";

        // Auto-export results to file after each test
        public bool AutoExportResults { get; set; } = false;

        // Auto-start server on app launch
        public bool AutoStartServer { get; set; } = false;

        // Logging toggles
        public bool LogResults { get; set; } = true;
        public bool LogActivity { get; set; } = false;
        public bool LogChat { get; set; } = false;

        // Main window geometry — last known position/size.
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public double WindowLeft { get; set; }
        public double WindowTop { get; set; }
        public bool IsMaximized { get; set; }

        // User accepted the program waiver
        public bool WaiverAccepted { get; set; } = false;

        /// <summary>
        /// Raised on the calling thread of Load or Save. When it has no subscriber, messages queue
        /// in _pendingErrors until DrainPendingErrors is called.
        /// </summary>
        public static event Action<string>? SettingsError;
        private static void ReportError(string message)
        {
            // Copied to a local so an unsubscribe between the check and the call cannot leave a
            // null invocation.
            var handler = SettingsError;
            if (handler != null)
            {
                handler(message);
                return;
            }
            // Nobody is subscribed yet: hold the message until a consumer drains it.
            lock (_pendingErrors) _pendingErrors.Add(message);
        }

        /// <summary>
        /// Returns settings-related errors recorded before anyone subscribed
        /// to <see cref="SettingsError"/>, and clears them. Lets a consumer
        /// that subscribes after startup still learn what happened.
        /// </summary>
        public static IReadOnlyList<string> DrainPendingErrors()
        {
            lock (_pendingErrors)
            {
                // Copied before clearing, so the caller gets a snapshot that later reports cannot
                // change.
                var drained = _pendingErrors.ToArray();
                _pendingErrors.Clear();
                return drained;
            }
        }

        /// <summary>
        /// Shared by Load, Save and the corrupt-file backup. The ".corrupt" copy sits next to it.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Litmus", "settings.json");

        private static readonly object _fileLock = new();
        /// <summary>
        /// These flags cap reporting at one message per process for load failures and one for save
        /// failures. Later failures are swallowed silently.
        /// </summary>
        private static bool _loadErrorReported;
        private static bool _saveErrorReported;
        private static readonly List<string> _pendingErrors = new();

        /// <summary>
        /// Returns defaults when the file is absent, empty of content, or unreadable. It never
        /// throws to the caller.
        /// </summary>
        public static AppSettings Load()
        {
            string? error = null;
            AppSettings result;
            lock (_fileLock)
            {
                try
                {
                    // A missing file is not an error: control falls through to defaults with no
                    // message.
                    if (File.Exists(SettingsPath))
                    {
                        string json = File.ReadAllText(SettingsPath);
                        // A JSON literal null deserializes to null, which is replaced by defaults
                        // rather than returned.
                        return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                    }
                }
                catch (Exception ex)
                {
                    // Surface only the first failure per process — repeated
                    // popups for the same corrupt file would be unhelpful.
                    if (!_loadErrorReported)
                    {
                        _loadErrorReported = true;
                        // The backup is attempted only on the first failure. Later failures in the
                        // same process leave any existing .corrupt copy as it is.
                        var backupNote = TryBackupCorruptFile()
                            ? " (backup saved as settings.json.corrupt)"
                            : "";
                        error = $"Settings could not be read — defaults loaded{backupNote}: {ex.Message}";
                    }
                }
                // Reached after a caught exception or when the file does not exist.
                result = new AppSettings();
            }
            // Report outside the lock: a SettingsError handler may show a modal
            // dialog, which must never be raised while holding _fileLock.
            if (error != null) ReportError(error);
            return result;
        }

        /// <summary>
        /// Overwrites any earlier backup. Failure is only reflected in the message text, never
        /// thrown.
        /// </summary>
        private static bool TryBackupCorruptFile()
        {
            try
            {
                File.Copy(SettingsPath, SettingsPath + ".corrupt", overwrite: true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rewrites the whole file each time. A failed write can leave a partial file, which the
        /// next Load treats as corrupt.
        /// </summary>
        public void Save()
        {
            string? error = null;
            lock (_fileLock)
            {
                try
                {
                    // Creates the folder on first save, since Load never creates it.
                    Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                    string json = JsonSerializer.Serialize(this, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });
                    File.WriteAllText(SettingsPath, json);
                }
                catch (Exception ex)
                {
                    if (!_saveErrorReported)
                    {
                        _saveErrorReported = true;
                        error = $"Settings could not be saved: {ex.Message}";
                    }
                }
            }
            // Raised after releasing _fileLock for the same reason as in Load.
            if (error != null) ReportError(error);
        }

        // List of unicast peer IPs (empty = discovery only)
        public List<string> UnicastPeers { get; set; } = new List<string>();

        // Results directory auto-export
        public bool SaveResults { get; set; } = true;
        public string SaveResultsPath { get; set; } = "";

        // Selected export format
        public string SelectedExportFormat { get; set; } = "JSON";

        // UDP warm-up pacing duration in ms.
        public int UdpRampUpMs { get; set; } = 150;

        // Chat identity
        public string ChatDisplayName { get; set; } = "";
        public string ChatColor { get; set; } = "#000000";

        // Optional emoji prefix chosen by the user.
        public string ChatEmoji { get; set; } = "";

        // Advanced socket & network settings
        public string BindAddress { get; set; } = "";
    }
}
