/*
 * Guards new tunnel connections and attachments. An attached external VPN blocks any request, and
 * so does a Connecting or Connected WireGuard or OpenVPN tunnel. Otherwise, unhealthy tunnels of
 * the other kinds are disconnected so the new one can start. Each refusal is logged under the
 * requested mode's category and thrown as TunnelBusyException.
 */
using Shared.Contracts.Runtime;

namespace Service.Host.Orchestration;

public sealed partial class RuntimeCoordinator
{
    /// <summary>
    /// Refuses a new tunnel while another one is attached or connected, and clears away
    /// unhealthy tunnels of the other kinds.
    /// </summary>
    private void EnsureNotBusy(ShareMode requestedMode)
    {
        var snapshot = GetSnapshot();
        if (snapshot.External.ConnectionState != TunnelConnectionState.Disconnected)
        {
            // The wording tells apart a repeated external attach from a request for a different
            // kind of tunnel.
            var externalMessage = requestedMode == ShareMode.External
                ? "An external VPN is already attached."
                : "An external VPN is attached; detach it first.";
            _diagnosticLog.Record(CategoryFor(requestedMode), "Refused: " + externalMessage);
            throw new TunnelBusyException(externalMessage);
        }

        // Connecting counts as busy too, so a second request during a slow connect is refused.
        var wireGuardBusy = snapshot.WireGuard.ConnectionState is TunnelConnectionState.Connecting or TunnelConnectionState.Connected;
        var openVpnBusy = snapshot.OpenVpn.ConnectionState is TunnelConnectionState.Connecting or TunnelConnectionState.Connected;
        // WireGuard is the one named when both tunnels are busy.
        var busyTunnel = wireGuardBusy
            ? WireGuardTunnelLabel
            : openVpnBusy
                ? OpenVpnTunnelLabel
                : null;

        if (busyTunnel is null)
        {
            // An unhealthy tunnel of another kind is disconnected, and a failure there is only
            // logged. An unhealthy tunnel of the requested kind is left as it is.
            if (requestedMode == ShareMode.WireGuard && snapshot.OpenVpn.ConnectionState == TunnelConnectionState.Unhealthy)
            {
                RunGuarded("OpenVPN", () => _openVpnTunnelService.Disconnect());
            }

            if (requestedMode == ShareMode.OpenVpn && snapshot.WireGuard.ConnectionState == TunnelConnectionState.Unhealthy)
            {
                RunGuarded("WireGuard", () => _wireGuardTunnelService.Disconnect());
            }

            if (requestedMode == ShareMode.External && snapshot.OpenVpn.ConnectionState == TunnelConnectionState.Unhealthy)
            {
                RunGuarded("OpenVPN", () => _openVpnTunnelService.Disconnect());
            }

            if (requestedMode == ShareMode.External && snapshot.WireGuard.ConnectionState == TunnelConnectionState.Unhealthy)
            {
                RunGuarded("WireGuard", () => _wireGuardTunnelService.Disconnect());
            }

            return;
        }

        // For example, requesting OpenVpn while WireGuard is Connected gives "WireGuard tunnel is
        // connected; disconnect it first."
        var busyMessage = (requestedMode == ShareMode.WireGuard && busyTunnel == WireGuardTunnelLabel)
                          || (requestedMode == ShareMode.OpenVpn && busyTunnel == OpenVpnTunnelLabel)
            ? busyTunnel + " is already connected."
            : busyTunnel + " is connected; disconnect it first.";
        _diagnosticLog.Record(CategoryFor(requestedMode), "Refused: " + busyMessage);
        throw new TunnelBusyException(busyMessage);
    }

    private static string CategoryFor(ShareMode mode)
    {
        // Any mode other than WireGuard or External is logged under OpenVPN.
        return mode switch
        {
            ShareMode.WireGuard => "WireGuard",
            ShareMode.External => "ExternalVpn",
            _ => "OpenVPN"
        };
    }
}
