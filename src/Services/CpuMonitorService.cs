using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace SpeedTest.Services;

/// <summary>
/// Watches total processor load once per second and raises an alert after three consecutive
/// readings at or above the threshold, spacing repeat alerts 30, 60, 120, 240, then 300 seconds
/// apart.
/// </summary>
public class CpuMonitorService : IDisposable
{
    private readonly double _warningThreshold;
    private readonly object _initLock = new();
    private PerformanceCounter? _cpuCounter;
    private Timer? _sampleTimer;
    private DateTime _lastAlertTime = DateTime.MinValue;
    private int _started;
    private bool _disposed;

    public event Action<double>? OnCpuSample;
    public event Action<double>? OnHighCpuAlert;
    public event Action? OnCpuNormalized;

    // Backoff configuration
    private const int InitialBackoffSeconds = 30;
    private const int MaxBackoffSeconds = 300; // 5 minutes
    private const int RequiredConsecutiveReadings = 3;
    private const int SampleIntervalMs = 1000;

    private int _currentBackoffSeconds = InitialBackoffSeconds;
    private int _consecutiveHighReadings;
    private int _consecutiveNormalReadings;
    private bool _wasHighCpu;

    public CpuMonitorService(double warningThreshold = 90)
    {
        _warningThreshold = warningThreshold;
    }

    public void Start()
    {
        // Safe to call during startup: construction of the counter and its first
        // read both run on a background task, and _cpuCounter stays null until both
        // succeed. SampleCpu skips samples while it is null. Only the first Start()
        // does anything, and the _initLock-guarded block keeps a concurrent Dispose()
        // from leaking the newly created counter.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
        Task.Run(() =>
        {
            PerformanceCounter counter;
            try
            {
                counter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // The first NextValue() on a rate counter has no earlier sample to compare
                // against, so it is read here and discarded; the timer's reads then yield real
                // percentages.
                counter.NextValue();
            }
            catch (Exception) { return; }

            lock (_initLock)
            {
                // Dispose() may have run while the counter was being built; owning the counter
                // under the lock means it is either stored for Dispose() to release or released
                // here.
                if (_disposed) { counter.Dispose(); return; }
                _cpuCounter = counter;
                _sampleTimer = new Timer(SampleCpu, null, SampleIntervalMs, SampleIntervalMs);
            }
        });
    }

    public void Stop()
    {
        lock (_initLock)
        {
            _sampleTimer?.Dispose();
            _sampleTimer = null;
        }
    }

    private void SampleCpu(object? state)
    {
        // Samples arriving before the background task has stored the counter, or after disposal,
        // are dropped.
        if (_disposed || _cpuCounter == null) return;
        try
        {
            var cpuValue = _cpuCounter.NextValue();
            OnCpuSample?.Invoke(cpuValue);

            if (cpuValue >= _warningThreshold)
            {
                _consecutiveHighReadings++;
                _consecutiveNormalReadings = 0;

                // Only check alert backoff if we have 3 consecutive high readings
                if (_consecutiveHighReadings >= RequiredConsecutiveReadings)
                {
                    var now = DateTime.UtcNow;
                    // Check if we should alert (backoff time has passed since last alert)
                    if ((now - _lastAlertTime).TotalSeconds >= _currentBackoffSeconds)
                    {
                        // Alerts fire only at or beyond the backoff interval, so a sustained spike
                        // produces an alert at the third reading and then at widening gaps instead
                        // of every second.
                        _lastAlertTime = now;
                        _wasHighCpu = true;
                        
                        // Exponential backoff: double the backoff time for next alert
                        _currentBackoffSeconds = Math.Min(_currentBackoffSeconds * 2, MaxBackoffSeconds);
                        // Raised after the backoff is set, so a throwing handler can't skip it.
                        OnHighCpuAlert?.Invoke(cpuValue);
                    }
                }
            }
            else
            {
                _consecutiveHighReadings = 0;
                _consecutiveNormalReadings++;

                // Check for normalization: 3 consecutive sub-threshold readings after being super high
                if (_wasHighCpu && _consecutiveNormalReadings >= RequiredConsecutiveReadings)
                {
                    // Reset backoff on normal state
                    _currentBackoffSeconds = InitialBackoffSeconds;
                    _wasHighCpu = false;
                    OnCpuNormalized?.Invoke();
                }
            }
        }
        catch (Exception) { }
    }

    public void Dispose()
    {
        lock (_initLock)
        {
            if (_disposed) return;
            _disposed = true;
            _sampleTimer?.Dispose();
            _cpuCounter?.Dispose();
        }
        // Also reached when Start() never ran or its counter failed; both Dispose calls are
        // null-conditional for that reason.
        GC.SuppressFinalize(this);
    }
}
