using System.Runtime;

namespace SpeedTest.Network;

/// <summary>
/// Ref-counted helper that enables SustainedLowLatency GC mode for the duration
/// of a speed test, then restores the original mode after all tests finish.
/// Uses shared ref count so only the first call switches mode, and only the last
/// call restores it.
/// </summary>
internal static class GcLatencyHelper
{
    private static readonly object _lock = new();
    private static int _refCount;
    private static GCLatencyMode _savedMode;

    public static void Enter()
    {
        lock (_lock)
        {
            // Only the first Enter records the mode to restore, so nested tests never save
            // SustainedLowLatency as the original.
            if (_refCount == 0)
                _savedMode = GCSettings.LatencyMode;
            _refCount++;
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
        }
    }

    public static void Leave()
    {
        lock (_lock)
        {
            _refCount--;
            // Clamping at zero keeps an unmatched Leave from pushing the count negative and
            // breaking the next Enter.
            if (_refCount <= 0)
            {
                _refCount = 0;
                GCSettings.LatencyMode = _savedMode;
            }
        }
    }
}
