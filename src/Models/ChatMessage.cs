/*
 * Immutable chat message record; optional fields default to port 7201, black color and empty
 * strings.
 */
namespace SpeedTest.Models;

public record ChatMessage(
    string PeerIp,
    string Text,
    DateTime Timestamp,
    ChatMessageType MessageType,
    bool IsServer = false,
    int ServerPort = 7201,
    string DisplayName = "",
    string Color = "#000000",
    string Emoji = "",
    string MessageId = ""
);
