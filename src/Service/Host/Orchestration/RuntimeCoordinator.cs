using Service.Diagnostics.Export;
using Service.Diagnostics.Logging;
using Service.ClientTracking;
using Service.Host.Orchestration;
using Service.Host.Startup;
using Service.Host.State;
using Service.Hotspot;
using Service.NetworkMonitor.Adapters;
using Service.OpenVpn.Profiles;
using Service.OpenVpn.Tunnel;
using Service.PolicyEngine;
using Service.WireGuard.Profiles;
using Service.WireGuard.Tunnel;
using Platform.WindowsInterop;
using Platform.WindowsInterop.Clients;
using Platform.WindowsInterop.ExternalVpn;
using Platform.WindowsInterop.Networking;
using Platform.WindowsInterop.OpenVpn;
using Service.Billing;
using Shared.Contracts;
using Shared.Contracts.Billing;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace Service.Host.Orchestration;

public sealed partial class RuntimeCoordinator
{
    /// <summary>
    /// Holds all hotspot, tunnel, upstream and device-control state for the process, and keeps one
    /// rule: the hotspot only shares traffic through a healthy VPN path. Every state change goes
    /// through the state store and is persisted as startup preferences.
    /// </summary>
    private readonly RuntimeStateStore _stateStore;
    private readonly StateTransitionRecorder _transitionRecorder;
    private readonly DiagnosticLog _diagnosticLog;
    private readonly HotspotService _hotspotService;
    private readonly INetworkAdapterInventory _networkAdapterInventory;
    private readonly UpstreamCandidateEvaluator _upstreamCandidateEvaluator;
    private readonly ForwardingPolicyEvaluator _forwardingPolicyEvaluator;
    private readonly WireGuardProfileImporter _wireGuardProfileImporter;
    private readonly WireGuardProfileStore _wireGuardProfileStore;
    private readonly WireGuardTunnelService _wireGuardTunnelService;
    private readonly OpenVpnProfileImporter _openVpnProfileImporter;
    private readonly OpenVpnProfileStore _openVpnProfileStore;
    private readonly OpenVpnTunnelService _openVpnTunnelService;
    private readonly HotspotClientTracker _hotspotClientTracker;
    private readonly StartupRestoreService _startupRestoreService;
    private readonly DeviceControls _deviceControls;
    private readonly Func<DateTimeOffset> _clock;
    private readonly IEntitlementService _entitlementService;
    private readonly IHostLeakGuard _hostLeakGuard;
    private readonly IExternalVpnAdapter _externalVpnAdapter;
    private readonly IInternetHold _internetHold;
    private HotspotBand _hotspotBand;

    private string _hotspotSsid = HotspotDefaults.Ssid;
    private string _hotspotPassword = HotspotDefaults.Password;
    private readonly IHotspotAdapter _hotspotAdapter;
    private readonly TetheringClientScanner _clientScanner;
    private EventHandler? _deviceControlsChanged;
    // Set while the hotspot stays on with forwarding blocked, so sharing resumes once the path is ready.
    private bool _resumeSharingWhenReady;
    // When the path was first seen unsafe; null while it is safe.
    private DateTimeOffset? _pathUnsafeSince;
    private StartupRestoreRecord? _persistedPreferences;
    private string _lastStartupAction = HotspotDefaults.StartupActionRestoring;
    private int _isShuttingDown;
    // When this app started the hotspot; null when the running hotspot was not started here.
    private DateTimeOffset? _hotspotConnectedSince;
    private const string VpnAdapterName = "WireShare-VPN";

