using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RemoteDesk.Client.Services;

/// <summary>One IPv4 address of an active adapter.</summary>
public sealed record LocalAddress(IPAddress Ip, string Adapter, bool IsVpn, bool HasGateway);

/// <summary>This machine's IPv4 addresses, as shown to the user and reported to the hub.</summary>
public static class NetworkInfo
{
    /// <summary>Every IPv4 address of an adapter that is up, except loopback and link-local (169.254.x.x).</summary>
    public static List<LocalAddress> GetAllLocalIPv4()
    {
        var list = new List<LocalAddress>();
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var props = ni.GetIPProperties();
                var hasGateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                                 && !g.Address.Equals(IPAddress.Any));
                var isVpn = IsVpnAdapter(ni);
                foreach (var u in props.UnicastAddresses)
                {
                    var ip = u.Address;
                    if (ip.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ip)) continue;
                    var b = ip.GetAddressBytes();
                    if (b[0] == 169 && b[1] == 254) continue;
                    list.Add(new LocalAddress(ip, ni.Name, isVpn, hasGateway));
                }
            }
        }
        catch (NetworkInformationException) { }
        return list;
    }

    /// <summary>The address the system routes internet traffic from; null when there is none.</summary>
    public static IPAddress? GetPrimaryIPv4()
    {
        var all = GetAllLocalIPv4();
        // Prefer an adapter with a gateway, and a physical one over a VPN.
        return (all.FirstOrDefault(a => a.HasGateway && !a.IsVpn) ?? all.FirstOrDefault(a => a.HasGateway) ?? all.FirstOrDefault())?.Ip;
    }

    /// <summary>The primary address as text, "" when there is none.</summary>
    public static string GetLocalIPv4() => GetPrimaryIPv4()?.ToString() ?? "";

    /// <summary>Name of the adapter holding ip (any family, loopback included), "" if none does.</summary>
    internal static string AdapterOf(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                if (ni.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(ip))) return ni.Name;
        }
        catch (NetworkInformationException) { }
        return "";
    }

    private static bool IsVpnAdapter(NetworkInterface ni)
    {
        if (ni.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel) return true;
        var text = (ni.Name + " " + ni.Description).ToLowerInvariant();
        return text.Contains("vpn") || text.Contains("tap-") || text.Contains("wireguard") || text.Contains("wintun");
    }
}
