/*
 * Holds the WPF-bound state of a speed-test window: client and server settings, traffic-shaping
 * values, termination mode, live throughput and latency readings, and the OxyPlot chart and gauge
 * parts. Numeric setters clamp their input to fixed ranges. When clamping changes what the user
 * typed, NudgeBindingReadBack queues an extra change notification so the bound control shows the
 * stored value. Each shaping value is exposed both as a double and as an invariant-culture string.
 * Setting either form raises a notification for the other and refreshes the shaping threshold
 * note.
 */
using System.Buffers;
using System.Globalization;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using SpeedTest.Models;
using SpeedTest.Network;
using SpeedTest.Reporting;
using SpeedTest.Services;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private bool _disposed;
    private CancellationTokenSource? _cts;
    private CancellationTokenSource? _serverCts;
    private Task? _runningTestTask;
    private int _testRunning;
    private TestServer? _activeServer;
    private TestConfig? _currentTestConfig;
    private System.Threading.Timer? _serverHealthTimer;
    private System.Threading.Timer? _connectionDurationTimer;
    private CpuMonitorService? _cpuMonitor;
    private CpuMonitorService? _clientCpuMonitor;

    [ObservableProperty] private bool _isServerMode;
    [ObservableProperty] private bool _isServerStarting;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private TestProtocol _selectedProtocol;
    [ObservableProperty] private DataPattern _selectedPattern;
    [ObservableProperty] private byte _customByte;
    private bool _syncingCustomByteHex;
    [ObservableProperty] private bool _dontFragment;

    /// <summary>
    /// Clamps to the valid TCP/UDP port range 1..65535; for example, 70000 is stored as 65535 and 0
    /// as 1.
    /// </summary>
    public int Port
    {
        get => _port;
        set
        {
            var clamped = Math.Clamp(value, 1, 65535);
            SetProperty(ref _port, clamped);
            // If the stored port was already 65535, SetProperty raises nothing and the text box
            // would keep showing 70000, so a change notification is forced whenever the input was
            // altered.
            if (clamped != value)
            {
                NudgeBindingReadBack(nameof(Port));
            }
        }
    }

    /// <summary>
    /// Same clamping and read-back rule as Port, applied to the port the local server listens on.
    /// </summary>
    public int ServerPort
    {
        get => _serverPort;
        set
        {
            var clamped = Math.Clamp(value, 1, 65535);
            SetProperty(ref _serverPort, clamped);
            if (clamped != value)
            {
                NudgeBindingReadBack(nameof(ServerPort));
            }
        }
    }

    /// <summary>
    /// Posts the notification to the dispatcher so it fires after the current binding update has
    /// finished, which makes the control re-read the clamped value; if there is no
    /// Application.Current, nothing is raised.
    /// </summary>
    private void NudgeBindingReadBack(string propertyName)
    {
        Application.Current?.Dispatcher.BeginInvoke(new Action(() => OnPropertyChanged(propertyName)));
    }

    /// <summary>
    /// Limits the number of parallel streams to 1..8; unlike Port, there is no read-back nudge, so
    /// an out-of-range entry may stay visible in the control.
    /// </summary>
    public int Streams
    {
        get => _streams;
        set => SetProperty(ref _streams, Math.Clamp(value, 1, 8));
    }

    /// <summary>
    /// Clamps to 68..65535 bytes.
    /// </summary>
    public int PacketSize
    {
        get => _packetSize;
        set
        {
            // SetProperty returns true only when the stored value changed, so the UDP warning is
            // re-evaluated only then.
            if (SetProperty(ref _packetSize, Math.Clamp(value, 68, 65535)))
            {
                OnPropertyChanged(nameof(ShowUdpPacketSizeWarning));
            }
        }
    }

    private double _shapingValue;
    public double ShapingValue
    {
        get => _shapingValue;
        set
        {
            // On a real change the string form and the threshold note must be refreshed too, or
            // the text box and note would show stale values.
            if (SetProperty(ref _shapingValue, value))
            {
                OnPropertyChanged(nameof(ShapingDisplayValue));
                UpdateShapingThresholdNote();
            }
        }
    }

    /// <summary>
    /// Zero or a negative value shows as an empty box, so "no shaping" appears blank rather than as
    /// 0.
    /// </summary>
    public string ShapingDisplayValue
    {
        get => _shapingValue > 0
            ? _shapingValue.ToString("G", CultureInfo.InvariantCulture)
            : "";
        set
        {
            // Blank text, or any number at or below zero, resets shaping to 0; for example, "" and
            // "-5" both end as 0.
            if (string.IsNullOrWhiteSpace(value)
                || (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed <= 0))
            {
                ShapingValue = 0;
                return;
            }
            // Unparseable text such as "abc" fails both parses and leaves the current value
            // untouched.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
            {
                ShapingValue = val;
            }
        }
    }

    private double _uploadShapingValue;
    /// <summary>
    /// Upload-direction counterpart of ShapingValue, with the same notification chain.
    /// </summary>
    public double UploadShapingValue
    {
        get => _uploadShapingValue;
        set
        {
            if (SetProperty(ref _uploadShapingValue, value))
            {
                OnPropertyChanged(nameof(UploadShapingDisplayValue));
                UpdateShapingThresholdNote();
            }
        }
    }

    /// <summary>
    /// Mirrors ShapingDisplayValue for upload shaping: empty when 0, reset to 0 on blank or
    /// non-positive input, unchanged on unparseable text.
    /// </summary>
    public string UploadShapingDisplayValue
    {
        get => _uploadShapingValue > 0
            ? _uploadShapingValue.ToString("G", CultureInfo.InvariantCulture)
            : "";
        set
        {
            if (string.IsNullOrWhiteSpace(value)
                || (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed <= 0))
            {
                UploadShapingValue = 0;
                return;
            }
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
            {
                UploadShapingValue = val;
            }
        }
    }

    /// <summary>
    /// The connections panel is shown only in server mode, and only while the server is running or
    /// restarting.
    /// </summary>
    public bool ShowServerConnections => IsServerMode && (IsServerRunning || IsServerRestarting);

    /// <summary>
    /// True only when UDP is involved and packets are under 1000 bytes; for example, Both with 512
    /// shows the warning, while TCP with 512 does not.
    /// </summary>
    public bool ShowUdpPacketSizeWarning =>
        (SelectedProtocol == TestProtocol.UDP || SelectedProtocol == TestProtocol.Both) && PacketSize < 1000;

    /// <summary>
    /// Both counts as UDP-selected because it includes a UDP run.
    /// </summary>
    public bool IsUdpSelected => SelectedProtocol == TestProtocol.UDP || SelectedProtocol == TestProtocol.Both;

    [ObservableProperty] private bool _showShapingThresholdNote;

    [ObservableProperty] private bool _isAutoDetectingMtu;

    [ObservableProperty] private bool _isAutoDetectingRampUp;

    [ObservableProperty] private bool _hasResults;

    [ObservableProperty] private double _currentBps;
    [ObservableProperty] private double _currentDownloadBps;
    [ObservableProperty] private double _currentUploadBps;
    [ObservableProperty] private bool _isBidirectional;
    [ObservableProperty] private double _currentIdleLatencyMs;
    [ObservableProperty] private double _currentLatencyMs;
    [ObservableProperty] private double _currentJitterMs;
    [ObservableProperty] private bool _showJitter;
    [ObservableProperty] private bool _isServerRunning;
    [ObservableProperty] private bool _isCertifying;
    [ObservableProperty] private int _certifyTestIndex;
    [ObservableProperty] private double _serverCpuPercent;
    [ObservableProperty] private bool _advancedExpanded;
    [ObservableProperty] private bool _isCustomDscp;
    private int _omitSeconds;
    private int _dscpValue;
    private int _socketBufferSizeKB;
    [ObservableProperty] private TerminationMode _selectedTerminationMode;
    private double _terminationBytesValue;
    private long _terminationPackets;

    /// <summary>
    /// OmitSeconds is clamped to 0..60, DscpValue to 0..63 (the 6-bit DSCP field of the IP header),
    /// the buffer size, byte and packet limits to values of at least 0, and the UDP ramp-up to
    /// 0..2000.
    /// </summary>
    public int OmitSeconds { get => _omitSeconds; set => SetProperty(ref _omitSeconds, Math.Clamp(value, 0, 60)); }
    public int DscpValue { get => _dscpValue; set => SetProperty(ref _dscpValue, Math.Clamp(value, 0, 63)); }
    public int SocketBufferSizeKB { get => _socketBufferSizeKB; set => SetProperty(ref _socketBufferSizeKB, Math.Max(0, value)); }
    public double TerminationBytesValue { get => _terminationBytesValue; set => SetProperty(ref _terminationBytesValue, Math.Max(0, value)); }
    public long TerminationPackets { get => _terminationPackets; set => SetProperty(ref _terminationPackets, Math.Max(0, value)); }
    public int UdpRampUpMs { get => _udpRampUpMs; set => SetProperty(ref _udpRampUpMs, Math.Clamp(value, 0, 2000)); }

    /// <summary>
    /// These arrays are rebuilt on every read, so the bound list gets a new instance each time the
    /// binding queries it.
    /// </summary>
    public TerminationMode[] TerminationModes => Enum.GetValues<TerminationMode>();
    public string[] TerminationBytesUnits => new[] { "KB", "MB", "GB" };
    public bool IsTerminationDuration => SelectedTerminationMode == TerminationMode.Duration;
    public bool IsTerminationBytes => SelectedTerminationMode == TerminationMode.Bytes;
    public bool IsTerminationPackets => SelectedTerminationMode == TerminationMode.Packets;

    /// <summary>
    /// Index 0 is always the "All Interfaces" entry, and the machine's local addresses follow it in
    /// the order NetworkHelper returns them.
    /// </summary>
    private static List<string> GetAvailableIPs()
    {
        var ips = new List<string> { "All Interfaces" };
        ips.AddRange(NetworkHelper.GetAllLocalIpAddresses());
        return ips;
    }

    [ObservableProperty] private bool _autoExportResults;
    [ObservableProperty] private bool _logResults;
    [ObservableProperty] private bool _logActivity;
    [ObservableProperty] private bool _logChat;
    [ObservableProperty] private bool _autoStartServer;
    private bool _autoStartPending;
    private readonly Action<string> _settingsErrorHandler;
    private DispatcherTimer? _saveDebounceTimer;
    private double _testDurationSeconds;
    private CancellationTokenSource? _mtuCts;
    private CancellationTokenSource? _rampUpCts;
    [ObservableProperty] private bool _isServerRestarting;
    private int _serverRestarting;
    /// <summary>
    /// Each entry pairs a result with the config that produced it; either side may be null.
    /// </summary>
    private List<(TestResult? Result, TestConfig? Config)>? _lastTestResults;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private double _progressBarWidth;
    [ObservableProperty] private bool _showSaveReportLink;
    [ObservableProperty] private bool _showOpenReportLink;
    public string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
    public bool IsAdmin => AdminHelper.IsAdmin;
    private string? _lastReportFilePath;
    [ObservableProperty] private double _retransBarFraction;
    [ObservableProperty] private double _packetLossBarFraction;
    [ObservableProperty] private bool _showBothProtocolStatus;
    [ObservableProperty] private int _unreadResultCount;
    [ObservableProperty] private int _unreadLogCount;
    [ObservableProperty] private int _unreadChatCount;
    [ObservableProperty] private int _selectedTabIndex;
    private const double ProgressBarMaxWidth = 236;
    private List<(TestResult? Result, TestConfig? Config)>? _lastCertificationResults;
    private double _packetLossThreshold;
    private int _integrityThreshold;

    private double _liveLatSum;
    private int _liveLatCount;
    private double _liveJitSum;
    private int _liveJitCount;
    private double _liveBloatSum;
    private int _liveBloatCount;

    private DataPointSeries _currentSeries;
    private DataPointSeries _currentUploadSeries;
    private DataPointSeries _currentDownloadSeries;
    private readonly LinearAxis _yAxis;
    private LinearAxis _xAxis;
    private int _ySampleCounter;
    private int _testRunNumber;
    private const int MaxChartPoints = 3600;
    private const int MaxSeriesCount = 4;

    private PolygonAnnotation? _gaugeArcBackground;
    private PolygonAnnotation? _gaugeArcForeground;
    private TextAnnotation? _gaugeValueAnnotation;
    private TextAnnotation? _gaugeUnitAnnotation;
    private PolygonAnnotation? _gaugeNeedle;
    private EllipseAnnotation? _gaugeNeedleCenter;
    private EllipseAnnotation? _gaugeNeedleCenterHighlight;
    private List<TextAnnotation> _gaugeScaleLabels = new();
    /// <summary>
    /// Gauge geometry in plot coordinates: the arc is centred at (0, 0.25) and its band lies
    /// between radius 0.6 and 0.85.
    /// </summary>
    private const double GaugeCenterX = 0;
    private const double GaugeCenterY = 0.25;
    private const double GaugeOuterRadius = 0.85;
    private const double GaugeInnerRadius = 0.6;
    private double _gaugeCurrentValue;
    private double _gaugeTargetValue;
    private double _gaugeAnimationStartValue;
    private double _gaugeAnimationStartTime;
    private DispatcherTimer? _gaugeAnimationTimer;
    /// <summary>
    /// A 16 ms tick over a 400 ms animation gives about 25 steps to move the needle from the start
    /// value to the target value.
    /// </summary>
    private const int GaugeAnimationIntervalMs = 16;
    private const int GaugeAnimationDurationMs = 400;

    /// <summary>
    /// Text passes through PdfReportGenerator.SanitizeReportDetails before it is stored, and null
    /// is treated as an empty string.
    /// </summary>
    public string ReportDetails
    {
        get => _reportDetails;
        set
        {
            var sanitized = PdfReportGenerator.SanitizeReportDetails(value ?? "");
            SetProperty(ref _reportDetails, sanitized);
            // A null input always differs from the stored "", so it also triggers the read-back.
            // Any text the sanitizer changed is pushed back to the box so the user sees what will
            // be printed.
            if (sanitized != value)
            {
                NudgeBindingReadBack(nameof(ReportDetails));
            }
        }
    }

    public PlotModel PlotModel { get; }

    /// <summary>
    /// Only an actual style change rebuilds the chart and schedules a settings save. Re-selecting
    /// the same style does neither.
    /// </summary>
    public SpeedTest.Models.ChartStyle SelectedChartStyle
    {
        get => _selectedChartStyle;
        set { if (SetProperty(ref _selectedChartStyle, value)) { RebuildChartWithCurrentStyle(); RequestSaveSettings(); } }
    }
    public ChartStyle[] ChartStyles => Enum.GetValues<ChartStyle>();

    /// <summary>
    /// Undoes user zoom and pan on every axis.
    /// </summary>
    [RelayCommand]
    private void ResetChartView()
    {
        PlotModel.ResetAllAxes();
        // Passing false redraws the plot without recomputing series data.
        PlotModel.InvalidatePlot(false);
    }
    /// <summary>
    /// This fixed order sets the order in which the choices appear in the protocol selector.
    /// </summary>
    public TestProtocol[] Protocols => new[] { TestProtocol.TCP, TestProtocol.UDP, TestProtocol.Both };
    public TestDirection[] Directions => new[] { TestDirection.Upload, TestDirection.Download, TestDirection.Bidirectional };
    public DataPattern[] Patterns => Enum.GetValues<DataPattern>();
    public string[] DurationUnits => new[] { "Seconds", "Minutes", "Hours" };
    public string[] ShapingUnits => new[] { "Kbit", "Mbit", "Gbit", "Tbit" };
}
