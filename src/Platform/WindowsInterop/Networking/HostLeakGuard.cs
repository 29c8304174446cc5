using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Platform.WindowsInterop.Nat;
using Shared.Contracts.Interop;
using DivertHandle = Platform.WindowsInterop.Nat.WinDivert.DivertHandle;

namespace Platform.WindowsInterop.Networking;

/// Keeps this machine's own traffic on the tunnel while the software tunnel runs.
///
/// Outbound DNS (port 53) and IPv6 that leave through any interface other than
/// the tunnel are captured and dropped. VPN endpoints on port 53 are exempt so
/// the tunnel keeps reaching its server. After engaging, a self-check proves the
/// DNS half actually blocks.
public sealed class HostLeakGuard : IHostLeakGuard, IDisposable
{
    private const short Priority = 900;

    private const int BatchSize = WinDivert.MaxBatch;
    private const int DnsPort = 53;

    // Short: a live off-tunnel resolver answers within one RTT, and anything slower
    // is treated as "no answer came back", which is also the desired result.
    private static readonly TimeSpan SelfCheckTimeout = TimeSpan.FromMilliseconds(1500);

    private readonly Action<string> log;
    private DivertHandle? dnsHandle;
    private DivertHandle? ipv6Handle;
    private volatile bool stopping;
    private string? engagedAdapter;
    private uint engagedInterfaceIndex;
    private long dnsBlocked;
    private long ipv6Blocked;
    private readonly object gate = new();
    private readonly List<Thread> workers = new();

    public HostLeakGuard(Action<string>? log = null) => this.log = log ?? (_ => { });

    public long DnsBlocked => Interlocked.Read(ref dnsBlocked);

