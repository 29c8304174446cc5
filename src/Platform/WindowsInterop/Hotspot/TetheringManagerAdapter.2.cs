using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using Platform.WindowsInterop.Clients;
using Platform.WindowsInterop.Nat;
using Platform.WindowsInterop.Networking;
using Shared.Contracts;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;

namespace Platform.WindowsInterop.Hotspot;

/// <summary>
/// Drives the Windows tethering manager for the radio and hands client traffic to TetherNode's own
/// NAT and DHCP. Start is the only path that refuses a hotspot. Stop, GetState and GetClients also
/// work when Start never ran, because the manager is created lazily.
/// </summary>
public sealed class TetheringManagerAdapter : IHotspotAdapter
{
    // How long a stop is given to complete before we stop waiting on it. The
    // shutdown path has a fixed budget, and a single radio-off that hung
    // (a stuck HNS endpoint, a misbehaving adapter) would otherwise eat all of
    // it and leave clients' gateway IP bound past quit.
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(12);

    private NetworkOperatorTetheringManager? _manager;
    private readonly HotspotConnectivityFallback _connectivityFallback = new();

    // TetherNode's own plumbing for getting hotspot traffic out over the VPN
    // adapter.
    private readonly HotspotVpnNatController _vpnNat = new(RecordNatDiagnostic);

    // The band the hotspot was started on: "5 GHz" when that was requested and
    // the start succeeded with it, "Automatic" otherwise, null while stopped.
    private volatile string? _wifiBand;
    public string? WifiBand => _wifiBand;

    // Whether hotspot clients' traffic is reaching the VPN, i.e. whether the
    // NAT is running.
    public bool IsCarryingClients => _vpnNat.IsRunning;

    // The loopback fake of the VPN adapter to treat as the tunnel, or null for none.
    public void SetUnownedTunnel(string? adapterName) => _vpnNat.SetUnownedTunnel(adapterName);

    public void UseSharingSettings(SharingSettings settings) => _vpnNat.UseSharingSettings(settings);

    // False when the packet filter could not load, so per-client blocking has
    // nothing to enforce it with and the shell should not offer it.
    public bool CanCutOffClients => _natAvailable;

    public void SetCutOffClients(IReadOnlyCollection<IPAddress> addresses) => _vpnNat.SetCutOffClients(addresses);

    // False when WinDivert could not be brought up on this machine. Every
    // hotspot packet path depends on it, so if it is missing there is no mode
    // left to offer and the shell should not pretend there is one.
    private volatile bool _natAvailable = true;

