/*
 * Declares the qWAVE entry points as P/Invoke calls. A handle is created with a requested version,
 * sockets are added to flows on that handle, flows are set, and sockets are later removed. Each
 * call reports failure by returning false, and SetLastError keeps the Win32 error for
 * Marshal.GetLastWin32Error.
 */
using System.Runtime.InteropServices;

namespace SpeedTest.Network;

/// <summary>
/// qWAVE (qwave.dll) declarations used by QosHandle and QosFlow.
/// </summary>
internal static class QWaveNative
{
    [StructLayout(LayoutKind.Sequential)]
    public struct QOS_VERSION
    {
        public ushort MajorVersion;
        public ushort MinorVersion;
    }

    [DllImport("qwave.dll", SetLastError = true)]
    public static extern bool QOSCreateHandle(ref QOS_VERSION version, out nint qosHandle);

    [DllImport("qwave.dll", SetLastError = true)]
    public static extern bool QOSAddSocketToFlow(nint qosHandle, nint socket, nint destAddr, int trafficType, uint flags, ref uint flowId);

    [DllImport("qwave.dll", SetLastError = true)]
    public static extern bool QOSSetFlow(nint qosHandle, uint flowId, int operation, uint size, ref uint buffer, uint flags, nint overlapped);

    [DllImport("qwave.dll", SetLastError = true)]
    public static extern bool QOSRemoveSocketFromFlow(nint qosHandle, nint socket, uint flowId, uint flags);
}
