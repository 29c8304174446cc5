namespace Platform.WindowsInterop.Nat;

/// <summary>
/// The NAT association table: outbound <c>(proto, ip, port)</c> to an external port, and the
/// inverse map for returning traffic.
/// </summary>
/// <remarks>
/// No clock is read here — callers pass <c>now</c> in, so tests drive aging without waiting.
///
/// External ports are handed out from a single global cursor, skipping any port the protocol
/// already uses. Allocation is never random — it is deterministic under test and spreads load.
/// </remarks>
public sealed class NatTable
{
    private readonly NatTimeouts timeouts;
    private readonly object gate = new();
    private readonly Dictionary<FlowKey, Entry> outbound = [];
    private readonly Dictionary<int, Entry> inbound = [];
    private ushort nextPort;
    private long evicted;

    public ushort PortMin { get; }
    public ushort PortMax { get; }

    public NatTable(ushort portMin, ushort portMax, NatTimeouts? timeouts = null)
    {
        // PortMax is exclusive, as the cursor wraps before reaching it, so equal bounds would
        // leave no ports.
        if (portMax <= portMin)
        {
            throw new ArgumentOutOfRangeException(nameof(portMax), "The NAT port range is empty.");
        }
        PortMin = portMin;
        PortMax = portMax;
        nextPort = portMin;
        this.timeouts = timeouts ?? NatTimeouts.Default;
    }

    /// <summary>How many flows are currently mapped.</summary>
    public int Count
    {
        get
        {
            lock (gate)
            {
                return outbound.Count;
            }
        }
    }

    /// <summary>Associations reclaimed because the range filled before their timer ran out.</summary>
    public long Evicted => Interlocked.Read(ref evicted);

    /// <summary>
    /// Returns the external port for an outbound flow, creating the association when it is new.
    /// For TCP, <paramref name="tcpFlags"/> moves the state machine and
    /// <paramref name="redirectedFrom"/> records a proxy-port rewrite for later echoing.
    /// </summary>
    public bool TryMapOutbound(
        byte protocol,
        uint clientAddress,
        ushort clientPort,
        DateTimeOffset now,
        out ushort externalPort,
        uint redirectedFrom = 0,
        byte tcpFlags = 0,
        bool isDns = false)
    {
        var key = new FlowKey(protocol, clientAddress, clientPort);
        lock (gate)
        {
            // A flow that is already known keeps its external port. A non-zero redirect overwrites
            // the recorded one, while zero leaves it in place.
            if (outbound.TryGetValue(key, out var existing))
            {
                existing.LastSeen = now;
                externalPort = existing.ExternalPort;
                if (redirectedFrom != 0)
                {
                    existing.RedirectedFrom = redirectedFrom;
                }
                if (protocol == Ipv4Packet.ProtocolTcp)
                {
                    NoteOutboundTcp(existing, tcpFlags);
                }
                return true;
            }

            // A failed allocation means the protocol already uses every port in the range.
            if (!TryAllocatePort(protocol, out externalPort))
            {
                // Range exhausted: evict the association closest to expiring — the one that
                // would have aged out next anyway — rather than dropping a new flow.
                if (!EvictOne(protocol, now, out externalPort))
                {
                    return false;
                }
            }

            var entry = new Entry
            {
                Flow = key,
                ExternalPort = externalPort,
                LastSeen = now,
                RedirectedFrom = redirectedFrom,
                IsDns = isDns,
            };
            if (protocol == Ipv4Packet.ProtocolTcp)
            {
                NoteOutboundTcp(entry, tcpFlags);
            }
            // Both maps always hold the same Entry instance, so state and LastSeen updates made
            // through either direction are seen by the other.
            outbound[key] = entry;
            inbound[InboundKey(protocol, externalPort)] = entry;
            return true;
        }
    }

    /// <summary>The return path: the internal endpoint an inbound packet is addressed to.</summary>
    public bool TryMapInbound(
        byte protocol,
        ushort externalPort,
        DateTimeOffset now,
        out uint clientAddress,
        out ushort clientPort)
    {
        return TryMapInbound(protocol, externalPort, now, out clientAddress, out clientPort, out _);
    }

