/*
 * Drives the Windows mobile hotspot through NetworkOperatorTetheringManager and pairs it with an
 * in-process DHCP server and a WinDivert NAT that forward client traffic over a chosen upstream
 * adapter. Start picks the best connection profile, sets SSID, passphrase and an optional band,
 * and starts tethering, retrying once on the automatic band. It then brings up DHCP and NAT, and
 * stops the hotspot again if WinDivert cannot load. Stop blocks clients, disables ICS sharing and
 * asks tethering to stop, but releases NAT and DHCP only once the radio reports off, otherwise
 * handing that to a background poll. A session counter shared by Start, Stop and that poll lets a
 * newer call cancel an older deferred release.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using Shared.Contracts;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;
using Windows.Networking.NetworkOperators;
using WinTetheringState = Windows.Networking.NetworkOperators.TetheringOperationalState;

namespace Platform.WindowsInterop.Hotspot;

using Platform.WindowsInterop.Clients;
using Platform.WindowsInterop.Nat;
using Platform.WindowsInterop.Networking;
using WinConnProfile = Windows.Networking.Connectivity.ConnectionProfile;
using WinNetInfo = Windows.Networking.Connectivity.NetworkInformation;

public sealed class TetheringManagerAdapter : IHotspotAdapter
{
    /// <summary>
    /// Created by Start on each call, or lazily by EnsureManager when state, clients or Stop are
    /// asked for before any Start; once set it is reused until the next Start replaces it.
    /// </summary>
    private NetworkOperatorTetheringManager? _manager;

    // The hotspot's own DHCP server and the WinDivert NAT forward client traffic and keep it
    // on the VPN. If WinDivert can't load, the hotspot doesn't start at all.
    private readonly HotspotConnectivityFallback _connectivityFallback = new();
    private readonly HotspotVpnNatController _vpnNat =
        new(RecordNatDiagnostic);
    /// <summary>
    /// Starts true, so CanCutOffClients reports true until a WinDivert preflight has actually
    /// failed; every TryStartVpnNat call re-evaluates it.
    /// </summary>
    private volatile bool _natAvailable = true;

    /// <summary>
    /// Band label for display: the requested label, "Automatic" when the request was not honoured
    /// or the fallback start was used, and null whenever the hotspot is not running.
    /// </summary>
    private volatile string? _wifiBand;
    /// <summary>
    /// Read once at the top of Start, so UseBand affects only the next start, never a running
    /// hotspot.
    /// </summary>
    private volatile HotspotBand _band;
    /// <summary>
    /// Generation counter bumped by both Start and Stop; a deferred release captures the value and
    /// abandons its work once the counter has moved on.
    /// </summary>
    private int _session;

    public string? WifiBand => _wifiBand;

    public void UseBand(HotspotBand band) => _band = band;

    public bool IsCarryingClients => _vpnNat.IsRunning;

    public void SetUnownedTunnel(string adapterName) => _vpnNat.SetUnownedTunnel(adapterName);

    public void UseSharingSettings(SharingSettings settings) => _vpnNat.UseSharingSettings(settings);

    public bool CanCutOffClients => _natAvailable;

    public void SetCutOffClients(IReadOnlyCollection<IPAddress> addresses) => _vpnNat.SetCutOffClients(addresses);

    /// <summary>
    /// Returns false only when the WinDivert preflight fails. Otherwise it starts the DHCP server
    /// and polls Ensure, and Unblock is reached only after Ensure succeeds. When the retries run
    /// out it still returns true, leaving the NAT's supervisor to keep trying.
    /// </summary>
    private bool TryStartVpnNat(string upstreamAdapterName)
    {
        _natAvailable = WinDivert.TryPreflight(out var loadError);
        if (!_natAvailable)
        {
            RecordNatDiagnostic("WinDivert unavailable (" + loadError + "); falling back to ICS sharing");
            return false;
        }

        // DNS servers are passed as a delegate, not a resolved list, so they are looked up from
        // the upstream adapter by the DHCP server itself rather than fixed here.
        RecordNatDiagnostic(_connectivityFallback.StartDhcpOnly(RecordNatDiagnostic,
            () => TunnelDnsServers.Resolve(upstreamAdapterName))
            ? "built-in DHCP server started for 192.168.137.0/24"
            : "built-in DHCP server FAILED to start; clients may not get a lease");

        // Up to 60 attempts half a second apart: about 30 seconds for the NAT to come up.
        for (var attempt = 0; attempt < 60; attempt++)
        {
            if (_vpnNat.Ensure(upstreamAdapterName))
            {
                _vpnNat.Unblock();
                return true;
            }

            // Thread.Sleep blocks the calling thread, so Start and ReconfigureSharing can each
            // take up to about 30 seconds to return.
            Thread.Sleep(TimeSpan.FromMilliseconds(500));
        }

        RecordNatDiagnostic("NAT not up after 30s; its supervisor will keep retrying. ICS is left untouched rather than steered at the tunnel, which would drop client traffic entirely");
        return true;
    }

    // Called whenever the upstream is (re)selected while the hotspot is up. With no upstream
    // named, the NAT is re-ensured on the upstream it already wants, if any.
    public void ReconfigureSharing(string? upstreamAdapterName = null)
    {
        // A blank name skips the preflight and the DHCP restart entirely; if the NAT has no
        // desired upstream yet, nothing happens.
        if (string.IsNullOrWhiteSpace(upstreamAdapterName))
        {
            var desired = _vpnNat.DesiredUpstream;
            if (desired is not null)
            {
                _vpnNat.Ensure(desired);
            }

            return;
        }

        // A named upstream goes through the full TryStartVpnNat path, so WinDivert is rechecked
        // and the DHCP server is started again.
        if (!TryStartVpnNat(upstreamAdapterName))
        {
            RecordNatDiagnostic("sharing NOT re-pointed: WinDivert is unavailable; hotspot clients stay blocked");
        }
    }

    public HotspotCapabilityReport CheckCapability()
    {
        // Uses the same profile selection as Start, so a positive report means Start will at least
        // find a profile.
        var profile = FindTetheringProfile();
        return profile is null
            ? new HotspotCapabilityReport(false,
                "No connection profile supports hotspot. If a VPN is active, ensure a Wi-Fi or Ethernet adapter is also connected.")
            : new HotspotCapabilityReport(true, null);
    }

    /// <param name="upstreamAdapterName">The adapter whose internet the hotspot shares.</param>
    public HotspotStartResult Start(string ssid, string password, string? upstreamAdapterName = null)
    {
        RecordNatDiagnostic($"hotspot start requested: ssid='{ssid}' upstream='{upstreamAdapterName ?? "(none selected)"}'");
        // New start cycle: invalidate any in-flight deferred Stop so it can't later
        // tear down the NAT/state that a successful start of THIS cycle just set up.
        Interlocked.Increment(ref _session);

        var profile = FindTetheringProfile();
        if (profile is null)
        {
            RecordNatDiagnostic("hotspot start FAILED: No connection profile supports hotspot. If a VPN is active, ensure a Wi-Fi or Ethernet adapter is also connected.");
            return new HotspotStartResult(false,
                "No connection profile supports hotspot. If a VPN is active, ensure a Wi-Fi or Ethernet adapter is also connected.");
        }

        RecordNatDiagnostic($"hotspot tethering profile selected: '{profile.ProfileName}'");
        // A fresh manager is bound to the profile chosen now, replacing any manager held from an
        // earlier start.
        _manager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile);
        var config = new NetworkOperatorTetheringAccessPointConfiguration
        {
            Ssid = ssid,
            Passphrase = password
        };

        var requestedBand = _band;
        // Any band other than 2.4 GHz is labelled 5 GHz; TryRequestBand maps the enum the same
        // way, so the label and the requested band agree.
        var label = requestedBand == HotspotBand.TwoPointFourGigahertz ? "2.4 GHz" : "5 GHz";
        // Best-effort: an adapter that won't honour the request gets turned on all the same, on
        // whatever band it prefers.
        var bandRequested = TryRequestBand(config, requestedBand, label);

        // Done before tethering starts; every failure path below calls _connectivityFallback.Stop
        // so this does not outlive a failed start.
        _connectivityFallback.SilenceWindowsDhcp(RecordNatDiagnostic);

        NetworkOperatorTetheringOperationResult result;
        try
        {
            result = ConfigureAndStart(config);
            // Set before the result is checked; the failure branch further down clears it again.
            _wifiBand = bandRequested ? label : "Automatic";

            // A start on a requested band that fails is retried once on the automatic band.
            if (result.Status != TetheringOperationStatus.Success && bandRequested)
            {
                _wifiBand = "Automatic";
                RecordNatDiagnostic(
                    $"hotspot start on {label} failed ({result.Status}); retrying with automatic band");
                // A fresh configuration with no Band set, so the adapter falls back to its own
                // choice.
                var fallback = new NetworkOperatorTetheringAccessPointConfiguration
                {
                    Ssid = ssid,
                    Passphrase = password
                };
                result = ConfigureAndStart(fallback);
            }
        }
        catch
        {
            // An exception from the WinRT calls undoes the DHCP fallback, then propagates
            // unchanged to the caller.
            _connectivityFallback.Stop();
            throw;
        }

        if (result.Status != TetheringOperationStatus.Success)
        {
            var reason = DescribeTetheringFailure(result.Status);
            RecordNatDiagnostic($"hotspot start FAILED: StartTetheringAsync returned {result.Status}. {reason}");
            // A hotspot that did not start has no band.
            _wifiBand = null;
            _connectivityFallback.Stop();
            return new HotspotStartResult(false, reason);
        }

        RecordNatDiagnostic("hotspot radio is up; configuring sharing");
        // The watchdog and the leak guard are armed before the NAT starts, so they are already in
        // place when client forwarding begins.
        HotspotWatchdog.Ensure(RecordNatDiagnostic);
        _vpnNat.ArmLeakGuard();
        if (TryStartVpnNat(upstreamAdapterName!))
        {
            return new HotspotStartResult(true, null);
        }

        // WinDivert can't be loaded: the NAT that forwards client traffic and keeps it on the VPN
        // would be dead, so the hotspot is torn back down rather than left running broken.
        RecordNatDiagnostic(
            "hotspot start REFUSED: TetherNode's packet filter (WinDivert) could not load, so " +
            "hotspot traffic can't be sent through the VPN. The hotspot was not started. " +
            "Reinstall TetherNode to repair it.");
        // Stop bumps the session again and blocks clients, so this failed start leaves nothing
        // forwarding.
        Stop();
        return new HotspotStartResult(false,
            "TetherNode's packet filter (WinDivert) could not load, so hotspot traffic can't be " +
            "sent through the VPN. The hotspot was not started. Reinstall TetherNode to repair it.");
    }

    /// <summary>
    /// Blocks forwarding in all three places: the WinDivert NAT, the DHCP fallback and ICS. The ICS
    /// call runs on an STA thread that is waited on for at most 3 seconds; if it takes longer, this
    /// method returns while that background thread keeps running.
    /// </summary>
    public void BlockForwarding()
    {
        _vpnNat.Block();
        _connectivityFallback.BlockForwarding();

        var sta = new Thread(Platform.WindowsInterop.Networking.IcsConfigurator.BlockForwarding) { IsBackground = true };
        sta.SetApartmentState(ApartmentState.STA);
        sta.Start();
        sta.Join(3000);
    }

    // Caps how long Stop waits on StopTetheringAsync.
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(12);

    public void Stop()
    {
        // The value returned here identifies this Stop; FinishStopWhenRadioOff compares against
        // it.
        var session = Interlocked.Increment(ref _session);  // invalidate any in-flight deferred Stop

        _wifiBand = null;

        // Clients are blocked and the leak guard armed before anything is torn down, so traffic is
        // cut off throughout shutdown.
        _vpnNat.Block();
        _vpnNat.ArmLeakGuard();
        var done = false;

        try
        {
            var sta = new Thread(Platform.WindowsInterop.Networking.IcsConfigurator.DisableSharing) { IsBackground = true };
            sta.SetApartmentState(ApartmentState.STA);
            sta.Start();
            sta.Join(3000);

            var mgr = EnsureManager();
            // With no manager and no usable profile there is nothing to switch off, so the stop
            // counts as complete.
            if (mgr is null)
            {
                done = true;
                return;
            }

            // The await runs on the thread pool and is waited on for at most StopTimeout (12
            // seconds); on timeout the task is left running.
            var stop = Task.Run(async () => await mgr.StopTetheringAsync());
            if (stop.Wait(StopTimeout))
            {
                // A status other than Success leaves done false; the finally block still gives the
                // radio state a chance to count as done.
                done = stop.Result.Status == TetheringOperationStatus.Success;
            }
            else
            {
                RecordNatDiagnostic($"hotspot stop did not complete within {StopTimeout.TotalSeconds:0}s");
            }
        }
        catch (Exception ex)
        {
            RecordNatDiagnostic($"hotspot stop failed ({ex.GetType().Name}: {ex.Message})");
        }
        finally
        {
            // Even a timed-out, failed or throwing stop counts as done when the radio already
            // reports off.
            done = done || IsRadioOff();

            if (done)
            {
                _vpnNat.Stop();
                _connectivityFallback.Stop();
            }
            else
            {
                RecordNatDiagnostic("hotspot may still be on; its devices stay blocked");
                FinishStopWhenRadioOff(session);
            }
        }
    }

    // Polls every two seconds, for up to a minute, until the radio reports off, then releases
    // the NAT and DHCP server -- unless a newer Start or Stop has taken over meanwhile.
    private void FinishStopWhenRadioOff(int session)
    {
        // At most 30 rounds of 2 seconds each, about one minute. The session is checked before and
        // after IsRadioOff, so a Start or Stop that lands during the radio query still wins.
        Task.Run(async () =>
        {
            var attempt = 0;
            while (attempt < 30)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                if (Volatile.Read(ref _session) != session)
                {
                    return;
                }

                if (IsRadioOff())
                {
                    if (Volatile.Read(ref _session) != session)
                    {
                        return;
                    }

                    _vpnNat.Stop();
                    _connectivityFallback.Stop();
                    RecordNatDiagnostic("hotspot is now off; its devices are released");
                    return;
                }

                attempt++;
            }

            RecordNatDiagnostic("hotspot still reports on after a minute; its devices stay blocked");
        });
    }

    /// <summary>
    /// A null state, meaning no manager and no profile, counts as off. An exception counts as not
    /// off, so a failed query never releases the NAT or DHCP.
    /// </summary>
    private bool IsRadioOff()
    {
        try
        {
            var state = EnsureManager()?.TetheringOperationalState;
            return state is null || state == WinTetheringState.Off;
        }
        catch
        {
            return false;
        }
    }

    public HotspotOperationalState GetState()
    {
        var mgr = EnsureManager();
        if (mgr is null)
        {
            return HotspotOperationalState.Off;
        }

        // InTransition is reported as Starting whether the radio is going up or down.
        return mgr.TetheringOperationalState switch
        {
            WinTetheringState.On => HotspotOperationalState.On,
            WinTetheringState.InTransition => HotspotOperationalState.Starting,
            _ => HotspotOperationalState.Off
        };
    }

    public bool IsPrivateSharingEnabled()
    {
        // True if either Windows ICS private sharing or the in-process DHCP fallback is running.
        return IcsConfigurator.IsHotspotPrivateSharingEnabled()
            || _connectivityFallback.IsRunning;
    }

    public IReadOnlyList<HotspotClient> GetClients()
    {
        var mgr = EnsureManager();
        if (mgr is null)
        {
            return Array.Empty<HotspotClient>();
        }

        // Only the first host name is kept; a client that reports none gets a null name.
        var reported = mgr.GetTetheringClients()
            .Select(c => new ClientRowBuilder.ReportedClient(c.HostNames.FirstOrDefault()?.RawName, c.MacAddress))
            .ToArray();

        var arp = ArpTable.GetHotspotLeases();
        var traffic = _vpnNat.GetClientTraffic();
        // Lease, name, latency, neighbour and presence lookups are passed as delegates, so
        // ClientRowBuilder calls them per client as it builds each row.
        var rows = ClientRowBuilder.Build(reported, arp, DhcpLeaseBook.Shared.AddressFor, traffic,
            DateTimeOffset.UtcNow, (address, mac) => DeviceNameResolver.Lookup(address, mac), LatencyProbe.Lookup,
            NeighborResolver.Lookup, PresenceProbe.IsGone);
        // Logged only when the scan changes, not on every refresh.
        RecordDeviceScan(reported, arp, traffic, rows);
        return rows;
    }

    /// <summary>
    /// Last device-scan line that was logged; compared to suppress repeats. It has no locking of
    /// its own.
    /// </summary>
    private string? lastDeviceScan;

    private void RecordDeviceScan(IReadOnlyList<ClientRowBuilder.ReportedClient> reported,
        IReadOnlyDictionary<string, string> arp, IReadOnlyList<ClientTrafficSample> traffic,
        IReadOnlyList<HotspotClient> rows)
    {
        try
        {
            // NAT addresses are sorted ordinally so their order does not make an unchanged scan
            // look different.
            var line = $"devices: tethering=[{string.Join(", ", reported.Select(c => ArpTable.NormaliseMac(c.MacAddress)))}] " +
                $"arp=[{string.Join(", ", arp.Select(kv => kv.Key + "=" + kv.Value))}] " +
                $"leases=[{string.Join(", ", reported.Select(c => DhcpLeaseBook.Shared.AddressFor(c.MacAddress) ?? "-"))}] " +
                $"nat=[{string.Join(", ", traffic.Select(s => s.IpAddress).Order(StringComparer.Ordinal))}] " +
                $"rows=[{string.Join(", ", rows.Select(r => r.MacAddress + "@" + (r.IpAddress.Length > 0 ? r.IpAddress : "no-address")))}]";
            if (line == lastDeviceScan)
            {
                return;
            }

            lastDeviceScan = line;
            RecordNatDiagnostic(line);
        }
        catch
        {
            // Diagnostics only -- the device scan above must never trip over a logger failure.
        }
    }

    /// <summary>
    /// Returns null when SelectBest finds no candidate; Start, CheckCapability and EnsureManager
    /// all treat that as no hotspot support.
    /// </summary>
    private static WinConnProfile? FindTetheringProfile()
        => TetheringProfileSelector.SelectBest(WinNetInfo.GetConnectionProfiles()
            .Select(BuildTetheringProfileCandidate))?.Profile;

    private static TetheringProfileCandidate<WinConnProfile> BuildTetheringProfileCandidate(WinConnProfile profile)
    {
        // A profile without a network adapter yields a null id, so FindNetworkInterface returns
        // null and every interface-derived field is null or false.
        var adapterId = profile.NetworkAdapter?.NetworkAdapterId.ToString();
        var networkInterface = FindNetworkInterface(adapterId);
        var capability = NetworkOperatorTetheringManager.GetTetheringCapabilityFromConnectionProfile(profile);

        return new TetheringProfileCandidate<WinConnProfile>(
            Profile: profile,
            ProfileName: profile.ProfileName,
            AdapterId: adapterId,
            IsWlanConnectionProfile: profile.IsWlanConnectionProfile,
            IsWwanConnectionProfile: profile.IsWwanConnectionProfile,
            ConnectivityLevel: profile.GetNetworkConnectivityLevel(),
            NetworkInterfaceName: networkInterface?.Name,
            NetworkInterfaceDescription: networkInterface?.Description,
            NetworkInterfaceType: networkInterface?.NetworkInterfaceType,
            OperationalStatus: networkInterface?.OperationalStatus,
            HasIpv4Address: HasIpv4Address(networkInterface),
            TetheringEnabled: capability == TetheringCapability.Enabled);
    }

    private static NetworkInterface? FindNetworkInterface(string? adapterId)
    {
        if (string.IsNullOrWhiteSpace(adapterId))
        {
            return null;
        }

        // Braces are trimmed on both sides and case is ignored, so "{ab12}" matches "AB12"
        // whichever form each API returns.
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

        // Only IPv4 unicast addresses count; an adapter with just IPv6 reports false.
        return adapter.GetIPProperties().UnicastAddresses
            .Any(address => address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
    }

    /// <summary>
    /// Reuses the manager from Start when there is one. Otherwise it builds one from the currently
    /// best profile and caches it.
    /// </summary>
    private NetworkOperatorTetheringManager? EnsureManager()
    {
        if (_manager is not null)
        {
            return _manager;
        }

        var profile = FindTetheringProfile();
        if (profile is null)
        {
            return null;
        }

        _manager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile);
        return _manager;
    }

    // Appends a timestamped line to vpn-nat.log. Intentionally swallows every failure -- a
    // write failure here must never itself crash the hotspot path.
    private static void RecordNatDiagnostic(string message)
    {
        try
        {
            // Opens, appends to and closes the file on every call.
            File.AppendAllText(
                Path.Combine(AppPaths.DataDirectory, "vpn-nat.log"),
                $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Turns a failed status into user-facing text; unmapped statuses fall through to a message
    /// naming the status value.
    /// </summary>
    private static string DescribeTetheringFailure(TetheringOperationStatus status)
    {
        return status switch
        {
            TetheringOperationStatus.WiFiDeviceOff => "The Wi-Fi adapter is turned off. Switch Wi-Fi on and try again.",
            TetheringOperationStatus.MobileBroadbandDeviceOff => "The mobile broadband device is off.",
            TetheringOperationStatus.NetworkLimitedConnectivity => "Windows reports the shared connection has no internet, so it will not start the hotspot.",
            TetheringOperationStatus.OperationInProgress => "Another hotspot operation is still running. Wait a moment and try again.",
            TetheringOperationStatus.EntitlementCheckTimeout or TetheringOperationStatus.EntitlementCheckFailure
                => "Windows could not verify that this connection is allowed to be shared.",
            TetheringOperationStatus.Unknown
                => "Windows could not start the hotspot and did not say why. " +
                   "Another sharing tool (Connectify, for example) may be holding the Wi-Fi adapter -- close it and try again.",
            _ => $"Windows refused to start the hotspot ({status})."
        };
    }

    private NetworkOperatorTetheringOperationResult ConfigureAndStart(NetworkOperatorTetheringAccessPointConfiguration config)
    {
        // Configuration must complete before StartTetheringAsync is called. Running under Task.Run
        // and blocking with GetResult keeps the caller synchronous and rethrows exceptions without
        // wrapping them in AggregateException.
        return Task.Run(async () =>
        {
            await _manager!.ConfigureAccessPointAsync(config);
            return await _manager.StartTetheringAsync();
        }).GetAwaiter().GetResult();
    }

    // Best-effort: every failure path falls through to the automatic band and just logs why.
    private static bool TryRequestBand(
        NetworkOperatorTetheringAccessPointConfiguration config,
        HotspotBand choice,
        string label)
    {
        try
        {
            // Builds below 10.0.19041 are treated as lacking band selection, and the Band property
            // is never touched on them.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            {
                RecordNatDiagnostic("hotspot band: OS predates band selection; leaving automatic");
                return false;
            }

            var band = choice == HotspotBand.TwoPointFourGigahertz
                ? TetheringWiFiBand.TwoPointFourGigahertz
                : TetheringWiFiBand.FiveGigahertz;
            if (!config.IsBandSupported(band))
            {
                RecordNatDiagnostic("hotspot band: adapter does not offer " + label + "; leaving automatic");
                return false;
            }

            // The band is set only after IsBandSupported confirms it, so config is left unchanged
            // on every false return.
            config.Band = band;
            RecordNatDiagnostic("hotspot band: requesting " + label);
            return true;
        }
        catch (Exception ex)
        {
            RecordNatDiagnostic("hotspot band selection failed (" + ex.Message + "); leaving automatic");
            return false;
        }
    }

    /// <summary>
    /// No setup beyond the field initialisers; the manager is created later, by Start or
    /// EnsureManager.
    /// </summary>
    public TetheringManagerAdapter() { }
}
