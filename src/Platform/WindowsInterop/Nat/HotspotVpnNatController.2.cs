using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

using Shared.Contracts.Interop;

namespace Platform.WindowsInterop.Nat;

/// <summary>
/// Drives <see cref="HotspotVpnNat"/> from everything volatile underneath it: the hotspot adapter only exists while
/// sharing is on, the tunnel is (re)created or its address changes on every VPN start, and the physical uplink's index
/// waits for DHCP. A supervisor task re-resolves all of that on a timer, tears the NAT down and rebuilds it when any of
/// it moved, keeps the leak blocker armed for the whole time sharing is wanted, and reinstalls routing if something
/// (a VPN client reconnect, a carrier flap, Windows settling its routes) removed it.
///
/// Every entry point (the MainWindow calls these as events and the timer) runs under one lock, so a re-apply in the
/// middle of an rebuild cannot race it, and everything is serialized under that one lock. Disposed idempotently.
///
/// Requires admin: WinDivert and the routing table both need it, and so does disabling+enabling the adapter stack's
/// native IPv4 forwarding flags.
/// </summary>
public sealed class HotspotVpnNatController : IDisposable
{
    private const string HotspotPrefix = "192.168.137.";
    private const int HotspotPrefixLength = 24;
    private const int StatsEveryNTicks = 5;
    private static readonly TimeSpan SupervisorInterval = TimeSpan.FromSeconds(3);

    /// <summary>A worker death within this window of the previous one counts as another one in a row; a death later than this starts the count again.</summary>
    private static readonly TimeSpan WorkerFailureWindow = TimeSpan.FromMinutes(2);

    private readonly Action<string> log;
    private readonly object gate = new();

    private HotspotVpnNat? nat;
    private Timer? supervisor;
    private int tick;
    private int workerFailureStreak;
    private DateTimeOffset lastWorkerFailure;
    private DateTimeOffset restartNotBefore;

    // END USER REQUEST: the control layer can say only what it wants; the supervisor decides what is possible.
    private string? desiredUpstream;
    private bool desiredBlocked;
    private IReadOnlySet<uint> desiredCutOff = new HashSet<uint>();

    // Applied state, to know when a re-apply is a no-op and to disable IPv6 exactly once.
    private string? activeUpstream;
    private uint activeTunnelIndex;
    private string? activeTunnelAddress;
    private uint activeHotspotIndex;
    private string? activePhysicalAddress;
    private string? ipv6DisabledAdapter;

    // The END USER's app uses another VPN instead: forwarding must be on on that tunnel for the two to chain, and
    // connecting the two is never asked of this app. Before the first change, each of that tunnel's native IPv4
    // forwarding flags, so stopping the share puts them back the way the other VPN had them, not by assumption.
    private string? unownedTunnel;
    private readonly Dictionary<uint, bool> unownedForwardingBefore = [];

    // The licensing server's answer for this account, pushed in by the control layer. Null means it has not answered
    // (or answered with no active plan): there is nothing to share, and nothing is built until there is.
    private SharingSettings? sharing;
    private bool reportedMissingSharing;

    // LEAK GUARD: hotspot clients must never reach anything but this host while the host has a working path out.
    // It covers the window in which clients already have a 192.168.137.x lease but the NAT is not carrying them yet
    // (the tunnel is not up or the hotspot adapter flapped). The rule allows anything that is not from the hotspot
    // subnet (the host's own traffic) and drops everything FROM it. IPv6 is dropped because the path has no IPv6 leg
    // and clients prefer AAAA.
    private const short GuardPriority = 500;

    /// <summary>The guard is meant to exist while sharing is on; the control layer sets this from the user's preference.</summary>
    private bool guardArmed;
    private WinDivert.DivertHandle? guardHandle;

    public HotspotVpnNatController(Action<string>? log = null)
    {
        this.log = log ?? (_ => { });
    }