    public RuntimeCoordinator(
        RuntimeStateStore stateStore,
        StateTransitionRecorder transitionRecorder,
        DiagnosticLog diagnosticLog,
        IHotspotAdapter hotspotAdapter,
        IWireGuardTunnelAdapter wireGuardTunnelAdapter,
        INetworkAdapterInventory networkAdapterInventory,
        UpstreamCandidateEvaluator upstreamCandidateEvaluator,
        ForwardingPolicyEvaluator forwardingPolicyEvaluator,
        WireGuardProfileImporter wireGuardProfileImporter,
        WireGuardProfileStore wireGuardProfileStore,
        HotspotClientTracker hotspotClientTracker,
        StartupRestoreService startupRestoreService,
        IOpenVpnTunnelAdapter? openVpnTunnelAdapter = null,
        OpenVpnProfileImporter? openVpnProfileImporter = null,
        OpenVpnProfileStore? openVpnProfileStore = null,
        Func<DateTimeOffset>? clock = null,
        IEntitlementService? entitlementService = null,
        IHostLeakGuard? hostLeakGuard = null,
        IExternalVpnAdapter? externalVpnAdapter = null,
        DeviceControls? deviceControls = null,
        IInternetHold? internetHold = null)
    {
        // Optional collaborators fall back to the Windows implementations, so tests can pass fakes
        // and production can pass nothing.
        _deviceControls = deviceControls
            ?? new DeviceControls(new BlockedDeviceStore());
        _hostLeakGuard = hostLeakGuard ?? new HostLeakGuard();
        _externalVpnAdapter = externalVpnAdapter ?? new ExternalVpnAdapter();
        _internetHold = internetHold ?? new InternetHold();
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _entitlementService = entitlementService ?? new DeviceEntitlementService();
        _stateStore = stateStore;
        _transitionRecorder = transitionRecorder;
        _diagnosticLog = diagnosticLog;
        _hotspotAdapter = hotspotAdapter;
        _hotspotService = new HotspotService(hotspotAdapter);
        _wireGuardTunnelService = new WireGuardTunnelService(wireGuardTunnelAdapter);
        _openVpnTunnelService = new OpenVpnTunnelService(
            openVpnTunnelAdapter ?? new OpenVpnProcessAdapter());
        _openVpnProfileImporter = openVpnProfileImporter ?? new OpenVpnProfileImporter();
        _openVpnProfileStore = openVpnProfileStore ?? new OpenVpnProfileStore();
        _networkAdapterInventory = networkAdapterInventory;
        _upstreamCandidateEvaluator = upstreamCandidateEvaluator;
        _forwardingPolicyEvaluator = forwardingPolicyEvaluator;
        _wireGuardProfileImporter = wireGuardProfileImporter;
        _wireGuardProfileStore = wireGuardProfileStore;
        _hotspotClientTracker = hotspotClientTracker;
        _startupRestoreService = startupRestoreService;
        // The scanner gets two callbacks: one re-applies the cut-off list to each fresh client
        // set, and one clears every disconnect override and empties the adapter's cut-off list.
        _clientScanner = new TetheringClientScanner(
            hotspotAdapter,
            hotspotClientTracker,
            ApplyCutOffClients,
            () =>
            {
                _deviceControls.ClearDisconnects();
                hotspotAdapter.SetCutOffClients([]);
            });
        // Restore must run before the boot snapshot is read, so that the first published state
        // already carries the saved SSID, share mode and upstream.
        RestorePreviousSession();
        var bootSnapshot = GetSnapshot();
        // The entitlement is evaluated again here because the restored snapshot does not carry it.
        stateStore.ApplySnapshot(
            bootSnapshot with { Entitlement = _entitlementService.Evaluate() },
            transitionRecorder.BuildSummary("Startup", "Runtime state initialized."));
    }

    /// <summary>
    /// Returns the latest runtime snapshot for callers that need to render state.
    /// </summary>
    public RuntimeSnapshot GetSnapshot() => _stateStore.GetSnapshot();

    /// <summary>
    /// Returns the current entitlement evaluation.
    /// </summary>
    public EntitlementSnapshot GetEntitlement() => _entitlementService.Evaluate();

    /// <summary>
    /// Returns true when a free trial can be started.
    /// </summary>
    public bool IsTrialAvailable => _entitlementService.IsTrialAvailable;

