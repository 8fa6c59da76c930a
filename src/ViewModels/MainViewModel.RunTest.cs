using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SpeedTest.Models;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Runs the configured test on one or more streams and aggregates the results.
    /// This handles updating the GUI with progress and metrics.
    /// </summary>
    private async Task<TestResult?> RunTestAsync(TestConfig config, Action<int, string>? onProgress, CancellationToken ct)
    {
        TestResult? finalResult = null;
        var streamCount = Math.Max(1, config.Streams);

        if (streamCount == 1)
        {
            // Single stream: wrap with an overall deadline (test duration + 45s) so the button always unlocks.
            using var wrapCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var testTask = this.RunOneStream(config, wrapCts.Token, onProgress);
            try
            {
                // WaitAsync only stops waiting when the deadline passes; the stream keeps running
                // until wrapCts is cancelled below. The deadline is Duration plus 45s, so a 30s
                // test gives up after 75s.
                finalResult = await testTask.WaitAsync(config.Duration + TimeSpan.FromSeconds(45));
                if (finalResult != null)
                {
                    finalResult.BandwidthLimitBps = config.ResultDownCapBps();
                    finalResult.BandwidthLimitUpBps = config.ResultUpCapBps();
                }
            }
            catch (TimeoutException)
            {
                // A TimeoutException from a task that already finished came from the stream
                // itself, not from WaitAsync, so it is rethrown instead of being reported as a
                // hang.
                if (testTask.IsCompleted)
                    throw;

                // Cancelling the linked source stops only this stream; the caller's token is left
                // untouched.
                wrapCts.Cancel();
                // Give the test task a short grace period to finish consuming cancellation
                // before we collect it. If it has not completed within that window, do not
                // wait forever — it may be blocked on an unbounded I/O call.
                try { await testTask.WaitAsync(TimeSpan.FromSeconds(10)); }
                catch { /* task still running on whatever it was doing — the background Task.Run is ours to abandon */ }

                // Show timeout — do not block unlock the button.
                System.Windows.Application.Current.Dispatcher.Invoke(
                    () => this.AddLog("Test timed out after 45 seconds -- stream may be unresponsive"));
                // A timed-out single stream yields no result, even if it had partial samples.
                finalResult = null;
            }
        }
        else
        {
            // Multi-stream: run N parallel test tasks for aggregate throughput fairness.
            var tasks = new Task<TestResult?>[streamCount];
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var run = new ParallelStreamRun(this, config, streamCount, onProgress, linkedCts);

            // Capture warnings from parallel streams (thread-safe)
            var warnLock = run._warnLock;
            var capturedWarnings = run.CapturedWarnings;

            for (var idx = 0; idx < streamCount; idx++)
            {
                // Stagger stream starts by 100ms so each socket gets its own
                // OS-assigned source port.
                if (idx > 0 && config.Protocol != TestProtocol.UDP)
                {
                    await Task.Delay(100);
                }

                // Staggered dispatch: each stream creates its socket at a different
                // OS-assigned ephemeral port. Task.Run ensures
                // the socket is created on the worker thread, not the caller thread.
                var streamIdx = idx;
                tasks[idx] = Task.Run(() => run.RunStreamAsync(streamIdx),
                    CancellationToken.None);
            }

            // Wait for all, with a hard timeout
            try
            {
                // If the caller cancelled during the staggered start, allow only 3s for the
                // streams to wind down rather than the full test deadline.
                var hardTimeout = linkedCts.IsCancellationRequested
                    ? TimeSpan.FromSeconds(3)
                    : config.Duration + TimeSpan.FromSeconds(45);

                await Task.WhenAll(tasks).WaitAsync(hardTimeout);
            }
            catch (TimeoutException)
            {
                // Cancel can throw if the source is already disposed or a callback fails; the
                // timeout path must still reach the log and return.
                try { linkedCts.Cancel(); } catch { }

                // After cancellation, give remaining tasks one more chance to deliver results,
                // then record the timeout before unlocking the button.
                try
                {
                    // Tasks that finish in this grace window still count as successful and are
                    // merged below; anything still running after 10s is abandoned.
                    await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(10));
                }
                catch { }

                // The lock matches how other streams append to capturedWarnings; this list becomes
                // finalResult.Warnings when at least one stream succeeds.
                lock (warnLock) { capturedWarnings.Add("Streams did not complete in time and were cancelled (server unresponsive?)"); }
                System.Windows.Application.Current.Dispatcher.Invoke(
                    () => run.ReportStreamsTimeout());
            }
            catch { }

            // Collect results from tasks that succeeded; index maps to stream start offset.
            var successfulResults = tasks
                .Select(t => t.IsCompletedSuccessfully ? t.Result : null)
                .ToArray()
                .Select((r, idx) => (idx, r))
                .Where(x => x.r != null)
                .Select(x => (x.idx, x.r!))
                .ToList();

            // Faulted, cancelled, unfinished and null-returning streams are all dropped, so a test
            // where every stream fails returns null, the same as a single-stream timeout.
            if (successfulResults.Count == 0)
            {
                finalResult = null;
            }
            else
            {
                var results = successfulResults.Select(x => x.Item2).ToList();

                onProgress?.Invoke(97, "Aggregating stream results...");

                // Merge packet loss events, tagging each with its stream index.
                var mergedLoss = successfulResults
                    .SelectMany(x => x.Item2.PacketLossEvents
                        .Select(e => new PacketLossEvent(
                            e.Timestamp, e.SequenceNumber, x.idx, e.Count)))
                    .OrderBy(e => e.Timestamp)
                    .ToList();

                finalResult = new TestResult
                {
                    Protocol = config.Protocol,
                    Direction = config.Direction,
                    DataPattern = config.DataPattern,
                    TotalBytes = results.Sum(r => r.TotalBytes),
                    IdleLatencyMs = results.Where(r => r.IdleLatencyMs > 0).Select(r => r.IdleLatencyMs).DefaultIfEmpty(0).Average(),
                    AverageLatencyMs = results.Where(r => r.AverageLatencyMs > 0).Select(r => r.AverageLatencyMs).DefaultIfEmpty(0).Average(),
                    JitterMs = results.Max(r => r.JitterMs),
                    PacketLossPercent = results.Average(r => r.PacketLossPercent),
                    Duration = results.Max(r => r.Duration),
                    CorruptPackets = results.Sum(r => r.CorruptPackets),
                    TotalPacketsChecked = results.Sum(r => r.TotalPacketsChecked),
                    TcpRetransmits = results.Sum(r => r.TcpRetransmits),
                    TcpConnectionTimeMs = results.Where(r => r.TcpConnectionTimeMs > 0).Select(r => r.TcpConnectionTimeMs).DefaultIfEmpty(0).Min(),
                    SourceAddress = results.Select(r => r.SourceAddress).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "",
                    PacketLossEvents = mergedLoss
                };

                // Per stream: bucket samples into 0.5s slots per direction, averaging within the stream.
                var slottedSamples = results
                    .SelectMany(r => r.Samples
                        .GroupBy(s => (Math.Round(s.ElapsedSeconds * 2.0) / 2.0, s.Direction))
                        .Select(g => new BandwidthSample(
                            g.Key.Item1,
                            g.Average(s => s.BitsPerSecond),
                            g.Key.Direction,
                            g.Where(s => s.LatencyMs > 0).Select(s => s.LatencyMs).DefaultIfEmpty(0).Average(),
                            g.Max(s => s.JitterMs),
                            g.Where(s => s.IdleLatencyMs > 0).Select(s => s.IdleLatencyMs).DefaultIfEmpty(0).Average(),
                            g.First().Timestamp,
                            0)))
                    .ToList();

                // Across streams: for each elapsed-time slot and direction, sum throughput.
                var grouped = slottedSamples
                    .GroupBy(s => (s.ElapsedSeconds, s.Direction))
                    .OrderBy(g => g.Key.ElapsedSeconds)
                    .ThenBy(g => g.Key.Direction);

                var flatSamples = new List<BandwidthSample>();
                foreach (var g in grouped)
                {
                    flatSamples.Add(new BandwidthSample(
                        g.Key.ElapsedSeconds,
                        g.Sum(s => s.BitsPerSecond),
                        g.Key.Direction,
                        g.Where(s => s.LatencyMs > 0).Select(s => s.LatencyMs).DefaultIfEmpty(0).Average(),
                        g.Max(s => s.JitterMs),
                        g.Where(s => s.IdleLatencyMs > 0).Select(s => s.IdleLatencyMs).DefaultIfEmpty(0).Average(),
                        g.First().Timestamp,
                        0
                    ));
                }

                // Samples and min, average and max throughput are set only on the multi-stream
                // result; the single-stream path keeps whatever RunOneStream filled in.
                finalResult.Samples = flatSamples;
                finalResult.Warnings = capturedWarnings;

                // Aggregate statistics
                var allBps = flatSamples.Select(s => s.BitsPerSecond).ToList();
                // The statistics come from the summed per-slot values, so a slot where only some
                // streams reported lowers the minimum.
                finalResult.AverageBitsPerSecond = allBps.Count > 0 ? allBps.Average() : 0;
                finalResult.MinBitsPerSecond = allBps.Count > 0 ? allBps.Min() : 0;
                finalResult.MaxBitsPerSecond = allBps.Count > 0 ? allBps.Max() : 0;
                finalResult.BandwidthLimitBps = config.ResultDownCapBps();
                finalResult.BandwidthLimitUpBps = config.ResultUpCapBps();
            }
        }

        return finalResult;
    }
}
