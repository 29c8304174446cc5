using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Platform.WindowsInterop.Networking;
using Shared.Contracts.Interop;

namespace Platform.WindowsInterop.Nat;

/// <summary>
/// A NAT that carries traffic between hotspot clients and the WireGuard tunnel adapter on the
/// receiving host, in user space, without forwarding or routing being enabled.
///
/// Outbound packets from hotspot clients are rewritten to the tunnel's address and a NAT port and
/// injected on the tunnel adapter. The far end replies on the tunnel's own 5-tuple, and the reply is
/// rewritten back to the client and injected on the hotspot adapter.
///
/// Client DNS queries are redirected to the tunnel's resolver. That resolver address is learned from
/// Windows (<see cref="Platform.WindowsInterop.Networking.TunnelDnsServers"/>), so name resolution
/// and traffic share one path instead of leaking DNS to the hotspot ISP.
///
/// Traffic that ICS would translate toward the ISP is consumed by a leak blocker, and IPv6 is
/// blocked outright, because the tunnel path through this NAT is IPv4 only.
///
/// This is not a general-purpose NAT: port rewriting, flow expiry driven by <see cref="Maintain"/>,
/// and no ICMP error translation.
/// </summary>
public sealed class HotspotVpnNat : IDisposable
{
    private readonly short priority;
    private readonly ushort mssFallback;
    private readonly ushort mssMin;
    private readonly ushort mssMax;
    private const int BatchSize = WinDivert.MaxBatch;
    private readonly uint hotspotNetwork;
    private readonly uint hotspotMask;
    private readonly uint hotspotGatewayAddress;
    private readonly uint hotspotBroadcastAddress;
    private readonly uint tunnelAddress;
    private readonly uint physicalAddress;
    private readonly uint tunnelInterfaceIndex;
    private readonly uint hotspotInterfaceIndex;
    private readonly NatTable table;
    private readonly Action<string> log;
    private readonly List<Thread> workers = [];

    private WinDivert.DivertHandle? outboundHandle;
    private WinDivert.DivertHandle? inboundHandle;
    private WinDivert.DivertHandle? blockerHandle;
    private WinDivert.DivertHandle? dnsHandle;
    private WinDivert.DivertHandle? ipv6BlockerHandle;
    private WinDivert.DivertHandle? injector;
    private readonly string? tunnelAdapterName;
    private uint tunnelDnsAddress;
    private DateTimeOffset tunnelDnsReadAt = DateTimeOffset.MinValue;
    private static readonly TimeSpan TunnelDnsCacheLife = TimeSpan.FromSeconds(15);
    private volatile bool stopping;
    private volatile bool blocked;
    private volatile FrozenSet<uint> cutOffClients = FrozenSet<uint>.Empty;
    private readonly ushort maxSegmentSize;
    private byte[]? tunnelInjectionAddress;
    private byte[]? hotspotInjectionAddress;
    private long translatedOut;
    private long translatedIn;
    private long leakBlocked;
    private long passedThrough;

    // One cause per counter, so the diagnostics can say whether the NAT was cut off, out of ports,
    // blocked, or being fragmented around.
    private long droppedFragment;
    private long droppedNoTransport;
    private long droppedBlocked;
    private long droppedCutOff;
    private long droppedNoPort;
    private long droppedSendFailed;
    private long droppedDnsNoResolver;
    private long dnsRedirected;
    private long ipv6Blocked;

    // Batch sizes, so the diagnostics say whether receives are batching at all or degenerating to one packet each.
    private long recvCallsOut;
    private long recvPacketsOut;
    private long recvCallsIn;
    private long recvPacketsIn;

    private sealed class ClientCounter
    {
        public long BytesDown;
        public long BytesUp;
        public int HandshakeRttMs = -1;
    }

    private readonly ConcurrentDictionary<uint, ClientCounter> clientTraffic = new();

    // SYN-ACK arrival to client ACK, per (client address, client port): a rough per-handshake
    // round trip, for watching whether a rewrite trick is slowing connection setup.
    private readonly ConcurrentDictionary<ulong, long> synAckSentAt = new();
    private static ulong HandshakeKey(uint clientAddress, ushort clientPort) =>
        ((ulong)clientAddress << 16) | clientPort;

    private void NoteSynAckToClient(ReadOnlySpan<byte> packet, int length, uint clientAddress, ushort clientPort)
    {
        // 0x12 is SYN plus ACK. Only a packet with both bits set starts a handshake timing, so
        // plain SYNs and data segments are ignored.
        if (!Ipv4Packet.TryGetTcpFlags(packet, length, out var flags) || (flags & 0x12) != 0x12)
        {
            return;
        }

        // A handshake whose ACK never arrives is never removed, so this backstop keeps the map
        // bounded.
        if (synAckSentAt.Count >= MaxPendingHandshakes)
        {
            // Clearing everything drops in-flight samples as well as stale ones. That costs a few
            // measurements, never correctness, because the RTT is diagnostic only.
            synAckSentAt.Clear();
        }

        synAckSentAt[HandshakeKey(clientAddress, clientPort)] = Stopwatch.GetTimestamp();
    }

