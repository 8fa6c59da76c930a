/*
 * Observable chat peer whose DisplayName label is built from its name, IP, server, port,
 * direct-connection and self properties. Each change to one of those properties also raises a
 * DisplayName change notification, so bound views refresh the computed label.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SpeedTest.Models;

public partial class ChatPeer : ObservableObject
{
    public string DisplayName
    {
        get
        {
            // Falls back to the IP address when no peer name is set.
            var name = string.IsNullOrEmpty(PeerName) ? IpAddress : PeerName;
            var portPart = IsServer && string.IsNullOrEmpty(PeerName) ? $":{ServerPort}" : "";
            var serverPart = IsServer ? " (S)" : "";
            // The direct marker is left off for the local peer, which shows " (me)" instead.
            var directPart = IsDirectConnection && !IsSelf ? " (D)" : "";
            var selfPart = IsSelf ? " (me)" : "";
            return $"{name}{portPart}{serverPart}{directPart}{selfPart}";
        }
    }

    [ObservableProperty]
    private string _ipAddress = "";

    [ObservableProperty]
    private DateTime _lastHeartbeat = DateTime.UtcNow;

    [ObservableProperty]
    private bool _isDirectConnection;

    [ObservableProperty]
    private bool _isServer;

    [ObservableProperty]
    private int _serverPort = 7201;

    [ObservableProperty]
    private bool _isSelf;

    [ObservableProperty]
    private string _peerName = "";

    partial void OnIpAddressChanged(string value) => OnPropertyChanged(nameof(DisplayName));
    partial void OnIsDirectConnectionChanged(bool value) => OnPropertyChanged(nameof(DisplayName));
    partial void OnIsServerChanged(bool value) => OnPropertyChanged(nameof(DisplayName));
    partial void OnServerPortChanged(int value) => OnPropertyChanged(nameof(DisplayName));
    partial void OnIsSelfChanged(bool value) => OnPropertyChanged(nameof(DisplayName));
    partial void OnPeerNameChanged(string value) => OnPropertyChanged(nameof(DisplayName));
}
