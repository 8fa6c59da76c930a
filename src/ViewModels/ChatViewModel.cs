/*
 * Backs the chat panel, joining two transports: a multicast service for group traffic, presence
 * and peer discovery, and a direct service for point-to-point connections. Start must run first.
 * It loads settings, wires both services' events onto the UI dispatcher and registers this
 * machine's own addresses before either service starts. Incoming text from either transport is
 * checked against one shared record of recent messages, so a message that arrives both ways shows
 * once. Typed input passes through SendMessage; lines starting with '/' go to HandleCommand, which
 * edits the stored settings and reports back through system lines in Messages.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SpeedTest.Models;
using SpeedTest.Network;

namespace SpeedTest.ViewModels;

public partial class ChatViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Address shown in server start/stop lines and used as the sender address on outgoing direct
    /// messages.
    /// </summary>
    private string _localIp = "";
    private int _serverPort = 7201;
    /// <summary>
    /// Both services stay null until Start runs, which is why later calls use null-conditional
    /// access.
    /// </summary>
    private MulticastChatService? _multicast;
    private DirectChatService? _direct;
    private bool _isServer = false;

    /// <summary>
    /// Display log, capped at 1000 entries by AddMessage.
    /// </summary>
    public ObservableCollection<ChatDisplayMessage> Messages { get; } = [];
    public ObservableCollection<ChatPeer> ActivePeers { get; } = [];

    /// <summary>
    /// Peers keyed by IP address. It also holds the self entries, which never enter ActivePeers, so
    /// discovery of one of our own addresses updates a self entry instead of listing it.
    /// </summary>
    private readonly Dictionary<string, ChatPeer> _peerMap = [];


    /// <summary>
    /// One entry per local address, so name and server-mode changes can be pushed to all of them at
    /// once.
    /// </summary>
    private readonly List<ChatPeer> _selfPeers = [];
    /// <summary>
    /// Set by Start and reloaded from disk before each command edit, so each change applies to the
    /// latest stored values.
    /// </summary>
    private AppSettings _settings = null!;

    [ObservableProperty]
    private ChatPeer? _selectedPeer;

    [ObservableProperty]
    private string _messageText = "";

    [ObservableProperty]
    private string _directIp = "";

    /// <summary>Command recall history.</summary>
    private readonly List<string> _inputHistory = [];
    /// <summary>
    /// -1 means not browsing history; otherwise the index into _inputHistory that is shown in
    /// MessageText.
    /// </summary>
    private int _historyIndex = -1;
    /// <summary>
    /// Text that was being typed when browsing began; it is restored when Down moves past the
    /// newest entry.
    /// </summary>
    private string _historyDraft = "";

    /// <summary>Profile-change rate limit (BroadcastPresence paths: /name, /emoji).</summary>
    private static readonly TimeSpan ProfileChangeCooldown = TimeSpan.FromSeconds(10);
    /// <summary>
    /// MinValue leaves the first profile change unthrottled, because UtcNow minus MinValue is far
    /// larger than the cooldown.
    /// </summary>
    private DateTime _lastProfileChange = DateTime.MinValue;

    /// <summary>Slash command hints (shown when typing "/").</summary>
    public ObservableCollection<SlashHint> SlashHints { get; } = [];

    [ObservableProperty]
    private bool _showSlashHints;

    /// <summary>
    /// Source list for the typing hints. It is separate from the /help text, so short aliases such
    /// as /n and /c only appear there.
    /// </summary>
    private static readonly List<SlashHint> SlashCommands =
    [
        new() { Command = "/name <text>", Description = "Set display name" },
        new() { Command = "/color <color>", Description = "Set text color (named or #hex)" },
        new() { Command = "/emoji <emoji>", Description = "Set emoji before name" },
        new() { Command = "/clear", Description = "Clear chat" },
        new() { Command = "/me <action>", Description = "Send action message" },
        new() { Command = "/peers", Description = "List connected peers" },
        new() { Command = "/add <ip>[:<port>]", Description = "Add unicast peer" },
        new() { Command = "/remove <ip>[:<port>]", Description = "Remove unicast peer" },
        new() { Command = "/ifaces", Description = "List network interfaces" },
        new() { Command = "/stats", Description = "Show relay statistics" },
        new() { Command = "/list", Description = "List available color names" },
        new() { Command = "/emojis", Description = "List example emojis" },
        new() { Command = "/port <number>", Description = "Set server port" },
        new() { Command = "/range <start>-<end>", Description = "Set server port range" },
        new() { Command = "/show", Description = "Show current configuration" },
        new() { Command = "/reset", Description = "Reset all settings to defaults" },
        new() { Command = "/help", Description = "Show all commands" },
    ];

    /// <summary>
    /// Filters hints on the first word only. For example "/r" matches /remove, /range and /reset,
    /// and any text with a space hides the hints.
    /// </summary>
    public void UpdateSlashHints(string text)
    {
        if (text.StartsWith('/') && !text.Contains(' '))
        {
            // Input is lowercased so "/NA" still matches "/name".
            var prefix = text.ToLowerInvariant();
            var matches = SlashCommands
                .Where(c => c.Command.Split(' ')[0].StartsWith(prefix))
                .ToList();
            // The bound collection is rebuilt in place instead of replaced, because the UI binds
            // to this one instance.
            SlashHints.Clear();
            foreach (var m in matches)
                SlashHints.Add(m);
            ShowSlashHints = SlashHints.Count > 0;
        }
        else
        {
            ShowSlashHints = false;
        }
    }

    /// <summary>
    /// Raised with a peer's IP and server port when a listed server peer is double-clicked.
    /// </summary>
    public event Action<string, int>? OnPeerDoubleClicked;
    public event Action? OnSettingsReset;
    /// <summary>
    /// Raised after /port saves a new server port.
    /// </summary>
    public event Action<int>? OnPortChanged;


    public void Start()
    {
        // Settings must be loaded before SyncProfileToMulticast, which reads the display name,
        // color and emoji from them.
        _settings = AppSettings.Load();

        _localIp = NetworkHelper.GetLocalIpAddress();
        _multicast = new MulticastChatService();
        SyncProfileToMulticast();
        _multicast.SetServerMode(_isServer, _serverPort);
        // Service events are marshalled onto the UI thread, because Messages and ActivePeers are
        // bound to the view.
        _multicast.OnMessageReceived += msg => Application.Current.Dispatcher.Invoke(() =>
        {
            if (msg.MessageType == ChatMessageType.Text)
            {
                // Drop dupes locally if DirectChatService already displayed this message.
                if (IsDuplicateMessage(msg)) return;
                AddMessage(FormatRemoteMessage(msg), msg.Color);
            }
            else if (msg.MessageType == ChatMessageType.Join)
            {
                // Join and leave notices come only through the multicast service; the direct
                // handler shows text messages only.
                AddMessage($"[{FormatPeerName(msg)}] has joined the chat", "#888888");
            }
            else if (msg.MessageType == ChatMessageType.Leave)
            {
                AddMessage($"[{FormatPeerName(msg)}] has left the chat", "#888888");
            }
        });

        _multicast.OnPeerJoined += peer => Application.Current.Dispatcher.Invoke(() => UpdatePeer(peer));
        _multicast.OnPeerLeft += peer => Application.Current.Dispatcher.Invoke(() =>
        {
            // Removes the peer from the map and the list together, so the two stay in step.
            if (_peerMap.Remove(peer.IpAddress, out var found))
                ActivePeers.Remove(found);
        });

        _direct = new DirectChatService();
        _direct.OnMessageReceived += msg => Application.Current.Dispatcher.Invoke(() =>
        {
            if (msg.MessageType == ChatMessageType.Text)
            {
                // Drop dupes locally if MulticastChatService already displayed this message.
                if (IsDuplicateMessage(msg)) return;
                AddMessage(FormatRemoteMessage(msg), msg.Color);
            }
        });
        // A direct connection from an already known peer only sets the direct flag. An unknown one
        // is added with the port passed by the event and then probed in the background to see
        // whether it runs a server.
        _direct.OnPeerConnected += (ip, port) => Application.Current.Dispatcher.Invoke(() =>
        {
            if (_peerMap.TryGetValue(ip, out var existing))
            {
                existing.IsDirectConnection = true;
                return;
            }
            var peer = new ChatPeer
            {
                IpAddress = ip,
                IsDirectConnection = true,
                ServerPort = port,
            };
            _peerMap[ip] = peer;
            ActivePeers.Add(peer);
            // Fire-and-forget: the peer is listed at once and marked as a server later if the
            // probe succeeds.
            _ = CheckPeerServerStatusAsync(peer, port);
        });

        // Self entries go into _peerMap only, so UpdatePeer and OnPeerConnected treat our own
        // addresses as known and never add them to ActivePeers.
        foreach (var ip in NetworkHelper.GetAllLocalIpAddresses())
        {
            var peer = new ChatPeer
            {
                IpAddress = ip,
                IsSelf = true,
                PeerName = _settings.ChatDisplayName,
                IsServer = _isServer,
                ServerPort = _serverPort,
            };
            _selfPeers.Add(peer);
            _peerMap[ip] = peer;
        }

        // Unicast peers from config are registered after the multicast service starts. The direct
        // service is started last, with the multicast instance passed in.
        _multicast.Start();

        // Load unicast peers from config
        foreach (var peer in _settings.UnicastPeers)
            _multicast.AddUnicastPeer(peer, 45678);

        _direct.Start(_multicast);
    }

    /// <summary>
    /// Falls back to the sender IP when no display name was sent, and puts the emoji before the
    /// name when one is present.
    /// </summary>
    private static string FormatPeerName(ChatMessage msg)
    {
        var name = string.IsNullOrEmpty(msg.DisplayName) ? msg.PeerIp : msg.DisplayName;
        return string.IsNullOrEmpty(msg.Emoji) ? name : $"{msg.Emoji} {name}";
    }

    /// <summary>Display text for a peer message (emoji + name only - color is carried by MessageColor).</summary>
    private static string FormatRemoteMessage(ChatMessage msg)
    {
        return $"[{FormatPeerName(msg)}] {msg.Text}";
    }

    private string FormatLocalName()
    {
        // "You" is the local label when no display name is set.
        var name = string.IsNullOrEmpty(_settings.ChatDisplayName) ? "You" : _settings.ChatDisplayName;
        return string.IsNullOrEmpty(_settings.ChatEmoji) ? name : $"{_settings.ChatEmoji} {name}";
    }

    /// <summary>
    /// Trims from the front, so once 1000 lines exist each new line drops the oldest.
    /// </summary>
    private void AddMessage(string text, string color = "#000000")
    {
        Messages.Add(new ChatDisplayMessage { Text = text, Color = color });
        while (Messages.Count > 1000)
            Messages.RemoveAt(0);
    }

    private void AddSystemMessage(string text) => AddMessage(text, "#888888");

    /// <summary>True if this message is a recent duplicate. Adds the key as seen.</summary>
    private bool IsDuplicateMessage(ChatMessage msg)
    {
        // Truncate to unix seconds so parse/round-trip jitter on sub-second precision can't mask a match.
        var epoch = new DateTimeOffset(msg.Timestamp).ToUnixTimeSeconds();
        var key = $"{msg.PeerIp}|{msg.Text}|{epoch}";
        lock (_dedupLock)
        {
            // HashSet.Add returns false when the key is already present, which marks a duplicate.
            if (!_recentMessageKeys.Add(key)) return true;

            // The linked list keeps insertion order, so the oldest keys can be evicted once more
            // than 200 are held, bounding memory.
            _recentMessageOrder.AddLast(key);
            while (_recentMessageOrder.Count > 200)
            {
                var oldest = _recentMessageOrder.First!.Value;
                _recentMessageOrder.RemoveFirst();
                _recentMessageKeys.Remove(oldest);
            }
            return false;
        }
    }

    // ---- Recently-displayed message keys for dedup detection ----
    private readonly LinkedList<string> _recentMessageOrder = [];
    private readonly HashSet<string> _recentMessageKeys = [];
    private readonly object _dedupLock = new();

    /// <summary>
    /// Pushes the profile to the multicast service, so later multicast sends and presence
    /// broadcasts carry the current name, color and emoji. Self list entries get the new name too.
    /// </summary>
    private void SyncProfileToMulticast()
    {
        if (_multicast == null) return;
        _multicast.DisplayName = _settings.ChatDisplayName;
        _multicast.Color = _settings.ChatColor;
        _multicast.Emoji = _settings.ChatEmoji;

        foreach (var self in _selfPeers)
            self.PeerName = _settings.ChatDisplayName;
    }

    /// <summary>
    /// Can be called before Start: the values are kept and then passed to the multicast service
    /// when Start creates it.
    /// </summary>
    public void SetServerMode(bool isServer, int port = 7201)
    {
        _isServer = isServer;
        _serverPort = port;
        _multicast?.SetServerMode(isServer, port);
        foreach (var self in _selfPeers)
        {
            self.IsServer = isServer;
            self.ServerPort = port;
        }
    }

    /// <summary>
    /// Only appends a local line in the user's color; nothing is sent to peers.
    /// </summary>
    public void BroadcastServerStarted()
    {
        var endpoint = $"{_localIp}:{_serverPort}";
        AddMessage($"[{FormatLocalName()}] Server started on {endpoint}", _settings.ChatColor);
    }

    public void BroadcastServerStopped()
    {
        var endpoint = $"{_localIp}:{_serverPort}";
        AddMessage($"[{FormatLocalName()}] Server stopped on {endpoint}", _settings.ChatColor);
    }

    /// <summary>
    /// Sent through both transports and echoed locally in orange. The direct copy carries the fixed
    /// "SYSTEM" name, warning emoji and port 7201 instead of the local profile.
    /// </summary>
    public void BroadcastSystemAlert(string alertText)
    {
        _multicast?.SendMessage(alertText, ChatMessageType.Text);
        AddMessage($"[SYSTEM] {alertText}", "#FF6600");
        var msg = new ChatMessage(_localIp, alertText, DateTime.UtcNow, ChatMessageType.Text, false, 7201, "SYSTEM", "#FF6600", "⚠", "");
        _direct?.SendToAll(msg);
    }


    /// <summary>
    /// For a known IP it copies server state and heartbeat, but keeps the old name when the update
    /// has none. An unknown IP is added as a new peer.
    /// </summary>
    private void UpdatePeer(ChatPeer peer)
    {
        if (_peerMap.TryGetValue(peer.IpAddress, out var existing))
        {
            existing.IsServer = peer.IsServer;
            existing.ServerPort = peer.ServerPort;
            existing.LastHeartbeat = peer.LastHeartbeat;
            if (!string.IsNullOrEmpty(peer.PeerName))
                existing.PeerName = peer.PeerName;
        }
        else
        {
            _peerMap[peer.IpAddress] = peer;
            ActivePeers.Add(peer);
        }
    }

    private async Task CheckPeerServerStatusAsync(ChatPeer peer, int port)
    {
        if (await ServerProbe.IsServerRunningAsync(peer.IpAddress, port, 2000))
        {
            // The probe result is written through the dispatcher, because IsServer is bound in the
            // view.
            await Application.Current.Dispatcher.InvokeAsync(() => peer.IsServer = true);
        }
    }

    [RelayCommand]
    private void PeerDoubleClick(ChatPeer peer)
    {
        if (peer == null) return;
        // Only peers marked as servers raise the connect event; any other peer gets a system note
        // instead.
        if (peer.IsServer)
        {
            OnPeerDoubleClicked?.Invoke(peer.IpAddress, peer.ServerPort);
        }
        else
        {
            AddSystemMessage($"{peer.DisplayName} is not running a server — nothing to connect to.");
        }
    }

    /// <summary>Recall the previous submission into the send textbox (Up arrow).</summary>
    public void NavigateHistory(bool up)
    {
        // Example with history [a, b, c]: Up saves the draft and shows "c", Up shows "b", Down
        // shows "c", and a further Down restores the draft with index -1. Up at the oldest entry
        // stays on "a".
        if (up)
        {
            if (_inputHistory.Count == 0) return;
            if (_historyIndex == -1)
            {
                _historyDraft = MessageText;
                _historyIndex = _inputHistory.Count - 1;
            }
            else if (_historyIndex > 0)
            {
                _historyIndex--;
            }
            MessageText = _inputHistory[_historyIndex];
        }
        else
        {
            if (_historyIndex == -1) return;
            if (_historyIndex < _inputHistory.Count - 1)
            {
                _historyIndex++;
                MessageText = _inputHistory[_historyIndex];
            }
            else
            {
                _historyIndex = -1;
                MessageText = _historyDraft;
            }
        }
    }

    [RelayCommand]
    private void SendMessage()
    {
        // Whitespace-only input is ignored entirely and is not stored in history.
        if (string.IsNullOrWhiteSpace(MessageText)) return;

        var text = MessageText.Trim();

        // Store in history (consecutive duplicates not repeated)
        if (_inputHistory.Count == 0 || _inputHistory[^1] != text)
        {
            _inputHistory.Add(text);
            if (_inputHistory.Count > 100)
                _inputHistory.RemoveAt(0);
        }
        // Sending always leaves browse mode and discards the saved draft.
        _historyIndex = -1;
        _historyDraft = "";
        MessageText = "";

        // Slash commands
        if (text.StartsWith('/'))
        {
            HandleCommand(text);
            return;
        }

        // Local echo comes first. The same text then goes to multicast and to every direct
        // connection, and receivers drop the second copy through IsDuplicateMessage.
        AddMessage($"[{FormatLocalName()}] {text}", _settings.ChatColor);
        _multicast?.SendText(text);
        var direct = new ChatMessage(_localIp, text, DateTime.UtcNow, ChatMessageType.Text, _isServer, _serverPort,
            _settings.ChatDisplayName, _settings.ChatColor, _settings.ChatEmoji, "");
        _direct?.SendToAll(direct);
    }

    private void HandleCommand(string input)
    {
        // Splits at the first space. "/NAME  Bob " becomes command "/name" and arg "Bob"; with no
        // space the whole input is the command and arg is empty.
        var idx = input.IndexOf(' ');
        var command = (idx > 0 ? input[..idx] : input).ToLowerInvariant();
        var arg = idx > 0 ? input[(idx + 1)..].Trim() : "";

        switch (command)
        {
            case "/name" or "/n":
                if (string.IsNullOrWhiteSpace(arg))
                    AddSystemMessage("Usage: /name <display name>");
                else if (DateTime.UtcNow - _lastProfileChange < ProfileChangeCooldown)
                    AddSystemMessage("Please wait before changing profile again.");
                else
                {
                    _settings = AppSettings.Load();
                    _settings.ChatDisplayName = arg;
                    _settings.Save();
                    SyncProfileToMulticast();
                    _lastProfileChange = DateTime.UtcNow;
                    // Presence is broadcast after the sync, so peers receive the new name.
                    _multicast?.BroadcastPresence();
                    AddSystemMessage($"Display name set to: {arg}");
                }
                break;

            case "/c" or "/color":
                if (string.IsNullOrWhiteSpace(arg))
                    AddSystemMessage("Usage: /color <color name or #hex>");
                else
                {
                    // ResolveColor returns uppercase "#..." text or null, so the white checks
                    // below compare against normalised forms.
                    var resolvedColor = ResolveColor(arg);
                    if (resolvedColor == null)
                        AddSystemMessage($"Unknown color: {arg}. Use a named color or #RRGGBB hex.");
                    else if (resolvedColor.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase)
                          || resolvedColor.Equals("#FFF", StringComparison.OrdinalIgnoreCase))
                        AddSystemMessage($"White is not allowed as a chat color (invisible on white background).");
                    else
                    {
                        _settings = AppSettings.Load();
                        _settings.ChatColor = resolvedColor;
                        _settings.Save();
                        // Color changes are not rate-limited and send no presence broadcast; peers
                        // see the new color on later messages.
                        SyncProfileToMulticast();
                        AddMessage($"Color set to: {resolvedColor}", resolvedColor);
                    }
                }
                break;

            case "/e" or "/emoji":
                if (string.IsNullOrWhiteSpace(arg))
                    AddSystemMessage("Usage: /emoji <emoji>");
                else if (DateTime.UtcNow - _lastProfileChange < ProfileChangeCooldown)
                    AddSystemMessage("Please wait before changing profile again.");
                else
                {
                    _settings = AppSettings.Load();
                    _settings.ChatEmoji = arg;
                    _settings.Save();
                    SyncProfileToMulticast();
                    _lastProfileChange = DateTime.UtcNow;
                    _multicast?.BroadcastPresence();
                    AddSystemMessage($"Emoji set to: {arg}");
                }
                break;

            case "/clear":
                Messages.Clear();
                break;

            case "/add":
                if (string.IsNullOrWhiteSpace(arg))
                    AddSystemMessage("Usage: /add <ip>[:<port>]");
                else
                {
                    // The multicast service is told at once, and the peer is stored in settings
                    // only if it is not already there, so repeated /add leaves one entry.
                    _multicast?.AddUnicastPeer(arg, 45678);
                    _settings = AppSettings.Load();
                    if (!_settings.UnicastPeers.Contains(arg))
                    {
                        _settings.UnicastPeers.Add(arg);
                        _settings.Save();
                    }
                    AddSystemMessage($"Added unicast peer: {arg}");
                }
                break;

            case "/remove":
                if (string.IsNullOrWhiteSpace(arg))
                    AddSystemMessage("Usage: /remove <ip>[:<port>]");
                else
                {
                    // Removal is applied to the service and to settings even when the peer was
                    // never added.
                    _multicast?.RemoveUnicastPeer(arg, 45678);
                    _settings = AppSettings.Load();
                    _settings.UnicastPeers.Remove(arg);
                    _settings.Save();
                    AddSystemMessage($"Removed unicast peer: {arg}");
                }
                break;

            case "/ifaces":
                // Each falls back to an empty result when the service was never created, so these
                // commands also work before Start.
                var ifaces = _multicast?.GetInterfaces() ?? [];
                if (ifaces.Count == 0)
                    AddSystemMessage("No network interfaces found.");
                else
                {
                    AddSystemMessage($"Network interfaces ({ifaces.Count}):");
                    foreach (var i in ifaces)
                        AddSystemMessage($"  {i.Name}: {i.IpAddress} (idx:{i.InterfaceIndex})");
                }
                break;

            case "/stats":
                var (relayed, deduped) = _multicast?.GetRelayStats() ?? (0L, 0L);
                var peersList = _multicast?.GetUnicastPeers() ?? [];
                AddSystemMessage($"Relay statistics:");
                AddSystemMessage($"  Messages relayed: {relayed}");
                AddSystemMessage($"  Dedup dropped:    {deduped}");
                AddSystemMessage($"  Unicast peers:    {peersList.Count}");
                foreach (var p in peersList)
                    AddSystemMessage($"    {p}");
                break;

            case "/help" or "/?":
                AddSystemMessage("Available commands:");
                AddSystemMessage("  /name <text>  or /n  — Set display name");
                AddSystemMessage("  /color <color> or /c — Set text color (named or #hex)");
                AddSystemMessage("  /emoji <emoji> or /e — Set emoji before name");
                AddSystemMessage("  /clear               — Clear chat");
                AddSystemMessage("  /me <action>         — Send action message");
                AddSystemMessage("  /peers               — List connected peers");
                AddSystemMessage("  /add <ip>[:<port>]   — Add unicast peer");
                AddSystemMessage("  /remove <ip>[:<port>] — Remove unicast peer");
                AddSystemMessage("  /ifaces              — List network interfaces");
                AddSystemMessage("  /stats               — Show relay statistics");
                AddSystemMessage("  /port <number>       — Set server port (1024–65535)");
                AddSystemMessage("  /range <start>-<end> — Set server port range");
                AddSystemMessage("  /list or /colors     — List available color names");
                AddSystemMessage("  /emojis              — List example emojis");
                AddSystemMessage("  /show                — Show current configuration");
                AddSystemMessage("  /reset               — Reset all settings to defaults (asks to confirm)");
                AddSystemMessage("  /help or /?          — Show this help");
                break;

            case "/list" or "/colors":
                AddSystemMessage("Available colors:");
                // Sorted names from NamedColors, so the list always matches what ResolveColor
                // accepts by name.
                AddSystemMessage("  " + string.Join(", ", NamedColors.Keys.Order()));
                AddSystemMessage("You can also use any #RRGGBB hex code.");
                break;

            case "/emojis":
                AddSystemMessage("Example emojis you can use with /emoji:");
                AddSystemMessage("  🚀 🔥 ⚡ 💻 🌐 🎯 📡 🛡\uFE0F 🔧 🧪");
                AddSystemMessage("  📊 💾 🔑 🎮 👾 🤖 💡 📶 🏁 ⏱\uFE0F");
                AddSystemMessage("  🐧 🪟 🍎 ☁\uFE0F 🔒 ✅ ❌ ⭐ 💎 🎨");
                break;

            case "/me":
                if (string.IsNullOrWhiteSpace(arg))
                    AddSystemMessage("Usage: /me <action>");
                else
                {
                    // The action line is formatted locally and sent as plain text, so receivers
                    // show it inside their usual "[name] text" form.
                    var action = $"* {FormatLocalName()} {arg}";
                    AddMessage(action, _settings.ChatColor);
                    _multicast?.SendText(action);
                    var meDirect = new ChatMessage(_localIp, action, DateTime.UtcNow, ChatMessageType.Text, _isServer, _serverPort,
                        _settings.ChatDisplayName, _settings.ChatColor, _settings.ChatEmoji, "");
                    _direct?.SendToAll(meDirect);
                }
                break;

            case "/peers":
                // Counts listed peers only; self entries are never in ActivePeers.
                if (ActivePeers.Count == 0)
                    AddSystemMessage("No peers connected.");
                else
                {
                    AddSystemMessage($"Connected peers ({ActivePeers.Count}):");
                    foreach (var p in ActivePeers)
                        AddSystemMessage($"  {p.DisplayName}{(p.IsServer ? " [Server]" : "")}{(p.IsDirectConnection ? " [Direct]" : "")}");
                }
                break;

            case "/port":
                HandlePortCommand(arg);
                break;

            case "/range":
                HandleRangeCommand(arg);
                break;

            case "/show":
                ShowConfiguration();
                break;

            case "/reset":
                HandleResetCommand(arg);
                break;

            default:
                AddSystemMessage($"Unknown command: {command}. Type /help for available commands.");
                break;
        }
    }

    private void HandlePortCommand(string arg)
    {
        if (string.IsNullOrWhiteSpace(arg))
        {
            AddSystemMessage("Usage: /port <number>  (1024–65535)");
            return;
        }

        // Non-numeric input and ports outside 1024–65535 are rejected before settings are read.
        if (!int.TryParse(arg, out var port) || port < 1024 || port > 65535)
        {
            AddSystemMessage("Port must be a number between 1024 and 65535.");
            return;
        }

        var settings = AppSettings.Load();

        // A stored range counts only when both bounds are above zero. Example: with range
        // 5000–5100, port 5050 is refused and 5200 is accepted.
        if (settings.PortRangeStart > 0 && settings.PortRangeEnd > 0 &&
            port >= settings.PortRangeStart && port <= settings.PortRangeEnd)
        {
            AddSystemMessage($"Port {port} conflicts with port range {settings.PortRangeStart}–{settings.PortRangeEnd}.");
            return;
        }

        settings.ServerPort = port;
        settings.Save();
        // Listeners are notified only after the value is saved.
        OnPortChanged?.Invoke(port);
        AddSystemMessage($"Server port set to {port}.");
    }

    private void HandleRangeCommand(string arg)
    {
        if (string.IsNullOrWhiteSpace(arg))
        {
            AddSystemMessage("Usage: /range <start>-<end>  or  /range clear");
            return;
        }

        // Zero for both bounds is the "no range" state, shown by ShowConfiguration as OS-assigned.
        if (arg.Equals("clear", StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("off", StringComparison.OrdinalIgnoreCase))
        {
            var settings = AppSettings.Load();
            settings.PortRangeStart = 0;
            settings.PortRangeEnd = 0;
            settings.Save();
            AddSystemMessage("Port range cleared (OS-assigned).");
            return;
        }

        // TrimEntries allows spaces, so "5000 - 5100" splits into "5000" and "5100". Any other
        // dash count fails the two-part check.
        var parts = arg.Split('-', StringSplitOptions.TrimEntries);
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], out var start) ||
            !int.TryParse(parts[1], out var end))
        {
            AddSystemMessage("Usage: /range <start>-<end>  (e.g. /range 5000-5100)");
            return;
        }

        if (start < 1024 || start > 65535 || end < 1024 || end > 65535)
        {
            AddSystemMessage("Port range values must be between 1024 and 65535.");
            return;
        }

        // Equal bounds are allowed, which gives a one-port range.
        if (end < start)
        {
            AddSystemMessage("End port must be greater than or equal to start port.");
            return;
        }

        var cfg = AppSettings.Load();
        // The check is inclusive at both ends: with server port 5000, range 5000–5100 is refused.
        if (cfg.ServerPort >= start && cfg.ServerPort <= end)
        {
            AddSystemMessage($"Range {start}–{end} conflicts with server port {cfg.ServerPort}.");
            return;
        }

        cfg.PortRangeStart = start;
        cfg.PortRangeEnd = end;
        cfg.Save();
        AddSystemMessage($"Port range set to {start}–{end}.");
    }

    private void ShowConfiguration()
    {
        // Read fresh from disk, so the output reflects saved values instead of this instance's
        // copy.
        var s = AppSettings.Load();
        AddSystemMessage("=== Current Configuration ===");
        AddSystemMessage("");
        AddSystemMessage("Test Settings:");
        AddSystemMessage($"  Host:        {s.Host}");
        AddSystemMessage($"  Port:        {s.Port}");
        AddSystemMessage($"  Server Port: {s.ServerPort}");
        if (s.PortRangeStart > 0 && s.PortRangeEnd > 0)
            AddSystemMessage($"  Port Range:  {s.PortRangeStart}–{s.PortRangeEnd}");
        else
            AddSystemMessage($"  Port Range:  (OS-assigned)");
        AddSystemMessage($"  Protocol:    {s.SelectedProtocol}");
        AddSystemMessage($"  Direction:   {s.SelectedDirection}");
        AddSystemMessage($"  Duration:    {s.DurationValue} {s.SelectedDurationUnit}");
        AddSystemMessage($"  Streams:     {s.Streams}");
        // Packet size and the DF bit are shown only for UDP or Both protocols.
        if (s.SelectedProtocol is TestProtocol.UDP or TestProtocol.Both)
        {
            AddSystemMessage($"  Packet Size: {s.PacketSize}");
            AddSystemMessage($"  DF Bit:      {(s.DontFragment ? "On" : "Off")}");
        }
        AddSystemMessage($"  Pattern:     {s.SelectedPattern}");
        if (s.SelectedPattern == DataPattern.Custom)
            AddSystemMessage($"  Custom Byte: 0x{s.CustomByte:X2}");
        AddSystemMessage("");
        AddSystemMessage("Thresholds (Pass/Fail):");
        AddSystemMessage($"  Latency:     <= {s.LatencyThresholdMs} ms");
        AddSystemMessage($"  Jitter:      <= {s.JitterThresholdMs} ms");
        AddSystemMessage($"  Packet Loss: <= {s.PacketLossThreshold}%");
        AddSystemMessage($"  Integrity:   <= {s.IntegrityThreshold} corrupt");
        AddSystemMessage("");
        AddSystemMessage("Results:");
        AddSystemMessage($"  Save PDF:    {(s.SaveResults ? "Yes" : "No")}");
        AddSystemMessage($"  Save Path:   {(string.IsNullOrEmpty(s.SaveResultsPath) ? "(default)" : s.SaveResultsPath)}");
        AddSystemMessage("");
        AddSystemMessage("Display:");
        AddSystemMessage($"  Chart Style: {s.ChartStyle}");
        AddSystemMessage("");
        AddSystemMessage("Chat Profile:");
        AddSystemMessage($"  Name:        {(string.IsNullOrEmpty(s.ChatDisplayName) ? "(not set)" : s.ChatDisplayName)}");
        AddSystemMessage($"  Color:       {s.ChatColor}");
        AddSystemMessage($"  Emoji:       {(string.IsNullOrEmpty(s.ChatEmoji) ? "(not set)" : s.ChatEmoji)}");
    }

    private void HandleResetCommand(string? arg)
    {
        // "/reset confirm" succeeds only within 30 seconds after a bare "/reset" armed it, and it
        // disarms on success, so each reset needs a new arm. Any other argument re-arms.
        if (arg?.Trim().Equals("confirm", StringComparison.OrdinalIgnoreCase) == true)
        {
            // An unarmed state holds MinValue, so the difference is far beyond the window and the
            // confirm is refused.
            if (DateTime.UtcNow - _resetArmedAtUtc <= ResetConfirmWindow)
            {
                _resetArmedAtUtc = DateTime.MinValue;
                ResetSettings();
            }
            else
            {
                AddSystemMessage("Nothing to confirm — type /reset first.");
            }
            return;
        }

        _resetArmedAtUtc = DateTime.UtcNow;
        AddSystemMessage("This resets ALL settings (test config, thresholds, chat profile) to defaults.");
        AddSystemMessage($"Type /reset confirm within {ResetConfirmWindow.TotalSeconds:F0} seconds to proceed.");
    }

    private void ResetSettings()
    {
        // Writes a default-constructed settings object and reloads it, so _settings and the
        // multicast profile match what is on disk.
        var defaultSettings = new AppSettings();
        defaultSettings.Save();
        _settings = AppSettings.Load();
        SyncProfileToMulticast();
        // Lets other parts of the app refresh their own copies after the reset.
        OnSettingsReset?.Invoke();
        AddSystemMessage("All settings reset to defaults.");
        AddSystemMessage($"Tip: Use /show to see current configuration.");
    }

    /// <summary>
    /// Case-insensitive, so "Red" and "RED" resolve too. Some names map to the same hex value.
    /// </summary>
    private static readonly Dictionary<string, string> NamedColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = "#FF0000", ["green"] = "#00FF00", ["blue"] = "#0000FF",
        ["yellow"] = "#FFFF00", ["cyan"] = "#00FFFF", ["magenta"] = "#FF00FF",
        ["orange"] = "#FFA500", ["pink"] = "#FF69B4", ["purple"] = "#800080",
        ["lime"] = "#00FF00", ["gold"] = "#FFD700", ["coral"] = "#FF7F50",
        ["salmon"] = "#FA8072", ["tomato"] = "#FF6347", ["teal"] = "#008080",
        ["aqua"] = "#00FFFF", ["navy"] = "#000080", ["maroon"] = "#800000",
        ["olive"] = "#808000", ["silver"] = "#C0C0C0", ["gray"] = "#808080",
        ["grey"] = "#808080",
    };

    private static readonly TimeSpan ResetConfirmWindow = TimeSpan.FromSeconds(30);
    private DateTime _resetArmedAtUtc = DateTime.MinValue;

    /// <summary>
    /// Named colors win. Other input gets a '#' prefix if missing and is checked by WPF's
    /// ColorConverter, which throws on text it cannot parse; that is caught and returned as null.
    /// Example: "ff8800" becomes "#FF8800".
    /// </summary>
    private static string? ResolveColor(string input)
    {
        if (NamedColors.TryGetValue(input, out var hex))
            return hex;
        var val = input.StartsWith('#') ? input : "#" + input;
        try
        {
            ColorConverter.ConvertFromString(val);
            return val.ToUpperInvariant();
        }
        catch
        {
            return null;
        }
    }

    [RelayCommand]
    private async Task ConnectDirectPeer()
    {
        // Does nothing before Start or with an empty box. The box is cleared before connecting, so
        // a failed attempt must be retyped.
        if (string.IsNullOrWhiteSpace(DirectIp) || _direct == null) return;

        var ip = DirectIp.Trim();
        DirectIp = "";

        AddSystemMessage($"Connecting to {ip}:45679 ...");
        try
        {
            await _direct.ConnectAsync(ip, 7201);
            AddSystemMessage($"Connected to {ip}:45679 (direct TCP)");
        }
        catch (Exception ex)
        {
            // Failures are reported as a chat line instead of being thrown to the command.
            AddSystemMessage($"Connect failed: {ex.Message}");
        }
    }

    public async Task AutoConnectAsync(string remoteIp, int serverPort = 7201)
    {
        // Loopback targets are skipped, and any connect error is swallowed, so callers never see
        // an exception from here.
        if (remoteIp == "127.0.0.1" || remoteIp == "localhost") return;
        if (_direct == null) return;
        try
        {
            await _direct.ConnectAsync(remoteIp, serverPort);
        }
        catch { }
    }

    /// <summary>
    /// Disposes both services. Calls made after this still reach the disposed instances, because
    /// the fields are not cleared.
    /// </summary>
    public void Dispose()
    {
        _multicast?.Dispose();
        _direct?.Dispose();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// One row of the slash-hint popup: the usage text and a short description.
/// </summary>
public class SlashHint
{
    public string Command { get; set; } = "";
    public string Description { get; set; } = "";
}
