using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Platform.WindowsInterop.Networking;

/// Which resolvers the forwarded DNS socket asks.
///
/// Read from the tunnel adapter on every call. Loopback addresses and the
/// hotspot's own address are filtered out; when nothing usable remains, the
/// public pair is used.
internal static class TunnelDnsServers
{
    internal static readonly IPAddress[] PublicFallback =
    [
        IPAddress.Parse("1.1.1.1"),
        IPAddress.Parse("8.8.8.8"),
    ];

    // The hotspot's own address: never used as an upstream resolver.
    private static readonly IPAddress HotspotGateway = IPAddress.Parse("192.168.137.1");

    internal static IPAddress[] Resolve(string tunnelAdapterName)
    {
        // A blank name returns the fallback without listing any adapters.
        if (string.IsNullOrWhiteSpace(tunnelAdapterName))
            return PublicFallback;

        try
        {
            // Only adapters that are up are considered. The name or description is matched without
            // regard to case, and the first match wins.
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(candidate =>
                    candidate.OperationalStatus == OperationalStatus.Up &&
                    (string.Equals(candidate.Name, tunnelAdapterName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(candidate.Description, tunnelAdapterName, StringComparison.OrdinalIgnoreCase)));

            if (adapter is null)
                return PublicFallback;

            // Only IPv4 resolvers are kept, and duplicates are removed.
            var servers = adapter.GetIPProperties().DnsAddresses
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                .Where(address => !IPAddress.IsLoopback(address) && !address.Equals(HotspotGateway))
                .Distinct()
                .ToArray();

            // The result is never empty. The fallback is one shared array, so a caller that
            // changes it changes it for every later call.
            return servers.Length > 0 ? servers : PublicFallback;
        }
        catch
        {
            return PublicFallback;
        }
    }

    internal static string Describe(IPAddress[] servers) =>
        servers.Length > 0 ? string.Join(", ", servers.Select(s => s.ToString())) : "(none)";
}
