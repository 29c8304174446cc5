/*
 * Tests for the runtime coordinator, each built from a shared rig that provides the hotspot,
 * WireGuard, OpenVPN, leak-guard, entitlement and internet-hold objects plus a settable clock. A
 * test starts a coordinator through the rig, acts only through the coordinator's public methods,
 * then checks both the returned snapshot and the state left on the rig's objects. Some tests call
 * the rig's Start a second time to get a fresh coordinator over the same rig, which shows what
 * survives a restart.
 */
using System.IO.Compression;
using Platform.WindowsInterop.Clients;
using Service.Billing;
using Service.ClientTracking;
using Service.Host.Orchestration;
using Shared.Contracts.Billing;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace TetherNode.Tests.Service;

/// <summary>
/// xUnit runs tests in the same named collection one at a time, so tests sharing "AppPaths" never
/// run in parallel with these.
/// </summary>
[Collection("AppPaths")]
public sealed class RuntimeCoordinatorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own rig, released
    /// through Dispose afterwards.
    /// </summary>
    private readonly CoordinatorRig rig = new();

    public void Dispose() => rig.Dispose();

    /// <summary>
    /// Builds a client marked online, with both the constructor's time and LastSeenAt set to the
    /// current UTC time.
    /// </summary>
    private static HotspotClient Client(string name, string ip, string mac) =>
        new(name, ip, mac, DateTimeOffset.UtcNow, IsOnline: true) { LastSeenAt = DateTimeOffset.UtcNow };

    [Fact]
    public void The_hotspot_shares_only_over_a_connected_wireguard_tunnel()
    {
        var coordinator = rig.Start();
        // With no tunnel connected yet, starting the hotspot must be refused rather than sharing
        // the bare connection.
        Assert.Throws<VpnRequiredException>(() => coordinator.StartHotspot("Cafe", "password123"));

        var profile = coordinator.ImportProfile("home", CoordinatorRig.WireGuardConfig);
        coordinator.ConnectWireGuard(profile.Id);
        var sharing = coordinator.StartHotspot("Cafe", "password123");

        // Comparing tuples checks the hotspot and protection states in one assertion.
        Assert.Equal((HotspotOperationalState.On, ProtectionState.Ready), (sharing.HotspotState, sharing.ProtectionState));
        // The hotspot's upstream and the leak guard both sit on the same tunnel adapter name.
        Assert.Equal("WireShare-VPN", rig.Hotspot.Upstream);
        Assert.Equal("WireShare-VPN", rig.LeakGuard.EngagedOn);
        Assert.NotNull(rig.Hotspot.Sharing);

        // Dropping the tunnel turns the hotspot off and lifts the leak guard; EngagedOn returns to
        // null.
        var after = coordinator.DisconnectWireGuard();
        Assert.Equal(HotspotOperationalState.Off, after.HotspotState);
        Assert.Equal(HotspotOperationalState.Off, rig.Hotspot.State);
        Assert.Null(rig.LeakGuard.EngagedOn);
    }

    [Fact]
    public void The_hotspot_shares_an_openvpn_tunnel_connected_with_credentials()
    {
        var coordinator = rig.Start();
        var profile = coordinator.ImportOpenVpnProfile("office", CoordinatorRig.OpenVpnConfig);
        // The imported OpenVPN profile is flagged as needing credentials, so the connect below
        // supplies them.
        Assert.True(profile.RequiresCredentials);

        coordinator.ConnectOpenVpn(profile.Id, new OpenVpnCredentials("ana", "secret"));
        var sharing = coordinator.StartHotspot("Cafe", "password123");

        // Checks that the username given to ConnectOpenVpn reached the rig's OpenVPN client.
        Assert.Equal("ana", rig.OpenVpn.Credentials?.Username);
        Assert.Equal((HotspotOperationalState.On, ProtectionState.Ready), (sharing.HotspotState, sharing.ProtectionState));
        Assert.Equal("OpenVPN TAP-Windows6", rig.Hotspot.Upstream);

        Assert.Equal(HotspotOperationalState.Off, coordinator.DisconnectOpenVpn().HotspotState);
        Assert.Equal(HotspotOperationalState.Off, rig.Hotspot.State);
    }

    [Fact]
    public void An_unhealthy_tunnel_blocks_forwarding_until_it_recovers_and_shuts_sharing_down_after_the_grace()
    {
        var coordinator = rig.Start();
        coordinator.ConnectWireGuard(coordinator.ImportProfile("home", CoordinatorRig.WireGuardConfig).Id);
        coordinator.StartHotspot("Cafe", "password123");
        // The healthy status is kept so that it can be restored later; each change below copies it
        // with only the connection state replaced.
        var connected = rig.WireGuard.Status;

        rig.WireGuard.Status = connected with { ConnectionState = TunnelConnectionState.Unhealthy };
        var blocked = coordinator.ReEvaluatePath();
        Assert.Equal((HotspotOperationalState.On, ProtectionState.Blocked), (blocked.HotspotState, blocked.ProtectionState));
        // While the tunnel is unhealthy the hotspot stays on, but exactly one forwarding block is
        // recorded.
        Assert.Equal(1, rig.Hotspot.ForwardingBlocks);

        rig.WireGuard.Status = connected;
        // Restoring the healthy status lifts the block without turning the hotspot off.
        Assert.Equal(ProtectionState.Ready, coordinator.ReEvaluatePath().ProtectionState);

        rig.WireGuard.Status = connected with { ConnectionState = TunnelConnectionState.Unhealthy };
        coordinator.ReEvaluatePath();
        // The unhealthy state was last seen at the re-evaluation above; moving the rig clock 46
        // seconds past it exceeds the grace, so the next re-evaluation turns sharing off and
        // disconnects the tunnel.
        rig.Now += TimeSpan.FromSeconds(46);
        var shutDown = coordinator.ReEvaluatePath();
        Assert.Equal(HotspotOperationalState.Off, shutDown.HotspotState);
        Assert.Equal(TunnelConnectionState.Disconnected, shutDown.WireGuard.ConnectionState);
    }

    [Fact]
    public void A_dropped_tunnel_is_given_the_restart_grace_before_sharing_is_shut_down()
    {
        var coordinator = rig.Start();
        coordinator.ConnectWireGuard(coordinator.ImportProfile("home", CoordinatorRig.WireGuardConfig).Id);
        coordinator.StartHotspot("Cafe", "password123");

        rig.WireGuard.Status = rig.WireGuard.Status with { ConnectionState = TunnelConnectionState.Disconnected };
        // The first re-evaluation after the drop keeps the hotspot on, since the grace has only
        // just begun.
        Assert.Equal(HotspotOperationalState.On, coordinator.ReEvaluatePath().HotspotState);
        rig.Now += TimeSpan.FromSeconds(46);
        Assert.Equal(HotspotOperationalState.Off, coordinator.ReEvaluatePath().HotspotState);
    }

    [Fact]
    public void A_suspended_hotspot_turned_off_outside_the_app_stays_off_when_the_path_recovers()
    {
        var coordinator = rig.Start();
        coordinator.ConnectWireGuard(coordinator.ImportProfile("home", CoordinatorRig.WireGuardConfig).Id);
        coordinator.StartHotspot("Cafe", "password123");
        var connected = rig.WireGuard.Status;

        rig.WireGuard.Status = connected with { ConnectionState = TunnelConnectionState.Unhealthy };
        coordinator.ReEvaluatePath();
        // Switches the hotspot off directly on the rig while it is suspended, as if from outside
        // the coordinator.
        rig.Hotspot.State = HotspotOperationalState.Off;
        rig.WireGuard.Status = connected;

        // Recovery of the tunnel must not bring back a hotspot that was turned off while it was
        // suspended.
        Assert.Equal(HotspotOperationalState.Off, coordinator.ReEvaluatePath().HotspotState);
    }

    [Fact]
    public async Task An_entitlement_that_turns_blocked_stops_everything_and_refuses_every_start()
    {
        var coordinator = rig.Start();
        var profile = coordinator.ImportProfile("home", CoordinatorRig.WireGuardConfig);
        coordinator.ConnectWireGuard(profile.Id);
        coordinator.StartHotspot("Cafe", "password123");

        rig.Entitlement.Current = EntitlementSnapshot.Blocked("The subscription has ended.");
        // The refresh reads the blocked entitlement and stops the hotspot and the tunnel before it
        // returns.
        var stopped = await coordinator.RefreshEntitlementAsync();

        Assert.False(stopped.CanUseApp);
        Assert.Equal(HotspotOperationalState.Off, rig.Hotspot.State);
        Assert.Equal(TunnelConnectionState.Disconnected, rig.WireGuard.Status.ConnectionState);
        Assert.Null(rig.Hotspot.Sharing);
        var refusal = Assert.Throws<EntitlementRequiredException>(() => coordinator.StartHotspot("Cafe", "password123"));
        // The refusal carries the entitlement's own reason text.
        Assert.Equal("The subscription has ended.", refusal.Message);
        Assert.Throws<EntitlementRequiredException>(() => coordinator.ConnectWireGuard(profile.Id));
        Assert.Throws<EntitlementRequiredException>(() => coordinator.ImportOpenVpnProfile("office", CoordinatorRig.OpenVpnConfig));
        Assert.Throws<EntitlementRequiredException>(() => coordinator.AttachExternalVpn("vpn-app"));
    }

    [Fact]
    public void Device_controls_reach_the_cut_off_list_and_a_block_outlives_the_coordinator()
    {
        var coordinator = rig.Start();
        // Both clients sit on the same subnet, so only their last octet differs.
        HotspotClient phone = Client("Phone", "192.168.137.10", "AA-BB-CC-00-00-01"), laptop = Client("Laptop", "192.168.137.11", "AA-BB-CC-00-00-02");
        coordinator.ReplaceClients([phone, laptop]);

        coordinator.BlockClient(phone.MacAddress, "Phone");
        coordinator.DisconnectClient(laptop);
        // Blocking and disconnecting both add to the cut-off list; sorting the strings puts ".10"
        // ahead of ".11", so the order is fixed.
        Assert.Equal([phone.IpAddress, laptop.IpAddress], rig.Hotspot.CutOff.Select(address => address.ToString()).Order());

        coordinator.ForgetClient(HotspotClientTracker.KeyFor(laptop));
        Assert.True(coordinator.UnblockClient(phone.MacAddress));
        // Forgetting the laptop and unblocking the phone together leave the cut-off list empty.
        Assert.Empty(rig.Hotspot.CutOff);

        coordinator.BlockClient(phone.MacAddress, "Phone");
        // A second coordinator over the same rig must still see the phone's block once the phone
        // shows up again.
        var next = rig.Start();
        next.ReplaceClients([phone]);
        Assert.Equal(phone.MacAddress, Assert.Single(next.GetBlockedDevices()).MacAddress);
        Assert.Equal(ClientControl.Blocked, Assert.Single(next.GetClients()).Control);

        // Every push of the owner's rules blocks again; the block keeps when it was made.
        var blockedAt = Assert.Single(next.GetBlockedDevices()).BlockedAt;
        next.ApplyOwnerDeviceRules([new ResolvedDeviceRule("owner-phone", "block", "Phone", phone.MacAddress, HotspotClientTracker.KeyFor(phone))]);
        Assert.Equal(blockedAt, Assert.Single(next.GetBlockedDevices()).BlockedAt);
    }

    [Fact]
    public void The_startup_restore_brings_back_the_hotspot_upstream_and_share_mode()
    {
        var coordinator = rig.Start();
        coordinator.SaveHotspotConfiguration("Cafe", "password123");
        coordinator.SelectUpstream("eth0", ShareMode.OpenVpn);

        var next = rig.Start();

        // A new coordinator restores the saved name and password together with the selected
        // adapter and share mode.
        Assert.Equal(("Cafe", "password123"), next.GetHotspotConfiguration());
        Assert.Equal(ShareMode.OpenVpn, next.GetSnapshot().ShareMode);
        Assert.Equal("eth0", next.GetSnapshot().SelectedUpstream?.AdapterId);
    }

    [Fact]
    public void A_held_internet_is_narrowed_for_a_connect_and_released_once_the_vpn_is_up()
    {
        var coordinator = rig.Start();
        var profile = coordinator.ImportProfile("home", CoordinatorRig.WireGuardConfig);

        // HoldInternet reports success, and the coordinator then reports the internet as held.
        Assert.True(coordinator.HoldInternet("VPN paused (Sleep)"));
        Assert.True(coordinator.IsInternetHeld);

        rig.WireGuard.Fails = true;
        coordinator.ConnectWireGuard(profile.Id);
        // The failed connect leaves the hold on, narrowed to the single tunnel endpoint at port
        // 51820.
        Assert.Equal(new TunnelEndpoint("vpn.example.test", 51820), Assert.Single(rig.Hold.NarrowedTo!));
        Assert.True(coordinator.IsInternetHeld);

        rig.WireGuard.Fails = false;
        coordinator.ConnectWireGuard(profile.Id);
        // Only a connect that succeeds releases the hold.
        Assert.False(coordinator.IsInternetHeld);
    }

    [Fact]
    public void The_band_choice_reaches_the_hotspot_adapter()
    {
        var coordinator = rig.Start();
        coordinator.SetHotspotBandChoice(HotspotBand.TwoPointFourGigahertz);

        // The chosen band is passed to the hotspot adapter and also reported back by the
        // coordinator.
        Assert.Equal(HotspotBand.TwoPointFourGigahertz, rig.Hotspot.Band);
        Assert.Equal(HotspotBand.TwoPointFourGigahertz, coordinator.GetHotspotBandChoice());
    }

    [Fact]
    public void The_diagnostics_export_holds_the_recent_events()
    {
        var coordinator = rig.Start();
        coordinator.ImportProfile("home", CoordinatorRig.WireGuardConfig);

        // ExportDiagnostics returns the path of a zip archive, and the archive's "events.txt"
        // entry holds the logged events.
        using var bundle = ZipFile.OpenRead(coordinator.ExportDiagnostics());
        using var events = new StreamReader(bundle.GetEntry("events.txt")!.Open());

        Assert.Contains("[WireGuard] Imported profile 'home'.", events.ReadToEnd());
    }

    [Fact]
    public void The_tunnel_latency_is_looked_up_by_the_address_pinged()
    {
        var coordinator = rig.Start();
        var target = LatencyProbe.InternetTarget;
        // The static probe target is shared with the whole process, so the previous value is put
        // back in finally.
        LatencyProbe.InternetTarget = "127.0.0.1";
        try
        {
            int? latency = null;
            // Polls up to 50 times, sleeping 100 ms after each try, about five seconds in all,
            // until the probe has produced a latency.
            for (var tries = 0; tries < 50 && latency is null; tries++, Thread.Sleep(100))
            {
                latency = coordinator.GetTunnelLatencyMs();
            }

            Assert.NotNull(latency);
        }
        finally
        {
            LatencyProbe.InternetTarget = target;
        }
    }
}
