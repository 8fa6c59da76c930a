using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SpeedTest.Models;
using SpeedTest.Network;
using Xunit;

namespace SpeedTest.Tests;

/// <summary>TestServer and the clients over 127.0.0.1, one test at a time so rates are not shared.</summary>
[Collection("Loopback engine")]
public class EngineTests
{
    /// <summary>
    /// Per-direction throughput comes from CertificationVerdict, so bidirectional tests can require
    /// traffic each way rather than only a nonzero total.
    /// </summary>
    static double Mbps(TestResult r, TestDirection d) => CertificationVerdict.ThroughputMbps(r, d);

    [Fact]
    public async Task Tcp_download_moves_data_and_checks_its_pattern()
    {
        await using var lo = new Loopback();
        var cfg = lo.Config(TestProtocol.TCP, TestDirection.Download);
        // A known pattern gives the receiver something to check, which is why the test requires
        // checked packets and zero corrupt ones.
        cfg.DataPattern = DataPattern.Incrementing;

        var r = await Loopback.Run(cfg);

        Assert.True(r.TotalBytes > 0 && r.AverageBitsPerSecond > 0);
        Assert.True(r.TotalPacketsChecked > 0);
        Assert.Equal(0, r.CorruptPackets);
    }

    [Fact]
    public async Task Tcp_upload_moves_data_and_carries_the_servers_integrity_counts()
    {
        await using var lo = new Loopback();
        var cfg = lo.Config(TestProtocol.TCP, TestDirection.Upload);
        cfg.DataPattern = DataPattern.Incrementing;

        var r = await Loopback.Run(cfg);

        Assert.True(r.TotalBytes > 0 && r.AverageBitsPerSecond > 0);
        // Only the server sees the uploaded bytes, so any check in the result is the server's.
        Assert.True(r.TotalPacketsChecked > 0);
        Assert.Equal(0, r.CorruptPackets);
    }

    [Fact]
    public async Task Tcp_bidirectional_moves_data_both_ways()
    {
        await using var lo = new Loopback();

        var r = await Loopback.Run(lo.Config(TestProtocol.TCP, TestDirection.Bidirectional));

        Assert.True(r.TotalBytes > 0);
        Assert.True(Mbps(r, TestDirection.Upload) > 0 && Mbps(r, TestDirection.Download) > 0);
    }

    [Fact]
    public async Task Udp_download_moves_checked_datagrams()
    {
        await using var lo = new Loopback();

        var r = await Loopback.Run(lo.Config(TestProtocol.UDP, TestDirection.Download));

        Assert.True(r.TotalBytes > 0 && r.AverageBitsPerSecond > 0);
        Assert.True(r.TotalPacketsChecked > 0);
        Assert.Equal(0, r.CorruptPackets);
    }

