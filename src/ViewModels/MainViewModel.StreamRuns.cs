/*
 * Supports test runs on the view model: it reports runs that produced no result, writes text logs
 * and PDF reports, moves the server to a new random port, and splits one multi-stream test into
 * per-stream client runs. ParallelStreamRun gives each stream index a one-stream copy of the
 * settings and runs a TCP or UDP client for it. Each stream stores its latest rate, latency and
 * jitter in its own slot of shared arrays, and stream 0 combines all slots into a single sample.
 * Client callbacks arrive off the UI thread, so log and sample updates go through the WPF
 * dispatcher, and captured warnings are guarded by locks.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using SpeedTest.Models;
using SpeedTest.Network;
using SpeedTest.Reporting;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Called when a protocol and direction run returns no TestResult. It adds a red error line and
    /// a log entry, and sets HasResults to true even though no measurement exists, because the
    /// results list now holds this error line.
    /// </summary>
    private void ReportNoStreamResult(string proto, TestConfig config)
    {
        ResultLines.Add(new ResultLine
        {
            Text     = $"  {proto} {config.Direction}: TEST ERROR - no result (see Activity log)",
            ColorKey = "Error",
        });
        AddLog($"{proto} {config.Direction} produced no result — all streams failed or timed out", "");
        HasResults = true;
    }

    private void ReportCleanupProgress(int pct, string text)
    {
        // Dispatcher.Invoke runs the update on the UI thread and blocks the caller until it
        // finishes, so this can be called from a background cleanup task.
        System.Windows.Application.Current.Dispatcher.Invoke(() => UpdateCleanupProgress(pct, text));
    }

    private string SaveBatchReport(List<TestResult> results, List<TestConfig> configs)
    {
        // The file name comes from the local time to the second. The generator is passed as a
        // lambda, so SaveReportWithFallback can run it against whichever path it settles on.
        return SaveReportWithFallback($"Litmus_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
            path => PdfReportGenerator.Generate(results, configs, path, ReportDetails, false), true);
    }

    /// <summary>
    /// Drops warm-up samples, and the comparison is inclusive. With omitSeconds 2, samples at 1.0 s
    /// and 1.9 s are dropped and a sample at 2.0 s is kept. The filter is lazy and runs when the
    /// result is enumerated.
    /// </summary>
    private static IEnumerable<BandwidthSample> SamplesAfterOmit(IEnumerable<BandwidthSample> samples, int omitSeconds)
        => samples.Where(s => s.ElapsedSeconds >= omitSeconds);

    /// <summary>
    /// Same cut as SamplesAfterOmit, but against an absolute cutoff time, because loss events carry
    /// timestamps rather than elapsed seconds.
    /// </summary>
    private static IEnumerable<PacketLossEvent> LossEventsAfterOmit(IEnumerable<PacketLossEvent> events, DateTime omitCutoff)
        => events.Where(e => e.Timestamp >= omitCutoff);

    /// <summary>
    /// Nothing is written when logging is disabled or count is 0. A non-null dirError means the
    /// primary folder failed, so the file goes to a LitmusReports folder under the temp path and
    /// the log names the reason. The lines delegate is only invoked after these checks. Every
    /// exception is logged, never rethrown.
    /// </summary>
    private void WriteTextLog(string? dirError, string timestamp, bool enabled, string prefix,
        Func<IEnumerable<string>> lines, int count)
    {
        if (!enabled || count == 0) return;
        try
        {
            string dir = dirError == null
                ? SaveResultsPath
                : Path.Combine(Path.GetTempPath(), "LitmusReports");
            Directory.CreateDirectory(dir);
            string file = UniquePath(Path.Combine(dir, prefix + "_" + timestamp + ".txt"));
            // lines() is enumerated here, at write time, so the file holds the collection as it
            // stands at this moment.
            File.WriteAllLines(file, lines());
            AddLog(dirError == null
                ? prefix + " log saved to " + file
                : $"{prefix} log saved to fallback {file} (primary folder: {dirError})", "");
        }
        catch (Exception ex)
        {
            AddLog("Failed to write " + prefix + " log: " + ex.Message, "");
        }
    }

    /// <summary>
    /// These lazy projections over the live collections are passed as the lines delegate of
    /// WriteTextLog.
    /// </summary>
    private IEnumerable<string> ResultLineTexts() => ResultLines.Select(r => r.Text);

    private IEnumerable<string> LogMessageTexts() => LogMessages.Select(m => m.Text);

    private IEnumerable<string> ChatMessageTexts() => Chat.Messages.Select(m => m.Text);

    /// <summary>
    /// Picks a random port from 10000 to 59999, because the upper bound of Random.Next is
    /// exclusive. It tries up to 50 candidates until IsPortAvailable accepts one, then restarts the
    /// server on it if the server is running.
    /// </summary>
    private async Task CyclePortAsync()
    {
        const int maxAttempts = 50;
        var rng = new Random();
        int port = 0;
        // attempt is declared outside the loop so its final value shows how the loop ended. A
        // break leaves it below 50, and running out of tries leaves it at 50.
        int attempt;
        for (attempt = 0; attempt < maxAttempts; attempt++)
        {
            port = rng.Next(10000, 60000);
            if (IsPortAvailable(port)) break;
        }
        if (attempt >= maxAttempts)
        {
            StatusText = "Could not find free port";
            AddLog($"Cycle port failed: no free port found after {maxAttempts} attempts", "");
            return;
        }

        // The port is stored even when the server is stopped, so the next start uses it.
        ServerPort = port;
        if (!IsServerRunning) return;

        // The restart cancels the server token, polls every 50 ms until IsServerRunning turns
        // false, waits another 100 ms, and only then starts the server again. IsServerRestarting
        // stays true for this whole sequence.
        IsServerRestarting = true;
        _serverCts?.Cancel();
        while (IsServerRunning)
            await Task.Delay(50);
        await Task.Delay(100);
        await StartServerCoreAsync(false);
        IsServerRestarting = false;
    }

    /// <summary>
    /// Forwards client events to the view model without combining them. Warnings go into a list
    /// shared with the caller, and logs and samples are marshalled to the UI thread.
    /// </summary>
    private sealed class RunEventForwarder
    {
        private readonly MainViewModel _owner;
        private readonly List<string> _warnings;
        private readonly Action<int, string>? _onProgress;

        public RunEventForwarder(MainViewModel owner, List<string> warnings, Action<int, string>? onProgress)
        {
            _owner      = owner;
            _warnings   = warnings;
            _onProgress = onProgress;
        }

        public void OnServerWarning(string msg)
        {
            // Locks the list itself because clients raise warnings from worker threads. Any other
            // code that touches the same list needs the same lock.
            lock (_warnings)
            {
                _warnings.Add(msg);
            }
            System.Windows.Application.Current.Dispatcher.Invoke(() => _owner.AddLog("SERVER WARNING: " + msg, ""));
        }

        public void OnSample(BandwidthSample s)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => _owner.AddSample(s));
        }

        public void OnLog(string msg)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => _owner.AddLog(msg, ""));
        }

        /// <summary>
        /// Progress is not marshalled; the callback runs on the raising thread, and a null callback
        /// is ignored.
        /// </summary>
        public void OnProgress(int pct, string text) => _onProgress?.Invoke(pct, text);
    }

    /// <summary>
    /// Coordinates one multi-stream test. Every array is indexed by stream number from 0 to
    /// StreamCount - 1, each stream writes only its own slot, and stream 0 reads all of them. All
    /// streams share the linked token source, so cancelling it stops every stream.
    /// </summary>
    private sealed class ParallelStreamRun
    {
        private readonly MainViewModel _owner;
        private readonly TestConfig _config;
        private readonly Action<int, string>? _onProgress;
        private readonly CancellationTokenSource _linkedCts;
        private readonly CancellationToken _linkedToken;
        /// <summary>
        /// Guards CapturedWarnings and the last-warning fields. Streams add warnings from their own
        /// threads, so readers of CapturedWarnings should take this lock as well.
        /// </summary>
        internal readonly object _warnLock = new();
        private string? _lastWarnMsg;
        private DateTime _lastWarnTime;

        public int StreamCount { get; }
        public double[] StreamUpBps { get; }
        public double[] StreamDnBps { get; }
        public double[] StreamBps { get; }
        public double[] StreamLatency { get; }
        public double[] StreamJitter { get; }
        public double[] StreamIdleLatency { get; }
        public List<string> CapturedWarnings { get; } = new();

        public ParallelStreamRun(MainViewModel owner, TestConfig config, int streamCount,
            Action<int, string>? onProgress, CancellationTokenSource linkedCts)
        {
            _owner       = owner;
            _config      = config;
            _onProgress  = onProgress;
            _linkedCts   = linkedCts;
            _linkedToken = linkedCts.Token;
            StreamCount  = streamCount;
            StreamUpBps       = new double[streamCount];
            StreamDnBps       = new double[streamCount];
            StreamBps         = new double[streamCount];
            StreamLatency     = new double[streamCount];
            StreamJitter      = new double[streamCount];
            StreamIdleLatency = new double[streamCount];
        }

        public void ReportTestTimeout()
        {
            _owner.AddLog("Test did not complete in time and was cancelled (server unresponsive?)", "");
        }

        public void ReportStreamsTimeout()
        {
            _owner.AddLog("Streams did not complete in time and were cancelled (server unresponsive?)", "");
        }

        private void OnLog(string msg)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => _owner.AddLog(msg, ""));
        }

        private void OnProgress(int pct, string text) => _onProgress?.Invoke(pct, text);

        /// <summary>
        /// Only consecutive duplicates are suppressed, because just the last message is remembered.
        /// Within 5 seconds, the warnings A, A, B, A are recorded as A, B, A.
        /// </summary>
        private void OnServerWarning(string msg)
        {
            lock (_warnLock)
            {
                var now = DateTime.UtcNow;
                // The same warning repeated within 5 seconds is shown only once.
                if (msg == _lastWarnMsg && (now - _lastWarnTime).TotalSeconds < 5d)
                    return;
                _lastWarnMsg  = msg;
                _lastWarnTime = now;
                CapturedWarnings.Add(msg);
            }
            System.Windows.Application.Current.Dispatcher.Invoke(() => _owner.AddLog("SERVER WARNING: " + msg, ""));
        }

        /// <summary>
        /// Runs one stream and returns its TestResult, or null if it was cancelled or failed.
        /// </summary>
        public async Task<TestResult?> RunStreamAsync(int idx)
        {
            // RandomSeed is XORed with the index, so stream 0 keeps the configured seed. With seed
            // 10, stream 1 gets 11 and stream 2 gets 8.
            var streams = _config.Streams;
            // Each stream gets its own copy of the settings with Streams = 1. Totals such as
            // bandwidth limits and termination counts are split evenly by integer division, so a
            // remainder is dropped. For example, 100000000 bps over 3 streams gives 33333333 each.
            // A value of 0 means unlimited and stays 0; a share below 1 is raised to 1, so it
            // never turns into 0.
            var streamConfig = new TestConfig
            {
                Protocol            = _config.Protocol,
                Direction           = _config.Direction,
                Port                = _config.Port,
                Duration            = _config.Duration,
                DataPattern         = _config.DataPattern,
                CustomByte          = _config.CustomByte,
                Host                = _config.Host,
                Streams             = 1,
                PacketSize          = _config.PacketSize,
                DontFragment        = _config.DontFragment,
                BandwidthLimitBps   = _config.BandwidthLimitBps > 0L ? Math.Max(1L, _config.BandwidthLimitBps / streams) : 0L,
                BandwidthLimitUpBps = _config.BandwidthLimitUpBps > 0L ? Math.Max(1L, _config.BandwidthLimitUpBps / streams) : 0L,
                RandomSeed          = _config.RandomSeed ^ idx,
                OmitSeconds         = _config.OmitSeconds,
                DscpValue           = _config.DscpValue,
                SocketBufferSizeKB  = _config.SocketBufferSizeKB,
                TerminationMode     = _config.TerminationMode,
                TerminationBytes    = _config.TerminationBytes > 0L ? Math.Max(1L, _config.TerminationBytes / streams) : 0L,
                TerminationPackets  = _config.TerminationPackets > 0L ? Math.Max(1L, _config.TerminationPackets / streams) : 0L,
                BindAddress         = _config.BindAddress,
                UdpRampUpMs         = _config.UdpRampUpMs,
            };
            // The closure captures idx so that each sample lands in this stream's slot.
            Action<BandwidthSample> onSample = s => OnStreamSample(idx, s);

            try
            {
                if (_config.Protocol == TestProtocol.TCP)
                {
                    var tcp = new TcpTestClient();
                    tcp.OnSample        += onSample;
                    tcp.OnServerWarning += OnServerWarning;
                    // Only stream 0 is wired to log and progress, so the activity log and progress
                    // show one stream's messages rather than one copy per stream.
                    if (idx == 0)
                    {
                        tcp.OnLog      += OnLog;
                        tcp.OnProgress += OnProgress;
                    }
                    return await tcp.RunAsync(streamConfig, _linkedToken);
                }

                var udp = new UdpTestClient();
                udp.OnSample        += onSample;
                udp.OnServerWarning += OnServerWarning;
                if (idx == 0)
                {
                    udp.OnLog      += OnLog;
                    udp.OnProgress += OnProgress;
                }
                return await udp.RunAsync(streamConfig, _linkedToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation can come from the user, a timeout or another stream's failure, and
                // it returns null without a warning. That way only the stream that actually failed
                // records an error.
                return null;
            }
            catch (Exception ex)
            {
                // One failed stream stops the others.
                try { _linkedCts.Cancel(); } catch { }
                // Other streams may be adding warnings at the same moment, so the add is made
                // under _warnLock.
                lock (_warnLock)
                {
                    CapturedWarnings.Add($"Stream {idx} error: {ex.Message}");
                }
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    _owner.AddLog($"Stream {idx} error: {ex.Message}", ""));
                return null;
            }
        }

        /// <summary>
        /// Runs on the calling stream's thread. Volatile reads and writes are used because each
        /// slot is written by one stream and read by stream 0 on another thread.
        /// </summary>
        private void OnStreamSample(int idx, BandwidthSample s)
        {
            if (_config.Direction == TestDirection.Bidirectional)
            {
                if (s.Direction == TestDirection.Upload)
                    Volatile.Write(ref StreamUpBps[idx], s.BitsPerSecond);
                else
                    Volatile.Write(ref StreamDnBps[idx], s.BitsPerSecond);
            }
            else
            {
                Volatile.Write(ref StreamBps[idx], s.BitsPerSecond);
            }
            Volatile.Write(ref StreamLatency[idx], s.LatencyMs);
            Volatile.Write(ref StreamJitter[idx], s.JitterMs);
            // Idle latency is only overwritten with positive values, so a slot keeps its last
            // known idle latency.
            if (s.IdleLatencyMs > 0d)
                Volatile.Write(ref StreamIdleLatency[idx], s.IdleLatencyMs);

            // Stream 0 publishes the combined sample for all streams.
            if (idx != 0) return;

            // Latency and idle latency are averaged only over streams that reported a positive
            // value, and jitter takes the maximum. With latencies 10, 0 and 20 ms, the average is
            // 15 ms, because the zero is skipped.
            double avgLat = 0d, maxJit = 0d, avgIdleLat = 0d;
            int latCount = 0, idleCount = 0;
            for (int i = 0; i < StreamCount; i++)
            {
                var lat = Volatile.Read(ref StreamLatency[i]);
                if (lat > 0d) { avgLat += lat; latCount++; }
                var jit = Volatile.Read(ref StreamJitter[i]);
                if (jit > maxJit) maxJit = jit;
                var idle = Volatile.Read(ref StreamIdleLatency[i]);
                if (idle > 0d) { avgIdleLat += idle; idleCount++; }
            }
            if (latCount > 0) avgLat /= latCount;
            if (idleCount > 0) avgIdleLat /= idleCount;

            // In bidirectional runs, the direction of stream 0's current sample decides which
            // total is published. An upload sample sums every stream's latest upload rate, even if
            // other slots hold values from slightly older ticks.
            if (_config.Direction == TestDirection.Bidirectional)
            {
                if (s.Direction == TestDirection.Upload)
                {
                    double upSum = 0d;
                    for (int i = 0; i < StreamCount; i++)
                        upSum += Volatile.Read(ref StreamUpBps[i]);
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        _owner.AddSample(new BandwidthSample(s.ElapsedSeconds, upSum, TestDirection.Upload,
                            avgLat, maxJit, avgIdleLat, s.Timestamp, 0L)));
                    return;
                }

                double dnSum = 0d;
                for (int i = 0; i < StreamCount; i++)
                    dnSum += Volatile.Read(ref StreamDnBps[i]);
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    _owner.AddSample(new BandwidthSample(s.ElapsedSeconds, dnSum, TestDirection.Download,
                        avgLat, maxJit, avgIdleLat, s.Timestamp, 0L)));
                return;
            }

            // The combined rate is the sum of each stream's latest rate: 30, 40 and 50 Mbps give
            // 120 Mbps. The combined sample uses stream 0's elapsed time and timestamp.
            double totalBps = 0d;
            for (int i = 0; i < StreamCount; i++)
                totalBps += Volatile.Read(ref StreamBps[i]);
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                _owner.AddSample(new BandwidthSample(s.ElapsedSeconds, totalBps, s.Direction,
                    avgLat, maxJit, avgIdleLat, s.Timestamp, 0L)));
        }
    }
}
