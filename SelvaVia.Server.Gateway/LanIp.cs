/*
 * Picks an IPv4 address for the discovery reply that other LAN devices can reach. It tries
 * interfaces with an IPv4 default gateway first, then any usable interface, then host-name
 * resolution, and finally loopback.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SelvaVia.Server.Gateway;

/// <summary>给探测回包选"局域网设备可直连"的 IPv4</summary>
public static class LanIp
{
    public static string Resolve()
    {
        // ① 第一块"非回环、有默认网关"的网卡——家用/办公真机直连首选
        string? ip = PickFromNics(requireGateway: true);
        if (ip is not null) return ip;
        // ② 第一块非回环网卡（纯局域网无网关，如实验室）
        ip = PickFromNics(requireGateway: false);
        if (ip is not null) return ip;
        // ③ 兜底：主机名解析（几乎不触发）
        foreach (var a in Dns.GetHostAddresses(Dns.GetHostName()))
            if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                return a.ToString();
        // Only reached when no non-loopback IPv4 address exists.
        return "127.0.0.1";
    }

    private static string? PickFromNics(bool requireGateway)
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            // Tunnel adapters are skipped along with loopback; interfaces that are down are
            // already skipped above.
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            var p = nic.GetIPProperties();
            if (requireGateway && !p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork)) continue;
            foreach (var u in p.UnicastAddresses)
            {
                var a = u.Address;
                // Returns the first non-loopback IPv4 unicast address, so the interface
                // enumeration order decides ties.
                if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)) return a.ToString();
            }
        }
        return null;
    }
}
