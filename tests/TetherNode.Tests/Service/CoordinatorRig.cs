/*
 * Assembles RuntimeCoordinator for service tests from real stores, evaluators and importers plus
 * the fakes defined here. The constructor points AppPaths.DataDirectory at a fresh temporary
 * folder, so the stores' files land there. Start may be called several times, and Dispose shuts
 * down every coordinator it made before deleting the folder. Inventory ties the fakes together, so
 * the adapters the coordinator sees follow the fake tunnels' current state. Now lets a test move
 * the coordinator's clock.
 */
using System.Net;
using Service.Diagnostics.Logging;
using Service.ClientTracking;
using Service.Host.Orchestration;
using Service.Host.Startup;
using Service.Host.State;
using Service.NetworkMonitor.Adapters;
using Service.OpenVpn.Profiles;
using Service.PolicyEngine;
using Service.WireGuard.Profiles;
using Shared.Contracts;
using Shared.Contracts.Billing;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace TetherNode.Tests.Service;

/// <summary>
/// Builds RuntimeCoordinator from the library's own parts, as the program does, on a temporary
/// data folder. Only the Windows host is faked, and the entitlement answers as the server does
/// for a paying user until a test says otherwise.
/// </summary>
internal sealed class CoordinatorRig : IDisposable
{
    /// <summary>
    /// A complete WireGuard profile with one peer routing all IPv4 traffic, ready for tests to
    /// import.
    /// </summary>
    public const string WireGuardConfig = """
        [Interface]
        PrivateKey = AQIDBAUGBwgJCgsMDQ4PEBESExQVFhcYGRobHB0eHyA=
        Address = 10.64.0.2/32
        DNS = 10.64.0.1

        [Peer]
        PublicKey = ISIjJCUmJygpKissLS4vMDEyMzQ1Njc4OTo7PD0+P0A=
        AllowedIPs = 0.0.0.0/0
        Endpoint = vpn.example.test:51820
        """;

    /// <summary>
    /// auth-user-pass with no file means the profile needs a username and password, which
    /// FakeOpenVpn records on connect.
    /// </summary>
    public const string OpenVpnConfig = """
        client
        dev tun
        proto udp
        remote vpn.example.test 1194
        auth-user-pass
        """;

    private readonly string folder = Directory.CreateTempSubdirectory("tethernode-").FullName;
    private readonly List<RuntimeCoordinator> started = [];

    /// <summary>
    /// Public so tests can set states, inspect calls and switch failures on between steps.
    /// </summary>
    public FakeHotspot Hotspot { get; } = new();
    public FakeWireGuard WireGuard { get; } = new();
    public FakeOpenVpn OpenVpn { get; } = new();
    public FakeInternetHold Hold { get; } = new();
    public FakeLeakGuard LeakGuard { get; } = new();
    public TestEntitlement Entitlement { get; } = new();
    /// <summary>
    /// Starts with one healthy Ethernet upstream; tests edit the list to change what the inventory
    /// reports.
    /// </summary>
    public List<UpstreamSelection> Adapters { get; } =
        [new("eth0", "Ethernet", UpstreamKind.Ethernet, true, "Adapter is up with a configured gateway.")];
    /// <summary>
    /// Read through the clock delegate given to each coordinator, so changing it moves time for
    /// coordinators already started.
    /// </summary>
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Windows lists a tunnel's adapter while the tunnel is up, healthy once it is connected.
    /// </summary>
    private IEnumerable<UpstreamSelection> Inventory()
    {
        // A WireGuard adapter is listed in any state but Disconnected, including Unhealthy, and is
        // flagged healthy only when Connected. The OpenVPN adapter is listed whenever the fake's
        // status names one. Tunnel adapters come before the physical ones.
        if (WireGuard.Status.ConnectionState != TunnelConnectionState.Disconnected)
            yield return new("wg-adapter", "WireShare-VPN", UpstreamKind.WireGuard, WireGuard.Status.ConnectionState == TunnelConnectionState.Connected, null);
        if (OpenVpn.Status.AdapterName is { } openVpnAdapter)
            yield return new("tap-adapter", openVpnAdapter, UpstreamKind.OpenVpn, true, null);
        foreach (var adapter in Adapters)
            yield return adapter;
    }

