/*
 * Decides whether the current state may forward shared traffic and keeps the host-level
 * protections in step with tunnel changes. ApplyProtectionPolicy refreshes the entitlement, runs
 * the forwarding policy, stores the resulting snapshot and saves preferences, and most public
 * actions end by calling it. The leak-guard helpers engage the guard on a tunnel adapter after a
 * connect. They release it only when neither WireGuard nor OpenVPN is still Connected, and they
 * log failures rather than throw. The held-internet helpers narrow an active hold to a profile's
 * servers before a connect, then release it or restore it in full, and the endpoint readers supply
 * those servers from the profile text.
 */
using Service.OpenVpn.Profiles;
using Service.WireGuard.Profiles;
using Shared.Contracts;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace Service.Host.Orchestration;

/// <summary>
/// Forwarding protection policy, the host leak guard and tunnel endpoint extraction.
/// </summary>
public sealed partial class RuntimeCoordinator
{
    /// <summary>
    /// Evaluates whether the current runtime state is allowed to forward private traffic, records
    /// the resulting snapshot and persists the preferences.
    /// </summary>
    private RuntimeSnapshot ApplyProtectionPolicy(RuntimeSnapshot snapshot, string category, string fallbackReason)
    {
        // Entitlement is re-read on every pass, and the hotspot adapter receives the sharing
        // settings only while the app may be used; otherwise it is given null.
        snapshot = snapshot with { Entitlement = _entitlementService.Evaluate() };
        _hotspotAdapter.UseSharingSettings(snapshot.Entitlement.CanUseApp
            ? snapshot.Entitlement.Sharing
            : null);

        // A VPN-backed hotspot with a healthy path but no device carrying traffic counts as degraded.
        var hasNoConnectedDevices = IsVpnSharingMode(snapshot) &&
            snapshot.HotspotState == HotspotOperationalState.On &&
            snapshot.PathHealth == PathHealthState.Healthy &&
            !_hotspotAdapter.IsCarryingClients;

        // The downgrade happens before the policy runs so the evaluator sees it. For example, a
        // WireGuard share with the hotspot On, a Healthy path and no client traffic becomes
        // Degraded here.
        if (hasNoConnectedDevices)
        {
            snapshot = snapshot with { PathHealth = PathHealthState.Degraded };
        }

        var evaluation = _forwardingPolicyEvaluator.Evaluate(snapshot);
        // The idle-hotspot message replaces the evaluator's own reason only when this pass did the
        // downgrade and forwarding is still refused.
        var reason = hasNoConnectedDevices && !evaluation.CanForwardTraffic
            ? MessageResources.HotspotIdleUnprotectedReason
            : evaluation.Reason;
        // Issues and the error summary are emptied whenever forwarding is allowed, so a reason
        // from an earlier pass does not linger.
        var updated = snapshot with
        {
            ProtectionState = evaluation.ProtectionState,
            RecentIssues = evaluation.CanForwardTraffic ? [] : [reason],
            LastErrorSummary = evaluation.CanForwardTraffic ? null : reason
        };

        // The transition summary and the log entry use the caller's category and fallback text,
        // not the policy reason.
        _stateStore.ApplySnapshot(updated, _transitionRecorder.BuildSummary(category, fallbackReason));
        _diagnosticLog.Record(category, fallbackReason);

        // Because of this save, every action that goes through this method also updates the
        // restore record, including whether the hotspot comes back on launch.
        PersistPreferences(updated);

        return updated;
    }

    private void EngageVpnLeakGuard(string tunnelAdapterName, IReadOnlyList<TunnelEndpoint> peerEndpoints)
    {
        // A blank adapter name leaves the guard as it is.
        if (string.IsNullOrWhiteSpace(tunnelAdapterName))
        {
            return;
        }

        try
        {
            _hostLeakGuard.Engage(tunnelAdapterName, peerEndpoints);
        }
        catch (Exception ex)
        {
            // The failure is only logged, and the connect that called this still completes without
            // the guard.
            _diagnosticLog.Record("LeakGuard", $"Could not engage the leak guard for '{tunnelAdapterName}' ({ex.Message}); sharing continues without it.");
        }
    }

    private void ReleaseVpnLeakGuardIfNeeded(WireGuardStatus wireGuard, OpenVpnStatus openVpn)
    {
        // Only the WireGuard and OpenVPN states are consulted, and the guard stays engaged while
        // either one is Connected.
        if (wireGuard.ConnectionState == TunnelConnectionState.Connected)
        {
            return;
        }

        if (openVpn.ConnectionState == TunnelConnectionState.Connected)
        {
            return;
        }

        try
        {
            _hostLeakGuard.Release();
        }
        catch (Exception ex)
        {
            _diagnosticLog.Record("LeakGuard", "Could not release the leak guard (" + ex.Message + ").");
        }
    }

    /// <summary>
    /// While the internet is held, a connect narrows the hold so the VPN's servers get through.
    /// </summary>
    private void NarrowHeldInternet(IReadOnlyList<TunnelEndpoint> vpnServers)
    {
        // With no active hold nothing changes, so a connect never creates a hold.
        if (_internetHold.IsActive)
        {
            _internetHold.NarrowForConnect(vpnServers);
        }
    }

    /// <summary>
    /// A connected VPN releases a held internet; a failed connect puts the full hold back.
    /// </summary>
    private void SettleHeldInternet(bool connected)
    {
        if (!_internetHold.IsActive)
        {
            return;
        }

        if (connected)
        {
            // A connected tunnel ends the hold entirely.
            _internetHold.Release();
            _diagnosticLog.Record("LeakGuard", "A VPN is connected; the internet is no longer held.");
        }
        else
        {
            // Engage puts back the full hold that NarrowHeldInternet loosened before the failed
            // connect.
            _internetHold.Engage();
        }
    }

    private IReadOnlyList<TunnelEndpoint> GetWireGuardTunnelEndpoints(WireGuardProfile profile)
    {
        try
        {
            // Peers without an endpoint host are skipped, so a profile with none yields an empty
            // list.
            return WireGuardConfigParser.Parse(profile.ConfigText).Peers
                .Where(peer => peer.EndpointHost is not null)
                .Select(peer => new TunnelEndpoint(peer.EndpointHost!, peer.EndpointPort))
                .ToArray();
        }
        catch (Exception ex)
        {
            // A parse failure gives an empty list instead of throwing, so the connect still goes
            // ahead.
            _diagnosticLog.Record("LeakGuard", "Could not read the WireGuard peer endpoints (" + ex.Message + ").");
            return [];
        }
    }

    private IReadOnlyList<TunnelEndpoint> GetOpenVpnTunnelEndpoints(OpenVpnProfile profile)
    {
        try
        {
            return OpenVpnConfigParser.Parse(profile.ConfigText).Remotes
                .Select(remote => new TunnelEndpoint(remote.Host, remote.Port))
                .ToArray();
        }
        catch (Exception ex)
        {
            // As with WireGuard, a parse failure gives an empty list and does not stop the
            // connect.
            _diagnosticLog.Record("LeakGuard", "Could not read the OpenVPN remotes (" + ex.Message + ").");
            return [];
        }
    }
}
