/*
 * Loads the saved settings into the view-model's backing fields on construction, clamping or
 * defaulting values that are out of range. It hooks property changes to a debounced save that
 * reloads and rewrites the settings file. It also builds the throughput plot axes, wires chat and
 * theme events, and decides whether the chat server and test server should start, with the test
 * server's start deferred to RunPendingAutoStart. The shaping helpers turn the selected rate unit
 * into bits per second for reports and for the certification threshold note. Two cancellable
 * commands probe the network to choose a packet size and a UDP pacing interval, and two folder
 * commands pick and open the report directory.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using SpeedTest.Models;
using SpeedTest.Network;
using SpeedTest.Reporting;
using SpeedTest.Services;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private string _themeIcon = "⚙";
    [ObservableProperty] private string _themeTooltip = "Theme: System";
    [ObservableProperty] private string _host = "";

    /// <summary>
    /// _port is the client's target port and _serverPort the local listening port; the constructor
    /// clamps both to 1..65535, and UpdateListeningIps shows ServerPort next to each local address.
    /// </summary>
    private int _port = 7201;
    private int _serverPort = 7201;
    [ObservableProperty] private TestDirection _selectedDirection = TestDirection.Download;
    /// <summary>
    /// Mirrors _customByte as two uppercase hex digits; the constructor formats it with "X2", so a
    /// byte of 10 becomes "0A".
    /// </summary>
    [ObservableProperty] private string _customByteHex = "00";
    [ObservableProperty] private double _durationValue = 30;
    [ObservableProperty] private string _selectedDurationUnit = "Seconds";
    private int _streams = 1;
    /// <summary>
    /// The 1400 default is also the constructor's fallback when a stored size is below 68.
    /// </summary>
    private int _packetSize = 1400;
    [ObservableProperty] private string _selectedShapingUnit = "Mbit";
    [ObservableProperty] private string _shapingThresholdNote = "";
    [ObservableProperty] private string _statusText = "Ready";
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private string _certifyProgressText = "";
    [ObservableProperty] private string _serverCpuText = "--";
    [ObservableProperty] private string _serverCpuState = "Normal";
    [ObservableProperty] private string _selectedTerminationBytesUnit = "MB";
    [ObservableProperty] private string _bindAddress = "All Interfaces";
    /// <summary>
    /// UDP pacing interval in milliseconds, clamped to 0..2000 on load; the ramp-up auto-detect
    /// writes only values from 100 to 2000.
    /// </summary>
    private int _udpRampUpMs = 150;

    [ObservableProperty] private string _selectedExportFormat = "JSON";
    public string[] ExportFormats { get; } = ["JSON", "CSV"];

    /// <summary>
    /// Filled once when the view-model is created and not refreshed afterwards.
    /// </summary>
    public List<string> AvailableLocalIPs { get; } = GetAvailableIPs();

    [ObservableProperty] private bool _saveResults = true;
    /// <summary>
    /// The default is a folder under My Documents; the constructor replaces it only when the saved
    /// path is non-empty.
    /// </summary>
    [ObservableProperty] private string _saveResultsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LitmusReports");
    private string _reportDetails = "";

    [ObservableProperty] private string _listeningIpsText = "";
    [ObservableProperty] private string _progressText = "";

    [ObservableProperty] private string _latencyCardState = "Idle";
    [ObservableProperty] private string _latencyCardValue = "--";
    [ObservableProperty] private string _jitterCardState = "Idle";
    [ObservableProperty] private string _jitterCardValue = "--";
    [ObservableProperty] private string _packetLossCardState = "Idle";
    [ObservableProperty] private string _packetLossCardValue = "--";
    [ObservableProperty] private string _integrityCardState = "Idle";
    [ObservableProperty] private string _integrityCardValue = "--";
    [ObservableProperty] private string _bandwidthCardState = "Idle";
    [ObservableProperty] private string _bufferbloatCardState = "Idle";
    [ObservableProperty] private string _bufferbloatCardValue = "--";
    [ObservableProperty] private string _retransCardState = "Idle";
    [ObservableProperty] private string _retransCardValue = "--";
    [ObservableProperty] private string _tcpTestStatus = "";
    [ObservableProperty] private string _udpTestStatus = "";
    [ObservableProperty] private string _singleProtocolStatus = "";

    /// <summary>
    /// Metric thresholds start at these defaults, and the constructor replaces them with saved
    /// values floored at 0.
    /// </summary>
    private double _latencyThresholdMs = 100.0;
    private double _jitterThresholdMs = 10.0;
    /// <summary>
    /// Built from a default AppSettings so it has a value before the constructor replaces it with
    /// the loaded settings.
    /// </summary>
    private CertThresholds _certThresholds = CertThresholds.FromSettings(new AppSettings());

    /// <summary>
    /// Each small metric chart gets its own series colour from CreateMetricPlot.
    /// </summary>
    public OxyPlot.PlotModel LatencyPlot { get; } = CreateMetricPlot(OxyColor.FromRgb(66, 133, 244));
    public OxyPlot.PlotModel JitterPlot { get; } = CreateMetricPlot(OxyColor.FromRgb(156, 39, 176));
    public OxyPlot.PlotModel BufferbloatPlot { get; } = CreateMetricPlot(OxyColor.FromRgb(245, 124, 0));
    private double _lastMetricElapsed = -1;

    private readonly List<OxyPlot.Series.DataPointSeries> _allSeries = [];
    private readonly SlotAccumulator _mainSlot = new();
    private readonly SlotAccumulator _uploadSlot = new();
    private readonly ReadoutSmoother _downloadReadout = new();
    private readonly ReadoutSmoother _uploadReadout = new();
    private double _gaugeMaxValue = 1000.0;
    private ChartStyle _selectedChartStyle = ChartStyle.Line;

    public ObservableCollection<LogMessage> LogMessages { get; } = [];
    public ObservableCollection<ResultLine> ResultLines { get; } = [];
    public ObservableCollection<ServerConnection> ServerConnections { get; } = [];

    /// <summary>
    /// Created along with the view-model and started at the end of the constructor, after its
    /// server mode and port have been set.
    /// </summary>
    public ChatViewModel Chat { get; } = new();

    public MainViewModel()
    {
        // Every field below is read from this single snapshot; fields are assigned directly, so
        // none of these assignments raises PropertyChanged or schedules a save.
        var settings = AppSettings.Load();

        _isServerMode = settings.IsServerMode;
        _host = settings.Host;
        // Out-of-range ports are pulled into 1..65535, so 0 becomes 1 and 70000 becomes 65535.
        _port = Math.Clamp(settings.Port, 1, 65535);
        _serverPort = Math.Clamp(settings.ServerPort, 1, 65535);
        _selectedProtocol = settings.SelectedProtocol;
        _selectedDirection = settings.SelectedDirection;
        _selectedPattern = settings.SelectedPattern;
        _customByte = settings.CustomByte;
        _customByteHex = _customByte.ToString("X2");
        // A saved duration of 0 or less becomes 1.
        _durationValue = Math.Max(1, settings.DurationValue);
        _selectedDurationUnit = settings.SelectedDurationUnit;
        // Zero or negative stream counts fall back to a single stream.
        _streams = settings.Streams > 0 ? settings.Streams : 1;
        // Below 68 falls back to 1400 rather than clamping up, so 50 becomes 1400, 70000 becomes
        // 65535, and 9000 stays 9000.
        _packetSize = settings.PacketSize >= 68 ? Math.Clamp(settings.PacketSize, 68, 65535) : 1400;
        _dontFragment = settings.DontFragment;
        _shapingValue = settings.ShapingValue;
        _uploadShapingValue = settings.UploadShapingValue;
        _selectedShapingUnit = string.IsNullOrEmpty(settings.SelectedShapingUnit) ? "Mbit" : settings.SelectedShapingUnit;
        _saveResults = settings.SaveResults;
        if (!string.IsNullOrEmpty(settings.SaveResultsPath))
        {
            _saveResultsPath = settings.SaveResultsPath;
        }
        // A null value is treated as empty before sanitizing.
        _reportDetails = PdfReportGenerator.SanitizeReportDetails(settings.ReportDetails ?? "");
        // Negative saved thresholds are floored at 0.
        _latencyThresholdMs = Math.Max(0, settings.LatencyThresholdMs);
        _jitterThresholdMs = Math.Max(0, settings.JitterThresholdMs);
        _packetLossThreshold = Math.Max(0, settings.PacketLossThreshold);
        _integrityThreshold = Math.Max(0, settings.IntegrityThreshold);
        _certThresholds = CertThresholds.FromSettings(settings);
        // Both updates read the thresholds and shaping values assigned above, so they must follow
        // them; they run before the persist handler is attached, so the properties they set do not
        // trigger a save.
        UpdateMetricThresholdLines();
        UpdateShapingThresholdNote();
        _selectedChartStyle = settings.ChartStyle;
        _advancedExpanded = settings.AdvancedExpanded;
        _omitSeconds = settings.OmitSeconds;
        _dscpValue = settings.DscpValue;
        _socketBufferSizeKB = settings.SocketBufferSizeKB;
        _selectedTerminationMode = (TerminationMode)settings.SelectedTerminationMode;
        _terminationBytesValue = settings.TerminationBytesValue;
        _selectedTerminationBytesUnit = string.IsNullOrEmpty(settings.TerminationBytesUnit) ? "MB" : settings.TerminationBytesUnit;
        _terminationPackets = settings.TerminationPackets;
        _bindAddress = string.IsNullOrEmpty(settings.BindAddress) ? "All Interfaces" : settings.BindAddress;
        // Saved pacing is kept in 0..2000 ms, so 5000 becomes 2000.
        _udpRampUpMs = Math.Clamp(settings.UdpRampUpMs, 0, 2000);
        _autoExportResults = settings.AutoExportResults;
        _selectedExportFormat = string.IsNullOrEmpty(settings.SelectedExportFormat) ? "JSON" : settings.SelectedExportFormat;
        _logResults = settings.LogResults;
        _logActivity = settings.LogActivity;
        _logChat = settings.LogChat;
        _autoStartServer = settings.AutoStartServer;

        // Forward AppSettings.SettingsError events to the activity log,
        // marshalled to the UI thread when raised from another thread.
        _settingsErrorHandler = msg =>
        {
            // With no running Application or dispatcher, the message is dropped.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            // Calls on the UI thread log at once; calls from other threads are queued without
            // blocking the caller.
            if (dispatcher.CheckAccess())
                AddLog(msg, "Warning");
            else
                dispatcher.BeginInvoke(() => AddLog(msg, "Warning"));
        };
        // Subscribing first and draining second means errors raised from here on arrive through
        // the event, and earlier ones come from the pending queue.
        AppSettings.SettingsError += _settingsErrorHandler;

        // Drain errors queued before we subscribed.
        foreach (var pending in AppSettings.DrainPendingErrors())
            _settingsErrorHandler(pending);

        // Main throughput chart; its axes are kept in fields so other code can adjust them after
        // construction.
        PlotModel = new OxyPlot.PlotModel
        {
            Padding = new OxyPlot.OxyThickness(8, 8, 16, 8),
            PlotAreaBorderThickness = new OxyPlot.OxyThickness(1),
            PlotAreaBorderColor = OxyColor.FromRgb(200, 200, 200),
        };
        // Time axis starting at 0 seconds, with 2% padding on each side so points are not drawn
        // against the border.
        _xAxis = new()
        {
            Position = OxyPlot.Axes.AxisPosition.Bottom,
            Title = "Time (s)",
            Minimum = 0,
            MinimumPadding = 0.02,
            MaximumPadding = 0.02,
            TitleFontSize = 11,
            FontSize = 10,
            TickStyle = OxyPlot.Axes.TickStyle.Outside,
            MajorGridlineStyle = OxyPlot.LineStyle.Solid,
            MajorGridlineColor = OxyColor.FromRgb(230, 230, 230),
            MinorGridlineStyle = OxyPlot.LineStyle.Dot,
            MinorGridlineColor = OxyColor.FromRgb(245, 245, 245),
        };
        PlotModel.Axes.Add(_xAxis);
        // Throughput axis in Mbps starting at 0; "0.#" prints one decimal at most, so 12.34 shows
        // as 12.3.
        _yAxis = new()
        {
            Position = OxyPlot.Axes.AxisPosition.Left,
            Title = "Mbps",
            Minimum = 0,
            TitleFontSize = 11,
            FontSize = 10,
            TickStyle = OxyPlot.Axes.TickStyle.Outside,
            MajorGridlineStyle = OxyPlot.LineStyle.Solid,
            MajorGridlineColor = OxyColor.FromRgb(230, 230, 230),
            StringFormat = "0.#",
        };
        PlotModel.Axes.Add(_yAxis);
        // Persist changes to the saved properties (debounced).
        PropertyChanged += (_, e) =>
        {
            // Only names listed in PersistedProperties schedule a save, so transient display
            // properties such as StatusText do not write the settings file.
            if (e.PropertyName != null && PersistedProperties.Contains(e.PropertyName))
                RequestSaveSettings();
        };
        // Double-clicking a chat peer copies its address and port into the client target and
        // switches to client mode, all through the properties so change notifications fire.
        Chat.OnPeerDoubleClicked += (ip, port) =>
        {
            Host = ip;
            Port = port;
            IsServerMode = false;
        };
        Chat.OnSettingsReset += ReloadAllSettings;
        Chat.OnPortChanged += (newPort) =>
        {
            // Chat rebound to a different port; mirror it into ServerPort.
            ServerPort = newPort;
        };
        // Auto-start forces server mode whatever mode was saved.
        if (_autoStartServer)
        {
            _isServerMode = true;
        }
        // Propagate the server-mode setting (with the auto-start override applied) to the
        // chat embedded server before it starts, so it listens in its preferred mode.
        var serverEnabled = _isServerMode
            ? (settings.WasServerRunning || _autoStartServer)
            : _autoStartServer;
        // Server mode and port must be set before Start so the chat listener binds as requested.
        Chat.SetServerMode(serverEnabled, _serverPort);
        Chat.Start();

        // Track unread chat messages
        Chat.Messages.CollectionChanged += (_, e) =>
        {
            // Only added messages count, and only while a tab other than index 2 is selected;
            // e.NewItems can be null, which counts as 0.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add
                && SelectedTabIndex != 2)
            {
                UnreadChatCount += e.NewItems?.Count ?? 0;
            }
        };

        // Initial theme properties and listener
        RefreshThemeProperties();
        // The current theme is applied once here, and later theme changes arrive through
        // OnThemeChanged.
        ApplyOxyPlotTheme(ThemeService.Instance.IsDarkTheme);
        ThemeService.Instance.ThemeChanged += OnThemeChanged;

        // Apply persisted chart style.
        switch (_selectedChartStyle)
        {
            case ChartStyle.Gauge:
                SetupGaugeMode();
                break;
        }
        // Server mode opens tab 1 and client mode tab 0; the field is set directly, so this is not
        // treated as a user tab change.
        _selectedTabIndex = _isServerMode ? 1 : 0;

        // Show the current bind IPs at startup.  When the server is about
        // to auto-start, the start itself is deferred to RunPendingAutoStart.
        if (_isServerMode)
        {
            UpdateListeningIps();
            // The start is only flagged here; RunPendingAutoStart carries it out later.
            if (settings.WasServerRunning || _autoStartServer)
                _autoStartPending = true;
        }
        else if (_autoStartServer)
        {
            UpdateListeningIps();
            _autoStartPending = true;
        }
    }

    /// <summary>
    /// Runs the server auto-start that the constructor deferred.
    /// </summary>
    public void RunPendingAutoStart()
    {
        // One-shot: the flag is cleared before the command runs, so a second call does nothing.
        if (!_autoStartPending) return;
        _autoStartPending = false;
        StartServerCommand.Execute(null);
    }

    private void UpdateListeningIps()
    {
        var ips = NetworkHelper.GetAllLocalIpAddresses();
        ListeningIpsText = "Listening on:\n" +
            string.Join("\n", ips.Select(ip => $"{ip}:{ServerPort}"));
    }

    public void SaveOnClose()
    {
        // On window close, stop any pending debounce timer and flush
        // immediately so pending changes are persisted before the app exits.
        _saveDebounceTimer?.Stop();
        SaveSettings();
    }

    private void RequestSaveSettings()
    {
        // Debounce: restart a 500ms timer on each PropertyChanged.
        // SaveSettings only fires after 500ms of quiet.
        if (_saveDebounceTimer == null)
        {
            // Created lazily on first use and bound to the application dispatcher at Background
            // priority, so Tick runs on the UI thread; this requires Application.Current to exist.
            _saveDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, System.Windows.Application.Current.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(500),
            };
            _saveDebounceTimer.Tick += (_, _) =>
            {
                // Stopping inside Tick makes each debounce fire once instead of repeating every
                // 500 ms.
                _saveDebounceTimer.Stop();
                SaveSettings();
            };
        }

        // Restart the timer so bursts of property changes
        // are coalesced into a single save.
        _saveDebounceTimer.Stop();
        _saveDebounceTimer.Start();
    }

    /// <summary>
    /// The settings are rebuilt from the file and the current property values, then written back
    /// with one Save call.
    /// </summary>
    private void SaveSettings()
    {
        // Re-load the existing file first so any settings that are
        // stored there but not exposed on this view-model are preserved.
        var s = AppSettings.Load();
        s.IsServerMode = IsServerMode;
        s.Host = Host;
        s.Port = Port;
        s.ServerPort = ServerPort;
        s.SelectedProtocol = SelectedProtocol;
        s.SelectedDirection = SelectedDirection;
        s.SelectedPattern = SelectedPattern;
        s.CustomByte = CustomByte;
        s.DurationValue = DurationValue;
        s.SelectedDurationUnit = SelectedDurationUnit;
        s.Streams = Streams;
        s.PacketSize = PacketSize;
        s.DontFragment = DontFragment;
        s.ShapingValue = ShapingValue;
        s.UploadShapingValue = UploadShapingValue;
        s.SelectedShapingUnit = SelectedShapingUnit;
        s.SaveResults = SaveResults;
        s.SaveResultsPath = SaveResultsPath;
        s.ReportDetails = ReportDetails;
        // Stores whether the server is running now, which the constructor reads as
        // WasServerRunning on the next launch to decide on auto-start.
        s.WasServerRunning = IsServerRunning;
        s.ChartStyle = SelectedChartStyle;
        s.AdvancedExpanded = AdvancedExpanded;
        s.OmitSeconds = OmitSeconds;
        s.DscpValue = DscpValue;
        s.SocketBufferSizeKB = SocketBufferSizeKB;
        s.SelectedTerminationMode = (int)SelectedTerminationMode;
        s.TerminationBytesValue = TerminationBytesValue;
        s.TerminationBytesUnit = SelectedTerminationBytesUnit;
        s.TerminationPackets = TerminationPackets;
        s.BindAddress = BindAddress;
        s.UdpRampUpMs = UdpRampUpMs;
        s.AutoExportResults = AutoExportResults;
        s.SelectedExportFormat = SelectedExportFormat;
        s.LogResults = LogResults;
        s.LogActivity = LogActivity;
        s.LogChat = LogChat;
        s.AutoStartServer = AutoStartServer;
        s.Save();
    }

    /// <summary>
    /// Returns the download shaping limit in bits per second, or 0 when shaping is off; for
    /// example, 2.5 in Mbit gives 2,500,000. Unknown units are treated as Mbit, and the cast drops
    /// any fractional bit.
    /// </summary>
    private long GetShapingBps()
    {
        if (ShapingValue <= 0) return 0L;
        // Shaping uses DECIMAL units (1 Mbit = 1 000 000 bits) because networking
        // gear (switches, WAN emulators, pipes) is specified in decimal.
        return SelectedShapingUnit switch
        {
            "Kbit" => (long)(ShapingValue * 1e3),
            "Mbit" => (long)(ShapingValue * 1e6),
            "Gbit" => (long)(ShapingValue * 1e9),
            "Tbit" => (long)(ShapingValue * 1e12),
            _ => (long)(ShapingValue * 1e6),
        };
    }

    /// <summary>
    /// Uses the same unit selection as the download limit; 0 means no separate upload limit, and
    /// the callers then fall back to the download limit.
    /// </summary>
    private long GetUploadShapingBps()
    {
        if (UploadShapingValue <= 0) return 0L;
        return SelectedShapingUnit switch
        {
            "Kbit" => (long)(UploadShapingValue * 1e3),
            "Mbit" => (long)(UploadShapingValue * 1e6),
            "Gbit" => (long)(UploadShapingValue * 1e9),
            "Tbit" => (long)(UploadShapingValue * 1e12),
            _ => (long)(UploadShapingValue * 1e6),
        };
    }

    /// <summary>
    /// Shaping automatically lowers the certification min-throughput threshold
    /// when the limit would make a pass mathematically impossible.  The
    /// stored threshold values are never modified — the setting in the
    /// Settings dialog always persists as the user set it, so removing conflicting
    /// shaping immediately restores the original threshold.
    /// </summary>
    private void UpdateShapingThresholdNote()
    {
        var limitMbps = GetShapingBps() / 1e6;
        // With no separate upload limit, the upload side is judged against the download limit.
        var limitUpMbps = (GetUploadShapingBps() > 0 ? GetUploadShapingBps() : GetShapingBps()) / 1e6;
        double headroom = CertificationVerdict.ShapingHeadroom;

        // "↓ 16.2 Mbps" — the threshold that would be lowered if the given
        // limit is active, or null if that direction has no limit / the
        // threshold stands even under shaping.
        string? ThroughputShapingNote(string arrow, double limit, double thresholdMbps)
        {
            // A direction with no limit never lowers its threshold. If the headroom were 0.9, a 20
            // Mbps limit gives a sustainable 18 Mbps, so a 25 Mbps threshold produces "↓ 18 Mbps"
            // and a 15 Mbps threshold produces nothing.
            if (limit <= 0) return null;
            var sustainable = limit * headroom;
            if (thresholdMbps <= sustainable) return null;
            return $"{arrow} {sustainable:0.#} Mbps";
        }

        var notes = new List<string>();
        // The threshold evaluated by the cert verdict depends on which half
        // of the data is actually measured.  Analyze both; the message names
        // the limit it relaxed.
        if (SelectedDirection != TestDirection.Upload)
        {
            var n = ThroughputShapingNote("↓", limitMbps, _certThresholds.ThroughputFailMbps);
            if (n != null) notes.Add(n);
        }
        // The upload side is checked against EffectiveThroughputUpFailMbps for every direction
        // except Download.
        if (SelectedDirection != TestDirection.Download)
        {
            var n = ThroughputShapingNote("↑", limitUpMbps,
                _certThresholds.EffectiveThroughputUpFailMbps);
            if (n != null) notes.Add(n);
        }

        if (notes.Count > 0)
        {
            // When both directions are lowered, the notes are joined with "; ", for example "↓ 18
            // Mbps; ↑ 9 Mbps".
            ShapingThresholdNote = "⚠ Certification min-throughput lowered to " +
                                   string.Join("; ", notes) +
                                   ". Your Min Throughput setting is unchanged.";
            ShowShapingThresholdNote = true;
            return;
        }

        ShowShapingThresholdNote = false;
    }

    /// <summary>Human-readable shaping limit for the report header ("Unlimited" if disabled).</summary>
    private static string FormatShapingBps(long bps)
    {
        // G4 keeps four significant digits, so 2,500,000 gives "2.5 Mbit/s" and 1,234,567,890
        // gives "1.235 Gbit/s"; values under 1 Mbit are shown in Kbit/s.
        if (bps <= 0) return "Unlimited";
        if (bps >= 1_000_000_000_000L) return $"{bps / 1e12:G4} Tbit/s";
        if (bps >= 1_000_000_000L)     return $"{bps / 1e9:G4} Gbit/s";
        if (bps >= 1_000_000L)         return $"{bps / 1e6:G4} Mbit/s";
        return $"{bps / 1e3:G4} Kbit/s";
    }

    /// <summary>Human-readable shaping limit for the report header ("Unlimited" if disabled),
    ///          accounting for split ↓/↑ Mbps.</summary>
    private string FormatShapingSummary()
    {
        // With down 10 Mbit and no upload limit, both sides are equal and the result is "10
        // Mbit/s". With down 10 and up 2, it is "↓ 10 Mbit/s / ↑ 2 Mbit/s". With down off and up
        // 5, it is "↓ Unlimited / ↑ 5 Mbit/s".
        var downBps = GetShapingBps();
        var upBps = GetUploadShapingBps();
        var effectiveUpBps = upBps > 0 ? upBps : downBps;
        if (downBps != effectiveUpBps)
        {
            return "↓ " + FormatShapingBps(downBps) + " / ↑ " + FormatShapingBps(effectiveUpBps);
        }
        return FormatShapingBps(downBps);
    }

    /// <summary>
    /// Concurrent executions are allowed so the same command can be invoked again while it runs,
    /// and that second call acts as the stop button.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task AutoDetectMtu()
    {
        if (IsAutoDetectingMtu)
        {
            // A second invocation only signals cancellation; the running call sees it at its next
            // loop check and does the cleanup.
            _mtuCts?.Cancel();
            return;
        }

        IsAutoDetectingMtu = true;
        _mtuCts = new CancellationTokenSource();
        var ct = _mtuCts.Token;
        StatusText = "Detecting path MTU...";

        // Added back to the largest ICMP payload to report the path MTU, so a 1472-byte payload
        // reports 1500.
        const int PingOverhead = 28; // 20 IP + 8 ICMP

        try
        {
            // Host is read on the UI thread before the work moves to a pool thread.
            var host = Host;
            var detectedMtu = await Task.Run(() =>
            {
                using var pinger = new Ping();
                var options = new PingOptions { DontFragment = true };

                // First verify the host is reachable
                var initial = pinger.Send(host, 2000, new byte[32], options);
                if (initial.Status != IPStatus.Success)
                    throw new InvalidOperationException($"Host unreachable: {initial.Status}");

                // Binary search for largest successful payload
                int low = 0, high = 65507;
                while (low <= high)
                {
                    // Cancellation is checked once per probe, so a stop request waits for at most
                    // one 1-second ping.
                    ct.ThrowIfCancellationRequested();
                    var mid = (low + high) / 2;
                    try
                    {
                        var reply = pinger.Send(host, 1000, new byte[mid], options);
                        if (reply.Status == IPStatus.Success)
                            low = mid + 1;
                        else
                            high = mid - 1;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch
                    {
                        high = mid - 1;
                    }
                }

                // high is now the largest payload that got through.
                return high;
            }, ct);

            // The clamp keeps PacketSize valid; a result of -1, when every probe failed, becomes
            // 68.
            PacketSize = Math.Clamp(detectedMtu, 68, 65535);
            AddLog($"MTU auto-detect: path MTU ~{detectedMtu + PingOverhead} bytes, packet size set to {PacketSize}", "");
            StatusText = $"MTU detected: packet size set to {PacketSize}";
        }
        catch (OperationCanceledException)
        {
            AddLog("MTU auto-detect cancelled", "");
            StatusText = "MTU auto-detect cancelled";
        }
        catch (Exception ex)
        {
            AddLog($"MTU auto-detect failed: {ex.Message}", "");
            StatusText = "MTU auto-detect failed: " + ex.Message;
        }
        finally
        {
            // Clearing the field and disposing it in one step means a later stop request finds
            // null and does nothing.
            Interlocked.Exchange(ref _mtuCts, null)?.Dispose();
            IsAutoDetectingMtu = false;
        }
    }

    /// <summary>
    /// Iteratively probe the server with UDP receiver-only tests at increasing
    /// pacing intervals (100 → 2000 ms), picking the smallest value that yields
    /// zero packet loss.  UdpRampUpMs is set to that value, or to 2000 ms when
    /// every probe lost packets.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task AutoDetectRampUp()
    {
        // Stop button: cancel the running probe; otherwise start a fresh run
        if (IsAutoDetectingRampUp)
        {
            _rampUpCts?.Cancel();
            return;
        }
        // Probing only starts when no test, certification or MTU detection is running, so probes
        // never share the link with other traffic from this app.
        if (IsRunning || IsCertifying || IsAutoDetectingMtu)
        {
            AddLog("Cannot auto-detect ramp-up: a test or detection is already running", "");
            return;
        }

        IsAutoDetectingRampUp = true;
        ShowSaveReportLink = false;
        ShowOpenReportLink = false;
        _rampUpCts = new CancellationTokenSource();
        var ct = _rampUpCts.Token;
        var probeNumber = 0;

        ProgressPercent = 0;
        ProgressBarWidth = 0;
        ProgressText = "Ramp-up auto-detect: starting...";
        StatusText = "Ramp-up auto-detect: starting...";

        try
        {
            // Ramp-up auto-detect uses the same stream count as the overall
            // test configuration so the pacing value correlates with the
            // load the actual run produces.
            var probeStreamCount = Math.Clamp(Streams, 1, 8);
            AddLog($"Ramp-up auto-detect: starting probe tests ({(probeStreamCount > 1 ? $"{probeStreamCount} streams" : "1 stream")})...", "");

            // Runs one probe at the given pacing interval and returns the
            // receiver's packet loss in percent.
            async Task<double> RunProbe(int rampUpMs)
            {
                probeNumber++;
                // Progress maps the interval onto 0..2000 ms, so a 500 ms probe shows 25%. Steps
                // from 100 to 2000 in 20 ms give (2000-100)/20+1 = 96 probes, which is the total
                // shown.
                ProgressPercent = rampUpMs / 2000.0 * 100.0;
                ProgressBarWidth = ProgressBarMaxWidth * ProgressPercent / 100.0;
                ProgressText = $"Ramp-up probe {probeNumber}/96: {rampUpMs}ms";
                StatusText = ProgressText;

                // Each probe is a 5-second UDP download; settings not listed here, such as shaping
                // and termination, keep TestConfig defaults.
                var cfg = new TestConfig
                {
                    Host = Host,
                    Port = Port,
                    Protocol = TestProtocol.UDP,
                    Direction = TestDirection.Download,
                    Duration = TimeSpan.FromSeconds(5),
                    Streams = probeStreamCount,
                    DataPattern = SelectedPattern,
                    CustomByte = CustomByte,
                    PacketSize = Math.Clamp(PacketSize, 68, 65535),
                    DontFragment = DontFragment,
                    UdpRampUpMs = rampUpMs,
                };

                // A fresh client is used for every probe so no state carries over between
                // intervals.
                var udpClient = new UdpTestClient();
                var testResult = await udpClient.RunAsync(cfg, ct);
                // RunAsync returns normally when cancelled; its half-measured loss must not land.
                ct.ThrowIfCancellationRequested();
                return testResult.PacketLossPercent;
            }

            // Stops at the first interval with zero loss, so shorter intervals win; in the worst
            // case all 96 probes run, about 8 minutes of test time.
            for (var rampUp = 100; rampUp <= 2000; rampUp += 20)
            {
                ct.ThrowIfCancellationRequested();

                var lost = await RunProbe(rampUp);
                // Only exactly zero loss is accepted; any loss at all moves on to the next
                // interval.
                if (lost == 0)
                {
                    UdpRampUpMs = rampUp;
                    AddLog($"Ramp-up auto-detect: {rampUp}ms has zero loss", "");
                    ProgressPercent = 100;
                    ProgressBarWidth = ProgressBarMaxWidth;
                    ProgressText = $"Ramp-up: {rampUp}ms (zero loss)";
                    StatusText = $"Ramp-up: {rampUp}ms (zero loss)";
                    return;
                }
            }

            // Reached only when all 96 probes lost packets.
            UdpRampUpMs = 2000;
            AddLog("Ramp-up auto-detect: even 2000ms has loss — network may have persistent packet loss unrelated to ramp-up. Set to 2000ms.", "");
            ProgressPercent = 100;
            ProgressBarWidth = ProgressBarMaxWidth;
            ProgressText = $"Ramp-up: 2000ms (persistent loss)";
            StatusText = $"Ramp-up: 2000ms (persistent loss)";
        }
        catch (OperationCanceledException)
        {
            AddLog("Ramp-up auto-detect cancelled", "");
            // Reset every progress affordance so nothing lingers after the run.
            ProgressPercent = 0;
            ProgressBarWidth = 0;
            ProgressText = "";
            StatusText = "";
        }
        catch (Exception ex)
        {
            AddLog($"Ramp-up auto-detect failed: {ex.Message}", "");
            ProgressPercent = 0;
            ProgressBarWidth = 0;
            ProgressText = "Ramp-up detection failed";
            StatusText = "";
        }
        finally
        {
            Interlocked.Exchange(ref _rampUpCts, null)?.Dispose();
            IsAutoDetectingRampUp = false;
        }
    }

    /// <summary>
    /// Copies the listed fields into a new config with the given protocol; any TestConfig property
    /// not listed here takes its default in the clone.
    /// </summary>
    private static TestConfig CloneWithProtocol(TestConfig c, TestProtocol proto)
    {
        return new TestConfig
        {
            Protocol = proto,
            Direction = c.Direction,
            Port = c.Port,
            Duration = c.Duration,
            DataPattern = c.DataPattern,
            CustomByte = c.CustomByte,
            Host = c.Host,
            Streams = c.Streams,
            PacketSize = c.PacketSize,
            DontFragment = c.DontFragment,
            BandwidthLimitBps = c.BandwidthLimitBps,
            BandwidthLimitUpBps = c.BandwidthLimitUpBps,
            OmitSeconds = c.OmitSeconds,
            DscpValue = c.DscpValue,
            SocketBufferSizeKB = c.SocketBufferSizeKB,
            TerminationMode = c.TerminationMode,
            TerminationBytes = c.TerminationBytes,
            TerminationPackets = c.TerminationPackets,
            BindAddress = c.BindAddress,
            UdpRampUpMs = c.UdpRampUpMs,
        };
    }

    [RelayCommand]
    private void BrowseSaveFolder()
    {
        // The dialog starts in the current report folder if it exists, otherwise in the
        // application directory.
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select folder for PDF reports",
            InitialDirectory = Directory.Exists(SaveResultsPath)
                ? SaveResultsPath
                : AppDomain.CurrentDomain.BaseDirectory,
        };
        // ShowDialog returns a nullable bool, so only an explicit confirm changes the path.
        if (dlg.ShowDialog() == true)
        {
            SaveResultsPath = dlg.FolderName;
            AddLog($"Report folder set to: {dlg.FolderName}", "");
        }
    }

    [RelayCommand]
    private void OpenSaveFolder()
    {
        var path = SaveResultsPath;
        // The path is validated before any directory is created or Explorer is launched.
        if (!IsValidLocalPath(path))
        {
            AddLog("Invalid save path — must be a rooted local path without '..' segments", "");
            return;
        }
        try
        {
            if (!Directory.Exists(path))
            {
                // Creating a missing folder lets Explorer open it rather than fail on a path that
                // does not exist yet.
                Directory.CreateDirectory(path);
            }
            Process.Start("explorer.exe", path);
        }
        catch (Exception ex) { AddLog($"Failed to open save folder: {ex.Message}", ""); }
    }

    /// <summary>
    /// Returns false for empty or blank input, relative paths such as "reports", UNC paths starting
    /// with two backslashes, and any path containing "..", which also rejects folder names such as
    /// "v1..2".
    /// </summary>
    private static bool IsValidLocalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Require an absolute path (rejects relative paths that could escape via ..)
        if (!Path.IsPathRooted(path)) return false;
        // Reject UNC paths (\\server\share)
        if (path.StartsWith(@"\\")) return false;
        // Reject paths containing traversal segments
        if (path.Contains("..")) return false;
        return true;
    }
}
