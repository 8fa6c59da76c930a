/*
 * Edits the test thresholds, source-port range and logging switches held in an AppSettings object
 * through a dialog. The constructor fills a preset list and the text boxes from the settings.
 * Choosing a preset overwrites the threshold boxes, and editing a threshold box switches the list
 * back to Custom. The shared _suppressPresetReset flag stops those two handlers from triggering
 * each other while code, rather than the user, changes the boxes or the list. Every text change
 * revalidates the whole form; OK_Click validates again, copies the parsed values into the
 * settings, saves them and sets Saved before closing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace SpeedTest;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Asks the Desktop Window Manager to draw the title bar dark or light so it matches the app
    /// theme; called from OnSourceInitialized.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    /// <summary>
    /// Reads the window's style bits; used with SetWindowLong to strip the minimize and maximize
    /// buttons.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// Index passed to GetWindowLong/SetWindowLong so they address the window style rather than
    /// another window value.
    /// </summary>
    private const int GWL_STYLE = -16;
    private const int WS_MAXIMIZEBOX = 0x00010000;
    private const int WS_MINIMIZEBOX = 0x00020000;

    /// <summary>
    /// Settings instance passed in by the caller; edited in place and written only by OK_Click, so
    /// Cancel leaves it unchanged.
    /// </summary>
    private readonly Models.AppSettings _settings;
    /// <summary>
    /// True while code is setting the preset list or the boxes; it makes
    /// PresetCombo_SelectionChanged and the reset to Custom in ThresholdBox_TextChanged do nothing.
    /// Each setter turns it on, makes its changes, then turns it off.
    /// </summary>
    private bool _suppressPresetReset;
    /// <summary>
    /// Box holding the first error found by the latest ValidateInputs run, or null if there is
    /// none; OK_Click moves focus to it.
    /// </summary>
    private TextBox? _firstInvalidBox;

    /// <summary>
    /// One row of the preset table: a display name and a warn/fail pair for each metric. Integrity
    /// counts are not part of it, and applying a preset zeroes them.
    /// </summary>
    private sealed record ThresholdPreset(
        string Name,
        double LatencyWarn, double LatencyFail,
        double JitterWarn, double JitterFail,
        double LossWarn, double LossFail,
        double ThroughputWarn, double ThroughputFail,
        double ThroughputUpWarn, double ThroughputUpFail,
        double BufferbloatWarn, double BufferbloatFail,
        double RetransWarn, double RetransFail);

    // Reference thresholds per link type. Bandwidth thresholds are split by
    // direction; upload values sit at or below their paired download values.
    private static readonly ThresholdPreset[] Presets =
    [
        // name,             latW, latF,  jitW, jitF, lossW, lossF,  dlW,  dlF,  ulW,  ulF,  bbW,  bbF,  retW, retF
        new("LAN (wired Ethernet)",             2,    5,     1,    3,   0.01, 0.10, 900, 500, 900, 500,   5,   20, 0.1, 0.5),
        new("Metro Ethernet",                  10,   25,     2,    5,   0.05, 0.25, 500, 200, 500, 200,  10,   30, 0.2, 1.0),
        new("P2P Microwave",                   10,   25,     2,    6,   0.10, 0.50, 200,  80, 200,  80,  15,   40, 0.5, 2.0),
        new("Longhaul Fiber",                  20,   50,     3,    8,   0.10, 0.50, 500, 200, 500, 200,  15,   40, 0.5, 2.0),
        new("Private WAN (MPLS)",              30,   60,     5,   15,   0.10, 0.50, 100,  40, 100,  40,  20,   50, 0.5, 2.0),
        new("Cable (DOCSIS)",                  40,  100,    10,   25,   0.30, 1.50, 100,  30,  20,  10,  30,  100, 1.0, 3.0),
        new("DSL (ADSL/VDSL)",                 60,  120,    10,   25,   0.30, 1.50,  30,  10,   8,   3,  40,  120, 1.0, 3.0),
        new("Wi-Fi (local)",                   30,   75,    10,   30,   0.50, 2.00, 200,  80, 150,  60,  30,  100, 1.0, 4.0),
        new("Fixed Wireless (WISP)",           50,  120,    12,   30,   0.50, 2.00,  50,  20,  20,   8,  40,  120, 1.5, 5.0),
        new("4G/5G",                           80,  150,    15,   40,   0.50, 2.00,  50,  15,  20,   5,  50,  150, 2.0, 5.0),
        new("Starlink (LEO)",                  80,  150,    20,   50,   1.00, 3.00, 100,  40,  20,   8,  50,  150, 2.0, 6.0),
        new("Satellite (GEO)",                700,  950,    40,  100,   1.00, 5.00,  20,   5,   5,   1, 100,  300, 3.0, 8.0),
    ];

    /// <summary>
    /// Fills the dialog from the settings. Setting SelectedIndex raises SelectionChanged, so the
    /// suppress flag is held for the whole body; without it, selecting the detected preset would be
    /// treated as a user choice, and any TextChanged raised while filling the boxes would drop it
    /// back to Custom.
    /// </summary>
    public SettingsWindow(Models.AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;

        _suppressPresetReset = true;
        // Custom sits at index 0, so preset i lives at combo index i + 1; DetectPresetIndex and
        // PresetCombo_SelectionChanged both rely on this offset.
        PresetCombo.Items.Add("Custom");
        foreach (var p in Presets) PresetCombo.Items.Add(p.Name);
        PresetCombo.SelectedIndex = DetectPresetIndex(settings);

        LatencyWarnBox.Text = settings.LatencyWarnMs.ToString(CultureInfo.InvariantCulture);
        LatencyBox.Text = settings.LatencyThresholdMs.ToString(CultureInfo.InvariantCulture);
        JitterWarnBox.Text = settings.JitterWarnMs.ToString(CultureInfo.InvariantCulture);
        JitterBox.Text = settings.JitterThresholdMs.ToString(CultureInfo.InvariantCulture);
        PacketLossWarnBox.Text = settings.PacketLossWarn.ToString(CultureInfo.InvariantCulture);
        PacketLossBox.Text = settings.PacketLossThreshold.ToString(CultureInfo.InvariantCulture);
        // The integrity values are whole counts formatted with the current culture, which matches
        // TryParseCount, since it also parses with the current culture.
        IntegrityWarnBox.Text = settings.IntegrityWarn.ToString();
        IntegrityBox.Text = settings.IntegrityThreshold.ToString();
        ThroughputWarnBox.Text = settings.ThroughputWarnMbps.ToString(CultureInfo.InvariantCulture);
        ThroughputBox.Text = settings.ThroughputFailMbps.ToString(CultureInfo.InvariantCulture);
        ThroughputUpWarnBox.Text = settings.ThroughputUpWarnMbps.ToString(CultureInfo.InvariantCulture);
        ThroughputUpBox.Text = settings.ThroughputUpFailMbps.ToString(CultureInfo.InvariantCulture);
        BufferbloatWarnBox.Text = settings.BufferbloatWarnMs.ToString(CultureInfo.InvariantCulture);
        BufferbloatBox.Text = settings.BufferbloatFailMs.ToString(CultureInfo.InvariantCulture);
        RetransWarnBox.Text = settings.RetransWarnPercent.ToString(CultureInfo.InvariantCulture);
        RetransBox.Text = settings.RetransFailPercent.ToString(CultureInfo.InvariantCulture);
        // A port of 0 or below means no range limit and is shown as an empty box; TryParsePort
        // maps an empty box back to 0.
        PortRangeStartBox.Text = settings.PortRangeStart > 0 ? settings.PortRangeStart.ToString() : "";
        PortRangeEndBox.Text = settings.PortRangeEnd > 0 ? settings.PortRangeEnd.ToString() : "";
        LogResultsBox.IsChecked = settings.LogResults;
        LogActivityBox.IsChecked = settings.LogActivity;
        LogChatBox.IsChecked = settings.LogChat;
        _suppressPresetReset = false;
    }

    /// <summary>
    /// Returns the combo index of the preset that matches all fourteen stored thresholds, or 0 for
    /// Custom. For example, stored values 2, 5, 1, 3, 0.01, 0.10, 900, 500, 900, 500, 5, 20, 0.1,
    /// 0.5, with both integrity values 0, match the LAN row and return 1. The loop returns the
    /// first matching row.
    /// </summary>
    private static int DetectPresetIndex(Models.AppSettings settings)
    {
        // IntegrityWarn/Fail are intentionally not in the preset table, so any
        // non-default value here means "Custom" regardless of what else matches.
        if (settings.IntegrityWarn != 0 || settings.IntegrityThreshold != 0) return 0;

        for (var i = 0; i < Presets.Length; i++)
        {
            var p = Presets[i];
            if (ThresholdEquals(settings.LatencyWarnMs, p.LatencyWarn)
                && ThresholdEquals(settings.LatencyThresholdMs, p.LatencyFail)
                && ThresholdEquals(settings.JitterWarnMs, p.JitterWarn)
                && ThresholdEquals(settings.JitterThresholdMs, p.JitterFail)
                && ThresholdEquals(settings.PacketLossWarn, p.LossWarn)
                && ThresholdEquals(settings.PacketLossThreshold, p.LossFail)
                && ThresholdEquals(settings.ThroughputWarnMbps, p.ThroughputWarn)
                && ThresholdEquals(settings.ThroughputFailMbps, p.ThroughputFail)
                && ThresholdEquals(settings.ThroughputUpWarnMbps, p.ThroughputUpWarn)
                && ThresholdEquals(settings.ThroughputUpFailMbps, p.ThroughputUpFail)
                && ThresholdEquals(settings.BufferbloatWarnMs, p.BufferbloatWarn)
                && ThresholdEquals(settings.BufferbloatFailMs, p.BufferbloatFail)
                && ThresholdEquals(settings.RetransWarnPercent, p.RetransWarn)
                && ThresholdEquals(settings.RetransFailPercent, p.RetransFail))
            {
                return i + 1; // +1 for the "Custom" entry at index 0
            }
        }
        return 0;
    }

    /// <summary>
    /// Compares with a tolerance of 0.0001 instead of ==, so a stored 0.1 that comes back as
    /// 0.10000001 still matches its preset value.
    /// </summary>
    private static bool ThresholdEquals(double a, double b) => Math.Abs(a - b) < 0.0001;

    private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressPresetReset) return;
        if (PresetCombo.SelectedIndex <= 0) return; // "Custom" - keep current values

        // The combo index minus one gives the preset row, because of the Custom entry at 0.
        var preset = Presets[PresetCombo.SelectedIndex - 1];
        // Held so the box writes below don't flip the combo back to Custom through
        // ThresholdBox_TextChanged.
        _suppressPresetReset = true;
        LatencyWarnBox.Text = preset.LatencyWarn.ToString(CultureInfo.InvariantCulture);
        LatencyBox.Text = preset.LatencyFail.ToString(CultureInfo.InvariantCulture);
        JitterWarnBox.Text = preset.JitterWarn.ToString(CultureInfo.InvariantCulture);
        JitterBox.Text = preset.JitterFail.ToString(CultureInfo.InvariantCulture);
        PacketLossWarnBox.Text = preset.LossWarn.ToString(CultureInfo.InvariantCulture);
        PacketLossBox.Text = preset.LossFail.ToString(CultureInfo.InvariantCulture);
        ThroughputWarnBox.Text = preset.ThroughputWarn.ToString(CultureInfo.InvariantCulture);
        ThroughputBox.Text = preset.ThroughputFail.ToString(CultureInfo.InvariantCulture);
        ThroughputUpWarnBox.Text = preset.ThroughputUpWarn.ToString(CultureInfo.InvariantCulture);
        ThroughputUpBox.Text = preset.ThroughputUpFail.ToString(CultureInfo.InvariantCulture);
        BufferbloatWarnBox.Text = preset.BufferbloatWarn.ToString(CultureInfo.InvariantCulture);
        BufferbloatBox.Text = preset.BufferbloatFail.ToString(CultureInfo.InvariantCulture);
        RetransWarnBox.Text = preset.RetransWarn.ToString(CultureInfo.InvariantCulture);
        RetransBox.Text = preset.RetransFail.ToString(CultureInfo.InvariantCulture);
        // Presets carry no integrity counts, so these are cleared, which also lets
        // DetectPresetIndex recognise the preset the next time the dialog opens.
        IntegrityWarnBox.Text = "0";
        IntegrityBox.Text = "0";
        _suppressPresetReset = false;
    }

    /// <summary>
    /// Revalidates on every edit, programmatic ones included, so borders and the error line stay
    /// current. Then, for user edits made while a preset is shown, it switches the combo to Custom
    /// because the values no longer match that preset.
    /// </summary>
    private void ThresholdBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ValidateInputs();
        if (_suppressPresetReset) return;
        if (PresetCombo.SelectedIndex > 0)
        {
            // Setting SelectedIndex raises SelectionChanged; the flag and the index of 0 both keep
            // that handler from applying anything.
            _suppressPresetReset = true;
            PresetCombo.SelectedIndex = 0;
            _suppressPresetReset = false;
        }
    }

    /// <summary>
    /// Port edits only revalidate; ports are not part of any preset.
    /// </summary>
    private void PortRangeBox_TextChanged(object sender, TextChangedEventArgs e) => ValidateInputs();

    /// <summary>
    /// Checks every box, sets each border, shows the first error message and returns true when
    /// there is none. Field checks run before the order and port-range checks, so a parse error is
    /// reported ahead of an ordering error.
    /// </summary>
    private bool ValidateInputs()
    {
        // Treats the form as valid while the error label is not available, so calls that arrive
        // before it exists do nothing.
        if (ValidationErrorText is null) return true;

        string? firstError = null;
        _firstInvalidBox = null;

        // Sets the border from the valid or error resource on every call, but records only the
        // first failing box and message. A later call with isValid false can switch a border to
        // the error brush after an earlier call left it normal.
        void MarkField(TextBox box, bool isValid, string message)
        {
            box.SetResourceReference(Control.BorderBrushProperty, isValid ? "InputBorderBrush" : "ErrorBrush");
            if (!isValid && firstError is null)
            {
                firstError = message;
                _firstInvalidBox = box;
            }
        }

        // Field-level validity (non-negative decimal/int).
        MarkField(LatencyWarnBox, TryParseThreshold(LatencyWarnBox.Text, out _), "Latency warn must be a number ≥ 0.");
        MarkField(LatencyBox, TryParseThreshold(LatencyBox.Text, out _), "Latency fail must be a number ≥ 0.");
        MarkField(JitterWarnBox, TryParseThreshold(JitterWarnBox.Text, out _), "Jitter warn must be a number ≥ 0.");
        MarkField(JitterBox, TryParseThreshold(JitterBox.Text, out _), "Jitter fail must be a number ≥ 0.");
        MarkField(PacketLossWarnBox, TryParseThreshold(PacketLossWarnBox.Text, out _), "Packet loss warn must be a number ≥ 0.");
        MarkField(PacketLossBox, TryParseThreshold(PacketLossBox.Text, out _), "Packet loss fail must be a number ≥ 0.");
        MarkField(IntegrityWarnBox, TryParseCount(IntegrityWarnBox.Text, out _), "Integrity warn must be a whole number ≥ 0.");
        MarkField(IntegrityBox, TryParseCount(IntegrityBox.Text, out _), "Integrity fail must be a whole number ≥ 0.");
        MarkField(ThroughputWarnBox, TryParseThreshold(ThroughputWarnBox.Text, out _), "Throughput warn must be a number ≥ 0.");
        MarkField(ThroughputBox, TryParseThreshold(ThroughputBox.Text, out _), "Throughput fail must be a number ≥ 0.");
        MarkField(ThroughputUpWarnBox, TryParseThreshold(ThroughputUpWarnBox.Text, out _), "Upload throughput warn must be a number ≥ 0.");
        MarkField(ThroughputUpBox, TryParseThreshold(ThroughputUpBox.Text, out _), "Upload throughput fail must be a number ≥ 0.");
        MarkField(BufferbloatWarnBox, TryParseThreshold(BufferbloatWarnBox.Text, out _), "Bufferbloat warn must be a number ≥ 0.");
        MarkField(BufferbloatBox, TryParseThreshold(BufferbloatBox.Text, out _), "Bufferbloat fail must be a number ≥ 0.");
        MarkField(RetransWarnBox, TryParseThreshold(RetransWarnBox.Text, out _), "Retransmit warn must be a number ≥ 0.");
        MarkField(RetransBox, TryParseThreshold(RetransBox.Text, out _), "Retransmit fail must be a number ≥ 0.");

        // Warn/Fail ordering. Higher-is-better metrics flip the comparison; a
        // warn or fail of 0 means disabled, so it's skipped from the order check.
        void CheckOrder(TextBox warnBox, TextBox failBox, bool higherIsBetter, string label)
        {
            // Values that fail to parse are already flagged by the field checks, so this pair is
            // skipped.
            if (!TryParseThreshold(warnBox.Text, out var warn) || !TryParseThreshold(failBox.Text, out var fail)) return;
            if (warn <= 0 || fail <= 0) return;

            // For latency, warn 100 and fail 50 gives warn > fail, which is out of order. For
            // throughput, where higher is better, warn 50 and fail 100 gives warn < fail, also out
            // of order, because a reading of 80 would fail without ever passing a warn.
            var outOfOrder = higherIsBetter ? warn < fail : warn > fail;
            if (outOfOrder)
                MarkField(failBox, false, $"{label}: Warn must be {(higherIsBetter ? "≥" : "≤")} Fail (warn triggers first).");
        }

        CheckOrder(LatencyWarnBox, LatencyBox, false, "Latency");
        CheckOrder(JitterWarnBox, JitterBox, false, "Jitter");
        CheckOrder(PacketLossWarnBox, PacketLossBox, false, "Packet loss");
        // The integrity boxes hold whole numbers, but those parse as doubles here as well.
        CheckOrder(IntegrityWarnBox, IntegrityBox, false, "Integrity");
        CheckOrder(ThroughputWarnBox, ThroughputBox, true, "Min throughput");
        CheckOrder(ThroughputUpWarnBox, ThroughputUpBox, true, "Min upload throughput");
        CheckOrder(BufferbloatWarnBox, BufferbloatBox, false, "Bufferbloat");
        CheckOrder(RetransWarnBox, RetransBox, false, "TCP retransmits");

        // An empty box parses as valid with 0, which means no limit.
        var startParsed = TryParsePort(PortRangeStartBox.Text, out var localStart);
        var endParsed = TryParsePort(PortRangeEndBox.Text, out var localEnd);
        MarkField(PortRangeStartBox, startParsed, "Start port must be 1024–65535 or empty.");
        MarkField(PortRangeEndBox, endParsed, "End port must be 1024–65535 or empty.");
        // The start/end order is checked only when both ports are set; for example, 5000 to 4000
        // marks the end box, while 5000 to empty passes.
        if (startParsed && endParsed && localStart > 0 && localEnd > 0 && localEnd < localStart)
            MarkField(PortRangeEndBox, false, "End port must be greater than or equal to start port.");

        ValidationErrorText.Text = firstError ?? "";
        ValidationErrorText.Visibility = firstError != null ? Visibility.Visible : Visibility.Collapsed;
        return firstError is null;
    }

    /// <summary>
    /// Accepts only a whole, non-negative count; an empty box or a decimal such as 1.5 fails.
    /// </summary>
    private static bool TryParseCount(string text, out int value)
        => int.TryParse(text, out value) && value >= 0;

    /// <summary>
    /// Empty or whitespace returns true with port 0 (no limit). Otherwise the value must lie in
    /// 1024–65535, so 80 or 70000 fail.
    /// </summary>
    private static bool TryParsePort(string text, out int port)
    {
        port = 0;
        if (string.IsNullOrWhiteSpace(text)) return true;
        return int.TryParse(text, out port) && port >= 1024 && port <= 65535;
    }

    /// <summary>
    /// Runs once the native window handle exists, which the DWM and style calls need.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hWnd = new WindowInteropHelper(this).Handle;
        // 1 turns on the dark title bar and 0 the light one; the call's result code is discarded.
        int value = Services.ThemeService.Instance.IsDarkTheme ? 1 : 0;
        _ = DwmSetWindowAttribute(hWnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
        // Clears both button bits in the current style and writes it back, leaving the other style
        // bits unchanged.
        int style = GetWindowLong(hWnd, GWL_STYLE);
        style &= ~WS_MAXIMIZEBOX;
        style &= ~WS_MINIMIZEBOX;
        SetWindowLong(hWnd, GWL_STYLE, style);
    }

    /// <summary>
    /// Set only after a successful save in OK_Click. It stays false after Cancel, the close button
    /// or a failed validation, so the caller can tell whether the settings changed.
    /// </summary>
    public bool Saved { get; private set; }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // Revalidates even though every edit already does, because this is the only gate before
        // values are written. On failure it focuses the first bad box and leaves the settings
        // untouched.
        if (!ValidateInputs())
        {
            _firstInvalidBox?.Focus();
            return;
        }

        // The parse results are ignored because validation just passed for each of these boxes;
        // each parsed value goes straight into its settings property.
        TryParseThreshold(LatencyWarnBox.Text, out var latencyWarn);
        _settings.LatencyWarnMs = latencyWarn;
        TryParseThreshold(LatencyBox.Text, out var latency);
        _settings.LatencyThresholdMs = latency;
        TryParseThreshold(JitterWarnBox.Text, out var jitterWarn);
        _settings.JitterWarnMs = jitterWarn;
        TryParseThreshold(JitterBox.Text, out var jitter);
        _settings.JitterThresholdMs = jitter;
        TryParseThreshold(PacketLossWarnBox.Text, out var lossWarn);
        _settings.PacketLossWarn = lossWarn;
        TryParseThreshold(PacketLossBox.Text, out var loss);
        _settings.PacketLossThreshold = loss;
        TryParseCount(IntegrityWarnBox.Text, out var integrityWarn);
        _settings.IntegrityWarn = integrityWarn;
        TryParseCount(IntegrityBox.Text, out var integrity);
        _settings.IntegrityThreshold = integrity;
        TryParseThreshold(ThroughputWarnBox.Text, out var tpWarn);
        _settings.ThroughputWarnMbps = tpWarn;
        TryParseThreshold(ThroughputBox.Text, out var tpFail);
        _settings.ThroughputFailMbps = tpFail;
        TryParseThreshold(ThroughputUpWarnBox.Text, out var tpUpWarn);
        _settings.ThroughputUpWarnMbps = tpUpWarn;
        TryParseThreshold(ThroughputUpBox.Text, out var tpUpFail);
        _settings.ThroughputUpFailMbps = tpUpFail;
        TryParseThreshold(BufferbloatWarnBox.Text, out var bufW);
        _settings.BufferbloatWarnMs = bufW;
        TryParseThreshold(BufferbloatBox.Text, out var bufF);
        _settings.BufferbloatFailMs = bufF;
        TryParseThreshold(RetransWarnBox.Text, out var retW);
        _settings.RetransWarnPercent = retW;
        TryParseThreshold(RetransBox.Text, out var retF);
        _settings.RetransFailPercent = retF;
        TryParsePort(PortRangeStartBox.Text, out var portStart);
        TryParsePort(PortRangeEndBox.Text, out var portEnd);
        _settings.PortRangeStart = portStart;
        _settings.PortRangeEnd = portEnd;
        // An indeterminate (null) checkbox state counts as off.
        _settings.LogResults = LogResultsBox.IsChecked ?? false;
        _settings.LogActivity = LogActivityBox.IsChecked ?? false;
        _settings.LogChat = LogChatBox.IsChecked ?? false;

        // Saved is set after Save returns, so it stays false if Save throws.
        _settings.Save();
        Saved = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Restores the built-in defaults into the boxes only; nothing reaches the settings until OK.
    /// The combo is set to Custom under the flag, and these values are not run through
    /// DetectPresetIndex.
    /// </summary>
    private void Default_Click(object sender, RoutedEventArgs e)
    {
        _suppressPresetReset = true;
        PresetCombo.SelectedIndex = 0; // "Custom"
        LatencyWarnBox.Text = "50";
        LatencyBox.Text = "100";
        JitterWarnBox.Text = "5";
        JitterBox.Text = "10";
        PacketLossWarnBox.Text = "0.02";
        PacketLossBox.Text = "0.05";
        // A throughput of 0 is skipped by the warn/fail order check.
        ThroughputWarnBox.Text = "0";
        ThroughputBox.Text = "0";
        ThroughputUpWarnBox.Text = "0";
        ThroughputUpBox.Text = "0";
        BufferbloatWarnBox.Text = "30";
        BufferbloatBox.Text = "100";
        RetransWarnBox.Text = "0.5";
        RetransBox.Text = "2";
        IntegrityWarnBox.Text = "0";
        IntegrityBox.Text = "0";
        PortRangeStartBox.Text = "";
        PortRangeEndBox.Text = "";
        LogResultsBox.IsChecked = false;
        LogActivityBox.IsChecked = false;
        LogChatBox.IsChecked = false;
        _suppressPresetReset = false;
    }

    /// <summary>
    /// Rejects a keystroke unless the text it would produce still parses as a non-negative number.
    /// </summary>
    private void DecimalOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var box = (TextBox)sender;
        // The box text has not changed yet at this point, so the caret position and selection
        // length are passed on to rebuild the result.
        e.Handled = !IsValidDecimalInput(box.Text, e.Text, box.SelectionStart, box.SelectionLength);
    }

    /// <summary>
    /// Checks only the typed characters, not the resulting text; ValidateInputs reports an empty
    /// box.
    /// </summary>
    private void IntOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsAsciiDigit);

    private static bool IsValidDecimalInput(string current, string input, int caretIndex, int selectionLength)
    {
        if (!input.All(c => char.IsAsciiDigit(c) || c == '.')) return false;
        // Replaces the selection with the typed text. For example, current text 1.5 with the caret
        // at 3 and a second dot typed gives 1.5., which fails the parse and is blocked.
        var simulated = current.Remove(caretIndex, selectionLength).Insert(caretIndex, input);
        return TryParseThreshold(simulated, out _);
    }

    /// <summary>
    /// The invariant culture makes a dot the decimal separator on every system, matching how values
    /// are written into the boxes. Negative numbers and empty text fail.
    /// </summary>
    private static bool TryParseThreshold(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0;
}
