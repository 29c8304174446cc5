namespace Platform.WindowsInterop.Networking;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

// The tunnel's DNS answer, taken from the resolvers Windows actually applies to the tunnel adapter.
internal static class TunnelDnsServers
{
    /// <summary>
    /// Returned when no usable tunnel resolver is found, keeping the result non-empty.
    /// </summary>
    internal static readonly IPAddress[] PublicFallback =
    {
        IPAddress.Parse("1.1.1.1"),
        IPAddress.Parse("8.8.8.8"),
    };

    /// <summary>
    /// Excluded so clients are never pointed at the hotspot's own gateway as resolver.
    /// </summary>
    private static readonly IPAddress HotspotGateway = IPAddress.Parse("192.168.137.1");

    // Prefers whatever the host applied to its own tethering adapter and strips anything unusable.
    // Never returns an empty array, so DHCP always supplies at least one resolver.
    internal static IPAddress[] Resolve(string tunnelAdapterName)
    {
        if (string.IsNullOrWhiteSpace(tunnelAdapterName))
            return PublicFallback;

        try
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(candidate => candidate.OperationalStatus == OperationalStatus.Up
                                          && (string.Equals(candidate.Name, tunnelAdapterName, StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(candidate.Description, tunnelAdapterName, StringComparison.OrdinalIgnoreCase)));

            // Loopback resolvers are dropped because they are unreachable from connected devices.
            var usable = adapter?.GetIPProperties().DnsAddresses
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                .Where(address => !IPAddress.IsLoopback(address) && !address.Equals(HotspotGateway))
                .Distinct()
                .ToArray();

            return usable is { Length: > 0 } ? usable : PublicFallback;
        }
        catch
        {
            return PublicFallback;
        }
    }

    /// <summary>
    /// Only for logging; "(none)" covers an empty array passed by other callers.
    /// </summary>
    internal static string Describe(IPAddress[] servers) =>
        servers.Length == 0 ? "(none)" : string.Join(", ", servers.Select(server => server.ToString()));
}