    public void Engage(string tunnelAdapterName, IReadOnlyList<TunnelEndpoint> tunnelEndpoints)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tunnelAdapterName);

        lock (gate)
        {
            // The filter names the tunnel interface by number. It is re-resolved on
            // every call, because the adapter may not be up yet.
            var adapterIndex = FindInterfaceIndex(tunnelAdapterName);
            // While the adapter is missing, nothing changes. A guard that is already engaged stays
            // armed, and the "not found" line is logged only when nothing is engaged, so repeated
            // retries stay quiet.
            if (adapterIndex is null)
            {
                if (engagedAdapter is null)
                    log($"host leak guard: tunnel adapter '{tunnelAdapterName}' not found yet; will retry");
                return;
            }

            if (engagedAdapter is not null)
            {
                // The same adapter at the same index is a no-op. A new name or a new index tears
                // the old filters down before new ones open.
                if (string.Equals(engagedAdapter, tunnelAdapterName, StringComparison.OrdinalIgnoreCase) &&
                    engagedInterfaceIndex == adapterIndex)
                    return;

                ReleaseLocked("tunnel adapter changed");
            }

            // This runs before the DNS filter opens, so any name lookups it makes are not caught
            // by that filter.
            var exemptions = ResolveExemptions(tunnelEndpoints);

            var dnsFilter = BuildDnsFilter(adapterIndex.Value, exemptions);
            try
            {
                dnsHandle = WinDivert.Open(dnsFilter, WinDivertAddress.LayerNetwork, Priority, 0);
            }
            catch (Exception ex)
            {
                // The two filters are independent: a failure here leaves the IPv6
                // half to open on its own.
                dnsHandle = null;
                log($"HOST DNS GUARD UNAVAILABLE ({ex.Message}); this machine's own " +
                    "lookups may be answered by the ISP's resolver while the tunnel is up");
            }

            var ipv6Filter = BuildIpv6Filter(adapterIndex.Value);
            try
            {
                ipv6Handle = WinDivert.Open(ipv6Filter, WinDivertAddress.LayerNetwork, Priority, 0);
            }
            catch (Exception ex)
            {
                ipv6Handle = null;
                log($"HOST IPV6 GUARD UNAVAILABLE ({ex.Message}); this machine's IPv6 " +
                    "traffic may bypass the tunnel");
            }

            // With neither half open, engagedAdapter stays null, so the next Engage tries again
            // from scratch.
            if (dnsHandle is null && ipv6Handle is null)
                return;

            stopping = false;
            engagedAdapter = tunnelAdapterName;
            engagedInterfaceIndex = adapterIndex.Value;
            // These plain writes happen under the lock before any drain thread exists.
            dnsBlocked = 0;
            ipv6Blocked = 0;

            // One drain per filter. PacketBatch has no thread-safety, so each
            // thread owns its own instance.
            if (dnsHandle is { } dnsSource)
                Spawn("host-dns-guard", () => Drain(dnsSource, ref dnsBlocked));

            if (ipv6Handle is { } ipv6Source)
                Spawn("host-ipv6-guard", () => Drain(ipv6Source, ref ipv6Blocked));

            log($"host leak guard engaged for '{tunnelAdapterName}' (if {adapterIndex}): " +
                $"off-tunnel DNS {(dnsHandle is null ? "NOT blocked" : "blocked")}, " +
                $"off-tunnel IPv6 {(ipv6Handle is null ? "NOT blocked" : "blocked")}" +
                (exemptions.Count == 0 ? "" : ", VPN endpoints exempt: " + string.Join(", ", exemptions)));

            // Only where the DNS half is actually armed: a half that failed to
            // open has nothing for a probe to run against.
            if (dnsHandle is not null)
            {
                var index = adapterIndex.Value;
                Spawn("host-dns-guard-check", () => RunSelfCheck(index));
            }
        }
    }

    public void Release()
    {
        lock (gate)
            ReleaseLocked("released");
    }

    public void Dispose() => Release();

    private void ReleaseLocked(string why)
    {
        // Nothing engaged and no handles open means there is nothing to stop, so nothing is
        // logged.
        if (engagedAdapter is null && dnsHandle is null && ipv6Handle is null)
            return;

        // The flag goes up before Shutdown so that each drain leaves its loop instead of receiving
        // again.
        stopping = true;
        dnsHandle?.Shutdown();         // breaks the drain out of Recv
        ipv6Handle?.Shutdown();

        // The self-check thread is in this list too. Its probe can wait up to 1.5 s, within the 2
        // s allowed each thread.
        foreach (var worker in workers)
            worker.Join(2000);
        workers.Clear();

        // Handles are disposed only after the joins, so a drain that finished is not left using a
        // disposed handle.
        dnsHandle?.Dispose();
        ipv6Handle?.Dispose();
        dnsHandle = null;
        ipv6Handle = null;

        log($"host leak guard {why} for '{engagedAdapter}': stopped {Interlocked.Read(ref dnsBlocked)} " +
            $"off-tunnel lookups and {Interlocked.Read(ref ipv6Blocked)} IPv6 packets");
        engagedAdapter = null;
    }

    /// The DNS filter: outbound port-53 traffic that does not leave through the
    /// tunnel interface. IPv4 exemptions are AND-ed inside a clause that leaves
    /// IPv6 packets matched.
    ///
    /// Public so the tests cover what is actually compiled rather than a copy.
    public static string BuildDnsFilter(uint tunnelInterfaceIndex, IReadOnlyList<IPAddress> exemptDestinations)
    {
        var clauses =
            $"outbound and not loopback and ifIdx != {tunnelInterfaceIndex} " +
            $"and (udp.DstPort == {DnsPort} or tcp.DstPort == {DnsPort})";

        // IPv6 exemptions are ignored. IPv6 lookups, even to a VPN endpoint, stay blocked.
        var exempt = exemptDestinations
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
            .Select(address => $"ip.DstAddr != {address}")
            .ToArray();

        if (exempt.Length > 0)
            clauses += " and (ipv6 or (" + string.Join(" and ", exempt) + "))";

        return clauses;
    }

    /// The IPv6 companion filter: outbound IPv6 that does not leave through the
    /// tunnel interface. Link-local and multicast destinations are left alone.
    public static string BuildIpv6Filter(uint tunnelInterfaceIndex)
    {
        // Link-local range fe80 through febf, split in two comparisons.
        return $"outbound and not loopback and ipv6 and ifIdx != {tunnelInterfaceIndex} " +
            "and (ipv6.DstAddr < fe80:: or ipv6.DstAddr > febf:ffff:ffff:ffff:ffff:ffff:ffff:ffff) " +
            "and ipv6.DstAddr < ff00::";
    }

    /// A minimal A-record query, hand-built for the self-check probe. Public for
    /// the same reason as the filter builders.
    public static byte[] BuildDnsQuery(string name, ushort transactionId)
    {
        var labels = name.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // The size is the 12-byte header, plus each label with its length byte, plus the root
        // zero, plus 4 bytes of type and class. For "a.bc" that is 12 + 2 + 3 + 1 + 4 = 22.
        var packet = new byte[12 + labels.Sum(label => label.Length + 1) + 1 + 4];

        // The transaction ID is written big-endian, high byte first.
        packet[0] = (byte)(transactionId >> 8);
        packet[1] = (byte)transactionId;
        packet[2] = 0x01; // recursion desired
        packet[5] = 0x01; // one question

        var offset = 12;
        foreach (var label in labels)
        {
            packet[offset++] = (byte)label.Length;
            foreach (var c in label)
                packet[offset++] = (byte)c;
        }
        packet[offset++] = 0;
        packet[offset++] = 0; packet[offset++] = 1; // TYPE A
        packet[offset++] = 0; packet[offset++] = 1; // CLASS IN
        return packet;
    }

    private void Spawn(string name, Action body)
    {
        var worker = new Thread(() => body()) { IsBackground = true, Name = name };
        workers.Add(worker);
        worker.Start();
    }

    // One instance per thread (PacketBatch has no thread-safety); disposed by the
    // using on every exit, which runs once stopping breaks the driver out.
    private void Drain(DivertHandle handle, ref long counter)
    {
        // Packets received here are never sent back out, so each one is dropped. The counter only
        // records how many there were.
        using var batch = new PacketBatch(BatchSize);
        while (!stopping)
        {
            if (!handle.TryReceiveBatch(batch))
                break;
            Interlocked.Add(ref counter, batch.Count);
        }
    }

    /// The IPv4 interface index of the named adapter (matched by name or
    /// description), or null when no such adapter is up.
    private static uint? FindInterfaceIndex(string adapterName)
    {
        try
        {
            foreach (var candidate in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (candidate.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (!string.Equals(candidate.Name, adapterName, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(candidate.Description, adapterName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // An adapter without IPv4 properties is skipped, because the filter needs its IPv4
                // index.
                var index = candidate.GetIPProperties().GetIPv4Properties()?.Index;
                if (index is not null)
                    return (uint)index.Value;
            }
        }
        catch (Exception)
        {
            // Treated as not found; the next Engage tries again.
        }
        return null;
    }

    private IReadOnlyList<IPAddress> ResolveExemptions(IReadOnlyList<TunnelEndpoint> endpoints)
    {
        var addresses = new List<IPAddress>();
        foreach (var endpoint in endpoints)
        {
            // Only port-53 endpoints need exempting, because the DNS filter is the only one here
            // that matches by port.
            if (endpoint.Port != DnsPort)
                continue;

            if (IPAddress.TryParse(endpoint.Host, out var literal))
            {
                addresses.Add(literal);
                continue;
            }

            // The exemption's whole purpose is that the tunnel itself keeps
            // reaching its server, so an endpoint that cannot be resolved is logged.
            try
            {
                // Only IPv4 results are kept, since the filter ignores IPv6 exemptions. A literal
                // IPv6 address added above is ignored the same way.
                addresses.AddRange(
                    Dns.GetHostAddresses(endpoint.Host)
                       .Where(address => address.AddressFamily == AddressFamily.InterNetwork));
            }
            catch (Exception ex)
            {
                log($"host leak guard: could not resolve VPN endpoint '{endpoint.Host}' to exempt it " +
                    $"({ex.Message}); a VPN on port 53 may be cut off");
            }
        }

        return addresses;
    }

    /// Proves the filter bites instead of assuming it does.
    ///
    /// A lookup is sent from an off-tunnel adapter to that adapter's own resolver:
    /// an answer means the guard failed, a timeout means the lookup was blocked.
    private void RunSelfCheck(uint tunnelInterfaceIndex)
    {
        try
        {
            NetworkInterface? offTunnel = null;
            IPAddress? source = null;
            IPAddress? resolver = null;

            foreach (var candidate in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (candidate.OperationalStatus != OperationalStatus.Up ||
                    candidate.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var properties = candidate.GetIPProperties();
                // The tunnel adapter is excluded, because a lookup over it is meant to pass.
                if (properties.GetIPv4Properties()?.Index == tunnelInterfaceIndex)
                    continue;

                var dns = properties.DnsAddresses
                    .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);
                var unicast = properties.UnicastAddresses
                    .Select(unicast => unicast.Address)
                    .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);

                // Both an IPv4 resolver and an IPv4 source address are needed, so the probe can be
                // bound to this adapter and sent to its resolver.
                if (dns is not null && unicast is not null)
                {
                    offTunnel = candidate;
                    source = unicast;
                    resolver = dns;
                    break;
                }
            }

            if (offTunnel is null)
            {
                log("host DNS guard self-check skipped: no off-tunnel adapter names an IPv4 resolver");
                return;
            }

            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            probe.Bind(new IPEndPoint(source!, 0));
            probe.ReceiveTimeout = (int)SelfCheckTimeout.TotalMilliseconds;

            // The ID is drawn from 1 through 65534.
            var transactionId = (ushort)Random.Shared.Next(1, 65535);
            // The .invalid top-level domain is reserved and never resolves. Any reply at all, even
            // a negative one, shows that the lookup got through.
            probe.SendTo(BuildDnsQuery("selfcheck.tethernode.invalid", transactionId),
                         new IPEndPoint(resolver!, DnsPort));

            var buffer = new byte[512];
            try
            {
                // Any datagram that arrives counts as an answer. The transaction ID is not
                // checked.
                probe.Receive(buffer);

                // An answer came back: this host's own DNS is reaching an
                // off-tunnel resolver despite the guard.
                log($"HOST DNS GUARD FAILED SELF-CHECK: a lookup sent to {resolver} via '{offTunnel.Name}' " +
                    "was answered. This machine's own DNS is NOT confined to the tunnel.");
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                log($"host DNS guard verified: a lookup sent to {resolver} via '{offTunnel.Name}' was blocked");
            }
        }
        catch (Exception ex)
        {
            log($"host DNS guard self-check could not run ({ex.GetType().Name}: {ex.Message})");
        }
    }
}