    /// <summary>
    /// Latches the plan the hotspot will be shared through, or clears it (<c>null</c>). A NAT built without it has
    /// nothing to enforce with, so the controller refuses to build one until this is set; and one built with a plan
    /// that has since gone away is torn down rather than left on a scope it no longer has.
    /// </summary>
    public void UseSharingSettings(SharingSettings? settings)
    {
        lock (gate)
        {
            // A settings document that reports a problem is replaced by null before the equality
            // check. A bad document therefore also tears down a running NAT, exactly as no plan
            // does.
            if (settings?.DescribeProblem() is { } problem)
            {
                // The licensing server is not to be trusted without question: a settings document that cannot mean
                // anything is refused and treated exactly like no plan at all.
                log($"sharing settings refused: {problem}");
                settings = null;
            }

            // Equal settings return early, so a repeated push neither resets the once-only log
            // flag nor touches the NAT.
            if (Equals(sharing, settings))
            {
                return;
            }

            sharing = settings;
            reportedMissingSharing = false;

            // Losing the plan stops only the NAT. The supervisor and desired upstream remain, so
            // the NAT returns once a plan is pushed again.
            if (settings is null && nat is not null)
            {
                log("no plan to share with; stopping the NAT");
                StopNat();
            }
        }
    }

    public bool IsRunning
    {
        get { lock (gate) { return nat is not null; } }
    }

    /// <summary>
    /// Tells the controller a tunnel it does not own: it is used like any other upstream, but its forwarding flags are
    /// noted before they are changed and put back when sharing stops. Called with null when this app is back in charge
    /// of a tunnel, and names the NEW tunnel the next time one exists.
    /// </summary>
    public void SetUnownedTunnel(string? adapterName)
    {
        lock (gate)
        {
            if (string.Equals(unownedTunnel, adapterName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The old one is handed back exactly as it was found, before the new one is noted (so the two flags of each
            // are always read before they are written): its forwarding was enabled here for the chain, and no longer
            // being chained means no longer there either, whichever tunnel the next one is.
            RestoreUnownedForwarding();

            unownedTunnel = string.IsNullOrWhiteSpace(adapterName) ? null : adapterName;
        }
    }

    /// <summary>
    /// Turns the leak guard on (the app's on-by-default preference): from now on hotspot clients have no internet
    /// until this host has a working path, whether or not a NAT is running at that moment. Idempotent.
    /// </summary>
    public void ArmLeakGuard()
    {
        lock (gate)
        {
            guardArmed = true;
            // While a NAT runs, its own blocker covers the hotspot, so only the armed flag is set;
            // StopNat opens the guard later when it is needed.
            if (nat is null)
            {
                OpenGuard();
            }
        }
    }

    /// <summary>The user's preference switched off: remove the guard now and leave it off until armed again.</summary>
    public void DisarmLeakGuard()
    {
        lock (gate)
        {
            guardArmed = false;
            // Disarming closes the guard immediately. StopNat then checks guardArmed and no longer
            // reopens it.
            CloseGuard("disarmed");
        }
    }

    /// <summary>Whether the guard is currently blocking (armed and no live share-path blocker to take over).</summary>
    public bool IsLeakGuardActive
    {
        get { lock (gate) { return guardHandle is not null; } }
    }

    private void OpenGuard()
    {
        // The guard is opened at most once; repeated arming or NAT stops do not stack handles.
        if (guardHandle is not null)
        {
            return;
        }

        // HOST ADDRESSES ARE EXEMPTED, NOT GUESSED AT: the guard drops every address in the hotspot subnet, but the
        // host's own addresses outside it are named explicitly so its own traffic keeps leaving through its uplink.
        List<string> hostAddresses = [];
        try
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    IPAddress address = unicast.Address;
                    if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
                    {
                        continue;
                    }

                    string text = address.ToString();
                    // Addresses are deduplicated and any in the hotspot prefix are left out, so
                    // the exemption list only names the host's other IPv4 addresses.
                    if (!text.StartsWith(HotspotPrefix, StringComparison.Ordinal) && !hostAddresses.Contains(text))
                    {
                        hostAddresses.Add(text);
                    }
                }
            }
        }
        catch (Exception)
        {
            // Cannot enumerate: the guard goes up without any host exemptions.
        }

        string exempt = string.Concat(hostAddresses.Select(address => " or ip.SrcAddr == " + address));
        string filter = $"ipv6 or (ip and ((ip.SrcAddr >= {HotspotPrefix}0 and ip.SrcAddr <= {HotspotPrefix}255){exempt}))";
        try
        {
            guardHandle = WinDivert.Open(filter, 1, GuardPriority, 2ul);
            log("leak guard ON: hotspot clients have no internet until the VPN NAT is carrying them");
        }
        catch (Exception ex)
        {
            // On failure guardHandle stays null, so IsLeakGuardActive reports false, and the next
            // StopNat or ArmLeakGuard tries again.
            log($"leak guard could NOT be installed ({ex.Message}); the app reports the path as not ready and blocks sharing through Windows instead");
        }
    }

