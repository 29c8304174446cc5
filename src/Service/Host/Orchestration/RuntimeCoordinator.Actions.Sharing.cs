/*
 * Holds the public actions that configure and start the hotspot, pick an upstream, connect or
 * disconnect the WireGuard and OpenVPN tunnels, attach or detach an external VPN, and tear
 * everything down. Each action reads the stored snapshot and asks a tunnel service or adapter to
 * act. It then builds an updated snapshot with freshly evaluated path health and ends in
 * ApplyProtectionPolicy, which stores and persists it. Connects keep a fixed order: entitlement
 * and busy checks, narrowing a held internet to the profile's servers, the connect itself,
 * settling the hold, then engaging the leak guard. Disconnects stop the hotspot first and release
 * the guard only when no tunnel remains Connected.
 */
using Shared.Contracts;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace Service.Host.Orchestration;

public sealed partial class RuntimeCoordinator
{
    /// <summary>
    /// These labels serve both as cleanup step names and as the tunnel names that EnsureNotBusy
    /// compares and puts in its refusal messages.
    /// </summary>
    private const string WireGuardTunnelLabel = "WireGuard tunnel";
    private const string OpenVpnTunnelLabel = "OpenVPN tunnel";

    /// <summary>
    /// Validates and saves the hotspot name and password.
    /// </summary>
    public void SaveHotspotConfiguration(string ssid, string password)
    {
        var validation = _hotspotService.ValidateConfiguration(ssid, password);
        if (!validation.IsValid)
        {
            // A failed validation throws with the service's reason and leaves the saved SSID and
            // password unchanged.
            throw new InvalidOperationException(validation.Reason);
        }

        _hotspotSsid = ssid;
        _hotspotPassword = password;
        // The new credentials reach the restore record at once, even while the hotspot is off.
        PersistPreferences(GetSnapshot());
    }

    /// <summary>
    /// Starts the hotspot using the saved SSID and password. Equivalent to
    /// <see cref="StartHotspot(string, string)"/> with the current configured values.
    /// </summary>
    public RuntimeSnapshot StartHotspot() => StartHotspot(_hotspotSsid, _hotspotPassword);

    /// <summary>
    /// Starts Wi-Fi hotspot sharing only when the app may be used and a healthy VPN path exists.
    /// </summary>
    public RuntimeSnapshot StartHotspot(string ssid, string password)
    {
        var validation = _hotspotService.ValidateConfiguration(ssid, password);
        if (!validation.IsValid)
        {
            throw new InvalidOperationException(validation.Reason);
        }

        // Both checks run before any field changes. A start refused for entitlement or for lacking
        // a healthy VPN path leaves the saved SSID and password as they were.
        EnsureEntitled("Hotspot", "start the hotspot");
        EnsureVpnPathReady();

        _hotspotSsid = ssid;
        _hotspotPassword = password;
        // A fresh start cancels any resume still pending from an earlier suspension.
        _resumeSharingWhenReady = false;

        var current = GetSnapshot();
        // The selected upstream's display name, which may be null, is passed to the service along
        // with the credentials.
        var startResult = _hotspotService.Start(current, ssid, password, current.SelectedUpstream?.DisplayName);
        if (startResult.HotspotState == HotspotOperationalState.On)
        {
            _clientScanner.Start();
            // Recording the start time marks this hotspot as started by the app, so ReEvaluatePath
            // will not stop it as foreign.
            _hotspotConnectedSince = DateTimeOffset.UtcNow;
        }

        // The start error is captured first because ApplyProtectionPolicy overwrites
        // LastErrorSummary with its own result.
        var failureReason = startResult.HotspotState == HotspotOperationalState.On ? null : startResult.LastErrorSummary;
        var applied = ApplyProtectionPolicy(
            startResult,
            "Hotspot",
            $"Hotspot '{ssid}' was requested.");

        if (failureReason is not null)
        {
            // The snapshot is stored again with the start error, so the hotspot failure replaces
            // the policy's reason in the shown state.
            applied = applied with
            {
                LastErrorSummary = failureReason
            };
            _stateStore.ApplySnapshot(applied, _transitionRecorder.BuildSummary("Hotspot", failureReason));
            _diagnosticLog.Record(
                "Hotspot",
                failureReason);
            return applied;
        }

        // A start that succeeded but ended Blocked keeps the radio on with forwarding paused until
        // ReEvaluatePath sees a Ready path.
        return SuspendIfUnprotected(
            applied,
            "Forwarding blocked after the hotspot started.",
            "Forwarding is blocked until a protected path is available; the hotspot stays on.");
    }