    /// <summary>
    /// As above, and also yields any recorded redirect so the gateway can restore the original
    /// port on the way back.
    /// </summary>
    public bool TryMapInbound(
        byte protocol,
        ushort externalPort,
        DateTimeOffset now,
        out uint clientAddress,
        out ushort clientPort,
        out uint redirectedFrom,
        byte tcpFlags = 0)
    {
        // Unlike TryMapOutbound, an unknown inbound port never creates an entry, so unsolicited
        // traffic gets no mapping.
        lock (gate)
        {
            if (inbound.TryGetValue(InboundKey(protocol, externalPort), out var entry))
            {
                entry.LastSeen = now;
                if (protocol == Ipv4Packet.ProtocolTcp)
                {
                    NoteInboundTcp(entry, tcpFlags);
                }
                clientAddress = entry.Flow.ClientAddress;
                clientPort = entry.Flow.ClientPort;
                redirectedFrom = entry.RedirectedFrom;
                return true;
            }
        }
        clientAddress = 0;
        clientPort = 0;
        redirectedFrom = 0;
        return false;
    }

    /// <summary>
    /// Reclaims every association past its timeout and returns how many were removed.
    /// </summary>
    public int Expire(DateTimeOffset now)
    {
        lock (gate)
        {
            // The candidates are copied with ToArray before removal because removing from the
            // dictionary during enumeration would throw.
            var expired = outbound.Values
                .Where(e => now - e.LastSeen > TimeoutOf(e))
                .ToArray();
            foreach (var entry in expired)
            {
                Remove(entry);
            }
            return expired.Length;
        }
    }

    /// <summary>
    /// Drops every association owned by the given client and returns how many were removed.
    /// </summary>
    public int RemoveClient(uint clientAddress)
    {
        lock (gate)
        {
            var owned = outbound.Values.Where(e => e.Flow.ClientAddress == clientAddress).ToArray();
            foreach (var entry in owned)
            {
                Remove(entry);
            }
            return owned.Length;
        }
    }

    private static void NoteOutboundTcp(Entry entry, byte flags)
    {
        // RST is checked first, so a segment carrying RST together with SYN or FIN counts as a
        // reset.
        if ((flags & Ipv4Packet.TcpRst) != 0)
        {
            EnterReset(entry);
        }
        else if ((flags & Ipv4Packet.TcpSyn) != 0 && (flags & Ipv4Packet.TcpAck) == 0)
        {
            entry.State = TcpState.Opening;
        }
        else if ((flags & Ipv4Packet.TcpFin) != 0)
        {
            entry.State = TcpState.Closing;
        }
        else if (entry.State == TcpState.Reset)
        {
            NoteLifeAfterReset(entry, outbound: true);
        }
    }

    private static void NoteInboundTcp(Entry entry, byte flags)
    {
        if ((flags & Ipv4Packet.TcpRst) != 0)
        {
            EnterReset(entry);
        }
        else if ((flags & Ipv4Packet.TcpFin) != 0)
        {
            entry.State = TcpState.Closing;
        }
        else if (entry.State == TcpState.Opening && (flags & Ipv4Packet.TcpAck) != 0)
        {
            entry.State = TcpState.Established;
        }
        else if (entry.State == TcpState.Reset)
        {
            NoteLifeAfterReset(entry, outbound: false);
        }
    }

    private static void EnterReset(Entry entry)
    {
        entry.State = TcpState.Reset;
        // Both flags are cleared on every RST, so recovery needs fresh traffic in both directions
        // after the latest reset.
        entry.OutAfterReset = false;
        entry.InAfterReset = false;
    }

    /// <summary>
    /// An RST is not terminal — traffic continuing in both directions after it recovers the
    /// flow, and a later FIN supersedes the reset entirely.
    /// </summary>
    private static void NoteLifeAfterReset(Entry entry, bool outbound)
    {
        if (outbound)
        {
            entry.OutAfterReset = true;
        }
        else
        {
            entry.InAfterReset = true;
        }
        if (entry.OutAfterReset && entry.InAfterReset)
        {
            entry.State = TcpState.Established;
        }
    }

