/*
 * Decides whether the sharing path is unsafe and shuts sharing down once it has stayed unsafe past
 * a grace period. _pathUnsafeSince holds the time an unsafe run began. ReEvaluatePath clears it on
 * a safe pass, while ShutDownAfterGracePeriod sets it, checks it against the injected clock and
 * clears it after shutting down.
 */
using Shared.Contracts;
using Shared.Contracts.Runtime;

namespace Service.Host.Orchestration;

// Unsafe-path detection and the grace period before sharing is shut down.
public sealed partial class RuntimeCoordinator
{
    private bool HasSafeVpnPath(RuntimeSnapshot snapshot)
    {
        // Only a VPN share mode with a healthy selected upstream can qualify, and path health is
        // then recomputed from the stored tunnel statuses instead of being read from the snapshot.
        if (IsVpnSharingMode(snapshot) && snapshot.SelectedUpstream is { IsHealthy: true })
        {
            return _upstreamCandidateEvaluator.EvaluatePathHealth(
                snapshot.SelectedUpstream,
                snapshot.ShareMode,
                snapshot.WireGuard,
                snapshot.OpenVpn,
                snapshot.External) == PathHealthState.Healthy;
        }

        return false;
    }

    private bool IsPathUnsafe(RuntimeSnapshot snapshot)
    {
        // With the hotspot Off or a safe VPN path, only an unhealthy selected upstream is unsafe.
        // With the hotspot not Off and no safe VPN path, the path is always unsafe.
        if (snapshot.HotspotState == HotspotOperationalState.Off || HasSafeVpnPath(snapshot))
        {
            return snapshot.SelectedUpstream is { IsHealthy: false };
        }

        return true;
    }

    private bool HasUnsafePath(RuntimeSnapshot snapshot) =>
        ClassifyTransientInterfaceFailure(snapshot).HasValue || IsPathUnsafe(snapshot);

    /// <summary>
    /// Shuts sharing down once the path has stayed unsafe for longer than its grace period.
    /// </summary>
    private RuntimeSnapshot ShutDownAfterGracePeriod(RuntimeSnapshot snapshot)
    {
        if (!HasUnsafePath(snapshot))
        {
            _pathUnsafeSince = null;
            return snapshot;
        }

        var transientFailure = ClassifyTransientInterfaceFailure(snapshot);
        // For example, the first unsafe pass at t=0 sets the start. A pass at t=30s has 30 s
        // elapsed, under the 45 s default, and returns. A pass at t=50s goes on to shut down.
        _pathUnsafeSince ??= _clock();
        var elapsed = _clock() - _pathUnsafeSince.Value;
        // A classified transient failure brings its own grace period; otherwise the 45-second
        // tunnel grace applies.
        var gracePeriod = transientFailure?.Duration ?? TunnelRestartGracePeriod;
        if (elapsed < gracePeriod)
        {
            return snapshot;
        }

        // With nothing live left to release, the timer is cleared and no cleanup runs.
        var hasLiveState = transientFailure is not null
            || snapshot.HotspotState != HotspotOperationalState.Off
            || snapshot.WireGuard.ConnectionState == TunnelConnectionState.Connected
            || snapshot.OpenVpn.ConnectionState == TunnelConnectionState.Connected
            || snapshot.External.ConnectionState != TunnelConnectionState.Disconnected;
        if (!hasLiveState)
        {
            _pathUnsafeSince = null;
            return snapshot;
        }

        var upstreamLabel = snapshot.SelectedUpstream?.DisplayName
            ?? MessageResources.LastSelectedUpstreamDisplayNameFallback;
        // ShutdownCore runs without setting _isShuttingDown, so a later application Shutdown still
        // performs its own cleanup.
        var completedSteps = ShutdownCore(transientFailure is null
            ? $"the path through '{upstreamLabel}' stayed unsafe"
            : transientFailure.Value.Reason);
        _pathUnsafeSince = null;

        var summary = transientFailure is null
            ? $"The path through '{upstreamLabel}' stayed unsafe for more than {TunnelRestartGracePeriod.TotalSeconds:0} seconds; sharing was shut down ({FormatCleanupSteps(completedSteps)}). Connect a healthy VPN to share again."
            : $"{transientFailure.Value.Reason} Sharing was shut down ({FormatCleanupSteps(completedSteps)}).";

        // After cleanup, the stored state is refreshed from each adapter and service instead of
        // being assumed Off.
        var shutDown = snapshot with
        {
            HotspotState = _hotspotAdapter.GetState(),
            WireGuard = _wireGuardTunnelService.GetStatus(),
            OpenVpn = _openVpnTunnelService.GetStatus(),
            External = _externalVpnAdapter.GetStatus(),
            LastErrorSummary = summary
        };

        _stateStore.ApplySnapshot(shutDown, "Sharing shut down: " + string.Join("; ", completedSteps));
        _diagnosticLog.Record(
            "Discovery",
            transientFailure is null
                ? $"Shut down sharing because the path through '{upstreamLabel}' stayed unsafe."
                : transientFailure.Value.Reason + " Sharing was shut down.");
        return _stateStore.GetSnapshot();
    }

    private static string FormatCleanupSteps(IReadOnlyList<string> steps)
    {
        // An empty step list is shown as "nothing needed releasing" rather than as an empty join.
        if (steps.Count != 0)
        {
            return string.Join(", ", steps) + " released";
        }

        return "nothing needed releasing";
    }
}
