using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace SpeedTest.Network;

/// <summary>
/// Background latency probe that measures round-trip time to the server.
/// Uses periodic ICMP pings, falling back to PING/PONG over a TCP control stream
/// when ICMP yields no replies.
/// </summary>
public class LatencyProbe : IDisposable
{
    private readonly string _host;
    private readonly int _intervalMs;
    private CancellationTokenSource? _cts;
    private Task? _probeTask;
    /// <summary>
    /// Started only while probing via ICMP; in TCP mode TcpPingAsync owns all reads, so two readers
    /// never compete for the stream.
    /// </summary>
    private Task? _controlReaderTask; // Reads interleaved lines from _tcpStream while probing via ICMP
    private double _latencySum;
    private int _latencySampleCount;
    private double _currentLatencyMs;
    private readonly object _lock = new();

    // TCP control stream used as fallback when ICMP fails.
    private NetworkStream? _tcpStream;
    /// <summary>
    /// Once set, it stays set for this instance; later measurements and Start use TCP without
    /// retrying ICMP.
    /// </summary>
    private bool _useTcpFallback;

    /// <summary>Fires when the server sends "WARN:reason" through the TCP control stream.</summary>
    public event Action<string>? OnServerWarning;

    public LatencyProbe(string host, int intervalMs = 200)
    {
        _host = host;
        _intervalMs = intervalMs;
    }

    /// <summary>Provides the TCP control stream used for fallback.</summary>
    public void SetTcpFallback(NetworkStream stream) => _tcpStream = stream;

    /// <summary>
    /// Measures idle latency via ICMP (preferred) or TCP fallback (if _tcpStream set).
    /// Uses 5 samples with 50ms spacing for statistical robustness.
    /// </summary>
    public async Task<double> MeasureIdleLatencyAsync(CancellationToken ct = default)
    {
        if (!_useTcpFallback)
        {
            var icmpMs = await MeasureIdleLatencyIcmpAsync(ct);
            // A result of 0 means no ping succeeded; a slower than zero reply still counts as
            // success.
            if (icmpMs > 0) return icmpMs;
            // ICMP dead → fall back to TCP for this measurement
            if (_tcpStream != null)
            {
                _useTcpFallback = true;
                return await MeasureIdleLatencyTcpAsync(ct);
            }
            return 0; // No TCP stream available
        }

        // Already in TCP fallback mode
        if (_tcpStream != null)
            return await MeasureIdleLatencyTcpAsync(ct);
        return 0;
    }

