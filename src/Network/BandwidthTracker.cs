using System.Diagnostics;
using SpeedTest.Models;

namespace SpeedTest.Network;

/// <summary>
/// Samples throughput every 100 ms on a timer thread; the stopwatch starts on the first AddBytes,
/// so idle setup time before data flows is never counted.
/// </summary>
public class BandwidthTracker : IDisposable
{
    private long _byteCount;
    private long _totalBytes;
    private readonly Stopwatch _stopwatch = new();
    private System.Threading.Timer? _timer;
    private volatile bool _stopped;
    private volatile bool _dataStarted;

    private readonly TestDirection _direction;
    private double _lastElapsed;
    private const int SampleIntervalMs = 100;

    // Lock-free latency accumulation via ring buffer.
    private const int LatencyRingBufferSize = 256;
    private readonly double[] _latencyRingBuffer = new double[LatencyRingBufferSize];
    private int _latencyWriteIndex;      // Interlocked increment for slot allocation
    private int _latencySampleCount;     // Interlocked CAS for count clamping
    private double _currentJitter;       // Updated via Volatile.Write

    // ICMP/TCP latency probe — background pings, windowed averaging at Tick.
    private LatencyProbe? _latencyProbe;
    public event Action<BandwidthSample>? OnSample;

    public BandwidthTracker(TestDirection direction, TestProtocol protocol = TestProtocol.TCP, int packetSize = 0)
    {
        _direction = direction;
    }

    public void SetLatencyProbe(LatencyProbe probe) => _latencyProbe = probe;

    public void Start()
    {
        _lastElapsed = 0;
        _timer = new System.Threading.Timer(Tick, null, SampleIntervalMs, SampleIntervalMs);
    }

    public void AddBytes(long count)
    {
        if (!_dataStarted)
        {
            _dataStarted = true;
            _stopwatch.Start();
        }
        Interlocked.Add(ref _byteCount, count);
        Interlocked.Add(ref _totalBytes, count);
    }

    /// <summary>Total bytes transferred (never reset on Tick).</summary>
    public long TotalBytes => Interlocked.Read(ref _totalBytes);

    // Idle RTT baseline, reported with each sample.
    private double _baselineLatencyMs;

    /// <summary>
    /// Sets the idle RTT baseline that is reported with every sample.
    /// </summary>
    public void SetBaselineLatency(double ms) => Volatile.Write(ref _baselineLatencyMs, ms);

    /// <summary>
    /// Adds an active-phase latency sample (ms) to the ring buffer for windowed averaging.
    /// Thread-safe: callable from helper threads simultaneously with the Tick() timer thread.
    /// </summary>
    public void AddLatencySample(double ms)
    {
        // The mask works only because LatencyRingBufferSize is a power of two; the first write
        // lands in slot 1, not 0, since Increment returns the new value.
        int slot = Interlocked.Increment(ref _latencyWriteIndex) & (LatencyRingBufferSize - 1);
        _latencyRingBuffer[slot] = ms;

        // The count stops at the buffer size so the Tick average never reads more slots than
        // exist; writes past that overwrite the oldest samples.
        int current, next;
        do
        {
            current = Volatile.Read(ref _latencySampleCount);
            if (current >= LatencyRingBufferSize) return;
            next = current + 1;
        }
        while (Interlocked.CompareExchange(ref _latencySampleCount, next, current) != current);
    }

    /// <summary>
    /// Updates the current jitter value reported with each sample.
    /// Thread-safe via Volatile.Write.
    /// </summary>
    public void UpdateJitter(double ms) => Volatile.Write(ref _currentJitter, ms);

    private void Tick(object? state)
    {
        if (_stopped) return;
        if (!_dataStarted) return;

        double elapsed = _stopwatch.Elapsed.TotalSeconds;
        double deltaTime = elapsed - _lastElapsed;
        if (deltaTime <= 0) return;

        // Skip early ticks with near-zero deltaTime to avoid a spike while threads initialize.
        if (_lastElapsed == 0 && deltaTime < 0.05) return;

        // Exchange reads and zeroes the window counter in one step, so bytes added between ticks
        // fall into exactly one sample. Example: 1,250,000 bytes over 0.1 s gives 100,000,000 bits
        // per second.
        long bytes = Interlocked.Exchange(ref _byteCount, 0);
        double bitsPerSecond = (bytes * 8.0) / deltaTime;
        // Updated only after a sample is accepted; skipped ticks leave it unchanged, so their
        // bytes and time roll into the next window.
        _lastElapsed = elapsed;

        // Compute windowed latency average since last Tick
        double latencyMs = 0;
        double currentBaselineMs = Volatile.Read(ref _baselineLatencyMs);
        double currentJitter = Volatile.Read(ref _currentJitter);

        // When a probe is set, ring-buffer samples are ignored and never cleared.
        if (_latencyProbe != null)
        {
            // Windowed average from the background latency probe.
            latencyMs = _latencyProbe.GetAndClearAverageLatency();
        }
        else
        {
            // Fallback: ring-buffer samples from helper threads.
            int sampleCount = Volatile.Read(ref _latencySampleCount);
            if (sampleCount > 0)
            {
                double latencySum = 0;
                int clampedCount = Math.Min(sampleCount, LatencyRingBufferSize);
                int lastIndex = Volatile.Read(ref _latencyWriteIndex);
                for (int i = 0; i < clampedCount; i++)
                    latencySum += _latencyRingBuffer[(lastIndex - i) & (LatencyRingBufferSize - 1)];
                latencyMs = latencySum / clampedCount;
                // Resetting only the count leaves stale values in the buffer; they are not read
                // because the next average covers only newly counted slots.
                Interlocked.Exchange(ref _latencySampleCount, 0);
            }
        }

        // A throwing subscriber must not escape the timer callback, which would end the process.
        try
        {
            OnSample?.Invoke(new BandwidthSample(
                elapsed,
                bitsPerSecond,
                _direction,
                latencyMs,
                currentJitter,
                currentBaselineMs,
                DateTime.Now,
                0L));
        }
        catch { /* isolate handler exceptions */ }
    }

    public void Stop()
    {
        _stopped = true;

        // Stopping the timer before disposing prevents further callbacks from being queued;
        // _stopped also makes any callback already running return early.
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        _timer?.Dispose();
        _timer = null;
        _stopwatch.Stop();
    }

    public double ElapsedSeconds => _stopwatch.Elapsed.TotalSeconds;

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }
}
