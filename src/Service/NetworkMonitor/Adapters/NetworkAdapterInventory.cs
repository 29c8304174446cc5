/*
 * Builds the list of candidate upstream adapters from the machine's network interfaces, skipping
 * loopback and any tunnel interface whose name or description lacks a VPN token. Each interface is
 * classified by name tokens first and interface type second. It is judged healthy when it is up
 * with a gateway, or VPN-like with at least one unicast address, and it gets a one-line summary
 * explaining that verdict. Healthy adapters sort first, then by display name. If nothing passes
 * the filter, two fixed placeholder entries are returned, so callers never get an empty list.
 */
using System.Net.NetworkInformation;
using Shared.Contracts.Runtime;

namespace Service.NetworkMonitor.Adapters;

public sealed class NetworkAdapterInventory : INetworkAdapterInventory
{
    public IReadOnlyList<UpstreamSelection> GetKnownAdapters()
    {
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter =>
                adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                (adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel || IsSupportedTunnelAdapter(adapter)))
            .Select(CreateSelection)
            .OrderByDescending(selection => selection.IsHealthy)
            .ThenBy(selection => selection.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The fallback entries use fixed ids and are not checked against any real interface; only
        // the Ethernet one is marked healthy.
        return adapters.Length > 0
            ? adapters
            :
        [
            new UpstreamSelection("ethernet-1", "Ethernet", UpstreamKind.Ethernet, true, "Fallback adapter snapshot."),
            new UpstreamSelection("wifi-1", "Wi-Fi", UpstreamKind.WiFi, false, "Wi-Fi is currently reserved for hotspot hosting.")
        ];
    }

    private static bool IsSupportedTunnelAdapter(NetworkInterface adapter)
        => IsVpnNamed(adapter);

    private static UpstreamSelection CreateSelection(NetworkInterface adapter)
    {
        var properties = adapter.GetIPProperties();
        // Gateway entries with a null address are ignored, so a list holding only nulls counts as
        // no gateway.
        var hasGateway = properties.GatewayAddresses.Any(address => address.Address is not null);
        var kind = ResolveKind(adapter);
        var hasUnicast = properties.UnicastAddresses.Count > 0;
        var vpnLike = IsVpnLike(adapter, kind);
        // Example: a VPN tunnel that is up with an address but no gateway is healthy, while an
        // Ethernet adapter that is up with an address but no gateway is not.
        var healthy = adapter.OperationalStatus == OperationalStatus.Up && (hasGateway || (vpnLike && hasUnicast));
        var summary = healthy
            ? hasGateway ? "Adapter is up with a configured gateway." : "VPN adapter is connected and ready to forward traffic."
            : BuildDiagnostic(adapter, hasGateway, kind);

        return new UpstreamSelection(adapter.Id, adapter.Name, kind, healthy, summary);
    }

    private static bool IsVpnLike(NetworkInterface adapter, UpstreamKind kind)
        => kind is UpstreamKind.WireGuard or UpstreamKind.OpenVpn or UpstreamKind.Virtual ||
           adapter.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel ||
           IsVpnNamed(adapter);

    private static UpstreamKind ResolveKind(NetworkInterface adapter)
    {
        // Name tokens win over the interface type, so an adapter whose name or description holds a
        // WireGuard token resolves to WireGuard whatever type it reports.
        if (ContainsAdapterToken(adapter, "wireguard") || ContainsAdapterToken(adapter, "wintun"))
            return UpstreamKind.WireGuard;
        if (ContainsAdapterToken(adapter, "openvpn") || ContainsAdapterToken(adapter, "tap-windows") || ContainsAdapterToken(adapter, "data channel offload"))
            return UpstreamKind.OpenVpn;

        // Ppp maps to Cellular here, yet IsVpnLike still treats every Ppp interface as VPN-like,
        // so a Ppp link that is up with an address and no gateway is healthy.
        return adapter.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => UpstreamKind.Ethernet,
            NetworkInterfaceType.Wireless80211 => UpstreamKind.WiFi,
            NetworkInterfaceType.Ppp => UpstreamKind.Cellular,
            _ => UpstreamKind.Virtual
        };
    }

    private static string BuildDiagnostic(NetworkInterface adapter, bool hasGateway, UpstreamKind kind)
    {
        if (adapter.OperationalStatus != OperationalStatus.Up)
            return kind switch
            {
                UpstreamKind.WireGuard => "WireGuard tunnel is down. Connect the VPN first.",
                UpstreamKind.OpenVpn => "OpenVPN tunnel is down. Connect the VPN first.",
                _ => $"Adapter is {adapter.OperationalStatus}."
            };

        // Reached when the adapter is up but unhealthy; for the two tunnel kinds the missing piece
        // is reported as an address rather than a gateway.
        return kind is UpstreamKind.WireGuard
            ? "WireGuard is up but has no assigned IP address yet."
            : kind is UpstreamKind.OpenVpn
                ? "OpenVPN adapter is up but has no assigned IP address yet."
                : hasGateway
                    ? "Adapter is present but not yet healthy enough to forward traffic."
                    : "Adapter has no configured gateway.";
    }

    private static bool IsVpnNamed(NetworkInterface adapter)
        => ContainsAdapterToken(adapter, "vpn") ||
           ContainsAdapterToken(adapter, "wireguard") ||
           ContainsAdapterToken(adapter, "wintun") ||
           ContainsAdapterToken(adapter, "tap-windows") ||
           ContainsAdapterToken(adapter, "data channel offload") ||
           ContainsAdapterToken(adapter, "mysterium");

    /// <summary>
    /// Matching is a case-insensitive substring test on either the name or the description, so a
    /// token such as vpn also matches longer words that contain it.
    /// </summary>
    private static bool ContainsAdapterToken(NetworkInterface adapter, string token)
        => adapter.Name.Contains(token, StringComparison.OrdinalIgnoreCase) ||
           adapter.Description.Contains(token, StringComparison.OrdinalIgnoreCase);
}