    /// <summary>
    /// Starts a free trial on this device, then re-runs path evaluation when the app may be used.
    /// Returns the updated entitlement snapshot.
    /// </summary>
    public async Task<EntitlementSnapshot> StartTrialAsync(CancellationToken cancellationToken = default)
    {
        var result = await _entitlementService.StartTrialAsync(cancellationToken).ConfigureAwait(false);
        // A trial that did not make the app usable changes nothing forwarding depends on, so no
        // re-evaluation is needed.
        if (result.CanUseApp)
        {
            ReEvaluatePath();
        }

        return result;
    }

    /// <summary>
    /// Forces an immediate entitlement refresh and re-evaluates the path afterwards.
    /// </summary>
    public async Task<EntitlementSnapshot> RefreshEntitlementAsync(CancellationToken cancellationToken = default)
    {
        var result = await _entitlementService.RefreshAsync(cancellationToken).ConfigureAwait(false);
        // This runs even when the refresh revokes access, because path re-evaluation is what stops
        // the hotspot and the tunnels for an unentitled app.
        ReEvaluatePath();
        return result;
    }

    /// <summary>
    /// Enumerates outbound upstream candidates without changing runtime state.
    /// </summary>
    public IReadOnlyList<UpstreamSelection> GetAvailableUpstreams() => _networkAdapterInventory.GetKnownAdapters();

    /// <summary>
    /// Returns the most recent diagnostic events retained by the host.
    /// </summary>
    public IReadOnlyList<DiagnosticEvent> GetRecentEvents() => _diagnosticLog.GetRecentEvents();

    /// <summary>
    /// Returns the devices currently associated with the hotspot, decorated with their
    /// device-control state so the UI can label them.
    /// </summary>
    public IReadOnlyList<HotspotClient> GetClients() => _deviceControls.Decorate(_hotspotClientTracker.GetClients());

    /// <summary>
    /// True when the hotspot adapter can cut a client off.
    /// </summary>
    public bool CanControlDevices => _hotspotAdapter.CanCutOffClients;

    /// <summary>
    /// Cuts a connected device off from the internet.
    /// </summary>
    public void DisconnectClient(HotspotClient client)
    {
        // The override is keyed by the tracker's client key, not the display name. Cut-offs are
        // pushed right away instead of waiting for the next scan.
        _deviceControls.Disconnect(HotspotClientTracker.KeyFor(client));
        _diagnosticLog.Record("Hotspot", $"Disconnected '{client.DisplayName}' ({client.IpAddress}).");
        ApplyCutOffClients(_hotspotClientTracker.GetClients());
        RaiseDeviceControlsChanged();
    }

    /// <summary>
    /// Clears a single device's disconnect override, letting it browse again.
    /// </summary>
    public void ReconnectClient(HotspotClient client)
    {
        _deviceControls.Reconnect(HotspotClientTracker.KeyFor(client));
        _diagnosticLog.Record("Hotspot", $"Reconnected '{client.DisplayName}' ({client.IpAddress}).");
        ApplyCutOffClients(_hotspotClientTracker.GetClients());
        RaiseDeviceControlsChanged();
    }

    /// <summary>
    /// Blocks a device by MAC address and cuts it off if it is connected now.
    /// </summary>
    public void BlockClient(string macAddress, string? name)
    {
        _deviceControls.Block(macAddress, name);
        _diagnosticLog.Record("Hotspot", $"Blocked '{name ?? macAddress}' ({macAddress}).");
        ApplyCutOffClients(_hotspotClientTracker.GetClients());
        RaiseDeviceControlsChanged();
    }

    /// <summary>
    /// Removes a MAC block. Returns false when the device was not blocked.
    /// </summary>
    public bool UnblockClient(string macAddress)
    {
        // When there was no block, nothing is logged, pushed or raised.
        if (!_deviceControls.Unblock(macAddress))
        {
            return false;
        }

        _diagnosticLog.Record("Hotspot", $"Unblocked {macAddress}.");
        ApplyCutOffClients(_hotspotClientTracker.GetClients());
        RaiseDeviceControlsChanged();
        return true;
    }