    private const int MaxPendingHandshakes = 4096;
    private const int MaxHandshakeRttMs = 3000;

    private void NoteAckFromClient(ReadOnlySpan<byte> packet, int length, uint clientAddress, ushort clientPort)
    {
        if (synAckSentAt.IsEmpty
            || !Ipv4Packet.TryGetTcpFlags(packet, length, out var flags)
            || (flags & 0x16) != 0x10
            || !synAckSentAt.TryRemove(HandshakeKey(clientAddress, clientPort), out var started))
        {
            return;
        }

        var elapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;

        // A negative or over-3000 ms sample is treated as a stale pairing, such as a reused client
        // port, rather than a real round trip. It is discarded without touching the average.
        if (elapsedMs is < 0 or > MaxHandshakeRttMs)
        {
            return;
        }

        var counter = CounterFor(clientAddress);
        // Sub-millisecond handshakes are reported as 1 ms, so a measured value is never shown as
        // 0.
        var sampleMs = Math.Max(1, (int)Math.Round(elapsedMs));
        var previous = Volatile.Read(ref counter.HandshakeRttMs);
        // Exponential moving average weighted 3:1 toward history, and -1 means no sample yet. From
        // 40 ms, a 100 ms sample gives (120 + 100) / 4 = 55 ms. The read and write are separate,
        // so two concurrent samples can lose one update, which is acceptable for a diagnostic.
        Volatile.Write(ref counter.HandshakeRttMs, previous < 0 ? sampleMs : (previous * 3 + sampleMs) / 4);
    }

    private ClientCounter CounterFor(uint clientAddress) => clientTraffic.GetOrAdd(clientAddress, _ => new ClientCounter());

    public HotspotVpnNat(
        IPAddress hotspotGateway,
        int hotspotPrefixLength,
        IPAddress tunnelAddress,
        uint tunnelInterfaceIndex,
        IPAddress physicalAddress,
        uint hotspotInterfaceIndex,
        SharingSettings sharing,
        Action<string>? log = null,
        string? tunnelAdapterName = null)
    {
        ArgumentNullException.ThrowIfNull(sharing);

        if (sharing.DescribeProblem() is { } problem)
        {
            throw new ArgumentException(problem, nameof(sharing));
        }

        priority = sharing.NatPriority;
        mssFallback = sharing.MssFallback;
        mssMin = sharing.MssMin;
        mssMax = sharing.MssMax;
        table = new NatTable(sharing.NatPortMin, sharing.NatPortMax);
        this.log = log ?? (_ => { });
        this.tunnelAdapterName = tunnelAdapterName;
        this.tunnelAddress = Ipv4Packet.FromIpAddress(tunnelAddress);
        this.physicalAddress = Ipv4Packet.FromIpAddress(physicalAddress);
        this.tunnelInterfaceIndex = tunnelInterfaceIndex;
        this.hotspotInterfaceIndex = hotspotInterfaceIndex;

        // Shifting -1 by 32 is not a zero mask in C#, because shift counts wrap modulo 32. That is
        // why prefix 0 is special-cased. For /24, -1 << 8 gives 0xFFFFFF00.
        hotspotMask = (uint)((hotspotPrefixLength == 0) ? 0 : -1 << (32 - hotspotPrefixLength));
        hotspotGatewayAddress = Ipv4Packet.FromIpAddress(hotspotGateway);
        hotspotNetwork = hotspotGatewayAddress & hotspotMask;
        hotspotBroadcastAddress = hotspotNetwork | ~hotspotMask;
        maxSegmentSize = ResolveMaxSegmentSize(tunnelInterfaceIndex);
    }

