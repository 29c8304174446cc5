/*
 * Hotspot-side helpers stop sharing, keep a blocked hotspot on with forwarding paused, and refuse
 * a start or tunnel change that would leave clients without a VPN path. Suspension sets
 * _resumeSharingWhenReady so ReEvaluatePath can restore forwarding later, and StopHotspot clears
 * that flag along with _hotspotConnectedSince.
 */
using Shared.Contracts;
using Shared.Contracts.Runtime;

namespace Service.Host.Orchestration;

public sealed partial class RuntimeCoordinator
{
    /// <summary>
    /// This is the grace period before sharing is shut down for a dropped tunnel, and
    /// ShutDownAfterGracePeriod also uses it as the default for an unsafe path.
    /// </summary>
    private static readonly TimeSpan TunnelRestartGracePeriod = TimeSpan.FromSeconds(45);
    /// <summary>
    /// This is the shorter grace period used when an attached external VPN's adapter is reported
    /// down.
    /// </summary>
    private static readonly TimeSpan TransientInterfaceFailureLifetime = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Stops the hotspot and client scanning, then re-applies the protection policy.
    /// </summary>
    public RuntimeSnapshot StopHotspot()
    {
        _clientScanner.Stop();
        _resumeSharingWhenReady = false;
        // Clearing the start time matters because ReEvaluatePath stops any On hotspot that has no
        // start time recorded.
        _hotspotConnectedSince = null;
        var stopped = _hotspotService.Stop(GetSnapshot());
        return ApplyProtectionPolicy(stopped, "Hotspot", "Hotspot was stopped.");
    }

    /// <summary>
    /// Keeps a blocked hotspot on but stops it forwarding traffic until the path is ready again.
    /// </summary>
    private RuntimeSnapshot SuspendIfUnprotected(RuntimeSnapshot snapshot, string summary, string message)
    {
        if (!IsBlockedWithHotspotOn(snapshot))
        {
            return snapshot;
        }

        // The stored state is forced to On because the radio stays up while forwarding is blocked.
        _hotspotAdapter.BlockForwarding();
        _stateStore.ApplySnapshot(snapshot with { HotspotState = HotspotOperationalState.On }, summary);
        _diagnosticLog.Record("ForwardingPolicy", message);
        _resumeSharingWhenReady = true;
        return _stateStore.GetSnapshot();
    }

    private static bool IsBlockedWithHotspotOn(RuntimeSnapshot snapshot) =>
        snapshot.ProtectionState == ProtectionState.Blocked
        && snapshot.HotspotState == HotspotOperationalState.On;

    private void EnsureVpnPathReady()
    {
        if (HasSafeVpnPath(GetSnapshot()))
        {
            return;
        }

        _diagnosticLog.Record("Hotspot", "Hotspot start refused: no healthy VPN path is available.");
        // The start is refused by exception before any saved hotspot settings change.
        throw new VpnRequiredException("Connect a healthy VPN before starting the hotspot.");
    }

    private void StopHotspotBeforeTunnelChange(string reason)
    {
        if (GetSnapshot().HotspotState == HotspotOperationalState.Off)
        {
            return;
        }

        _diagnosticLog.Record("Hotspot", reason + " Stopping the hotspot first.");
        // RunGuarded swallows a failed stop, so the tunnel change goes ahead regardless.
        RunGuarded("Hotspot", () => StopHotspot());
    }
}
