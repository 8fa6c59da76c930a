/*
 * Paces senders to a fixed byte rate with a token bucket whose allowance grows with elapsed
 * stopwatch time plus a 1 ms burst. Both wait methods take one lock to refresh the allowance,
 * commit the bytes if they fit and trim leftover credit. Otherwise they compute how long the
 * deficit takes to earn, then sleep, spin or delay outside the lock before retrying. Enabling
 * raises the Windows timer resolution to 1 ms, and Dispose restores it.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using SpeedTest.Models;

namespace SpeedTest.Network;

/// <summary>
/// Token-bucket bandwidth limiter.
/// Enables Windows high-resolution timer (1ms) for accurate short sleeps.
/// </summary>
public class BandwidthLimiter : IDisposable
{
    private readonly long _bytesPerSecond;
    private readonly Stopwatch _stopwatch;
    private long _bytesAllowed;
    private long _bytesSent;
    private readonly double _burstBytes;
    private readonly object _lock = new();
    private bool _highResTimer;

    [DllImport("winmm.dll", ExactSpelling = true)]
    private static extern uint timeBeginPeriod(uint uPeriod);

    [DllImport("winmm.dll", ExactSpelling = true)]
    private static extern uint timeEndPeriod(uint uPeriod);

    public bool IsEnabled { get; }

    public BandwidthLimiter(long bitsPerSecond, TestProtocol protocol = TestProtocol.TCP, int packetSize = 0)
    {
        IsEnabled = bitsPerSecond > 0;
        _bytesPerSecond = bitsPerSecond / 8;
        // At 8,000,000 bps the rate is 1,000,000 B/s, so the burst and the initial allowance are
        // both 1,000 bytes.
        _burstBytes = _bytesPerSecond * 0.001; // 1ms burst window
        _stopwatch = Stopwatch.StartNew();
        _bytesAllowed = (long)_burstBytes;

        if (IsEnabled)
        {
            // Paired with timeEndPeriod(1) in Dispose; the flag makes that call happen only once.
            timeBeginPeriod(1); // 1ms timer resolution
            _highResTimer = true;
        }
    }

    /// <summary>
    /// Wait until bandwidth budget allows sending byteCount bytes.
    /// Spins when less than 1ms of wait remains, otherwise sleeps
    /// (at 1ms timer resolution).
    /// </summary>
    public void WaitForBytes(int byteCount)
    {
        if (!IsEnabled) return;

        while (true)
        {
            int waitMs;
            lock (_lock)
            {
                // Check, commit and trim must stay together under the lock so concurrent callers
                // cannot both spend the same allowance.
                RefreshAllowance();
                if (_bytesSent + byteCount <= _bytesAllowed)
                {
                    _bytesSent += byteCount;
                    CapExcessCredit();
                    return;
                }
                // Calculate remaining wait
                double deficit = (_bytesSent + byteCount) - _bytesAllowed;
                double secondsNeeded = deficit / _bytesPerSecond;
                waitMs = (int)(secondsNeeded * 1000.0);
            }

            // A wait under 1 ms truncates to 0, so the thread spins briefly and rechecks instead
            // of sleeping.
            if (waitMs >= 1)
                Thread.Sleep(waitMs);
            else
                Thread.SpinWait(1);
        }
    }

    public async Task WaitForBytesAsync(int byteCount, System.Threading.CancellationToken ct)
    {
        if (!IsEnabled) return;

        while (!ct.IsCancellationRequested)
        {
            int waitMs;
            lock (_lock)
            {
                RefreshAllowance();
                if (_bytesSent + byteCount <= _bytesAllowed)
                {
                    _bytesSent += byteCount;
                    CapExcessCredit();
                    return;
                }
                double deficit = (_bytesSent + byteCount) - _bytesAllowed;
                double secondsNeeded = deficit / _bytesPerSecond;
                // At least 1 ms because this path never spins; Task.Delay throws
                // OperationCanceledException if ct fires during the wait, while cancellation seen
                // at the loop check just returns.
                waitMs = Math.Max(1, (int)(secondsNeeded * 1000.0));
            }
            await Task.Delay(waitMs, ct);
        }
    }

    private void RefreshAllowance()
    {
        double elapsed = _stopwatch.Elapsed.TotalSeconds;
        // Recomputed from total elapsed time rather than added incrementally, so it cannot drift:
        // at 0.5 s and 1,000,000 B/s it is 501,000.
        _bytesAllowed = (long)(elapsed * _bytesPerSecond + _burstBytes);
    }

    /// <summary>Cap excess credit so idle periods don't build unlimited burst (max 1ms).</summary>
    private void CapExcessCredit()
    {
        long maxCredit = (long)_burstBytes;
        // After idle time, e.g. allowed 2,000,000 and sent 1,000,000, sent is raised to 1,999,000
        // so only 1,000 bytes of credit remain.
        if (_bytesAllowed - _bytesSent > maxCredit)
            _bytesSent = _bytesAllowed - maxCredit;
    }

    public void Dispose()
    {
        if (_highResTimer)
        {
            timeEndPeriod(1);
            _highResTimer = false;
        }
    }
}
