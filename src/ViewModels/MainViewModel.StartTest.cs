/*
 * Runs one throughput test from the current UI settings and turns its outcome into result lines,
 * log text, chart annotations, metric cards and reports. A re-entry check and an atomic
 * _testRunning gate admit one run at a time. Any earlier run is cancelled and awaited before a new
 * CancellationTokenSource is created. RunMeasurementLoopAsync runs off the UI thread and fills the
 * shared allResults list. After it ends, the finally block restores run state before any result is
 * formatted, so the UI is idle again while statistics, grading, PDF saving, export and logging
 * happen. ResultLines is kept to about 2000 entries by dropping the oldest ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using SpeedTest.Models;
using SpeedTest.Network;
using SpeedTest.Services;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The toolkit generates a bindable command from this method. A second invocation during a run,
    /// a certification or an auto-detect returns at once, and the atomic _testRunning gate below
    /// catches a start that slips past these flag checks.
    /// </summary>
    [RelayCommand]
    private async Task StartTest()
    {
        // A rejected start returns before anything is changed, so progress, cards and result lines
        // keep the previous run's state.
        if (IsRunning || IsCertifying || IsAutoDetectingRampUp || IsAutoDetectingMtu) return;
        // Duration is checked before the gate is taken, so an over-long request only sets
        // StatusText and never holds _testRunning.
        var duration = GetDuration();
        if (duration > TestConfig.MaxDuration)
        {
            StatusText = "Duration exceeds 720 hour maximum";
            return;
        }
        // CompareExchange sets _testRunning from 0 to 1 in one step, and only the caller that saw
        // 0 goes on. The finally block near the end resets it to 0.
        if (Interlocked.CompareExchange(ref _testRunning, 1, 0) != 0) return;
        ProgressPercent = 0;
        ProgressBarWidth = 0;
        ProgressText = "";
        StatusText = "Starting...";
        ShowSaveReportLink = false;
        ShowOpenReportLink = false;
        // This run is now the latest, so Save Report no longer offers an earlier certification.
        _lastCertificationResults = null;

        // Cancel and wait for any previous test to finish
        if (_runningTestTask != null)
        {
            // Cancels the old run's token and waits for its task, so two measurement loops never
            // write to the same UI state. Exceptions from the old run are discarded because this
            // run replaces its output.
            _cts?.Cancel();
            StatusText = "Waiting for previous test to stop...";
            try { await _runningTestTask; } catch { }
            _runningTestTask = null;
        }
        // The field is set to null before the old source is disposed, so code reading _cts never
        // gets a disposed source. The new source belongs to this run and is captured below as
        // capturedCts.
        Interlocked.Exchange(ref _cts, null)?.Dispose();
        _cts = new CancellationTokenSource();
        IsRunning = true;
        StatusText = "Preparing test...";
        // A separator is drawn only when earlier output exists. The oldest lines are dropped first
        // so that at most 2000 remain, and the list is trimmed again after this run's results are
        // added.
        if (ResultLines.Count > 0)
        {
            while (ResultLines.Count > 2000)
                ResultLines.RemoveAt(0);
            ResultLines.Add(new ResultLine { Text = "" });
            ResultLines.Add(new ResultLine { Text = "═══════════════════════════════════════════", ColorKey = "ResultSeparator" });
            ResultLines.Add(new ResultLine { Text = "" });
        }

        // Both expands to TCP followed by UDP, which gives the loop two protocols and allResults
        // up to two entries. Any other choice runs only that protocol.
        var protocols = SelectedProtocol == TestProtocol.Both
            ? new[] { TestProtocol.TCP, TestProtocol.UDP }
            : new[] { SelectedProtocol };

        var protocolLabel = SelectedProtocol == TestProtocol.Both
            ? "TCP + UDP" : SelectedProtocol.ToString();
        var dur = GetDuration();
        // Picks the largest unit that reaches 1. For example, 90 minutes gives TotalHours 1.5 and
        // prints "1.5 hours", and 45 seconds prints "45 sec". F0 rounds, so 59.6 seconds stays
        // under a minute and prints "60 sec".
        var durationSummary = dur.TotalHours >= 1
            ? $"{dur.TotalHours:F1} hours"
            : dur.TotalMinutes >= 1
                ? $"{dur.TotalMinutes:F0} min"
                : $"{dur.TotalSeconds:F0} sec";
        // For Custom, the fill byte is printed as two upper-case hex digits, so a CustomByte of 10
        // shows as "Custom (0x0A)".
        var patternLabel = SelectedPattern == DataPattern.Custom
            ? $"{SelectedPattern} (0x{CustomByte:X2})"
            : $"{SelectedPattern}";

        var now = DateTime.Now;
        var nowStr = now.ToString("yyyy-MM-dd HH:mm:ss");
        // --- Test Configuration block ---
        ResultLines.Add(new ResultLine { Text = "--- Test Configuration ---", ColorKey = "ResultHeader" });
        ResultLines.Add(new ResultLine { Text = "" });
        ResultLines.Add(new ResultLine { Text = $"  Target:      {Host}:{Port}", ColorKey = "Accent" });
        ResultLines.Add(new ResultLine { Text = $"  Protocol:    {protocolLabel}" });
        ResultLines.Add(new ResultLine { Text = $"  Direction:   {SelectedDirection}" });
        ResultLines.Add(new ResultLine { Text = $"  Duration:    {durationSummary}" });
        ResultLines.Add(new ResultLine { Text = $"  Streams:     {Streams}" });
        // Packet size, DF and ramp-up apply only to UDP, so they are listed for UDP and Both runs.
        if (SelectedProtocol == TestProtocol.UDP || SelectedProtocol == TestProtocol.Both)
        {
            ResultLines.Add(new ResultLine { Text = $"  Packet Size: {PacketSize} bytes" });
            ResultLines.Add(new ResultLine { Text = $"  DF Bit:      {(DontFragment ? "ON" : "OFF")}" });
            ResultLines.Add(new ResultLine { Text = $"  Ramp-Up:     {UdpRampUpMs}ms" });
        }
        ResultLines.Add(new ResultLine { Text = $"  Pattern:     {patternLabel}" });
        ResultLines.Add(new ResultLine { Text = $"  Shaping:     {FormatShapingSummary()}" });
        ResultLines.Add(new ResultLine { Text = $"  Omit:        {(OmitSeconds > 0 ? $"{OmitSeconds}s warmup" : "None")}" });
        // The optional settings below are listed only when they differ from their default: DSCP
        // and buffer when non-zero, termination when it is not Duration, and bind when a specific
        // address is chosen.
        if (DscpValue > 0) ResultLines.Add(new ResultLine { Text = $"  DSCP:        {DscpHelper.DscpName(DscpValue)} ({DscpValue})" });
        if (SocketBufferSizeKB > 0) ResultLines.Add(new ResultLine { Text = $"  Buffer:      {SocketBufferSizeKB} KB" });
        if (SelectedTerminationMode != TerminationMode.Duration)
            ResultLines.Add(new ResultLine { Text = $"  Terminate:   {SelectedTerminationMode}" });
        if (!string.IsNullOrEmpty(BindAddress) && BindAddress != "All Interfaces")
            ResultLines.Add(new ResultLine { Text = $"  Bind:        {BindAddress}" });
        ResultLines.Add(new ResultLine { Text = $"  Started:     {nowStr}" });
        if (SelectedProtocol == TestProtocol.UDP || SelectedProtocol == TestProtocol.Both)
        {
            // 1472 is the UDP payload that fits a 1500-byte Ethernet MTU after the 20-byte IPv4
            // header and 8-byte UDP header. Larger sizes get a warning, and a second warning is
            // added when DF is set. Each warning also goes to the log with its leading indent
            // trimmed.
            if (PacketSize > 1472)
            {
                ResultLines.Add(new ResultLine { Text = "" });
                var warn = $"  Warning: Packet size ({PacketSize}) exceeds typical MTU (1500).";
                ResultLines.Add(new ResultLine { Text = warn, ColorKey = "Warning" });
                AddLog(warn.Trim());
                if (DontFragment)
                {
                    var dfWarn = "  With DF flag ON, oversized packets may be dropped.";
                    ResultLines.Add(new ResultLine { Text = dfWarn, ColorKey = "Warning" });
                    AddLog(dfWarn.Trim());
                }
            }
        }
        ResultLines.Add(new ResultLine { Text = "" });
        // The failure and success paths both find this placeholder by searching for
        // "Connecting..." and remove it, so its text must keep containing that word.
        ResultLines.Add(new ResultLine { Text = "  Connecting...", ColorKey = "ResultTimestamp" });
        HasResults = true;

        // Initialize metric cards as test starts
        LatencyCardState = "Running";
        // Cards stay "Running" until the run ends. They go back to "Idle"/"--" on cancellation or
        // exception, and UpdateMetricCards fills them when results exist.
        LatencyCardValue = "Running";
        JitterCardState = "Running";
        JitterCardValue = "Running";
        PacketLossCardState = "Running";
        PacketLossCardValue = "Running";
        IntegrityCardState = "Running";
        IntegrityCardValue = "Running";
        // A Both run shows separate TCP and UDP statuses that start as Pending. A single-protocol
        // run uses SingleProtocolStatus instead. The finally block hides both.
        if (SelectedProtocol == TestProtocol.Both)
        {
            ShowBothProtocolStatus = true;
            TcpTestStatus = "Pending";
            UdpTestStatus = "Pending";
            SingleProtocolStatus = "";
        }
        else
        {
            ShowBothProtocolStatus = false;
            TcpTestStatus = "";
            UdpTestStatus = "";
            SingleProtocolStatus = "Running";
        }
        // The returned task is not awaited, so the test goes ahead while the chat connection is
        // attempted.
        Chat.AutoConnectAsync(Host, Port);

        // Monitor client machine CPU during test to detect saturation
        _clientCpuMonitor?.Dispose();
        // The previous monitor is disposed first so that only one monitor raises alerts. The
        // warning list belongs to this run and is passed to the measurement loop, and each alert
        // adds to it through RecordClientCpuWarning. The monitor is disposed and cleared in the
        // finally block.
        _clientCpuMonitor = new CpuMonitorService(90);
        var clientCpuWarnings = new List<string>();
        _clientCpuMonitor.OnHighCpuAlert += (cpuPct) => RecordClientCpuWarning(clientCpuWarnings, cpuPct);
        _clientCpuMonitor.Start();

        // The measurement loop gets this list and writes to it off the UI thread. This method
        // reads it only after awaiting the task, and its count decides between the failure path
        // and the results section.
        var allResults = new List<(TestResult result, TestConfig config)>();
        var wasCancelled = false;

        // Capture cts reference so we can reset state if the entire task gets cancelled
        // before the async lambda body runs
        var capturedCts = _cts;

        // Calculate byte termination target
        long terminationBytes = 0;
        // The byte target is used only in Bytes mode and stays 0 otherwise. For example, 2.5 GB is
        // 2.5 × 1073741824 = 2684354560 bytes. An unknown unit label falls back to MB, and the
        // long cast drops any fraction of a byte.
        if (SelectedTerminationMode == TerminationMode.Bytes)
        {
            double value = TerminationBytesValue;
            string unitLabel = SelectedTerminationBytesUnit;
            long multiplier = unitLabel switch
            {
                "KB" => 1024L, "MB" => 1048576L, "GB" => 1073741824L, _ => 1048576L
            };
            terminationBytes = (long)(value * multiplier);
        }

        // The config handed to the loop clamps Streams to 1..8, so 12 becomes 8 and 0 becomes 1.
        // It maps the "All Interfaces" choice to an empty bind address.
        var baseConfig = new TestConfig
        {
            Direction = SelectedDirection,
            Port = Port,
            Duration = duration,
            DataPattern = SelectedPattern,
            CustomByte = CustomByte,
            Host = Host,
            Streams = Math.Clamp(Streams, 1, 8),
            PacketSize = PacketSize,
            DontFragment = DontFragment,
            BandwidthLimitBps = GetShapingBps(),
            BandwidthLimitUpBps = GetUploadShapingBps(),
            OmitSeconds = OmitSeconds,
            DscpValue = DscpValue,
            SocketBufferSizeKB = SocketBufferSizeKB,
            TerminationMode = SelectedTerminationMode,
            TerminationBytes = terminationBytes,
            TerminationPackets = TerminationPackets,
            BindAddress = BindAddress == "All Interfaces" ? "" : BindAddress,
            UdpRampUpMs = UdpRampUpMs
        };
        // Passed to the loop so it knows that it is running one protocol of a two-protocol run.
        var isBothRun = SelectedProtocol == TestProtocol.Both;

        // The loop runs on the thread pool and gets the captured source rather than the _cts
        // field, so a later start that replaces _cts does not change this run's token. Passing the
        // token to Task.Run makes the task cancelled if the token fires before the lambda starts.
        _runningTestTask = Task.Run(() => RunMeasurementLoopAsync(protocols, capturedCts, baseConfig,
            duration, isBothRun, clientCpuWarnings, allResults), capturedCts.Token);

        try
        {
            // ThrowIfCancellationRequested turns a loop that returned normally after a cancel into
            // the cancelled path, so wasCancelled is set either way.
            await _runningTestTask;
            capturedCts.Token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not an error. Cards are reset, and any partial results in allResults
            // are still formatted after the finally block.
            wasCancelled = true;
            StatusText = "Test cancelled";
            LatencyCardState = "Idle";
            LatencyCardValue = "--";
            JitterCardState = "Idle";
            JitterCardValue = "--";
            PacketLossCardState = "Idle";
            PacketLossCardValue = "--";
            IntegrityCardState = "Idle";
            IntegrityCardValue = "--";
            ShowBothProtocolStatus = false;
            SingleProtocolStatus = "";
        }
        catch (Exception ex)
        {
            // Any other exception is shown as a connection failure in the status, the log and the
            // result lines. The finally block then decides from the result count whether the
            // failure block is added.
            var errorMsg = $"Connection failed: {ex.Message}";
            StatusText = errorMsg;
            AddLog(errorMsg, "");
            ResultLines.Add(new ResultLine { Text = errorMsg, ColorKey = "Error" });
            HasResults = true;
            LatencyCardState = "Idle";
            LatencyCardValue = "--";
            JitterCardState = "Idle";
            JitterCardValue = "--";
            PacketLossCardState = "Idle";
            PacketLossCardValue = "--";
            IntegrityCardState = "Idle";
            IntegrityCardValue = "--";
            ShowBothProtocolStatus = false;
            SingleProtocolStatus = "";
        }
        finally
        {
            // Only a run that produced no results and was not cancelled counts as failed. An
            // exception after at least one protocol finished keeps those results and goes on to
            // formatting.
            var failed = allResults.Count == 0 && !wasCancelled;
            if (failed)
            {
                // An exception message already set "Connection failed: …", so the status is
                // overwritten only when it holds something else.
                if (!StatusText.StartsWith("Connection failed"))
                    StatusText = "Connection failed";
                // Removes the most recent "Connecting..." placeholder so the failure block takes
                // its place.
                var connectingLine = ResultLines.LastOrDefault(r => r.Text.Contains("Connecting..."));
                if (connectingLine != null) ResultLines.Remove(connectingLine);
                ResultLines.Add(new ResultLine { Text = "" });
                ResultLines.Add(new ResultLine { Text = "--- Connection Failed ---", ColorKey = "Error" });
                ResultLines.Add(new ResultLine { Text = "" });
                ResultLines.Add(new ResultLine { Text = $"  Could not connect to {baseConfig.Host}:{baseConfig.Port}", ColorKey = "Error" });
                ResultLines.Add(new ResultLine { Text = $"  Failed:     {DateTime.Now:yyyy-MM-dd HH:mm:ss}", ColorKey = "ResultTimestamp" });
                // Tab 0 shows the results, so the unread badge counts up only when another tab is
                // visible.
                if (SelectedTabIndex != 0) UnreadResultCount++;
            }
            // Progress is full only for a completed run: failed or cancelled runs show 0 and an
            // empty bar, and the text reads "Failed", "" or "Complete".
            ProgressPercent = failed || wasCancelled ? 0 : 100;
            ProgressBarWidth = failed || wasCancelled ? 0 : ProgressBarMaxWidth;
            ProgressText = failed ? "Failed" : wasCancelled ? "" : "Complete";
            _clientCpuMonitor?.Dispose();
            _clientCpuMonitor = null;
            // Clearing the task means the next start does not wait on a run that has already
            // ended.
            _runningTestTask = null;
            IsRunning = false;
            // The gate opens only after IsRunning is false and the monitor is gone, so the next
            // run starts from reset state.
            Interlocked.Exchange(ref _testRunning, 0);
            ShowBothProtocolStatus = false;
            SingleProtocolStatus = "";
        }

        // Formatting happens after the finally block, so the UI is already idle. A cancelled run
        // with partial results still gets here.
        if (allResults.Count > 0)
        {
            UpdateCleanupProgress(98, "Processing results...");
            var pending = ResultLines.LastOrDefault(r => r.Text.Contains("Connecting..."));
            if (pending != null) ResultLines.Remove(pending);
            ResultLines.Add(new ResultLine { Text = "--- Test Results ---", ColorKey = "ResultHeader" });
            ResultLines.Add(new ResultLine { Text = "" });

            // The omit filter runs on every result before any statistic or sample is read below,
            // so all numbers leave out the warm-up.
            foreach (var (result, _) in allResults)
                ApplyOmitFilter(result, OmitSeconds);

            var first = true;
            foreach (var (result, config) in allResults)
            {
                // Protocol headers are added only when there are two results (a Both run). The
                // blank line before a header is skipped for the first result.
                if (allResults.Count > 1)
                {
                    if (!first) { ResultText += "\n"; ResultLines.Add(new ResultLine { Text = "" }); }
                    var protoHeader = $"--- {result.Protocol} ---";
                    ResultText += protoHeader + "\n";
                    ResultLines.Add(new ResultLine { Text = protoHeader });
                    ResultLines.Add(new ResultLine { Text = "" });
                }
                first = false;

                // Bidirectional: show separate upload/download lines when samples contain both directions
                if (config.Direction == TestDirection.Bidirectional && result.Samples.Count > 0)
                {
                    // Bidirectional samples mix both directions, so each direction is filtered and
                    // summarised separately.
                    var uploadSamples = result.Samples.Where(IsMeasuredUploadSample).ToList();
                    var downloadSamples = result.Samples.Where(IsMeasuredDownloadSample).ToList();

                    var upValues = uploadSamples.Select(s => s.BitsPerSecond).ToList();
                    // LINQ Average, Min and Max throw on empty sequences, so a direction without
                    // measured samples reports 0.
                    double upAvg = upValues.Count > 0 ? upValues.Average() : 0;
                    double upMin = upValues.Count > 0 ? upValues.Min() : 0;
                    double upMax = upValues.Count > 0 ? upValues.Max() : 0;

                    var dlValues = downloadSamples.Select(s => s.BitsPerSecond).ToList();
                    double dlAvg = dlValues.Count > 0 ? dlValues.Average() : 0;
                    double dlMin = dlValues.Count > 0 ? dlValues.Min() : 0;
                    double dlMax = dlValues.Count > 0 ? dlValues.Max() : 0;

                    // Download is listed before upload, and the same order is used in the log
                    // lines below.
                    ResultLines.Add(new ResultLine { Text = "  ↓ Download", ColorKey = "DownloadColor" });
                    AddResultLine("    Average:   " + FormatBps(dlAvg), "ResultAccent");
                    AddResultLine("    Min:       " + FormatBps(dlMin), "ResultAccent");
                    AddResultLine("    Max:       " + FormatBps(dlMax), "ResultAccent");
                    ResultLines.Add(new ResultLine { Text = "" });
                    ResultLines.Add(new ResultLine { Text = "  ↑ Upload", ColorKey = "UploadColor" });
                    AddResultLine("    Average:   " + FormatBps(upAvg), "ResultAccent");
                    AddResultLine("    Min:       " + FormatBps(upMin), "ResultAccent");
                    AddResultLine("    Max:       " + FormatBps(upMax), "ResultAccent");
                    ResultLines.Add(new ResultLine { Text = "" });
                    // Bytes are divided by 1024 twice, so 524288000 bytes prints "500.00 MB".
                    AddResultLine($"Total:       {result.TotalBytes / 1024.0 / 1024.0:F2} MB", "ResultLabel");
                }
                else
                {
                    // Results that are not bidirectional use the result's own average, minimum and
                    // maximum.
                    AddResultLine("Average:     " + FormatBps(result.AverageBitsPerSecond), "ResultAccent");
                    AddResultLine("Min:         " + FormatBps(result.MinBitsPerSecond), "ResultAccent");
                    AddResultLine("Max:         " + FormatBps(result.MaxBitsPerSecond), "ResultAccent");
                    AddResultLine($"Total:       {result.TotalBytes / 1024.0 / 1024.0:F2} MB", "ResultLabel");
                }
                // Worked cases: idle 10, post-idle 10.5 and loaded 11 give showIdleOnly true and
                // showIdleLoaded false (gap 1 ≤ 2), so one "11.00 ms" line is shown. With loaded
                // 15 the gap is 5, so idle and loaded are both shown. With post-idle 0,
                // showIdleOnly is false, and any idle value above 0 is shown next to the loaded
                // value.
                var showIdleOnly = result.IdleLatencyMs > 0 &&
                                   result.PostIdleLatencyMs > 0 &&
                                   Math.Abs(result.IdleLatencyMs - result.PostIdleLatencyMs) < 1.0;
                var showIdleLoaded = result.IdleLatencyMs > 0 &&
                                     (result.AverageLatencyMs - result.IdleLatencyMs) > 2;
                var showIdleLat = !showIdleOnly || showIdleLoaded;

                if (showIdleLat && result.IdleLatencyMs > 0)
                    AddResultLine($"Latency:     {result.IdleLatencyMs:F2} ms idle, {result.AverageLatencyMs:F2} ms loaded", "ResultLatency");
                else
                    AddResultLine($"Latency:     {result.AverageLatencyMs:F2} ms", "ResultLatency");
                AddResultLine("Duration:    " + FormatTestDuration(result.Duration), "ResultLabel");

                // The log line follows the same idle/loaded choice as the result line above.
                var latLine = showIdleLat && result.IdleLatencyMs > 0
                    ? $"Latency: {result.IdleLatencyMs:F2} ms idle, {result.AverageLatencyMs:F2} ms loaded"
                    : $"Latency: {result.AverageLatencyMs:F2} ms";

                // Build lean log lines for this protocol result
                var logLines = new List<string>();
                // Log lines repeat the displayed statistics without column padding and are
                // appended to ResultText.
                if (config.Direction == TestDirection.Bidirectional && result.Samples.Count > 0)
                {
                    var us = result.Samples.Where(IsMeasuredUploadSample).ToList();
                    var ds = result.Samples.Where(IsMeasuredDownloadSample).ToList();
                    var uv = us.Select(s => s.BitsPerSecond).ToList();
                    var dv = ds.Select(s => s.BitsPerSecond).ToList();
                    double logUpAvg = uv.Count > 0 ? uv.Average() : 0;
                    double logUpMin = uv.Count > 0 ? uv.Min() : 0;
                    double logUpMax = uv.Count > 0 ? uv.Max() : 0;
                    double logDlAvg = dv.Count > 0 ? dv.Average() : 0;
                    double logDlMin = dv.Count > 0 ? dv.Min() : 0;
                    double logDlMax = dv.Count > 0 ? dv.Max() : 0;
                    logLines.Add("↓ Download");
                    logLines.Add("  Average: " + FormatBps(logDlAvg));
                    logLines.Add("  Min: " + FormatBps(logDlMin));
                    logLines.Add("  Max: " + FormatBps(logDlMax));
                    logLines.Add("↑ Upload");
                    logLines.Add("  Average: " + FormatBps(logUpAvg));
                    logLines.Add("  Min: " + FormatBps(logUpMin));
                    logLines.Add("  Max: " + FormatBps(logUpMax));
                    logLines.Add($"Total: {result.TotalBytes / 1024.0 / 1024.0:F2} MB");
                }
                else
                {
                    logLines.Add("Average: " + FormatBps(result.AverageBitsPerSecond));
                    logLines.Add("Min: " + FormatBps(result.MinBitsPerSecond));
                    logLines.Add("Max: " + FormatBps(result.MaxBitsPerSecond));
                    logLines.Add($"Total: {result.TotalBytes / 1024.0 / 1024.0:F2} MB");
                }
                logLines.Add(latLine);
                logLines.Add("Duration: " + FormatTestDuration(result.Duration));

                if (result.Protocol == TestProtocol.UDP)
                {
                    // Jitter and loss are reported only for UDP results.
                    var jitterLine = $"Jitter:      {result.JitterMs:F2} ms";
                    var lossLine = $"Packet Loss: {FormatLoss(result.PacketLossPercent)}";
                    // Loss is rounded to two decimals before the threshold check. With a threshold
                    // of 1.0, for example, 1.004 rounds to 1.00 and stays ResultLabel, while 1.006
                    // rounds to 1.01 and turns Error.
                    var lossColorKey = Math.Round(result.PacketLossPercent, 2) > _packetLossThreshold
                        ? "Error" : "ResultLabel";
                    AddResultLine(jitterLine, "ResultLatency");
                    AddResultLine(lossLine, lossColorKey);
                    logLines.Add($"Jitter: {result.JitterMs:F2} ms");
                    logLines.Add("Packet Loss: " + FormatLoss(result.PacketLossPercent));

                    // With oversized packets, any loss gets an MTU note. Zero loss with DF off
                    // gets a fragmentation note. Zero loss with DF on gets no note.
                    if (result.PacketLossPercent > 0 && config.PacketSize > 1472)
                    {
                        AddResultLine("Note:        Large packet size may have caused loss due to MTU limits.", "Warning");
                        logLines.Add("Note: Large packet size may have caused loss due to MTU limits.");
                    }
                    else if (result.PacketLossPercent == 0 && config.PacketSize > 1472 && !config.DontFragment)
                    {
                        AddResultLine("Note:        Packets likely fragmented at IP layer (DF=OFF, size > MTU).", "ResultTimestamp");
                        logLines.Add("Note: Packets likely fragmented at IP layer (DF=OFF, size > MTU).");
                    }
                }

                // Show byte integrity results
                if (result.TotalPacketsChecked > 0)
                {
                    // Integrity is reported only when the result checked at least one packet. Any
                    // corrupt packet fails it and shows the count with thousands separators.
                    var hasCorrupt = result.CorruptPackets > 0;
                    var integrityLine = hasCorrupt
                        ? $"Integrity:   FAIL ({result.CorruptPackets:N0} corrupt)"
                        : "Integrity:   PASS";
                    AddResultLine(integrityLine, hasCorrupt ? "Error" : "Success");
                    logLines.Add(hasCorrupt ? $"Integrity: FAIL ({result.CorruptPackets:N0} corrupt)" : "Integrity: PASS");
                }

                // TCP-specific metrics
                if (result.TcpConnectionTimeMs > 0)
                {
                    // Connect time and retransmits are listed only when above zero, and
                    // retransmits use the Warning colour.
                    AddResultLine($"TCP Connect: {result.TcpConnectionTimeMs:F2} ms", "ResultLabel");
                    logLines.Add($"TCP Connect: {result.TcpConnectionTimeMs:F2} ms");
                }
                if (result.TcpRetransmits > 0)
                {
                    AddResultLine($"Retransmits: {result.TcpRetransmits:N0}", "Warning");
                    logLines.Add($"Retransmits: {result.TcpRetransmits:N0}");
                }

                // Each result gets its own pass/fail from the certification thresholds, so a Both
                // run can show PASS for one protocol and FAIL for the other.
                var isFail = !CertificationVerdict.IsTestPass(result, _certThresholds);
                var passText = isFail ? "Result:      FAIL" : "Result:      PASS";
                var passKey = isFail ? "Error" : "Success";
                AddResultLine(passText, passKey);
                logLines.Add(isFail ? "Result: FAIL" : "Result: PASS");

                // ResultText collects every result's log block, one line per entry, and each block
                // ends with a newline.
                ResultText += string.Join("\n", logLines) + "\n";
            }

            // The omit note is always added when warm-up is omitted. The shaded band appears only
            // on chart styles with an x-axis.
            if (OmitSeconds > 0)
            {
                if (SelectedChartStyle != ChartStyle.Gauge)
                {
                    // Shades x = 0 to OmitSeconds behind the series, marking the span left out of
                    // the statistics.
                    PlotModel.Annotations.Add(new RectangleAnnotation
                    {
                        MinimumX = 0,
                        MaximumX = OmitSeconds,
                        Fill = OxyColor.FromAColor(40, OxyColors.Gray),
                        Text = "Omitted",
                        TextColor = OxyColor.FromAColor(120, OxyColors.Gray),
                        FontSize = 10,
                        Layer = AnnotationLayer.BelowSeries
                    });
                    PlotModel.InvalidatePlot(true);
                }

                ResultLines.Add(new ResultLine { Text = "" });
                ResultLines.Add(new ResultLine { Text = $"  Note: First {OmitSeconds}s excluded from statistics (omit warmup)", ColorKey = "ResultTimestamp" });
            }

            // Add per-interval average reference lines (only for non-gauge charts with data)
            if (SelectedChartStyle != ChartStyle.Gauge && allResults.Count > 0)
            {
                // Each result adds its own average lines, so a Both run can draw one line per
                // protocol or per direction.
                foreach (var (result, config) in allResults)
                {
                    if (config.Direction == TestDirection.Bidirectional && result.Samples.Count > 0)
                    {
                        // Upload intervals and download intervals separately
                        var ulSamples = result.Samples.Where(IsMeasuredUploadSample).ToList();
                        var dlSamples = result.Samples.Where(IsMeasuredDownloadSample).ToList();

                        // -1 stands for "no samples", and the > 0 checks below then skip that
                        // direction's line.
                        double ulAvgMbps = ulSamples.Count > 0 ? ulSamples.Average(s => s.BitsPerSecond) / 1_000_000.0 : -1;
                        double dlAvgMbps = dlSamples.Count > 0 ? dlSamples.Average(s => s.BitsPerSecond) / 1_000_000.0 : -1;

                        // Place annotations on opposite sides depending on which is higher
                        bool ulHigher = ulAvgMbps >= dlAvgMbps;

                        if (ulAvgMbps > 0)
                        {
                            // Averages of 1000 Mbps or more are shown in Gbps, so 1250 Mbps reads
                            // "Avg ↑: 1.25 Gbps".
                            var ulText = ulAvgMbps >= 1000
                                ? $"Avg ↑: {ulAvgMbps / 1000.0:F2} Gbps"
                                : $"Avg ↑: {ulAvgMbps:F1} Mbps";
                            PlotModel.Annotations.Add(new LineAnnotation
                            {
                                Type = LineAnnotationType.Horizontal,
                                Y = ulAvgMbps,
                                Color = OxyColor.FromAColor(180, OxyColors.MediumSeaGreen),
                                StrokeThickness = 1.5,
                                LineStyle = LineStyle.Dash,
                                Text = ulText,
                                TextColor = OxyColor.FromAColor(180, OxyColors.MediumSeaGreen),
                                FontSize = 9,
                                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                                TextVerticalAlignment = ulHigher ? OxyPlot.VerticalAlignment.Bottom : OxyPlot.VerticalAlignment.Top
                            });
                        }
                        if (dlAvgMbps > 0)
                        {
                            var dlText = dlAvgMbps >= 1000
                                ? $"Avg ↓: {dlAvgMbps / 1000.0:F2} Gbps"
                                : $"Avg ↓: {dlAvgMbps:F1} Mbps";
                            PlotModel.Annotations.Add(new LineAnnotation
                            {
                                Type = LineAnnotationType.Horizontal,
                                Y = dlAvgMbps,
                                Color = OxyColor.FromAColor(180, OxyColors.DodgerBlue),
                                StrokeThickness = 1.5,
                                LineStyle = LineStyle.Dash,
                                Text = dlText,
                                TextColor = OxyColor.FromAColor(180, OxyColors.DodgerBlue),
                                FontSize = 9,
                                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                                TextVerticalAlignment = ulHigher ? OxyPlot.VerticalAlignment.Top : OxyPlot.VerticalAlignment.Bottom
                            });
                        }
                    }
                    else if (result.Samples.Count > 0)
                    {
                        // Samples with negative throughput, and the warm-up, are left out of the
                        // average line.
                        var validSamples = result.Samples.Where(s => s.BitsPerSecond >= 0 && IsMeasuredSample(s)).ToList();
                        // With no valid samples, no average line is drawn.
                        if (validSamples.Count > 0)
                        {
                            double avgMbps = validSamples.Average(s => s.BitsPerSecond) / 1_000_000.0;
                            var avgText = avgMbps >= 1000
                                ? $"Avg: {avgMbps / 1000.0:F2} Gbps"
                                : $"Avg: {avgMbps:F1} Mbps";
                            // Download runs use the download colour, and every other direction
                            // uses the upload colour, matching the bidirectional lines.
                            var lineColor = config.Direction == TestDirection.Download
                                ? OxyColors.DodgerBlue
                                : OxyColors.MediumSeaGreen;
                            PlotModel.Annotations.Add(new LineAnnotation
                            {
                                Type = LineAnnotationType.Horizontal,
                                Y = avgMbps,
                                Color = OxyColor.FromAColor(180, lineColor),
                                StrokeThickness = 1.5,
                                LineStyle = LineStyle.Dash,
                                Text = avgText,
                                TextColor = OxyColor.FromAColor(180, lineColor),
                                FontSize = 9,
                                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                                TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom
                            });
                        }
                    }
                }
                // One redraw after all annotations are added.
                PlotModel.InvalidatePlot(true);
            }

            // Network Quality Score — compute per-protocol, aggregate for display
            foreach (var (result, _) in allResults)
            {
                // The score and grade are stored on each result, so later report code can read
                // them.
                var (score, grade) = CalculateQualityScore(result);
                result.NetworkQualityScore = score;
                result.NetworkQualityGrade = grade;
            }
            // Descending string order picks the letter that comes last, so grades "A" and "C" show
            // "C". The minimum score is taken, so the summary shows the weaker protocol, for
            // example "Grade C (71/100)".
            var qualityGrade = allResults.Select(r => r.result.NetworkQualityGrade).OrderByDescending(g => g).FirstOrDefault();
            var qualityScore = allResults.Min(r => r.result.NetworkQualityScore);

            // No grade line is written when no result has a grade.
            if (!string.IsNullOrEmpty(qualityGrade))
            {
                ResultLines.Add(new ResultLine { Text = "" });
                // A maps to Success, B to Accent and C to Warning. Any other grade shows in the
                // Error colour.
                var gradeColor = qualityGrade switch { "A" => "Success", "B" => "Accent", "C" => "Warning", _ => "Error" };
                ResultLines.Add(new ResultLine { Text = $"  Quality:   Grade {qualityGrade} ({qualityScore:F0}/100)", ColorKey = gradeColor });
            }

            HasResults = true;
            // The unread badge counts up for results as well as failures when another tab is
            // visible.
            if (SelectedTabIndex != 0) UnreadResultCount++;

            // Store results for PDF export and certification report generation
            _lastTestResults = allResults;

            // Update metric cards from test results
            UpdateMetricCards(allResults.Select(r => r.result).ToList());

            // Partial results after a cancel are kept on screen, and the status says so.
            StatusText = wasCancelled ? "Test cancelled — partial results kept" : "Test complete";

            // Skip PDF generation if cancelled with no meaningful data
            var hasData = allResults.Any(r => r.result.TotalBytes > 0);
            // The PDF is saved only for a finished run with at least one byte moved. It is written
            // on the thread pool so the UI stays responsive.
            if (!wasCancelled && SaveResults && hasData)
            {
                UpdateCleanupProgress(99, "Generating PDF report...");
                var results = allResults.Select(r => r.result).ToList();
                var configs = allResults.Select(r => r.config).ToList();
                // A null path means the PDF was not written. The Save Report link is then offered
                // instead, since the results stay in _lastTestResults.
                var reportPath = await Task.Run(() => SaveBatchReport(results, configs));
                if (reportPath != null)
                {
                    _lastReportFilePath = reportPath;
                    ShowOpenReportLink = true;
                    AddLog($"Report saved to {reportPath}");
                }
                else
                {
                    // PDF generation failed, but data is still in memory — allow manual save
                    ShowSaveReportLink = true;
                }
            }
            else if (hasData)
            {
                // Results exist but auto-save was disabled — allow manual save
                ShowSaveReportLink = true;
            }

            // Auto-export results
            if (!wasCancelled && AutoExportResults && hasData)
            {
                // Export errors, including directory creation, are logged and do not affect the
                // rest of the results handling.
                try
                {
                    Directory.CreateDirectory(SaveResultsPath);
                    // Any format other than "CSV" exports JSON.
                    var ext = SelectedExportFormat == "CSV" ? ".csv" : ".json";
                    var fileName = $"Litmus_{DateTime.Now:yyyyMMdd_HHmmss}{ext}";
                    var path = Path.Combine(SaveResultsPath, fileName);
                    if (ext == ".csv") ExportCsv(path);
                    else ExportJson(path);
                    AddLog($"Results exported to {path}");
                }
                catch (Exception exportEx)
                {
                    AddLog($"Export failed: {exportEx.Message}");
                }
            }

            // Log results
            if (LogResults || LogActivity || LogChat)
                WriteLogFiles();

            // Trim ResultLines to 2000
            while (ResultLines.Count > 2000) ResultLines.RemoveAt(0);

            // The final progress step follows 98 (processing) and 99 (PDF). A cancelled run ends
            // at 0 with the partial-results message.
            if (wasCancelled) UpdateCleanupProgress(0, "Test cancelled — partial results kept");
            else UpdateCleanupProgress(100, "Test complete");
        }

        // Local helper that captures the view model, so each result line is added to ResultLines
        // with a given colour key.
        void AddResultLine(string text, string colorKey)
        {
            ResultLines.Add(new ResultLine { Text = text, ColorKey = colorKey });
        }
    }
}
