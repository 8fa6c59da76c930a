/*
 * Keeps derived settings and readouts in step with edited properties: the generated change hooks
 * raise notifications for computed flags, clamp or mirror values, and clear unread counters when a
 * tab is selected. CustomByte and CustomByteHex mirror each other, and a guard flag stops the two
 * hooks from feeding back into one another. Two nested types hold running state, one per series
 * and one for the top readout, and a static helper builds a note when shaping would fall below a
 * floor.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using SpeedTest.Models;
using SpeedTest.Services;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private static readonly OxyColor[] SeriesColors =
    [
        OxyColors.DodgerBlue,
        OxyColors.OrangeRed,
        OxyColors.MediumSeaGreen,
        OxyColors.DarkOrchid,
    ];

    // Settings carried between sessions.
    private static readonly HashSet<string> PersistedProperties =
    [
        nameof(IsServerMode), nameof(Host), nameof(Port), nameof(ServerPort), nameof(SelectedProtocol),
        nameof(SelectedDirection), nameof(SelectedPattern), nameof(CustomByte), nameof(DurationValue),
        nameof(SelectedDurationUnit), nameof(Streams), nameof(PacketSize), nameof(DontFragment),
        nameof(ShapingValue), nameof(UploadShapingValue), nameof(SelectedShapingUnit),
        nameof(SaveResults), nameof(SaveResultsPath), nameof(ReportDetails), nameof(AdvancedExpanded),
        nameof(OmitSeconds), nameof(DscpValue), nameof(SocketBufferSizeKB), nameof(SelectedTerminationMode),
        nameof(TerminationBytesValue), nameof(SelectedTerminationBytesUnit), nameof(TerminationPackets),
        nameof(BindAddress), nameof(UdpRampUpMs), nameof(AutoExportResults), nameof(SelectedExportFormat),
        nameof(LogResults), nameof(LogActivity), nameof(LogChat),
        nameof(AutoStartServer),
    ];

    partial void OnIsServerModeChanged(bool value)
    {
        // ShowServerConnections is raised from the IsServerMode, IsServerRunning and
        // IsServerRestarting hooks, so any of the three can change it.
        OnPropertyChanged(nameof(ShowServerConnections));
        if (value)
        {
            UpdateListeningIps();
            return;
        }
        // Leaving server mode blanks the address list instead of refreshing it.
        ListeningIpsText = "";
    }

    partial void OnIsRunningChanged(bool value)
    {
        // Only the start of a run clears the tiles, so values stay visible after it stops.
        if (value)
            ClearMetricTiles();
    }

    partial void OnSelectedProtocolChanged(TestProtocol value)
    {
        OnPropertyChanged(nameof(ShowUdpPacketSizeWarning));
        OnPropertyChanged(nameof(IsUdpSelected));
    }

    partial void OnSelectedDirectionChanged(TestDirection value)
    {
        UpdateShapingThresholdNote();
    }

    partial void OnCustomByteChanged(byte value)
    {
        // While the hex hook is writing CustomByte, the hex text is not rewritten, so typed input
        // such as "a" is not reformatted to "0A".
        if (!_syncingCustomByteHex)
            CustomByteHex = value.ToString("X2");
    }

    partial void OnCustomByteHexChanged(string value)
    {
        bool ok = byte.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte parsed);
        _syncingCustomByteHex = true;
        // Text that does not parse as hex, such as "ZZ" or an empty box, sets the byte to 0, while
        // "ff" gives 255.
        CustomByte = ok ? parsed : (byte)0;
        _syncingCustomByteHex = false;
    }

    partial void OnDurationValueChanged(double value)
    {
        // Assigning 1.0 re-enters this hook, which then passes, so for example 0.5 ends up as 1.0.
        if (value < 1.0)
            DurationValue = 1.0;
    }

    partial void OnSelectedShapingUnitChanged(string value)
    {
        UpdateShapingThresholdNote();
    }

    partial void OnIsServerRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowServerConnections));
    }

    partial void OnSelectedTerminationModeChanged(TerminationMode value)
    {
        OnPropertyChanged(nameof(IsTerminationDuration));
        OnPropertyChanged(nameof(IsTerminationBytes));
        OnPropertyChanged(nameof(IsTerminationPackets));
    }

    partial void OnSelectedTabIndexChanged(int value)
    {
        // Indices other than 0, 1 and 2 leave every unread counter unchanged.
        switch (value)
        {
            case 0:
                UnreadResultCount = 0;
                break;
            case 1:
                UnreadLogCount = 0;
                break;
            case 2:
                UnreadChatCount = 0;
                break;
        }
    }

    partial void OnIsServerRestartingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowServerConnections));
    }

    private sealed class SlotAccumulator
    {
        public DataPointSeries? Series;
        public double SlotStart = -1.0;
        public double Width = 0.5;
        public double Sum;
        public int Count;
    }

    // Readout meter: averages the per-interval rate over a trailing 1 s window,
    // so the top readout is a true 1-second average. No ramp-in: the very
    // first sample is shown as-is and the window builds from t=0.
    private sealed class ReadoutSmoother
    {
        private const double WindowSeconds = 1.0;
        private readonly Queue<(double T, double Bps)> _window = [];
        private double _sum;
        private double _lastElapsed;

        public double Add(double elapsed, double bps)
        {
            // A sample earlier than the last one empties the window, so older samples are not
            // averaged with it.
            if (elapsed < _lastElapsed)
                Reset();
            _lastElapsed = elapsed;

            _window.Enqueue((elapsed, bps));
            _sum += bps;
            // Drop samples that fell out of the trailing window, keep the sum in sync.
            while (_window.Peek().T <= elapsed - WindowSeconds)
                _sum -= _window.Dequeue().Bps;

            // The sample just added always stays, so the count is at least one. For rates 10, 20,
            // 30 at 0.5 s, 1.0 s and 1.5 s, the 0.5 s sample drops out and the result is 25.
            return _sum / _window.Count;
        }

        public void Reset()
        {
            _window.Clear();
            _sum = 0.0;
            _lastElapsed = 0.0;
        }
    }

    private static string? ShapingBelowCapNote(string arrow, double capMbps, double floor, double headroom)
    {
        // A cap or floor of zero or below means no note.
        if (capMbps <= 0.0 || floor <= 0.0) return null;
        // With a cap of 100, a headroom of 0.7 and a floor of 80, shaping is 70, which is below
        // 80, so the note reads "70 Mbps (30% below the 100 Mbps cap)".
        double shaping = capMbps * headroom;
        return shaping < floor
            ? $"{arrow} {shaping:0.#} Mbps (30% below the {capMbps:0.#} Mbps cap)"
            : null;
    }
}