    /// <summary>
    /// The leak blocker admits only the tunnel adapter's own source address. A machine can hold
    /// other addresses outside the hotspot subnet - a zero-configuration self-assigned address, or a
    /// second adapter on another network - and any of them could reach the ISP through the same ICS
    /// NAT. Addresses inside the hotspot subnet are skipped.
    /// </summary>
    private IEnumerable<string> LocalBlockableAddresses()
    {
        // Contains on the queue keeps each address once, even when it appears on several adapters.
        ConcurrentQueue<string> candidates = new();

        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;

                    if (address.AddressFamily != AddressFamily.InterNetwork
                        || IPAddress.IsLoopback(address))
                    {
                        continue;
                    }

                    var value = Ipv4Packet.FromIpAddress(address);

                    if (value == tunnelAddress || (value & hotspotMask) == hotspotNetwork)
                    {
                        continue;
                    }

                    if (!candidates.Contains(address.ToString()))
                    {
                        candidates.Enqueue(address.ToString());
                    }
                }
            }
        }
        catch (Exception)
        {
            // Any enumeration failure yields no candidates, so the caller falls back to blocking
            // the physical address alone.
            return [];
        }

        return candidates;
    }

    private ushort ResolveMaxSegmentSize(uint interfaceIndex)
    {
        try
        {
            foreach (var adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                var properties = adapter.GetIPProperties();

                if (properties.GetIPv4Properties()?.Index != (int)interfaceIndex)
                {
                    continue;
                }

                var mtu = properties.GetIPv4Properties()?.Mtu ?? 0;

                // An MTU this small, or unknown (0), can't give a usable MSS, so the configured
                // fallback is used.
                if (mtu <= 40)
                {
                    break;
                }

                // 40 bytes is the IPv4 plus TCP header without options. An MTU of 1420 gives an
                // MSS of 1380 before clamping to the configured range.
                return (ushort)Math.Clamp(mtu - 40, mssMin, mssMax);
            }
        }
        catch
        {
        }

        return mssFallback;
    }

    public string Stats =>
        $"out={translatedOut} in={translatedIn} leak-blocked={leakBlocked} " +
        $"passthrough={passedThrough} dropped={TotalDropped} " +
        $"(frag={droppedFragment} no-transport={droppedNoTransport} blocked={droppedBlocked} cut-off={droppedCutOff} " +
        $"no-port={droppedNoPort} send-failed={droppedSendFailed} dns-no-resolver={droppedDnsNoResolver}) " +
        $"flows={table.Count} evicted={table.Evicted} workers={Volatile.Read(ref workersRunning)}/{workers.Count} dns-redirected={dnsRedirected} ipv6-blocked={ipv6Blocked} " +
        $"batch-out={MeanBatch(recvPacketsOut, recvCallsOut)} batch-in={MeanBatch(recvPacketsIn, recvCallsIn)}";

    private static string MeanBatch(long packets, long calls) =>
        calls == 0 ? "0" : ((double)packets / calls).ToString("0.0", CultureInfo.InvariantCulture);

    public IReadOnlyList<ClientTrafficSample> GetClientTraffic() =>
        clientTraffic.Select(entry => new ClientTrafficSample(
            Ipv4Packet.ToIpAddress(entry.Key).ToString(),
            Interlocked.Read(ref entry.Value.BytesDown),
            Interlocked.Read(ref entry.Value.BytesUp),
            Volatile.Read(ref entry.Value.HandshakeRttMs) is >= 0 and var rtt ? rtt : null))
        .ToArray();

    /// <summary>
    /// Sums only the drop causes; leak-blocked and IPv6-blocked packets are counted separately and
    /// are not in this total.
    /// </summary>
    private long TotalDropped =>
        droppedFragment + droppedNoTransport + droppedBlocked + droppedCutOff + droppedNoPort
        + droppedSendFailed + droppedDnsNoResolver;

    /// <summary>
    /// Opens the diversion handles and starts the forwarding loops. Any failure aborts the whole
    /// start, including a failed leak blocker, DNS redirect or IPv6 blocker.
    /// </summary>
    public void Start()
    {
        try
        {
            StartCore();
        }
        catch
        {
            // A handle that opened before the failure must be closed, or the kernel keeps
            // diverting into a handle nobody reads.
            Dispose();
            throw;
        }
    }

    private void StartCore()
    {
        var hotspotNetworkAddress = Ipv4Packet.ToIpAddress(hotspotNetwork);
        var hotspotBroadcast = Ipv4Packet.ToIpAddress(hotspotBroadcastAddress);
        var tunnelAddress = Ipv4Packet.ToIpAddress(this.tunnelAddress);
        var physicalAddress = Ipv4Packet.ToIpAddress(this.physicalAddress);

        var outboundFilter = $"ip and ip.SrcAddr >= {hotspotNetworkAddress} and ip.SrcAddr <= {hotspotBroadcast}";

        // The port range upper bound is exclusive here (<), matching table.PortMax. ICMP to the
        // tunnel address is always diverted, and TryMapInbound decides whether it belongs to a
        // flow.
        var inboundFilter = $"inbound and ip.DstAddr == {tunnelAddress} and " +
                            $"((tcp.DstPort >= {table.PortMin} and tcp.DstPort < {table.PortMax}) or " +
                            $"(udp.DstPort >= {table.PortMin} and udp.DstPort < {table.PortMax}) or icmp)";

        // The leak blocker catches traffic leaving from any local address outside the tunnel and the
        // hotspot subnet, falling back to the physical address when none is found.
        var localAddresses = LocalBlockableAddresses().ToArray();
        // Each address becomes its own equality clause. With no candidates, only the physical
        // address is blocked.
        var blockerFilter = localAddresses.Length > 0
            ? "ip and (" + string.Join(" or ", localAddresses.Select(a => "ip.SrcAddr == " + a)) + ")"
            : $"ip and ip.SrcAddr == {physicalAddress}";

        tunnelInjectionAddress = WinDivertAddress.Injection(tunnelInterfaceIndex);
        hotspotInjectionAddress = WinDivertAddress.Injection(hotspotInterfaceIndex);

        // Injection-only handle: a false filter, so it never captures anything itself.
        injector = WinDivert.Open("false", layer: WinDivertAddress.LayerNetworkForward, priority: 0, flags: WinDivertAddress.FlagSendOnly);

        outboundHandle = WinDivert.Open(outboundFilter, layer: WinDivertAddress.LayerNetworkForward, priority: priority);
        // Outbound is diverted at layer 1 and inbound at layer 0, matching where each direction is
        // captured. The injector sends both directions with per-packet injection addresses.
        inboundHandle = WinDivert.Open(inboundFilter, layer: WinDivertAddress.LayerNetwork, priority: priority);

        // Raise the queue limits before traffic flows, so a burst does not overflow the queue while
        // the loop is still handling the last batch.
        outboundHandle.TuneQueues(log);
        inboundHandle.TuneQueues(log);

        try
        {
            blockerHandle = WinDivert.Open(blockerFilter, layer: WinDivertAddress.LayerNetworkForward, priority: priority);
        }
        catch (Exception ex)
        {
            // Fail closed: client traffic to the ISP is the exact leak this exists to prevent, so
            // an unviable NAT must not be left running unblocked.
            throw new InvalidOperationException(
                "the leak blocker could not be installed (" + ex.Message + "); refusing to share, " +
                "because without it client traffic would reach the ISP directly", ex);
        }

        var dnsFilter = $"inbound and ip and ip.SrcAddr >= {hotspotNetworkAddress} and ip.SrcAddr <= {hotspotBroadcast} and " +
                        "(udp.DstPort == 53 or tcp.DstPort == 53)";

        try
        {
            dnsHandle = WinDivert.Open(dnsFilter, layer: WinDivertAddress.LayerNetwork, priority: priority);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "the DNS redirect could not be installed (" + ex.Message + "); refusing to share, " +
                "because client lookups would be answered by this machine rather than the tunnel", ex);
        }

        // Everything this NAT carries is IPv4, so IPv6 is refused outright rather than tunnelled.
        // Without this a client with IPv6 could reach the internet outside the tunnel; clients fall
        // back to IPv4.
        try
        {
            ipv6BlockerHandle = WinDivert.Open("ipv6", layer: WinDivertAddress.LayerNetworkForward, priority: priority);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "the IPv6 blocker could not be installed (" + ex.Message + "); refusing to share, " +
                "because a client with IPv6 would reach the internet outside the tunnel", ex);
        }

        Spawn("nat-outbound", RunOutbound, outboundHandle);
        Spawn("nat-inbound", RunInbound, inboundHandle);
        // Each of these handles was assigned above or the start threw, so these checks only guard
        // against a null handle.
        if (blockerHandle != null)
        {
            Spawn("nat-leakblock", RunBlocker, blockerHandle);
        }
        if (dnsHandle != null)
        {
            Spawn("nat-dns", RunDns, dnsHandle);
        }
        if (ipv6BlockerHandle != null)
        {
            Spawn("nat-ipv6block", RunIpv6Blocker, ipv6BlockerHandle);
        }

        log($"NAT started: clients {hotspotNetworkAddress}-{hotspotBroadcast} -> tunnel {tunnelAddress} (if {tunnelInterfaceIndex}), " +
            $"blocking ICS egress from {physicalAddress}, mss={maxSegmentSize}");
    }

    private int workersRunning;
    private volatile string? workerFailure;
    public string? WorkerFailure => workerFailure;

    private void Spawn(string name, Action body, WinDivert.DivertHandle handle)
    {
        var thread = new Thread(() =>
        {
            // Counted inside the thread, so the stats report loops actually running, not just
            // threads created.
            Interlocked.Increment(ref workersRunning);
            try
            {
                body();
            }
            catch (Exception ex) when (stopping)
            {
                // A receive broken by shutdown lands here; that is the shutdown path working.
                log($"{name} stopped: {ex.GetType().Name}");
            }
            catch (Exception ex)
            {
                log($"{name} FAILED: {ex}");
            }
            finally
            {
                Interlocked.Decrement(ref workersRunning);

                if (!stopping)
                {
                    // The NAT has lost part of its path; record which worker ended so the NAT can be
                    // reported as down.
                    workerFailure ??= name;
                    log($"{name} ended while sharing was on (receive error {handle.LastReceiveError}); the NAT will be restarted");
                }
            }
        })
        {
            IsBackground = true,
            Name = name,
            Priority = ThreadPriority.AboveNormal
        };

        thread.Start();
        // The list is filled only during Start, before Dispose reads it. Spawning after Start
        // would race with Dispose.
        workers.Add(thread);
    }

    /// <summary>
    /// Outbound: hotspot client -> receiving host whose destination is the tunnel. Source is
    /// rewritten to the tunnel address and injected on the tunnel adapter.
    /// </summary>
    private void RunOutbound()
    {
        using var batch = new PacketBatch(BatchSize);
        using var toSend = new PacketBatch(BatchSize);

        while (!stopping)
        {
            // The blocking call waits for a burst, then returns every queued packet at once.
            if (!outboundHandle!.TryReceiveBatch(batch))
            {
                return;
            }

            Interlocked.Increment(ref recvCallsOut);
            Interlocked.Add(ref recvPacketsOut, batch.Count);

            // Slots from the previous iteration are discarded here. FlushOutbound already cleared
            // them unless an exception interrupted the loop.
            toSend.Clear();

            for (var index = 0; index < batch.Count; index++)
            {
                ProcessOutbound(batch, index, toSend);
            }

            FlushOutbound(toSend);
        }
    }

    private void FlushOutbound(PacketBatch batch)
    {
        if (batch.Count == 0)
        {
            return;
        }

        var sent = injector!.TrySendBatch(batch);
        Interlocked.Add(ref translatedOut, sent);

        if (sent < batch.Count)
        {
            Interlocked.Add(ref droppedSendFailed, batch.Count - sent);
        }

        batch.Clear();
    }

    private void ProcessOutbound(PacketBatch received, int index, PacketBatch toSend)
    {
        var packet = received.PacketAt(index);
        var length = packet.Length;

        if (!Ipv4Packet.IsIpv4(packet, length))
        {
            ReinjectSlot(received, index);
            return;
        }

        var destination = Ipv4Packet.DestinationAddress(packet);
        var source = Ipv4Packet.SourceAddress(packet);

        // Traffic that stays on the hotspot subnet, broadcasts, multicast, the host's own hotspot
        // traffic and DHCP pass through untranslated.
        var isBroadcast = destination == hotspotBroadcastAddress
                          || destination == uint.MaxValue
                          || (destination & 0xF0000000) == 0xE0000000;

        if ((destination & hotspotMask) == hotspotNetwork ||
            isBroadcast ||
            source == hotspotGatewayAddress ||
            IsDhcp(packet, length))
        {
            ReinjectSlot(received, index);
            Interlocked.Increment(ref passedThrough);
            return;
        }

        // Nothing is reinjected past this point in a drop branch. Returning without sending is
        // what drops the packet.
        if (!Ipv4Packet.IsFirstFragment(packet))
        {
            // Later fragments carry no header to rewrite; forwarding them untranslated would hand
            // the far end source ports this NAT never mapped.
            Interlocked.Increment(ref droppedFragment);
            return;
        }

        if (!Ipv4Packet.TryGetSourcePort(packet, length, out var hotspotPort))
        {
            Interlocked.Increment(ref droppedNoTransport);
            return;
        }

        // The blocked and cut-off checks come after the passthrough test, so local subnet traffic
        // and DHCP keep flowing even while client traffic is blocked.
        if (blocked)
        {
            // Fail closed: a half-open tunnel must not leak client traffic to the ISP.
            Interlocked.Increment(ref droppedBlocked);
            return;
        }

        if (cutOffClients.Contains(source))
        {
            Interlocked.Increment(ref droppedCutOff);
            return;
        }

        var clientAddress = source;
        var protocol = Ipv4Packet.Protocol(packet);
        var mapDestination = 0u;
        var tunnelDns = 0u;
        var isDns = false;

        if (Ipv4Packet.TryGetDestinationPort(packet, length, out var destinationPort)
            && destinationPort == 53)
        {
            // Only UDP on port 53 is flagged as DNS for the table. TCP on port 53 is still
            // redirected but mapped as an ordinary TCP flow.
            isDns = protocol == Ipv4Packet.ProtocolUdp;
            tunnelDns = CurrentTunnelDns();

            if (tunnelDns != 0 && tunnelDns != destination)
            {
                // Same 5-tuple, different destination: the NAT table maps the destination, and
                // the inbound reply translates its source back, so the client sees a resolver
                // reply from the address it spoke to.
                mapDestination = destination;
            }
        }

        // On a non-TCP packet the flags stay at their default, and the table receives that value.
        Ipv4Packet.TryGetTcpFlags(packet, length, out var tcpFlags);

        if (!table.TryMapOutbound(protocol, clientAddress, hotspotPort, DateTimeOffset.UtcNow, out var tunnelPort, mapDestination, tcpFlags, isDns))
        {
            Interlocked.Increment(ref droppedNoPort);
            return;
        }

        // Bytes are counted only after a port mapping succeeds, so dropped packets are never
        // charged to the client.
        Interlocked.Add(ref CounterFor(clientAddress).BytesUp, length);

        if (protocol == Ipv4Packet.ProtocolTcp)
        {
            NoteAckFromClient(packet, length, clientAddress, hotspotPort);
        }

        Ipv4Packet.SetSourceAddress(packet, tunnelAddress);
        Ipv4Packet.SetSourcePort(packet, length, tunnelPort);
        Ipv4Packet.ClampTcpMss(packet, length, maxSegmentSize);

        // The resolver compared above is the one written, even if the cache has been refreshed
        // since. The mapping records the client's original destination, so the reply rewrites
        // correctly.
        if (mapDestination != 0)
        {
            Ipv4Packet.SetDestinationAddress(packet, tunnelDns);
            Interlocked.Increment(ref dnsRedirected);
        }

        // Queued rather than injected one at a time: the whole receive burst goes out in as many
        // calls as it takes, instead of one per packet.
        Enqueue(toSend, packet, tunnelInjectionAddress!, FlushOutbound);
    }

    /// <summary>
    /// Inbound: tunnel -> receiving host whose destination port is one of this NAT's ports. Destination
    /// is rewritten back to the originating hotspot client and the packet is injected on the hotspot
    /// adapter.
    /// </summary>
    private void RunInbound()
    {
        using var batch = new PacketBatch(BatchSize);
        using var toSend = new PacketBatch(BatchSize);

        while (!stopping)
        {
            if (!inboundHandle!.TryReceiveBatch(batch))
            {
                return;
            }

            Interlocked.Increment(ref recvCallsIn);
            Interlocked.Add(ref recvPacketsIn, batch.Count);

            toSend.Clear();

            for (var index = 0; index < batch.Count; index++)
            {
                ProcessInbound(batch, index, toSend);
            }

            FlushInbound(toSend);
        }
    }

    private void FlushInbound(PacketBatch batch)
    {
        if (batch.Count == 0)
        {
            return;
        }

        var sent = injector!.TrySendBatch(batch);
        Interlocked.Add(ref translatedIn, sent);

        if (sent < batch.Count)
        {
            Interlocked.Add(ref droppedSendFailed, batch.Count - sent);
        }

        batch.Clear();
    }

    private void ProcessInbound(PacketBatch received, int index, PacketBatch toSend)
    {
        var packet = received.PacketAt(index);
        var length = packet.Length;

        // Anything without a readable destination port, including later fragments, is passed on
        // unmodified rather than dropped, since it may belong to the host itself.
        if (!Ipv4Packet.IsIpv4(packet, length) ||
            !Ipv4Packet.IsFirstFragment(packet) ||
            !Ipv4Packet.TryGetDestinationPort(packet, length, out var tunnelPort))
        {
            ReinjectSlot(received, index);
            return;
        }

        var protocol = Ipv4Packet.Protocol(packet);
        Ipv4Packet.TryGetTcpFlags(packet, length, out var tcpFlags);

        if (!table.TryMapInbound(protocol, tunnelPort, DateTimeOffset.UtcNow, out var clientAddress, out var clientPort, out var sourceOverride, tcpFlags))
        {
            // Not one of this NAT's ports; some other tunnel traffic the receiving host owns.
            ReinjectSlot(received, index);
            Interlocked.Increment(ref passedThrough);
            return;
        }

        // The cut-off check comes after the mapping, so a cut-off client's reply still refreshes
        // the flow but is never delivered.
        if (cutOffClients.Contains(clientAddress))
        {
            Interlocked.Increment(ref droppedCutOff);
            return;
        }

        Interlocked.Add(ref CounterFor(clientAddress).BytesDown, length);

        if (protocol == Ipv4Packet.ProtocolTcp)
        {
            NoteSynAckToClient(packet, length, clientAddress, clientPort);
        }

        if (sourceOverride != 0)
        {
            // Restore the address the client actually spoke to, so the resolver's reply
            // matches its outstanding query.
            Ipv4Packet.SetSourceAddress(packet, sourceOverride);
        }

        // The checksums are not recomputed here. Enqueue does that once the packet is fully
        // rewritten.
        Ipv4Packet.SetDestinationAddress(packet, clientAddress);
        Ipv4Packet.SetDestinationPort(packet, length, clientPort);
        Ipv4Packet.ClampTcpMss(packet, length, maxSegmentSize);

        // Batched like the outbound path.
        Enqueue(toSend, packet, hotspotInjectionAddress!, FlushInbound);
    }

    /// <summary>
    /// Queues one rewritten packet for the next flush. A full batch is flushed first; a packet that
    /// still doesn't fit after a flush is counted as a send failure and dropped.
    /// </summary>
    private void Enqueue(PacketBatch batch, ReadOnlySpan<byte> packet, byte[] injectionAddress, Action<PacketBatch> flush)
    {
        if (!batch.TryAppend(packet, injectionAddress))
        {
            flush(batch);

            // A second failure right after an empty batch means the packet can't fit on its own.
            if (!batch.TryAppend(packet, injectionAddress))
            {
                Interlocked.Increment(ref droppedSendFailed);
                return;
            }
        }

        // Checksums are recomputed against the finished packet, after the address and port rewrites.
        injector!.CalcChecksumsSlot(batch, batch.Count - 1);
    }

    /// <summary>
    /// Redirects hotspot clients' DNS queries (UDP or TCP port 53) to the tunnel's resolver. A
    /// diverted packet is not passed on, so the query no longer takes the ICS path to the ISP.
    /// </summary>
    private void RunDns()
    {
        using var batch = new PacketBatch(BatchSize);
        using var toSend = new PacketBatch(BatchSize);

        while (!stopping)
        {
            if (!dnsHandle!.TryReceiveBatch(batch))
            {
                return;
            }

            toSend.Clear();

            for (var index = 0; index < batch.Count; index++)
            {
                ProcessDns(batch, index, toSend);
            }

            // Queued during a burst and flushed once, exactly like the outbound path.
            FlushOutbound(toSend);
        }
    }

    private void ProcessDns(PacketBatch received, int index, PacketBatch toSend)
    {
        var packet = received.PacketAt(index);
        var length = packet.Length;

        if (!Ipv4Packet.IsIpv4(packet, length) || !Ipv4Packet.IsFirstFragment(packet))
        {
            ReinjectSlot(received, index);
            return;
        }

        var source = Ipv4Packet.SourceAddress(packet);

        // Queries from the host's own hotspot address are reinjected, so the host keeps its normal
        // resolver path.
        if (source == hotspotGatewayAddress)
        {
            // The host's own queries are never redirected.
            ReinjectSlot(received, index);
            Interlocked.Increment(ref passedThrough);
            return;
        }

        if (!Ipv4Packet.TryGetSourcePort(packet, length, out var hotspotPort))
        {
            Interlocked.Increment(ref droppedNoTransport);
            return;
        }

        if (blocked)
        {
            Interlocked.Increment(ref droppedBlocked);
            return;
        }

        if (cutOffClients.Contains(source))
        {
            Interlocked.Increment(ref droppedCutOff);
            return;
        }

        var tunnelDns = CurrentTunnelDns();

        if (tunnelDns == 0)
        {
            // No tunnel resolver learned: the query is dropped.
            Interlocked.Increment(ref droppedDnsNoResolver);
            return;
        }

        var destination = Ipv4Packet.DestinationAddress(packet);
        var protocol = Ipv4Packet.Protocol(packet);
        Ipv4Packet.TryGetTcpFlags(packet, length, out var tcpFlags);

        // The original destination is always recorded as the mapped destination, so the reply is
        // rewritten back to the resolver the client asked, even if that equals the tunnel
        // resolver.
        if (!table.TryMapOutbound(protocol, source, hotspotPort, DateTimeOffset.UtcNow, out var tunnelPort, destination, tcpFlags, isDns: protocol == Ipv4Packet.ProtocolUdp))
        {
            Interlocked.Increment(ref droppedNoPort);
            return;
        }

        Interlocked.Add(ref CounterFor(source).BytesUp, length);

        // The MSS is not clamped on this path, unlike the outbound path.
        Ipv4Packet.SetSourceAddress(packet, tunnelAddress);
        Ipv4Packet.SetSourcePort(packet, length, tunnelPort);
        Ipv4Packet.SetDestinationAddress(packet, tunnelDns);
        Enqueue(toSend, packet, tunnelInjectionAddress!, FlushOutbound);

        Interlocked.Increment(ref dnsRedirected);
    }

    /// <summary>
    /// The tunnel's IPv4 resolver, from Windows.
    /// Cached briefly: the interface query is not per-packet work and the resolver changes rarely,
    /// while a per-packet query sits on the redirect path of every client DNS lookup.
    /// </summary>
    private uint CurrentTunnelDns()
    {
        var now = DateTimeOffset.UtcNow;

        // The read time is stored before the query. A failed query therefore also waits 15 s
        // before the next try instead of retrying on every packet. Callers on several threads may
        // occasionally query at once; the worst case is a duplicate query.
        if (now - tunnelDnsReadAt < TunnelDnsCacheLife)
        {
            return tunnelDnsAddress;
        }

        tunnelDnsReadAt = now;

        try
        {
            var resolver = TunnelDnsServers
                .Resolve(tunnelAdapterName)
                .FirstOrDefault(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            // A value of 0 means no IPv4 resolver. Callers treat 0 as absent, both in ProcessDns
            // and in the outbound check.
            var value = resolver is null ? 0u : Ipv4Packet.FromIpAddress(resolver);

            if (value != tunnelDnsAddress)
            {
                tunnelDnsAddress = value;
                log($"client DNS is being sent to {(value == 0 ? "(none available)" : Ipv4Packet.ToIpAddress(value).ToString())}");
            }

            return tunnelDnsAddress;
        }
        catch (Exception)
        {
            // Keep serving the last known address rather than opening a gap on a transient
            // interface-query failure.
            return tunnelDnsAddress;
        }
    }

    private void RunIpv6Blocker()
    {
        using var batch = new PacketBatch(BatchSize);
        var announced = false;

        while (!stopping)
        {
            // Received and deliberately not reinjected: IPv6 has no path through this NAT
            // (its port rewriting, checksums and addresses are all IPv4), so clients fall back
            // to IPv4 resolution and connection.
            if (!ipv6BlockerHandle!.TryReceiveBatch(batch))
            {
                return;
            }

            // Packets received on this handle are not reinjected, so they are dropped.
            Interlocked.Add(ref ipv6Blocked, batch.Count);

            if (!announced && batch.Count > 0)
            {
                announced = true;
                log("IPv6 was being forwarded for a client; that path is now blocked (the tunnel carries IPv4 only).");
            }
        }
    }

    /// <summary>
    /// Consumes packets ICS was about to forward to the ISP. It never reinjects them, so they are
    /// dropped.
    /// </summary>
    private void RunBlocker()
    {
        using var batch = new PacketBatch(BatchSize);
        var announced = false;

        while (!stopping)
        {
            if (!blockerHandle!.TryReceiveBatch(batch))
            {
                return;
            }

            Interlocked.Add(ref leakBlocked, batch.Count);

            if (!announced && batch.Count > 0)
            {
                announced = true;
                log("ICS was translating client traffic toward the ISP; that path is now blocked.");
            }
        }
    }

    /// <summary>
    /// DHCP must keep flowing or a hotspot client cannot obtain or renew a lease.
    /// </summary>
    private static bool IsDhcp(ReadOnlySpan<byte> packet, int length)
    {
        if (Ipv4Packet.Protocol(packet) != Ipv4Packet.ProtocolUdp)
        {
            return false;
        }

        // Ports 67 and 68 in either direction cover both the client's request and the server's
        // reply.
        return (Ipv4Packet.TryGetSourcePort(packet, length, out var sourcePort) && sourcePort is 67 or 68) ||
               (Ipv4Packet.TryGetDestinationPort(packet, length, out var destinationPort) && destinationPort is 67 or 68);
    }

    /// <summary>
    /// Unmodified packets (passthrough, DHCP) are re-sent; a failure is only counted.
    /// </summary>
    private void ReinjectSlot(PacketBatch batch, int index)
    {
        if (!injector!.TrySendSlot(batch, index))
        {
            Interlocked.Increment(ref droppedSendFailed);
        }
    }

    /// <summary>
    /// Drops client traffic instead of carrying it while connectivity is down, so nothing leaks to
    /// the ISP while the tunnel is unusable.
    /// </summary>
    public void SetBlocked(bool value)
    {
        if (blocked == value)
        {
            return;
        }

        blocked = value;
        log(value
            ? "fail-closed: client traffic is being dropped; ICS egress stays blocked"
            : "forwarding resumed: client traffic is being carried through the tunnel");
    }

    public bool IsBlocked => blocked;

    /// <summary>
    /// The clients the host has above the guest limit, which are dropped before a NAT mapping is spent on
    /// them and have every open flow closed at the moment they fall out of the allowed set.
    /// </summary>
    public void SetCutOffClients(IReadOnlySet<uint> addresses)
    {
        var previous = cutOffClients;

        // An unchanged set skips the work, so callers can push the set on every poll without
        // closing flows again.
        if (previous.SetEquals(addresses))
        {
            return;
        }

        // Published before flows are closed, so the workers stop mapping new flows for these
        // clients before the table is cleared.
        cutOffClients = addresses.ToFrozenSet();

        foreach (var address in addresses)
        {
            if (previous.Contains(address))
            {
                continue;
            }

            var removed = table.RemoveClient(address);
            log($"client {Ipv4Packet.ToIpAddress(address)} cut off; {removed} open flows closed");
        }

        foreach (var address in previous)
        {
            if (!addresses.Contains(address))
            {
                log($"client {Ipv4Packet.ToIpAddress(address)} reconnected to the internet");
            }
        }
    }

    /// <summary>
    /// Evicts flows idle past their timeout. It has to be driven from outside, because the NAT loops
    /// block in a WinDivert receive for as long as every guest is quiet.
    /// </summary>
    public void Maintain()
    {
        table.Expire(DateTimeOffset.UtcNow);
    }

    public void Dispose()
    {
        // Set first, so a worker whose receive fails during shutdown takes the quiet "stopped"
        // path and doesn't record a failure.
        stopping = true;

        // Shutting the handles down turns the workers' blocking receives into errors, so Dispose cannot hang.
        outboundHandle?.Shutdown();
        inboundHandle?.Shutdown();
        blockerHandle?.Shutdown();
        dnsHandle?.Shutdown();
        ipv6BlockerHandle?.Shutdown();

        foreach (var thread in workers)
        {
            // The join is bounded, so a stuck worker can't hang Dispose. The handles are then
            // disposed even if that thread is still alive.
            thread.Join(TimeSpan.FromSeconds(2));
        }

        outboundHandle?.Dispose();
        inboundHandle?.Dispose();
        blockerHandle?.Dispose();
        dnsHandle?.Dispose();
        ipv6BlockerHandle?.Dispose();
        // The injector is disposed last, after the workers that send through it have been given
        // time to exit.
        injector?.Dispose();
    }
}
