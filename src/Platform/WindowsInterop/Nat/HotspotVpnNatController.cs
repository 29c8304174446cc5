using System.Net;
using System.Net.NetworkInformation;
using Platform.WindowsInterop.ExternalVpn;

namespace Platform.WindowsInterop.Nat;

/// <summary>
/// Keeps the hotspot-to-tunnel NAT alive while a connection is up: restarts it when the tunnel
/// interface changes (a reconnect re-creates it with a new index), blocks client traffic on demand,
/// and logs one line of stats periodically.
/// </summary>
public sealed class HotspotVpnNatController : IDisposable
{
    /// <summary>
    /// Paces the supervisor. With StatsEveryNTicks at 5, a stats line is logged about every 15 s.
    /// </summary>
    static readonly TimeSpan SupervisorInterval = TimeSpan.FromSeconds(3);

    const string HotspotPrefix = "192.168.137.";
    const int HotspotPrefixLength = 24;

    readonly Action<string> log;
    HotspotVpnNat? nat;
    readonly object gate = new();
    Timer? supervisor;
    int tick;
    /// <summary>
    /// Counted on ticks that run with a desired upstream, so 5 ticks of 3 s each give one stats
    /// line every 15 s.
    /// </summary>
    const int StatsEveryNTicks = 5;

    // A dead gateway worker must not be reloaded as fast as the supervisor can tick. Consecutive
    // deaths space the reloads out instead; a quiet stretch clears the streak.
    int workerFailureStreak;
    DateTimeOffset lastWorkerFailure;
    DateTimeOffset restartNotBefore;
    /// <summary>
    /// A failure more than this long after the previous one resets the streak to 0, so the next
    /// reload is immediate.
    /// </summary>
    static readonly TimeSpan WorkerFailureWindow = TimeSpan.FromMinutes(2);

    /// <summary>The upstream the supervisor is asked to keep sharing with (host-maintained).</summary>
    public string? DesiredUpstream { get { lock (gate) return desiredUpstream; } }
    string? desiredUpstream;
    bool desiredBlocked;

    string? activeUpstream;
    uint activeTunnelIndex;
    string? activeTunnelAddress;
    uint activeHotspotIndex;
    string? activePhysicalAddress;

    string? ipv6DisabledAdapter;
    bool hotspotPingAllowed;
    const string HotspotPingRule = "TetherNode hotspot ping";

    // The tunnel of another application. Switching its interface to forwarding is Windows
    // per-interface configuration, so the previous setting is remembered and put back when
    // sharing stops or the tunnel changes.
    string? unownedTunnel;
    /// <summary>
    /// Keyed by interface index. A reconnect that re-creates the tunnel with a new index adds its
    /// own entry.
    /// </summary>
    readonly Dictionary<uint, bool> unownedForwardingBefore = new();

    public HotspotVpnNatController(Action<string>? log = null) => this.log = log ?? (_ => { });

    Shared.Contracts.Interop.SharingSettings? sharing;
    bool reportedMissingSharing;

    /// <summary>
    /// The only place the NAT learns what it may share: the settings for the active plan. Null --
    /// no session, or settings that failed their check -- stops the NAT; there are no defaults to
    /// fall back to.
    /// </summary>
    public void UseSharingSettings(Shared.Contracts.Interop.SharingSettings? settings)
    {
        lock (gate)
        {
            // Refused settings are turned into null here, so they stop the NAT exactly as missing
            // settings do.
            var problem = settings?.DescribeProblem();
            if (problem is not null)
            {
                log($"sharing settings refused: {problem}");
                settings = null;
            }
            if (Equals(sharing, settings)) return;

            sharing = settings;
            // Lets the "no sharing settings" line be logged again once after every change.
            reportedMissingSharing = false;

            if (settings is null && nat is not null)
            {
                log("no plan to share with; stopping the NAT");
                StopNat();
            }
        }
    }

    /// <summary>
    /// Starts sharing through the given upstream if not already doing so. Returns true when the NAT
    /// is running afterwards. Safe to call repeatedly; called again when the tunnel reconnects.
    /// The first Ensure starts the supervising loop that keeps it healthy afterwards.
    /// </summary>
    public bool Ensure(string upstreamAdapterName)
    {
        // A blank name changes nothing: the desired upstream stays as it was and no supervisor is
        // started.
        if (string.IsNullOrWhiteSpace(upstreamAdapterName)) return IsRunning;
        lock (gate)
        {
            // Recorded before the attempt, so the supervisor keeps retrying even when this start
            // fails.
            desiredUpstream = upstreamAdapterName;
            StartSupervisor();
            return EnsureCore(upstreamAdapterName);
        }
    }