    private void CloseGuard(string why)
    {
        if (guardHandle is null)
        {
            return;
        }

        try
        {
            guardHandle.Dispose();
        }
        catch (Exception closeFailure)
        {
            log($"leak guard close error: {closeFailure.Message}");
        }

        // The handle is cleared even if Dispose threw, so a later OpenGuard can install a fresh
        // one.
        guardHandle = null;
        log($"leak guard off ({why})");
    }

    public string? Stats
    {
        get { lock (gate) { return nat?.Stats; } }
    }

    /// <summary>
    /// What the running share is carrying right now, as reported by <see cref="HotspotVpnNat.GetClientTraffic"/>;
    /// empty while no NAT is running.
    /// </summary>
    public IReadOnlyList<ClientTrafficSample> GetClientTraffic()
    {
        lock (gate)
        {
            return nat?.GetClientTraffic() ?? [];
        }
    }

    /// <summary>The request the supervisor is currently honouring.</summary>
    public string? DesiredUpstream
    {
        get { lock (gate) { return desiredUpstream; } }
    }

    /// <summary>
    /// Tries to bring the NAT into agreement with the current topology, sharing through
    /// <paramref name="upstreamAdapterName"/>, and keeps the supervisor trying from then on. Returns whether it is running.
    /// </summary>
    public bool Ensure(string upstreamAdapterName)
    {
        // A blank name changes nothing: neither the desired upstream nor the supervisor is
        // touched.
        if (string.IsNullOrWhiteSpace(upstreamAdapterName))
        {
            return IsRunning;
        }

        lock (gate)
        {
            desiredUpstream = upstreamAdapterName;
            // The supervisor starts at most once and keeps retrying from then on, so a false
            // return here is not final.
            StartSupervisor();
            return EnsureCore(upstreamAdapterName);
        }
    }

