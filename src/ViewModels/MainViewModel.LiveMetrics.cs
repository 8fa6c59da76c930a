using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using SpeedTest.Models;
using SpeedTest.Network;
using SpeedTest.Services;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private async Task<TestResult?> RunOneStream(TestConfig config, CancellationToken ct, Action<int, string>? onProgress = null)
    {
        var warnings = new List<string>();
        // The clients raise their events on worker threads; the forwarder hands them to the UI
        // thread.
        var events = new RunEventForwarder(this, warnings, onProgress);

        TestResult? result;

        if (config.Protocol == TestProtocol.TCP)
        {
            var tcpTest = new TcpTestClient();
            // Per-run warnings are collected in a local list and attached to the result only if
            // the run returns one; a null result drops them.
            tcpTest.OnSample += events.OnSample;
            tcpTest.OnLog += events.OnLog;
            tcpTest.OnProgress += events.OnProgress;
            tcpTest.OnServerWarning += events.OnServerWarning;
            result = await tcpTest.RunAsync(config, ct);
        }
        else
        {
            var udpTest = new UdpTestClient();
            udpTest.OnSample += events.OnSample;
            udpTest.OnLog += events.OnLog;
            udpTest.OnProgress += events.OnProgress;
            udpTest.OnServerWarning += events.OnServerWarning;
            result = await udpTest.RunAsync(config, ct);
        }

        if (result != null)
            result.Warnings.AddRange(warnings);

        return result;
    }

    [RelayCommand]
    private async Task StopTest()
    {
        if (IsRunning || IsCertifying)
        {
            StatusText = "Stopping...";
            ProgressText = "Stopping...";
        }
        // Cancelling before awaiting lets the running task see the token; the await then waits for
        // it to unwind so a new test does not start on top of it.
        _cts?.Cancel();

        if (_runningTestTask != null)
        {
            // Cancellation is the expected outcome of a stop and is swallowed; any other failure
            // is only logged, so stopping never throws.
            try { await _runningTestTask; }
            catch (OperationCanceledException) { }
            catch (Exception ex) { AddLog($"Test task ended with error: {ex.Message}"); }
        }
    }

    private void AddSample(BandwidthSample sample)
    {
        // Smoothed rate of the sample's direction, in bits per second
        var smoothedBps = (sample.Direction == TestDirection.Upload ? _uploadReadout : _downloadReadout)
            .Add(sample.ElapsedSeconds, sample.BitsPerSecond);
        CurrentBps = smoothedBps;
        CurrentIdleLatencyMs = sample.IdleLatencyMs;
        // A zero loaded latency means no loaded measurement yet, so the idle latency is shown
        // instead.
        CurrentLatencyMs = sample.LatencyMs > 0 ? sample.LatencyMs : sample.IdleLatencyMs;
        CurrentJitterMs = sample.JitterMs;
        // Jitter is only shown for non-TCP runs; the jitter chart and jitter tally below are
        // skipped along with it.
        ShowJitter = _currentTestConfig?.Protocol != TestProtocol.TCP;

        // Keep the per-direction readouts the side gauges bind, current too
        if (sample.Direction == TestDirection.Download)
            CurrentDownloadBps = smoothedBps;
        else if (sample.Direction == TestDirection.Upload)
            CurrentUploadBps = smoothedBps;
        // Once samples arrive, the connecting message gives way to the running test's description
        if (StatusText.StartsWith("Connecting") && _currentTestConfig != null)
            StatusText = $"{_currentTestConfig.Protocol} {_currentTestConfig.Direction} [{_currentTestConfig.PacketSize}]";

        var mbps = sample.BitsPerSecond / 1e6;

        if (SelectedChartStyle == ChartStyle.Gauge)
        {
            UpdateGauge(smoothedBps / 1e6);
        }
        else
        {
            // Route the sample to its own direction's chart line; single-direction runs
            // use the main series
            DataPointSeries? activeSeries = _currentSeries;
            if (_currentUploadSeries != null && sample.Direction == TestDirection.Upload)
                activeSeries = _currentUploadSeries;
            else if (_currentDownloadSeries != null && sample.Direction == TestDirection.Download)
                activeSeries = _currentDownloadSeries;

            if (activeSeries != null)
            {
                // Each direction averages its own samples into fixed-width time slots
                var acc = ReferenceEquals(activeSeries, _currentUploadSeries) && _currentUploadSeries != null
                    ? _uploadSlot
                    : _mainSlot;

                // A new series for this accumulator: start its slots over
                if (!ReferenceEquals(acc.Series, activeSeries))
                {
                    acc.Series = activeSeries;
                    acc.SlotStart = -1;
                    acc.Sum = 0;
                    acc.Count = 0;
                    // Each new series starts again at 0.5 s per point, discarding any width
                    // doubled for an earlier series.
                    acc.Width = 0.5;
                }

                // Slot start is the sample time floored to a multiple of the width; with a 0.5 s
                // width, a sample at 3.7 s falls in the slot starting at 3.5 s, and that slot's
                // average is plotted at 3.75 s.
                var slot = Math.Floor(sample.ElapsedSeconds / acc.Width) * acc.Width;
                // A slot is only emitted once a later sample lands in a newer slot, so the slot
                // still being filled is never drawn; a sample whose time goes backwards adds to
                // the open slot instead of closing it.
                if (acc.SlotStart >= 0 && slot > acc.SlotStart && acc.Count > 0)
                {
                    // The previous slot just closed: emit its average at its midpoint
                    var dp = new DataPoint(acc.SlotStart + acc.Width / 2.0, acc.Sum / acc.Count);
                    // After the width doubles, a closed slot's midpoint can fall at or before the
                    // last compacted point's X; overwriting that point keeps X ascending for the
                    // series.
                    if (activeSeries.Points.Count > 0 && dp.X <= activeSeries.Points[^1].X)
                        activeSeries.Points[^1] = dp;     // stay monotonic
                    else
                        activeSeries.Points.Add(dp);

                    if (activeSeries.Points.Count >= MaxChartPoints)
                    {
                        // Hard cap reached: average adjacent point pairs down to half and
                        // double the slot width so the full run stays visible
                        var points = activeSeries.Points;
                        var compacted = new List<DataPoint>(points.Count / 2 + 1);
                        // Pairs are averaged in both X and Y, so 1,000 points become 500 and an
                        // odd leftover last point is kept unchanged.
                        for (int i = 0; i + 1 < points.Count; i += 2)
                            compacted.Add(new DataPoint((points[i].X + points[i + 1].X) / 2, (points[i].Y + points[i + 1].Y) / 2));
                        if (points.Count % 2 == 1) compacted.Add(points[^1]);
                        points.Clear();
                        points.AddRange(compacted);
                        // Doubling the width after halving the points keeps new points at the same
                        // spacing as the compacted ones; each further cap hit doubles it again
                        // (0.5 s, 1 s, 2 s, and so on).
                        acc.Width *= 2;
                        AddLog($"Live chart: downsampled to {acc.Width:0.#}s per point to keep the full run visible");
                    }

                    acc.Sum = 0;
                    acc.Count = 0;
                }

                // The slot start only moves forward, so idle gaps are skipped rather than filled
                // with zero-valued slots.
                if (acc.SlotStart < 0 || slot > acc.SlotStart)
                    acc.SlotStart = slot;   // first sample ever, or a jump past idle slots
                acc.Sum += mbps;
                acc.Count++;
            }

            // Y axis rescale every 5th sample: the data top, capped at 1.3x the 95th
            // percentile so a lone spike is clipped, plus 20% headroom
            if (_ySampleCounter++ % 5 == 0)
            {
                var all = new List<double>();
                foreach (var series in _allSeries)
                    for (int i = 0; i < series.Points.Count; i++) all.Add(series.Points[i].Y);
                if (all.Count > 0)
                {
                    all.Sort();
                    double max = all[^1];
                    // Linear interpolation between ranks: with 21 values the index is 19.0 and p95
                    // is the 20th value; with 10 values the index is 8.55, blending the 9th and
                    // 10th values.
                    double idx = 0.95 * (all.Count - 1);
                    int lo = (int)idx;
                    double p95 = lo + 1 < all.Count ? all[lo] + (all[lo + 1] - all[lo]) * (idx - lo) : all[lo];
                    double cap = p95 * 1.3;
                    // Example: p95 of 100 Mb/s caps the top at 130, so a 400 Mb/s spike gives an
                    // axis maximum of 156 rather than 480.
                    double topY = max > cap ? cap : max;
                    // NaN hands the maximum back to OxyPlot's automatic range, which is needed
                    // when every point is zero, since a maximum of 0 would collapse the axis.
                    _yAxis.Maximum = topY > 0 ? topY * 1.2 : double.NaN;
                }
                else
                {
                    _yAxis.Maximum = double.NaN;   // auto again until data exists
                }
            }
            PlotModel.InvalidatePlot(true);
        }

        // A restarted run begins near zero: clear the previous run's charts and tallies
        // first, or they'd mislead about the new run
        if (_lastMetricElapsed >= 0 && sample.ElapsedSeconds < _lastMetricElapsed - 0.25)
            ClearMetricTiles();
        // Stored after the reset check, because ClearMetricTiles sets it to -1 and the current
        // sample must become the new baseline.
        _lastMetricElapsed = sample.ElapsedSeconds;

        AppendMetric(LatencyPlot, sample.ElapsedSeconds, sample.LatencyMs > 0 ? sample.LatencyMs : sample.IdleLatencyMs);
        if (ShowJitter)
            AppendMetric(JitterPlot, sample.ElapsedSeconds, sample.JitterMs);
        // Live bufferbloat estimate: load latency vs idle latency
        double bloat = sample.IdleLatencyMs > 0 && sample.LatencyMs > 0
            ? Math.Max(0, sample.LatencyMs - sample.IdleLatencyMs)
            : 0;
        AppendMetric(BufferbloatPlot, sample.ElapsedSeconds, bloat);

        // Only loaded samples with a positive latency count toward the running average, so
        // idle-only samples do not pull the badge down.
        if (sample.LatencyMs > 0) { _liveLatSum += sample.LatencyMs; _liveLatCount++; }
        if (_liveLatCount > 0)
            LatencyCardState = LiveTileState(_liveLatSum / _liveLatCount, _certThresholds.LatencyWarnMs, _certThresholds.LatencyFailMs);
        if (ShowJitter && sample.JitterMs > 0) { _liveJitSum += sample.JitterMs; _liveJitCount++; }
        if (_liveJitCount > 0)
            JitterCardState = LiveTileState(_liveJitSum / _liveJitCount, _certThresholds.JitterWarnMs, _certThresholds.JitterFailMs);
        // Zero bloat samples are left out, so the running average covers only samples where loaded
        // latency exceeded idle latency.
        if (bloat > 0) { _liveBloatSum += bloat; _liveBloatCount++; }
        if (_liveBloatCount > 0)
            BufferbloatCardState = LiveTileState(_liveBloatSum / _liveBloatCount, _certThresholds.BufferbloatWarnMs, _certThresholds.BufferbloatFailMs);

        // Progress bar runs to 95% at the end of the planned run; the last 5% is the
        // post-test cleanup
        if (_testDurationSeconds > 0)
        {
            // Capped at 100 so samples that arrive past the planned duration do not push the bar
            // over 95%.
            var protocolPct = Math.Min(sample.ElapsedSeconds / _testDurationSeconds * 100.0, 100.0);
            var pct = protocolPct * 0.95;
            ProgressPercent = pct;
            ProgressBarWidth = pct / 100.0 * ProgressBarMaxWidth;
            var elapsed = TimeSpan.FromSeconds(sample.ElapsedSeconds);
            var remaining = TimeSpan.FromSeconds(Math.Max(_testDurationSeconds - sample.ElapsedSeconds, 0));
            // From 99% of the planned time on, the clock text is replaced because the remaining
            // time would read zero while the run is still finishing.
            if (protocolPct >= 99.0)
                ProgressText = "Finalizing...";
            else
                ProgressText = $"{pct:F0}%  {FormatClock(elapsed)} / {FormatClock(TimeSpan.FromSeconds(_testDurationSeconds))}  ({FormatClock(remaining)} left)";
        }
    }

    // The post-test cleanup phase of the progress bar
    private void UpdateCleanupProgress(int percent, string text)
    {
        ProgressPercent = percent;
        ProgressBarWidth = percent / 100.0 * ProgressBarMaxWidth;
        ProgressText = text;
        StatusText = text;
    }

    // Every message is stored with a timestamp; the log keeps the latest 500
    private void AddLog(string message, string colorKey = "")
    {
        // Fallback classification for diagnostics that didn't pick a color themselves: a
        // DSCP result that was not applied, set by SetSocketOption only, or approximate
        // is shown in the Warning color
        if (string.IsNullOrEmpty(colorKey) && message.StartsWith("DSCP", StringComparison.Ordinal)
            && (message.Contains("not applied") || message.Contains("SetSocketOption only") || message.Contains("approximate")))
            colorKey = "Warning";

        // Only applied when the caller passed no color, so an explicit color always wins.
        if (string.IsNullOrEmpty(colorKey) && message.Contains("VERSION MISMATCH"))
            colorKey = "Warning";

        LogMessages.Add(new LogMessage { Text = $"[{DateTime.Now:HH:mm:ss}] {message}", ColorKey = colorKey });

        // Count unread messages while the Log tab isn't displayed
        if (SelectedTabIndex != 1)
            UnreadLogCount++;

        // The oldest entries are removed first, keeping the newest 500 in order.
        while (LogMessages.Count > 500)
            LogMessages.RemoveAt(0);
    }

    private static PlotModel CreateMetricPlot(OxyColor color)
    {
        var axisColor = OxyColor.FromRgb(144, 164, 174);

        var pm = new PlotModel
        {
            PlotAreaBorderThickness = new OxyThickness(0),
            Padding = new OxyThickness(0),
            PlotMargins = new OxyThickness(36, 10, 6, 4),
            Background = OxyColors.Transparent,
            TextColor = axisColor,
        };

        // Hidden time axis
        pm.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            IsZoomEnabled = false,
            IsPanEnabled = false,
            IsAxisVisible = false,
            MinimumPadding = 0,
            MaximumPadding = 0.02,
        });
        pm.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            IsZoomEnabled = false,
            IsPanEnabled = false,
            Minimum = 0,
            FontSize = 9,
            TextColor = axisColor,
            TicklineColor = OxyColor.FromAColor(40, OxyColors.Gray),
            MajorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = OxyColor.FromAColor(28, OxyColors.Gray),
            MinorGridlineStyle = LineStyle.None,
            AxislineStyle = LineStyle.None,
            MinimumPadding = 0,
            MaximumPadding = 0.15,
        });
        // AppendMetric and ClearMetricCharts use Series[0], so this must stay the first series
        // added.
        pm.Series.Add(new AreaSeries
        {
            Color = color,
            Fill = OxyColor.FromAColor(55, color),
            StrokeThickness = 1.6,
            LineJoin = LineJoin.Round,
        });
        return pm;
    }

    // Appends a point to a metric chart, keeping X strictly ascending and the point
    // count under the cap
    private static void AppendMetric(PlotModel pm, double x, double y)
    {
        // The first series of each metric plot is the area series added in CreateMetricPlot;
        // AreaSeries derives from LineSeries, so the cast holds.
        var series = (LineSeries)pm.Series[0];

        // A sample at the same or an earlier time than the last point overwrites that point's Y
        // and keeps its X, so X never goes backwards.
        if (series.Points.Count == 0 || x > series.Points[^1].X)
        {
            series.Points.Add(new DataPoint(x, y));
        }
        else
        {
            // Not past the last point: replace its value in place
            series.Points[^1] = new DataPoint(series.Points[^1].X, y);
        }

        // Unlike the throughput chart there is no slot width here, so after compaction each new
        // sample is still appended at its own time.
        if (series.Points.Count >= MaxChartPoints)
        {
            // Hard cap reached: average adjacent point pairs down to half
            var points = series.Points;
            var compacted = new List<DataPoint>(points.Count / 2 + 1);
            for (int i = 0; i + 1 < points.Count; i += 2)
                compacted.Add(new DataPoint((points[i].X + points[i + 1].X) / 2, (points[i].Y + points[i + 1].Y) / 2));
            if (points.Count % 2 == 1) compacted.Add(points[^1]);
            points.Clear();
            points.AddRange(compacted);
        }

        pm.InvalidatePlot(true);
    }

    // Running tiles show a muted badge while the test is still mid-run
    private static string LiveTileState(double value, double warn, double fail)
        => fail > 0 && value > fail ? "Fail" : warn > 0 && value > warn ? "Warn" : "Running";

    // Clears the three cert metric charts; the last sample's timestamp is forgotten so
    // the next sample isn't taken for a restarted run
    private void ClearMetricCharts()
    {
        foreach (var pm in new[] { LatencyPlot, JitterPlot, BufferbloatPlot })
        {
            ((LineSeries)pm.Series[0]).Points.Clear();
            pm.InvalidatePlot(true);
        }
        // With -1 the next sample cannot satisfy the restart check, whatever its elapsed time.
        _lastMetricElapsed = -1;
    }

    // Resets the aggregate tiles too - used when a test run is (re)started
    private void ClearMetricTiles()
    {
        ClearMetricCharts();
        _liveLatSum = _liveJitSum = _liveBloatSum = 0;
        _liveLatCount = _liveJitCount = _liveBloatCount = 0;
        BandwidthCardState = "Running";
        BufferbloatCardState = "Running"; BufferbloatCardValue = "--";
        RetransCardState = "Running"; RetransCardValue = "--"; RetransBarFraction = 0;
        PacketLossBarFraction = 0;
        LatencyCardState = "Running"; LatencyCardValue = "--";
        JitterCardState = "Running"; JitterCardValue = "--";
        PacketLossCardState = "Running"; PacketLossCardValue = "--";
        IntegrityCardState = "Running"; IntegrityCardValue = "--";
    }

    // Dashed warn (orange) and fail (red) threshold lines on the three metric charts
    private void UpdateMetricThresholdLines()
    {
        void Set(PlotModel pm, double warn, double fail)
        {
            void Line(double y, OxyColor color)
            {
                pm.Annotations.Add(new LineAnnotation
                {
                    Type = LineAnnotationType.Horizontal,
                    Y = y,
                    Color = color,
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1,
                });
            }

            // Cleared first so repeated calls replace the lines rather than stacking duplicates.
            pm.Annotations.Clear();
            if (warn > 0)
                Line(warn, OxyColor.FromAColor(150, OxyColors.Orange));
            if (fail > 0)
                Line(fail, OxyColor.FromAColor(150, OxyColors.Red));
        }

        Set(LatencyPlot, _certThresholds.LatencyWarnMs, _certThresholds.LatencyFailMs);
        Set(JitterPlot, _certThresholds.JitterWarnMs, _certThresholds.JitterFailMs);
        Set(BufferbloatPlot, _certThresholds.BufferbloatWarnMs, _certThresholds.BufferbloatFailMs);
    }

    // Final values and verdicts of the metric tiles from all of a run's results.
    // TCP-only runs read "0% (TCP)" for packet loss
    private void UpdateMetricCards(List<TestResult> results)
    {
        // Latency: the worst loaded average decides the verdict; the tile reads
        // "avg idle / worst loaded" when the two differ by more than 0.5 ms
        var idles = results.Where(r => r.IdleLatencyMs > 0).Select(r => r.IdleLatencyMs).ToList();
        var loadedLats = results.Where(r => r.AverageLatencyMs > 0).Select(r => r.AverageLatencyMs).ToList();
        if (loadedLats.Count > 0)
        {
            var worst = loadedLats.Max();
            var avg = idles.Count > 0 ? idles.Average() : 0;
            // With idle 12.3 ms and worst loaded 40.0 ms the tile reads "12.3 / 40.0 ms"; within
            // 0.5 ms it reads the loaded value alone, as "12.40 ms".
            LatencyCardValue = avg > 0 && Math.Abs(worst - avg) > 0.5
                ? $"{avg:F1} / {worst:F1} ms" : $"{worst:F2} ms";
            LatencyCardState = _certThresholds.LatencyFailMs > 0 && worst > _certThresholds.LatencyFailMs ? "Fail"
                : _certThresholds.LatencyWarnMs > 0 && worst > _certThresholds.LatencyWarnMs ? "Warn" : "Pass";
        }
        else
        {
            // No latency data: the value reads N/A and the badge stays "Pass"
            LatencyCardValue = "N/A";
            LatencyCardState = "Pass";
        }

        // Jitter: the worst result decides; N/A when no result measured it
        var jitters = results.Where(r => r.JitterMs > 0).Select(r => r.JitterMs).ToList();
        if (jitters.Count > 0)
        {
            var max = jitters.Max();
            JitterCardValue = $"{max:F2} ms";
            JitterCardState = _certThresholds.JitterFailMs > 0 && max > _certThresholds.JitterFailMs ? "Fail"
                : _certThresholds.JitterWarnMs > 0 && max > _certThresholds.JitterWarnMs ? "Warn" : "Pass";
        }
        else
        {
            JitterCardValue = "N/A";
            JitterCardState = "Pass";
        }

        var udpResults = results.Where(r => r.Protocol == TestProtocol.UDP).ToList();
        if (udpResults.Count > 0)
        {
            var maxLoss = udpResults.Max(r => r.PacketLossPercent);
            PacketLossCardValue = FormatLoss(maxLoss);
            // Loss uses its own threshold with no warn step: equal to the threshold still passes.
            PacketLossCardState = maxLoss <= _packetLossThreshold ? "Pass" : "Fail";
        }
        else
        {
            PacketLossCardValue = "0% (TCP)";
            PacketLossCardState = "Pass";
        }

        long totalPackets = results.Sum(r => r.TotalPacketsChecked);
        long totalCorrupt = results.Sum(r => r.CorruptPackets);
        if (totalPackets > 0)
        {
            IntegrityCardValue = totalCorrupt > 0 ? $"FAIL ({totalCorrupt:N0})" : "PASS";
            // A non-zero corrupt count can still show a "Pass" badge while the value reads FAIL,
            // as long as it stays within the integrity threshold.
            IntegrityCardState = totalCorrupt <= _integrityThreshold ? "Pass" : "Fail";
        }
        else
        {
            IntegrityCardValue = "PASS";
            IntegrityCardState = "Pass";
        }

        if (idles.Count > 0 && loadedLats.Count > 0)
        {
            // Bufferbloat here is the worst loaded average minus the mean idle latency, floored at
            // 0: 45 ms loaded against 15 ms idle gives 30 ms.
            var bloat = Math.Max(0, loadedLats.Max() - idles.Average());
            BufferbloatCardValue = $"{bloat:F0} ms";
            BufferbloatCardState = _certThresholds.BufferbloatFailMs > 0 && bloat > _certThresholds.BufferbloatFailMs ? "Fail"
                : _certThresholds.BufferbloatWarnMs > 0 && bloat > _certThresholds.BufferbloatWarnMs ? "Warn" : "Pass";
        }
        else
        {
            BufferbloatCardValue = "N/A";
            BufferbloatCardState = "Pass";
        }

        // Retransmit rate tile and its meter bar: the worst observed rate against the
        // fail threshold
        var worstRetrans = results.Count > 0 ? results.Max(CertificationVerdict.RetransmitRatePercent) : 0;
        RetransCardValue = worstRetrans > 0 ? $"{worstRetrans:F2} %" : "0 %";
        // Fill fraction of the bar is the rate as a share of the fail threshold, capped at 1; 1.5%
        // against a 3% threshold fills half the bar.
        RetransBarFraction = _certThresholds.RetransFailPct > 0 ? Math.Min(1.0, worstRetrans / _certThresholds.RetransFailPct) : 0;
        RetransCardState = _certThresholds.RetransFailPct > 0 && worstRetrans > _certThresholds.RetransFailPct ? "Fail"
            : _certThresholds.RetransWarnPct > 0 && worstRetrans > _certThresholds.RetransWarnPct ? "Warn" : "Pass";

        // UDP loss meter bar: worst loss against the loss fail threshold
        var worstLoss = udpResults.Count > 0 ? udpResults.Max(r => r.PacketLossPercent) : 0;
        PacketLossBarFraction = _certThresholds.LossFailPercent > 0 ? Math.Min(1.0, worstLoss / _certThresholds.LossFailPercent) : 0;
        // Results that moved no bytes are skipped so an empty run does not fail the bandwidth
        // tile.
        BandwidthCardState = results.Any(r => r.TotalBytes > 0 && !CertificationVerdict.MeetsThroughputFloor(r, _certThresholds)) ? "Fail"
            : results.Any(r => r.TotalBytes > 0 && !CertificationVerdict.MeetsThroughputWarn(r, _certThresholds)) ? "Warn" : "Pass";
    }
}
