/*
 * Immutable record pairing a network interface's name, address text and OS index.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SpeedTest.Network;

public record InterfaceInfo(string Name, string IpAddress, int InterfaceIndex);