    private async Task<double> MeasureIdleLatencyIcmpAsync(CancellationToken ct)
    {
        var samples = new List<double>();
        using var ping = new Ping();

        // Warm-up: pay first-ping penalty once
        try { await ping.SendPingAsync(_host, 1000); } catch { }
        if (ct.IsCancellationRequested) return 0;
        // Delay throws if cancelled, so cancellation here surfaces as OperationCanceledException
        // to the caller.
        await Task.Delay(50, ct).ConfigureAwait(false);

        for (int i = 0; i < 5; i++)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                var reply = await ping.SendPingAsync(_host, 1000);
                sw.Stop();
                if (reply.Status == IPStatus.Success)
                    samples.Add(sw.Elapsed.TotalMilliseconds);
            }
            catch { }
            if (ct.IsCancellationRequested) break;
            await Task.Delay(50, ct).ConfigureAwait(false);
        }

        return samples.Count > 0 ? samples.Average() : 0;
    }

    private async Task<double> MeasureIdleLatencyTcpAsync(CancellationToken ct)
    {
        // 5 pings over the control stream at 50ms spacing, after a discarded warm-up.
        var samples = new List<double>();

        // Warm-up (discard) — TcpPingAsync filters any leading WARN: lines itself.
        try { await TcpPingAsync(); } catch { }
        if (ct.IsCancellationRequested) return 0;
        await Task.Delay(50, ct).ConfigureAwait(false);

        for (int i = 0; i < 5; i++)
        {
            try
            {
                double ms = await TcpPingAsync();
                // A non-PONG reply also returns 0, so it is excluded too.
                if (ms > 0) samples.Add(ms); // 0 = stream dead; exclude from average
            }
            catch { }
            if (ct.IsCancellationRequested) break;
            await Task.Delay(50, ct).ConfigureAwait(false);
        }

        return samples.Count > 0 ? samples.Average() : 0;
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        // The mode is chosen once here; an ICMP loop never switches to TCP while running.
        _probeTask = _useTcpFallback
            ? TcpProbeLoopAsync(_cts.Token)
            : IcmpProbeLoopAsync(_cts.Token);
        // While probing via ICMP, a separate reader drains lines arriving on the control stream.
        if (!_useTcpFallback && _tcpStream != null)
            _controlReaderTask = ControlStreamReaderAsync(_cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Bounded waits keep Stop from hanging; a probe that has not finished by then keeps
        // running in the background.
        try { _probeTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        try { _controlReaderTask?.Wait(TimeSpan.FromSeconds(1)); } catch { }
        // Drain any remaining bytes in the control stream after probe stops.
        if (_tcpStream != null)
        {
            try
            {
                // Bytes left after stopping are read now so a later measurement on the same stream
                // does not see stale PONG or WARN lines.
                while (_tcpStream.DataAvailable)
                {
                    var drainBuf = new byte[256];
                    int n = _tcpStream.Read(drainBuf, 0, drainBuf.Length);
                    if (n > 0)
                        ProcessDrainedData(drainBuf.AsSpan(0, n));
                }
            }
            catch { }
        }
    }

    public double CurrentLatencyMs
    {
        get { lock (_lock) return _currentLatencyMs; }
    }

    public double GetAndClearAverageLatency()
    {
        lock (_lock)
        {
            // With no new sample since the last call, the last known RTT is repeated instead of
            // reporting 0.
            if (_latencySampleCount == 0) return _currentLatencyMs;

            double avg = _latencySum / _latencySampleCount;
            _latencySum = 0;
            _latencySampleCount = 0;
            return avg;
        }
    }

    private async Task IcmpProbeLoopAsync(CancellationToken ct)
    {
        using var ping = new Ping();

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                var reply = await ping.SendPingAsync(_host, 1000);
                sw.Stop();

                if (reply.Status == IPStatus.Success)
                {
                    double ms = sw.Elapsed.TotalMilliseconds;
                    lock (_lock)
                    {
                        _currentLatencyMs = ms;
                        _latencySum += ms;
                        _latencySampleCount++;
                    }
                }
            }
            catch { }

            // The interval is added after each ping, so the real period is RTT plus _intervalMs,
            // up to about 1.2 s with the 1000 ms timeout.
            try { await Task.Delay(_intervalMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// TCP fallback probe — sends PING over the control stream.
    /// The server echoes PONG. Used when ICMP fails.
    /// </summary>
    private async Task TcpProbeLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                double ms = await TcpPingAsync();
                if (ms > 0)
                {
                    lock (_lock)
                    {
                        _currentLatencyMs = ms;
                        _latencySum += ms;
                        _latencySampleCount++;
                    }
                }
            }
            // A PONG slower than the 2 s bound skips this reading; the next ping drains it.
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch { break; }

            try { await Task.Delay(_intervalMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Sends PING and waits for PONG. Returns RTT in ms, or 0 if the stream closed or
    /// the reply was not PONG. Drains pending stale data first and skips leading WARN: lines.
    /// Response timeout = 2000ms.
    /// </summary>
    private async Task<double> TcpPingAsync()
    {
        if (_tcpStream == null) return 0;

        // Drain any pending stale PONG responses
        while (_tcpStream.DataAvailable)
        {
            var drainBuf = new byte[256];
            int n = _tcpStream.Read(drainBuf, 0, drainBuf.Length);
            if (n > 0)
                ProcessDrainedData(drainBuf.AsSpan(0, n));
        }

        // The stopwatch starts before the write, so the RTT includes send time.
        var sw = Stopwatch.StartNew();
        using var timeoutCts = new CancellationTokenSource(2000);
        var pingMsg = Encoding.UTF8.GetBytes("PING\n");
        await _tcpStream.WriteAsync(pingMsg, timeoutCts.Token).ConfigureAwait(false);

        // Read response: scan for "PONG\n", skipping any leading WARN: lines. Reuses timeoutCts so
        // a chain of stray WARN lines can't extend the 2s bound.
        string response;
        while (true)
        {
            var buf = new byte[256];
            int pos = 0;
            while (pos < buf.Length)
            {
                // Reads one byte at a time so nothing past the newline is consumed and left out of
                // the next read.
                int r = await _tcpStream.ReadAsync(buf.AsMemory(pos, 1), timeoutCts.Token).ConfigureAwait(false);
                if (r == 0) return 0;
                // A line of 256 bytes or more without a newline is cut at 256 and will not equal
                // PONG, so the ping yields 0.
                if (buf[pos] == (byte)'\n') break;
                pos++;
            }
            response = System.Text.Encoding.UTF8.GetString(buf, 0, pos);
            if (!response.StartsWith("WARN:")) break;
            // Warning lines are reported without counting as a reply; the same 2 s bound still
            // covers the wait for PONG.
            OnServerWarning?.Invoke(response[5..]);
        }
        sw.Stop();

        return response == "PONG" ? sw.Elapsed.TotalMilliseconds : 0;
    }

    /// <summary>
    /// Parses WARN: lines out of bytes drained from _tcpStream.
    /// </summary>
    private void ProcessDrainedData(ReadOnlySpan<byte> data)
    {
        var text = Encoding.UTF8.GetString(data);
        // Drained chunks are decoded alone, so a line split across two reads is seen as two
        // fragments and a WARN: prefix cut in half is missed.
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.StartsWith("WARN:"))
                OnServerWarning?.Invoke(line[5..]);
            // PONG and KEEPALIVE warrant no feedback — silently drained
        }
    }

    /// <summary>
    /// Control-stream reader used while probing via ICMP: drains incoming lines and
    /// raises OnServerWarning for WARN: lines.
    /// </summary>
    private async Task ControlStreamReaderAsync(CancellationToken ct)
    {
        if (_tcpStream == null) return;
        var buf = new byte[256];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Polling DataAvailable avoids a pending read that would consume bytes meant for a
                // later TcpPingAsync; a warning can therefore wait up to 2 s.
                if (!_tcpStream.DataAvailable)
                {
                    // Nothing buffered; poll again later.
                    await Task.Delay(2000, ct).ConfigureAwait(false);
                    continue;
                }
                int n = await _tcpStream.ReadAsync(buf.AsMemory(), ct).ConfigureAwait(false);
                // A return of 0 means the peer closed the stream; the reader then stops.
                if (n == 0) break;
                ProcessDrainedData(buf.AsSpan(0, n));
            }
        }
        catch { }
    }

    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
        GC.SuppressFinalize(this);
    }
}
