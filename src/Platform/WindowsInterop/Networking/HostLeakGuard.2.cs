/*
 * Blocks this machine's own DNS and IPv6 traffic that would leave through any adapter other than
 * the tunnel. It does this with WinDivert handles whose packets are read and counted but never
 * sent back out. Engage finds the tunnel's IPv4 interface index, builds filter strings excluding
 * it, opens one handle per filter and starts a draining thread for each. Release shuts the handles
 * down, joins the threads, then disposes the handles. A lock on gate serializes both paths over
 * the shared handles, worker list, engaged adapter and counters. A background probe then checks
 * that an off-tunnel DNS query goes unanswered.
 */
namespace Platform.WindowsInterop.Networking;

using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Platform.WindowsInterop.Nat;
using Shared.Contracts.Interop;

// The reverse leak: the tunnel carrying TETHERED devices is airtight, but nothing
// stops THIS machine's own traffic from leaving the host NIC while the tunnel is
// up. Windows resolves names over every interface, so the ISP's resolver still
// answers our own DNS.
public sealed class HostLeakGuard : IHostLeakGuard, IDisposable
{
    private const short Priority = 900;
    private const int BatchSize = 255;
    private const int DnsPort = 53;

    private readonly Action<string>      log;
    private          WinDivert.DivertHandle? dnsHandle;
    private          WinDivert.DivertHandle? ipv6Handle;
    /// <summary>
    /// Volatile because the drain threads poll it outside the lock, while Engage and ReleaseLocked
    /// set it under the lock.
    /// </summary>
    private          volatile bool       stopping;
    private          string?             engagedAdapter;
    /// <summary>
    /// Compared in Engage so an adapter re-created under the same name with a new index is treated
    /// as a change and re-engaged.
    /// </summary>
    private          uint                engagedInterfaceIndex;
    /// <summary>
    /// Written by drain threads through Interlocked.Add and read with Interlocked.Read, so the
    /// 64-bit value is never torn. Only Engage resets it, so DnsBlocked keeps its last total after
    /// Release.
    /// </summary>
    private          long                dnsBlocked;
    private          long                ipv6Blocked;
    private readonly object              gate    = new();
    /// <summary>
    /// Holds drain threads and the self-check thread, so ReleaseLocked joins all of them.
    /// </summary>
    private readonly List<Thread>        workers = [];

    public HostLeakGuard(Action<string>? log = null) => this.log = log ?? (_ => {});

    public long DnsBlocked => Interlocked.Read(ref this.dnsBlocked);

