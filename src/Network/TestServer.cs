/*
 * Runs the server side of a network throughput test: a TCP listener accepts control connections,
 * and each one gets its own task that reads a JSON test configuration line, clamps its values,
 * replies with an ACK line and then runs a TCP or UDP test over a separate data port. Control
 * traffic is newline-terminated UTF-8 text read through LineReader. The client may send PING
 * lines, answered with PONG, and in UDP tests a STOP line; writes that can overlap go through a
 * per-connection write lock so lines never interleave. Every stream of every connection feeds one
 * reference-counted BandwidthTracker whose samples surface through OnSample, and each connection
 * also gets a ConnectionTracker that reports a sliding three-second rate through
 * OnConnectionUpdated. Data ports come from an optional configured range reserved in a shared set,
 * and RunAsync must be called to start accepting; cancelling its token stops the loop and gives
 * running handlers up to five seconds.
 */
using System.Text.Json;
using SpeedTest.Models;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime;

namespace SpeedTest.Network;

public class TestServer
{
    /// <summary>
    /// Created and started by RunAsync and null before that, which IsHealthy treats as unhealthy.
    /// </summary>
    private TcpListener? _listener;
    private readonly int _port;
    /// <summary>
    /// Volatile so IsHealthy and IsRunning on other threads see the value RunAsync writes without
    /// taking a lock; it is true from listener start until the accept loop's finally block.
    /// </summary>
    private volatile bool _isRunning;
    public bool IsRunning => _isRunning;
    /// <summary>
    /// Handler tasks started by the accept loop and guarded by _handlersLock; finished ones are
    /// pruned on each accept and the rest are awaited, for up to five seconds, at shutdown.
    /// </summary>
    private readonly List<Task> _activeHandlers = new();
    private readonly object _handlersLock = new();
    /// <summary>
    /// One tracker shared by every running stream of every connection, created by the first
    /// AcquireSharedTracker and disposed when _activeStreamCount falls to zero; both fields change
    /// only under _trackerLock.
    /// </summary>
    private BandwidthTracker? _sharedTracker;
    /// <summary>
    /// Counts acquisitions rather than connections: a TCP test acquires once, a bidirectional UDP
    /// test twice (receiver and sender).
    /// </summary>
    private int _activeStreamCount;
    /// <summary>
    /// Kept as raw ticks in a long so it can be written and read atomically with Interlocked;
    /// seeded at construction, then refreshed when RunAsync starts and on each accept.
    /// </summary>
    private long _lastActivityTicks = DateTime.UtcNow.Ticks;
    private readonly object _trackerLock = new();

    /// <summary>Last time the server accepted a new connection (UTC).</summary>
    public DateTime LastActivity => new(Interlocked.Read(ref _lastActivityTicks), DateTimeKind.Utc);

    /// <summary>
    /// Relays each sample of the current shared tracker; the relay is attached once per tracker
    /// instance in AcquireSharedTracker.
    /// </summary>
    public event Action<BandwidthSample>? OnSample;
    public event Action<string>? OnLog;
    public event Action<string>? OnClientConnected;
    /// <summary>
    /// Raised for accept-loop socket errors and for failures of the accept loop itself; errors
    /// inside one client's handler only reach OnLog.
    /// </summary>
    public event Action<string>? OnCrash;

    /// <summary>Port range start for ephemeral test ports. 0 = OS-assigned (no range restriction).</summary>
    public int PortRangeStart { get; set; }
    /// <summary>Port range end for ephemeral test ports. 0 = OS-assigned (no range restriction).</summary>
    public int PortRangeEnd { get; set; }

    /// <summary>Ports currently in use by active test connections.</summary>
    private readonly HashSet<int> _allocatedPorts = new();
    /// <summary>
    /// Guards _allocatedPorts, which handlers on different connections reserve from and release
    /// into at the same time.
    /// </summary>
    private readonly object _portLock = new();

    /// <summary>Active per-connection trackers keyed by connection ID.</summary>
    private readonly ConcurrentDictionary<string, ConnectionTracker> _connectionTrackers = new();

    /// <summary>Fires when a new TCP control channel connects.</summary>
    public event Action<ServerConnection>? OnConnectionAdded;
    /// <summary>Fires when a connection sends a data sample: (connectionId, bps, totalBytes).</summary>
    public event Action<string, double, double>? OnConnectionUpdated;
    /// <summary>Fires when a TCP control channel disconnects, passing the connection ID.</summary>
    public event Action<string>? OnConnectionRemoved;

    /// <summary>Active control channel streams for WARN broadcasting: (stream, socket, writeLock).</summary>
    private readonly ConcurrentDictionary<string, (NetworkStream Stream, Socket Socket, SemaphoreSlim WriteLock)> _activeControlStreams = new();

    /// <summary>Per-connection load tracker. Samples bytes in fixed 500ms intervals with a 6-interval (3s) sliding window.</summary>
    private class ConnectionTracker : IDisposable
    {
        /// <summary>
        /// With 500 ms ticks and six slots a full window spans about 3 s; changing either constant
        /// changes the span that OnConnectionUpdated rates are averaged over.
        /// </summary>
        private const int TickIntervalMs = 500;
        private const int WindowTicks = 6;

        private readonly string _connectionId;
        private readonly Action<string, double, double> _onUpdate;
        /// <summary>
        /// Ring buffers indexed by _windowIndex: each slot holds the bytes of one tick and the real
        /// seconds that tick covered, so late or early timer firings are weighted by their true
        /// length.
        /// </summary>
        private readonly long[] _windowBytes = new long[WindowTicks];
        private readonly double[] _windowSeconds = new double[WindowTicks];
        /// <summary>
        /// Started when the tracker is built while _lastTickSeconds begins at zero, so the first
        /// tick's interval is measured from construction.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly object _tickLock = new();
        private long _totalBytes;
        /// <summary>
        /// Added to by data loops through Interlocked and swapped to zero by each tick; _totalBytes
        /// is never reset.
        /// </summary>
        private long _bytesThisInterval;
        private double _lastTickSeconds;
        private int _windowIndex;
        private Timer? _timer;
        private volatile bool _disposed;

        public ConnectionTracker(string connectionId, Action<string, double, double> onUpdate)
        {
            _connectionId = connectionId;
            _onUpdate = onUpdate;
            // The timer first fires 500 ms after construction and then every 500 ms on the thread
            // pool; callbacks can overlap, which is why OnTick does its window work under
            // _tickLock.
            _timer = new Timer(OnTick, null, TickIntervalMs, TickIntervalMs);
        }

        /// <summary>
        /// Lock-free, so send and receive loops on any thread never wait for a tick in progress.
        /// </summary>
        public void AddBytes(int bytes)
        {
            Interlocked.Add(ref _bytesThisInterval, bytes);
            Interlocked.Add(ref _totalBytes, bytes);
        }

        private void OnTick(object? state)
        {
            if (_disposed) return;
            double bps;
            lock (_tickLock)
            {
                // Exchange takes this interval's bytes and zeroes the counter in one step, so a
                // concurrent AddBytes lands wholly in this tick or wholly in the next.
                var batch = Interlocked.Exchange(ref _bytesThisInterval, 0);
                var now = _clock.Elapsed.TotalSeconds;
                var dt = now - _lastTickSeconds;
                // A non-positive interval, such as two overlapping ticks reading the same time,
                // returns before the window is updated or the callback raised.
                if (dt <= 0) return;
                _lastTickSeconds = now;

                // Overwrites the oldest slot; after six ticks the index wraps back to 0, so the
                // sums below always cover the last six ticks at most.
                _windowBytes[_windowIndex] = batch;
                _windowSeconds[_windowIndex] = dt;
                _windowIndex = (_windowIndex + 1) % WindowTicks;

                double sumBytes = 0, sumSeconds = 0;
                for (int i = 0; i < WindowTicks; i++)
                {
                    sumBytes += _windowBytes[i];
                    sumSeconds += _windowSeconds[i];
                }

                // Calculate BPS using the true elapsed time of the active window rather than the ideal 3s.
                // This handles the start of a test where the window is only partly full.
                bps = sumSeconds > 0 ? sumBytes * 8.0 / sumSeconds : 0;
            }
            // Raised outside the lock so a slow subscriber does not hold up the next tick's window
            // update, and any subscriber exception is swallowed so it does not surface on the
            // timer's thread-pool thread.
            try { _onUpdate(_connectionId, bps, Interlocked.Read(ref _totalBytes)); }
            catch { /* ignore */ }
        }