    bool EnsureCore(string upstreamAdapterName)
    {
        var hotspot = FindByPrefix(HotspotPrefix);
        if (hotspot == null)
        {
            log("hotspot adapter (192.168.137.x) not present yet");
            return false;
        }

        var upstream = FindByName(upstreamAdapterName);
        if (upstream == null)
        {
            log($"upstream '{upstreamAdapterName}' has no IPv4 address yet");
            return false;
        }

        var physical = FindPhysicalUplink(upstreamAdapterName);
        if (physical == null)
        {
            log("no physical uplink with a default gateway");
            return false;
        }

        var physicalAddress = physical.Value.address.ToString();

        // Any change in tunnel index, hotspot index, tunnel address or physical address misses
        // this shortcut and restarts the NAT.
        if (nat != null
            && string.Equals(activeUpstream, upstreamAdapterName, StringComparison.OrdinalIgnoreCase)
            && activeTunnelIndex == upstream.Value.index
            && activeHotspotIndex == hotspot.Value.index
            && string.Equals(activeTunnelAddress, upstream.Value.address.ToString(), StringComparison.Ordinal)
            && string.Equals(activePhysicalAddress, physicalAddress, StringComparison.Ordinal))
        {
            // Same NAT on the same path: only make sure every interface in it still forwards.
            ApplyForwardingPreconditions(hotspot.Value.index, upstream.Value.index, physical.Value.index, upstreamAdapterName);
            return true;
        }

        // A crashed worker is reloaded at once, but a worker that dies again and again would otherwise be
        // stolen from the clients tick after tick; the back-off only trims that churn.
        if (nat == null && DateTimeOffset.UtcNow < restartNotBefore)
            return false;

        if (nat != null)
            log($"upstream changed (tunnel if {activeTunnelIndex}->{upstream.Value.index}, " +
                $"tunnel addr {activeTunnelAddress}->{upstream.Value.address}, " +
                $"physical {activePhysicalAddress}->{physicalAddress}); restarting NAT");

        // Opens the leak guard, if armed, before the old NAT goes down. Clients are held back from
        // here until a new NAT is assigned.
        StopNat();

        ApplyForwardingPreconditions(hotspot.Value.index, upstream.Value.index, physical.Value.index, upstreamAdapterName);

        // IPv6 is not shared (the tunnel is IPv4-only). Clients left with IPv6 enabled prefer
        // AAAA answers when their DNS offers them and then black-hole, which looks like "DNS
        // works but the internet is dead" even though IPv4 is fine. Disable it on the hotspot
        // adapter while sharing is live; it is restored when sharing stops.
        DisableHotspotIpv6(hotspot.Value.name);

        // Pinging the hotspot gateway is the standard IPv4 reachability test and must answer;
        // other inbound traffic to the host stays blocked.
        AllowHotspotPing(hotspot.Value.address);

        var settings = sharing;

        // Forwarding, IPv6 and the ping rule have already been applied at this point. With the
        // guard armed, clients stay held back.
        if (settings is null)
        {
            if (!reportedMissingSharing)
                log("NAT not started: no sharing settings from the licensing server (no active plan)");

            reportedMissingSharing = true;

            return false;
        }

        HotspotVpnNat? fresh = null;
        try
        {
            fresh = new HotspotVpnNat(
                hotspot.Value.address, HotspotPrefixLength,
                upstream.Value.address, upstream.Value.index, physical.Value.address, hotspot.Value.index, settings, log,
                upstreamAdapterName);
            fresh.Start();

            // The desired block and cut-off state is applied before the NAT is published, so a
            // restart never carries clients without it.
            if (desiredBlocked)
                fresh.SetBlocked(true);

            if (desiredCutOff.Count > 0)
                fresh.SetCutOffClients(desiredCutOff);

            nat = fresh;
            // Closed only after the new NAT has started, so armed clients are never carried by
            // neither.
            CloseGuard("the VPN NAT is carrying clients; its own blocker takes over");
            activeUpstream = upstreamAdapterName;
            activeTunnelIndex = upstream.Value.index;
            activeTunnelAddress = upstream.Value.address.ToString();
            activeHotspotIndex = hotspot.Value.index;
            activePhysicalAddress = physicalAddress;
            log($"NAT active: tunnel '{upstreamAdapterName}' if={upstream.Value.index} {upstream.Value.address}, " +
                $"hotspot if={hotspot.Value.index}, physical {physicalAddress}, " +
                $"blocked={desiredBlocked}");
            return true;
        }
        catch (Exception ex)
        {
            // nat stays null, so the next supervisor tick tries again. The half-built NAT is
            // disposed, so a failed attempt leaves none of its handles or workers behind.
            fresh?.Dispose();
            log($"NAT failed to start: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// How long to hold off before reloading the worker once it has died: a worker dying every
    /// time it starts would otherwise be reloaded with every 3 s supervisor tick. Exponential up
    /// to a minute.
    /// </summary>
    internal static TimeSpan WorkerRestartDelay(int consecutiveFailures) =>
        consecutiveFailures <= 0
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(Math.Min(60, 3 * Math.Pow(2, Math.Min(consecutiveFailures, 10))));

    void StartSupervisor()
    {
        if (supervisor != null) return;

        supervisor = new Timer(_ =>
        {
            try
            {
                lock (gate)
                {
                    // A tick already queued can still run after Stop disposes the timer. The null
                    // upstream makes it do nothing.
                    if (desiredUpstream == null) return;
                    tick++;

                    if (nat == null)
                    {
                        EnsureCore(desiredUpstream);
                        return;
                    }

                    var workerFailure = nat.WorkerFailure;

                    if (workerFailure != null)
                    {
                        var now = DateTimeOffset.UtcNow;
                        // On the first failure ever, lastWorkerFailure is the default value, so
                        // the gap exceeds the window and the streak starts at 0.
                        workerFailureStreak = now - lastWorkerFailure < WorkerFailureWindow ? workerFailureStreak + 1 : 0;
                        lastWorkerFailure = now;
                        var delay = WorkerRestartDelay(workerFailureStreak);
                        restartNotBefore = now + delay;

                        // The streak counts earlier failures, so the log adds one to give the run
                        // length.
                        log(delay == TimeSpan.Zero
                            ? $"packet worker '{workerFailure}' stopped; restarting NAT"
                            : $"packet worker '{workerFailure}' stopped again ({workerFailureStreak + 1} times running); " +
                              $"restarting NAT in {delay.TotalSeconds:0} s -- clients stay fail-closed meanwhile");

                        // StopNat opens the guard if armed, so clients stay fail-closed through
                        // the delay.
                        StopNat();

                        EnsureCore(desiredUpstream);

                        return;
                    }

                    nat.Maintain();

                    if (tick % StatsEveryNTicks == 0)
                        log("stats " + nat.Stats + (nat.IsBlocked ? " [BLOCKED]" : string.Empty));

                    // Picks up tunnel reconnects: a new index or address fails the same-path check
                    // and restarts the NAT.
                    EnsureCore(desiredUpstream);
                }
            }
            catch (Exception ex)
            {
                log($"supervisor tick failed: {ex.Message}");
            }
        }, null, SupervisorInterval, SupervisorInterval);
    }

    public bool IsRunning { get { lock (gate) return nat != null; } }
    public string? Stats { get { lock (gate) return nat?.Stats; } }
    public IReadOnlyList<Shared.Contracts.Interop.ClientTrafficSample> GetClientTraffic() { lock (gate) return nat?.GetClientTraffic() ?? []; }
    public void Block() { lock (gate) { desiredBlocked = true; nat?.SetBlocked(true); } }
    public void Unblock() { lock (gate) { desiredBlocked = false; nat?.SetBlocked(false); } }

    IReadOnlySet<uint> desiredCutOff = new HashSet<uint>();

    /// <summary>
    /// Stops carrying new connections from the given client addresses while keeping their active
    /// ones alive. The quiet half of "cut this client off": the host turns it into a firewall
    /// block for the same client once its connections wind down.
    /// </summary>
    public void SetCutOffClients(IReadOnlyCollection<IPAddress> addresses)
    {
        // Only IPv4 addresses are kept; others are dropped without a message. Duplicates collapse
        // in the set.
        var ipv4 = addresses.Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(Ipv4Packet.FromIpAddress).ToHashSet();

        lock (gate)
        {
            // Kept so that a NAT started later applies the same cut-off.
            desiredCutOff = ipv4;
            nat?.SetCutOffClients(ipv4);
        }
    }

    public void Maintain() { lock (gate) nat?.Maintain(); }

    public void Stop()
    {
        lock (gate)
        {
            desiredUpstream = null;
            desiredBlocked = false;
            workerFailureStreak = 0;
            lastWorkerFailure = default;
            restartNotBefore = default;
            desiredCutOff = new HashSet<uint>();
            // Cleared before StopNat so it does not reopen the guard; the CloseGuard below then
            // removes any guard still open.
            guardArmed = false;
            supervisor?.Dispose();
            supervisor = null;
            StopNat();
            CloseGuard("hotspot stopped");
            RestoreHotspotIpv6();
            RemoveHotspotPing();
            RestoreUnownedForwarding();
        }
    }

    void StopNat()
    {
        if (nat == null) return;

        // Opened before the NAT is disposed, so there is no moment when neither holds the clients.
        if (guardArmed)
            OpenGuard();

        log($"NAT stopping (final {nat.Stats})");

        try { nat.Dispose(); }
        catch (Exception ex) { log("NAT shutdown error: " + ex.Message); }

        // Cleared so the next EnsureCore cannot take the same-path shortcut.
        nat = null;
        activeUpstream = null;
        activeTunnelIndex = 0;
        activeTunnelAddress = null;
        activeHotspotIndex = 0;
        activePhysicalAddress = null;
    }

    public void Dispose() => Stop();

    // ---- adapter helpers ------------------------------------------------

    /// <summary>
    /// Names the tunnel that belongs to another application. Its forwarding setting is remembered
    /// before the NAT first changes it and put back when the name changes or sharing stops.
    /// </summary>
    public void SetUnownedTunnel(string? adapterName)
    {
        lock (gate)
        {
            if (string.Equals(unownedTunnel, adapterName, StringComparison.OrdinalIgnoreCase))
                return;

            // Restores the previous tunnel's setting while unownedTunnel still holds its name,
            // which the restore log uses.
            RestoreUnownedForwarding();
            unownedTunnel = string.IsNullOrWhiteSpace(adapterName) ? null : adapterName;
        }
    }

    bool guardArmed;
    WinDivert.DivertHandle? guardHandle;
    WinDivert.DivertHandle? guardDnsHandle;

    /// <summary>
    /// Arms the leak guard: while armed, hotspot clients are held back whenever the NAT is not
    /// carrying them, including while it restarts. Idempotent.
    /// </summary>
    public void ArmLeakGuard()
    {
        lock (gate)
        {
            guardArmed = true;
            // With a NAT running, the guard stays closed. StopNat opens it when that NAT goes
            // down.
            if (nat == null)
                OpenGuard();
        }
    }

    /// <summary>Releases the leak guard; called when the host is stopped for good.</summary>
    public void DisarmLeakGuard()
    {
        lock (gate)
        {
            guardArmed = false;
            CloseGuard("disarmed");
        }
    }

    public bool IsLeakGuardActive { get { lock (gate) return guardHandle != null; } }

    // Drops forwarded IPv6 and forwarded traffic from the hotspot prefix at a high priority, so
    // nothing leaks while the NAT is down or being restarted. CloseGuard removes it when the NAT
    // is back and carrying.
    void OpenGuard()
    {
        // Already open: nothing to do. The DNS handle is then left as it is as well.
        if (guardHandle != null) return;

        // The host's own non-hotspot addresses are added as sources too; the hotspot gateway's
        // address is already covered by the prefix.
        var guardAddresses = new List<string>();

        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up) continue;

                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                        || IPAddress.IsLoopback(address)) continue;

                    var text = address.ToString();
                    // Addresses are taken once, when the guard opens. Hotspot addresses are
                    // skipped because the prefix range already covers them.
                    if (!text.StartsWith(HotspotPrefix, StringComparison.Ordinal) && !guardAddresses.Contains(text))
                        guardAddresses.Add(text);
                }
            }
        }
        catch (Exception) { }

        var hostsFilter = string.Concat(guardAddresses.Select(address => $" or ip.SrcAddr == {address}"));

        var filter = $"ipv6 or (ip and ((ip.SrcAddr >= {HotspotPrefix}0 and ip.SrcAddr <= {HotspotPrefix}255){hostsFilter}))";

        try
        {
            guardHandle = WinDivert.Open(filter, ForwardLayer, GuardPriority, DropFlag);
            log("leak guard ON: hotspot clients have no internet until the VPN NAT is carrying them");
        }
        catch (Exception ex)
        {
            log($"leak guard could NOT be installed ({ex.Message}); the app reports the path as not ready and blocks sharing through Windows instead");
        }

        // Tried even when the forward handle failed to open, so DNS can be held back on its own.
        if (guardDnsHandle != null) return;

        // Also drops DNS that hotspot clients send to the gateway itself, on the network layer, so
        // no name resolves through the host while sharing is off.
        try
        {
            // Traffic addressed to the host never reaches the forward layer, so DNS to the gateway
            // is matched inbound on the network layer.
            guardDnsHandle = WinDivert.Open(
                $"inbound and ip and ip.SrcAddr >= {HotspotPrefix}0 and ip.SrcAddr <= {HotspotPrefix}255 " +
                $"and (udp.DstPort == 53 or tcp.DstPort == 53)",
                NetworkLayer, GuardPriority, DropFlag);
        }
        catch (Exception ex)
        {
            log($"leak guard could not hold back DNS sent to the gateway ({ex.Message})");
        }
    }

    void CloseGuard(string why)
    {
        // Closed before the guardHandle check, so a DNS handle left without its forward handle is
        // still removed.
        if (guardDnsHandle != null)
        {
            try { guardDnsHandle.Dispose(); }
            catch (Exception ex) { log($"leak guard DNS close error: {ex.Message}"); }
            guardDnsHandle = null;
        }

        if (guardHandle == null) return;
        try { guardHandle.Dispose(); }
        catch (Exception ex) { log("leak guard close error: " + ex.Message); }
        guardHandle = null;
        log($"leak guard off ({why})");
    }

    void ApplyForwardingPreconditions(uint hotspotIndex, uint tunnelIndex, uint physicalIndex, string tunnelName)
    {
        // Read only the first time for an index. Otherwise a later call would record the
        // forwarding this code switched on.
        if (string.Equals(unownedTunnel, tunnelName, StringComparison.OrdinalIgnoreCase)
            && !unownedForwardingBefore.ContainsKey(tunnelIndex))
        {
            // An unreadable setting is not recorded, so it is never restored.
            var before = IsForwardingEnabled(tunnelIndex);
            if (before != null) unownedForwardingBefore[tunnelIndex] = before.Value;
        }

        // Windows forwards per interface: an adapter with IPv4 forwarding off drops transit here
        // even while the other adapters in the path have it on. Put every interface in the chain
        // into forwarding mode; an unowned tunnel's previous setting is remembered above.
        foreach (var index in new[] { hotspotIndex, physicalIndex, tunnelIndex })
        {
            // An unreadable adapter is treated as needing the fix: the call is idempotent.
            if (IsForwardingEnabled(index) != true)
                RunNetsh($"interface ipv4 set interface {index} forwarding=enabled");
        }
    }

    void RestoreUnownedForwarding()
    {
        foreach (var (index, before) in unownedForwardingBefore)
        {
            // Interfaces that already forwarded before are left as they are.
            if (before) continue;
            RunNetsh($"interface ipv4 set interface {index} forwarding=disabled");
            log($"forwarding restored to disabled on '{unownedTunnel}' (if {index}); that VPN is another app's");
        }
        unownedForwardingBefore.Clear();
    }

    /// <summary>
    /// Whether IPv4 forwarding is on for the interface, without a netsh round trip; null when it
    /// cannot be read.
    /// </summary>
    static bool? IsForwardingEnabled(uint interfaceIndex) =>
        InterfaceNative.IsIpv4ForwardingEnabled(interfaceIndex);

    /// <summary>
    /// These follow WinDivert's numbering for priority, layer and flags.
    /// </summary>
    const short GuardPriority = 500;
    const int NetworkLayer = WinDivertAddress.LayerNetwork;
    const int ForwardLayer = WinDivertAddress.LayerNetworkForward;
    const ulong DropFlag = WinDivertAddress.FlagDrop;

    void DisableHotspotIpv6(string adapterName)
    {
        // Only one adapter is tracked. The name recorded here is the one restored, even if the
        // hotspot adapter changes later.
        if (ipv6DisabledAdapter != null) return;

        // Single quotes are doubled for a PowerShell literal, so Wi-Fi 'A' becomes 'Wi-Fi ''A'''.
        // The command travels as UTF-16 Base64, so no command-line quoting applies.
        if (RunPowerShell($"Disable-NetAdapterBinding -Name '{EscapeSingleQuotes(adapterName)}' -ComponentID ms_tcpip6 -Confirm:$false -ErrorAction Stop"))
        {
            ipv6DisabledAdapter = adapterName;
            log($"IPv6 disabled on hotspot adapter '{adapterName}' (tunnel is IPv4-only; clients would otherwise prefer AAAA and black-hole)");
        }
        else
        {
            log($"could not disable IPv6 on '{adapterName}'; clients may prefer IPv6 and see partial connectivity");
        }
    }

    void RestoreHotspotIpv6()
    {
        if (ipv6DisabledAdapter == null) return;
        var adapterName = ipv6DisabledAdapter;
        // Cleared before the attempt, so a failed restore is not retried.
        ipv6DisabledAdapter = null;

        if (RunPowerShell($"Enable-NetAdapterBinding -Name '{EscapeSingleQuotes(adapterName)}' -ComponentID ms_tcpip6 -Confirm:$false -ErrorAction Stop"))
            log($"IPv6 restored on '{adapterName}'");
        else
            log($"could not restore IPv6 on '{adapterName}'");
    }

    void AllowHotspotPing(IPAddress hotspotAddress)
    {
        if (hotspotPingAllowed) return;

        // Idempotent: drop any left behind by a previous run that did not clean up.
        Run("netsh", $"advfirewall firewall delete rule name=\"{HotspotPingRule}\"");

        var octets = hotspotAddress.GetAddressBytes();
        var hotspotSubnet = $"{octets[0]}.{octets[1]}.{octets[2]}.0/{HotspotPrefixLength}";

        // ICMPv4 type 8 is an echo request, so only pings to the gateway address are let in.
        if (Run("netsh", $"advfirewall firewall add rule name=\"{HotspotPingRule}\" dir=in action=allow " +
                         $"protocol=icmpv4:8,any localip={hotspotAddress} remoteip={hotspotSubnet} profile=any"))
        {
            hotspotPingAllowed = true;
            log($"hotspot devices can ping the gateway {hotspotAddress}");
        }
        else
        {
            log("could not allow hotspot devices to ping the gateway (firewall rule refused)");
        }
    }

    void RemoveHotspotPing()
    {
        if (!hotspotPingAllowed) return;
        // Cleared first, so a failed delete is not retried here. The next AllowHotspotPing deletes
        // any leftover.
        hotspotPingAllowed = false;

        if (!Run("netsh", $"advfirewall firewall delete rule name=\"{HotspotPingRule}\""))
            log("could not remove the hotspot ping firewall rule");
    }

    static string EscapeSingleQuotes(string value) => value.Replace("'", "''", StringComparison.Ordinal);

    static void RunNetsh(string arguments) => Run("netsh", arguments);

    static bool RunPowerShell(string command) => Run(
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
        $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command))}");

    static bool Run(string fileName, string arguments)
    {
        try
        {
            var start = new System.Diagnostics.ProcessStartInfo(fileName, arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };

            using var process = System.Diagnostics.Process.Start(start);
            if (process == null) return false;
            // Still running after 10 s counts as a failure, and the process is not killed.
            return process.WaitForExit(10000) && process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The first match in enumeration order wins. Only adapters that are up and have an IPv4 index
    /// qualify.
    /// </summary>
    static (string name, IPAddress address, uint index)? FindByPrefix(string prefix) =>
        Find((_, ip) => ip.ToString().StartsWith(prefix, StringComparison.Ordinal));

    static (string name, IPAddress address, uint index)? FindByName(string name) =>
        Find((adapter, _) => adapter.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any up adapter with an IPv4 gateway, other than the tunnel and the hotspot, counts. The
    /// first one found is used.
    /// </summary>
    static (string name, IPAddress address, uint index)? FindPhysicalUplink(string upstreamName) =>
        Find((adapter, ip) =>
            !ip.ToString().StartsWith(HotspotPrefix, StringComparison.Ordinal)
            && !adapter.Name.Equals(upstreamName, StringComparison.OrdinalIgnoreCase)
            && adapter.GetIPProperties().GatewayAddresses
                .Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork));

    static (string name, IPAddress address, uint index)? Find(Func<NetworkInterface, IPAddress, bool> predicate)
    {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up) continue;

            foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                if (!predicate(adapter, unicast.Address)) continue;

                var index = adapter.GetIPProperties().GetIPv4Properties()?.Index;
                // An address whose adapter has no IPv4 index is skipped, and the search continues.
                if (index != null) return (adapter.Name, unicast.Address, (uint)index.Value);
            }
        }
        return null;
    }
}
