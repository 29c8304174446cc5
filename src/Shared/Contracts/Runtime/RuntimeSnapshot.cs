/*
 * Immutable records hold one point-in-time view of the runtime: hotspot, sharing, protection, path
 * health and per-tunnel status. OpenVpn, External and Entitlement are init-only properties that
 * start disconnected or not evaluated, so the positional constructor need not supply them, and
 * `with` expressions can vary them.
 */
using Shared.Contracts.Billing;

namespace Shared.Contracts.Runtime;

public sealed record RuntimeSnapshot(
    HotspotOperationalState HotspotState,
    ShareMode ShareMode,
    ProtectionState ProtectionState,
    PathHealthState PathHealth,
    WireGuardStatus WireGuard,
    UpstreamSelection? SelectedUpstream,
    IReadOnlyList<string> RecentIssues,
    string? LastErrorSummary)
{
    public OpenVpnStatus OpenVpn { get; init; } = OpenVpnStatus.Disconnected;

    public ExternalTunnelStatus External { get; init; } = ExternalTunnelStatus.Disconnected;

    public EntitlementSnapshot Entitlement { get; init; } = EntitlementSnapshot.NotEvaluated;

    /// <summary>
    /// Starts from the most restrictive state: hotspot off, protection blocked, no upstream, an
    /// empty issue list and a disconnected WireGuard tunnel; the init-only properties keep their
    /// defaults.
    /// </summary>
    public static RuntimeSnapshot CreateDefault() =>
        new(
            HotspotState: HotspotOperationalState.Off,
            ShareMode: Shared.Contracts.Runtime.ShareMode.Direct,
            ProtectionState: Shared.Contracts.Runtime.ProtectionState.Blocked,
            PathHealth: PathHealthState.Unknown,
            WireGuard: new WireGuardStatus(
                ConnectionState: TunnelConnectionState.Disconnected,
                ActiveProfileId: null,
                LastHandshakeAt: null,
                IsExpectedRouteActive: false),
            SelectedUpstream: null,
            RecentIssues: Array.Empty<string>(),
            LastErrorSummary: null);
}

/// <summary>
/// LastError is outside the positional parameters, so CreateDefault leaves it null.
/// </summary>
public sealed record WireGuardStatus(
    TunnelConnectionState ConnectionState,
    string? ActiveProfileId,
    DateTimeOffset? LastHandshakeAt,
    bool IsExpectedRouteActive)
{
    /// <summary>Why the last connect failed; null otherwise.</summary>
    public string? LastError { get; init; }
}

public sealed record OpenVpnStatus(
    TunnelConnectionState ConnectionState,
    string? ActiveProfileId,
    string? AdapterName,
    string? AssignedAddress,
    DateTimeOffset? ConnectedAt,
    bool IsExpectedRouteActive,
    string? LastError)
{
    /// <summary>
    /// A single shared instance, used as the OpenVpn default; immutability lets snapshots share it.
    /// </summary>
    public static readonly OpenVpnStatus Disconnected = new(
        ConnectionState: TunnelConnectionState.Disconnected,
        ActiveProfileId: null,
        AdapterName: null,
        AssignedAddress: null,
        ConnectedAt: null,
        IsExpectedRouteActive: false,
        LastError: null);
}