        public void Dispose()
        {
            // The flag is set before the timer is stopped, so a tick that starts after this point
            // returns at its first check.
            _disposed = true;
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>
    /// The control port RunAsync listens on; data ports for each test are chosen separately.
    /// </summary>
    public TestServer(int port = 7201)
    {
        _port = port;
    }

    /// <summary>Check whether the TCP listener is still bound and the accept loop is running.</summary>
    public bool IsHealthy()
    {
        if (!_isRunning || _listener == null)
            return false;
        // A disposed listener can throw when its socket is queried, which is reported as
        // unhealthy.
        try { return _listener.Server.IsBound; }
        catch { return false; }
    }

    /// <summary>Acquire a shared BandwidthTracker. Creates one on first call, increments ref count after.</summary>
    private BandwidthTracker AcquireSharedTracker(TestDirection direction, TestProtocol protocol = TestProtocol.TCP, int packetSize = 0)
    {
        // Incrementing the count and the null check with creation happen under one lock, so two
        // streams starting together cannot each build a tracker.
        lock (_trackerLock)
        {
            _activeStreamCount++;
            if (_sharedTracker == null)
            {
                // The first acquirer's direction, protocol and packet size fix the tracker's
                // settings for every stream that joins before it is released.
                _sharedTracker = new BandwidthTracker(direction, protocol, packetSize);
                _sharedTracker.OnSample += s => OnSample?.Invoke(s);
                _sharedTracker.Start();
            }
            return _sharedTracker;
        }
    }

    /// <summary>Release a reference to the shared tracker. Stops and disposes it when the last stream exits.</summary>
    private void ReleaseSharedTracker()
    {
        BandwidthTracker? toDispose = null;
        lock (_trackerLock)
        {
            _activeStreamCount--;
            // The <= test and reset to zero keep the count from going negative if releases
            // outnumber acquisitions.
            if (_activeStreamCount <= 0)
            {
                toDispose = _sharedTracker;
                _sharedTracker = null;
                _activeStreamCount = 0;
            }
        }
        // Stop and Dispose run outside the lock, so a new acquirer is not held up by them and
        // simply builds a fresh tracker.
        toDispose?.Stop();
        toDispose?.Dispose();
    }

    /// <summary>Find and allocate a port within the configured range. Returns 0 if no range is set.</summary>
    private int AllocatePortInRange()
    {
        // A zero, negative or inverted range (start 6000, end 5000) disables range allocation and
        // callers bind port 0 instead.
        if (PortRangeStart <= 0 || PortRangeEnd <= 0 || PortRangeEnd < PortRangeStart)
            return 0;

        lock (_portLock)
        {
            // The first free port in the range is taken. It is only reserved here; binding can
            // still fail, and callers keep such a port reserved until they have bound another, so
            // the next pick moves on.
            for (int p = PortRangeStart; p <= PortRangeEnd; p++)
            {
                // The scan starts at PortRangeStart on every call: with a range of 5000–5002 and
                // 5000 reserved, the next caller gets 5001.
                if (!_allocatedPorts.Contains(p))
                {
                    _allocatedPorts.Add(p);
                    return p;
                }
            }
        }

        // Reached only when every port in the range is reserved; callers take the 0 as the signal
        // to let the OS choose.
        OnLog?.Invoke($"Warning: No available port in range {PortRangeStart}–{PortRangeEnd}, falling back to OS-assigned");
        return 0;
    }

    /// <summary>Release a previously allocated port.</summary>
    private void ReleasePort(int port)
    {
        // Zero is the value callers hold when nothing was bound from the range, so there is
        // nothing to release.
        if (port <= 0) return;
        lock (_portLock)
        {
            // Removing a port that was never reserved leaves the set unchanged.
            _allocatedPorts.Remove(port);
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Listens on all IPv4 interfaces; Start throws if the port cannot be bound, before
        // _isRunning is set.
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        _isRunning = true;
        Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        OnLog?.Invoke($"Server listening on port {_port}");

        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Cancellation makes this throw OperationCanceledException, which neither
                    // catch here nor the filtered outer catch takes, so it runs the finally block
                    // and then propagates to RunAsync's caller.
                    var client = await _listener.AcceptTcpClientAsync(ct);
                    Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
                    // Not awaited: each client runs concurrently, and the task is kept only so
                    // shutdown can wait for it.
                    var handler = HandleClientAsync(client, ct);
                    lock (_handlersLock)
                    {
                        _activeHandlers.Add(handler);
                        // Pruning on every accept stops finished handlers piling up in the list
                        // over a long run.
                        _activeHandlers.RemoveAll(t => t.IsCompleted);
                    }
                }
                catch (SocketException ex)
                {
                    // Socket errors that come with cancellation are not reported; others are
                    // logged and raised as OnCrash, and the loop goes on to the next accept.
                    if (!ct.IsCancellationRequested)
                    {
                        OnLog?.Invoke($"Socket error accepting client: {ex.Message}");
                        OnCrash?.Invoke($"Accept error: {ex.Message}");
                    }
                }
                catch (ObjectDisposedException) { break; }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OnLog?.Invoke($"Server error: {ex.Message}");
            OnCrash?.Invoke(ex.Message);
        }
        finally
        {
            // Cleared before the drain so IsHealthy already reports false while handlers finish.
            _isRunning = false;

            // Wait for active test handlers to finish so a result line isn't cut off mid-flight.
            Task[] handlers;
            lock (_handlersLock)
            {
                handlers = _activeHandlers.ToArray();
                _activeHandlers.Clear();
            }
            // WaitAsync caps the wait at five seconds; a timeout or a faulted handler throws and
            // is ignored, and handlers still running are left to finish on their own.
            try { await Task.WhenAll(handlers).WaitAsync(TimeSpan.FromSeconds(5)); }
            catch { /* best effort */ }

            // The listener is stopped only after the drain, and errors from stopping are ignored.
            try { _listener.Stop(); } catch { }
        }
    }

