/*
 * Runs a serverless LAN chat over UDP multicast: one receive socket joins a fixed group on every
 * interface, and one send socket per interface index carries outgoing copies. Messages are
 * ChatMessage objects sent as UTF-8 JSON with no header. Each received datagram passes a size cap,
 * parsing, an own-echo filter, a per-source rate limit and a dedup check. It then updates the peer
 * table and raises events, and group-addressed datagrams are forwarded unchanged to the other
 * interfaces and to manually added unicast peers. Start must run before any traffic flows, timers
 * drive heartbeats and cleanup, and Dispose sends Leave before closing sockets.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SpeedTest.Models;

namespace SpeedTest.Network;


public class MulticastChatService : IDisposable
{
    private const string MulticastGroup = "239.255.69.67";
    private const int MulticastPort = 45678;
    /// <summary>
    /// Heartbeats every 5 s against a 30 s stale timeout, so a peer is dropped only after about six
    /// missed heartbeats.
    /// </summary>
    private const int HeartbeatIntervalMs = 5000;
    private const int StalePeerTimeoutMs = 30000;
    /// <summary>
    /// Seen ids older than 60 s are pruned, so a copy arriving later than that is treated as new.
    /// </summary>
    private const int DedupTtlSeconds = 60;

    /// <summary>
    /// Bound to Any on the fixed port with packet information enabled, so each datagram reports its
    /// destination address and ingress interface.
    /// </summary>
    private Socket? _recvSocket; // recv only - no send after init
    private readonly IPAddress _multicastGroupAddr = IPAddress.Parse(MulticastGroup);
    /// <summary>
    /// Keyed by OS interface index so relaying can skip the interface a datagram arrived on; filled
    /// only in Start.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, Socket> _sendSockets = new(); // per-interface send sockets
    private readonly List<InterfaceInfo> _interfaces = new();
    /// <summary>
    /// Incoming messages whose body PeerIp is in this set are discarded as our own echoes.
    /// </summary>
    private readonly HashSet<string> _localIps = new();
    /// <summary>
    /// Stamped into every outgoing message as PeerIp and used as the prefix of message ids.
    /// </summary>
    private readonly string _localIp;
    /// <summary>
    /// Keyed by the PeerIp field in the message body, not by the datagram's source address.
    /// </summary>
    private readonly Dictionary<string, ChatPeer> _peers = new();
    private readonly object _peersLock = new();
    /// <summary>
    /// Holds both ids we sent and ids we received; guarded by _dedupLock.
    /// </summary>
    private readonly Dictionary<string, DateTime> _seenMessages = new(); // dedup: messageId → timestamp
    private readonly object _dedupLock = new();
    private System.Threading.Timer? _heartbeatTimer;
    private System.Threading.Timer? _cleanupTimer;
    private System.Threading.Timer? _dedupCleanupTimer;
    private CancellationTokenSource? _cts;
    private readonly List<IPEndPoint> _unicastPeers = new();
    private readonly object _unicastLock = new();
    private const int MaxUnicastPeers = 100;
    /// <summary>
    /// Counts relay events in which at least one copy went out, not individual copies.
    /// </summary>
    private long _relayedCount;
    private long _dedupDropCount;
    private const int RateLimitPerWindow = 100; // max messages per source per 10s
    private const int MaxMessageBytes = 4096;   // reject oversized datagrams
    private const int MaxTrackedSources = 1024; // cap the rate-limiter dict
    private const int MaxPeers = 512;           // cap the peers dict
    private const int MaxSeenMessages = 8192;   // hard cap for dedup dict
    /// <summary>
    /// Timestamps of accepted datagrams per source address within the last window; guarded by
    /// _peersLock rather than a lock of its own.
    /// </summary>
    private readonly Dictionary<string, Queue<DateTime>> _sourceRateTimes = new();
    private bool _isServer;
    private int _serverPort = 7201;
    private static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(10);

    public string DisplayName { get; set; } = "";
    public string Color { get; set; } = "#000000";
    public string Emoji { get; set; } = "";
    public event Action<ChatMessage>? OnMessageReceived;
    public event Action<ChatPeer>? OnPeerJoined;
    public event Action<ChatPeer>? OnPeerLeft;
    public event Action<string, int>? OnRelayed;

    /// <summary>
    /// Interfaces and local addresses are captured once here; interfaces that appear later are
    /// neither joined nor recognized as local.
    /// </summary>
    public MulticastChatService()
    {
        _localIp = NetworkHelper.GetLocalIpAddress();
        _interfaces.AddRange(NetworkHelper.GetAllInterfaceInfos());
        foreach (var iface in _interfaces)
            _localIps.Add(iface.IpAddress);
        foreach (var ip in NetworkHelper.GetAllLocalIpAddresses())
            _localIps.Add(ip);
    }

    public void SetServerMode(bool isServer, int port = 7201)
    {
        // Returns early when neither role nor port changes; otherwise, once Start has created the
        // receive socket, a heartbeat goes out at once so peers see the new role without waiting
        // up to 5 s.
        if (_isServer == isServer && _serverPort == port) return;
        _isServer = isServer;
        _serverPort = port;
        // Trigger immediate heartbeat to announce change
        if (_recvSocket != null)
            SendMessage("", ChatMessageType.Heartbeat);
    }

    /// <summary>
    /// Creates all sockets and timers, so sends issued before it find an empty socket map and go
    /// nowhere. The receive loop is started without awaiting, so Start returns right after the Join
    /// is sent.
    /// </summary>
    public void Start()
    {
        _cts = new CancellationTokenSource();

        // === Recv socket: single socket, INADDR_ANY, join per interface ===
        _recvSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // ReuseAddress lets other sockets on the host bind the same port and also receive the
        // group traffic.
        _recvSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // Enable PKTINFO to get the ingress interface on receive
        _recvSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
        // Binding to Any on the fixed port receives both group datagrams and unicast datagrams
        // sent directly to this host on that port.
        _recvSocket.Bind(new IPEndPoint(IPAddress.Any, MulticastPort));

        // Join multicast group on each interface (using interface IP)
        var mcAddr = IPAddress.Parse(MulticastGroup);
        foreach (var iface in _interfaces)
        {
            IPAddress ifaceAddr = IPAddress.Parse(iface.IpAddress);
            // Membership is added per interface address; a failure on one interface is ignored so
            // the others still join.
            try { _recvSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                    new MulticastOption(mcAddr, ifaceAddr)); }
            catch { }

            // Send socket per interface: bound to interface, with multicast send options
            if (_sendSockets.ContainsKey(iface.InterfaceIndex)) continue; // skip duplicates
            Socket? sendSock = null;
            // Only interfaces whose socket setup succeeds get an entry; a failed socket is
            // disposed and that interface sends nothing.
            try
            {
                sendSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                sendSock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // MulticastInterface takes the interface's IPv4 address bytes, pinning outgoing
                // group datagrams to this interface instead of the default route.
                sendSock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
                    ifaceAddr.GetAddressBytes());
                // A TTL of 4 lets multicast datagrams pass at most three routers.
                sendSock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);
                _sendSockets[iface.InterfaceIndex] = sendSock;
            }
            catch { sendSock?.Dispose(); }
        }

        // Start heartbeat
        _heartbeatTimer = new System.Threading.Timer(_ => SendMessage("", ChatMessageType.Heartbeat), null, 0, HeartbeatIntervalMs);
        // The heartbeat timer fires immediately and then every 5 s; the stale check first runs
        // after 30 s and then every 10 s; dedup pruning runs every 15 s.
        _cleanupTimer = new System.Threading.Timer(_ => CleanupStalePeers(), null, StalePeerTimeoutMs, 10000);
        _dedupCleanupTimer = new System.Threading.Timer(_ => CleanupSeenMessages(), null, 15000, 15000);

        // Sent after the send sockets exist so the Join reaches every interface.
        SendMessage("", ChatMessageType.Join);
        ReceiveLoop(_cts.Token);
    }

    public void SendText(string text) => SendMessage(text, ChatMessageType.Text);

    /// <summary>
    /// Each call makes a fresh id and records it as seen before sending, so a copy relayed back to
    /// us is dropped by dedup. One copy goes out per send socket, meaning one per interface, plus
    /// one per unicast peer; per-socket failures are swallowed.
    /// </summary>
    public void SendMessage(string text, ChatMessageType type)
    {
        var messageId = GenerateMessageId();
        var msg = new ChatMessage(_localIp, text, DateTime.UtcNow, type, _isServer, _serverPort, DisplayName, Color, Emoji, messageId);
        AddToSeen(messageId);
        var bytes = SerializeMessage(msg);

        // These are plain UDP multicast messages — NO framing, NO relay header.
        var groupEp = new IPEndPoint(IPAddress.Parse(MulticastGroup), MulticastPort);
        foreach (var (_, sock) in _sendSockets)
        {
            try { sock.SendTo(bytes, groupEp); } catch { }
        }

        // Also send to unicast peers
        SendToUnicastPeers(bytes);
    }

    /// <summary>
    /// Forwards the received bytes unchanged, so the message keeps its id and original PeerIp and
    /// downstream nodes deduplicate on the same key. Example: with send sockets on indexes 3, 7 and
    /// 12 and ingress 7, copies go out on 3 and 12, plus one per unicast peer.
    /// </summary>
    private void RelayMessage(byte[] bytes, int ingressInterfaceIndex)
    {
        var groupEp = new IPEndPoint(IPAddress.Parse(MulticastGroup), MulticastPort);
        int relayed = 0;
        // Unknown indexes are shown as "idx:N", e.g. "idx:0" when the ingress interface could not
        // be mapped.
        string ingressName = _interfaces.FirstOrDefault(i => i.InterfaceIndex == ingressInterfaceIndex)?.Name
                      ?? $"idx:{ingressInterfaceIndex}";
        // Relay as plain UDP multicast to all OTHER interfaces — NO framing header.
        foreach (var (ifaceIdx, sock) in _sendSockets)
        {
            // Skipping the ingress interface keeps the datagram from being sent back onto the
            // segment it came from.
            if (ifaceIdx == ingressInterfaceIndex) continue;
            try { sock.SendTo(bytes, groupEp); relayed++; } catch { }
        }
        // Also relay to unicast peers
        lock (_unicastLock)
        {
            foreach (var ep in _unicastPeers)
            {
                // Pick first available interface to reach this unicast peer
                foreach (var (_, sock) in _sendSockets)
                {
                    try
                    {
                        // Sockets are tried in map order and the loop stops at the first send that
                        // doesn't throw, so each unicast peer gets one copy.
                        sock.SendTo(bytes, ep);
                        relayed++;
                        break;
                    }
                    catch { }
                }
            }
        }
        // The stat counter grows by one per relay event, while OnRelayed receives the number of
        // copies sent.
        if (relayed > 0)
        {
            System.Threading.Interlocked.Increment(ref _relayedCount);
            OnRelayed?.Invoke(ingressName, relayed);
        }
    }

    /// <summary>
    /// Handles one datagram per iteration; each filter continues to the next datagram, so a
    /// rejected message is neither surfaced to listeners nor relayed.
    /// </summary>
    private async Task ReceiveLoop(CancellationToken ct)
    {
        // A 65535-byte buffer holds any IPv4 UDP payload, so oversized datagrams are read whole
        // and then discarded by the size check.
        var buffer = new byte[65535];
        var remoteEp = new IPEndPoint(IPAddress.Any, 0);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // PacketInformation, enabled in Start, supplies the destination address and the
                // ingress interface index.
                var result = await _recvSocket!.ReceiveMessageFromAsync(buffer, SocketFlags.None, remoteEp, ct);
                // Checked before copying or parsing: a 5000-byte datagram is skipped, a 4096-byte
                // one is accepted.
                if (result.ReceivedBytes > MaxMessageBytes) continue; // drop oversized before parsing

                // The IP-header source keys the rate limiter; for a relayed copy this is the
                // relaying node, not the PeerIp in the body.
                var sourceAddr = (result.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "";

                // Copy to a buffer with no trailing garbage
                var bytes = new byte[result.ReceivedBytes];
                // The exact-length copy is what gets parsed and relayed, leaving the shared buffer
                // free for the next receive.
                Buffer.BlockCopy(buffer, 0, bytes, 0, result.ReceivedBytes);
                var ingressIfaceIndex = result.PacketInformation.Interface;

                // Map IP to interface index if Interface is 0 (Windows issue)
                if (ingressIfaceIndex == 0 && result.PacketInformation.Address != null)
                {
                    // Matches the destination address against known interface addresses; with no
                    // match the index stays 0.
                    var addrStr = result.PacketInformation.Address.ToString();
                    var matchInterface = _interfaces.FirstOrDefault(i => i.IpAddress == addrStr);
                    if (matchInterface != null) ingressIfaceIndex = matchInterface.InterfaceIndex;
                }

                ChatMessage? msg;

                try
            {
                // Any non-JSON or mismatched payload throws here and the datagram is skipped
                // silently.
                msg = JsonSerializer.Deserialize<ChatMessage>(Encoding.UTF8.GetString(bytes));
            }
            catch { continue; }

            if (msg == null) continue;
            // Checked on the body's PeerIp, so our own messages relayed back by another node are
            // also dropped.
            if (_localIps.Contains(msg.PeerIp)) continue; // drop own messages from all interfaces

            // Rate limiting per source IP
            if (IsRateLimited(sourceAddr)) continue;

            // Per-message dedup
            var dedupKey = string.IsNullOrEmpty(msg.MessageId) ? $"{msg.PeerIp}:{msg.Timestamp.Ticks}" : msg.MessageId;
            // Without an id, the key falls back to PeerIp plus timestamp ticks, so two id-less
            // messages from one peer with identical timestamps collapse into one. A false result
            // means the key was already seen or the table is full, and both count as dedup drops.
            if (!TryAddToSeen(dedupKey))
            {
                System.Threading.Interlocked.Increment(ref _dedupDropCount);
                continue;
            }

            // Peer state and events are handled before relaying, so local listeners see the
            // message even if every relay send fails.
            HandleIncomingMessage(msg);

            // Pure reactive relay: if received via multicast, forward it to all other
            // interfaces and unicast peers. No hop limits — the dedup set is the only guard.
            if (result.PacketInformation.Address?.Equals(_multicastGroupAddr) == true)
            {
                // Unicast arrivals fail the group-address test above and are consumed locally
                // without forwarding.
                RelayMessage(bytes, ingressIfaceIndex);
            }
            }
            catch (OperationCanceledException)
            {
                throw; // let the loop exit cleanly
            }
            catch { /* keep receiving on transient errors (MTU, ICMP unreachable, etc.) */ }
        }
    }

    /// <summary>
    /// A Leave removes the peer and surfaces the message only when the peer was known, so repeated
    /// Leave copies raise a single event. Any other type, heartbeats included, replaces the peer
    /// entry and refreshes its timestamp. Joined fires for a new peer or on a role, port or name
    /// change, and non-heartbeat messages are surfaced as received.
    /// </summary>
    internal void HandleIncomingMessage(ChatMessage msg)
    {
        if (msg.MessageType == ChatMessageType.Leave)
        {
            ChatPeer? leftPeer;
            // Removal happens under the lock, while the events are raised after it is released.
            lock (_peersLock) _peers.Remove(msg.PeerIp, out leftPeer);
            if (leftPeer != null)
            {
                OnPeerLeft?.Invoke(leftPeer);
                OnMessageReceived?.Invoke(msg);
            }
            return;
        }

        bool isNew, isRoleChanged, isPortChanged, isNameChanged;
        ChatPeer peer;
        lock (_peersLock)
        {
            // Cap the peer dict so a forged-source flood can't grow memory unboundedly.
            bool already = _peers.ContainsKey(msg.PeerIp);
            // Past 512 peers, messages from unknown peers are ignored entirely and raise no
            // events, while known peers keep updating.
            if (!already && _peers.Count >= MaxPeers) return;

            // IsDirectConnection is not carried in the message, so it is copied from the previous
            // entry; a new peer starts with false.
            bool wasDirect = _peers.TryGetValue(msg.PeerIp, out var prev) && prev.IsDirectConnection;
            bool wasServer = prev?.IsServer ?? false;
            isNew = !already;
            isRoleChanged = !isNew && wasServer != msg.IsServer;
            isPortChanged = !isNew && prev != null && prev.ServerPort != msg.ServerPort;
            // A null name is normalized to empty so an unnamed peer isn't reported as renamed on
            // every heartbeat.
            string incomingName = msg.DisplayName ?? "";
            isNameChanged = !isNew && prev != null && prev.PeerName != incomingName;
            peer = new ChatPeer { IpAddress = msg.PeerIp, LastHeartbeat = DateTime.UtcNow, IsDirectConnection = wasDirect, IsServer = msg.IsServer, ServerPort = msg.ServerPort, PeerName = incomingName };
            _peers[msg.PeerIp] = peer;
        }
        // Raised outside the lock, so handlers don't run while _peersLock is held.
        if (isNew || isRoleChanged || isPortChanged || isNameChanged) OnPeerJoined?.Invoke(peer);
        if (msg.MessageType != ChatMessageType.Heartbeat)
            OnMessageReceived?.Invoke(msg);
    }

    /// <summary>
    /// Duplicate endpoints and additions past 100 return without sending anything. Otherwise a Join
    /// goes straight to the new endpoint through the first socket that succeeds, and its id is
    /// marked seen so an echoed copy is dropped.
    /// </summary>
    public void AddUnicastPeer(string host, int port = MulticastPort)
    {
        // Parse as IPEndPoint (supports both hostnames and IP addresses)
        var ep = ParseEndpoint(host, port);
        // Unparsable hosts and failed DNS lookups are silently ignored.
        if (ep == null) return;

        lock (_unicastLock)
        {
            // Check for duplicate
            if (_unicastPeers.Any(p => p.Address.Equals(ep.Address) && p.Port == ep.Port)) return;
            if (_unicastPeers.Count >= MaxUnicastPeers) return; // cap to avoid unbounded send fan-out
            _unicastPeers.Add(ep);
        }

        // Send a JOIN announcement to the new unicast peer so it knows who we are
        var messageId = GenerateMessageId();
        var msg = new ChatMessage(_localIp, "", DateTime.UtcNow, ChatMessageType.Join,
            _isServer, _serverPort, DisplayName, Color, Emoji, messageId);
        AddToSeen(messageId);
        var bytes = SerializeMessage(msg);
        foreach (var (_, sock) in _sendSockets)
        {
            try { sock.SendTo(bytes, ep); break; }
            catch { }
        }
    }

    /// <summary>
    /// Matching is on the resolved address and port, so a hostname that now resolves differently
    /// won't remove the entry added earlier.
    /// </summary>
    public void RemoveUnicastPeer(string host, int port = MulticastPort)
    {
        var ep = ParseEndpoint(host, port);
        if (ep == null) return;

        lock (_unicastLock)
        {
            _unicastPeers.RemoveAll(p => p.Address.Equals(ep.Address) && p.Port == ep.Port);
        }
    }

    public List<IPEndPoint> GetUnicastPeers()
    {
        // Returns a copy so callers can iterate it without holding the lock.
        lock (_unicastLock) return _unicastPeers.ToList();
    }

    public (long relayed, long deduped) GetRelayStats()
    {
        // Interlocked.Read keeps the 64-bit reads atomic even on 32-bit platforms.
        return (System.Threading.Interlocked.Read(ref _relayedCount),
                System.Threading.Interlocked.Read(ref _dedupDropCount));
    }

    public List<InterfaceInfo> GetInterfaces() => _interfaces.ToList();

    public void BroadcastPresence() => SendMessage("", ChatMessageType.Heartbeat);

    // === Deduplication helpers ===
    private string GenerateMessageId() => $"{_localIp}:{Guid.NewGuid():N}";

    /// <summary>
    /// Our own ids are recorded unconditionally, bypassing the cap, so echoes of our sends are
    /// recognized even when the table is full.
    /// </summary>
    private void AddToSeen(string messageId)
    {
        lock (_dedupLock)
        {
            _seenMessages[messageId] = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Check and insert happen under one lock, so two threads delivering the same id can't both get
    /// true.
    /// </summary>
    private bool TryAddToSeen(string messageId)
    {
        lock (_dedupLock)
        {
            if (_seenMessages.ContainsKey(messageId)) return false;

            // Enforce hard cap — force cleanup if dictionary is full
            if (_seenMessages.Count >= MaxSeenMessages)
            {
                // Pruning removes only entries older than 60 s, so if more than 8192 ids arrive
                // within a minute (about 136 per second sustained), new ids are rejected.
                PruneSeenMessages();
                if (_seenMessages.Count >= MaxSeenMessages)
                    return false; // drop this message rather than grow unbounded
            }

            _seenMessages[messageId] = DateTime.UtcNow;
            return true;
        }
    }

    private void CleanupSeenMessages()
    {
        lock (_dedupLock)
        {
            PruneSeenMessages();
        }
    }

    /// <summary>
    /// The caller must hold _dedupLock; an entry exactly at the cutoff survives.
    /// </summary>
    private void PruneSeenMessages()
    {
        var cutoff = DateTime.UtcNow.AddSeconds(-DedupTtlSeconds);
        var expired = _seenMessages.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList();
        foreach (var key in expired)
            _seenMessages.Remove(key);
    }

    /// <summary>
    /// Removes peers not heard from for over 30 s and raises OnPeerLeft for each after the lock is
    /// released. It also prunes the rate-limiter map, which shares _peersLock.
    /// </summary>
    private void CleanupStalePeers()
    {
        var removed = new List<ChatPeer>();
        lock (_peersLock)
        {
            // With a 10 s check period, a peer silent since t=0 goes at the first run after t=30
            // s, so at most about 40 s later.
            var stale = _peers.Where(p => (DateTime.UtcNow - p.Value.LastHeartbeat).TotalMilliseconds > StalePeerTimeoutMs).Select(p => p.Key).ToList();
            foreach (var key in stale)
            {
                removed.Add(_peers[key]);
                _peers.Remove(key);
            }
            // opportunistically shrink the rate-limiter dict too
            PruneSourceRateTimes();
        }
        foreach (var p in removed) OnPeerLeft?.Invoke(p);
    }

    // === Helpers ===

    private void SendToUnicastPeers(byte[] bytes)
    {
        // Holds _unicastLock for all sends, so AddUnicastPeer and RemoveUnicastPeer wait until
        // they finish.
        lock (_unicastLock)
        {
            foreach (var ep in _unicastPeers)
            {
                foreach (var (_, sock) in _sendSockets)
                {
                    try { sock.SendTo(bytes, ep); break; }
                    catch { }
                }
            }
        }
    }

    /// <summary>
    /// The wire format is plain UTF-8 JSON of ChatMessage, the same shape ReceiveLoop deserializes.
    /// </summary>
    private static byte[] SerializeMessage(ChatMessage msg)
    {
        var json = JsonSerializer.Serialize(msg);
        return Encoding.UTF8.GetBytes(json);
    }

    private static IPEndPoint? ParseEndpoint(string host, int defaultPort)
    {
        try
        {
            // Support host:port format
            int port = defaultPort;
            string actualHost = host;
            var colonIdx = host.LastIndexOf(':');
            // Requiring colonIdx > 0 means a leading colon is never treated as a port separator.
            if (colonIdx > 0 && int.TryParse(host[(colonIdx + 1)..], out int parsedPort))
            {
                actualHost = host[..colonIdx];
                port = parsedPort;
            }

            // Try IP address first
            if (IPAddress.TryParse(actualHost, out var ip))
                return new IPEndPoint(ip, port);

            // Resolve hostname to IPv4
            var addresses = Dns.GetHostAddresses(actualHost);
            var ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4 != null) return new IPEndPoint(ipv4, port);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Sliding window per source address: once 100 datagrams have been accepted within 10 s,
    /// further ones are refused and not recorded, so a flood doesn't extend its own block. Example:
    /// 100 at t=0, the 101st at t=5 s is dropped, and one at t=10.1 s is accepted after the queue
    /// empties.
    /// </summary>
    private bool IsRateLimited(string sourceAddr)
    {
        lock (_peersLock)
        {
            if (!_sourceRateTimes.TryGetValue(sourceAddr, out var times))
            {
                // Cap the tracker so forged-source floods can't grow memory unboundedly.
                if (_sourceRateTimes.Count >= MaxTrackedSources)
                {
                    PruneSourceRateTimes();
                    // A new source arriving while 1024 sources are still active is dropped
                    // outright.
                    if (_sourceRateTimes.Count >= MaxTrackedSources) return true; // still full → drop
                }
                times = new Queue<DateTime>();
                _sourceRateTimes[sourceAddr] = times;
            }

            var now = DateTime.UtcNow;
            // Prune old entries
            while (times.Count > 0 && (now - times.Peek()) > RateWindow)
                times.Dequeue();

            if (times.Count >= RateLimitPerWindow) return true; // rate limited

            times.Enqueue(now);
            return false;
        }
    }

    /// <summary>
    /// The caller must hold _peersLock. Timestamps are enqueued in order, so Last() is the newest,
    /// and sources idle for over 10 s are removed.
    /// </summary>
    private void PruneSourceRateTimes()
    {
        var now = DateTime.UtcNow;
        var stale = _sourceRateTimes
            .Where(kv => kv.Value.Count == 0 || (now - kv.Value.Last()) > RateWindow)
            .Select(kv => kv.Key).ToList();
        foreach (var k in stale) _sourceRateTimes.Remove(k);
    }

    /// <summary>
    /// Sends Leave first, while the send sockets are still open, so peers drop this node at once
    /// instead of after the 30 s timeout. Cancelling the token ends the receive loop; then the
    /// timers and sockets are released and the send map is emptied.
    /// </summary>
    public void Dispose()
    {
        SendMessage("", ChatMessageType.Leave);
        _cts?.Cancel(); _cts?.Dispose();
        _heartbeatTimer?.Dispose();
        _cleanupTimer?.Dispose();
        _dedupCleanupTimer?.Dispose();
        try
        {
            var mcAddr = IPAddress.Parse(MulticastGroup);
            // A failure to leave the group is ignored, and the socket is disposed next regardless.
            _recvSocket?.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership,
                new MulticastOption(mcAddr));
        }
        catch { }
        _recvSocket?.Dispose();
        foreach (var (_, sock) in _sendSockets) sock.Dispose();
        _sendSockets.Clear();
        GC.SuppressFinalize(this);
    }
}