    /// <summary>
    /// Releases the hotspot, tunnels and leak guard once. Returns the cleanup steps that ran.
    /// </summary>
    public IReadOnlyList<string> Shutdown()
    {
        // Ignore a second shutdown so the cleanup runs exactly once.
        if (Interlocked.Exchange(ref _isShuttingDown, 1) == 1)
        {
            return [];
        }

        return ShutdownCore("application shutdown");
    }

    private IReadOnlyList<string> ShutdownCore(string reason)
    {
        // Each step that completes is named in this list. A step that throws is logged and left
        // out, and the steps after it still run.
        var completedSteps = new List<string>();

        // The hotspot step is skipped only when the adapter reports Off and private sharing is
        // disabled.
        if (IsHotspotPossiblyActive())
        {
            RunCleanupStep(completedSteps, "Hotspot", () =>
            {
                _clientScanner.Stop();
                _hotspotAdapter.Stop();
            });
        }

        // Both tunnel disconnects run unconditionally, so they appear as completed steps even when
        // nothing was connected.
        RunCleanupStep(completedSteps, WireGuardTunnelLabel, () => _wireGuardTunnelService.Disconnect());
        RunCleanupStep(completedSteps, OpenVpnTunnelLabel, () => _openVpnTunnelService.Disconnect());

        // The external step runs only when the stored external status is anything but
        // Disconnected.
        if (GetSnapshot().External.ConnectionState != TunnelConnectionState.Disconnected)
        {
            RunCleanupStep(completedSteps, "External VPN", DetachExternalAdapter);
        }

        // The leak guard is released after the tunnels and the external adapter have been handled.
        RunCleanupStep(completedSteps, "Leak guard", _hostLeakGuard.Release);
        _resumeSharingWhenReady = false;
        _hotspotConnectedSince = null;

        _diagnosticLog.Record(
            "Shutdown",
            completedSteps.Count != 0
                ? $"Cleaned up after {reason}: {string.Join("; ", completedSteps)}."
                : "Nothing needed cleanup after " + reason + ".");

        return completedSteps;
    }

    private bool IsHotspotPossiblyActive()
    {
        try
        {
            // Any state other than Off, or private sharing still enabled, counts as possibly
            // active. If either query throws, the hotspot is assumed active so cleanup still tries
            // to stop it.
            return _hotspotAdapter.GetState() != HotspotOperationalState.Off || _hotspotAdapter.IsPrivateSharingEnabled();
        }
        catch
        {
            return true;
        }
    }

