/*
 * Declares the kinds of chat message: text, join, leave and heartbeat.
 */
namespace SpeedTest.Models
{
    public enum ChatMessageType { Text, Join, Leave, Heartbeat }
}
