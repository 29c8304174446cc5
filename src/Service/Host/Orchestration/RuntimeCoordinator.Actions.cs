/*
 * ReEvaluatePath is the recurring pass that reconciles stored state with the hotspot radio, the
 * network inventory and the tunnels, then decides whether forwarding continues, pauses or shuts
 * down. It applies entitlement first and handles a hotspot stopped or started outside the app. It
 * then refreshes the upstream and the active tunnel's status, re-evaluates path health and runs
 * ApplyProtectionPolicy. The result is either suspended and checked against the grace period,
 * resumed when a suspended share's path is Ready again, or returned as is. The other members
 * follow an external VPN that moved adapters and expose client-list and diagnostics operations.
 */
using Service.Diagnostics.Export;
using Service.NetworkMonitor.Adapters;
using Shared.Contracts;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace Service.Host.Orchestration;

/// <summary>
/// Path re-evaluation and client-list actions.
/// </summary>
public sealed partial class RuntimeCoordinator
{
    public RuntimeSnapshot ReEvaluatePath()
    {
        // EvaluateEntitlement may stop the hotspot and disconnect tunnels, so the snapshot is read
        // only after it runs.
        EvaluateEntitlement();

        var upstreams = _networkAdapterInventory.GetKnownAdapters();
        var snapshot = GetSnapshot();
        string? autoStopReason = null;
        // The live radio state is compared with the stored state to detect changes made outside
        // the app.
        var currentHotspotState = _hotspotAdapter.GetState();

        // The hotspot went down outside this app. A suspended share has nothing left to resume.
        if (currentHotspotState == HotspotOperationalState.Off
            && snapshot.HotspotState is HotspotOperationalState.On or HotspotOperationalState.Starting)
        {
            // Stopping the scanner and clearing both flags means nothing tries to resume or keep a
            // radio that is already down.
            _clientScanner.Stop();
            _resumeSharingWhenReady = false;
            _hotspotConnectedSince = null;
            snapshot = snapshot with { HotspotState = HotspotOperationalState.Off };
            _diagnosticLog.Record("ForwardingPolicy", "Hotspot turned off automatically — the hotspot adapter is no longer running. Check the Hotspot tab for details, then restart manually.");
        }
        else if (currentHotspotState == HotspotOperationalState.On && _hotspotConnectedSince == null)
        {
            // A running hotspot that this app did not start is turned off.
            RunGuarded("Hotspot", () => _hotspotAdapter.Stop());
            // The scanner is stopped even if the adapter stop failed, and the stored state takes
            // whatever the adapter reports afterwards.
            _clientScanner.Stop();
            snapshot = snapshot with { HotspotState = _hotspotAdapter.GetState() };
            // The reason is held until after ApplyProtectionPolicy, which would otherwise
            // overwrite the error summary.
            autoStopReason = "The hotspot was turned off because it was not started by this app.";
            _diagnosticLog.Record("ForwardingPolicy", "Stopped a hotspot that was running without having been started here.");
        }

        // An external share keeps its selection here, and DetectExternalVpnTransition rebuilds it
        // below from the adapter status.
        var upstreamToApply = snapshot.ShareMode == ShareMode.External
            ? snapshot.SelectedUpstream
            : _upstreamCandidateEvaluator.RefreshSelectedUpstream(snapshot.SelectedUpstream, upstreams);

        // Only a non-null refresh that differs from the current selection replaces it; a null
        // result keeps the previous selection.
        if (upstreamToApply is not null && upstreamToApply != snapshot.SelectedUpstream)
        {
            snapshot = snapshot with { SelectedUpstream = upstreamToApply };
            if (!upstreamToApply.IsHealthy)
            {
                _diagnosticLog.Record("NetworkAdapters", "The selected direct upstream is no longer healthy.");
            }
        }

        // Only the tunnel of the active share mode is queried, and the other tunnels keep their
        // stored statuses.
        var refreshedWireGuard = snapshot.ShareMode == ShareMode.WireGuard
            ? _wireGuardTunnelService.GetStatus()
            : snapshot.WireGuard;

        var refreshedOpenVpn = snapshot.ShareMode == ShareMode.OpenVpn
            ? _openVpnTunnelService.GetStatus()
            : snapshot.OpenVpn;

        var refreshedExternal = snapshot.External;
        // An external share is re-detected only while it is still attached in the stored state.
        if (snapshot.ShareMode == ShareMode.External
            && snapshot.External.ConnectionState != TunnelConnectionState.Disconnected)
        {
            (refreshedExternal, var refreshedUpstream) = DetectExternalVpnTransition(snapshot);
            snapshot = snapshot with { SelectedUpstream = refreshedUpstream };
        }

        var pathHealth = _upstreamCandidateEvaluator.EvaluatePathHealth(
            snapshot.SelectedUpstream,
            snapshot.ShareMode,
            refreshedWireGuard,
            refreshedOpenVpn,
            refreshedExternal);

        var refreshed = snapshot with
        {
            PathHealth = pathHealth,
            WireGuard = refreshedWireGuard,
            OpenVpn = refreshedOpenVpn,
            External = refreshedExternal
        };

        var updated = ApplyProtectionPolicy(
            refreshed,
            "Discovery",
            "Runtime snapshot refreshed.");
        if (autoStopReason is not null)
        {
            // The auto-stop reason is stored over the policy result so the user sees why the
            // hotspot went off.
            updated = updated with
            {
                LastErrorSummary = autoStopReason,
                RecentIssues = [autoStopReason]
            };
            _stateStore.ApplySnapshot(updated, "Hotspot turned off during path re-evaluation.");
        }

        // The unsafe timer resets as soon as a pass sees a safe path, so the grace period measures
        // only an unbroken unsafe run.
        if (!HasUnsafePath(updated))
        {
            _pathUnsafeSince = null;
        }

        // A dropped tunnel qualifies even when protection is not Blocked. In that case
        // SuspendIfUnprotected returns the snapshot unchanged and only the grace check applies.
        if (IsBlockedWithHotspotOn(updated) || ClassifyTransientInterfaceFailure(updated).HasValue)
        {
            return ShutDownAfterGracePeriod(SuspendIfUnprotected(
                updated,
                "Forwarding blocked during path re-evaluation.",
                "Forwarding is blocked until a protected path is available; the hotspot stays on."));
        }

        // Forwarding was suspended with the hotspot left on; resume it once the path is ready again.
        if (updated.ProtectionState == ProtectionState.Ready && _resumeSharingWhenReady)
        {
            // Forwarding resumes on the current upstream, and the stored hotspot state is set On
            // again. The flag is cleared so this happens once per suspension.
            _hotspotAdapter.ReconfigureSharing(updated.SelectedUpstream?.DisplayName);
            _clientScanner.Start();
            _stateStore.ApplySnapshot(updated with { HotspotState = HotspotOperationalState.On }, HotspotDefaults.ForwardingResumedSummary);
            _diagnosticLog.Record("ForwardingPolicy", MessageResources.ForwardingResumedMessage);
            _resumeSharingWhenReady = false;
            return _stateStore.GetSnapshot();
        }

        return updated;
    }