    /// Brings up address management and the packet filter, then keeps trying
    /// to get onto the VPN adapter for as long as hotspot clients exist.
    /// False means WinDivert could not load, which is the only case where the
    /// hotspot must be refused rather than started: without it there is no
    /// mode left that does not leak.
    private bool TryStartVpnNat(string? upstreamAdapterName)
    {
        // Re-evaluated on every attempt, so CanCutOffClients reflects the most recent preflight
        // rather than the first one.
        _natAvailable = WinDivert.TryPreflight(out string why);
        if (!_natAvailable)
        {
            RecordNatDiagnostic($"WinDivert unavailable ({why}); falling back to ICS sharing");
            return false;
        }

        // Lease the clients addressing. Windows' own DHCPv4 server ignores its
        // interface settings and hands out 169.254/16 whenever it starts, so
        // the hotspot's server has to be replaced rather than configured. With
        // no server at all, clients self-assign 169.254.* (APIPA) and come up
        // with a NoTrafficSecured address that Windows then refuses to let
        // carry anything.
        //
        // The DNS servers handed out with each lease are resolved from the
        // tunnel named by the upstream adapter.
        RecordNatDiagnostic(_connectivityFallback.StartDhcpOnly(RecordNatDiagnostic,
            () => TunnelDnsServers.Resolve(upstreamAdapterName))
            ? "built-in DHCP server started for 192.168.137.0/24"
            : "built-in DHCP server FAILED to start; clients may not get a lease");

        // Usually already up: hotspot start runs this while the adapter is in
        // transition, but the toggle path starts the radio first and asks
        // for sharing later. This waits up to 30 seconds for the NAT to come
        // up; past that its supervisor keeps trying on its own.
        for (int attempt = 0; attempt < 60; attempt++)
        {
            if (_vpnNat.Ensure(upstreamAdapterName))
            {
                // Lifts any block that BlockForwarding put on the NAT, but only once it is
                // attached to the upstream, so traffic is never released before it has somewhere
                // to go.
                _vpnNat.Unblock();
                return true;
            }
            // 60 attempts at 500 ms each give the 30-second budget named in the diagnostic below.
            // Changing either number changes that budget and the message.
            Thread.Sleep(500);
        }

        // An ICS fallback would point at the same dead media as the driver and
        // leave every client packet without a next hop, so the switch is left
        // untouched rather than steered at the tunnel.
        RecordNatDiagnostic("NAT not up after 30s; its supervisor will keep retrying. ICS is left untouched rather than steered at the tunnel, which would drop client traffic entirely");
        // True here on purpose: false is reserved for WinDivert failing to load, and Start treats
        // false as grounds to tear the radio down. A NAT that is slow to attach keeps the hotspot
        // up while its supervisor retries.
        return true;
    }

    // Windows' own messages for the common failures. 'Unknown' is what the
    // operation reports when it will not say why, and a bare 'Unknown' has
    // sent people to the wrong fix before.
    private static string DescribeTetheringFailure(TetheringOperationStatus status) => status switch
    {
        TetheringOperationStatus.WiFiDeviceOff =>
            "The Wi-Fi adapter is turned off. Switch Wi-Fi on and try again.",
        TetheringOperationStatus.MobileBroadbandDeviceOff =>
            "The mobile broadband device is off.",
        TetheringOperationStatus.NetworkLimitedConnectivity =>
            "Windows reports the shared connection has no internet, so it will not start the hotspot.",
        TetheringOperationStatus.OperationInProgress =>
            "Another hotspot operation is still running. Wait a moment and try again.",
        TetheringOperationStatus.EntitlementCheckTimeout or TetheringOperationStatus.EntitlementCheckFailure =>
            "Windows could not verify that this connection is allowed to be shared.",
        TetheringOperationStatus.Unknown =>
            "Windows could not start the hotspot and did not say why. Another sharing tool " +
            "(Connectify, for example) may be holding the Wi-Fi adapter -- close it and try again.",
        _ => $"Windows refused to start the hotspot ({status}).",
    };

    /// Applies the access point configuration and starts tethering, blocking
    /// until Windows reports the result.
    private NetworkOperatorTetheringOperationResult ConfigureAndStart(
        NetworkOperatorTetheringAccessPointConfiguration config) =>
        Task.Run(async () =>
        {
            // The configuration is applied before the start so this start uses this SSID,
            // passphrase and band. Running it inside Task.Run means the blocking wait never needs
            // the caller's synchronisation context to resume.
            await _manager!.ConfigureAccessPointAsync(config);
            return await _manager.StartTetheringAsync();
        }).GetAwaiter().GetResult();

    /// Asks the configuration for 5 GHz. Returns false, with Automatic in
    /// effect, when the OS predates band selection or the adapter offers
    /// nothing but 2.4 GHz.
    private static bool TryRequestFiveGigahertz(
        NetworkOperatorTetheringAccessPointConfiguration config)
    {
        try
        {
            // Band selection is only attempted from build 19041 onward. On older builds the band
            // is left untouched.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0))
            {
                RecordNatDiagnostic("hotspot band: OS predates band selection; leaving automatic");
                return false;
            }

            // The try also covers IsBandSupported and the Band setter, so any exception from them
            // falls back to Automatic instead of failing the start.
            var wifiBand = TetheringWiFiBand.FiveGigahertz;
            if (!config.IsBandSupported(wifiBand))
            {
                RecordNatDiagnostic("hotspot band: adapter does not offer 5 GHz; leaving automatic");
                return false;
            }

            config.Band = wifiBand;
            RecordNatDiagnostic("hotspot band: requesting 5 GHz");
            return true;
        }
        catch (Exception exception)
        {
            RecordNatDiagnostic($"hotspot band selection failed ({exception.Message}); leaving automatic");
            return false;
        }
    }