    /// <summary>
    /// The data directory is a static setting assigned before any coordinator is built, and it
    /// stays pointed at this folder after Dispose.
    /// </summary>
    public CoordinatorRig() => AppPaths.DataDirectory = folder;

    public RuntimeCoordinator Start()
    {
        // Arguments are positional in the constructor's order, and internetHold is passed by name.
        var coordinator = new RuntimeCoordinator(
            new RuntimeStateStore(),
            new StateTransitionRecorder(),
            new DiagnosticLog(),
            Hotspot,
            WireGuard,
            new FakeInventory(Inventory),
            new UpstreamCandidateEvaluator(),
            new ForwardingPolicyEvaluator(),
            new WireGuardProfileImporter(),
            new WireGuardProfileStore(),
            new HotspotClientTracker(),
            new StartupRestoreService(),
            OpenVpn,
            new OpenVpnProfileImporter(),
            new OpenVpnProfileStore(),
            () => Now,
            Entitlement,
            LeakGuard,
            new FakeExternalVpn(),
            internetHold: Hold);
        started.Add(coordinator);
        return coordinator;
    }

    public void Dispose()
    {
        started.ForEach(coordinator => coordinator.Shutdown());
        Directory.Delete(folder, recursive: true);
    }
}

internal sealed class TestEntitlement : IEntitlementService
{
    /// <summary>
    /// Pro plan with a sharing port range of 40000 to 50000. Evaluate, RefreshAsync and
    /// StartTrialAsync all hand back whatever Current holds, so a test changes the entitlement by
    /// assigning it.
    /// </summary>
    public EntitlementSnapshot Current { get; set; } = EntitlementSnapshot.Paid(PlanCode.Pro) with
    {
        Sharing = new SharingSettings(40000, 50000, 1000, 1360, 536, 1460)
    };

    public EntitlementSnapshot Evaluate() => Current;
    public bool IsTrialAvailable => false;
    public Task<EntitlementSnapshot> RefreshAsync(CancellationToken cancellationToken = default) => Task.FromResult(Current);
    public Task<EntitlementSnapshot> StartTrialAsync(CancellationToken cancellationToken = default) => Task.FromResult(Current);
}

internal sealed class FakeHotspot : IHotspotAdapter
{
    /// <summary>
    /// Start sets the state to On and records the upstream, and ReconfigureSharing replaces that
    /// upstream. The remaining members record what the coordinator asked for so tests can assert on
    /// it.
    /// </summary>
    public HotspotOperationalState State { get; set; }
    public string? Upstream { get; private set; }
    public HotspotBand? Band { get; private set; }
    public SharingSettings? Sharing { get; private set; }
    public int ForwardingBlocks { get; private set; }
    public IReadOnlyCollection<IPAddress> CutOff { get; private set; } = [];

    public HotspotCapabilityReport CheckCapability() => new(true, null);
    public HotspotStartResult Start(string ssid, string password, string? upstreamAdapterName = null)
    {
        (State, Upstream) = (HotspotOperationalState.On, upstreamAdapterName);
        return new(true, null);
    }
    public void Stop() => State = HotspotOperationalState.Off;
    public HotspotOperationalState GetState() => State;
    public bool IsPrivateSharingEnabled() => State == HotspotOperationalState.On;
    public IReadOnlyList<HotspotClient> GetClients() => [];
    /// <summary>
    /// Counts calls instead of tracking a blocked state, so a test can see how many times
    /// forwarding was blocked.
    /// </summary>
    public void BlockForwarding() => ForwardingBlocks++;
    public void ReconfigureSharing(string? upstreamAdapterName = null) => Upstream = upstreamAdapterName;
    public void UseBand(HotspotBand band) => Band = band;
    public void UseSharingSettings(SharingSettings settings) => Sharing = settings;
    public bool CanCutOffClients => true;
    public void SetCutOffClients(IReadOnlyCollection<IPAddress> addresses) => CutOff = addresses;
}