    private (ExternalTunnelStatus Status, UpstreamSelection Selection) DetectExternalVpnTransition(RuntimeSnapshot snapshot)
    {
        // A Disconnected report means the adapter has gone. The attachment is kept but marked
        // Unhealthy and unreachable instead of being dropped.
        var current = _externalVpnAdapter.GetStatus();
        if (current.ConnectionState == TunnelConnectionState.Disconnected)
        {
            current = snapshot.External with
            {
                ConnectionState = TunnelConnectionState.Unhealthy,
                IsReachable = false,
                LastError = "The external VPN adapter is no longer present."
            };
        }

        var adapterName = current.AdapterName;
        // A name that differs from the selected upstream's display name means the VPN now runs on
        // another adapter, so the hotspot is rebound to it.
        if (adapterName is not null
            && !string.Equals(adapterName, snapshot.SelectedUpstream?.DisplayName, StringComparison.OrdinalIgnoreCase))
        {
            _diagnosticLog.Record("ExternalVpn", $"The attached VPN moved to '{adapterName}'; rebinding the tunnel.");
            _hotspotAdapter.SetUnownedTunnel(adapterName);

            if (snapshot.HotspotState == HotspotOperationalState.On)
            {
                _hotspotAdapter.ReconfigureSharing(adapterName);
            }
        }

        // The guard is engaged on every pass while the adapter has an address, and
        // EngageVpnLeakGuard logs rather than throws if that fails.
        if (adapterName is not null && current.AssignedAddress is not null)
        {
            EngageVpnLeakGuard(adapterName, []);
        }

        return (current, ExternalSelection(current));
    }

    /// <summary>
    /// Replaces the current client set with the supplied list.
    /// </summary>
    public void ReplaceClients(IEnumerable<HotspotClient> clients)
    {
        _hotspotClientTracker.ReplaceClients(clients);
        _diagnosticLog.Record("Hotspot", "Client list was replaced by an external state sync.");
    }

    /// <summary>
    /// Returns the current client list.
    /// </summary>
    public IReadOnlyList<HotspotClient> RefreshClients()
    {
        return GetClients();
    }

    /// <summary>
    /// Removes a device from the client list without asking it to leave; the next live
    /// scan brings it back as a client.
    /// </summary>
    public IReadOnlyList<HotspotClient> ForgetClient(string key)
    {
        // Only the tracker entry is removed, and device controls such as a block are left
        // untouched.
        _hotspotClientTracker.Forget(key);
        _diagnosticLog.Record("Hotspot", $"Removed device '{key}'.");
        return GetClients();
    }

    /// <summary>
    /// Creates a portable diagnostics bundle for the currently known runtime state.
    /// </summary>
    public string ExportDiagnostics()
    {
        // A new exporter is built on each call over the shared diagnostic log.
        return new DiagnosticsBundleExporter(_diagnosticLog).Export();
    }
}
