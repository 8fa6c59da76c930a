/*
 * Runs one UDP throughput test against a server. A TCP control connection carries a JSON config
 * line, the server's ACK and UDP port, then START and STOP, and finally a JSON stats line, while
 * datagrams flow on a separate UDP socket. RunAsync drives that sequence and, depending on
 * direction, starts SendUdpAsync, ReceiveUdpAsync or both; these feed BandwidthTracker instances
 * whose samples are gathered through AddSampleBounded. Each datagram starts with a 16-byte header
 * holding a big-endian sequence number, the send time in Unix milliseconds and a CRC32, which the
 * receive side uses for loss, corruption, latency and jitter. Afterwards local counts are merged
 * with the server's report into a TestResult.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SpeedTest.Models;

namespace SpeedTest.Network;

/// <summary>
/// Stateless apart from its events, so each RunAsync call builds its own sockets, trackers and
/// probe.
/// </summary>
public class UdpTestClient
{
    /// <summary>
    /// Bytes 0–3 hold the sequence number, 4–11 the send timestamp in Unix milliseconds, and 12–15
    /// the CRC32 of bytes 0–11 plus the payload; the payload starts at offset 16. The receiver
    /// leaves shorter datagrams out of packet accounting.
    /// </summary>
    private const int UdpHeaderSize = 16;
    public event Action<BandwidthSample>? OnSample;
    public event Action<string>? OnLog;
    /// <summary>
    /// Carries a percentage (96–98 here) and a stage message for the teardown steps.
    /// </summary>
    public event Action<int, string>? OnProgress;

    /// <summary>
    /// Relays warnings raised by the LatencyProbe during the run.
    /// </summary>
    public event Action<string>? OnServerWarning;

    /// <summary>
    /// Order matters: ACK and then the UDP port answer the config line, idle latency is taken
    /// before any test traffic, START precedes the data phase, and STOP precedes the post-test
    /// latency and stats read. During the handshake, expiry of the internal token sources becomes
    /// TimeoutException, caller cancellation passes through as OperationCanceledException, and
    /// handshake or port errors become InvalidOperationException.
    /// </summary>
    public async Task<TestResult> RunAsync(TestConfig config, CancellationToken ct)
    {
        using var controlClient = new TcpClient();
        OnLog?.Invoke($"Connecting to {config.Host}:{config.Port}...");

        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source lets the filter below tell a 5-second connect timeout apart from
        // caller cancellation, which is rethrown unchanged.
        connectCts.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            await controlClient.ConnectAsync(config.Host, config.Port, connectCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"Connection to {config.Host}:{config.Port} timed out after 5 seconds");
        }

        // The control connection may sit idle for long stretches while data flows over UDP, so
        // keepalive probes begin after 30 seconds idle and repeat every 5 seconds.
        controlClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        controlClient.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
        controlClient.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5);

        var controlStream = controlClient.GetStream();

        // Log actual source interface after connection
        var sourceAddress = NetworkHelper.NormalizeSourceAddress(controlClient.Client.LocalEndPoint);
        if (!string.IsNullOrEmpty(sourceAddress))
            OnLog?.Invoke($"Source interface: {sourceAddress}");

        // A single reader serves every control read in this run, because it can hold bytes
        // buffered past the line it returned; a second reader on the same stream would lose them.
        var lineReader = new LineReader(controlStream);

        using var setupCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 30-second budget covers the config write, ACK, port line and idle latency together,
        // not each step separately.
        setupCts.CancelAfter(TimeSpan.FromSeconds(30));

        // Stamped before serialization so the server receives the client build; the ACK can echo
        // the server build after a '|'.
        config.ClientVersion = TestConfig.GetAppVersion();
        var configJson = JsonSerializer.Serialize(config);
        try
        {
            await WriteLineAsync(controlStream, configJson, setupCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("Server did not complete the UDP handshake within 30 seconds");
        }

        // Applies the same timeout translation to each setup await; it sees ct through the
        // closure, so caller cancellation is not converted.
        async Task<T> WithTimeout<T>(Task<T> task)
        {
            try { return await task; }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException("Server did not complete the UDP handshake within 30 seconds"); }
        }

        var ack = await WithTimeout(lineReader.ReadLineAsync(setupCts.Token));
        // Accepts a bare 'ACK' or 'ACK|x'. A differing x is only logged and does not stop the
        // test.
        if (ack == null || !ack.StartsWith("ACK")) throw new InvalidOperationException("Handshake failed");
        var ackParts = ack.Split('|', 2);
        if (ackParts.Length == 2 && ackParts[1] != config.ClientVersion)
            OnLog?.Invoke($"VERSION MISMATCH: Client build {config.ClientVersion} vs Server build {ackParts[1]}");

        // LineReader returns an empty string at end of stream, so an empty port line means the
        // server closed the connection. 'ERROR:' lines carry the server's reason after the
        // six-character prefix.
        var portStr = await WithTimeout(lineReader.ReadLineAsync(setupCts.Token));
        if (string.IsNullOrEmpty(portStr))
            throw new InvalidOperationException("Server closed connection before providing UDP port. Check server logs for errors.");
        if (portStr.StartsWith("ERROR:"))
            throw new InvalidOperationException($"Server error: {portStr[6..]}");
        if (!int.TryParse(portStr, out int udpPort))
            throw new InvalidOperationException($"Server did not provide valid UDP port (received: '{portStr}')");

        // Measure idle latency BEFORE starting test traffic
        using var latencyProbe = new LatencyProbe(config.Host, 200);
        latencyProbe.SetTcpFallback(controlStream);
        latencyProbe.OnServerWarning += msg => OnServerWarning?.Invoke(msg);
        // Idle latency is measured before START, so it reflects the path without test load, and it
        // becomes both trackers' baseline. Start then keeps the probe running until Stop in the
        // teardown.
        var idleLatencyMs = await WithTimeout(latencyProbe.MeasureIdleLatencyAsync(setupCts.Token));
        OnLog?.Invoke($"Idle latency: {idleLatencyMs:F2} ms");
        latencyProbe.Start();

        // Signal server to start UDP receive loop
        await WriteLineAsync(controlStream, "START", ct);

        OnLog?.Invoke($"UDP connected to {config.Host}:{config.Port} (data on UDP port {udpPort})");

        using var udpClient = new UdpClient();
        // A 16 MB receive buffer lets bursts queue in the kernel while the receive loop catches
        // up; the send buffer stays at 256 KB.
        udpClient.Client.ReceiveBufferSize = 16 * 1024 * 1024;
        udpClient.Client.SendBufferSize = 256 * 1024;
        udpClient.DontFragment = config.DontFragment;

        // Bind to specific source address if configured.
        if (!string.IsNullOrEmpty(config.BindAddress))
        {
            // Port 0 lets the OS pick the local port, so only the address is fixed.
            // IPAddress.Parse throws on a malformed address before the data phase begins.
            udpClient.Client.Bind(new IPEndPoint(IPAddress.Parse(config.BindAddress), 0));
            OnLog?.Invoke($"UDP bound to local address {config.BindAddress}");
        }

        // Connect UDP to the server's dedicated data port.
        udpClient.Connect(config.Host, udpPort);

        QosFlow? qosFlow = null;
        // DSCP marking is applied only for values above 0. The returned flow is disposed in the
        // finally below.
        if (config.DscpValue > 0)
        {
            var (flow, dscpMsg) = DscpHelper.ApplyDscp(udpClient.Client, config.DscpValue, null, udpPort, false);
            qosFlow = flow;
            if (!string.IsNullOrEmpty(dscpMsg))
                OnLog?.Invoke("DSCP: " + dscpMsg);
        }

        // The tracker callbacks share samples, stride and tick through closures, and
        // AddSampleBounded updates stride and tick by reference.
        var samples = new List<BandwidthSample>();
        var samplesLock = new object();
        int sampleStride = 1;
        int sampleTick = 0;

        // cts ends the data phase after config.Duration or when ct fires; the send and receive
        // loops both stop on it.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(config.Duration);

        // These defaults stand when the receive side never runs or is cut short. uploadSentAny
        // starts true, so a run with no upload direction is not later forced to 100% loss.
        long localCorrupt = 0, localChecked = 0;
        double localPacketLoss = 0;
        var localLossEvents = new List<PacketLossEvent>(1000);
        bool uploadSentAny = true;
        // Enter is paired with Leave in the outer finally, so it is undone on every exit from the
        // data phase.
        GcLatencyHelper.Enter();

        // Both are assigned on each branch of the try below; if the try throws, the method exits
        // before reading them.
        double trackerElapsed;
        long trackerTotalBytes;
        long downloadBytes = 0;

        try
        {
            if (config.Direction == TestDirection.Bidirectional)
            {
                using var uploadTracker = new BandwidthTracker(TestDirection.Upload, TestProtocol.UDP, config.PacketSize);
                var downloadTracker = new BandwidthTracker(TestDirection.Download, TestProtocol.UDP, config.PacketSize);

                try
                {
                    uploadTracker.SetBaselineLatency(idleLatencyMs);
                    downloadTracker.SetBaselineLatency(idleLatencyMs);

                    uploadTracker.SetLatencyProbe(latencyProbe);
                    downloadTracker.SetLatencyProbe(latencyProbe);

                    // Both trackers append to one list under samplesLock, and the shared stride
                    // and tick thin the two directions together rather than separately.
                    uploadTracker.OnSample += s => { lock (samplesLock) { AddSampleBounded(samples, s, ref sampleStride, ref sampleTick); } OnSample?.Invoke(s); };
                    downloadTracker.OnSample += s => { lock (samplesLock) { AddSampleBounded(samples, s, ref sampleStride, ref sampleTick); } OnSample?.Invoke(s); };

                    uploadTracker.Start();
                    downloadTracker.Start();

                    try
                    {
                        // RunContinuationsAsynchronously keeps the await below from resuming
                        // inline when ReceiveUdpAsync signals. The receive path starts before the
                        // punch packet, so the server's first download datagrams have a reader.
                        var recvReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        var recvTask = ReceiveUdpAsync(udpClient, config, downloadTracker, cts.Token, recvReady);
                        await recvReady.Task;

                        // Send a dummy packet to punch through any server-side firewall
                        // (NAT pinhole) before the server starts blasting download data.
                        await udpClient.SendAsync(new byte[1], 1);

                        var sendTask = SendUdpAsync(udpClient, config, uploadTracker, cts.Token);

                        // WhenAll waits for both loops. If either faults, the exception is thrown
                        // here and handled below, and any result not yet read keeps its default.
                        await Task.WhenAll(sendTask, recvTask);
                        uploadSentAny = await sendTask;
                        (localCorrupt, localChecked, localPacketLoss, localLossEvents) = await recvTask;
                    }
                    catch (OperationCanceledException) { }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }

                    // End-of-Duration cancellation and socket or disposal errors are swallowed
                    // above, so these endings still lead into teardown and result reporting.
                    OnProgress?.Invoke(96, "Stopping tracker...");
                    latencyProbe.Stop();
                    uploadTracker.Stop();
                    downloadTracker.Stop();

                    // The run's duration is the longer tracker's elapsed time. Bytes from both
                    // directions are summed, and the download share is kept separately for the
                    // server-byte merge further down.
                    trackerElapsed = Math.Max(uploadTracker.ElapsedSeconds, downloadTracker.ElapsedSeconds);
                    trackerTotalBytes = uploadTracker.TotalBytes + downloadTracker.TotalBytes;
                    downloadBytes = downloadTracker.TotalBytes;
                }
                finally
                {
                    downloadTracker.Dispose();
                }
            }
            else
            {
                // Unidirectional UDP
                var tracker = new BandwidthTracker(config.Direction, TestProtocol.UDP, config.PacketSize);

                try
                {
                    tracker.SetBaselineLatency(idleLatencyMs);
                    tracker.SetLatencyProbe(latencyProbe);
                    // Unlike the bidirectional branch, no lock is taken here, because this single
                    // tracker is the only one adding samples.
                    tracker.OnSample += s => { AddSampleBounded(samples, s, ref sampleStride, ref sampleTick); OnSample?.Invoke(s); };
                    tracker.Start();

                    try
                    {
                        // Upload only sends and Download only receives; any other Direction value
                        // sends nothing and leaves the defaults in place.
                        if (config.Direction == TestDirection.Upload)
                        {
                            uploadSentAny = await SendUdpAsync(udpClient, config, tracker, cts.Token);
                        }
                        else if (config.Direction == TestDirection.Download)
                        {
                            var recvReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                            var recvTask = ReceiveUdpAsync(udpClient, config, tracker, cts.Token, recvReady);
                            await recvReady.Task;
                            // The same one-byte punch packet as the bidirectional branch, sent
                            // once the receive path is running.
                            await udpClient.SendAsync(new byte[1], 1);
                            (localCorrupt, localChecked, localPacketLoss, localLossEvents) = await recvTask;
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }

                    OnProgress?.Invoke(96, "Stopping tracker...");
                    latencyProbe.Stop();
                    tracker.Stop();

                    trackerElapsed = tracker.ElapsedSeconds;
                    trackerTotalBytes = tracker.TotalBytes;
                }
                finally
                {
                    tracker.Dispose();
                }
            }
        }
        finally
        {
            // Runs even when the data phase throws. It removes the QoS flow and any policy tied to
            // this UDP port.
            GcLatencyHelper.Leave();
            qosFlow?.Dispose();
            NetQosPolicyHelper.Remove(udpPort);
        }

        // Send STOP to end the server's side of the test in every direction; errors are ignored.
        // No token is passed, so STOP is still sent after the test token has fired.
        try { await WriteLineAsync(controlStream, "STOP", CancellationToken.None); }
        catch { }

        // Runs after STOP has been sent, so the probe measures the path once test traffic has been
        // told to end.
        OnProgress?.Invoke(97, "Measuring post-test latency...");
        var postIdleLatencyMs = await MeasurePostIdleLatencyAsync(latencyProbe, ct);

        OnProgress?.Invoke(98, "Reading server stats...");
        // Read server stats
        List<JitterSample> serverJitterSamples = new();
        bool serverStatsFailed = false;
        var result = new TestResult();
        // Only upload and bidirectional runs read a stats line from the server; a download run
        // relies on local counts alone.
        if (config.Direction == TestDirection.Upload || config.Direction == TestDirection.Bidirectional)
        {
            try
            {
                using var statsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                statsCts.CancelAfter(TimeSpan.FromSeconds(30));
                // Any failure here, whether a timeout, end of stream (an empty line does not parse
                // as JSON) or bad JSON, falls to the catch. The catch leaves an empty result and
                // triggers the warning below.
                var statsLine = await lineReader.ReadLineAsync(statsCts.Token);
                result = JsonSerializer.Deserialize<TestResult>(statsLine) ?? new TestResult();
                serverJitterSamples = result.JitterSamples;
            }
            catch
            {
                serverStatsFailed = true;
                result = new TestResult();
            }
        }

        if (serverStatsFailed)
        {
            result.Warnings.Add("Server stats unavailable (timeout or error) — packet loss for upload is client-side only");
        }
        // Overlays the server's receive-side jitter onto upload samples by time. Example: server
        // samples sit at 1.0 s and 2.0 s and an upload sample at 1.6 s. BinarySearch misses and
        // gives index 1 (2.0 s); the left neighbour is 0.6 s away against 0.4 s, so 2.0 s wins,
        // and since 0.4 < 0.75 its jitter is applied.
        if (serverJitterSamples.Count > 0)
        {
            var sortedServerJitter = serverJitterSamples.OrderBy(j => j.ElapsedSeconds).ToList();
            var serverTimes = sortedServerJitter.Select(j => j.ElapsedSeconds).ToList();
            for (int i = 0; i < samples.Count; i++)
            {
                if (samples[i].Direction == TestDirection.Upload)
                {
                    double t = samples[i].ElapsedSeconds;
                    int idx = serverTimes.BinarySearch(t);
                    // A miss returns the complement of the insertion point, which is the first
                    // element above t; past the end the code clamps to the last element.
                    if (idx < 0) idx = ~idx;
                    var nearest = idx < sortedServerJitter.Count ? sortedServerJitter[idx] : sortedServerJitter[^1];
                    if (idx > 0 && Math.Abs(sortedServerJitter[idx - 1].ElapsedSeconds - t) < Math.Abs(nearest.ElapsedSeconds - t))
                        nearest = sortedServerJitter[idx - 1];
                    // Match within 0.75 seconds
                    if (Math.Abs(nearest.ElapsedSeconds - t) < 0.75)
                        samples[i] = samples[i] with { JitterMs = nearest.JitterMs };
                }
            }
        }

        OnProgress?.Invoke(98, "Computing results...");
        // AddSampleBounded normally keeps the list below 36,000; this final cap keeps every
        // step-th sample. Example: 40,000 samples give step 2, so 20,000 are kept.
        if (samples.Count > 36_000)
        {
            int step = samples.Count / 18_000;
            samples = samples.Where((_, i) => i % step == 0).ToList();
        }
        var bitsPerSecond = samples.Select(s => s.BitsPerSecond).ToList();
        // Sample statistics replace the server's figures whenever any samples exist; with none,
        // the server's values (or zeros) stand.
        result.AverageBitsPerSecond = bitsPerSecond.Count > 0 ? bitsPerSecond.Average() : result.AverageBitsPerSecond;
        result.MinBitsPerSecond = bitsPerSecond.Count > 0 ? bitsPerSecond.Min() : result.MinBitsPerSecond;
        result.MaxBitsPerSecond = bitsPerSecond.Count > 0 ? bitsPerSecond.Max() : result.MaxBitsPerSecond;
        result.Samples = samples;
        result.Duration = TimeSpan.FromSeconds(trackerElapsed);
        result.Protocol = TestProtocol.UDP;
        result.Direction = config.Direction;
        result.DataPattern = config.DataPattern;
        result.SourceAddress = sourceAddress;
        // The server's byte count takes precedence for the upload; Bidirectional adds the bytes
        // received here, as TCP Bidirectional counts both directions. Tracker bytes are used only
        // when the server reported none.
        if (result.TotalBytes == 0)
            result.TotalBytes = trackerTotalBytes;
        else
            result.TotalBytes += downloadBytes;
        result.IdleLatencyMs = idleLatencyMs;
        result.PostIdleLatencyMs = postIdleLatencyMs;

        // Only positive latencies count, so samples without a measurement do not pull the average
        // down.
        var latencySamples = samples.Where(s => s.LatencyMs > 0).Select(s => s.LatencyMs).ToList();
        if (latencySamples.Count > 0)
            result.AverageLatencyMs = latencySamples.Average();
        // Fall back to idle latency when no samples carry latency
        if (result.AverageLatencyMs == 0 && idleLatencyMs > 0)
            result.AverageLatencyMs = idleLatencyMs;

        var jitterSamples = samples.Where(s => s.JitterMs > 0).Select(s => s.JitterMs).ToList();
        // Sample jitter is used only when the server reported none.
        if (jitterSamples.Count > 0 && result.JitterMs == 0)
            result.JitterMs = jitterSamples.Average();

        // Local counts are added to the server's. In a download run the result is freshly created,
        // so only the local counts remain.
        result.CorruptPackets += localCorrupt;
        result.TotalPacketsChecked += localChecked;

        // Download loss is purely local. Bidirectional keeps the worse of server-side upload loss
        // and local download loss and merges both event lists. Upload keeps the server's figure.
        if (config.Direction == TestDirection.Download)
        {
            result.PacketLossPercent = localPacketLoss;
            result.PacketLossEvents = localLossEvents;
        }
        else if (config.Direction == TestDirection.Bidirectional)
        {
            result.PacketLossEvents.AddRange(localLossEvents);
            result.PacketLossPercent = Math.Max(result.PacketLossPercent, localPacketLoss);
        }

        // If no upload datagram left this host, all upload traffic is reported as lost, whatever
        // the server stats say.
        if (!uploadSentAny)
        {
            if (config.Direction == TestDirection.Upload || config.Direction == TestDirection.Bidirectional)
                result.PacketLossPercent = 100;
        }

        return result;
    }

    /// <summary>
    /// Runs the blocking send loop on a pool thread at raised priority, which the finally restores.
    /// Returns whether any datagram was sent: a socket error on the first ramp packet returns
    /// false, and one in the main loop ends the loop and reports what went out before it. Passing
    /// ct to Task.Run means a token already cancelled skips the loop and cancels the task.
    /// </summary>
    private static Task<bool> SendUdpAsync(UdpClient udpClient, TestConfig config, BandwidthTracker tracker, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            using var limiter = new BandwidthLimiter(config.EffectiveUploadBps, TestProtocol.UDP, config.PacketSize);

            try
            {
                // Forcing at least 17 bytes keeps the payload from ever being empty. Example:
                // PacketSize 1400 leaves a 1384-byte payload after the 16-byte header, and
                // PacketSize 10 becomes 17 with a 1-byte payload.
                int totalSize = Math.Max(config.PacketSize, 17);
                int udpPayloadSize = totalSize - UdpHeaderSize;
                var buffer = new byte[totalSize];
                uint sequence = 0;
                bool sentAny = false;

                // Pre-compute payload outside the loop; only the random pattern
                // is regenerated per packet.
                var payload = new byte[udpPayloadSize];
                // Fixed patterns are written into the buffer once. For each packet only the header
                // and CRC change, plus the payload when the pattern is Random.
                PatternGenerator.FillBuffer(payload, config.DataPattern, config.CustomByte);
                Buffer.BlockCopy(payload, 0, buffer, UdpHeaderSize, payload.Length);

                var s = udpClient.Client;

                // Ramp-up: one initial packet, a short pause, then three paced
                // phases before the full-rate data loop.
                int rampMs = config.UdpRampUpMs;
                // With rampMs 0 the loop starts at full rate immediately. Example: rampMs 1000
                // sends one packet and sleeps 200 ms, then runs 350 ms at one packet per 500 µs
                // (up to about 700), 350 ms at one per 100 µs (up to about 3,500) and 300 ms
                // unpaced. The limiter still gates every packet, so a rate cap can slow these
                // phases further.
                if (rampMs > 0 && !ct.IsCancellationRequested)
                {
                    BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(0, 4), sequence++);
                    BinaryPrimitives.WriteInt64BigEndian(buffer.AsSpan(4, 8), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    if (config.DataPattern == DataPattern.Random)
                    {
                        PatternGenerator.FillBuffer(payload, DataPattern.Random, 0);
                        Buffer.BlockCopy(payload, 0, buffer, UdpHeaderSize, payload.Length);
                    }
                    // The CRC covers the 12 header bytes before it and the payload, skipping its
                    // own four bytes.
                    var ramp1Crc = Crc32.Compute(buffer.AsSpan(0, 12), buffer.AsSpan(UdpHeaderSize, udpPayloadSize));
                    BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(12, 4), ramp1Crc);
                    try
                    {
                        limiter.WaitForBytes(buffer.Length);
                        s.Send(buffer, 0, buffer.Length, SocketFlags.None);
                        tracker.AddBytes(buffer.Length);
                        sentAny = true;
                    }
                    catch (SocketException) { return false; }

                    // The pause is a fifth of the ramp window but never under 15 ms. Phase
                    // deadlines are computed after it, so it adds to the ramp rather than
                    // shortening the phases.
                    Thread.Sleep(Math.Max(15, rampMs / 5));

                    long ramp1End = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * rampMs * 0.35 / 1000.0);
                    long ramp2End = ramp1End + (long)(Stopwatch.Frequency * rampMs * 0.35 / 1000.0);
                    long ramp3End = ramp2End + (long)(Stopwatch.Frequency * rampMs * 0.30 / 1000.0);

                    // Phase 1: one packet every 500 µs for 35% of the ramp window
                    long rampProbeInterval1 = Stopwatch.Frequency / 2000;
                    while (!ct.IsCancellationRequested && Stopwatch.GetTimestamp() < ramp1End)
                    {
                        // The deadline is taken before sending, so the interval includes the send
                        // time; a send slower than the interval makes WaitUntil return at once.
                        long nextP = Stopwatch.GetTimestamp() + rampProbeInterval1;
                        // SendRampPacket has no catch, so a socket error in phases 1–3 faults the
                        // returned task instead of returning false.
                        SendRampPacket(buffer, ref sequence, config, payload, udpPayloadSize, s, limiter, tracker, ref sentAny);
                        WaitUntil(nextP);
                    }

                    // Phase 2: one packet every 100 µs for the next 35%
                    long rampProbeInterval2 = Stopwatch.Frequency / 10000;
                    while (!ct.IsCancellationRequested && Stopwatch.GetTimestamp() < ramp2End)
                    {
                        long nextP = Stopwatch.GetTimestamp() + rampProbeInterval2;
                        SendRampPacket(buffer, ref sequence, config, payload, udpPayloadSize, s, limiter, tracker, ref sentAny);
                        WaitUntil(nextP);
                    }

                    // Phase 3: unpaced packets for the remaining 30%
                    while (!ct.IsCancellationRequested && Stopwatch.GetTimestamp() < ramp3End)
                    {
                        SendRampPacket(buffer, ref sequence, config, payload, udpPayloadSize, s, limiter, tracker, ref sentAny);
                        // Yield hands the rest of the time slice to other ready threads between
                        // unpaced packets.
                        Thread.Yield();
                    }
                }

                int totalPktSize = buffer.Length;
                long bytesSent = 0;

                // Packet termination compares the running sequence, which already includes ramp
                // packets, while bytesSent counts only this loop's packets. Example: with
                // TerminationPackets 1000 and a ramp that ended at sequence 701, this loop sends
                // 299 more.
                while (!ct.IsCancellationRequested)
                {
                    // Packet/byte termination
                    if ((config.TerminationMode == TerminationMode.Packets && config.TerminationPackets > 0 &&
                         sequence >= (uint)config.TerminationPackets) ||
                        (config.TerminationMode == TerminationMode.Bytes && config.TerminationBytes > 0 &&
                         bytesSent >= config.TerminationBytes))
                    {
                        break;
                    }

                    BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(0, 4), sequence++);
                    BinaryPrimitives.WriteInt64BigEndian(buffer.AsSpan(4, 8), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

                    if (config.DataPattern == DataPattern.Random)
                    {
                        PatternGenerator.FillBuffer(payload, DataPattern.Random, 0);
                        Buffer.BlockCopy(payload, 0, buffer, UdpHeaderSize, payload.Length);
                    }

                    var crc = Crc32.Compute(buffer.AsSpan(0, 12), buffer.AsSpan(UdpHeaderSize, udpPayloadSize));
                    BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(12, 4), crc);

                    try
                    {
                        limiter.WaitForBytes(totalPktSize);
                        s.Send(buffer, 0, totalPktSize, SocketFlags.None);
                        tracker.AddBytes(totalPktSize);
                        bytesSent += totalPktSize;
                        sentAny = true;
                    }
                    catch (SocketException)
                    {
                        // A send error ends the upload, but the method still reports whether
                        // earlier packets went out.
                        break;
                    }
                }
                return sentAny;
            }
            finally
            {
                Thread.CurrentThread.Priority = ThreadPriority.Normal;
            }
        }, ct);
    }

    /// <summary>
    /// Builds and sends one packet exactly as the main loop does. It advances the caller's sequence
    /// by reference, so the main loop continues the numbering without a gap.
    /// </summary>
    private static void SendRampPacket(byte[] buffer, ref uint seq, TestConfig config,
        byte[] payload, int udpPayloadSize, Socket socket, BandwidthLimiter limiter, BandwidthTracker tracker, ref bool sentAny)
    {
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(0, 4), seq++);
        BinaryPrimitives.WriteInt64BigEndian(buffer.AsSpan(4, 8), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        if (config.DataPattern == DataPattern.Random)
        {
            PatternGenerator.FillBuffer(payload, DataPattern.Random, 0);
            Buffer.BlockCopy(payload, 0, buffer, UdpHeaderSize, payload.Length);
        }

        var crc = Crc32.Compute(buffer.AsSpan(0, 12), buffer.AsSpan(UdpHeaderSize, udpPayloadSize));
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(12, 4), crc);

        limiter.WaitForBytes(buffer.Length);
        socket.Send(buffer, 0, buffer.Length, SocketFlags.None);
        tracker.AddBytes(buffer.Length);
        sentAny = true;
    }

    /// <summary>
    /// Returns the corrupt count, the checked count, the loss percent and the loss events. Loss
    /// follows sequence gaps counted from the first sequence seen, so packets lost before it are
    /// not counted; latency and jitter are taken from every 100th packet.
    /// </summary>
    private static async Task<(long, long, double, List<PacketLossEvent>)> ReceiveUdpAsync(
        UdpClient udpClient, TestConfig config, BandwidthTracker tracker, CancellationToken ct,
        TaskCompletionSource<bool>? readySignal = null)
    {
        double jitter = 0;
        long lastTransit = 0;
        bool first = true;
        long corruptPackets = 0, totalChecked = 0;
        uint expectedSeq = 0;
        long totalPackets = 0, lostPackets = 0;
        var lossEvents = new List<PacketLossEvent>(1000);
        bool firstPacket = true;

        // Signalled before the first receive so the caller can send its punch packet; datagrams
        // arriving in between queue in the socket.
        readySignal?.TrySetResult(true);

        // After the main timeout fires, allow a short grace window for
        // late-arriving UDP packets (loopback/virtual LAN paths can be
        // sluggish under high load).
        using var graceCts = new CancellationTokenSource();
        var activeCt = ct;

        try
        {
            // The first cancellation of ct swaps in graceCts with a 200 ms limit. A second
            // cancellation, coming from graceCts, fails the first filter, hits the plain catch and
            // ends the loop.
            while (!activeCt.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try
                {
                    result = await udpClient.ReceiveAsync(activeCt);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested && !graceCts.IsCancellationRequested)
                {
                    graceCts.CancelAfter(200);
                    activeCt = graceCts.Token;
                    continue;
                }
                catch (SocketException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (OperationCanceledException) { break; }

                var buf = result.Buffer;
                // Every datagram counts toward bytes, including ones shorter than the header,
                // which are otherwise ignored.
                tracker.AddBytes(buf.Length);
                if (buf.Length >= UdpHeaderSize)
                {
                    totalPackets++;
                    uint seqNo = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(0, 4));
                    if (firstPacket)
                    {
                        firstPacket = false;
                        expectedSeq = seqNo;
                    }
                    // Unsigned subtraction cast to int makes a late or duplicate sequence
                    // negative, so it is skipped and any loss already counted for it stays.
                    // Example: expecting 10 and receiving 13 counts 10–12 as lost and then expects
                    // 14; a late 11 gives a gap of -3.
                    int gap = (int)(seqNo - expectedSeq);
                    if (gap >= 0)
                    {
                        // Cap on-demand event generation for huge gaps — just count them
                        // without allocating individual events (e.g. after 10-minute stalls)
                        if (gap > 10_000)
                        {
                            uint count = (uint)gap;
                            lostPackets += count;
                            // Events stop at 50,000, but lostPackets keeps counting.
                            if (lossEvents.Count < 50_000)
                                // Record one event covering the whole gap
                                lossEvents.Add(new(DateTime.Now, expectedSeq, 0, count));
                        }
                        else
                        {
                            for (int i = 0; i < gap; i++)
                            {
                                lostPackets++;
                                if (lossEvents.Count < 50_000)
                                    lossEvents.Add(new(DateTime.Now, expectedSeq + (uint)i, 0, 1));
                            }
                        }
                        expectedSeq = seqNo + 1;
                    }
                    // Every full-header packet is CRC-checked, including reordered and duplicate
                    // ones.
                    totalChecked++;
                    uint recvCrc = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(12, 4));
                    if (!Crc32.Verify(buf.AsSpan(0, 12), buf.AsSpan(UdpHeaderSize), recvCrc))
                        corruptPackets++;

                    // Transit is the local wall clock minus the sender's timestamp, so any clock
                    // offset between the hosts is included; only values between 0 and 30,000 ms
                    // feed latency. Jitter moves by 1/16 of each change, so from 0 a 16 ms
                    // difference gives 1 ms.
                    if (totalPackets % 100 == 0)
                    {
                        long sent = BinaryPrimitives.ReadInt64BigEndian(buf.AsSpan(4, 8));
                        long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sent;
                        if (ms > 0 && ms < 30_000) tracker.AddLatencySample(ms);
                        if (!first)
                        {
                            long diff = Math.Abs(ms - lastTransit);
                            jitter += (diff - jitter) / 16.0;
                            tracker.UpdateJitter(jitter);
                        }
                        first = false;
                        lastTransit = ms;
                    }
                }

                // Packet/byte termination, as the send loop counts them
                if ((config.TerminationMode == TerminationMode.Packets && config.TerminationPackets > 0 &&
                     totalPackets >= config.TerminationPackets) ||
                    (config.TerminationMode == TerminationMode.Bytes && config.TerminationBytes > 0 &&
                     tracker.TotalBytes >= config.TerminationBytes))
                    break;
            }

            // Loss is lost packets over received plus lost; receiving no packets counts as 100%.
            // Example: 990 received and 10 lost gives 1%.
            double loss = totalPackets > 0 ? (100.0 * lostPackets / (totalPackets + lostPackets)) : 100.0;
            return (corruptPackets, totalChecked, loss, lossEvents);
        }
        finally
        {
            graceCts.Dispose();
        }
    }

    /// <summary>
    /// Caps the post-test measurement at 15 seconds and reports 0 when that limit fires; caller
    /// cancellation still throws.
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
            return 0;
        }
    }

    /// <summary>
    /// Keeps every stride-th incoming sample. Once 36,000 are stored, consecutive pairs of the same
    /// direction merge into one (mean bits per second, highest jitter, other fields from the
    /// earlier sample), unpaired leftovers move to the end, and stride doubles. Example: 36,000
    /// upload samples become 18,000, and from then on only every second sample is kept.
    /// </summary>
    private static void AddSampleBounded(List<BandwidthSample> samples, BandwidthSample s, ref int stride, ref int tick)
    {
        if (tick++ % stride != 0) return;
        samples.Add(s);
        if (samples.Count >= 36_000)
        {
            var merged = new List<BandwidthSample>(samples.Count / 2 + 1);
            var pending = new Dictionary<TestDirection, BandwidthSample>();
            foreach (var entry in samples)
            {
                if (pending.Remove(entry.Direction, out var prev))
                    merged.Add(prev with
                    {
                        BitsPerSecond = (prev.BitsPerSecond + entry.BitsPerSecond) / 2,
                        JitterMs = Math.Max(prev.JitterMs, entry.JitterMs)
                    });
                else
                    pending[entry.Direction] = entry;
            }
            merged.AddRange(pending.Values);
            samples.Clear();
            samples.AddRange(merged);
            stride *= 2;
        }
    }

    private static async Task WriteLineAsync(NetworkStream stream, string text, CancellationToken ct)
    {
        // A newline ends each control message, matching how LineReader splits the server's
        // replies.
        var buffer = Encoding.UTF8.GetBytes(text + "\n");
        await stream.WriteAsync(buffer, ct);
    }

    /// <summary>
    /// Busy-waits on the high-resolution Stopwatch, because Thread.Sleep takes whole milliseconds
    /// and cannot pace gaps of 100–500 µs; it keeps a core busy while waiting.
    /// </summary>
    internal static void WaitUntil(long target)
    {
        while (Stopwatch.GetTimestamp() < target)
            Thread.SpinWait(1);
    }

    /// <summary>
    /// Splits the control stream into newline-terminated UTF-8 lines and keeps any bytes read past
    /// a line for the next call. Unread data always lies between _bufferStart and _bufferEnd.
    /// </summary>
    private class LineReader
    {
        private const int MaxLineBufferSize = 16 * 1024 * 1024;

        private readonly NetworkStream _stream;
        private byte[] _buffer = new byte[8192];
        private int _bufferStart;
        private int _bufferEnd;

        public LineReader(NetworkStream stream) => _stream = stream;

        public async Task<string> ReadLineAsync(CancellationToken ct)
        {
            while (true)
            {
                // Only the unread range is searched, and the returned line leaves out the newline.
                int newlineIdx = Array.IndexOf(_buffer, (byte)'\n', _bufferStart, _bufferEnd - _bufferStart);
                if (newlineIdx >= 0)
                {
                    var line = Encoding.UTF8.GetString(_buffer, _bufferStart, newlineIdx - _bufferStart);
                    _bufferStart = newlineIdx + 1;
                    // Compacts once the consumed part passes half the buffer, which frees room for
                    // reads without growing.
                    if (_bufferStart > _buffer.Length / 2)
                    {
                        int remaining = _bufferEnd - _bufferStart;
                        Buffer.BlockCopy(_buffer, _bufferStart, _buffer, 0, remaining);
                        _bufferStart = 0;
                        _bufferEnd = remaining;
                    }
                    return line;
                }
                // Before reading, leftover bytes move to the front so that all free space sits at
                // the end.
                if (_bufferStart > 0)
                {
                    int remaining = _bufferEnd - _bufferStart;
                    Buffer.BlockCopy(_buffer, _bufferStart, _buffer, 0, remaining);
                    _bufferStart = 0;
                    _bufferEnd = remaining;
                }
                // A full buffer with no newline doubles, from 8 KB to 16 KB and onward up to 16
                // MB; a line longer than that throws.
                if (_bufferEnd >= _buffer.Length)
                {
                    if (_buffer.Length >= MaxLineBufferSize)
                        throw new InvalidOperationException("Control channel line exceeds 16MB");
                    Array.Resize(ref _buffer, Math.Min(_buffer.Length * 2, MaxLineBufferSize));
                }
                int read = await _stream.ReadAsync(_buffer.AsMemory(_bufferEnd, _buffer.Length - _bufferEnd), ct);
                // End of stream returns whatever partial text remains, often empty, and marks it
                // consumed, so later calls return empty strings rather than null.
                if (read == 0)
                {
                    var line = Encoding.UTF8.GetString(_buffer, _bufferStart, _bufferEnd - _bufferStart).TrimEnd('\n');
                    _bufferStart = _bufferEnd;
                    return line;
                }
                _bufferEnd += read;
            }
        }
    }
}