    /// <summary>
    /// The persisted MAC block list.
    /// </summary>
    public IReadOnlyList<BlockedDevice> GetBlockedDevices() => _deviceControls.GetBlocked();

    /// <summary>
    /// Applies the owner's per-device rules. A changed signature also raises
    /// <see cref="DeviceControlsChanged"/>.
    /// </summary>
    public void ApplyOwnerDeviceRules(IReadOnlyList<ResolvedDeviceRule> rules)
    {
        // Comparing signatures before and after keeps repeated identical rule pushes from raising
        // the event each time. The cut-off list is still re-applied either way.
        var before = _deviceControls.Signature();
        _deviceControls.ApplyOwnerRules(rules);
        ApplyCutOffClients(_hotspotClientTracker.GetClients());
        if (_deviceControls.Signature() != before)
        {
            RaiseDeviceControlsChanged();
        }
    }

    /// <summary>
    /// Fires after a device control changes (disconnect/reconnect/block/unblock or the
    /// owner's rules changing), so the Devices tab refreshes without waiting for its poll.
    /// </summary>
    public event EventHandler? DeviceControlsChanged
    {
        add => _deviceControlsChanged += value;
        remove => _deviceControlsChanged -= value;
    }

    /// <summary>
    /// A failing subscriber is logged and swallowed, so a UI handler cannot undo a device-control
    /// change that has already been applied.
    /// </summary>
    private void RaiseDeviceControlsChanged()
    {
        try
        {
            _deviceControlsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _diagnosticLog.Record("Hotspot", $"Device controls changed notification failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Observe turns the clients into the list to cut off. An adapter failure is only logged, so
    /// callers such as the scanner callback never throw.
    /// </summary>
    private void ApplyCutOffClients(IReadOnlyList<HotspotClient> clients)
    {
        try
        {
            _hotspotAdapter.SetCutOffClients(_deviceControls.Observe(clients));
        }
        catch (Exception ex)
        {
            _diagnosticLog.Record("Hotspot", $"Applying the device cut-off list failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the last measured tunnel latency in milliseconds, if any: the round trip to the
    /// internet target, which goes through the tunnel while one is up.
    /// </summary>
    public int? GetTunnelLatencyMs() => LatencyProbe.Lookup(LatencyProbe.InternetTarget);

    /// <summary>
    /// Returns the configured hotspot name and password.
    /// </summary>
    public (string Ssid, string Password) GetHotspotConfiguration() => (_hotspotSsid, _hotspotPassword);

    /// <summary>
    /// Returns the Wi-Fi band the hotspot adapter uses.
    /// </summary>
    public string GetHotspotBand() => _hotspotAdapter.WifiBand;

    /// <summary>
    /// Returns the band the hotspot is asked for at its next start.
    /// </summary>
    public HotspotBand GetHotspotBandChoice() => _hotspotBand;

    /// <summary>
    /// Chooses the band for the next hotspot start; an adapter that cannot choose ignores it.
    /// </summary>
    public void SetHotspotBandChoice(HotspotBand band)
    {
        _hotspotBand = band;
        _hotspotAdapter.UseBand(band);
    }

    /// <summary>
    /// True while this PC's own internet is held until a VPN is connected.
    /// </summary>
    public bool IsInternetHeld => _internetHold.IsActive;

    /// <summary>
    /// Holds this PC's own internet while its VPN is down for a pause. A VPN connect narrows the
    /// hold to its servers and releases it once the tunnel is up. Returns false when the hold
    /// could not be put in place.
    /// </summary>
    public bool HoldInternet(string reason)
    {
        var held = _internetHold.Engage();
        _diagnosticLog.Record("LeakGuard", held ? $"Internet held: {reason}." : $"Could not hold the internet: {reason}.");
        return held;
    }
}
