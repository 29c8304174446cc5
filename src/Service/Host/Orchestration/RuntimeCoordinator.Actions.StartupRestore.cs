/*
 * Restores the user's intent from the startup-restore record, reports on it, and offers upstream
 * discovery and automatic direct-upstream selection. RestorePreviousSession, which the constructor
 * calls, loads the record into _persistedPreferences. It then reapplies the SSID, password, share
 * mode, upstream and WireGuard profile and stores the restored session as Blocked with a
 * pending-check message, so nothing is forwarded before ReEvaluatePath runs. _lastStartupAction
 * keeps the outcome for GetStartupSummary.
 */
using Service.Host.Startup;
using Shared.Contracts;
using Shared.Contracts.Runtime;

namespace Service.Host.Orchestration;

public sealed partial class RuntimeCoordinator
{
    /// <summary>
    /// Returns a lightweight summary of the persisted startup-restore state for the UI.
    /// </summary>
    public StartupRestoreSummary GetStartupSummary()
    {
        // When nothing was persisted, the share mode falls back to the live snapshot and the
        // boolean preferences fall back to false.
        return new StartupRestoreSummary(
            _persistedPreferences is not null,
            _hotspotSsid,
            _persistedPreferences?.RestoreHotspotOnLaunch ?? false,
            _persistedPreferences?.ShareMode ?? GetSnapshot().ShareMode,
            _persistedPreferences?.SelectedUpstreamId,
            _persistedPreferences?.SelectedWireGuardProfileId,
            _persistedPreferences?.LaunchOnStartup ?? false,
            _persistedPreferences?.AutoStartService ?? false,
            _persistedPreferences?.SavedAtUtc,
            _lastStartupAction,
            _startupRestoreService.GetStoragePath());
    }

    /// <summary>
    /// Loads the last saved state and reapplies only the parts that come from user intent,
    /// never from the live hotspot radio. Those are re-evaluated by the next ordinary
    /// snapshot pass.
    /// </summary>
    public RuntimeSnapshot RestorePreviousSession()
    {
        // The loaded record replaces whatever _persistedPreferences held before, including one
        // PersistPreferences wrote earlier.
        _persistedPreferences = _startupRestoreService.Load();
        if (_persistedPreferences is null)
        {
            _lastStartupAction = HotspotDefaults.StartupActionNoPreviousSession;
            return GetSnapshot();
        }

        _hotspotSsid = _persistedPreferences.HotspotSsid;
        _hotspotPassword = _persistedPreferences.HotspotPassword;

        // External shares get no upstream because no external VPN status is restored here. A saved
        // id that is not in the inventory also leaves the upstream null.
        var upstream = _persistedPreferences.SelectedUpstreamId is null ||
                       _persistedPreferences.ShareMode == ShareMode.External
            ? null
            : _networkAdapterInventory.GetKnownAdapters().FirstOrDefault(IsRestoredUpstream);
        // The WireGuard status is Disconnected with the saved profile id as its active profile, so
        // no tunnel is reported as up.
        var profile = _persistedPreferences.SelectedWireGuardProfileId is null
            ? new WireGuardStatus(TunnelConnectionState.Disconnected, null, null, false)
            : new WireGuardStatus(TunnelConnectionState.Disconnected, _persistedPreferences.SelectedWireGuardProfileId, null, false);
        var pendingCheck = "Waiting for the first path check after restoring the previous session.";
        // A hotspot that should return is marked Starting, not On. If the adapter then reports
        // Off, the next ReEvaluatePath sets it back to Off. Protection is forced to Blocked until
        // the first path check.
        var restored = GetSnapshot() with
        {
            HotspotState = _persistedPreferences.RestoreHotspotOnLaunch
                ? HotspotOperationalState.Starting
                : HotspotOperationalState.Off,
            ShareMode = _persistedPreferences.ShareMode,
            ProtectionState = ProtectionState.Blocked,
            PathHealth = upstream is null
                ? PathHealthState.Unknown
                : _upstreamCandidateEvaluator.EvaluatePathHealth(
                    upstream,
                    _persistedPreferences.ShareMode,
                    profile,
                    null,
                    null),
            WireGuard = profile,
            SelectedUpstream = upstream,
            RecentIssues = [pendingCheck],
            LastErrorSummary = pendingCheck
        };

        _stateStore.ApplySnapshot(
            restored,
            _transitionRecorder.BuildSummary("Startup", "Restored previous runtime preferences."));
        // The missing-upstream message is chosen only when an id was saved but no known adapter
        // matched it.
        _lastStartupAction = upstream is null && _persistedPreferences.SelectedUpstreamId is not null
            ? MessageResources.StartupActionRestoreUpstreamMissing
            : MessageResources.StartupActionRestoreApplied;
        _diagnosticLog.Record("Startup", _lastStartupAction);
        return restored;
    }

    /// <summary>
    /// Persists the user's launch preferences without enabling or disabling the current session.
    /// </summary>
    public void UpdateStartupPreferences(bool launchOnStartup, bool autoStartService)
    {
        // The snapshot is saved unchanged, and only the two launch flags differ from what was
        // persisted.
        PersistPreferences(GetSnapshot(), launchOnStartup, autoStartService);
        _lastStartupAction = $"Updated launch preferences: start with application is {(launchOnStartup ? "enabled" : "disabled")}, auto-start service is {(autoStartService ? "enabled" : "disabled")}.";
        _diagnosticLog.Record(
            "Startup",
            _lastStartupAction);
    }

    /// <summary>
    /// Rediscovers outbound upstream candidates and logs how many were found.
    /// </summary>
    public IReadOnlyList<UpstreamSelection> RefreshAvailableUpstreams()
    {
        var candidates = _networkAdapterInventory.GetKnownAdapters();
        _diagnosticLog.Record(
            "NetworkAdapters",
            MessageResources.AdapterScanFoundPrefix + candidates.Count + " candidate(s).");
        return candidates;
    }

    /// <summary>
    /// Picks the best outbound candidate and selects it for direct sharing.
    /// </summary>
    public RuntimeSnapshot SelectBestAvailableDirectUpstream()
    {
        // The evaluator chooses among all known adapters for Direct mode, and a null result
        // throws.
        var candidate = _upstreamCandidateEvaluator.SelectBestCandidate(
            _networkAdapterInventory.GetKnownAdapters(),
            ShareMode.Direct)
            ?? throw new InvalidOperationException("No healthy outbound internet path is currently available.");

        // The choice goes through SelectUpstream, so an attached external VPN still makes this
        // throw.
        return SelectUpstream(candidate.AdapterId, ShareMode.Direct);
    }
}