    private void RunCleanupStep(List<string> completedSteps, string step, Action action)
    {
        try
        {
            // The step name is added only after the action returns without throwing.
            action();
            completedSteps.Add(step);
        }
        catch (Exception ex)
        {
            _diagnosticLog.Record("Shutdown", $"Shutdown cleanup of {step} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Clears the selected upstream and marks forwarding unavailable.
    /// </summary>
    public RuntimeSnapshot ClearUpstream()
    {
        // With no upstream there is nothing to check, so health becomes Unknown and the policy
        // decides whether forwarding is allowed.
        var updated = GetSnapshot() with
        {
            SelectedUpstream = null,
            PathHealth = PathHealthState.Unknown
        };

        return ApplyProtectionPolicy(
            updated,
            "Upstream",
            "No upstream is selected yet.");
    }

    /// <summary>
    /// Selects the given upstream adapter for the active sharing mode and re-evaluates path health.
    /// </summary>
    public RuntimeSnapshot SelectUpstream(string adapterId, ShareMode shareMode)
    {
        // An upstream cannot be chosen while an external VPN is attached, and the refusal is
        // thrown before the inventory is read.
        if (GetSnapshot().External.ConnectionState != TunnelConnectionState.Disconnected)
        {
            throw new TunnelBusyException(MessageResources.ExternalVpnAttachedReason);
        }

        // The id is matched case-insensitively against a fresh inventory read, and an id that is
        // not found throws.
        var selectedAdapter = _networkAdapterInventory.GetKnownAdapters()
            .FirstOrDefault(adapter => string.Equals(adapter.AdapterId, adapterId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Adapter '{adapterId}' was not present in the latest local inventory snapshot.");

        var snapshot = GetSnapshot();
        // Path health is computed from the stored WireGuard and OpenVPN statuses, with no external
        // status passed.
        var updated = snapshot with
        {
            ShareMode = shareMode,
            SelectedUpstream = selectedAdapter,
            PathHealth = _upstreamCandidateEvaluator.EvaluatePathHealth(
                selectedAdapter,
                shareMode,
                snapshot.WireGuard,
                snapshot.OpenVpn,
                null)
        };

        return ApplyProtectionPolicy(
            updated,
            "Upstream",
            $"Upstream '{selectedAdapter.DisplayName}' was selected for {shareMode}.");
    }

    /// <summary>
    /// Imports a WireGuard profile from raw config text without connecting to it.
    /// </summary>
    public WireGuardProfile ImportProfile(string name, string configText)
    {
        // Importing requires entitlement even though it does not connect the profile.
        EnsureEntitled("WireGuard", "import profiles");
        var profile = _wireGuardProfileImporter.ImportFromText(name, configText);
        _wireGuardProfileStore.Save(profile);
        _diagnosticLog.Record("WireGuard", $"Imported profile '{profile.Name}'.");
        return profile;
    }

    /// <summary>
    /// Connects the selected WireGuard profile and selects it as the upstream for WireGuard
    /// sharing mode.
    /// </summary>
    public RuntimeSnapshot ConnectWireGuard(string profileId)
    {
        // A missing profile throws before the entitlement and busy checks run.
        var profile = _wireGuardProfileStore.Find(profileId)
            ?? throw new InvalidOperationException($"WireGuard profile '{profileId}' was not found.");

        EnsureEntitled("WireGuard", "start WireGuard");
        EnsureNotBusy(ShareMode.WireGuard);
        // The endpoints are read once and serve both to narrow a held internet and to configure
        // the leak guard.
        var endpoints = GetWireGuardTunnelEndpoints(profile);
        NarrowHeldInternet(endpoints);
        var status = _wireGuardTunnelService.Connect(profile);
        // The hold is released only on a Connected result; any other state re-engages the full
        // hold.
        SettleHeldInternet(status.ConnectionState == TunnelConnectionState.Connected);
        if (status.ConnectionState == TunnelConnectionState.Connected)
        {
            // The guard is bound to the fixed VpnAdapterName rather than to a name reported by the
            // tunnel service.
            EngageVpnLeakGuard(VpnAdapterName, endpoints);
        }

        // An inventory adapter whose display name matches VpnAdapterName is preferred. Otherwise a
        // selection is built whose health flag mirrors whether this connect reached Connected.
        var existingSelectedUpstream = _networkAdapterInventory.GetKnownAdapters()
            .FirstOrDefault(adapter => string.Equals(adapter.DisplayName, VpnAdapterName, StringComparison.OrdinalIgnoreCase));

        var selectedUpstream = existingSelectedUpstream ?? new UpstreamSelection(
            VpnAdapterName,
            VpnAdapterName,
            UpstreamKind.WireGuard,
            status.ConnectionState == TunnelConnectionState.Connected,
            "WireGuard-backed sharing.");

        var snapshot = GetSnapshot();
        // A WireGuard connect that did not reach Connected still selects the VPN adapter as
        // upstream, and path evaluation and the policy then decide forwarding.
        var updated = snapshot with
        {
            ShareMode = ShareMode.WireGuard,
            WireGuard = status,
            SelectedUpstream = selectedUpstream,
            PathHealth = _upstreamCandidateEvaluator.EvaluatePathHealth(
                selectedUpstream,
                ShareMode.WireGuard,
                status,
                null,
                null)
        };

        if (GetSnapshot().HotspotState == HotspotOperationalState.On)
        {
            // A running hotspot is pointed at the new upstream without being restarted.
            _hotspotAdapter.ReconfigureSharing(selectedUpstream.DisplayName);
        }

        return ApplyProtectionPolicy(
            updated,
            "WireGuard",
            $"WireGuard profile '{profile.Name}' was connected.");
    }

    /// <summary>
    /// Disconnects the WireGuard tunnel if it is currently connected.
    /// </summary>
    public RuntimeSnapshot DisconnectWireGuard()
    {
        // The hotspot is stopped before the tunnel goes down, and a failed stop does not prevent
        // the disconnect.
        StopHotspotBeforeTunnelChange("Reverting to a VPN route removes VPN-share forwarding until a share mode re-engages.");

        var status = _wireGuardTunnelService.Disconnect();

        // The stored OpenVPN status decides whether the guard may be released.
        ReleaseVpnLeakGuardIfNeeded(status, GetSnapshot().OpenVpn);

        var snapshot = GetSnapshot();
        // Health is re-evaluated with the new WireGuard status and the stored upstream, share mode
        // and other tunnel statuses.
        var updated = snapshot with { WireGuard = status, PathHealth = _upstreamCandidateEvaluator.EvaluatePathHealth(
            snapshot.SelectedUpstream,
            snapshot.ShareMode,
            status,
            snapshot.OpenVpn,
            snapshot.External) };

        return ApplyProtectionPolicy(
            updated,
            "WireGuard",
            "WireGuard was disconnected.");
    }

    /// <summary>
    /// Imports an OpenVPN profile from raw .ovpn text without connecting to it.
    /// </summary>
    public OpenVpnProfile ImportOpenVpnProfile(string name, string configText, string? sourceDirectory = null)
    {
        // As with WireGuard, an import requires entitlement but does not connect. The source
        // directory is passed on to the importer unchanged.
        EnsureEntitled("OpenVPN", "import profiles");
        var profile = _openVpnProfileImporter.ImportFromText(name, configText, sourceDirectory);
        _openVpnProfileStore.Save(profile);
        _diagnosticLog.Record("OpenVPN", $"Imported profile '{profile.Name}'.");
        return profile;
    }

    /// <summary>
    /// Finds a stored OpenVPN profile by id.
    /// </summary>
    public OpenVpnProfile? FindOpenVpnProfile(string profileId) => _openVpnProfileStore.Find(profileId);

    /// <summary>
    /// Connects the selected OpenVPN profile with the given credentials and selects it as
    /// the upstream for OpenVPN sharing mode.
    /// </summary>
    public RuntimeSnapshot ConnectOpenVpn(string profileId, OpenVpnCredentials credentials)
    {
        var profile = _openVpnProfileStore.Find(profileId)
            ?? throw new InvalidOperationException($"OpenVPN profile '{profileId}' was not found.");

        // The order matches ConnectWireGuard: entitlement, then the busy check, then the endpoint
        // read.
        EnsureEntitled("OpenVPN", "start OpenVPN");
        EnsureNotBusy(ShareMode.OpenVpn);
        var endpoints = GetOpenVpnTunnelEndpoints(profile);
        NarrowHeldInternet(endpoints);
        var status = _openVpnTunnelService.Connect(profile, credentials);
        // The hold is released only if the connect reports Connected and names an adapter, so a
        // Connected result without an adapter gets the full hold back.
        SettleHeldInternet(status.ConnectionState == TunnelConnectionState.Connected && status.AdapterName is not null);
        UpstreamSelection? selectedUpstream;
        RuntimeSnapshot updated;

        // Without a connected adapter there is nothing to share, so the upstream is cleared and
        // health set Unhealthy before the policy records the failure.
        if (status.ConnectionState != TunnelConnectionState.Connected || status.AdapterName is null)
        {
            // The tunnel's own error is used when present, and the fixed text covers a null
            // LastError.
            var detail = status.LastError ?? "the tunnel did not come up";
            var failed = GetSnapshot() with
            {
                ShareMode = ShareMode.OpenVpn,
                OpenVpn = status,
                SelectedUpstream = null,
                PathHealth = PathHealthState.Unhealthy
            };
            return ApplyProtectionPolicy(failed, "OpenVPN", "OpenVPN failed to connect: " + detail);
        }

        // The guard is bound to the adapter name that this connect reported.
        EngageVpnLeakGuard(status.AdapterName, endpoints);

        // A matching inventory adapter is preferred. The built fallback is marked healthy because
        // the tunnel is known to be Connected at this point.
        selectedUpstream = _networkAdapterInventory.GetKnownAdapters()
            .FirstOrDefault(adapter => string.Equals(adapter.DisplayName, status.AdapterName, StringComparison.OrdinalIgnoreCase))
            ?? new UpstreamSelection(
                status.AdapterName,
                status.AdapterName,
                UpstreamKind.OpenVpn,
                true,
                "OpenVPN-backed external sharing source.");

        // The WireGuard status used for path health is the one in the stored snapshot.
        updated = GetSnapshot() with
        {
            ShareMode = ShareMode.OpenVpn,
            OpenVpn = status,
            SelectedUpstream = selectedUpstream,
            PathHealth = _upstreamCandidateEvaluator.EvaluatePathHealth(
                selectedUpstream,
                ShareMode.OpenVpn,
                GetSnapshot().WireGuard,
                status,
                null)
        };

        if (GetSnapshot().HotspotState == HotspotOperationalState.On)
        {
            // A running hotspot is rebound to the OpenVPN adapter without a restart.
            _hotspotAdapter.ReconfigureSharing(status.AdapterName);
        }

        return ApplyProtectionPolicy(
            updated,
            "OpenVPN",
            $"OpenVPN profile '{profile.Name}' was connected on '{status.AdapterName}'.");
    }

    /// <summary>
    /// Disconnects the OpenVPN tunnel if it is currently connected.
    /// </summary>
    public RuntimeSnapshot DisconnectOpenVpn()
    {
        // This is the same hotspot-first order as DisconnectWireGuard.
        StopHotspotBeforeTunnelChange("Reverting to a VPN route removes VPN-share forwarding until a share mode re-engages.");

        var status = _openVpnTunnelService.Disconnect();
        // The stored WireGuard status decides whether the guard may be released.
        ReleaseVpnLeakGuardIfNeeded(GetSnapshot().WireGuard, status);
        var snapshot = GetSnapshot();
        var updated = snapshot with { OpenVpn = status, PathHealth = _upstreamCandidateEvaluator.EvaluatePathHealth(
            snapshot.SelectedUpstream,
            snapshot.ShareMode,
            snapshot.WireGuard,
            status,
            snapshot.External) };

        return ApplyProtectionPolicy(
            updated,
            "OpenVPN",
            "OpenVPN was disconnected.");
    }

    /// <summary>
    /// Enumerates the VPN adapters present on the host, leaving out the app's own tunnel adapters.
    /// </summary>
    public IReadOnlyList<ExternalVpnCandidate> GetExternalVpnCandidates(bool includeAll)
    {
        var snapshot = GetSnapshot();
        // When no OpenVPN tunnel is up its adapter name may be null, and with the
        // OrdinalIgnoreCase comparer a null entry matches no named candidate.
        var ownedAdapterNames = new[] { VpnAdapterName, snapshot.OpenVpn.AdapterName };
        return _externalVpnAdapter.Detect(includeAll)
            .Where(candidate => !ownedAdapterNames.Contains(candidate.Name, StringComparer.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// Attaches the sharing engine to the named external VPN adapter and selects it as the upstream
    /// for external sharing mode.
    /// </summary>
    public RuntimeSnapshot AttachExternalVpn(string adapterId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterId);
        var current = GetSnapshot();
        // Asking again for the adapter that is already attached returns the current snapshot
        // without re-checking entitlement or calling the adapter.
        if (current.External.ConnectionState != TunnelConnectionState.Disconnected &&
            string.Equals(current.External.AdapterId, adapterId, StringComparison.OrdinalIgnoreCase))
        {
            return current;
        }

        EnsureEntitled("ExternalVpn", "attach an external VPN");
        // EnsureNotBusy refuses when any external VPN is attached, which after the check above
        // means a different adapter.
        EnsureNotBusy(ShareMode.External);
        var status = _externalVpnAdapter.Attach(adapterId);
        if (!status.IsSharable || status.AdapterName is null)
        {
            // A non-sharable result, or one without an adapter name, is undone with Detach before
            // the throw, so nothing stays half attached.
            _externalVpnAdapter.Detach();
            var reason = status.LastError ?? "The external VPN is not sharable.";
            _diagnosticLog.Record("ExternalVpn", $"Attach to '{status.AdapterName ?? adapterId}' failed: {reason}");
            throw new ExternalVpnUnavailableException(reason);
        }

        // An external VPN is already up when it is attached, so any held internet is released
        // directly.
        SettleHeldInternet(true);
        // No profile is read for an external VPN, so the guard gets no peer endpoints.
        EngageVpnLeakGuard(status.AdapterName, []);
        // DetachExternalAdapter later clears this binding by passing null.
        _hotspotAdapter.SetUnownedTunnel(status.AdapterName);

        var selectedUpstream = ExternalSelection(status);
        var snapshot = GetSnapshot();
        var updated = snapshot with
        {
            ShareMode = ShareMode.External,
            External = status,
            SelectedUpstream = selectedUpstream,
            PathHealth = _upstreamCandidateEvaluator.EvaluatePathHealth(
                selectedUpstream,
                ShareMode.External,
                snapshot.WireGuard,
                snapshot.OpenVpn,
                status)
        };

        if (GetSnapshot().HotspotState == HotspotOperationalState.On)
        {
            // A running hotspot is rebound to the external adapter without a restart.
            _hotspotAdapter.ReconfigureSharing(status.AdapterName);
        }

        return ApplyProtectionPolicy(
            updated,
            "ExternalVpn",
            $"External VPN '{status.AdapterName}' was attached.");
    }

    /// <summary>
    /// Detaches from the external VPN adapter and, if it was the selected upstream, clears it.
    /// </summary>
    public RuntimeSnapshot DetachExternalVpn()
    {
        // The hotspot is stopped before the adapter is detached.
        StopHotspotBeforeTunnelChange("Reverting to another VPN route removes VPN-share forwarding until a share mode re-engages.");
        DetachExternalAdapter();

        var snapshot = GetSnapshot();
        // After the detach, only WireGuard or OpenVPN can keep the guard engaged.
        ReleaseVpnLeakGuardIfNeeded(snapshot.WireGuard, snapshot.OpenVpn);
        // The upstream and health are reset only when External was the share mode, and any other
        // mode keeps its selection and health.
        var updated = snapshot with
        {
            External = ExternalTunnelStatus.Disconnected,
            SelectedUpstream = snapshot.ShareMode == ShareMode.External
                ? null
                : snapshot.SelectedUpstream,
            PathHealth = snapshot.ShareMode == ShareMode.External
                ? PathHealthState.Unknown
                : snapshot.PathHealth
        };

        return ApplyProtectionPolicy(
            updated,
            "ExternalVpn",
            "External VPN was detached.");
    }

    /// <summary>
    /// DetachExternalVpn and shutdown cleanup both use this. The adapter is detached before the
    /// hotspot's tunnel binding is cleared.
    /// </summary>
    private void DetachExternalAdapter()
    {
        _externalVpnAdapter.Detach();
        _hotspotAdapter.SetUnownedTunnel(null);
    }

    /// <summary>
    /// Builds the upstream selection that represents an attached external VPN.
    /// </summary>
    private static UpstreamSelection ExternalSelection(ExternalTunnelStatus status)
    {
        // The id falls back to the adapter name and then to a fixed id. The description shows the
        // adapter's last error when there is one.
        return new UpstreamSelection(
            status.AdapterId ?? status.AdapterName ?? MessageResources.ExternalVpnFallbackId,
            status.AdapterName ?? MessageResources.ExternalVpnFallbackName,
            UpstreamKind.ExternalVpn,
            status.IsSharable,
            status.LastError ?? MessageResources.ExternalVpnUpstreamUserOwnedText);
    }
}