    /// Writes one line to vpn-nat.log in the app's runtime directory.
    /// Failures to log are swallowed: diagnostics must never fail the operation that triggered them.
    private static void RecordNatDiagnostic(string message)
    {
        try
        {
            string path = Path.Combine(AppPaths.DataDirectory, "vpn-nat.log");
            File.AppendAllText(path, $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never fail the operation that triggered them.
        }
    }

    public HotspotCapabilityReport CheckCapability()
    {
        var profile = FindTetheringProfile();
        if (profile is null)
        {
            return new HotspotCapabilityReport(false, "No connection profile supports hotspot. If a VPN is active, ensure a Wi-Fi or Ethernet adapter is also connected.");
        }
        return new HotspotCapabilityReport(true, null);
    }

    /// Brings up the radio, then configures sharing. `upstreamAdapterName` names
    /// the adapter sharing should pass traffic out through.
    public HotspotStartResult Start(string ssid, string password, string? upstreamAdapterName = null)
    {
        // Only the SSID and upstream go into the log; the passphrase is never written.
        RecordNatDiagnostic($"hotspot start requested: ssid='{ssid}' upstream='{upstreamAdapterName ?? "(none selected)"}'");
        var profile = FindTetheringProfile();
        if (profile is null)
        {
            RecordNatDiagnostic("hotspot start FAILED: No connection profile supports hotspot. If a VPN is active, ensure a Wi-Fi or Ethernet adapter is also connected.");
            return new HotspotStartResult(false, "No connection profile supports hotspot. If a VPN is active, ensure a Wi-Fi or Ethernet adapter is also connected.");
        }
        RecordNatDiagnostic($"hotspot tethering profile selected: '{profile.ProfileName}'");
        _manager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile);

        var config = new NetworkOperatorTetheringAccessPointConfiguration
        {
            Ssid = ssid,
            Passphrase = password
        };
        // Windows' own choice between bands keeps landing on 2.4 GHz even where
        // 5 GHz reaches the device, and 2.4 saturates in busy rooms. Asking for
        // 5 GHz and falling back to automatic when the adapter refuses it makes
        // the default behaviour reliable without losing devices that are out of
        // 5 GHz range, which is why this does not force the band outright.
        bool fiveGhzRequested = TryRequestFiveGigahertz(config);
        var result = ConfigureAndStart(config);

        // Set before the result is checked. If both attempts fail, it is cleared again below.
        _wifiBand = fiveGhzRequested ? "5 GHz" : "Automatic";
        if (result.Status != TetheringOperationStatus.Success && fiveGhzRequested)
        {
            // Reset before the retry so WifiBand never reports 5 GHz for a start that did not
            // succeed on it.
            _wifiBand = "Automatic";
            RecordNatDiagnostic($"hotspot start on 5 GHz failed ({result.Status}); retrying with automatic band");
            var retry = new NetworkOperatorTetheringAccessPointConfiguration
            {
                Ssid = ssid,
                Passphrase = password,
            };
            // A fresh configuration is used because it has no band set, so the retry runs on
            // Automatic. Reusing config would ask for 5 GHz again.
            result = ConfigureAndStart(retry);
        }

        if (result.Status != TetheringOperationStatus.Success)
        {
            string reason = DescribeTetheringFailure(result.Status);
            RecordNatDiagnostic($"hotspot start FAILED: StartTetheringAsync returned {result.Status}. {reason}");
            _wifiBand = null;
            return new HotspotStartResult(false, reason);
        }

        RecordNatDiagnostic("hotspot radio is up; configuring sharing");

        // Windows' own hosted-network service regenerates the hotspot's
        // addressing on a timer while it runs, writing straight through COM
        // past every lock TetherNode uses, so its own daemon has to go before
        // TetherNode's addressing and DHCP go in.
        HotspotWatchdog.Ensure(RecordNatDiagnostic);

        // TetherNode's own packet filter is the only path that reliably keeps
        // hotspot traffic off of Windows' own NAT. The leak guard armed on the
        // NAT controller closes the residual ICS openings under it.
        _vpnNat.ArmLeakGuard();
        if (TryStartVpnNat(upstreamAdapterName))
        {
            return new HotspotStartResult(true, null);
        }

        // No packet filter means no mode that is safe to offer. Sharing Windows'
        // own default route would route hotspot traffic straight onto the link
        // the user was trying to keep private, so the radio that is still up
        // gets taken down rather than left advertising a leak.
        RecordNatDiagnostic("hotspot start REFUSED: TetherNode's packet filter (WinDivert) could not load, " +
            "so hotspot traffic can't be sent through the VPN. The hotspot was not started. " +
            "Reinstall TetherNode to repair it.");
        // Stop clears the band, stops the NAT and DHCP, disables ICS, and turns the radio off. The
        // radio is already up at this point, so returning without it would leave an advertised
        // hotspot.
        Stop();
        return new HotspotStartResult(false,
            "TetherNode's packet filter (WinDivert) could not load, so hotspot traffic " +
            "can't be sent through the VPN. The hotspot was not started. Reinstall " +
            "TetherNode to repair it.");
    }

