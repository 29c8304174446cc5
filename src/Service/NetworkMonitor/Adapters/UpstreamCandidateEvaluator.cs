/*
 * Chooses and re-checks the upstream adapter that shared traffic goes through, based on the
 * current ShareMode. SelectBestCandidate keeps only healthy candidates and picks the one with the
 * top Score. RefreshSelectedUpstream matches an earlier choice against a fresh adapter list by id,
 * then by kind and name, then by a single VPN-like match of the same kind. EvaluatePathHealth
 * grades the chosen upstream together with the tunnel status for the mode. None of the methods
 * keep state between calls.
 */
using Shared.Contracts.Runtime;

namespace Service.NetworkMonitor.Adapters;

public sealed class UpstreamCandidateEvaluator
{
    public UpstreamSelection? SelectBestCandidate(IEnumerable<UpstreamSelection> candidates, ShareMode shareMode)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // OrderByDescending is a stable sort, so among equal scores the first candidate in input
        // order wins; with no healthy candidates the result is null.
        return candidates
            .Where(candidate => candidate.IsHealthy)
            .OrderByDescending(candidate => Score(candidate, shareMode))
            .FirstOrDefault();
    }

    public PathHealthState EvaluatePathHealth(
        UpstreamSelection? selectedUpstream,
        ShareMode shareMode,
        WireGuardStatus wireGuardStatus,
        OpenVpnStatus? openVpnStatus = null,
        ExternalTunnelStatus? externalStatus = null)
    {
        if (selectedUpstream is null || !selectedUpstream.IsHealthy)
        {
            return PathHealthState.Unhealthy;
        }

        // In External mode only the external tunnel's IsSharable flag matters, and a missing
        // status counts as unhealthy.
        if (shareMode == ShareMode.External)
        {
            if (externalStatus is null || !externalStatus.IsSharable)
                return PathHealthState.Unhealthy;

            return PathHealthState.Healthy;
        }

        if (shareMode == ShareMode.OpenVpn)
        {
            var openVpn = openVpnStatus ?? OpenVpnStatus.Disconnected;
            if (openVpn.ConnectionState == TunnelConnectionState.Connected)
            {
                return openVpn.IsExpectedRouteActive ? PathHealthState.Healthy : PathHealthState.Degraded;
            }

            // When not connected, the result is Healthy if no profile is active and Degraded if a
            // profile is set but the tunnel is not up.
            return openVpn.ActiveProfileId is null && selectedUpstream?.IsHealthy == true
                ? PathHealthState.Healthy
                : PathHealthState.Degraded;
        }

        if (shareMode == ShareMode.WireGuard)
        {
            if (wireGuardStatus.ConnectionState == TunnelConnectionState.Connected)
            {
                return wireGuardStatus.IsExpectedRouteActive ? PathHealthState.Healthy : PathHealthState.Degraded;
            }

            return wireGuardStatus.ActiveProfileId is null && selectedUpstream?.IsHealthy == true
                ? PathHealthState.Healthy
                : PathHealthState.Degraded;
        }

        // Any other share mode needs only a healthy upstream.
        return PathHealthState.Healthy;
    }

    /// <summary>
    /// Re-evaluates the selected upstream against fresh adapter data.
    /// Returns the matching fresh adapter, or a copy marked unhealthy if
    /// the adapter disappeared.
    /// </summary>
    public UpstreamSelection? RefreshSelectedUpstream(
        UpstreamSelection? selectedUpstream,
        IEnumerable<UpstreamSelection> freshAdapters)
    {
        if (selectedUpstream is null)
            return null;

        // Materialized once because the sequence may be scanned up to three times below.
        var adapters = freshAdapters.ToArray();
        var exact = adapters.FirstOrDefault(adapter =>
            string.Equals(adapter.AdapterId, selectedUpstream.AdapterId, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
            return exact;

        // When no id matches, an adapter of the same kind with the same display name, compared
        // case-insensitively, is taken as the same one.
        var stableName = adapters.FirstOrDefault(adapter =>
            adapter.Kind == selectedUpstream.Kind &&
            string.Equals(adapter.DisplayName, selectedUpstream.DisplayName, StringComparison.OrdinalIgnoreCase));
        if (stableName is not null)
            return stableName;

        var singleLogicalVpn = FindSingleLogicalVpnMatch(selectedUpstream, adapters);
        if (singleLogicalVpn is not null)
            return singleLogicalVpn;

        // Nothing matched, so the old entry is kept but marked unhealthy; SelectBestCandidate then
        // skips it and EvaluatePathHealth returns Unhealthy for it.
        return selectedUpstream with { IsHealthy = false };
    }

    private static UpstreamSelection? FindSingleLogicalVpnMatch(
        UpstreamSelection selectedUpstream,
        IReadOnlyList<UpstreamSelection> adapters)
    {
        if (!IsVpnLike(selectedUpstream))
            return null;

        var matches = adapters
            .Where(adapter =>
                adapter.IsHealthy &&
                adapter.Kind == selectedUpstream.Kind &&
                IsVpnLike(adapter))
            .ToArray();

        // Exactly one match is required; with two healthy WireGuard adapters, for example, the
        // choice is ambiguous and null is returned.
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// A Virtual adapter counts only if its display name or diagnostic summary holds a VPN token.
    /// </summary>
    private static bool IsVpnLike(UpstreamSelection adapter)
        => adapter.Kind is UpstreamKind.WireGuard or UpstreamKind.OpenVpn ||
           (adapter.Kind is UpstreamKind.Virtual &&
            (ContainsVpnToken(adapter.DisplayName) || ContainsVpnToken(adapter.DiagnosticSummary)));

    private static bool ContainsVpnToken(string? value)
        => !string.IsNullOrWhiteSpace(value) &&
           (value.Contains("vpn", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("wireguard", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("wintun", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("tap-windows", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("data channel offload", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("mysterium", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Example: in WireGuard mode a WireGuard adapter scores 100 and Ethernet 10, so the tunnel
    /// wins; in the default branch Ethernet at 100 beats Wi-Fi at 80, Cellular at 60 and every
    /// other kind at 40.
    /// </summary>
    private static int Score(UpstreamSelection candidate, ShareMode shareMode)
    {
        if (shareMode == ShareMode.OpenVpn)
        {
            return candidate.Kind == UpstreamKind.OpenVpn ? 100 : 10;
        }

        if (shareMode == ShareMode.WireGuard)
        {
            return candidate.Kind == UpstreamKind.WireGuard ? 100 : 10;
        }

        if (shareMode == ShareMode.External)
        {
            return candidate.Kind == UpstreamKind.ExternalVpn ? 100 : 10;
        }

        return candidate.Kind switch
        {
            UpstreamKind.Ethernet => 100,
            UpstreamKind.WiFi => 80,
            UpstreamKind.Cellular => 60,
            _ => 40
        };
    }
}
