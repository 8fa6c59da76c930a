/*
 * Runs one or more protocol tests in sequence, preparing the gauge or chart series before each
 * one, streaming progress back to bound properties, and collecting the finished results.
 * RunMeasurementLoopAsync takes a config for each protocol, resets progress state on the UI
 * thread, awaits RunTestAsync, then attaches any client CPU warnings recorded meanwhile to that
 * result. The warning list is shared with RecordClientCpuWarning, and both lock on the list itself
 * so adding and draining never interleave. Every UI-facing update goes through
 * Application.Current.Dispatcher.Invoke.
 */
using System.Net.Sockets;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.Axes;
using SpeedTest.Models;
using SpeedTest.Network;
using SpeedTest.Services;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Queues a CPU warning for whichever test result the loop collects next, and also logs it
    /// right away.
    /// </summary>
    private void RecordClientCpuWarning(List<string> clientCpuWarnings, double cpu)
    {
        string msg = $"Client CPU at {cpu:F1}% — Results may be unreliable. Close other applications to improve accuracy.";
        lock (clientCpuWarnings)
        {
            clientCpuWarnings.Add(msg);
        }
        // Invoke is synchronous, so the caller waits until the log entry has been added on the UI
        // thread.
        Application.Current.Dispatcher.Invoke(() => AddLog($"WARNING: {msg}", ""));
    }

    /// <summary>
    /// Cancellation is checked only between protocols; a test already running is stopped through
    /// the token handed to RunTestAsync.
    /// </summary>
    private async Task RunMeasurementLoopAsync(TestProtocol[] protocols, CancellationTokenSource cts,
        TestConfig baseConfig, TimeSpan duration, bool isBothRun, List<string> clientCpuWarnings,
        List<(TestResult, TestConfig)> allResults)
    {
        foreach (var proto in protocols)
        {
            if (cts.Token.IsCancellationRequested) break;

            var config = CloneWithProtocol(baseConfig, proto);
            Application.Current.Dispatcher.Invoke(() =>
            {
                _currentTestConfig = config;
                // In OxyPlot a NaN Maximum means autoscale, so the new test is not drawn against
                // the previous test's peak.
                _yAxis.Maximum = double.NaN; // rescale per test
                _testDurationSeconds = duration.TotalSeconds;
                ProgressPercent = 0;
                ProgressBarWidth = 0;
                ProgressText = "0%";
                StatusText = isBothRun
                    ? $"Connecting for {proto} test ({Array.IndexOf(protocols, proto) + 1}/{protocols.Length})..."
                    : "Connecting...";

                if (isBothRun)
                {
                    if (proto == TestProtocol.TCP)
                        TcpTestStatus = "Running";
                    else if (proto == TestProtocol.UDP)
                        UdpTestStatus = "Running";
                }

                if (SelectedChartStyle == ChartStyle.Gauge)
                {
                    // The gauge scale goes back to 1000 before every test, whatever the previous
                    // test reached.
                    _gaugeMaxValue = 1000.0;
                    SetupGaugeMode();

                    AddLog($"--- Run {_testRunNumber + 1}: {proto} {config.Direction} ({config.DataPattern}) ---", "");
                    _testRunNumber++;

                    if (config.Direction == TestDirection.Bidirectional)
                    {
                        IsBidirectional = true;
                        CurrentDownloadBps = 0;
                        CurrentUploadBps = 0;
                    }
                    else
                    {
                        IsBidirectional = false;
                    }
                }
                else
                {
                    if (config.Direction == TestDirection.Bidirectional)
                    {
                        // A bidirectional run gets two series under the same run number, with
                        // upload in green and download in blue. _currentSeries points at the
                        // upload one.
                        int runNumber = _testRunNumber + 1;
                        _currentUploadSeries = StartNewSeries(
                            $"Run {runNumber}: {proto} Upload",
                            explicitColor: OxyColors.MediumSeaGreen, addInitialPoint: true);
                        _currentDownloadSeries = StartNewSeries(
                            $"Run {runNumber}: {proto} Download",
                            explicitColor: OxyColors.DodgerBlue, addInitialPoint: true);
                        _currentSeries = _currentUploadSeries;
                        IsBidirectional = true;
                        CurrentDownloadBps = 0;
                        CurrentUploadBps = 0;
                        AddLog($"--- Run {runNumber}: {proto} Bidirectional ({config.DataPattern}) ---", "");
                    }
                    else
                    {
                        _currentUploadSeries = null;
                        _currentDownloadSeries = null;
                        IsBidirectional = false;
                        string label = $"Run {_testRunNumber + 1}: {proto} {config.Direction}";
                        // These colours match the bidirectional pair. Any other direction passes
                        // null as the colour.
                        OxyColor? color = config.Direction switch
                        {
                            TestDirection.Upload => OxyColors.MediumSeaGreen,
                            TestDirection.Download => OxyColors.DodgerBlue,
                            _ => null
                        };
                        _currentSeries = StartNewSeries(label, color, addInitialPoint: true);
                        AddLog($"--- {label} ({config.DataPattern}) ---", "");
                    }
                }

                // Redraws the plot after the series changes, with true also updating its data.
                PlotModel.InvalidatePlot(true);
            });

            // Each progress callback carries a percent and optional text, and is marshalled to the
            // UI thread on every call.
            var result = await RunTestAsync(config, (pct, text) =>
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ProgressPercent = pct;
                    // For example, pct 50 with a ProgressBarMaxWidth of 300 gives a width of 150.
                    ProgressBarWidth = ProgressBarMaxWidth * (pct / 100.0);
                    StatusText = string.IsNullOrEmpty(text) ? ProgressPercent + "%" : text;

                    if (!string.IsNullOrEmpty(text))
                    {
                        // Only the text "Victory!", in any letter case, fills VictoryText. Any
                        // other text clears it.
                        bool isVictory = text.Equals("Victory!", StringComparison.OrdinalIgnoreCase);
                        ColoredText = isVictory ? GetVictoryTextBlock() : GetProgressTextBlock(text, IsGaugeMode && IsBidirectional);
                        VictoryText = isVictory ? text : "";
                    }
                    else
                    {
                        // With no text, the coloured text falls back to the current progress text.
                        ColoredText = _progressText;
                        VictoryText = "";
                    }
                }), cts.Token);

            if (result is not null)
            {
                // Warnings are moved onto this result and cleared so they do not repeat on the
                // next protocol's result. If the result is null, they stay queued for the next
                // non-null result.
                lock (clientCpuWarnings)
                {
                    if (clientCpuWarnings.Count > 0)
                    {
                        result.Warnings.AddRange(clientCpuWarnings);
                        clientCpuWarnings.Clear();
                    }
                }
                allResults.Add((result, config));
            }
            else if (!cts.Token.IsCancellationRequested)
            {
                Application.Current.Dispatcher.Invoke(() => ReportNoStreamResult(proto.ToString(), config));
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                // The status becomes Complete even when the result was null or the run was
                // cancelled, because this step runs at the end of every pass.
                if (isBothRun)
                {
                    if (proto == TestProtocol.TCP) TcpTestStatus = "Complete";
                    else if (proto == TestProtocol.UDP) UdpTestStatus = "Complete";
                }
            });
        }
    }

    // The progress texts the measurement loop shows beside the bar and the gauge.
    [ObservableProperty]
    private string _coloredText = "";

    [ObservableProperty]
    private string _victoryText = "";

    /// <summary>
    /// Together with IsBidirectional, this decides the flag passed to GetProgressTextBlock.
    /// </summary>
    private bool IsGaugeMode => SelectedChartStyle == ChartStyle.Gauge;

    private static string GetVictoryTextBlock() => "Victory!";

    private static string GetProgressTextBlock(string text, bool gaugeBidirectional) => text;
}
