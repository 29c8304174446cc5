using Shared.Contracts.Interop;

namespace Platform.WindowsInterop.ExternalVpn;

/// <summary>
/// Sorts the adapters into VPNs another app runs and everything else, and says of each whether
/// its connection can be shared. Only a VPN that is up, has an IPv4 address and carries this PC's
/// route to the internet can: anything less would send hotspot traffic out around it.
/// </summary>
internal static class ExternalVpnClassifier
{
    private const int LoopbackType = 24;
    private const int PppType = 23;
    private const int VirtualType = 53;

    /// <summary>VPN families told apart by the adapter's name or description.</summary>
    private static readonly (string Provider, string[] Tokens)[] Providers =
    [
        ("WireGuard", ["wireguard", "wintun"]),
        ("OpenVPN", ["openvpn", "tap-windows", "data channel offload"]),
    ];

    public static IReadOnlyList<ExternalVpnCandidate> Classify(IReadOnlyList<AdapterRow> rows, uint? internetRouteInterface, bool includeAll)
    {
        var candidates = new List<ExternalVpnCandidate>();
        foreach (var row in rows)
        {
            if (row.IfType == LoopbackType)
            {
                continue;
            }

            var provider = MatchProvider(row);
            // A PPP link is a VPN connection of Windows itself; a virtual adapter that is not
            // hardware is how VPN apps (Wintun, WireGuard) present their tunnel.
            var likelyVpn = provider is not null
                            || Contains(row.Name, "vpn") || Contains(row.Description, "vpn")
                            || (!row.IsHardware && row.IfType is PppType or VirtualType);
            if (!likelyVpn && !includeAll)
            {
                continue;
            }

            var address = row.IPv4Addresses.FirstOrDefault();
            var carriesDefaultRoute = internetRouteInterface == row.IfIndex;
            var reason = !likelyVpn ? "This adapter doesn't look like a VPN. Sharing it would show your real location."
                : !row.IsUp ? "Not connected. Connect it in your VPN app."
                : address is null ? "Connected, but it has no IPv4 address yet."
                : !carriesDefaultRoute ? "This VPN doesn't carry all of this PC's internet (split tunnel), so it can't be shared."
                : "Ready to share.";
            var canShare = likelyVpn && row.IsUp && address is not null && carriesDefaultRoute;

            candidates.Add(new ExternalVpnCandidate(
                row.Id, row.Name, row.Description, ProviderNameOf(row, provider), address ?? string.Empty,
                row.IsUp, carriesDefaultRoute, likelyVpn, canShare, reason));
        }

        return candidates
            .OrderByDescending(candidate => candidate.CanShare)
            .ThenByDescending(candidate => candidate.IsLikelyVpn)
            .ThenBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>The VPN family the adapter's name or description gives away, or null.</summary>
    public static string? MatchProvider(AdapterRow row)
        => Providers.FirstOrDefault(entry => entry.Tokens.Any(token => Contains(row.Name, token) || Contains(row.Description, token))).Provider;

    /// <summary>
    /// A Windows VPN connection goes by the name the user gave it; otherwise the family, or the
    /// adapter's description, which VPN apps set to their own name.
    /// </summary>
    public static string ProviderNameOf(AdapterRow row, string? provider)
        => row.IfType == PppType ? row.Name : provider ?? row.Description;

    private static bool Contains(string value, string token)
        => value.Contains(token, StringComparison.OrdinalIgnoreCase);
}