    /// Points the hotspot at the current top VPN adapter, or at nothing when
    /// none is up, without touching the radio. TetherNode's own NAT handles it;
    /// where the filter is unavailable the failure is only recorded.
    public void ReconfigureSharing(string? upstreamAdapterName = null)
    {
        if (string.IsNullOrWhiteSpace(upstreamAdapterName))
        {
            // No VPN right now. Park NAT on the last adapter rather than tearing
            // it down: the OS still reports the VPN adapter operational for a
            // few seconds after the tunnel drops, and switching adapters costs
            // NAT and every client's connections.
            string? remembered = _vpnNat.DesiredUpstream;
            // The result of Ensure is not checked. With no remembered upstream, nothing is done
            // and the NAT is left as it is.
            if (remembered is not null) _vpnNat.Ensure(remembered);
            return;
        }

        // TryStartVpnNat returns false only when WinDivert preflight fails. A NAT that is merely
        // slow still counts as success here.
        if (TryStartVpnNat(upstreamAdapterName)) return;

        // Sharing Windows' own default route here would silently route hotspot
        // traffic outside the VPN, so sharing is left alone and the failure is
        // only recorded.
        RecordNatDiagnostic("sharing NOT re-pointed: WinDivert is unavailable; hotspot clients stay blocked");
    }

    public void BlockForwarding()
    {
        // TetherNode's own NAT stops first and synchronously: when the toggle
        // moves sharing to the other machine, the ICS disable below can take
        // seconds, and during that window our traffic has nowhere to go.
        _vpnNat.Block();

        _connectivityFallback.BlockForwarding();

        // ICS is driven through COM from an STA thread. The wait is capped at
        // three seconds so a slow ICS call cannot hold up the caller.
        var thread = new Thread(IcsConfigurator.BlockForwarding) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join gives up after three seconds, but the thread keeps running. IsBackground means a
        // stuck COM call cannot keep the process alive at exit.
        thread.Join(TimeSpan.FromSeconds(3));
    }

