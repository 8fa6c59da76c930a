/*
 * Checks whether a speed-test server is listening at a host and port by performing a short
 * handshake. It connects over TCP and sends a one-second TCP upload configuration as one JSON
 * line. A reply starting with ACK counts as a running server, and any failure, timeout or other
 * reply yields false.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SpeedTest.Models;

namespace SpeedTest.Network;

public static class ServerProbe
{
    public static async Task<bool> IsServerRunningAsync(string host, int port, int timeoutMs = 2000)
    {
        try
        {
            using var client = new TcpClient();
            // One token covers connect, write and flush. It cancels timeoutMs after creation, so a
            // slow connect leaves less time for the later steps.
            using var cts = new CancellationTokenSource(timeoutMs);
            await client.ConnectAsync(host, port, cts.Token);
            var stream = client.GetStream();

            var minimalConfig = new TestConfig
            {
                Host = host, Port = port,
                Protocol = TestProtocol.TCP,
                Direction = TestDirection.Upload,
                Duration = TimeSpan.FromSeconds(1),
                DataPattern = DataPattern.Zeros,
                Streams = 1
            };
            string json = JsonSerializer.Serialize(minimalConfig);
            byte[] data = Encoding.UTF8.GetBytes(json + "\n");
            await stream.WriteAsync(data, cts.Token);
            await stream.FlushAsync(cts.Token);

            byte[] buffer = new byte[64];
            // The read gets no token and is raced against a delay instead. If the token fires
            // first, the cancelled delay also ends the race and the probe returns false.
            var readTask = stream.ReadAsync(buffer, 0, buffer.Length);
            var completed = await Task.WhenAny(readTask, Task.Delay(timeoutMs, cts.Token));
            if (completed == readTask)
            {
                int n = await readTask;
                // Zero bytes means the server closed the connection without replying.
                if (n > 0)
                {
                    string response = Encoding.UTF8.GetString(buffer, 0, n).Trim();
                    return response.StartsWith("ACK");
                }
            }
            return false;
        }
        catch { return false; }
    }
}
