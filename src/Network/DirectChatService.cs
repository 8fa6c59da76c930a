/*
 * Runs a chat that sends newline-delimited JSON over TCP on a fixed port. A listener accepts
 * inbound peers and ConnectAsync dials out. Both routes add the client to a lock-guarded
 * connection list and start HandleConnection on it. HandleConnection splits the incoming text into
 * lines, deserializes each one as a ChatMessage, applies a per-connection rate limit and raises
 * OnMessageReceived. SendToAll writes one serialized message to every connected client. Start must
 * run before ConnectAsync, because ConnectAsync reads the token source that Start creates.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SpeedTest.Models;

namespace SpeedTest.Network;

/// <summary>
/// Direct IP chat over TCP port 45679.
/// </summary>
public class DirectChatService : IDisposable
{
    private const int DirectPort = 45679;
    // Rate limiting window: 10 seconds (MaxMessagesPerWindow messages allowed per window).
    private static readonly TimeSpan MessageRateWindow = TimeSpan.FromSeconds(10);
    private TcpListener? _listener;
    private readonly List<TcpClient> _connections = [];
    private readonly object _connLock = new();
    private CancellationTokenSource? _cts;
    private MulticastChatService? _multicast;
    private const int MaxConnections = 50;
    private const int MaxConnectionsPerIp = 3;
    private const int MaxLineLength = 65536;
    private const int MaxMessagesPerWindow = 100;

    public event Action<ChatMessage>? OnMessageReceived;
    public event Action<string, int>? OnPeerConnected; // ip, serverPort

    public void Start(MulticastChatService multicast)
    {
        _multicast = multicast;
        _cts = new CancellationTokenSource();

        // Listen for incoming direct connections
        _listener = new TcpListener(IPAddress.Any, DirectPort);
        _listener.Start();
        _ = AcceptLoop(_cts.Token);
    }

    public async Task ConnectAsync(string remoteIp, int serverPort = 7201)
    {
        lock (_connLock)
        {
            // The duplicate check compares address strings, so remoteIp only matches an existing
            // peer when it has the same text form that IPAddress.ToString produces.
            if (_connections.Any(c => c.Connected && ((IPEndPoint?)c.Client.RemoteEndPoint)?.Address.ToString() == remoteIp))
                return;
        }

        var client = new TcpClient();
        try
        {
            // The connection always goes to DirectPort, and serverPort is only passed on to
            // OnPeerConnected.
            await client.ConnectAsync(remoteIp, DirectPort);
        }
        catch
        {
            // On failure the client is disposed before being added to the list, and the exception
            // reaches the caller.
            client.Dispose();
            throw;
        }
        lock (_connLock) _connections.Add(client);
        OnPeerConnected?.Invoke(remoteIp, serverPort);
        // HandleConnection is not awaited, so ConnectAsync completes once the socket is connected
        // rather than when the conversation ends.
        _ = HandleConnection(client, _cts!.Token);
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                // A failed accept (e.g. a peer that reset before it was taken) ends only that accept.
                try { client = await _listener!.AcceptTcpClientAsync(ct); }
                catch (SocketException) { continue; }
                // Enforce connection limits
                var ep = (IPEndPoint?)client.Client.RemoteEndPoint;
                bool reject;
                lock (_connLock)
                {
                    // A client is rejected when 50 are already tracked, or when 3 connected
                    // clients share its address. For example, a fourth connection from the same IP
                    // is disposed without being read.
                    reject = _connections.Count >= MaxConnections;
                    if (!reject && ep != null)
                        reject = _connections.Count(c => c.Connected && ((IPEndPoint?)c.Client.RemoteEndPoint)?.Address.Equals(ep.Address) == true) >= MaxConnectionsPerIp;
                }
                if (reject) { client.Dispose(); continue; }
                lock (_connLock) _connections.Add(client);
                if (ep != null)
                    OnPeerConnected?.Invoke(ep.Address.ToString(), 7201);
                _ = HandleConnection(client, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    private async Task HandleConnection(TcpClient client, CancellationToken ct)
    {
        // Holds the arrival times of accepted messages for this connection only. Messages over the
        // limit are dropped while the connection stays open.
        var msgTimes = new Queue<DateTime>();
        try
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.UTF8);
            var sb = new StringBuilder();
            var charBuf = new char[4096];
            while (!ct.IsCancellationRequested)
            {
                int read = await reader.ReadAsync(charBuf.AsMemory(), ct);
                if (read == 0) break;
                sb.Append(charBuf, 0, read);
                // Process complete lines
                string data = sb.ToString();
                int nl;
                while ((nl = data.IndexOf('\n')) >= 0)
                {
                    string line = data[..nl];
                    data = data[(nl + 1)..];
                    // An over-long complete line is skipped without being parsed.
                    if (line.Length > MaxLineLength) continue;
                    try
                    {
                        var msg = JsonSerializer.Deserialize<ChatMessage>(line);
                        if (msg != null)
                        {
                            var now = DateTime.UtcNow;
                            // Discards times older than 10 seconds. If 100 messages were accepted
                            // in the last 10 seconds, the 101st is ignored.
                            while (msgTimes.Count > 0 && now - msgTimes.Peek() > MessageRateWindow)
                                msgTimes.Dequeue();
                            if (msgTimes.Count >= MaxMessagesPerWindow) continue;
                            msgTimes.Enqueue(now);
                            OnMessageReceived?.Invoke(msg);
                        }
                    }
                    catch (JsonException) { }
                }
                // Only the text after the last newline is kept for the next read.
                sb.Clear();
                sb.Append(data);
                // An unterminated tail longer than 65536 characters ends the connection.
                if (sb.Length > MaxLineLength) break; // Line too long - kill connection
            }
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            // Runs on every exit path, so a closed or failed connection always leaves the shared
            // list.
            lock (_connLock) _connections.Remove(client);
            client.Dispose();
        }
    }

    public void SendToAll(ChatMessage msg)
    {
        string json = JsonSerializer.Serialize(msg) + "\n";
        byte[] data = Encoding.UTF8.GetBytes(json);
        List<TcpClient> snapshot;
        lock (_connLock)
        {
            // Writing happens outside the lock on a copy of the list. A failing client is skipped
            // without affecting the others.
            snapshot = _connections.ToList();
        }
        foreach (var client in snapshot)
        {
            try
            {
                // The write is synchronous, so a slow peer blocks the caller.
                if (client.Connected)
                    client.GetStream().Write(data);
            }
            catch { }
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _listener?.Stop();
        List<TcpClient> snapshot;
        lock (_connLock)
        {
            snapshot = _connections.ToList();
            _connections.Clear();
        }
        foreach (var c in snapshot)
            c.Dispose();
        GC.SuppressFinalize(this);
    }
}
