/*
 * Enumerates the machine's network adapters to report their IPv4 addresses, and turns a socket
 * endpoint into a plain address string. Each enumerating method skips adapters that are not up and
 * loopback adapters, and keeps only IPv4 unicast addresses. The methods share no state and may be
 * called in any order.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace SpeedTest.Network;

public static class NetworkHelper
{
    /// <summary>
    /// Returns one entry per IPv4 address, so an adapter with two IPv4 addresses yields two entries
    /// with the same name and index. The list is empty when no adapter qualifies.
    /// </summary>
    public static List<InterfaceInfo> GetAllInterfaceInfos()
    {
        var result = new List<InterfaceInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;

            var ipProps = nic.GetIPProperties();
            foreach (var addr in ipProps.UnicastAddresses)
            {
                if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    // The adapter's IPv4 interface index, or 0 when the adapter reports no IPv4
                    // properties.
                    int index = ipProps.GetIPv4Properties()?.Index ?? 0;
                    result.Add(new InterfaceInfo(nic.Name, addr.Address.ToString(), index));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the first qualifying address in enumeration order, and falls back to the loopback
    /// address when none exists.
    /// </summary>
    public static string GetLocalIpAddress()
    {
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var addr in ni.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    return addr.Address.ToString();
            }
        }
        return "127.0.0.1";
    }

    public static string NormalizeSourceAddress(EndPoint? endPoint)
    {
        if (endPoint is not IPEndPoint ipEndPoint)
            return "";

        var address = ipEndPoint.Address;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        return address.ToString();
    }

    public static List<string> GetAllLocalIpAddresses()
    {
        var result = new List<string>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var addr in ni.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    result.Add(addr.Address.ToString());
            }
        }
        // The list is never empty: with no qualifying adapter it holds only the loopback address.
        if (result.Count == 0)
            result.Add("127.0.0.1");
        return result;
    }
}