    /// <summary>
    /// Runs one control connection from handshake to cleanup; every exit, including the early
    /// returns, passes through the finally block that unregisters the connection and disposes the
    /// client.
    /// </summary>
    private async Task HandleClientAsync(TcpClient controlClient, CancellationToken ct)
    {
        string? connectionId = null;
        ConnectionTracker? connTracker = null;

        try
        {
            // 1 MiB buffers by default, and NoDelay turns off Nagle's algorithm so short lines
            // such as PONG go out at once instead of waiting to be coalesced.
            controlClient.SendBufferSize = 1024 * 1024;
            controlClient.ReceiveBufferSize = 1024 * 1024;
            controlClient.NoDelay = true;
            controlClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // Keep-alive probes start after 30 s of idleness and repeat every 5 s, so a peer that
            // silently vanishes eventually fails the pending reads on this socket.
            controlClient.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
            controlClient.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5);

            var stream = controlClient.GetStream();
            stream.ReadTimeout = 10000;

            var remote = controlClient.Client.RemoteEndPoint as IPEndPoint;
            var remoteAddress = remote?.ToString() ?? "unknown";
            var lineReader = new LineReader(stream);
            // The first line must be the JSON TestConfig; if the peer closes first, ReadLineAsync
            // returns whatever was buffered, and an empty or malformed line makes Deserialize
            // throw, which the general catch logs.
            var line = await lineReader.ReadLineAsync(ct);
            var config = JsonSerializer.Deserialize<TestConfig>(line);

            // A JSON null literal deserializes to null and ends the handler without any reply.
            if (config == null) return;

            // Clamp untrusted config values to safe ranges.
            if (config.Duration < TimeSpan.FromSeconds(1)) config.Duration = TimeSpan.FromSeconds(1);
            if (config.Duration > TimeSpan.FromHours(24)) config.Duration = TimeSpan.FromHours(24);
            // A minimum of 17 leaves room for the 16-byte UDP header plus at least one payload
            // byte.
            config.PacketSize = Math.Clamp(config.PacketSize, 17, 65535);
            // At most 16,384 KB, i.e. 16 MiB; 0 keeps the 1 MiB buffers set above and skips the
            // override below.
            config.SocketBufferSizeKB = Math.Clamp(config.SocketBufferSizeKB, 0, 16384);
            // DSCP is a 6-bit field, so 0–63 covers every code point; 0 means no marking is
            // applied later.
            config.DscpValue = Math.Clamp(config.DscpValue, 0, 63);
            config.Streams = Math.Clamp(config.Streams, 1, 8);

            if (config.SocketBufferSizeKB > 0)
            {
                // Example: 4096 KB gives 4,194,304 bytes for both buffers of the control socket;
                // the data socket receives the same size later.
                var bufferSize = config.SocketBufferSizeKB * 1024;
                controlClient.SendBufferSize = bufferSize;
                controlClient.ReceiveBufferSize = bufferSize;
            }

            OnLog?.Invoke($"Client connected from {remoteAddress}: {config.Protocol} {config.Direction} streams={config.Streams} pattern={config.DataPattern} duration={config.Duration.TotalSeconds}s");

            bool isFirst;
            // Checked before this connection acquires the shared tracker, so OnClientConnected
            // fires only when no stream is active at this moment, not for every connection.
            lock (_trackerLock) { isFirst = _sharedTracker == null; }
            if (isFirst)
            {
                OnClientConnected?.Invoke($"{config.Protocol} {config.Direction} from {remoteAddress}");
            }

            // Create per-connection load tracker
            connectionId = Guid.NewGuid().ToString("N")[..8];
            // The first eight hex digits of a new GUID identify the connection in events and in
            // both dictionaries; the tracker's timer starts here, so rate updates flow even before
            // data does.
            connTracker = new ConnectionTracker(connectionId,
                (id, bps, total) => OnConnectionUpdated?.Invoke(id, bps, total));
            _connectionTrackers[connectionId] = connTracker;

            var conn = new ServerConnection
            {
                Id = connectionId,
                RemoteEndpoint = remoteAddress,
                Protocol = config.Protocol.ToString(),
                Direction = config.Direction.ToString()
            };
            OnConnectionAdded?.Invoke(conn);

            // The ACK, with the server version after a '|' separator, moves the client past the
            // config line; the test handler then writes the data port as the next line.
            await WriteLineAsync(stream, "ACK|" + TestConfig.GetAppVersion(), ct);

            // Create a write-lock for this control channel so concurrent PING/PONG
            // responders and the reporter loop don't interleave bytes mid-line.
            var writeLock = new SemaphoreSlim(1, 1);
            // Registered only after the ACK, so BroadcastWarningAsync cannot put a WARN line ahead
            // of it.
            _activeControlStreams[connectionId] = (stream, controlClient.Client, writeLock);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The test gets its configured duration plus 10 s; when that passes, every loop using
            // this token stops and the handler falls through to cleanup.
            cts.CancelAfter(config.Duration.Add(TimeSpan.FromSeconds(10)));

            if (config.Protocol == TestProtocol.TCP)
                await HandleTcpTest(stream, controlClient, config, lineReader, cts.Token, connTracker, writeLock);
            else
                await HandleUdpTest(stream, controlClient, config, lineReader, cts.Token, connTracker, writeLock);
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (SocketException ex)
        {
            OnLog?.Invoke($"Socket error in handler: {ex.Message}");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"Unexpected error in handler: {ex.Message}");
        }
        finally
        {
            // connectionId is still null only if the handler failed before registration, in which
            // case nothing was added or announced.
            if (connectionId != null)
            {
                _activeControlStreams.TryRemove(connectionId, out _);
                _connectionTrackers.TryRemove(connectionId, out _);
                // Stops the connection's timer before OnConnectionRemoved is raised.
                connTracker?.Dispose();
                OnConnectionRemoved?.Invoke(connectionId);
            }
            controlClient.Dispose();
        }
    }

