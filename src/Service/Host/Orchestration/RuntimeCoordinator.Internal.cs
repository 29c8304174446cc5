/*
 * Internal helpers shared by the coordinator's actions cover restored-upstream matching, the VPN
 * share-mode test, entitlement enforcement, guarded release actions, transient tunnel-failure
 * classification and writing the restore record. EvaluateEntitlement tears down active sharing
 * once the app may no longer be used, while EnsureEntitled refuses new actions in that case.
 * PersistPreferences keeps _persistedPreferences equal to the record it last saved.
 */
using Service.Host.Startup;
using Shared.Contracts;
using Shared.Contracts.Billing;
using Shared.Contracts.Runtime;

namespace Service.Host.Orchestration;

// Internal helpers: restored-upstream matching and sharing modes.
// See RuntimeCoordinator.cs for the public API and primary state.
public sealed partial class RuntimeCoordinator
{
    /// <summary>
    /// This is only valid while _persistedPreferences is set, and RestorePreviousSession calls it
    /// only after its null check.
    /// </summary>
    private bool IsRestoredUpstream(UpstreamSelection selection) =>
        string.Equals(selection.AdapterId, _persistedPreferences!.SelectedUpstreamId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// WireGuard, OpenVPN and External count as VPN-backed, and any other share mode does not.
    /// </summary>
    private static bool IsVpnSharingMode(RuntimeSnapshot snapshot) =>
        snapshot.ShareMode is ShareMode.WireGuard or ShareMode.OpenVpn or ShareMode.External;
}

// Entitlement, transient-failure and persistence internals.
public sealed partial class RuntimeCoordinator
{
    /// <summary>
    /// Stops the hotspot and every tunnel when the app may no longer be used.
    /// </summary>
    private void EvaluateEntitlement()
    {
        var evaluation = _entitlementService.Evaluate();
        if (evaluation.CanUseApp)
        {
            return;
        }

        var snapshot = GetSnapshot();
        // For the hotspot, Starting counts as active. For tunnels, any state other than
        // Disconnected, including Unhealthy, counts as active.
        var hotspotActive = snapshot.HotspotState is HotspotOperationalState.Starting or HotspotOperationalState.On;
        var wireGuardActive = snapshot.WireGuard.ConnectionState != TunnelConnectionState.Disconnected;
        var openVpnActive = snapshot.OpenVpn.ConnectionState != TunnelConnectionState.Disconnected;
        var externalActive = snapshot.External.ConnectionState != TunnelConnectionState.Disconnected;

        // Nothing is logged when nothing is active, so an idle app that may not be used writes no
        // entry on each pass.
        if (!hotspotActive && !wireGuardActive && !openVpnActive && !externalActive)
        {
            return;
        }

        _diagnosticLog.Record(
            "ForwardingPolicy",
            $"Sharing and forwarding were blocked: {evaluation.Reason}.");

        // Each teardown is guarded separately, so a failing hotspot stop does not keep the tunnels
        // up. Each teardown also runs its own ApplyProtectionPolicy and saves preferences.
        if (hotspotActive)
        {
            RunGuarded("Hotspot", () => StopHotspot());
        }

        if (wireGuardActive)
        {
            RunGuarded("WireGuard", () => DisconnectWireGuard());
        }

        if (openVpnActive)
        {
            RunGuarded("OpenVPN", () => DisconnectOpenVpn());
        }

        if (externalActive)
        {
            RunGuarded("ExternalVpn", () => DetachExternalVpn());
        }
    }

    /// <summary>
    /// Throws when the app may not be used for the requested action.
    /// </summary>
    private void EnsureEntitled(string category, string action)
    {
        var entitlement = _entitlementService.Evaluate();
        // The sharing settings are updated before the check, so a refused action still clears them
        // on the adapter.
        _hotspotAdapter.UseSharingSettings(entitlement.CanUseApp ? entitlement.Sharing : null);
        if (entitlement.CanUseApp)
        {
            return;
        }

        _diagnosticLog.Record(category, "Cannot " + action + ": " + entitlement.Reason);
        throw new EntitlementRequiredException(entitlement.Reason);
    }

    private void RunGuarded(string category, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // The failure is logged and the caller continues as if the action had run.
            _diagnosticLog.Record(category, $"Release action failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Recognises a tunnel that dropped while it was being shared, together with the grace
    /// period allowed before sharing is shut down.
    /// </summary>
    private static (string Reason, TimeSpan Duration)? ClassifyTransientInterfaceFailure(RuntimeSnapshot snapshot)
    {
        // In OpenVpn mode, a Disconnected status that still has an active profile and a connect
        // time counts as a restart and gets the 45-second grace. Without ConnectedAt it is not
        // classified.
        return snapshot.ShareMode switch
        {
            ShareMode.OpenVpn when snapshot.OpenVpn is
                {
                    ConnectionState: TunnelConnectionState.Disconnected,
                    ActiveProfileId: not null,
                    ConnectedAt: not null
                } =>
                (MessageResources.OpenVpnRestartGraceReason, TunnelRestartGracePeriod),
            ShareMode.WireGuard when snapshot.WireGuard is
                {
                    // WireGuard needs only a Disconnected state with an active profile id, and no
                    // connect time is checked.
                    ConnectionState: TunnelConnectionState.Disconnected,
                    ActiveProfileId: not null
                } =>
                (MessageResources.WireGuardRestartGraceReason, TunnelRestartGracePeriod),
            ShareMode.External when snapshot.External is
                {
                    // An external VPN must still be attached with its adapter reported down, and
                    // it gets the 10-second lifetime.
                    ConnectionState: not TunnelConnectionState.Disconnected,
                    IsAdapterDown: true
                } =>
                (MessageResources.ExternalVpnAttachmentChangeGraceReason, TransientInterfaceFailureLifetime),
            _ => null
        };
    }

    private void PersistPreferences(RuntimeSnapshot current, bool? launchOnStartup = null, bool? autoStartService = null)
    {
        // RestoreHotspotOnLaunch is true for both Starting and On. Launch flags passed as null
        // keep the previously persisted values, or false when nothing was persisted.
        var record = new StartupRestoreRecord(
            _hotspotSsid,
            _hotspotPassword,
            RestoreHotspotOnLaunch: current.HotspotState is HotspotOperationalState.Starting or HotspotOperationalState.On,
            current.ShareMode,
            current.SelectedUpstream?.AdapterId,
            current.WireGuard.ActiveProfileId,
            LaunchOnStartup: launchOnStartup ?? (_persistedPreferences?.LaunchOnStartup ?? false),
            AutoStartService: autoStartService ?? (_persistedPreferences?.AutoStartService ?? false),
            DateTimeOffset.UtcNow);

        // The cached record is replaced before the save, so it reflects this call even if Save
        // throws.
        _persistedPreferences = record;
        _startupRestoreService.Save(record);
    }
}