    public void Stop()
    {
        // Cleared first, so WifiBand reads as stopped even if a later step hangs or returns early.
        _wifiBand = null;
        _vpnNat.Stop();
        _connectivityFallback.Stop();

        // ICS first, while tethering is still up, on an STA thread for its COM
        // calls and with the wait capped at three seconds.
        var ics = new Thread(IcsConfigurator.DisableSharing) { IsBackground = true };
        ics.SetApartmentState(ApartmentState.STA);
        // Started before the radio is turned off, because ICS needs tethering still up to be
        // disabled.
        ics.Start();
        ics.Join(TimeSpan.FromSeconds(3));

        // Start may never have run in this process, so the manager is created
        // from the current tethering profile when there is none yet.
        var mgr = EnsureManager();
        if (mgr is null)
        {
            return;
        }

        // Capped: a radio-off that never completes used to hang quit with the
        // gateway IP bound; the endpoint is released when the process exits.
        if (!Task.Run(() => mgr.StopTetheringAsync().AsTask()).Wait(StopTimeout))
        {
            RecordNatDiagnostic($"hotspot stop did not complete within {StopTimeout.TotalSeconds:0}s");
        }
    }

    public HotspotOperationalState GetState()
    {
        // This may create a manager from the current profile without starting anything. Null means
        // no profile supports tethering, which is reported as Off.
        var mgr = EnsureManager();
        if (mgr is null)
        {
            return HotspotOperationalState.Off;
        }

        // Any state other than On or InTransition, including Unknown, maps to Off.
        return mgr.TetheringOperationalState switch
        {
            TetheringOperationalState.On => HotspotOperationalState.On,
            TetheringOperationalState.InTransition => HotspotOperationalState.Starting,
            _ => HotspotOperationalState.Off,
        };
    }

    public bool IsPrivateSharingEnabled()
        => IcsConfigurator.IsHotspotPrivateSharingEnabled()
           || _connectivityFallback.IsRunning;

    public IReadOnlyList<HotspotClient> GetClients()
    {
        var mgr = EnsureManager();
        if (mgr is null)
        {
            return Array.Empty<HotspotClient>();
        }

        // Each client is reduced to its first host name, or null when it has none, plus its MAC.
        // Row building and address lookup happen in ClientRowBuilder.
        var reportedClients = mgr.GetTetheringClients()
            .Select(client => new ClientRowBuilder.ReportedClient(
                client.HostNames.FirstOrDefault()?.RawName,
                client.MacAddress))
            .ToArray();
        var arpTable = ArpTable.GetHotspotLeases();
        var traffic = _vpnNat.GetClientTraffic();
        var rows = ClientRowBuilder.Build(
            reportedClients,
            arpTable,
            mac => DhcpLeaseBook.Shared.AddressFor(mac),
            traffic,
            DateTimeOffset.UtcNow,
            (address, mac) => DeviceNameResolver.Lookup(address, mac),
            LatencyProbe.Lookup,
            NeighborResolver.Lookup,
            PresenceProbe.IsGone);
        // Logged after the rows are built, and inside its own try, so a logging failure never
        // changes what GetClients returns.
        RecordDeviceScan(reportedClients, arpTable, traffic, rows);
        return rows;
    }

    // The last scan written to the log; an unchanged scan is not written again,
    // so a quiet session does not fill the log with identical lines.
    private string? lastDeviceScan;