    public void Engage(string tunnelAdapterName, IReadOnlyList<TunnelEndpoint> tunnelEndpoints)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tunnelAdapterName);

        lock (this.gate)
        {
            var interfaceIndex = FindInterfaceIndex(tunnelAdapterName);
            if (interfaceIndex is null)
            {
                // Logs only while nothing is engaged. If an engaged adapter has vanished, the
                // existing guard is kept and nothing is logged.
                if (this.engagedAdapter is null)
                    this.log($"host leak guard: tunnel adapter '{tunnelAdapterName}' not found yet; will retry");
                return;
            }

            if (this.engagedAdapter is not null)
            {
                // Same name (case-insensitive) and same index makes the call a no-op, so repeated
                // Engage calls do not churn the handles.
                if (string.Equals(this.engagedAdapter, tunnelAdapterName, StringComparison.OrdinalIgnoreCase)
                    && this.engagedInterfaceIndex == interfaceIndex.Value)
                    return;

                this.ReleaseLocked("tunnel adapter changed");
            }

            var exemptions   = this.ResolveExemptions(tunnelEndpoints);
            var dnsFilter    = BuildDnsFilter(interfaceIndex.Value, exemptions);
            var ipv6Filter   = BuildIpv6Filter(interfaceIndex.Value);
            // Each handle is opened independently, so a failed DNS handle still leaves the IPv6
            // guard running and vice versa.
            try
            {
                this.dnsHandle = WinDivert.Open(dnsFilter, 0, Priority);
            }
            catch (Exception ex)
            {
                this.dnsHandle = null;
                this.log($"HOST DNS GUARD UNAVAILABLE ({ex.Message}); this machine's own lookups may " +
                         "be answered by the ISP's resolver while the tunnel is up");
            }

            try
            {
                this.ipv6Handle = WinDivert.Open(ipv6Filter, 0, Priority);
            }
            catch (Exception ex)
            {
                this.ipv6Handle = null;
                this.log($"HOST IPV6 GUARD UNAVAILABLE ({ex.Message}); this machine's IPv6 traffic " +
                         "may bypass the tunnel");
            }

            // If neither handle opened, engagedAdapter stays null, so the next Engage starts over
            // instead of seeing an engaged state.
            if (this.dnsHandle is null && this.ipv6Handle is null)
                return;

            // Cleared before the threads start; otherwise a drain loop left over from an earlier
            // release would exit at once.
            this.stopping              = false;
            this.engagedAdapter        = tunnelAdapterName;
            this.engagedInterfaceIndex = interfaceIndex.Value;
            this.dnsBlocked            = 0;
            this.ipv6Blocked           = 0;

            if (this.dnsHandle is { } dnsHandleRef)
                this.Spawn("host-dns-guard", () => this.Drain(dnsHandleRef, ref this.dnsBlocked));

            if (this.ipv6Handle is { } ipv6HandleRef)
                this.Spawn("host-ipv6-guard", () => this.Drain(ipv6HandleRef, ref this.ipv6Blocked));

            this.log($"host leak guard engaged for '{tunnelAdapterName}' (if {interfaceIndex}): " +
                     $"off-tunnel DNS {(this.dnsHandle is null ? "NOT blocked" : "blocked")}, " +
                     $"off-tunnel IPv6 {(this.ipv6Handle is null ? "NOT blocked" : "blocked")}" +
                     (exemptions.Count == 0 ? "" : ", VPN endpoints exempt: " + string.Join(", ", exemptions)));

            // ONE predicate decides what gets intercepted and what this check probes,
            // so a filter that matches nothing can never read as a verified guard.
            if (this.dnsHandle is not null)
                this.Spawn("host-dns-guard-check", () => RunSelfCheck(interfaceIndex.Value));
        }
    }

    public void Release()
    {
        lock (this.gate)
            this.ReleaseLocked("released");
    }

    public void Dispose() => this.Release();

    private void ReleaseLocked(string why)
    {
        // Returning early makes Release and Dispose harmless to repeat, or to call without a prior
        // Engage.
        if (this.engagedAdapter is null && this.dnsHandle is null && this.ipv6Handle is null)
            return;

        this.stopping = true;
        // Shutdown comes before Join so a drain thread blocked in TryReceiveBatch gets false and
        // exits. Each Join is capped at 2000 ms; the self-check's 1500 ms receive timeout fits
        // within that.
        this.dnsHandle?.Shutdown();
        this.ipv6Handle?.Shutdown();
        foreach (var worker in this.workers)
            worker.Join(2000);
        this.workers.Clear();

        // Disposal waits until after the joins, so no drain loop is still using a handle when it
        // is disposed.
        this.dnsHandle?.Dispose();
        this.ipv6Handle?.Dispose();
        this.dnsHandle  = null;
        this.ipv6Handle = null;
        // The log runs before engagedAdapter is cleared so the message can name the adapter.
        this.log($"host leak guard {why} for '{this.engagedAdapter}': stopped {Interlocked.Read(ref this.dnsBlocked)} " +
                 $"off-tunnel lookups and {Interlocked.Read(ref this.ipv6Blocked)} IPv6 packets");
        this.engagedAdapter = null;
    }

    public static string BuildDnsFilter(uint tunnelInterfaceIndex, IReadOnlyList<IPAddress> exemptDestinations)
    {
        var filter = $"outbound and not loopback and ifIdx != {tunnelInterfaceIndex} " +
                     $"and (udp.DstPort == {DnsPort} or tcp.DstPort == {DnsPort})";

        var exemptions = exemptDestinations
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
            .Select(address => $"ip.DstAddr != {address}")
            .ToArray();
        // Exemptions are IPv4 only, so the "ipv6 or" branch keeps all IPv6 DNS matched instead of
        // letting the IPv4 address tests drop it.
        if (exemptions.Length > 0)
            filter += " and (ipv6 or (" + string.Join(" and ", exemptions) + "))";

        return filter;
    }

    /// <summary>
    /// Matches outbound IPv6 off the tunnel, except link-local fe80::/10 (between fe80:: and
    /// febf:…:ffff) and multicast, which is everything from ff00:: up.
    /// </summary>
    public static string BuildIpv6Filter(uint tunnelInterfaceIndex) =>
        $"outbound and not loopback and ipv6 and ifIdx != {tunnelInterfaceIndex} " +
        "and (ipv6.DstAddr < fe80:: or ipv6.DstAddr > febf:ffff:ffff:ffff:ffff:ffff:ffff:ffff) " +
        "and ipv6.DstAddr < ff00::";

    public static byte[] BuildDnsQuery(string name, ushort transactionId)
    {
        var labels = name.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // Size is a 12-byte header, one length byte plus the text of each label, a root zero byte,
        // and 4 bytes of type and class. Example: "a.bc" gives 12 + 2 + 3 + 1 + 4 = 22.
        var packet = new byte[12 + labels.Sum(label => label.Length + 1) + 1 + 4];
        // The transaction ID is written big-endian. The question count is the low byte of bytes
        // 4–5.
        packet[0] = (byte)(transactionId >> 8);
        packet[1] = (byte)transactionId;
        packet[2] = 0x01; // recursion desired
        packet[5] = 0x01; // one question

        var offset = 12;
        foreach (var label in labels)
        {
            packet[offset++] = (byte)label.Length;
            // Each character is written as a single byte, so only ASCII names encode as written.
            foreach (var character in label)
                packet[offset++] = (byte)character;
        }
        packet[offset++] = 0;
        packet[offset++] = 0; packet[offset++] = 0x01; // type A
        packet[offset++] = 0; packet[offset++] = 0x01; // class IN
        return packet;
    }

    private void Spawn(string name, Action body)
    {
        // Background threads do not keep the process alive at exit. Spawn is only called under
        // gate, which guards the workers list.
        var thread = new Thread(body.Invoke) { IsBackground = true, Name = name };
        this.workers.Add(thread);
        thread.Start();
    }

    private void Drain(WinDivert.DivertHandle handle, ref long counter)
    {
        using var batch = new PacketBatch(BatchSize);
        // stopping is checked between batches. A blocked receive is ended by Shutdown in
        // ReleaseLocked.
        while (!this.stopping)
        {
            if (!handle.TryReceiveBatch(batch))
                return;

            // The batch's packets are counted and then dropped, because they are never reinjected.
            Interlocked.Add(ref counter, batch.Count);
        }
    }

    private static uint? FindInterfaceIndex(string adapterName)
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                // The adapter may be named by its friendly name or its description, matching
                // TunnelDnsServers.Resolve.
                if (!string.Equals(nic.Name, adapterName, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(nic.Description, adapterName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The IPv4 interface index is what the ifIdx filters compare against. An adapter
                // without IPv4 properties is skipped.
                var index = nic.GetIPProperties().GetIPv4Properties()?.Index;
                if (index is not null)
                    return unchecked((uint)index.Value);
            }
        }
        catch { }

        return null;
    }

    private IReadOnlyList<IPAddress> ResolveExemptions(IReadOnlyList<TunnelEndpoint> endpoints)
    {
        var resolved = new List<IPAddress>();
        foreach (var endpoint in endpoints)
        {
            // Only endpoints on port 53 would collide with the DNS filter, so other ports need no
            // exemption.
            if (endpoint.Port != DnsPort)
                continue;

            if (IPAddress.TryParse(endpoint.Host, out var literal))
                resolved.Add(literal);
            else
            {
                // Only IPv4 results are kept. A literal IPv6 host is still added above but is
                // filtered out by BuildDnsFilter.
                try { resolved.AddRange(Dns.GetHostAddresses(endpoint.Host).Where(address => address.AddressFamily == AddressFamily.InterNetwork)); }
                catch (Exception ex)
                {
                    this.log($"host leak guard: could not resolve VPN endpoint '{endpoint.Host}' to exempt it " +
                             $"({ex.Message}); a VPN on port 53 may be cut off");
                }
            }
        }

        return resolved;
    }

    private static readonly TimeSpan SelfCheckTimeout = TimeSpan.FromMilliseconds(1500);

    // Sends a lookup to an off-tunnel resolver: an answer means the guard is not intercepting it.
    private void RunSelfCheck(uint tunnelInterfaceIndex)
    {
        try
        {
            NetworkInterface? adapter = null;
            IPAddress? sourceAddress = null;
            IPAddress? dnsServer = null;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var properties = nic.GetIPProperties();
                // The tunnel adapter is skipped using the same index the filters exclude, so the
                // probe travels a path the guard should intercept.
                if (properties.GetIPv4Properties()?.Index is { } index && index == tunnelInterfaceIndex)
                    continue;

                var resolver = properties.DnsAddresses.FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);
                var source   = properties.UnicastAddresses
                    .Select(unicast => unicast.Address)
                    .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);
                if (resolver is null || source is null)
                    continue;

                adapter      = nic;
                sourceAddress = source;
                dnsServer    = resolver;
                break;
            }

            if (adapter is null)
            {
                this.log("host DNS guard self-check skipped: no off-tunnel adapter names an IPv4 resolver");
                return;
            }

            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Binding to the off-tunnel adapter's IPv4 address ties the query to that adapter
            // rather than to the tunnel.
            probe.Bind(new IPEndPoint(sourceAddress!, 0));
            probe.ReceiveTimeout = (int)SelfCheckTimeout.TotalMilliseconds;

            // Range 1–65534.
            var transactionId = (ushort)Random.Shared.Next(1, 0xffff);
            // The name is under the reserved .invalid domain, so a resolver that receives the
            // query answers with an error. Any reply at all counts as getting through.
            probe.SendTo(BuildDnsQuery("selfcheck.tethernode.invalid", transactionId),
                         new IPEndPoint(dnsServer!, DnsPort));
            var response = new byte[512];
            try
            {
                // Any datagram arriving within the timeout means the query left the machine.
                // Socket errors other than a timeout fall through to the outer catch and are
                // logged as "could not run".
                probe.Receive(response);
                this.log($"HOST DNS GUARD FAILED SELF-CHECK: a lookup sent to {dnsServer} via '{adapter.Name}' " +
                         "was answered. This machine's own DNS is NOT confined to the tunnel.");
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                this.log($"host DNS guard verified: a lookup sent to {dnsServer} via '{adapter.Name}' was blocked");
            }
        }
        catch (Exception ex)
        {
            this.log($"host DNS guard self-check could not run ({ex.GetType().Name}: {ex.Message})");
        }
    }
}