    /// <summary>
    /// Binds a data listener, tells the client its port, accepts one data connection and then
    /// sends, receives or both until cancelled or the peer closes; for tests that carry client data
    /// it writes an integrity TestResult line afterwards.
    /// </summary>
    private async Task HandleTcpTest(NetworkStream controlStream, TcpClient controlClient, TestConfig config, LineReader lineReader, CancellationToken ct, ConnectionTracker? connTracker = null, SemaphoreSlim? writeLock = null)
    {
        TcpListener? dataListener = null;
        TcpClient? dataClient = null;
        QosFlow? tcpQosFlow = null;
        int dataPort = 0;

        try
        {
            // Bind the data listener to a port from the configured range instead of OS-allocated.
            var failedPorts = new List<int>();
            // Each failed bind keeps its port reserved so the next AllocatePortInRange moves on:
            // with range 5000–5002 and 5000 busy elsewhere, 5000 fails, 5001 binds, and 5000 is
            // then released.
            while (dataListener == null)
            {
                int port = AllocatePortInRange();
                if (port == 0)
                {
                    // No range set — fall back to OS-assigned
                    dataListener = new TcpListener(IPAddress.Any, 0);
                    dataListener.Start();
                    dataPort = 0;
                    break;
                }

                try
                {
                    var listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                    dataListener = listener;
                    dataPort = port;
                }
                catch (SocketException ex)
                {
                    failedPorts.Add(port);
                    OnLog?.Invoke($"TCP port {port} bind failed ({ex.SocketErrorCode}), trying next...");
                }
            }
            // Failed ports are released only after a bind has succeeded, since holding them is
            // what keeps the loop from picking them again.
            failedPorts.ForEach(ReleasePort);

            // From here dataPort holds the port actually bound in both branches, and the finally
            // block cleans up using that value.
            dataPort = ((IPEndPoint)dataListener.LocalEndpoint).Port;
            await WriteLineAsync(controlStream, dataPort.ToString(), ct);
            // The client may send any number of PINGs before connecting; the first line that isn't
            // PING ends this wait and is discarded.
            await RespondToPings(controlStream, lineReader, ct);

            using var acceptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The client has 10 s to open the data connection; on timeout the
            // OperationCanceledException passes up to HandleClientAsync, which ends quietly.
            acceptCts.CancelAfter(TimeSpan.FromSeconds(10));
            dataClient = await dataListener.AcceptTcpClientAsync(acceptCts.Token);
            // Only one data connection is accepted; the listener is stopped and nulled so the
            // finally block does not stop it a second time.
            dataListener.Stop();
            dataListener = null;
            if (config.SocketBufferSizeKB > 0)
            {
                var bufferSize = config.SocketBufferSizeKB * 1024;
                dataClient.SendBufferSize = bufferSize;
                dataClient.ReceiveBufferSize = bufferSize;
            }

            dataClient.NoDelay = true;

            if (config.DscpValue > 0)
            {
                // DSCP marking on the accepted data socket; a returned QoS flow is disposed in the
                // finally block, and an error only produces a log line.
                var (qosFlow, qosError) = DscpHelper.ApplyDscp(dataClient.Client, config.DscpValue, null, dataPort, true);
                tcpQosFlow = qosFlow;
                if (!string.IsNullOrEmpty(qosError))
                {
                    OnLog?.Invoke($"DSCP (TCP data): {qosError}");
                }
            }

            var dataStream = dataClient.GetStream();

            // Not awaited: this responder keeps answering PINGs during the data phase and stops at
            // the first other line, on cancellation or when the control stream fails.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        var ping = await lineReader.ReadLineAsync(ct);
                        if (ping != "PING") break;
                        if (writeLock != null) await writeLock.WaitAsync(ct);
                        try { await WriteLineAsync(controlStream, "PONG", ct); }
                        finally { writeLock?.Release(); }
                    }
                }
                catch { /* ping socket closed */ }
            });

            // The shared tracker gets the mirror of the client's direction: a client Download is
            // tracked as Upload and an Upload as Download, with every other value becoming
            // Bidirectional.
            var direction = config.Direction == TestDirection.Download ? TestDirection.Upload : config.Direction == TestDirection.Upload ? TestDirection.Download : TestDirection.Bidirectional;
            var tracker = AcquireSharedTracker(direction, TestProtocol.TCP);

            try
            {
                // Verifies received bytes against the configured pattern, seed and custom byte;
                // only the upload and bidirectional paths feed it, and its counts are what the
                // result line carries.
                var integrity = new TcpIntegrityTracker(
                    config.DataPattern,
                    config.RandomSeed,
                    config.CustomByte
                );
                // Built only for the Random pattern, so Random-mode refills in the send loops come
                // from the configured seed instead of unseeded data.
                SeededPatternGenerator? seededGen = config.DataPattern == DataPattern.Random
                    ? new SeededPatternGenerator(config.RandomSeed) : null;

                if (config.Direction == TestDirection.Bidirectional)
                {
                    // 256 KiB buffers; sending and receiving each have their own because both
                    // loops run at once on the same stream.
                    var sendBuf = new byte[262144];
                    PatternGenerator.FillBuffer(sendBuf, config.DataPattern, config.CustomByte);
                    var recvBuf = new byte[262144];

                    // True simultaneous full-duplex: send (to client's download) and receive (client's upload)
                    // concurrently on the data stream.
                    var sendTask = SendTcpAsync(dataStream, sendBuf, config, tracker, ct, connTracker, seededGen);
                    var recvTask = ReceiveTcpAsync(dataStream, recvBuf, tracker, ct, integrity, connTracker);
                    // WhenAll waits for both directions, each of which ends on cancellation, peer
                    // close or an IO error.
                    await Task.WhenAll(sendTask, recvTask);
                }
                else if (config.Direction == TestDirection.Upload)
                {
                    var recvBuf = new byte[262144];
                    await ReceiveTcpAsync(dataStream, recvBuf, tracker, ct, integrity, connTracker);
                }
                else if (config.Direction == TestDirection.Download)
                {
                    var sendBuf = new byte[262144];
                    PatternGenerator.FillBuffer(sendBuf, config.DataPattern, config.CustomByte);
                    await SendTcpAsync(dataStream, sendBuf, config, tracker, ct, connTracker, seededGen);
                }

                // What the server checked of the client's upload goes back as a TestResult line,
                // under the write lock so it cannot interleave with a PONG or a WARN.
                if (config.Direction != TestDirection.Download)
                {
                    // Only the integrity counts are set; the other TestResult fields keep their
                    // defaults.
                    var json = JsonSerializer.Serialize(new TestResult { CorruptPackets = integrity.CorruptPackets, TotalPacketsChecked = integrity.TotalPacketsChecked });
                    if (writeLock != null) await writeLock.WaitAsync(ct);
                    try { await WriteLineAsync(controlStream, json, CancellationToken.None); }
                    finally { writeLock?.Release(); }
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            finally
            {
                // Released in a finally so the shared tracker's count drops even when the test
                // ends with an exception.
                ReleaseSharedTracker();
            }
        }
        finally
        {
            // Port, QoS flow, QoS policy, data client and any leftover listener are released on
            // every exit, including a failed accept.
            ReleasePort(dataPort);
            tcpQosFlow?.Dispose();
            // Runs for OS-assigned ports too, because dataPort was replaced with the bound port.
            if (dataPort > 0)
                NetQosPolicyHelper.Remove(dataPort);
            dataClient?.Dispose();
            dataListener?.Stop();
        }
    }

    /// <summary>
    /// Binds a UDP socket, tells the client its port and then receives, sends or both depending on
    /// direction; upload and bidirectional tests return a JSON result line, and failures send an
    /// ERROR: line.
    /// </summary>
    private async Task HandleUdpTest(NetworkStream controlStream, TcpClient controlClient, TestConfig config, LineReader lineReader, CancellationToken ct, ConnectionTracker? connTracker = null, SemaphoreSlim? writeLock = null)
    {
        UdpClient? udpSocket = null;
        QosFlow? udpQosFlow = null;
        int udpPort = 0;

        try
        {
            // Bind to the server-assigned port. If that fails, try the next port in range.
            var failedPorts = new List<int>();
            // Same reserve-and-retry scheme as the TCP data listener: failed ports stay reserved
            // until a bind succeeds.
            while (udpSocket == null)
            {
                int port = AllocatePortInRange();
                if (port == 0)
                {
                    // No range set — fall back to OS-assigned
                    udpSocket = new UdpClient(0);
                    udpPort = 0;
                    break;
                }

                try
                {
                    udpSocket = new UdpClient(port);
                    udpPort = port;
                }
                catch (SocketException ex)
                {
                    failedPorts.Add(port);
                    OnLog?.Invoke($"UDP port {port} bind failed ({ex.SocketErrorCode}), trying next...");
                }
            }
            failedPorts.ForEach(ReleasePort);
            // A large receive buffer lets datagrams queue while the receive loop is busy; the OS
            // may grant less than asked.
            udpSocket.Client.ReceiveBufferSize = 16 * 1024 * 1024;
            udpSocket.Client.SendBufferSize = 256 * 1024;
            // Setting DontFragment can fail on some sockets, in which case it is only logged and
            // the test goes on.
            try { udpSocket.DontFragment = config.DontFragment; }
            catch (SocketException ex) { OnLog?.Invoke($"Warning: Could not set DontFragment: {ex.Message}"); }
            // ReceiveTimeout governs synchronous receives only; the asynchronous receives below
            // rely on cancellation tokens.
            udpSocket.Client.ReceiveTimeout = 10000;

            udpPort = ((IPEndPoint)udpSocket.Client.LocalEndPoint!).Port;
            await WriteLineAsync(controlStream, udpPort.ToString(), ct);
            await RespondToPings(controlStream, lineReader, ct);

            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Only the probe waits use this token: a client that sends no datagram within 10 s
            // ends the test with OperationCanceledException, logged as a timeout.
            probeCts.CancelAfter(TimeSpan.FromSeconds(10));

            // Paired with Leave in the finally block below.
            GcLatencyHelper.Enter();

            if (config.Direction == TestDirection.Bidirectional)
            {
                // True simultaneous bidirectional test:
                // 1. Wait for the client's initial probe packet (confirms data path is live)
                // 2. Apply DSCP to the actual client endpoint (per-client socket option)
                // 3. Send responses (download) and receive requests (upload) concurrently
                var probeResult = await udpSocket.ReceiveAsync(probeCts.Token);
                // The probe's source endpoint, port included, becomes the send target, so download
                // datagrams go to the client's socket rather than to an address guessed from the
                // control channel.
                var probeEp = probeResult.RemoteEndPoint;
                var controlEp = controlClient.Client.RemoteEndPoint as IPEndPoint;
                // Only IP addresses are compared; a mismatch or an unknown control address ends
                // the test without sending any result line.
                if (controlEp == null || !probeEp.Address.Equals(controlEp.Address))
                {
                    OnLog?.Invoke($"Rejecting UDP probe from {probeEp.Address} — doesn't match control channel {controlEp?.Address}");
                    return;
                }

                if (config.DscpValue > 0)
                {
                    // DSCP is applied for this client endpoint on the shared UDP socket.
                    var (qosFlow, qosError) = DscpHelper.ApplyDscp(udpSocket.Client, config.DscpValue, probeEp, udpPort, true);
                    udpQosFlow = qosFlow;
                    if (!string.IsNullOrEmpty(qosError))
                        OnLog?.Invoke($"DSCP (UDP server): {qosError}");
                }

                // A STOP line cancels this source to end both loops, while ct still bounds the
                // whole test.
                using var stopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

                // Receiver and sender share one socket, and each acquires the shared tracker, so
                // the stream count rises by two.
                var recvTask = ReceiveUdpAsync(udpSocket, config, stopCts.Token, connTracker);
                var sendTask = SendUdpAsync(udpSocket, probeEp, config, stopCts.Token, connTracker);

                // Watch for STOP on the control channel to cancel both directions mid-test
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (!ct.IsCancellationRequested)
                        {
                            var cmd = await lineReader.ReadLineAsync(ct);
                            // STOP cancels both loops and ends the watcher; any other non-PING
                            // line only ends the watcher, leaving the test to run to its deadline.
                            if (cmd == "STOP") { stopCts.Cancel(); return; }
                            if (cmd != "PING") break;
                            if (writeLock != null) await writeLock.WaitAsync(ct);
                            try { await WriteLineAsync(controlStream, "PONG", ct); }
                            finally { writeLock?.Release(); }
                        }
                    }
                    catch { /* ping/control socket closed mid-test */ }
                });

                TestResult result;
                try
                {
                    await Task.WhenAll(recvTask, sendTask);
                    // recvTask has already completed, so awaiting it again just takes its result.
                    result = await recvTask;
                }
                catch
                {
                    // If one direction succeeded before the other failed, use the
                    // received result so the client gets partial data instead of zero.
                    result = recvTask.IsCompletedSuccessfully
                        ? await recvTask
                        : new TestResult();
                }
                // The result describes what the server received from the client: loss, jitter,
                // latency and corruption.
                var json = JsonSerializer.Serialize(result);
                try
                {
                    await WriteLineAsync(controlStream, json, CancellationToken.None);
                }
                catch { /* client already gone, result not needed */ }
                // Returning here still runs the finally block, which releases GC mode, port, QoS
                // state and socket.
                return;
            }

            // One-way tests: server is either receiving or sending
            if (config.Direction == TestDirection.Upload)
            {
                // Upload needs no probe or address check because the server only receives and
                // never sends datagrams.
                using var stopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (!ct.IsCancellationRequested)
                        {
                            var ping = await lineReader.ReadLineAsync(ct);
                            if (ping == "STOP") { stopCts.Cancel(); return; }
                            if (ping != "PING") break;
                            if (writeLock != null) await writeLock.WaitAsync(ct);
                            try { await WriteLineAsync(controlStream, "PONG", ct); }
                            finally { writeLock?.Release(); }
                        }
                    }
                    catch { /* ping socket closed */ }
                });

                // Receiving ends on STOP or the test deadline; a socket error escapes to the outer
                // catch and becomes an ERROR: line.
                var result = await ReceiveUdpAsync(udpSocket, config, stopCts.Token, connTracker);
                var json = JsonSerializer.Serialize(result);
                try
                {
                    await WriteLineAsync(controlStream, json, CancellationToken.None);
                }
                catch { /* client already gone, result not needed */ }
            }
            else if (config.Direction == TestDirection.Download)
            {
                // Wait for a client packet so we send TO the client, not to ourselves
                var probeResult = await udpSocket.ReceiveAsync(probeCts.Token);
                // As in the bidirectional case, the probe's full endpoint is where every datagram
                // is sent.
                var remoteEp = probeResult.RemoteEndPoint;
                var controlEp = controlClient.Client.RemoteEndPoint as IPEndPoint;
                if (controlEp == null || !remoteEp.Address.Equals(controlEp.Address))
                {
                    OnLog?.Invoke($"Rejecting UDP probe from {remoteEp.Address} — doesn't match control channel {controlEp?.Address}");
                    return;
                }

                if (config.DscpValue > 0)
                {
                    var (qosFlow, qosError) = DscpHelper.ApplyDscp(udpSocket.Client, config.DscpValue, remoteEp, udpPort, true);
                    udpQosFlow = qosFlow;
                    if (!string.IsNullOrEmpty(qosError))
                        OnLog?.Invoke($"DSCP (UDP server): {qosError}");
                }

                using var stopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

                // Sending starts before the control watcher exists, so the first datagrams may go
                // out before any STOP can be read.
                var sendTask = SendUdpAsync(udpSocket, remoteEp, config, stopCts.Token, connTracker);

                // Watch for STOP on the control channel to cancel mid-test
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (!ct.IsCancellationRequested)
                        {
                            var cmd = await lineReader.ReadLineAsync(ct);
                            if (cmd == "STOP") { stopCts.Cancel(); return; }
                            if (cmd != "PING") break;
                            if (writeLock != null) await writeLock.WaitAsync(ct);
                            try { await WriteLineAsync(controlStream, "PONG", ct); }
                            finally { writeLock?.Release(); }
                        }
                    }
                    catch { /* ping/control socket closed mid-test */ }
                });

                // Download sends no result line; the server's send loop has nothing to report.
                await sendTask;
            }
        }
        catch (OperationCanceledException) { OnLog?.Invoke("UDP test completed (timeout)"); }
        catch (Exception ex)
        {
            // Any other failure is logged and reported to the client as an ERROR: line if the
            // control stream still accepts writes.
            OnLog?.Invoke($"UDP test error: {ex.Message}");
            try { await WriteLineAsync(controlStream, "ERROR:" + ex.Message, CancellationToken.None); }
            catch { /* client already gone */ }
        }
        finally
        {
            // Always: release GC latency mode, UDP port, QoS policy and socket
            GcLatencyHelper.Leave();
            // Releasing port 0 or a port never reserved is a no-op, so this is fine on every exit
            // path.
            ReleasePort(udpPort);
            udpQosFlow?.Dispose();
            if (udpPort > 0)
                NetQosPolicyHelper.Remove(udpPort);
            udpSocket?.Dispose();
        }
    }

    /// <summary>
    /// Receives datagrams until cancelled, counting bytes on both trackers and deriving loss,
    /// corruption, latency and jitter from the 16-byte header SendUdpAsync writes: sequence in
    /// bytes 0–3, send time in 4–11, CRC in 12–15.
    /// </summary>
    private async Task<TestResult> ReceiveUdpAsync(UdpClient udpClient, TestConfig config, CancellationToken ct, ConnectionTracker? connTracker = null)
    {
        var tracker = AcquireSharedTracker(TestDirection.Upload, TestProtocol.UDP, config.PacketSize);

        uint expectedSeq = 0;
        long totalPackets = 0;
        long lostPackets = 0;
        long corruptPackets = 0;
        double jitter = 0;
        // long.MinValue marks that no earlier transit sample exists yet, which holds back the
        // first jitter update.
        long lastTransitTime = long.MinValue;
        bool firstPacket = true;

        // Initial capacities only; the loop caps these lists at 50,000 loss events and 2,000
        // jitter samples.
        var lossEvents = new List<PacketLossEvent>(1000);
        double latencySum = 0;
        long latencySampleCount = 0;
        var jitterSamples = new List<JitterSample>(2000);
        var startTime = DateTime.UtcNow;
        double lastSampleTime = 0;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var result = await udpClient.ReceiveAsync(ct);
                var buf = result.Buffer;

                // Datagrams shorter than the header are ignored entirely: they count toward
                // neither bytes, packets, loss nor corruption.
                if (buf.Length >= 16)
                {
                    tracker.AddBytes(buf.Length);
                    connTracker?.AddBytes(buf.Length);
                    totalPackets++;

                    // The CRC covers the 12 header bytes before it plus all bytes from offset 16;
                    // a mismatch counts as corrupt, but the packet still takes part in sequencing
                    // and timing.
                    var receivedCrc = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(12, 4));
                    if (!Crc32.Verify(buf.AsSpan(0, 12), buf.AsSpan(16), receivedCrc))
                    {
                        corruptPackets++;
                    }

                    var seq = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(0, 4));

                    if (firstPacket)
                    {
                        firstPacket = false;
                        // The first sequence seen becomes the baseline, so packets lost before the
                        // first arrival are never counted.
                        expectedSeq = seq;
                    }

                    // Subtracting as ints without overflow checks keeps the gap small across the
                    // uint wrap: expected 4,294,967,295 and seq 1 give (1) − (−1) = 2.
                    int diff = unchecked((int)seq - (int)expectedSeq);
                    // A negative gap (a late or duplicate packet) neither counts as loss nor moves
                    // expectedSeq, and loss already recorded for it stays counted.
                    if (diff >= 0)
                    {
                        // Record very large gaps as a single loss event
                        // instead of one event per missing packet.
                        const int MaxGapRecord = 10000;
                        // Example: expected 100 and seq 20,100 give a gap of 20,000, above 10,000,
                        // so one event starting at 100 with count 20,000 is recorded and
                        // lostPackets rises by 20,000.
                        if (diff > MaxGapRecord)
                        {
                            uint gap = (uint)diff;
                            lostPackets += gap;
                            if (lossEvents.Count < 50000)
                                lossEvents.Add(new PacketLossEvent(DateTime.Now, expectedSeq, 0, gap));
                        }
                        else
                        {
                            // Example: expected 5 and seq 8 record three single-packet events for
                            // 5, 6 and 7 before expectedSeq becomes 9.
                            for (int i = 0; i < diff; i++)
                            {
                                lostPackets++;
                                if (lossEvents.Count < 50000)
                                    lossEvents.Add(new PacketLossEvent(DateTime.Now, expectedSeq + (uint)i, 0, 1));
                            }
                        }
                        expectedSeq = seq + 1;
                    }

                    // Timing is read on every hundredth counted packet only, so latency and jitter
                    // come from one packet in a hundred.
                    if (totalPackets % 100 == 0)
                    {
                        var sendTime = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(buf.AsSpan(4, 8));
                        // Receiver time minus the sender's timestamp, both Unix milliseconds from
                        // different hosts' clocks, so any offset between the clocks is part of the
                        // value.
                        var transitTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sendTime;
                        // Only transits from 1 to 29,999 ms feed the latency average; the jitter
                        // update below uses every sampled transit.
                        if (transitTime > 0 && transitTime < 30000)
                        {
                            tracker.AddLatencySample(transitTime);
                            latencySum += transitTime;
                            latencySampleCount++;
                        }

                        // firstPacket is always false by this point because it is cleared on the
                        // first datagram, so only a missing lastTransitTime holds back the first
                        // jitter update. A transit below zero (sender clock ahead) still counts.
                        if (!firstPacket && lastTransitTime != long.MinValue)
                        {
                            var diffTransit = Math.Abs(transitTime - lastTransitTime);
                            // Smoothing with gain 1/16: from jitter 0, a 16 ms change in transit
                            // gives 1 ms, and another 16 ms change gives 1 + 15/16 ≈ 1.94 ms.
                            jitter += (diffTransit - jitter) / 16.0;
                            tracker.UpdateJitter(jitter);

                            // Record jitter sample every 0.5s for the chart
                            var elapsedSec = (DateTime.UtcNow - startTime).TotalSeconds;
                            // Chart samples are kept at most once per 0.5 s of elapsed time, and
                            // only until 2,000 are stored.
                            if (elapsedSec - lastSampleTime >= 0.5)
                            {
                                if (jitterSamples.Count < 2000)
                                    jitterSamples.Add(new JitterSample(elapsedSec, jitter));
                                lastSampleTime = elapsedSec;
                            }
                        }
                        firstPacket = false;
                        lastTransitTime = transitTime;
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            ReleaseSharedTracker();
        }

        // Zero when no sample passed the range check.
        var avgLatency = latencySampleCount > 0 ? latencySum / latencySampleCount : 0;
        // Loss is missing over expected: 990 received and 10 missing give 10 × 100 / 1000 = 1%.
        // TotalBytes multiplies valid datagrams by PacketSize rather than summing received
        // lengths.
        return new TestResult
        {
            Protocol = TestProtocol.UDP,
            Direction = config.Direction,
            DataPattern = config.DataPattern,
            AverageLatencyMs = avgLatency,
            JitterMs = jitter,
            PacketLossPercent = totalPackets > 0 ? (double)lostPackets * 100 / (totalPackets + lostPackets) : 0,
            TotalBytes = totalPackets * config.PacketSize,
            CorruptPackets = corruptPackets,
            TotalPacketsChecked = totalPackets,
            PacketLossEvents = lossEvents,
            JitterSamples = jitterSamples
        };
    }

    /// <summary>
    /// Starts a thread-pool task that stamps, checksums and sends datagrams to remoteEp, optionally
    /// after a paced ramp-up, until ct is cancelled or a send fails.
    /// </summary>
    private Task SendUdpAsync(UdpClient udpClient, System.Net.IPEndPoint remoteEp, TestConfig config, CancellationToken ct, ConnectionTracker? connTracker = null)
    {
        // Acquired on the caller's thread before the task starts and released in the task's
        // finally block.
        var tracker = AcquireSharedTracker(TestDirection.Download, TestProtocol.UDP, config.PacketSize);

        return Task.Run(() =>
        {
            // The raised priority is reset in the finally block, because the thread goes back to
            // the pool afterwards.
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            // One limiter per send task paces every packet, ramp-up included, to
            // config.BandwidthLimitBps.
            using var limiter = new BandwidthLimiter(config.BandwidthLimitBps, TestProtocol.UDP, config.PacketSize);
            try
            {
                // Packet size includes the 16-byte UDP header (seq + timestamp + CRC).
                // The payload portion size = PacketSize - 16 (clamped at 1 byte minimum).
                int fixedHeaderSize = 16;
                // Example: PacketSize 1400 gives a 1384-byte payload and 1400-byte datagrams;
                // anything under 17 is treated as 17.
                int udpPayloadSize = Math.Max(config.PacketSize, fixedHeaderSize + 1) - fixedHeaderSize;
                var buffer = new byte[Math.Max(config.PacketSize, fixedHeaderSize + 1)];
                uint seq = 0;
                var payload = new byte[udpPayloadSize];
                PatternGenerator.FillBuffer(payload, config.DataPattern, config.CustomByte);
                // A fixed pattern is copied in once here; only Random refills the payload for each
                // packet.
                Buffer.BlockCopy(payload, 0, buffer, fixedHeaderSize, payload.Length);
                var socket = udpClient.Client;

                int rampUpMs = config.UdpRampUpMs;
                if (rampUpMs > 0 && !ct.IsCancellationRequested)
                {
                    // UDP ramp-up design:
                    // Phase 0: one packet, then sleep to let the socket buffer drain.
                    // Phase 1 (35% of ramp): one packet every 0.5ms.
                    // Phase 2 (35% of ramp): one packet every 0.1ms.
                    // Phase 3 (30% of ramp): one packet per thread yield.
                    // After the ramp the main loop sends as fast as the limiter allows.
                    {
                        // The phase 0 packet carries sequence 0 and is built exactly like packets
                        // in the main loop.
                        var wb = new Span<byte>(buffer, 0, 4);
                        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(wb, seq++);
                        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(buffer.AsSpan(4, 8), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        if (config.DataPattern == DataPattern.Random)
                        {
                            PatternGenerator.FillBuffer(payload, DataPattern.Random);
                            Buffer.BlockCopy(payload, 0, buffer, fixedHeaderSize, payload.Length);
                        }
                        // Same header layout ReceiveUdpAsync checks: CRC over bytes 0–11 plus the
                        // payload, stored big-endian in bytes 12–15.
                        var crc = Crc32.Compute(buffer.AsSpan(0, 12), buffer.AsSpan(fixedHeaderSize, udpPayloadSize));
                        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(12, 4), crc);
                        try
                        {
                            limiter.WaitForBytes(buffer.Length);
                            socket.SendTo(buffer, 0, buffer.Length, SocketFlags.None, remoteEp);
                            tracker.AddBytes(buffer.Length);
                            connTracker?.AddBytes(buffer.Length);
                        }
                        catch (SocketException) { return; }
                    }

                    // Sleep to let the socket buffer drain before Phase 1.
                    Thread.Sleep(Math.Max(15, rampUpMs / 5));

                    // Example: rampUpMs 1000 sleeps 200 ms, then sends one packet per 0.5 ms for
                    // 350 ms (about 700), one per 0.1 ms for 350 ms (about 3,500), then yields for
                    // 300 ms; the deadlines count from after the sleep.
                    long phase1Deadline = Stopwatch.GetTimestamp() +
                        (long)(Stopwatch.Frequency * rampUpMs * 0.35 / 1000.0);
                    long phase2Deadline = phase1Deadline +
                        (long)(Stopwatch.Frequency * rampUpMs * 0.35 / 1000.0);
                    long rampDeadline = phase2Deadline +
                        (long)(Stopwatch.Frequency * rampUpMs * 0.3 / 1000.0);

                    // Frequency / 2000 ticks is 0.5 ms and Frequency / 10000 is 0.1 ms whatever
                    // the timer's resolution.
                    long pacingInterval1Ticks = Stopwatch.Frequency / 2000;
                    long pacingInterval2Ticks = Stopwatch.Frequency / 10000;

                    while (!ct.IsCancellationRequested &&
                           Stopwatch.GetTimestamp() < phase1Deadline)
                    {
                        // The next send time is taken before sending, so the packet's own send
                        // time falls inside the interval rather than being added to it.
                        var nextSendP1 = Stopwatch.GetTimestamp() + pacingInterval1Ticks;
                        // SendRampPacket catches nothing, so a SocketException during ramp-up
                        // leaves the task faulted after the finally block runs.
                        SendRampPacket();
                        WaitForPacingInterval(nextSendP1);
                    }

                    while (!ct.IsCancellationRequested &&
                           Stopwatch.GetTimestamp() < phase2Deadline)
                    {
                        var nextSendP2 = Stopwatch.GetTimestamp() + pacingInterval2Ticks;
                        SendRampPacket();
                        WaitForPacingInterval(nextSendP2);
                    }

                    // Final ramp phase: one packet per thread yield.
                    while (!ct.IsCancellationRequested &&
                           Stopwatch.GetTimestamp() < rampDeadline)
                    {
                        SendRampPacket();
                        Thread.Yield();
                    }
                }

                // After the ramp, packets go out as fast as the limiter allows, with sequence
                // numbers continuing from the ramp.
                while (!ct.IsCancellationRequested)
                {
                    var wb = new Span<byte>(buffer, 0, 4);
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(wb, seq++);
                    System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(buffer.AsSpan(4, 8), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    if (config.DataPattern == DataPattern.Random)
                    {
                        PatternGenerator.FillBuffer(payload, DataPattern.Random);
                        Buffer.BlockCopy(payload, 0, buffer, fixedHeaderSize, payload.Length);
                    }
                    var crc = Crc32.Compute(buffer.AsSpan(0, 12), buffer.AsSpan(fixedHeaderSize, udpPayloadSize));
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(12, 4), crc);
                    try
                    {
                        limiter.WaitForBytes(buffer.Length);
                        socket.SendTo(buffer, 0, buffer.Length, SocketFlags.None, remoteEp);
                        tracker.AddBytes(buffer.Length);
                        connTracker?.AddBytes(buffer.Length);
                    }
                    catch (SocketException sendEx)
                    {
                        // Log first-packet send failures for diagnostics;
                        // continuation failures (e.g. buffer full) are expected and silent.
                        if (seq == 1)
                            OnLog?.Invoke($"UDP send failed on first packet: {sendEx.SocketErrorCode} - {sendEx.Message}");
                        // Any send failure ends the loop, and the task completes normally.
                        break;
                    }
                }

                // A local function sharing buffer, payload, seq and limiter with the main loop,
                // which is why numbering carries on unbroken into it.
                void SendRampPacket()
                {
                    var wb = new Span<byte>(buffer, 0, 4);
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(wb, seq++);
                    System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(buffer.AsSpan(4, 8), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    if (config.DataPattern == DataPattern.Random)
                    {
                        PatternGenerator.FillBuffer(payload, DataPattern.Random);
                        Buffer.BlockCopy(payload, 0, buffer, fixedHeaderSize, payload.Length);
                    }
                    var crc = Crc32.Compute(buffer.AsSpan(0, 12), buffer.AsSpan(fixedHeaderSize, udpPayloadSize));
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(12, 4), crc);
                    limiter.WaitForBytes(buffer.Length);
                    socket.SendTo(buffer, 0, buffer.Length, SocketFlags.None, remoteEp);
                    tracker.AddBytes(buffer.Length);
                    connTracker?.AddBytes(buffer.Length);
                }
            }
            finally
            {
                Thread.CurrentThread.Priority = ThreadPriority.Normal;
                ReleaseSharedTracker();
            }
        }, ct);
    }

    /// <summary>
    /// Broadcasts a WARN: message to all active control channels, briefly marking the
    /// control socket with a raised type-of-service value. Best-effort: any connection that
    /// can't be notified is skipped, WARN is purely informational.
    /// </summary>
    public async Task BroadcastWarningAsync(string message)
    {
        // Enumerating the concurrent dictionary does not throw if connections are added or removed
        // meanwhile; those may or may not be visited.
        foreach (var (id, (stream, socket, writeLock)) in _activeControlStreams)
        {
            // Each connection gets at most 100 ms to free its write lock before it is skipped, so
            // n busy channels cost about n × 100 ms per broadcast.
            try
            {
                // Fail fast if this connection is mid-test (holding the lock)
                if (!await writeLock.WaitAsync(100)) continue;
                try
                {
                    // Only raise the marking for this write, then restore the default
                    // so result JSON messages are never affected by it.
                    try
                    {
                        // The marking is raised only around this one write, and a failure to set
                        // it does not stop the WARN line.
                        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, 160);
                    }
                    catch { /* option not available */ }

                    // Written with no cancellation token, so a stalled peer holds this broadcast
                    // until the write completes or fails.
                    await WriteLineAsync(stream, "WARN:" + message, CancellationToken.None);

                    try
                    {
                        // Reset to 0 after the write so later lines on this socket go out
                        // unmarked.
                        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, 0);
                    }
                    catch { }
                }
                finally
                {
                    // Released in a finally so a failed write cannot leave the channel locked for
                    // the test's own result line.
                    writeLock.Release();
                }
            }
            catch { /* dead connection, best-effort */ }
        }
    }

    /// <summary>
    /// Answers PING lines with PONG until another line arrives; that line, including STOP or the
    /// empty string LineReader returns at end of stream, is consumed and discarded.
    /// </summary>
    private static async Task RespondToPings(NetworkStream stream, LineReader lineReader, CancellationToken ct)
    {
        while (true)
        {
            var line = await lineReader.ReadLineAsync(ct);
            if (line != "PING") break;
            await WriteLineAsync(stream, "PONG", ct);
        }
    }

    /// <summary>
    /// Reads until cancellation, an IO error or a zero-byte read, which means the peer closed its
    /// sending side.
    /// </summary>
    private static async Task ReceiveTcpAsync(NetworkStream stream, byte[] buffer, BandwidthTracker tracker, CancellationToken ct, TcpIntegrityTracker? integrity = null, ConnectionTracker? connTracker = null)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var count = await stream.ReadAsync(buffer, ct);
                if (count == 0) break;
                tracker.AddBytes(count);
                connTracker?.AddBytes(count);
                // Chunk boundaries are arbitrary, so the integrity tracker receives consecutive
                // spans in arrival order and must carry pattern state across them.
                integrity?.VerifyBuffer(buffer.AsSpan(0, count));
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
    }

    /// <summary>
    /// A bandwidth limit switches to a chunked loop on a pool thread, because the limiter is called
    /// synchronously there; with no limit the uncapped async loop writes whole buffers.
    /// </summary>
    private static Task SendTcpAsync(NetworkStream stream, byte[] buffer, TestConfig config, BandwidthTracker tracker, CancellationToken ct, ConnectionTracker? connTracker = null, SeededPatternGenerator? seededGenerator = null)
    {
        if (config.BandwidthLimitBps > 0)
        {
            return Task.Run(() =>
            {
                using var limiter = new BandwidthLimiter(config.BandwidthLimitBps, TestProtocol.TCP);
                // Cap chunk size when a bandwidth limit is active, otherwise the
                // BandwidthLimiter busy-waits waiting for enough tokens to drain a multi-MB buffer.
                // chunkSize targets ~10ms of data per chunk at the configured limit, in whole
                // 256-byte pattern periods so each chunk carries the pattern on from the last.
                int chunkSize = Math.Clamp((int)(config.BandwidthLimitBps / 800), 1400, buffer.Length) / 256 * 256;

                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        // Re-randomize each iteration if Random mode, otherwise
                        // the fixed buffer defeats DPI/cache bypass and compression tests.
                        if (config.DataPattern == DataPattern.Random)
                        {
                            // Only the first chunkSize bytes are refilled, since only they are
                            // sent.
                            if (seededGenerator != null)
                                seededGenerator.FillBuffer(buffer, 0, chunkSize);
                            else
                                PatternGenerator.FillBuffer(buffer, DataPattern.Random);
                        }
                        limiter.WaitForBytes(chunkSize);
                        // A synchronous write, so the loop waits for each chunk to be accepted by
                        // the stream before counting it.
                        stream.Write(buffer, 0, chunkSize);
                        tracker.AddBytes(chunkSize);
                        connTracker?.AddBytes(chunkSize);
                    }
                }
                catch (OperationCanceledException) { }
                catch (IOException) { }
            }, ct);
        }

        return SendTcpUncappedAsync(stream, buffer, config, tracker, ct, connTracker, seededGenerator);
    }

    private static async Task SendTcpUncappedAsync(NetworkStream stream, byte[] buffer, TestConfig config, BandwidthTracker tracker, CancellationToken ct, ConnectionTracker? connTracker = null, SeededPatternGenerator? seededGenerator = null)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Re-randomize each iteration if Random mode, otherwise
                // the fixed buffer defeats DPI/cache bypass and compression tests.
                if (config.DataPattern == DataPattern.Random)
                {
                    if (seededGenerator != null)
                        seededGenerator.FillBuffer(buffer);
                    else
                        PatternGenerator.FillBuffer(buffer, DataPattern.Random);
                }
                // The whole 256 KiB buffer is written each pass and counted only after the write
                // completes.
                await stream.WriteAsync(buffer, ct);
                tracker.AddBytes(buffer.Length);
                connTracker?.AddBytes(buffer.Length);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
    }

    /// <summary>
    /// Terminates with a bare "\n", the byte LineReader splits on; the whole line goes out in a
    /// single WriteAsync.
    /// </summary>
    private static async Task WriteLineAsync(NetworkStream stream, string text, CancellationToken ct)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text + "\n");
        await stream.WriteAsync(bytes, ct);
    }

    /// <summary>
    /// Spins instead of sleeping, since sleeping cannot hit 0.1 ms intervals; returns at once if
    /// the target time has already passed.
    /// </summary>
    internal static void WaitForPacingInterval(long target)
    {
        while (Stopwatch.GetTimestamp() < target)
            Thread.SpinWait(1);
    }

    /// <summary>
    /// Buffers bytes from the control stream and hands out one line per call; bytes after a newline
    /// stay in this reader, so every read on a stream must go through the same instance.
    /// </summary>
    private class LineReader
    {
        private readonly NetworkStream _stream;
        /// <summary>
        /// Starts at 8 KiB and grows by doubling up to 16 MiB.
        /// </summary>
        private byte[] _buffer = new byte[8192];
        /// <summary>
        /// Unconsumed bytes lie between _bufferStart and _bufferEnd; everything before _bufferStart
        /// has already been returned.
        /// </summary>
        private int _bufferStart;
        private int _bufferEnd;

        public LineReader(NetworkStream stream) => _stream = stream;

        public async Task<string> ReadLineAsync(CancellationToken ct)
        {
            while (true)
            {
                // Scan buffered data for newline
                int nl = Array.IndexOf(_buffer, (byte)'\n', _bufferStart, _bufferEnd - _bufferStart);

                if (nl >= 0)
                {
                    // The line excludes the '\n'; a '\r' before it would remain part of the line.
                    var line = System.Text.Encoding.UTF8.GetString(_buffer, _bufferStart, nl - _bufferStart);
                    _bufferStart = nl + 1;

                    // Reclaim buffer space lazily: when the consumed region exceeds
                    // half the buffer, copy remaining unconsumed data to the front.
                    if (_bufferStart > _buffer.Length / 2)
                    {
                        // Example: in the 8192-byte buffer with start 5000 and end 5100, the 100
                        // leftover bytes move to the front and the range becomes 0–100.
                        var remaining = _bufferEnd - _bufferStart;
                        Buffer.BlockCopy(_buffer, _bufferStart, _buffer, 0, remaining);
                        _bufferStart = 0;
                        _bufferEnd = remaining;
                    }

                    return line;
                }

                // No newline yet, compact consumed region to reclaim space
                if (_bufferStart > 0)
                {
                    // Moving leftovers to the front before reading frees the most space for the
                    // next read.
                    var remaining = _bufferEnd - _bufferStart;
                    Buffer.BlockCopy(_buffer, _bufferStart, _buffer, 0, remaining);
                    _bufferStart = 0;
                    _bufferEnd = remaining;
                }

                // Grow buffer if full and no newline found (unusually long line)
                if (_bufferEnd >= _buffer.Length)
                {
                    if (_buffer.Length >= 16 * 1024 * 1024) // 16MB
                    {
                        throw new InvalidOperationException("Control channel line exceeds 16MB");
                    }
                    // Sizes go 8 KiB, 16 KiB and onward to 16 MiB; a line still unterminated at 16
                    // MiB throws, which HandleClientAsync logs.
                    Array.Resize(ref _buffer, Math.Min(_buffer.Length * 2, 16 * 1024 * 1024));
                }

                // Read available into the remaining buffer space
                var r = await _stream.ReadAsync(_buffer.AsMemory(_bufferEnd, _buffer.Length - _bufferEnd), ct);

                // At end of stream any unterminated tail is returned, possibly empty, and the
                // buffer is marked consumed so every later call also returns an empty string.
                if (r == 0)
                {
                    var line = System.Text.Encoding.UTF8.GetString(_buffer, _bufferStart, _bufferEnd - _bufferStart).TrimEnd('\n');
                    _bufferStart = _bufferEnd;
                    return line;
                }

                // New bytes extend the unconsumed range and the loop rescans for a newline.
                _bufferEnd += r;
            }
        }
    }
}
