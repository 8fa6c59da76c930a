using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace SpeedTest.Network;

public static class TcpInfoHelper
{
    // SIO_TCP_INFO IOControl code
    // Equivalent to _WSAIORW(IOC_VENDOR, 39) = 0xD8000027
    private const int SIO_TCP_INFO = unchecked((int)0xD8000027);

    // TCP_INFO_v0 structure
    public struct TcpInfoV0
    {
        /// <summary>
        /// The field order and types must match the native layout, because the output buffer is
        /// read directly as this struct.
        /// </summary>
        public uint State;          // TCP state (1=ESTABLISHED, etc.)
        public uint Mss;            // Negotiated Maximum Segment Size
        public ulong ConnectionTimeMs;  // Connection age in milliseconds
        public byte TimestampsEnabled;  // RFC 1323 timestamps (boolean)
        public uint RttUs;           // RTT estimate in microseconds
        public uint MinRttUs;        // Min RTT observed in microseconds
        public uint BytesInFlight;   // In-flight bytes
        public uint Cwnd;            // Congestion window size in bytes
        public uint SndWnd;          // Send window size in bytes
        public uint RcvWnd;          // Receive window size in bytes
        public uint RcvBuf;          // Receive buffer size
        public ulong BytesOut;       // Total bytes sent on this connection (uint64)
        public ulong BytesIn;        // Total bytes received on this connection (uint64)

        public uint BytesReordered;   // Bytes detected as reordered (out-of-order delivery)
        public uint BytesRetrans;     // Bytes retransmitted (data retransmission)
        public uint FastRetrans;      // Fast retransmissions (triggered by DUP ACKs, not timeout)
        public uint DupAcksIn;        // DUP ACKs received (indicates packet loss or reordering)
        public uint TimeoutEpisodes;  // Retransmit timeout events (serious — segment lost entirely)
        public byte SynRetrans;       // SYN retransmissions (connection setup failures)
    }

    public static TcpInfo? GetTcpInfo(Socket socket)
    {
        try
        {
            // The input buffer holds the requested structure version, here 0.
            byte[] inBuffer = new byte[4];
            BitConverter.GetBytes(0u).CopyTo(inBuffer, 0);

            int size = Marshal.SizeOf<TcpInfoV0>();
            byte[] outBuffer = new byte[size];

            socket.IOControl(SIO_TCP_INFO, inBuffer, outBuffer);

            var structured = System.Runtime.InteropServices.MemoryMarshal.Read<TcpInfoV0>(outBuffer);

            // Counts fast retransmits and timeout episodes together as retransmits; RTT is
            // converted from microseconds to milliseconds, so 1500 us becomes 1.5 ms.
            return new TcpInfo
            {
                TotalRetransmits = structured.FastRetrans + structured.TimeoutEpisodes,
                BytesRetransmitted = structured.BytesRetrans,
                RttMs = structured.RttUs / 1000.0,
                Mss = (int)structured.Mss,
                ConnectionTimeMs = structured.ConnectionTimeMs
            };
        }
        catch
        {
            // Returns null wherever the IOCTL is not supported or fails.
            return null;
        }
    }

    public class TcpInfo
    {
        public long TotalRetransmits { get; set; }
        public long BytesRetransmitted { get; set; }
        public double RttMs { get; set; }
        public int Mss { get; set; }
        public ulong ConnectionTimeMs { get; set; }
    }
}