    /// <summary>
    /// A TCP entry still in Opening, the default enum value, uses the opening timeout. Any protocol
    /// that is not TCP or UDP falls back to the ICMP timeout.
    /// </summary>
    private TimeSpan TimeoutOf(Entry entry) => entry.Flow.Protocol switch
    {
        Ipv4Packet.ProtocolTcp => entry.State switch
        {
            TcpState.Established => timeouts.TcpEstablished,
            TcpState.Closing => timeouts.TcpClosing,
            TcpState.Reset => timeouts.TcpReset,
            _ => timeouts.TcpOpening,
        },
        Ipv4Packet.ProtocolUdp => entry.IsDns ? timeouts.Dns : timeouts.Udp,
        _ => timeouts.Icmp,
    };

    private bool EvictOne(byte protocol, DateTimeOffset now, out ushort freedPort)
    {
        freedPort = 0;
        Entry? candidate = null;
        var candidateExpiry = DateTimeOffset.MaxValue;
        // Eviction only looks at the requesting protocol, because ports are tracked per protocol
        // and only a port of that protocol can be reused.
        foreach (var entry in outbound.Values)
        {
            if (entry.Flow.Protocol != protocol)
            {
                continue;
            }
            var expiry = entry.LastSeen + TimeoutOf(entry);
            if (expiry < candidateExpiry)
            {
                candidate = entry;
                candidateExpiry = expiry;
            }
        }
        if (candidate == null)
        {
            return false;
        }
        Remove(candidate);
        freedPort = candidate.ExternalPort;
        // An entry whose expiry has already passed is only reclaimed in advance of Expire and does
        // not count as an eviction.
        if (candidateExpiry > now)
        {
            // Reclaimed early — observable so a headroom regression is not silent.
            Interlocked.Increment(ref evicted);
        }
        return true;
    }

    private void Remove(Entry entry)
    {
        outbound.Remove(entry.Flow);
        inbound.Remove(InboundKey(entry.Flow.Protocol, entry.ExternalPort));
    }

    /// <summary>
    /// The protocol goes in the upper 16 bits and the port in the lower 16. For example TCP port
    /// 1000 gives 6 &lt;&lt; 16 | 1000 = 394216, so equal port numbers on different protocols never
    /// collide.
    /// </summary>
    private static int InboundKey(byte protocol, ushort port) => protocol << 16 | port;

    /// <summary>
    /// The next port from the global cursor that the protocol is not already using externally.
    /// </summary>
    private bool TryAllocatePort(byte protocol, out ushort port)
    {
        var span = PortMax - PortMin;
        // The loop makes at most PortMax - PortMin attempts, which is one full pass over the range
        // from wherever the cursor currently sits.
        for (var i = 0; i < span; i++)
        {
            var candidate = nextPort;
            // The cursor is shared by every protocol and wraps to PortMin before reaching PortMax.
            // For example with a range of 1000–1003 it yields 1000, 1001, 1002, 1000.
            nextPort = nextPort + 1 >= PortMax ? PortMin : (ushort)(nextPort + 1);
            if (!inbound.ContainsKey(InboundKey(protocol, candidate)))
            {
                port = candidate;
                return true;
            }
        }
        port = 0;
        return false;
    }

    private readonly record struct FlowKey(byte Protocol, uint ClientAddress, ushort ClientPort);

    private enum TcpState : byte
    {
        Opening,
        Established,
        Closing,
        Reset,
    }

    private sealed class Entry
    {
        public required FlowKey Flow { get; init; }
        public required ushort ExternalPort { get; init; }
        public DateTimeOffset LastSeen { get; set; }
        public TcpState State { get; set; }
        public bool IsDns { get; init; }
        public bool OutAfterReset { get; set; }
        public bool InAfterReset { get; set; }
        public uint RedirectedFrom { get; set; }
    }
}