    private bool EnsureCore(string upstreamAdapterName)
    {
        (string Name, IPAddress Address, uint Index)? hotspot = FindByPrefix(HotspotPrefix);
        if (hotspot is null)
        {
            log("hotspot adapter (192.168.137.x) not present yet");
            return false;
        }

        (string Name, IPAddress Address, uint Index)? upstream = FindByName(upstreamAdapterName);
        if (upstream is null)
        {
            log($"upstream '{upstreamAdapterName}' has no IPv4 address yet");
            return false;
        }

        (string Name, IPAddress Address, uint Index)? physical = FindPhysicalUplink(upstreamAdapterName);
        if (physical is null)
        {
            log("no physical uplink with a default gateway");
            return false;
        }

        string physicalAddress = physical.Value.Address.ToString();

        // Up-to-date already? The tunnel's index and address, the hotspot's index and the physical address must all
        // still match what the running NAT was built on.
        if (nat is not null
            && string.Equals(activeUpstream, upstreamAdapterName, StringComparison.OrdinalIgnoreCase)
            && activeTunnelIndex == upstream.Value.Index
            && activeHotspotIndex == hotspot.Value.Index
            && string.Equals(activeTunnelAddress, upstream.Value.Address.ToString(), StringComparison.Ordinal)
            && string.Equals(activePhysicalAddress, physicalAddress, StringComparison.Ordinal))
        {
            // Left alone for months, something turns a tunnel's own IPv4 forwarding off (the tunnel stack does this on
            // its own schedule): routing then falls back to per-destination routes, the LAN ones (192.168.137.0/24 on
            // the two local interfaces) win, and the session keeps reporting connected while clients are cut off.
            ApplyForwardingPreconditions(hotspot.Value.Index, upstream.Value.Index, physical.Value.Index, upstreamAdapterName);
            return true;
        }

        // A backed-off restart waits for its moment: nothing was built, so there is nothing to tear down first.
        if (nat is null && DateTimeOffset.UtcNow < restartNotBefore)
        {
            return false;
        }

        // Topology moved: VPN reconnected, adapter recreated, address changed. Tear down and rebuild.
        if (nat is not null)
        {
            log($"upstream changed (tunnel if {activeTunnelIndex}->{upstream.Value.Index}, " +
                $"tunnel addr {activeTunnelAddress}->{upstream.Value.Address}, " +
                $"physical {activePhysicalAddress}->{physicalAddress}); restarting NAT");
        }

        // Forwarding and IPv6 are prepared even when no plan is latched, so the host is ready the
        // moment settings arrive. The NAT itself is not built until then.
        StopNat();
        ApplyForwardingPreconditions(hotspot.Value.Index, upstream.Value.Index, physical.Value.Index, upstreamAdapterName);
        DisableHotspotIpv6(hotspot.Value.Name);

        // No sharing settings, no share. The supervisor keeps asking, so the NAT appears the moment there is a plan,
        // and goes when the plan does.
        SharingSettings? latched = sharing;
        // The plan is read into a local so the constructor gets the same object this check saw.
        if (latched is null)
        {
            // The missing-plan message is logged once, not on every 3 s tick. UseSharingSettings
            // clears the flag whenever the settings change.
            if (!reportedMissingSharing)
            {
                log("NAT not started: no sharing settings from the licensing server (no active plan)");
            }

            reportedMissingSharing = true;
            return false;
        }

        HotspotVpnNat? built = null;
        try
        {
            built = new HotspotVpnNat(
                hotspot.Value.Address,
                HotspotPrefixLength,
                upstream.Value.Address,
                upstream.Value.Index,
                physical.Value.Address,
                hotspot.Value.Index,
                latched,
                log,
                upstreamAdapterName);
            built.Start();

            // Apply whatever the user had already asked for before the NAT existed.
            if (desiredBlocked)
            {
                built.SetBlocked(true);
            }

            if (desiredCutOff.Count > 0)
            {
                built.SetCutOffClients(desiredCutOff);
            }

            nat = built;

            // The NAT now blocks leaks itself; the guard would only add a second blocker.
            CloseGuard("the VPN NAT is carrying clients; its own blocker takes over");

            // Active state is recorded only after a successful Start, so a failed build leaves it
            // cleared by StopNat and the next tick tries again.
            activeUpstream = upstreamAdapterName;
            activeTunnelIndex = upstream.Value.Index;
            activeTunnelAddress = upstream.Value.Address.ToString();
            activeHotspotIndex = hotspot.Value.Index;
            activePhysicalAddress = physicalAddress;

            log($"NAT active: tunnel '{upstreamAdapterName}' if={upstream.Value.Index} {upstream.Value.Address}, " +
                $"hotspot if={hotspot.Value.Index}, physical {physicalAddress}, " +
                $"blocked={desiredBlocked}");
            return true;
        }
        catch (Exception ex)
        {
            // The half-built NAT is disposed, so a failed attempt leaves no handles behind.
            built?.Dispose();
            log("NAT failed to start: " + ex.Message);
            return false;
        }
    }