    private void RecordDeviceScan(
        IReadOnlyList<ClientRowBuilder.ReportedClient> reported,
        IReadOnlyDictionary<string, string> arp,
        IReadOnlyList<ClientTrafficSample> traffic,
        IReadOnlyList<HotspotClient> rows)
    {
        try
        {
            // The NAT addresses are sorted ordinally so the same set in a different order does not
            // count as a new scan. The other lists keep the order their sources give.
            string scan =
                $"devices: tethering=[{string.Join(", ", reported.Select(client => ArpTable.NormaliseMac(client.MacAddress)))}] " +
                $"arp=[{string.Join(", ", arp.Select(entry => $"{entry.Key}={entry.Value}"))}] " +
                $"leases=[{string.Join(", ", reported.Select(client => DhcpLeaseBook.Shared.AddressFor(client.MacAddress) ?? "-"))}] " +
                $"nat=[{string.Join(", ", traffic.Select(sample => sample.IpAddress).Order(StringComparer.Ordinal))}] " +
                $"rows=[{string.Join(", ", rows.Select(row => $"{row.MacAddress}@{(row.IpAddress.Length > 0 ? row.IpAddress : "no-address")}"))}]";
            // Plain string equality: any change in any of the five lists writes a new line.
            if (scan == lastDeviceScan)
            {
                return;
            }

            // The field is written without a lock, so concurrent callers may occasionally log the
            // same scan twice.
            lastDeviceScan = scan;
            RecordNatDiagnostic(scan);
        }
        catch
        {
            // The trail is best-effort; it must never cost the listing its result.
        }
    }

    // Every connection profile becomes a candidate carrying the facts the
    // selector ranks on; the best one, if any, is the profile to share from.
    private static ConnectionProfile? FindTetheringProfile()
    {
        // Null when no candidate is chosen. Callers treat that as "hotspot not supported".
        return TetheringProfileSelector.SelectBest(
                NetworkInformation.GetConnectionProfiles().Select(BuildTetheringProfileCandidate))
            ?.Profile;
    }

    private static TetheringProfileCandidate<ConnectionProfile> BuildTetheringProfileCandidate(
        ConnectionProfile profile)
    {
        // Null when the profile has no adapter. FindNetworkInterface then returns null, and every
        // adapter-derived fact on the candidate is null or false.
        string? adapterId = profile.NetworkAdapter?.NetworkAdapterId.ToString();
        NetworkInterface? adapter = FindNetworkInterface(adapterId);
        TetheringCapability capability =
            NetworkOperatorTetheringManager.GetTetheringCapabilityFromConnectionProfile(profile);

        return new TetheringProfileCandidate<ConnectionProfile>(
            profile,
            profile.ProfileName,
            adapterId,
            profile.IsWlanConnectionProfile,
            profile.IsWwanConnectionProfile,
            profile.GetNetworkConnectivityLevel(),
            adapter?.Name,
            adapter?.Description,
            adapter?.NetworkInterfaceType,
            adapter?.OperationalStatus,
            HasIpv4Address(adapter),
            AllowedByCapability: capability == TetheringCapability.Enabled);
    }

    private static NetworkInterface? FindNetworkInterface(string? adapterId)
    {
        if (string.IsNullOrWhiteSpace(adapterId))
        {
            return null;
        }

        // Braces are trimmed and case is ignored because the two APIs may format the same adapter
        // GUID differently. Returns the first match, or null when none matches.
        return NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(adapter => string.Equals(
                adapter.Id.Trim('{', '}'),
                adapterId.Trim('{', '}'),
                StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasIpv4Address(NetworkInterface? adapter)
    {
        if (adapter is null)
        {
            return false;
        }

        // Only IPv4 unicast addresses count; an adapter with nothing but IPv6 reports false.
        return adapter.GetIPProperties().UnicastAddresses.Any(address =>
            address.Address.AddressFamily == AddressFamily.InterNetwork);
    }

    /// Returns the cached tethering manager, or creates one from the current
    /// tethering profile when there is none yet. Null when no profile
    /// supports tethering.
    private NetworkOperatorTetheringManager? EnsureManager()
    {
        // The cached manager is reused even if the profile it was built from has since changed.
        // Start replaces it each time it runs.
        if (_manager is not null)
        {
            return _manager;
        }

        var profile = FindTetheringProfile();
        if (profile is null)
        {
            return null;
        }

        // The manager is created here without being started, so later calls share this instance
        // until Start replaces it.
        _manager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile);
        return _manager;
    }
}
