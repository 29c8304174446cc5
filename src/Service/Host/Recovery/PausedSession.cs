using Shared.Contracts.Runtime;

namespace Service.Host.Recovery;

/// <summary>
/// What "Pause" tears down, and therefore everything "Resume" puts back.
/// </summary>
public sealed record PausedSession(PausedVpn Vpn, string? ExternalAdapterId, bool HotspotWasOn)
{
    /// <summary>Records what is running right now, for the stop that is about to happen.</summary>
    /// <returns><c>null</c> when nothing is running.</returns>
    public static PausedSession? Capture(RuntimeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // One VPN per session: WireGuard first, then OpenVPN, then the
        // external tunnel.
        PausedVpn vpn = IsUp(snapshot.WireGuard.ConnectionState) ? PausedVpn.WireGuard
            : IsUp(snapshot.OpenVpn.ConnectionState) ? PausedVpn.OpenVpn
            : IsUp(snapshot.External.ConnectionState) ? PausedVpn.External
            : PausedVpn.None;

        // "Up" means the hotspot the operator left running: one still coming up
        // counts (a pause mid-start should still come back), one going down or
        // off does not.
        bool hotspot = IsHotspotUp(snapshot.HotspotState);

        // AnythingRunning depends on this null: no VPN up and no hotspot up means Pause has
        // nothing to do.
        if (vpn == PausedVpn.None && !hotspot) return null;

        // The adapter id only means something for the external tunnel.
        return new PausedSession(vpn, vpn == PausedVpn.External ? snapshot.External.AdapterId : null, hotspot);
    }

    /// <summary>True when anything is running at all -- the answer to
    /// "can Pause do something?".</summary>
    public static bool AnythingRunning(RuntimeSnapshot snapshot) => Capture(snapshot) is not null;

    /// <summary>"Up" for the hotspot: one still coming up counts (a pause made
    /// while it is starting should still be undone), one going down or off
    /// does not.</summary>
    public static bool IsHotspotUp(HotspotOperationalState state)
        => state is HotspotOperationalState.Starting or HotspotOperationalState.On;

    /// <summary>
    /// Every state other than Disconnected counts as up. The hotspot is stricter and also excludes
    /// going down.
    /// </summary>
    public static bool IsUp(TunnelConnectionState state) => state != TunnelConnectionState.Disconnected;
}