    private void StartSupervisor()
    {
        if (supervisor is not null)
        {
            return;
        }

        supervisor = new Timer(_ =>
        {
            try
            {
                lock (gate)
                {
                    // Stop sets desiredUpstream to null, so a tick already queued when Stop ran
                    // does nothing.
                    if (desiredUpstream is null)
                    {
                        return;
                    }

                    tick++;

                    // With no NAT there is nothing to maintain or inspect, so the tick only tries
                    // to build one.
                    if (nat is null)
                    {
                        EnsureCore(desiredUpstream);
                        return;
                    }

                    // Worker loops catch their own exceptions, so a dead packet worker does not make the NAT look
                    // unhealthy on its own: inbound traffic stops while the session keeps reporting connected.
                    // Rebuild instead of looking healthy -- EnsureCore's unchanged-topology check deliberately does
                    // not catch this, since the tunnel's index and addresses are unchanged.
                    if (nat.WorkerFailure is { } deadWorker)
                    {
                        // RESTART STORM BACKOFF: the first death restarts at once (a transient flap should cost a gap
                        // of a few seconds), but a worker that dies again moments later would otherwise be torn down
                        // and rebuilt on every 3-second tick. The failure streak forgets itself once a death comes
                        // later than WorkerFailureWindow after the previous one.
                        DateTimeOffset failedAt = DateTimeOffset.UtcNow;
                        // The first death always lands here with a streak of 0, because
                        // lastWorkerFailure starts at default (or is reset by Stop), so the gap is
                        // far longer than the window. A death within two minutes of the previous
                        // one raises the streak by one, and a later death resets it to 0, which
                        // means an immediate restart.
                        workerFailureStreak = failedAt - lastWorkerFailure < WorkerFailureWindow
                            ? workerFailureStreak + 1
                            : 0;
                        lastWorkerFailure = failedAt;
                        TimeSpan wait = WorkerRestartDelay(workerFailureStreak);
                        // EnsureCore reads restartNotBefore only while nat is null. StopNat below
                        // makes that true, so the rebuild in the same tick is refused until this
                        // moment and later ticks keep retrying.
                        restartNotBefore = failedAt + wait;

                        log(wait == TimeSpan.Zero
                            ? $"packet worker '{deadWorker}' stopped; restarting NAT"
                            : $"packet worker '{deadWorker}' stopped again ({workerFailureStreak + 1} times running); " +
                              $"restarting NAT in {wait.TotalSeconds:0} s -- clients stay fail-closed meanwhile");
                        StopNat();
                        // With a zero wait this rebuilds at once. Otherwise it returns false at
                        // the backoff check, and the supervisor's nat-is-null branch keeps calling
                        // EnsureCore on every tick until the wait has passed.
                        EnsureCore(desiredUpstream);
                        return;
                    }

                    nat.Maintain();

                    // Stats are logged every fifth tick, about every 15 s at the 3 s interval.
                    if (tick % StatsEveryNTicks == 0)
                    {
                        log("stats " + nat.Stats + (nat.IsBlocked ? " [BLOCKED]" : string.Empty));
                    }

                    // Also drives re-application of a moved upstream every tick.
                    EnsureCore(desiredUpstream);
                }
            }
            catch (Exception ex)
            {
                log("supervisor tick failed: " + ex.Message);
            }
        }, null, SupervisorInterval, SupervisorInterval);
    }

    public void Block()
    {
        lock (gate)
        {
            desiredBlocked = true;
            nat?.SetBlocked(true);
        }
    }

    public void Unblock()
    {
        lock (gate)
        {
            desiredBlocked = false;
            nat?.SetBlocked(false);
        }
    }

    /// <summary>
    /// END USER CONTROL (<see cref="HotspotVpnNat.SetCutOffClients"/>): while any address is set, traffic FROM those
    /// clients is dropped; an empty set restores normal sharing. Applied to a running NAT immediately, and carried
    /// over if the NAT is rebuilt, because the answer is remembered here first.
    /// </summary>
    public void SetCutOffClients(IReadOnlyCollection<IPAddress> addresses)
    {
        // IPv6 addresses are dropped here, since only IPv4 is carried; an empty result clears any
        // cut-off.
        HashSet<uint> cut = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => Ipv4Packet.FromIpAddress(a)).ToHashSet();

