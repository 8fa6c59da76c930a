/*
 * Marks a socket's outgoing traffic with a DSCP value on Windows using two mechanisms: a
 * NetQosPolicy created through PowerShell when the process is elevated and a port is known, and
 * otherwise a qWAVE flow attached to the socket. DscpHelper.ApplyDscp is the entry point: it
 * consults AdminHelper, tries NetQosPolicyHelper, falls back to QosFlow, and also sets the
 * socket's Type of Service option. The admin check and the qWAVE handle are each computed once and
 * shared process-wide. A returned QosFlow keeps the socket in its flow until disposed, and
 * NetQosPolicyHelper.Remove or CleanupStale deletes the policies created here.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SpeedTest.Network;

internal static class AdminHelper
{
    /// <summary>
    /// Evaluated once per process on first use. Any failure to read the current identity is treated
    /// as not elevated.
    /// </summary>
    private static readonly Lazy<bool> _isAdmin = new(() =>
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    });

    public static bool IsAdmin => _isAdmin.Value;
}

internal static class NetQosPolicyHelper
{
    /// <summary>
    /// Every policy name starts with this prefix, which CleanupStale matches with a wildcard.
    /// </summary>
    private const string PolicyPrefix = "SpeedTest-DSCP-";

    /// <summary>
    /// Client policies are named by port alone, e.g. SpeedTest-DSCP-5201, and server policies add
    /// -src, so both can exist at once for the same port on one machine.
    /// </summary>
    private static string PolicyName(int port, bool isServer = false)
    {
        if (!isServer)
            return $"{PolicyPrefix}{port}";

        // Source-based policy name to distinguish from client-side policy on same port (loopback)
        return $"{PolicyPrefix}{port}-src";
    }

    /// <summary>
    /// Returns ok with a short reason. Every failure, including a thrown exception, is reported
    /// through the tuple rather than thrown.
    /// </summary>
    public static (bool ok, string reason) TryApply(int port, int dscpValue, bool isServer = false)
    {
        if (!AdminHelper.IsAdmin)
            return (false, "not admin");

        try
        {
            // Deletes any policy of the same name first, so applying a port again replaces the
            // earlier policy instead of meeting an existing name.
            RemoveInternal(port, isServer);

            // A server matches on its own listening port as the source port, and a client matches
            // on the server's port as the destination port.
            string condition = isServer
                ? $"-IPSrcPortStart {port} -IPSrcPortEnd {port}"
                : $"-IPDstPortStart {port} -IPDstPortEnd {port}";

            // The policy lives only in ActiveStore and applies to TCP and UDP and to every network
            // profile. -ErrorAction Stop makes a failure end PowerShell with a nonzero exit code.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -Command \"New-NetQosPolicy -Name '{PolicyName(port, isServer)}' {condition} -IPProtocolMatchCondition Both -DSCPAction {dscpValue} -PolicyStore ActiveStore -NetworkProfile All -ErrorAction Stop\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(psi);
            if (process == null)
                return (false, "failed to start PowerShell");

            // Waits at most 5 seconds. A hung PowerShell is killed and reported as a timeout.
            if (!process.WaitForExit(5000))
            {
                try { process.Kill(); } catch { }
                return (false, "PowerShell timed out");
            }
            if (process.ExitCode == 0)
                return (true, "applied via NetQosPolicy");

            // Standard error is read only after exit and cut to 120 characters plus an ellipsis
            // for the message.
            var stderr = process.StandardError.ReadToEnd().Trim();
            if (stderr.Length > 120) stderr = stderr[..120] + "...";
            return (false, "New-NetQosPolicy failed: " + stderr);
        }
        catch (Exception ex)
        {
            return (false, "NetQosPolicy error: " + ex.Message);
        }
    }

    /// <summary>
    /// Removes both the client and the server policy for the port. Does nothing when the process is
    /// not elevated.
    /// </summary>
    public static void Remove(int port)
    {
        if (!AdminHelper.IsAdmin)
            return;
        RemoveInternal(port, false);
        RemoveInternal(port, true);
    }

    /// <summary>
    /// Best effort: a missing policy, a failed start or any exception is ignored, and it waits at
    /// most 3 seconds.
    /// </summary>
    private static void RemoveInternal(int port, bool isServer = false)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -Command \"Remove-NetQosPolicy -Name '{PolicyName(port, isServer)}' -PolicyStore ActiveStore -Confirm:$false -ErrorAction SilentlyContinue\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(psi);
            process?.WaitForExit(3000);
        }
        catch { }
    }

    /// <summary>
    /// Deletes every ActiveStore policy whose name starts with the prefix, regardless of port,
    /// including ones left by a process that ended without calling Remove.
    /// </summary>
    public static void CleanupStale()
    {
        if (!AdminHelper.IsAdmin)
            return;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -Command \"Get-NetQosPolicy -PolicyStore ActiveStore -ErrorAction SilentlyContinue | Where-Object {{ $_.Name -like '{PolicyPrefix}*' }} | Remove-NetQosPolicy -Confirm:$false -ErrorAction SilentlyContinue\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(psi);
            process?.WaitForExit(5000);
        }
        catch { }
    }
}

internal static class Win32ErrorHelper
{
    /// <summary>
    /// Turns a few Win32 error codes into short text that keeps the number, e.g. 5 gives "access
    /// denied (5)"; any other code gives "error N".
    /// </summary>
    public static string Describe(int code) => code switch
    {
        5 => $"access denied ({code})",
        50 => $"not supported ({code})",
        67 => $"network name not found ({code})",
        87 => $"invalid parameter ({code})",
        1062 => $"service not started ({code})",
        1168 => $"element not found ({code})",
        1222 => $"no network ({code})",
        _ => $"error {code}"
    };
}

internal static class QosHandle
{
    /// <summary>
    /// The qWAVE handle is created lazily once for the whole process. On failure the zero handle
    /// and the reason are cached, and creation is not retried.
    /// </summary>
    private static readonly Lazy<(nint Handle, string? Failure)> _result = new(CreateHandle);

    public static bool IsAvailable => _result.Value.Handle != nint.Zero;
    public static nint Handle => _result.Value.Handle;
    public static string? FailureReason => _result.Value.Failure;

    /// <summary>
    /// Requests qWAVE version 1.0. A missing qwave.dll or missing export is returned as a reason
    /// instead of an exception.
    /// </summary>
    private static (nint, string?) CreateHandle()
    {
        try
        {
            var version = new QWaveNative.QOS_VERSION { MajorVersion = 1, MinorVersion = 0 };
            if (QWaveNative.QOSCreateHandle(ref version, out var handle))
                return (handle, null);
            var error = Marshal.GetLastWin32Error();
            return (nint.Zero, $"QOSCreateHandle failed: {Win32ErrorHelper.Describe(error)}");
        }
        catch (DllNotFoundException)
        {
            return (nint.Zero, "qwave.dll not found");
        }
        catch (EntryPointNotFoundException)
        {
            return (nint.Zero, "qwave.dll entry point not found");
        }
    }
}

/// <summary>
/// Owns one socket's membership in a qWAVE flow; disposing removes the socket from that flow. The
/// shared qWAVE handle itself is not closed here.
/// </summary>
internal sealed class QosFlow : IDisposable
{
    private readonly nint _qosHandle;
    private readonly nint _socketHandle;
    private uint _flowId;
    private bool _disposed;

    private QosFlow(nint qosHandle, nint socketHandle, uint flowId)
    {
        _qosHandle = qosHandle;
        _socketHandle = socketHandle;
        _flowId = flowId;
    }

    /// <summary>
    /// Buckets a DSCP value into one of six traffic types by range, e.g. 26 falls in 22..37 and
    /// gives 3. Values outside 0..47, including negatives, give 5.
    /// </summary>
    internal static int MapDscpToTrafficType(int dscpValue)
    {
        return dscpValue switch
        {
            >= 0 and <= 4 => 0,
            >= 5 and <= 21 => 1,
            >= 22 and <= 37 => 3,
            >= 38 and <= 43 => 2,
            >= 44 and <= 47 => 4,
            _ => 5
        };
    }

    /// <summary>
    /// Gives the DSCP that each traffic type is taken to produce on its own. This is used to judge
    /// whether a type alone matches the request; unknown types give 0.
    /// </summary>
    internal static int TrafficTypeToDscp(int trafficType)
    {
        return trafficType switch
        {
            0 => 0,
            1 => 8,
            2 => 40,
            3 => 34,
            4 => 46,
            5 => 48,
            _ => 0
        };
    }

    /// <summary>
    /// Tries these steps in order: a default flow plus an explicit DSCP set; the default flow alone
    /// if its type already yields the request; a non-adaptive flow plus an explicit set; that
    /// non-adaptive flow kept as an approximation; the default flow restored. If the first default
    /// add fails, it goes straight to a non-adaptive attempt. A null flow is returned only when no
    /// flow could be added.
    /// </summary>
    public static (QosFlow? Flow, string Message) TryCreate(Socket socket, int dscpValue, EndPoint? destAddr = null)
    {
        if (!QosHandle.IsAvailable)
            return (null, QosHandle.FailureReason ?? "qWAVE service not available");

        var qosHandle = QosHandle.Handle;
        int trafficType = MapDscpToTrafficType(dscpValue);
        // Request 26 gives type 3 and actualDscp 34, so without an explicit set the result is only
        // approximate. Request 46 gives type 4 and 46, an exact match.
        int actualDscp = TrafficTypeToDscp(trafficType);
        nint addrPtr = nint.Zero;
        byte[]? addrBytes = null;

        try
        {
            // Serialize destination address for recordless flow
            if (destAddr is IPEndPoint ipDest)
            {
                var sockAddr = ipDest.Serialize();
                int size = sockAddr.Size;
                addrBytes = new byte[size];
                for (int i = 0; i < size; i++)
                    addrBytes[i] = sockAddr[i];
                addrPtr = Marshal.AllocHGlobal(size);
                Marshal.Copy(addrBytes, 0, addrPtr, size);
            }

            uint socketFlowId = 0;

            bool success = QWaveNative.QOSAddSocketToFlow(
                qosHandle,
                socket.Handle,
                addrPtr,
                trafficType,
                0, // default flow flags
                ref socketFlowId);

            if (success)
            {
                uint dscpInt = (uint)dscpValue;
                // Option 2, with a 4-byte value, carries the requested DSCP rather than the
                // traffic type's default.
                bool setOk = QWaveNative.QOSSetFlow(
                    qosHandle,
                    socketFlowId,
                    2,
                    4,
                    ref dscpInt,
                    0,
                    nint.Zero);

                if (setOk)
                    return (new QosFlow(qosHandle, socket.Handle, socketFlowId), "applied exactly via qWAVE");

                // The traffic type alone already yields the requested DSCP value
                if (actualDscp == dscpValue)
                {
                    return (new QosFlow(qosHandle, socket.Handle, socketFlowId), $"applied via qWAVE traffic type");
                }

                // The explicit set failed and the type alone does not match, so the socket leaves
                // this flow before retrying with flags 2.
                QWaveNative.QOSRemoveSocketFromFlow(qosHandle, socket.Handle, socketFlowId, 0);

                // Recreate as non-adaptive flow which can support QOSSetFlow
                socketFlowId = 0;
                if (QWaveNative.QOSAddSocketToFlow(
                    qosHandle, socket.Handle, addrPtr,
                    trafficType, 2, ref socketFlowId))
                {
                    uint dscpVal = (uint)dscpValue;
                    if (QWaveNative.QOSSetFlow(
                        qosHandle, socketFlowId, 2,
                        4, ref dscpVal,
                        0, nint.Zero))
                    {
                        return (new QosFlow(qosHandle, socket.Handle, socketFlowId), "applied exactly via qWAVE (non-adaptive)");
                    }

                    string approxName = DscpHelper.DscpName(actualDscp);
                    return (new QosFlow(qosHandle, socket.Handle, socketFlowId), $"→ {approxName} ({actualDscp}) approximate via qWAVE");
                }

                // Read immediately after the failed add, before later native calls can replace the
                // error code.
                int innerError = Marshal.GetLastWin32Error();

                // Restore the default flow so the traffic type still applies
                socketFlowId = 0;
                // Re-adds the default flow so the socket keeps at least its traffic-type marking.
                // Only if this also fails is a null flow returned, carrying the non-adaptive
                // error.
                if (QWaveNative.QOSAddSocketToFlow(
                    qosHandle, socket.Handle, addrPtr,
                    trafficType, 0, ref socketFlowId))
                {
                    string fallbackName = DscpHelper.DscpName(actualDscp);
                    return (new QosFlow(qosHandle, socket.Handle, socketFlowId), $"→ {fallbackName} ({actualDscp}) approximate via qWAVE");
                }

                return (null, $"QOSAddSocketToFlow failed: {Win32ErrorHelper.Describe(innerError)}");
            }

            // Retry with QOS_NON_ADAPTIVE_FLOW explicitly
            socketFlowId = 0;
            success = QWaveNative.QOSAddSocketToFlow(
                qosHandle,
                socket.Handle,
                addrPtr,
                trafficType,
                2, // QOS_NON_ADAPTIVE_FLOW
                ref socketFlowId);

            // When both kinds of add fail, the error from this second add is the one reported.
            if (!success)
            {
                int error = Marshal.GetLastWin32Error();
                return (null, $"QOSAddSocketToFlow failed: {Win32ErrorHelper.Describe(error)}");
            }

            uint nonAdaptiveDscp = (uint)dscpValue;
            if (QWaveNative.QOSSetFlow(
                qosHandle, socketFlowId, 2,
                4, ref nonAdaptiveDscp,
                0, nint.Zero))
            {
                return (new QosFlow(qosHandle, socket.Handle, socketFlowId), "applied exactly via qWAVE (non-adaptive)");
            }

            // The flow is kept even though the explicit set failed, and the message names the DSCP
            // that the traffic type gives.
            string dscpName = DscpHelper.DscpName(actualDscp);
            return (new QosFlow(qosHandle, socket.Handle, socketFlowId), $"→ {dscpName} ({actualDscp}) approximate via qWAVE");
        }
        finally
        {
            if (addrPtr != nint.Zero)
                Marshal.FreeHGlobal(addrPtr);
        }
    }

    /// <summary>
    /// Only the first call removes the socket from the flow, and errors from that call are
    /// swallowed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { QWaveNative.QOSRemoveSocketFromFlow(_qosHandle, _socketHandle, _flowId, 0); }
        catch { }
    }
}

internal static class DscpHelper
{
    /// <summary>
    /// Names the standard DSCP code points, e.g. 46 is EF and 10 is AF11; any other value is shown
    /// as "DSCP N".
    /// </summary>
    public static string DscpName(int dscpValue) => dscpValue switch
    {
        0 => "Default",
        8 => "CS1",
        10 => "AF11",
        12 => "AF12",
        14 => "AF13",
        16 => "CS2",
        18 => "AF21",
        20 => "AF22",
        22 => "AF23",
        24 => "CS3",
        26 => "AF31",
        28 => "AF32",
        30 => "AF33",
        32 => "CS4",
        34 => "AF41",
        36 => "AF42",
        38 => "AF43",
        40 => "CS5",
        46 => "EF",
        48 => "CS6",
        56 => "CS7",
        _ => $"DSCP {dscpValue}"
    };

    /// <summary>
    /// Returns a QosFlow only when qWAVE was used, and the caller must then dispose it. The message
    /// describes what was applied or why it was not.
    /// </summary>
    public static (QosFlow? Flow, string Message) ApplyDscp(Socket socket, int dscpValue,
        EndPoint? destAddr = null, int port = 0, bool isServer = false)
    {
        // Zero or negative means no marking: nothing is changed, and both parts of the result are
        // empty.
        if (dscpValue <= 0) return (null, string.Empty);

        // DSCP sits in the upper six bits of the ToS byte, so 46 gives 184, shown as 0xB8.
        int tos = dscpValue << 2;
        string name = DscpName(dscpValue);
        string msg = $"DSCP {name} ({dscpValue}) [ToS 0x{tos:X2}]";

        // Try NetQosPolicy if elevated and port is known
        bool netqosApplied = false;
        // NetQosPolicy is tried only with a known port and elevation, and its own reason text is
        // discarded.
        if (port > 0 && AdminHelper.IsAdmin)
        {
            var (applied, _) = NetQosPolicyHelper.TryApply(port, dscpValue, isServer);
            netqosApplied = applied;
        }

        if (netqosApplied)
        {
            // The ToS option is set on every path past the early return. Its failure is ignored,
            // so the result message does not depend on it.
            try { socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, tos); }
            catch { }
            return (null, msg + " applied via NetQosPolicy");
        }

        var (flow, qosMsg) = QosFlow.TryCreate(socket, dscpValue, destAddr);

        try { socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, tos); }
        catch { }

        if (flow != null)
        {
            // The admin hint is added only when qWAVE approximated the value and the process is
            // not elevated.
            string suffix = qosMsg.Contains("approximate") && !AdminHelper.IsAdmin ? " (run as admin for exact)" : "";
            return (flow, msg + " " + qosMsg + suffix);
        }
        // Elevated callers get the qWAVE failure reason, and others get a shorter message
        // suggesting elevation.
        if (AdminHelper.IsAdmin)
            return (null, msg + " not applied (" + qosMsg + ")");
        return (null, $"DSCP {DscpName(dscpValue)} ({dscpValue}) not applied (run as admin for exact)");
    }
}
