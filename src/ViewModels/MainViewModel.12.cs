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
using SpeedTest.Views;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Runs one UDP probe at the given ramp-up and returns its loss percentage. A stream count of
    /// zero or less is treated as one flow. The result is reported to the server before returning.
    /// </summary>
    private async Task<double> RunUdpProbePhasesAsync(int rampUpMs, int probeStreamCount, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The server is told the ramp-up before any probe traffic starts, so both sides use the
        // same setting for this phase.
        SendProbeRampUpCommand(rampUpMs);
        AddLog($"  Probe: rampUp={rampUpMs}ms ...", "");

        var config = BuildProbeTestConfig(rampUpMs);
        if (probeStreamCount <= 1)
        {
            var probeClient = new UdpTestClient();
            // Client log events come from a background thread, so each one is marshalled to the UI
            // thread before it touches the log.
            probeClient.OnLog += msg => Application.Current.Dispatcher.Invoke(() =>
                AddLog($"    {msg}", ""));
            var result = await probeClient.RunAsync(config, ct);
            AddLog($"  Probe result: {result.PacketLossPercent:F2}% loss", "");
            SendProbeResults(rampUpMs, result.PacketLossPercent);
            return result.PacketLossPercent;
        }
        else
        {
            // Multi-stream probe: launch the flows in parallel, staggered by
            // 100 ms, each with its share of the bandwidth limit. The worst
            // loss of all flows counts.
            var tasks = new Task<TestResult>[probeStreamCount];
            for (int i = 0; i < probeStreamCount; i++)
            {
                // The delay runs before a flow starts, not after it, so with 4 flows the last one
                // starts about 300 ms after the first. Cancelling during the delay throws, and
                // flows already started keep running on the same token.
                if (i > 0) await Task.Delay(100, ct);
                var flowConfig = new TestConfig
                {
                    Protocol = TestProtocol.UDP,
                    Direction = TestDirection.Upload,
                    Port = config.Port,
                    Duration = config.Duration,
                    DataPattern = config.DataPattern,
                    CustomByte = config.CustomByte,
                    Host = config.Host,
                    Streams = 1,
                    PacketSize = config.PacketSize,
                    DontFragment = config.DontFragment,
                    BandwidthLimitBps = config.BandwidthLimitBps > 0
                        ? config.BandwidthLimitBps / probeStreamCount : 0,
                    BandwidthLimitUpBps = config.BandwidthLimitUpBps > 0
                        ? config.BandwidthLimitUpBps / probeStreamCount : 0,
                    OmitSeconds = 0,
                    DscpValue = config.DscpValue,
                    SocketBufferSizeKB = config.SocketBufferSizeKB,
                    BindAddress = config.BindAddress,
                    UdpRampUpMs = rampUpMs
                };
                var probeClient = new UdpTestClient();
                // Only the first flow logs, so parallel flows do not interleave duplicate lines.
                if (i == 0)
                    probeClient.OnLog += msg => Application.Current.Dispatcher.Invoke(() =>
                        AddLog($"    {msg}", ""));
                tasks[i] = probeClient.RunAsync(flowConfig, ct);
            }
            // The await ends only after every flow has finished. If any flow faults, this rethrows
            // and no probe result is sent.
            var results = await Task.WhenAll(tasks);
            // The worst flow decides. Flows at 0.5%, 2.1% and 0.0% give 2.1%, not the average.
            double worstLoss = results.Max(r => r.PacketLossPercent);
            AddLog($"  Probe result: {worstLoss:F2}% loss (worst of {probeStreamCount} streams)", "");
            SendProbeResults(rampUpMs, worstLoss);
            return worstLoss;
        }
    }

    /// <summary>
    /// Can be called from a non-UI thread. The list is locked because the measurement loop drains
    /// it concurrently.
    /// </summary>
    private void RecordClientCpuWarning(List<string> clientCpuWarnings, double cpu)
    {
        string msg = $"Client CPU at {cpu:F1}% — Results may be unreliable. Close other applications to improve accuracy.";
        lock (clientCpuWarnings)
        {
            clientCpuWarnings.Add(msg);
        }
        // The log write happens outside the lock, so the lock is never held while waiting on the
        // UI thread.
        Application.Current.Dispatcher.Invoke(() => AddLog($"WARNING: {msg}", ""));
    }

    /// <summary>
    /// Runs one test per protocol in order and appends each non-null result to allResults. A
    /// cancellation request stops the loop before the next protocol starts, but not during the
    /// current one.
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
                // NaN puts the Y axis back on automatic scaling, so the previous run's peak does
                // not flatten the new chart.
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
                    SetupGaugeMode();
                    _gaugeMaxValue = 1000.0;

                    AddLog($"--- Run {_testRunNumber + 1}: {proto} {config.Direction} ({config.DataPattern}) ---", "");
                    // In gauge mode the run number is advanced here. The chart branch reads it
                    // without incrementing, so the increment for that path has to happen
                    // elsewhere.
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
                        int runNumber = _testRunNumber + 1;
                        _currentUploadSeries = StartNewSeries(
                            $"Run {runNumber}: {proto} Upload",
                            color: OxyColors.MediumSeaGreen, isSampleSeries: true);
                        _currentDownloadSeries = StartNewSeries(
                            $"Run {runNumber}: {proto} Download",
                            color: OxyColors.DodgerBlue, isSampleSeries: true);
                        // Bidirectional runs get two series. The generic current series points at
                        // the upload one.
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
                        OxyColor? color = config.Direction switch
                        {
                            TestDirection.Upload => OxyColors.MediumSeaGreen,
                            TestDirection.Download => OxyColors.DodgerBlue,
                            _ => null
                        };
                        _currentSeries = StartNewSeries(label, color, isSampleSeries: true);
                        AddLog($"--- {label} ({config.DataPattern}) ---", "");
                    }
                }

                PlotModel.InvalidatePlot(true);
            });

            var result = await RunSingleTest(config, cts.Token, (pct, text) =>
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ProgressPercent = pct;
                    StatusText = string.IsNullOrEmpty(text) ? ProgressPercent + "%" : text;

                    if (!string.IsNullOrEmpty(text))
                    {
                        bool isVictory = text.Equals("Victory!", StringComparison.OrdinalIgnoreCase);
                        ColoredText = isVictory ? GetVictoryTextBlock() : GetProgressTextBlock(text, IsGaugeMode && IsBidirectional);
                        VictoryText = isVictory ? text : "";
                    }
                    else
                    {
                        ColoredText = _progressText;
                        VictoryText = "";
                    }
                }));

            if (result is not null)
            {
                // Warnings gathered while this test ran are moved onto its result and the list is
                // cleared, so each warning is attached to exactly one result.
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
                Application.Current.Dispatcher.Invoke(() => HandleFallbackTest(config));
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (isBothRun)
                {
                    if (proto == TestProtocol.TCP) TcpTestStatus = "Complete";
                    else if (proto == TestProtocol.UDP) UdpTestStatus = "Complete";
                }
            });
        }
    }
}