        lock (gate)
        {
            desiredCutOff = cut;
            nat?.SetCutOffClients(cut);
        }
    }

    /// <summary>Runs the NAT's upkeep without waiting for the next tick.</summary>
    public void Maintain()
    {
        lock (gate)
        {
            nat?.Maintain();
        }
    }

    /// <summary>Releases the NAT and stops the supervisor.</summary>
    public void Stop()
    {
        lock (gate)
        {
            // Clearing the desired state first keeps a rebuild from carrying it over if Ensure is
            // called again later.
            desiredUpstream = null;
            desiredBlocked = false;
            workerFailureStreak = 0;
            lastWorkerFailure = default;
            restartNotBefore = default;
            desiredCutOff = new HashSet<uint>();
            guardArmed = false;
            // The timer is disposed under the lock, so no further tick can start a rebuild after
            // StopNat.
            supervisor?.Dispose();
            supervisor = null;
            StopNat();
            CloseGuard("hotspot stopped");
            RestoreHotspotIpv6();

            // The other VPN's forwarding flags go back AFTER the NAT is down, so nothing still routed through them is
            // stranded while it stops.
            RestoreUnownedForwarding();
        }
    }

    private void StopNat()
    {
        if (nat is null)
        {
            return;
        }

        // The guard goes up before the NAT's own blocker comes down, so clients are never left without one.
        if (guardArmed)
        {
            OpenGuard();
        }

        log("NAT stopping (final " + nat.Stats + ")");

        try
        {
            nat.Dispose();
        }
        catch (Exception ex)
        {
            log("NAT shutdown error: " + ex.Message);
        }

        nat = null;
        activeUpstream = null;
        activeTunnelIndex = 0;
        activeTunnelAddress = null;
        activeHotspotIndex = 0;
        activePhysicalAddress = null;
    }

    public void Dispose()
    {
        Stop();
    }

    private void ApplyForwardingPreconditions(uint hotspotIndex, uint tunnelIndex, uint physicalIndex, string tunnelName)
    {
        // The other app's tunnel: forwarding has to be on ON it for the traffic to chain into it, and turning it on is
        // not asked of anyone (it never comes up otherwise). What was its valu is written down first (every re-apply
        // passes through here too, and only the FIRST report is kept), so stopping the share can put it back exactly
        // as the other VPN had it, not as this app left it.
        if (string.Equals(unownedTunnel, tunnelName, StringComparison.OrdinalIgnoreCase)
            && !unownedForwardingBefore.ContainsKey(tunnelIndex)
            && IsForwardingEnabled(tunnelIndex) is { } beforeValue)
        {
            unownedForwardingBefore[tunnelIndex] = beforeValue;
        }

        // Idempotent (skip only when already enabled): the tunnel stack flips these off at will during long uptimes and
        // routing then falls back to the LAN-subnet connected routes, cutting hotspot clients off while sessions say
        // connected.
        foreach (uint index in new[] { hotspotIndex, physicalIndex, tunnelIndex })
        {
            if (IsForwardingEnabled(index) != true)
            {
                RunNetsh($"interface ipv4 set interface {index} forwarding=enabled");
            }
        }
    }

    /// <summary>Restores, on the other app's tunnel, the native IPv4 forwarding flags this app turned on to chain
    /// through it -- each put back to what it was, not a blanket "off".</summary>
    private void RestoreUnownedForwarding()
    {
        // Only flags that were originally disabled are written back. Ones found enabled were not
        // changed by this app and are left alone.
        foreach (KeyValuePair<uint, bool> flag in unownedForwardingBefore)
        {
            (uint index, bool enabled) = flag;
            if (!enabled)
            {
                RunNetsh($"interface ipv4 set interface {index} forwarding=disabled");
                log($"forwarding restored to disabled on '{unownedTunnel}' (if {index}); that VPN is another app's");
            }
        }

        // The dictionary is cleared, so the next unowned tunnel's flags are read fresh before they
        // are written.
        unownedForwardingBefore.Clear();
    }

    private static bool? IsForwardingEnabled(uint interfaceIndex)
    {
        return Platform.WindowsInterop.ExternalVpn.InterfaceNative.IsIpv4ForwardingEnabled(interfaceIndex);
    }

    private void DisableHotspotIpv6(string adapterName)
    {
        // IPv6 is disabled once per sharing session; ipv6DisabledAdapter records which adapter to
        // re-enable on Stop.
        if (ipv6DisabledAdapter is not null)
        {
            return;
        }

        if (RunPowerShell($"Disable-NetAdapterBinding -Name '{EscapeSingleQuotes(adapterName)}' -ComponentID ms_tcpip6 -Confirm:$false -ErrorAction Stop"))
        {
            ipv6DisabledAdapter = adapterName;
            log($"IPv6 disabled on hotspot adapter '{adapterName}' (tunnel is IPv4-only; clients would otherwise prefer AAAA and black-hole)");
            return;
        }

        log($"could not disable IPv6 on '{adapterName}'; clients may prefer IPv6 and see partial connectivity");
    }

    private void RestoreHotspotIpv6()
    {
        if (ipv6DisabledAdapter is null)
        {
            return;
        }

        string adapterName = ipv6DisabledAdapter;
        // The record is cleared before trying, so a failed re-enable is not retried on a later
        // Stop.
        ipv6DisabledAdapter = null;

        if (RunPowerShell($"Enable-NetAdapterBinding -Name '{EscapeSingleQuotes(adapterName)}' -ComponentID ms_tcpip6 -Confirm:$false -ErrorAction Stop"))
        {
            log($"IPv6 restored on '{adapterName}'");
            return;
        }

        log($"could not restore IPv6 on '{adapterName}'");
    }

    /// <summary>
    /// Doubling single quotes keeps an adapter name inside the PowerShell single-quoted literal.
    /// </summary>
    private static string EscapeSingleQuotes(string value) => value.Replace("'", "''", StringComparison.Ordinal);

    /// <summary>
    /// How long the supervisor keeps a NAT down before rebuilding it after <paramref name="consecutiveFailures"/>
    /// worker deaths in a row. <c>0</c> is the first death: restart immediately, a one-off flap should cost a few
    /// seconds, not a minute. From the second one the wait doubles, capped at one minute
    /// (6 s, 12 s, 24 s, 48 s, 60 s).
    /// </summary>
    internal static TimeSpan WorkerRestartDelay(int consecutiveFailures)
    {
        if (consecutiveFailures <= 0)
        {
            return TimeSpan.Zero;
        }

        // Worked numbers: the exponent is clamped to 10 before Math.Pow, so a long streak cannot
        // grow the double without bound. The minimum then caps the wait at 60 s. Streak 1 gives
        // 3·2 = 6 s, 2 gives 12 s, 3 gives 24 s, 4 gives 48 s, and 5 gives 96 s, which is capped
        // to 60 s.
        return TimeSpan.FromSeconds(Math.Min(60, 3 * Math.Pow(2, Math.Min(consecutiveFailures, 10))));
    }

    private static void RunNetsh(string arguments) => Run("netsh", arguments);

    private static bool RunPowerShell(string command)
    {
        return Run(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)));
    }

    private static bool Run(string fileName, string arguments)
    {
        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(fileName, arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            };

            using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            // A process that runs past 10 s counts as failed. It is not killed here.
            return process.WaitForExit(10_000) && process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private static (string Name, IPAddress Address, uint Index)? FindByPrefix(string prefix)
    {
        // The hotspot is found by its 192.168.137. address; the first Up adapter carrying one
        // wins.
        return Find((_, ip) => ip.ToString().StartsWith(prefix, StringComparison.Ordinal));
    }

    private static (string Name, IPAddress Address, uint Index)? FindByName(string name)
    {
        return Find((adapter, _) => adapter.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private static (string Name, IPAddress Address, uint Index)? FindPhysicalUplink(string upstreamName)
    {
        // The uplink is the first Up adapter that is neither the hotspot nor the tunnel and that
        // has an IPv4 gateway.
        return Find((adapter, ip) =>
            !ip.ToString().StartsWith(HotspotPrefix, StringComparison.Ordinal) &&
            !adapter.Name.Equals(upstreamName, StringComparison.OrdinalIgnoreCase) &&
            adapter.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork));
    }

    private static (string Name, IPAddress Address, uint Index)? Find(
        Func<NetworkInterface, IPAddress, bool> predicate)
    {
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork ||
                    !predicate(adapter, unicast.Address))
                {
                    continue;
                }

                // An interface without IPv4 properties has no index to report; it is skipped.
                if (adapter.GetIPProperties().GetIPv4Properties() is { Index: { } index })
                {
                    return (adapter.Name, unicast.Address, (uint)index);
                }
            }
        }

        return null;
    }
}