internal sealed class FakeWireGuard : IWireGuardTunnelAdapter
{
    public static readonly WireGuardStatus Down = new(TunnelConnectionState.Disconnected, null, null, false);
    public WireGuardStatus Status { get; set; } = Down;
    public bool Fails { get; set; }

    /// <summary>
    /// With Fails set, the tunnel comes back Unhealthy with no connect time; otherwise it is
    /// Connected. Either result is also stored in Status, which Inventory reads.
    /// </summary>
    public WireGuardStatus Connect(WireGuardProfile profile) => Status = Fails
        ? new(TunnelConnectionState.Unhealthy, profile.Id, null, false)
        : new(TunnelConnectionState.Connected, profile.Id, DateTimeOffset.UtcNow, true);
    public WireGuardStatus Disconnect() => Status = Down;
    public WireGuardStatus GetStatus() => Status;
}

internal sealed class FakeOpenVpn : IOpenVpnTunnelAdapter
{
    public OpenVpnStatus Status { get; private set; } = OpenVpnStatus.Disconnected;
    public OpenVpnCredentials? Credentials { get; private set; }

    public OpenVpnStatus Connect(OpenVpnProfile profile, OpenVpnCredentials credentials)
    {
        Credentials = credentials;
        // Always succeeds and keeps the credentials for inspection. It reports a TAP adapter name,
        // which Inventory then lists as an OpenVPN upstream.
        return Status = new(TunnelConnectionState.Connected, profile.Id, "OpenVPN TAP-Windows6", "10.8.0.2", DateTimeOffset.UtcNow, true, null);
    }
    public OpenVpnStatus Disconnect() => Status = OpenVpnStatus.Disconnected;
    public OpenVpnStatus GetStatus() => Status;
}

internal sealed class FakeInternetHold : IInternetHold
{
    public bool IsActive { get; private set; }
    public IReadOnlyList<TunnelEndpoint>? NarrowedTo { get; private set; }

    public bool Engage() => IsActive = true;
    /// <summary>
    /// Records the servers and reports success only while the hold is engaged.
    /// </summary>
    public bool NarrowForConnect(IReadOnlyList<TunnelEndpoint> vpnServers)
    {
        NarrowedTo = vpnServers;
        return IsActive;
    }
    public void Release() => IsActive = false;
}

internal sealed class FakeLeakGuard : IHostLeakGuard
{
    public string? EngagedOn { get; private set; }

    /// <summary>
    /// Only the adapter name is kept; the endpoints are ignored.
    /// </summary>
    public void Engage(string tunnelAdapterName, IReadOnlyList<TunnelEndpoint> tunnelEndpoints) => EngagedOn = tunnelAdapterName;
    public void Release() => EngagedOn = null;
}

internal sealed class FakeExternalVpn : IExternalVpnAdapter
{
    /// <summary>
    /// Finds no external VPNs and is always disconnected.
    /// </summary>
    public IReadOnlyList<ExternalVpnCandidate> Detect(bool includeAll) => [];
    public ExternalTunnelStatus Attach(string adapterId) => ExternalTunnelStatus.Disconnected;
    public ExternalTunnelStatus GetStatus() => ExternalTunnelStatus.Disconnected;
    public ExternalTunnelStatus Detach() => ExternalTunnelStatus.Disconnected;
}

internal sealed class FakeInventory(Func<IEnumerable<UpstreamSelection>> adapters) : INetworkAdapterInventory
{
    /// <summary>
    /// Calls the delegate on every query, so each snapshot reflects the fakes at that moment.
    /// </summary>
    public IReadOnlyList<UpstreamSelection> GetKnownAdapters() => [.. adapters()];
}