    [Fact]
    public async Task Udp_upload_moves_data_and_ends_when_the_client_says_stop()
    {
        await using var lo = new Loopback();
        var sw = Stopwatch.StartNew();

        var r = await Loopback.Run(lo.Config(TestProtocol.UDP, TestDirection.Upload));

        Assert.True(r.TotalBytes > 0 && r.AverageBitsPerSecond > 0);
        Assert.True(r.TotalPacketsChecked > 0);
        Assert.Empty(r.Warnings);
        // 2 s of traffic plus set-up and latency probes; the server's own limit is 2 + 10 s.
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(6), $"took {sw.Elapsed.TotalSeconds:F1} s");
    }

    [Fact]
    public async Task Udp_bidirectional_total_counts_both_directions()
    {
        await using var lo = new Loopback();
        var cfg = lo.Config(TestProtocol.UDP, TestDirection.Bidirectional);
        cfg.BandwidthLimitBps = 8_000_000; // both ways, so each carries about 1 MB/s

        var r = await Loopback.Run(cfg);

        Assert.Empty(r.Warnings); // the server's stats did arrive
        // Worked example: 8,000,000 bit/s is 1,000,000 bytes/s each way, so over a 2 s Duration
        // both ways carry 4,000,000 bytes. The range then accepts 3,000,000 to 5,000,000.
        var bothWays = 2 * cfg.BandwidthLimitBps / 8 * r.Duration.TotalSeconds;
        Assert.InRange(r.TotalBytes, 0.75 * bothWays, 1.25 * bothWays);
    }

    [Fact]
    public async Task Shaped_download_stays_near_its_set_rate()
    {
        await using var lo = new Loopback();
        var cfg = lo.Config(TestProtocol.TCP, TestDirection.Download);
        cfg.BandwidthLimitBps = 20_000_000;

        var r = await Loopback.Run(cfg);

        // This is the 20 Mbit/s target with a 15% margin either side.
        Assert.InRange(r.AverageBitsPerSecond, 17_000_000, 23_000_000);
    }

    [Fact]
    public async Task Shaped_tcp_sends_continue_the_pattern_across_chunks()
    {
        // 20 Mbit/s sends 25000-byte chunks, not a whole number of 256-byte Incrementing periods.
        // The program's log handlers wait on the UI thread; when one is slow the receiver starts
        // late, its first read takes in several chunks, and the joins between them are checked.
        await using var lo = new Loopback();
        var down = lo.Config(TestProtocol.TCP, TestDirection.Download, seconds: 1);
        down.DataPattern = DataPattern.Incrementing;
        down.BandwidthLimitBps = 20_000_000;
        var client = new TcpTestClient();
        // Each client log call sleeps 100 ms, which delays the download receiver as described
        // above.
        client.OnLog += _ => Thread.Sleep(100);

        var r = await client.RunAsync(down, CancellationToken.None);

        Assert.True(r.TotalPacketsChecked > 0);
        Assert.True(r.CorruptPackets == 0, $"server sends: {r.CorruptPackets} corrupt");

        // The server logs its DSCP note after accepting the data connection, before it reads.
        var up = lo.Config(TestProtocol.TCP, TestDirection.Upload, seconds: 1);
        up.DataPattern = DataPattern.Incrementing;
        up.BandwidthLimitBps = 20_000_000;
        up.DscpValue = 46;
        // This handler stays on the server for the rest of the test, so it slows the upload leg's
        // server side.
        lo.Server.OnLog += _ => Thread.Sleep(100);

        r = await Loopback.Run(up);

        Assert.True(r.TotalPacketsChecked > 0);
        Assert.True(r.CorruptPackets == 0, $"client sends: {r.CorruptPackets} corrupt");
    }

    [Fact]
    public async Task ServerProbe_tells_a_live_server_from_a_closed_port()
    {
        await using var lo = new Loopback();

        Assert.True(await ServerProbe.IsServerRunningAsync("127.0.0.1", lo.Port));
        // A port from FreePort has no server behind it, so the probe must report false there.
        Assert.False(await ServerProbe.IsServerRunningAsync("127.0.0.1", Loopback.FreePort()));
    }

    [Fact]
    public async Task Server_clamps_a_clients_config()
    {
        await using var lo = new Loopback();
        var log = new List<string>();
        lo.Server.OnLog += m => { lock (log) log.Add(m); };
        // Both values are out of range. The expected log line shows the server cutting 50 streams
        // to 8 and raising 0 s to 1 s. The trailing space in "streams=8 " stops a value such as 80
        // from matching.
        var cfg = lo.Config(TestProtocol.TCP, TestDirection.Upload, seconds: 0);
        cfg.Streams = 50;

        await Loopback.Run(cfg);

        lock (log) Assert.Contains(log, m => m.Contains("streams=8 ") && m.Contains("duration=1s"));
    }

    [Fact]
    public async Task A_taken_port_in_the_range_is_passed_over()
    {
        await using var lo = new Loopback();
        int first;
        TcpListener heldTcp;
        UdpClient heldUdp;
        // The first port of a two-port range is held by another listener, TCP and UDP.
        while (true)
        {
            // The loop takes a free port and checks that the next port can still be bound by
            // starting and stopping a probe listener. It then holds the first port on both TCP and
            // UDP. A SocketException from any of these steps means a port was taken meanwhile, and
            // the loop tries again.
            first = Loopback.FreePort();
            try
            {
                using var probe = new TcpListener(IPAddress.Any, first + 1);
                probe.Start();
                probe.Stop();
                heldTcp = new TcpListener(IPAddress.Any, first);
                heldTcp.Start();
                heldUdp = new UdpClient(first);
                break;
            }
            catch (SocketException) { }
        }
        // With only two ports in the range and the first one held, each run can succeed only on
        // first + 1.
        lo.Server.PortRangeStart = first;
        lo.Server.PortRangeEnd = first + 1;
        var log = new List<string>();
        lo.Server.OnLog += m => { lock (log) log.Add(m); };

        try
        {
            foreach (var protocol in new[] { TestProtocol.TCP, TestProtocol.UDP })
            {
                var r = await Loopback.Run(lo.Config(protocol, TestDirection.Download, seconds: 1));
                Assert.True(r.TotalBytes > 0, $"{protocol} moved no data");
            }
        }
        finally { heldTcp.Stop(); heldUdp.Dispose(); }

        // Each protocol's run fails once on the held port, so exactly two bind failures are
        // logged.
        lock (log) Assert.Equal(2, log.Count(m => m.Contains("bind failed")));
    }

    [Fact]
    public async Task Udp_download_stops_after_its_packet_or_byte_count()
    {
        await using var lo = new Loopback();
        // Both configs run for 4 s, so two runs that ignored their counts would take about 8 s,
        // well past the 6 s limit below.
        var packets = lo.Config(TestProtocol.UDP, TestDirection.Download, seconds: 4);
        packets.TerminationMode = TerminationMode.Packets;
        packets.TerminationPackets = 500;
        var bytes = lo.Config(TestProtocol.UDP, TestDirection.Download, seconds: 4);
        bytes.TerminationMode = TerminationMode.Bytes;
        bytes.TerminationBytes = 500_000;

        var sw = Stopwatch.StartNew();
        var r = await Loopback.Run(packets);
        Assert.Equal(500, r.TotalPacketsChecked);
        r = await Loopback.Run(bytes);
        // The upper bound leaves room for the datagram that crosses the 500,000-byte mark.
        Assert.InRange(r.TotalBytes, 500_000, 510_000);

        // Two runs of 4 s each had they run their whole duration.
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(6), $"took {sw.Elapsed.TotalSeconds:F1} s");
    }

    /// <summary>2,000 datagrams stamped 10 s ahead of this clock, every other hundred 20 ms further.</summary>
    static async Task SendAheadOfTheClock(UdpClient udp, IPEndPoint? to = null)
    {
        // Layout of each 64-byte datagram: bytes 0 to 3 hold the sequence number, bytes 4 to 11
        // the send time in Unix milliseconds, and bytes 12 to 15 a CRC over bytes 0 to 11 and 16
        // onward.
        for (uint seq = 0; seq < 2000; seq++)
        {
            var b = new byte[64];
            BinaryPrimitives.WriteUInt32BigEndian(b, seq);
            // seq / 100 % 2 * 20 gives 0 for seq 0 to 99, 20 for 100 to 199 and 0 again from 200.
            // The stamps therefore sit 10,000 or 10,020 ms ahead, and those steps vary the transit
            // times enough to give nonzero jitter.
            BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(4), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 10_000 + seq / 100 % 2 * 20);
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(12), Crc32.Compute(b.AsSpan(0, 12), b.AsSpan(16)));
            await udp.SendAsync(b, to);
            // The pause falls on every 50th datagram, 40 pauses in all, so a send takes at least
            // about 0.8 s.
            if (seq % 50 == 0) await Task.Delay(20);
        }
    }

    [Fact]
    public async Task Udp_jitter_survives_a_clock_offset_between_the_hosts()
    {
        // Server side: an upload whose sender clock runs ahead, so every transit is below zero.
        await using var lo = new Loopback();
        using (var ctl = new TcpClient())
        {
            await ctl.ConnectAsync(IPAddress.Loopback, lo.Port);
            var s = ctl.GetStream();
            var lines = new StreamReader(s);
            // With 10 s of duration the server is still receiving when the test sends STOP itself
            // after all 2,000 datagrams.
            await s.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(lo.Config(TestProtocol.UDP, TestDirection.Upload, 10)) + "\nSTART\n"));
            Assert.StartsWith("ACK", await lines.ReadLineAsync());
            using var udp = new UdpClient();
            // The line after ACK carries the server's UDP data port, which the socket connects to.
            udp.Connect(IPAddress.Loopback, int.Parse((await lines.ReadLineAsync())!));
            await SendAheadOfTheClock(udp);
            await s.WriteAsync("STOP\n"u8.ToArray());
            // After STOP the server answers with its result as one JSON line.
            var server = JsonSerializer.Deserialize<TestResult>((await lines.ReadLineAsync())!)!;
            Assert.True(server.JitterMs > 0, "server jitter");
        }

        // Client side: a download from a server whose clock runs ahead.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var data = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The fake server reads the config line and answers ACK and its UDP port. It answers PINGs
        // until another line arrives, then waits for the client's first datagram to learn its
        // address. It sends the datagrams there and keeps answering PINGs until the stream closes.
        _ = Task.Run(async () =>
        {
            using var c = await listener.AcceptTcpClientAsync();
            var s = c.GetStream();
            var lines = new StreamReader(s);
            await lines.ReadLineAsync();
            await s.WriteAsync(Encoding.UTF8.GetBytes($"ACK\n{((IPEndPoint)data.Client.LocalEndPoint!).Port}\n"));
            string? line;
            while ((line = await lines.ReadLineAsync()) == "PING") await s.WriteAsync("PONG\n"u8.ToArray());
            var punch = await data.ReceiveAsync();
            await SendAheadOfTheClock(data, punch.RemoteEndPoint);
            while ((line = await lines.ReadLineAsync()) != null)
                if (line == "PING") await s.WriteAsync("PONG\n"u8.ToArray());
        });
        var cfg = lo.Config(TestProtocol.UDP, TestDirection.Download, 3);
        // This port points the client at the fake listener instead of the Loopback server.
        cfg.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var r = await Loopback.Run(cfg);
        listener.Stop();
        Assert.True(r.JitterMs > 0, "client jitter");
    }

    [Fact]
    public async Task Tcp_latency_probe_goes_on_after_a_late_pong()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        int pings = 0;
        // The first six pings are the idle measurement's; the eighth is answered after 2.5 s.
        _ = Task.Run(async () =>
        {
            var s = server.GetStream();
            var lines = new StreamReader(s);
            while (await lines.ReadLineAsync() == "PING")
            {
                // The eighth ping is the second one after probe.Start, so the stall falls inside
                // the running measurement.
                if (Interlocked.Increment(ref pings) == 8) await Task.Delay(2500);
                await s.WriteAsync("PONG\n"u8.ToArray());
            }
        });

        // No host for ICMP, so the probe falls back to the control stream as when ICMP gets no reply.
        using var probe = new LatencyProbe("", 200);
        probe.SetTcpFallback(client.GetStream());
        Assert.True(await probe.MeasureIdleLatencyAsync() > 0);
        probe.Start();
        await Task.Delay(5000);
        probe.Stop();

        // The idle measurement accounts for six pings. More than 12 in total means the probe kept
        // pinging after the 2.5 s stall instead of stopping at the late pong.
        Assert.True(Volatile.Read(ref pings) > 12, $"{pings} pings");
    }
}
