/*
 * Runs one TCP throughput test over two connections. The control socket carries the JSON config,
 * the ACK, the announced data port, the START line and the server's final counts. A second data
 * socket carries the bulk transfer. RunAsync measures idle latency before any load and post-test
 * latency after it. BandwidthTracker instances turn byte counts into samples, and a shared handler
 * stamps each sample with TCP_INFO retransmits and stores it in a bounded list. The kept samples
 * and the integrity counts from both ends are then reduced into one TestResult.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SpeedTest.Models;

namespace SpeedTest.Network;

/// <summary>
/// Holds no state between runs other than its event subscribers; each RunAsync call opens and
/// disposes its own sockets, probe and trackers.
/// </summary>
public class TcpTestClient
{
    /// <summary>
    /// Raised for each sample that reaches the handler, after retransmit stamping, whether or not
    /// the bounded list stores it.
    /// </summary>
    public event Action<BandwidthSample>? OnSample;
    public event Action<string>? OnLog;
    /// <summary>
    /// Takes a percentage and a stage label; RunAsync reports 96, 97 and 98 during teardown and
    /// result building.
    /// </summary>
    public event Action<int, string>? OnProgress;
    /// <summary>
    /// Forwarded from the latency probe's own warning event.
    /// </summary>
    public event Action<string>? OnServerWarning;

    /// <summary>Awaits a handshake step. If the setup timeout fires while the caller's
    /// token is still live, the cancellation is surfaced as a TimeoutException.</summary>
    private async Task<T> SafeReadAsync<T>(Task<T> task, CancellationToken ct)
    {
        // The message hard-codes 30 seconds to match the setupCts budget that RunAsync passes in
        // for these reads.
        try
        {
            return await task;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException(
                "Server did not complete the test handshake within 30 seconds");
        }
    }

    /// <summary>
    /// The control socket follows a fixed order: config line out, ACK line in, port line in, idle
    /// latency, START out, then the data connection. Connect and setup timeouts surface as
    /// TimeoutException, and protocol errors surface as InvalidOperationException.
    /// </summary>
    public async Task<TestResult> RunAsync(TestConfig config, CancellationToken ct)
    {
        using var client = new TcpClient();

        // A positive SocketBufferSizeKB pins both socket buffers, so 512 gives 524288 bytes; zero
        // or less leaves the OS defaults. The same value is applied to the data socket later, also
        // before it connects.
        int? pinnedBufferSize = config.SocketBufferSizeKB > 0
            ? config.SocketBufferSizeKB * 1024 : null;
        if (pinnedBufferSize.HasValue)
        {
            client.SendBufferSize = pinnedBufferSize.Value;
            client.ReceiveBufferSize = pinnedBufferSize.Value;
        }

        // Disables Nagle so short control lines go out at once instead of waiting to be coalesced.
        client.NoDelay = true;

        // Bind to local address for multi-NIC support
        if (!string.IsNullOrEmpty(config.BindAddress))
        {
            // Port 0 lets the OS pick an ephemeral port. IPAddress.Parse throws FormatException on
            // a malformed address before any connect is attempted.
            client.Client.Bind(new IPEndPoint(IPAddress.Parse(config.BindAddress), 0));
            OnLog?.Invoke($"Bound to local address {config.BindAddress}");
        }

        OnLog?.Invoke($"Connecting to {config.Host}:{config.Port}...");
        var connectSw = Stopwatch.StartNew();
        // Linked so the caller's token still cancels; the extra 5-second limit turns into a
        // TimeoutException only when the caller has not cancelled.
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connectCts.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            await client.ConnectAsync(config.Host, config.Port, connectCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"Connection to {config.Host}:{config.Port} timed out after 5 seconds");
        }
        connectSw.Stop();
        // Timed around ConnectAsync alone, so it includes resolving config.Host when a name rather
        // than an address is given.
        double tcpConnectionTimeMs = connectSw.Elapsed.TotalMilliseconds;
        OnLog?.Invoke($"TCP Connect: {tcpConnectionTimeMs:F2} ms");
        string? sourceAddress = NetworkHelper.NormalizeSourceAddress(client.Client.LocalEndPoint);
        if (!string.IsNullOrEmpty(sourceAddress))
            OnLog?.Invoke($"Source interface: {sourceAddress}");

        // Enable TCP keep-alive to detect dead connections
        client.Client.SetSocketOption(SocketOptionLevel.Socket,
            SocketOptionName.KeepAlive, true);
        // Keep-alive probes start after 30 seconds of idleness and repeat every 5 seconds; both
        // values are in seconds.
        client.Client.SetSocketOption(SocketOptionLevel.Tcp,
            SocketOptionName.TcpKeepAliveTime, 30);

        client.Client.SetSocketOption(SocketOptionLevel.Tcp,
            SocketOptionName.TcpKeepAliveInterval, 5);

        // This is the control stream. The variable is later reassigned to the data stream, but
        // lineReader and the probe fallback keep the stream captured here.
        var stream = client.GetStream();

        OnLog?.Invoke($"Connected to {config.Host}:{config.Port}");

        // Buffered control-channel reader — avoids byte-at-a-time reads
        var lineReader = new LineReader(stream);

        // One 30-second budget covers the whole handshake: the config write, the ACK read, the
        // port read and the idle-latency measurement.
        using var setupCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        setupCts.CancelAfter(TimeSpan.FromSeconds(30));

        // Send test config as JSON — ClientVersion travels along so the server can
        // warn on mismatched builds.
        config.ClientVersion = TestConfig.GetAppVersion();
        var configJson = JsonSerializer.Serialize(config);
        try
        {
            await WriteLineAsync(stream, configJson, setupCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("Server did not complete the test handshake within 30 seconds");
        }

        // Wait for ACK
        var ack = await SafeReadAsync(lineReader.ReadLineAsync(setupCts.Token), ct);
        // LineReader returns an empty string at end of stream, and that also fails StartsWith, so
        // a closed socket counts as a failed handshake.
        if (ack == null || !ack.StartsWith("ACK"))
            throw new InvalidOperationException("Handshake failed");
        {
            // "ACK" or "ACK|<serverVersion>" — mismatch is survivable but must be loud.
            var ackParts = ack.Split('|', 2);
            // A bare "ACK" yields one part and skips the comparison; with the limit of 2, any
            // further '|' stays inside the version text.
            if (ackParts.Length == 2 && ackParts[1] != config.ClientVersion)
                OnLog?.Invoke("VERSION MISMATCH: Client build " + config.ClientVersion
                              + " vs Server build " + ackParts[1]);
        }

        // Server opens a separate single-use TCP data listener and announces its port
        // on the control channel.
        var portMsg = await SafeReadAsync(lineReader.ReadLineAsync(setupCts.Token), ct);
        // This catches a server that closed the control socket, because LineReader returns an
        // empty string rather than null at end of stream.
        if (string.IsNullOrEmpty(portMsg))
        {
            throw new InvalidOperationException(
                "Server closed connection before providing TCP data port. Check server logs for errors.");
        }
        if (portMsg.StartsWith("ERROR:"))
        {
            // Substring(6) drops the six-character "ERROR:" prefix, so "ERROR:busy" is reported as
            // "Server error: busy".
            throw new InvalidOperationException("Server error: " + portMsg.Substring(6));
        }
        // Any line that is not an integer, such as "port=5201", ends the run here.
        if (!int.TryParse(portMsg, out int tcpDataPort))
        {
            throw new InvalidOperationException(
                $"Server did not provide valid TCP data port (received: '{portMsg}')");
        }

        // Create latency probe for continuous measurement during test
        using var latencyProbe = new LatencyProbe(config.Host, 200);
        // Hands the probe the control stream; the data socket does not exist yet at this point.
        latencyProbe.SetTcpFallback(stream);
        // The lambda reads OnServerWarning each time it runs, so subscribers added to this client
        // later still receive warnings.
        latencyProbe.OnServerWarning += msg => OnServerWarning?.Invoke(msg);

        // Measure baseline latency BEFORE starting test (so it doesn't compete with test traffic)
        var idleLatencyMs = await SafeReadAsync(
            latencyProbe.MeasureIdleLatencyAsync(setupCts.Token), ct);
        OnLog?.Invoke($"Idle latency: {idleLatencyMs:F2} ms");

        // Start latency probe AFTER idle measurement completes
        latencyProbe.Start();

        // Signal that the client is armed with idle latency.
        await WriteLineAsync(stream, "START", ct);

        // Connect to the secondary TCP data socket.
        var dataClient = new TcpClient();
        // The finally block disposes the data socket on every exit path, including both return
        // statements and any exception from connect or transfer.
        try
        {
            if (pinnedBufferSize.HasValue)
            {
                dataClient.SendBufferSize = pinnedBufferSize.Value;
                dataClient.ReceiveBufferSize = pinnedBufferSize.Value;
            }

            dataClient.NoDelay = true;
            if (!string.IsNullOrEmpty(config.BindAddress))
            {
                // Binds the data socket to the same local address as the control socket, so both
                // connections leave through the same interface.
                dataClient.Client.Bind(new IPEndPoint(IPAddress.Parse(config.BindAddress), 0));
            }

            using var dataConnectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // No catch wraps this connect, so a 10-second timeout surfaces as an
            // OperationCanceledException, not a TimeoutException.
            dataConnectCts.CancelAfter(TimeSpan.FromSeconds(10));
            await dataClient.ConnectAsync(config.Host, tcpDataPort, dataConnectCts.Token);
            // From here on, stream is the data socket used by the transfer helpers; control lines
            // still go through lineReader.
            stream = dataClient.GetStream();
            OnLog?.Invoke($"TCP data channel connected on port {tcpDataPort}");

            // Apply DSCP/ToS to the actual data-plane socket only.
            // Control/setup/final-result traffic stays Best Effort.
            QosFlow? qosFlow = null;
            // Only positive DSCP values touch the socket. The flow handle is disposed after the
            // transfer, and the policy keyed by the data port is removed at that point.
            if (config.DscpValue > 0)
            {
                var (qf, qosLog) = DscpHelper.ApplyDscp(dataClient.Client, config.DscpValue,
                    null, tcpDataPort, false);
                qosFlow = qf;
                if (!string.IsNullOrEmpty(qosLog))
                    OnLog?.Invoke($"DSCP: {qosLog}");
            }

            // 256 KiB transfer buffer for the single-direction path; the bidirectional path
            // allocates its own pair.
            var buffer = new byte[262144];
            var samples = new List<BandwidthSample>();
            var samplesLock = new object();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The duration timer ends the transfer loops through cts; the resulting
            // OperationCanceledException is swallowed below as the normal end of the test.
            cts.CancelAfter(config.Duration);

            // Checks received download bytes against the configured pattern, seed or custom byte.
            // Its counts are added to the server's upload counts in the result.
            var integrity = new TcpIntegrityTracker(config.DataPattern, config.RandomSeed, config.CustomByte);

            // Seeded generator for random upload payloads, created once outside the send loop.
            SeededPatternGenerator? seededGenerator = config.DataPattern == DataPattern.Random
                                                    ? new SeededPatternGenerator(config.RandomSeed)
                                                    : null;

            // Poll TCP_INFO for retransmit count
            long tcpRetransmitCount = 0;
            // Polls the data socket's TCP_INFO from a thread-pool timer. Interlocked keeps the
            // 64-bit count whole between this callback and the sample handler. A null reading
            // leaves the last count in place.
            using var retransmitTimer = new Timer(_ =>
            {
                var info = TcpInfoHelper.GetTcpInfo(dataClient.Client);
                if (info is not null) Interlocked.Exchange(ref tcpRetransmitCount, info.TotalRetransmits);
            }, null, 500, 500); // poll every 500ms

            // Stride starts at 1 and doubles in AddSampleBounded whenever the
            // list hits 36000.
            int sampleStride = 1;
            // Counts every offered sample; together with sampleStride it decides which samples
            // AddSampleBounded stores. Both trackers share these counters in a bidirectional run.
            int sampleTick = 0;
            // Runs on the trackers' callback threads. The lock serializes list updates from two
            // trackers, and OnSample is raised outside it so a slow subscriber does not hold the
            // lock.
            void OnSampleHandler(BandwidthSample s)
            {
                // Join the TCP_INFO retransmit poll onto every sample.
                long retx = Interlocked.Read(ref tcpRetransmitCount);
                // While the count is still zero, the sample passes through as produced; otherwise
                // a copy carries the current cumulative count.
                BandwidthSample stamped = retx > 0
                    ? s with { TcpRetransmits = retx }
                    : s;
                lock (samplesLock)
                {
                    AddSampleBounded(samples, stamped, ref sampleStride, ref sampleTick);
                }
                OnSample?.Invoke(stamped);
            }

            // Bidirectional runs return from inside this block; the code after it handles
            // upload-only and download-only runs.
            if (config.Direction == TestDirection.Bidirectional)
            {
                // One tracker per direction keeps each direction's bytes apart. Both feed the same
                // handler, so samples from the two directions interleave in one list.
                using var uploadTracker = new BandwidthTracker(TestDirection.Upload,
                    TestProtocol.TCP);
                using var downloadTracker = new BandwidthTracker(TestDirection.Download,
                    TestProtocol.TCP);
                uploadTracker.SetBaselineLatency(idleLatencyMs);
                downloadTracker.SetBaselineLatency(idleLatencyMs);
                uploadTracker.SetLatencyProbe(latencyProbe);
                downloadTracker.SetLatencyProbe(latencyProbe);
                uploadTracker.OnSample += OnSampleHandler;
                downloadTracker.OnSample += OnSampleHandler;
                uploadTracker.Start();
                downloadTracker.Start();
                try
                {
                    var uploadBuffer = new byte[262144];
                    // Filled once here; for the Random pattern the send loop refills it before
                    // every write.
                    PatternGenerator.FillBuffer(uploadBuffer, config.DataPattern,
                        config.CustomByte);
                    var receiveBuffer = new byte[262144];
                    // Send and receive run at the same time on one data stream, one writer and one
                    // reader, and both stop on the shared cts.
                    var sendTask = SendDataAsync(stream, uploadBuffer, config,
                        uploadTracker, cts.Token, seededGenerator);
                    var recvTask = ReceiveDataAsync(stream, receiveBuffer, config,
                        downloadTracker, cts.Token, integrity);
                    // If either task throws something other than cancellation, WhenAll rethrows it
                    // and the run ends through the finally with no result.
                    await Task.WhenAll(sendTask, recvTask);
                }
                catch (OperationCanceledException) { }

                OnProgress?.Invoke(96, "Stopping tracker...");
                // Stops the retransmit poll before the count is read into the result; DisposeAsync
                // also waits for a callback that is already running.
                if (retransmitTimer is not null) await retransmitTimer.DisposeAsync();
                latencyProbe.Stop();
                uploadTracker.Stop();
                downloadTracker.Stop();

                OnProgress?.Invoke(97, "Measuring post-test latency...");
                // Measured after the trackers stop, so it reflects the path once load has ended; a
                // 15-second timeout yields 0.
                var postIdleLatency = await MeasurePostIdleLatencyAsync(latencyProbe, ct);
                // Closes the data socket and reads the server's upload integrity counts from the
                // control channel.
                var server = await ReadServerChecksAsync(dataClient, lineReader, config, ct);

                OnProgress?.Invoke(98, "Computing results...");

                // Explicitly dispose DSCP QoS flow
                qosFlow?.Dispose();
                // Called whether or not DSCP was applied.
                NetQosPolicyHelper.Remove(tcpDataPort);

                // Thins the list by a whole step: 40000 samples give step 2, which keeps indices
                // 0, 2, 4 and so on, about 20000 samples.
                if (samples.Count > 36000)
                {
                    int step = samples.Count / 18000;
                    samples = samples.Where((_, i) => i % step == 0).ToList();
                }

                var bandwidths = samples.Select(s => s.BitsPerSecond).ToList();
                // Min and max come from half-second slot means, while the average below uses every
                // kept sample.
                var (minBandwidth, maxBandwidth) = MinMaxOverSlotMeans(samples);
                var latencySamples = samples.Where(s => s.LatencyMs > 0).Select(s => s.LatencyMs).ToList();
                // Samples without a positive latency are ignored; if none remain, the idle latency
                // is reported as the average.
                double avgLatency = latencySamples.Count > 0 ? latencySamples.Average() : idleLatencyMs;

                // TotalBytes sums both directions, and Duration takes the longer of the two
                // trackers' elapsed times.
                return new TestResult
                {
                    Protocol = TestProtocol.TCP,
                    Direction = config.Direction,
                    DataPattern = config.DataPattern,
                    AverageBitsPerSecond = bandwidths.Count > 0 ? bandwidths.Average() : 0,
                    MinBitsPerSecond = minBandwidth,
                    MaxBitsPerSecond = maxBandwidth,
                    TotalBytes = uploadTracker.TotalBytes + downloadTracker.TotalBytes,
                    IdleLatencyMs = idleLatencyMs,
                    PostIdleLatencyMs = postIdleLatency,
                    AverageLatencyMs = avgLatency,
                    Duration = TimeSpan.FromSeconds(Math.Max(uploadTracker.ElapsedSeconds,
                        downloadTracker.ElapsedSeconds)),
                    CorruptPackets = integrity.CorruptPackets + server.CorruptPackets,
                    TotalPacketsChecked = integrity.TotalPacketsChecked + server.TotalPacketsChecked,
                    TcpRetransmits = Interlocked.Read(ref tcpRetransmitCount),
                    TcpConnectionTimeMs = tcpConnectionTimeMs,
                    SourceAddress = sourceAddress,
                    Samples = samples
                };
            }

            // Upload-only and download-only runs share this path, with one tracker whose direction
            // comes from the config.
            using var tracker = new BandwidthTracker(config.Direction, TestProtocol.TCP);
            tracker.SetBaselineLatency(idleLatencyMs);
            tracker.SetLatencyProbe(latencyProbe);
            tracker.OnSample += OnSampleHandler;
            tracker.Start();

            try
            {
                // Any other direction value transfers nothing, so the tracker stops with zero
                // bytes.
                if (config.Direction == TestDirection.Upload)
                {
                    PatternGenerator.FillBuffer(buffer, config.DataPattern, config.CustomByte);
                    await SendDataAsync(stream, buffer, config, tracker, cts.Token, seededGenerator);
                }
                else if (config.Direction == TestDirection.Download)
                {
                    await ReceiveDataAsync(stream, buffer, config, tracker, cts.Token, integrity);
                }
            }
            catch (OperationCanceledException) { }

            OnProgress?.Invoke(96, "Stopping tracker...");
            // Stops the retransmit poll before results are built.
            retransmitTimer?.Dispose();
            latencyProbe.Stop();
            tracker.Stop();

            OnProgress?.Invoke(97, "Measuring post-test latency...");
            var postIdleLatencyMs = await MeasurePostIdleLatencyAsync(latencyProbe, ct);
            var serverChecks = await ReadServerChecksAsync(dataClient, lineReader, config, ct);

            OnProgress?.Invoke(98, "Computing results...");

            // Explicitly dispose DSCP QoS flow
            qosFlow?.Dispose();
            NetQosPolicyHelper.Remove(tcpDataPort);

            // Same step thinning as in the bidirectional path.
            if (samples.Count > 36000)
            {
                int step = samples.Count / 18000;
                samples = samples.Where((_, i) => i % step == 0).ToList();
            }

            var sampleBandwidths = samples.Select(s => s.BitsPerSecond).ToList();
            var (minBps, maxBps) = MinMaxOverSlotMeans(samples);
            var loadedLatencies = samples.Where(s => s.LatencyMs > 0).Select(s => s.LatencyMs).ToList();
            // Falls back to the idle latency when no sample carries a positive latency.
            double averageLatency = loadedLatencies.Count > 0 ? loadedLatencies.Average() : idleLatencyMs;

            return new TestResult
            {
                Protocol = TestProtocol.TCP,
                Direction = config.Direction,
                DataPattern = config.DataPattern,
                AverageBitsPerSecond = sampleBandwidths.Count > 0 ? sampleBandwidths.Average() : 0,
                MinBitsPerSecond = minBps,
                MaxBitsPerSecond = maxBps,
                TotalBytes = tracker.TotalBytes,
                IdleLatencyMs = idleLatencyMs,
                PostIdleLatencyMs = postIdleLatencyMs,
                AverageLatencyMs = averageLatency,
                Duration = TimeSpan.FromSeconds(tracker.ElapsedSeconds),
                CorruptPackets = integrity.CorruptPackets + serverChecks.CorruptPackets,
                TotalPacketsChecked = integrity.TotalPacketsChecked + serverChecks.TotalPacketsChecked,
                TcpRetransmits = Interlocked.Read(ref tcpRetransmitCount),
                TcpConnectionTimeMs = tcpConnectionTimeMs,
                SourceAddress = sourceAddress,
                Samples = samples
            };
        }
        finally
        {
            // This also covers Download runs, where ReadServerChecksAsync leaves the data socket
            // open.
            dataClient.Dispose();
        }
    }

    /// <summary>
    /// Reuses the probe's idle measurement after the test. Only the linked 15-second limit is
    /// turned into 0; cancellation by the caller still propagates.
    /// </summary>
    private static async Task<double> MeasurePostIdleLatencyAsync(LatencyProbe probe, CancellationToken ct)
    {
        using var postCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        postCts.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            return await probe.MeasureIdleLatencyAsync(postCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return 0; // Timeout — treat post-test latency as unavailable
        }
    }

    /// <summary>For Upload and Bidirectional, closes the data socket so the server's receive ends,
    /// then reads the server's TestResult line with its integrity counts of the upload, as the UDP
    /// upload reads its server stats. Zero counts when there are none.</summary>
    private static async Task<TestResult> ReadServerChecksAsync(TcpClient dataClient, LineReader lineReader, TestConfig config, CancellationToken ct)
    {
        // Download runs send no upload for the server to check, so zero counts are returned
        // without touching the data socket.
        if (config.Direction == TestDirection.Download) return new TestResult();
        dataClient.Dispose();
        try
        {
            using var statsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            statsCts.CancelAfter(TimeSpan.FromSeconds(10));
            // A JSON null falls back to an empty result. The empty string returned at end of
            // stream, malformed JSON, a timeout or a socket error is caught below and gives the
            // same outcome.
            return JsonSerializer.Deserialize<TestResult>(await lineReader.ReadLineAsync(statsCts.Token)) ?? new TestResult();
        }
        catch { return new TestResult(); }
    }

    /// <summary>Minimum and maximum over per-direction half-second slot means rather
    /// than over individual samples.</summary>
    private static (double Min, double Max) MinMaxOverSlotMeans(List<BandwidthSample> samples)
    {
        // Returns (0, 0) for an empty list, because Min and Max throw on an empty sequence.
        if (samples.Count == 0) return (0, 0);
        // Keys on direction plus ElapsedSeconds rounded to the nearest half second: 1.2 s becomes
        // 1.0 and 1.3 s becomes 1.5. Math.Round's default to-even rule sends 1.25 s (2.5) to 1.0.
        var slotMeans = samples
            .GroupBy(s => (s.Direction, Math.Round(s.ElapsedSeconds * 2) / 2))
            .Select(g => g.Average(s => s.BitsPerSecond))
            .ToList();
        return (slotMeans.Min(), slotMeans.Max());
    }

    /// <summary>Keeps every stride-th sample. When the list reaches 36000 entries,
    /// same-direction neighbours are merged pairwise (mean bandwidth, max jitter)
    /// and the stride doubles, keeping memory bounded on long or fast tests.</summary>
    private static void AddSampleBounded(List<BandwidthSample> samples,
                                         BandwidthSample s,
                                         ref int stride,
                                         ref int tick)
    {
        // tick counts every offered sample: with stride 2 only ticks 0, 2, 4 and so on are stored,
        // and with stride 4 only every fourth.
        if (tick++ % stride != 0) return;
        samples.Add(s);
        // Below 36000 entries nothing more happens; reaching 36000 triggers one compaction pass.
        if (samples.Count < 36000) return;
        var compacted = new List<BandwidthSample>(samples.Count / 2 + 1);
        var open = new Dictionary<TestDirection, BandwidthSample>();
        // Pairs form per direction in list order, so interleaved upload and download samples each
        // merge with the next sample of their own direction.
        foreach (var q in samples)
        {
            if (open.Remove(q.Direction, out var p))
            {
                compacted.Add(p with
                {
                    BitsPerSecond = (p.BitsPerSecond + q.BitsPerSecond) / 2,
                    JitterMs = Math.Max(p.JitterMs, q.JitterMs)
                });
            }
            else
                open[q.Direction] = q;
        }
        // At most one leftover per direction remains, appended after the merged pairs, so it can
        // end up out of time order.
        compacted.AddRange(open.Values); // orphan last-of-run survives verbatim
        samples.Clear();
        samples.AddRange(compacted);
        // For example, 36000 upload-only samples become 18000 and stride goes from 1 to 2, which
        // halves both the stored history and the rate of later additions.
        stride *= 2;
    }

    /// <summary>
    /// With an upload cap, uses a paced blocking loop on the thread pool; otherwise uses an async
    /// uncapped loop. Both stop on cancellation or once the byte target is reached.
    /// </summary>
    private static Task SendDataAsync(NetworkStream stream, byte[] buffer,
                                       TestConfig config,
                                       BandwidthTracker tracker, CancellationToken ct,
                                       SeededPatternGenerator? seededGenerator = null)
    {
        // Apply upload-specific cap, or the shared BandwidthLimitBps
        long effectiveLimit = config.EffectiveUploadBps;

        if (effectiveLimit > 0)
        {
            // Rate-limited path — pace per-send-chunk instead of per-buffer
            return Task.Run(() =>
            {
                // The chunk size below at 100,000,000 bps is 125,000 bytes, rounded down to
                // 124,928. At 1,000,000 bps the clamp lifts 1,250 to 1,400, which rounds down to
                // 1,280. Rates above 209,715,200 bps hit the 262,144-byte buffer length.
                using var limiter = new BandwidthLimiter(effectiveLimit,
                    TestProtocol.TCP);

                // 10ms of data at target rate. Smaller chunks let the limiter
                // pace at fine granularity, eliminating burst-pause patterns.
                // Whole 256-byte pattern periods, so each chunk carries the pattern on from the last.
                int chunkSize = Math.Clamp(
                    (int)(effectiveLimit / 800), 1400, buffer.Length) / 256 * 256;

                long sent = 0;
                // The ct given to Task.Run only keeps the loop from starting once cancelled; this
                // check ends it between chunks, since the synchronous Write takes no token.
                while (!ct.IsCancellationRequested)
                {
                    if (config.DataPattern == DataPattern.Random)
                    {
                        // The seeded generator regenerates only the chunkSize bytes about to be
                        // sent; the unseeded fallback refills the whole buffer.
                        if (seededGenerator != null)
                            seededGenerator.FillBuffer(buffer, 0, chunkSize);
                        else
                            PatternGenerator.FillBuffer(buffer, DataPattern.Random);
                    }
                    // Blocks until the limiter allows chunkSize more bytes, which paces the loop
                    // to the cap.
                    limiter.WaitForBytes(chunkSize);
                    stream.Write(buffer, 0, chunkSize);
                    sent += chunkSize;
                    tracker.AddBytes(chunkSize);

                    // The target is checked after each write, so the last chunk can exceed it: a
                    // 1,000,000-byte target with 124,928-byte chunks stops after 9 chunks, at
                    // 1,124,352 bytes.
                    if (config.TerminationMode == TerminationMode.Bytes &&
                        config.TerminationBytes > 0 && sent >= config.TerminationBytes)
                        break;
                }
            }, ct);
        }

        // Unlimited path — async NetworkStream writes
        return SendDataUncappedAsync(stream, buffer, config, tracker, ct, seededGenerator);
    }

    /// <summary>
    /// Writes the full buffer on each pass with no pacing, so only the socket and the peer limit
    /// throughput.
    /// </summary>
    private static async Task SendDataUncappedAsync(NetworkStream stream, byte[] buffer,
                                                     TestConfig config,
                                                     BandwidthTracker tracker, CancellationToken ct,
                                                     SeededPatternGenerator? seededGenerator = null)
    {
        long totalSent = 0;
        while (!ct.IsCancellationRequested)
        {
            if (config.DataPattern == DataPattern.Random)
            {
                if (seededGenerator != null)
                    seededGenerator.FillBuffer(buffer);
                else
                    PatternGenerator.FillBuffer(buffer, DataPattern.Random);
            }
            await stream.WriteAsync(buffer, ct);
            totalSent += buffer.Length;
            tracker.AddBytes(buffer.Length);

            // Since each write is the whole 262,144-byte buffer, the byte target can be passed by
            // up to one buffer.
            if (config.TerminationMode == TerminationMode.Bytes &&
                config.TerminationBytes > 0 && totalSent >= config.TerminationBytes)
                break;
        }
    }

    /// <summary>
    /// Ends on cancellation, on a read of 0 when the peer closes the data socket, or once the byte
    /// target is reached. Only bytes actually read are counted.
    /// </summary>
    private static async Task ReceiveDataAsync(NetworkStream stream, byte[] buffer,
                                                TestConfig config,
                                                BandwidthTracker tracker, CancellationToken ct,
                                                TcpIntegrityTracker? integrity = null)
    {
        long totalReceived = 0;
        while (!ct.IsCancellationRequested)
        {
            int read = await stream.ReadAsync(buffer, ct);
            if (read == 0) break;

            tracker.AddBytes(read);
            // Only the filled prefix is verified, because a read may return fewer bytes than the
            // buffer holds.
            integrity?.VerifyBuffer(buffer.AsSpan(0, read));
            totalReceived += read;

            if (config.TerminationMode == TerminationMode.Bytes &&
                config.TerminationBytes > 0 && totalReceived >= config.TerminationBytes)
                break;
        }
    }

    /// <summary>Buffered control-channel reader: avoids one read call per byte
    /// of the control message.</summary>
    private sealed class LineReader
    {
        private readonly NetworkStream _stream;
        /// <summary>
        /// Starts at 8 KiB and doubles, up to 16 MiB, only when one unfinished line fills it. Bytes
        /// between _bufferStart and _bufferEnd have been received but not yet returned.
        /// </summary>
        private byte[] _buffer = new byte[8192];
        private int _bufferStart;
        private int _bufferEnd;

        public LineReader(NetworkStream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Returns the next line without its '\n'; a '\r' before it is kept. At end of stream it
        /// returns any remaining partial text, or an empty string when nothing is left, and never
        /// null.
        /// </summary>
        public async Task<string> ReadLineAsync(CancellationToken ct)
        {
            while (true)
            {
                int idx = Array.IndexOf(_buffer, (byte)'\n', _bufferStart, _bufferEnd - _bufferStart);
                if (idx >= 0)
                {
                    var text = Encoding.UTF8.GetString(_buffer, _bufferStart, idx - _bufferStart);
                    _bufferStart = idx + 1;
                    // Compacts only once the consumed prefix passes half the buffer (past 4096 of
                    // 8192 bytes), so short lines do not each cause a copy.
                    if (_bufferStart > _buffer.Length / 2)
                    {
                        int remainder = _bufferEnd - _bufferStart;
                        Buffer.BlockCopy(_buffer, _bufferStart, _buffer, 0, remainder);
                        _bufferStart = 0;
                        _bufferEnd = remainder;
                    }
                    return text;
                }

                // No newline yet — compact and grow if needed (control lines are small;
                // cap growth at 16MB against a pathological missing-newline DoS)
                if (_bufferStart > 0)
                {
                    // Moves unread bytes to the front so the read below gets the most room before
                    // any growth.
                    int remainder = _bufferEnd - _bufferStart;
                    Buffer.BlockCopy(_buffer, _bufferStart, _buffer, 0, remainder);
                    _bufferStart = 0;
                    _bufferEnd = remainder;
                }
                // Grows only when the buffer is full: 8192, 16384 and so on up to 16 MiB, after
                // which another full buffer throws.
                if (_bufferEnd >= _buffer.Length)
                {
                    if (_buffer.Length >= 16 * 1024 * 1024)
                        throw new InvalidOperationException("Control channel line exceeds 16MB");
                    Array.Resize(ref _buffer, Math.Min(_buffer.Length * 2, 16 * 1024 * 1024));
                }

                // Appends after the existing bytes; the next pass searches the whole unread range
                // for '\n' again.
                int read = await _stream.ReadAsync(_buffer.AsMemory(_bufferEnd, _buffer.Length - _bufferEnd), ct);
                if (read == 0)
                {
                    // EOF — return whatever is left in the buffer
                    var rest = Encoding.UTF8.GetString(_buffer, _bufferStart, _bufferEnd - _bufferStart).TrimEnd('\n');
                    // Marks everything consumed, so a later call reads the stream again instead of
                    // returning the same tail twice.
                    _bufferStart = _bufferEnd;
                    return rest;
                }
                _bufferEnd += read;
            }
        }
    }

    /// <summary>
    /// Adds the '\n' that ends a control line, the same framing LineReader splits on, and sends the
    /// line as one UTF-8 write.
    /// </summary>
    private static async Task WriteLineAsync(NetworkStream stream, string text, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(text + "\n");
        await stream.WriteAsync(bytes, ct);
    }
}
