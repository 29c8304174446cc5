using System.Buffers.Binary;
using System.Net;

namespace Platform.WindowsInterop.Nat;

/// <summary>
/// IPv4 header and L4 accessors for the NAT gateway, operating on raw buffers.
/// </summary>
/// <remarks>
/// NAT changes nothing but the five-tuple, so these helpers read and write only the fields
/// they are asked for, straight in the buffer.
/// </remarks>
public static class Ipv4Packet
{
    public const byte ProtocolIcmp = 1;
    public const byte ProtocolTcp = 6;
    public const byte ProtocolUdp = 17;

    public const byte TcpFin = 0x01;
    public const byte TcpSyn = 0x02;
    public const byte TcpRst = 0x04;
    public const byte TcpAck = 0x10;

    /// <summary>
    /// True when the buffer holds at least a minimal IPv4 header whose length fits the packet.
    /// </summary>
    public static bool IsIpv4(ReadOnlySpan<byte> packet, int length)
    {
        // Both bounds are checked because the span can be longer than the valid byte count, and
        // every later read of the first 20 bytes relies on this.
        if (length < 20 || packet.Length < 20)
        {
            return false;
        }
        if (packet[0] >> 4 != 4)
        {
            return false;
        }
        // The IHL nibble counts 32-bit words, so 5 gives 20 bytes and 15 gives 60; a value under 5
        // cannot hold the fixed header.
        var header = HeaderLength(packet);
        return header >= 20 && header <= length;
    }

    /// <summary>Length in bytes of the IPv4 header, including options.</summary>
    public static int HeaderLength(ReadOnlySpan<byte> packet)
    {
        // For example a first byte of 0x45 gives 5 * 4 = 20 bytes, and 0x46 gives 24 when one
        // option word is present.
        return (packet[0] & 0x0F) * 4;
    }

    public static byte Protocol(ReadOnlySpan<byte> packet)
    {
        return packet[9];
    }

    public static uint SourceAddress(ReadOnlySpan<byte> packet)
    {
        return BinaryPrimitives.ReadUInt32BigEndian(packet[12..]);
    }

    public static uint DestinationAddress(ReadOnlySpan<byte> packet)
    {
        return BinaryPrimitives.ReadUInt32BigEndian(packet[16..]);
    }

    public static void SetSourceAddress(Span<byte> packet, uint value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(packet[12..], value);
    }

    public static void SetDestinationAddress(Span<byte> packet, uint value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(packet[16..], value);
    }

    /// <summary>True for the first fragment of a datagram, which alone carries the L4 header.</summary>
    public static bool IsFirstFragment(ReadOnlySpan<byte> packet)
    {
        // The low 13 bits are the fragment offset and the top three bits are flags, so the More
        // Fragments bit does not count against the first fragment.
        return (BinaryPrimitives.ReadUInt16BigEndian(packet[6..]) & 0x1FFF) == 0;
    }

    /// <summary>
    /// The L4 source port for TCP/UDP, or the echo identifier for ICMP.
    /// </summary>
    public static bool TryGetSourcePort(ReadOnlySpan<byte> packet, int length, out ushort port)
    {
        port = 0;
        var headerLength = HeaderLength(packet);
        switch (Protocol(packet))
        {
            case ProtocolTcp or ProtocolUdp:
                // TCP and UDP both start with source then destination port, so four bytes after
                // the IP header are enough for either.
                if (length < headerLength + 4)
                {
                    return false;
                }
                port = BinaryPrimitives.ReadUInt16BigEndian(packet[headerLength..]);
                return true;
            case ProtocolIcmp:
                // Echo request/reply only.
                if (length < headerLength + 8)
                {
                    return false;
                }
                // Only echo reply (0) and echo request (8) take part, and their identifier at
                // offset 4 stands in for the port. Other ICMP types report no port.
                var type = packet[headerLength];
                if (type != 0 && type != 8)
                {
                    return false;
                }
                port = BinaryPrimitives.ReadUInt16BigEndian(packet[(headerLength + 4)..]);
                return true;
            default:
                return false;
        }
    }

    /// <summary>The L4 destination port for TCP/UDP, or the echo identifier for ICMP.</summary>
    public static bool TryGetDestinationPort(ReadOnlySpan<byte> packet, int length, out ushort port)
    {
        port = 0;
        var headerLength = HeaderLength(packet);
        switch (Protocol(packet))
        {
            case ProtocolTcp or ProtocolUdp:
                if (length < headerLength + 4)
                {
                    return false;
                }
                port = BinaryPrimitives.ReadUInt16BigEndian(packet[(headerLength + 2)..]);
                return true;
            case ProtocolIcmp:
                if (length < headerLength + 8)
                {
                    return false;
                }
                var type = packet[headerLength];
                if (type != 0 && type != 8)
                {
                    return false;
                }
                port = BinaryPrimitives.ReadUInt16BigEndian(packet[(headerLength + 4)..]);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Rewrites the L4 source port. The caller owns the checksum work — this deliberately does
    /// none.
    /// </summary>
    public static void SetSourcePort(Span<byte> packet, int length, ushort port)
    {
        // These methods do nothing for any protocol other than TCP, UDP or ICMP, and they also do
        // nothing when the buffer is too short. The caller gets no error in either case.
        var headerLength = HeaderLength(packet);
        switch (Protocol(packet))
        {
            case ProtocolTcp or ProtocolUdp:
                if (length < headerLength + 4)
                {
                    return;
                }
                BinaryPrimitives.WriteUInt16BigEndian(packet[headerLength..], port);
                return;
            case ProtocolIcmp:
                // ICMP has no ports: the query identifier at header offset 4 plays the role.
                if (length >= headerLength + 8)
                {
                    BinaryPrimitives.WriteUInt16BigEndian(packet[(headerLength + 4)..], port);
                }
                return;
        }
    }

    /// <summary>Rewrites the L4 destination port, leaving the checksum to the caller.</summary>
    public static void SetDestinationPort(Span<byte> packet, int length, ushort port)
    {
        var headerLength = HeaderLength(packet);
        switch (Protocol(packet))
        {
            case ProtocolTcp or ProtocolUdp:
                if (length < headerLength + 4)
                {
                    return;
                }
                BinaryPrimitives.WriteUInt16BigEndian(packet[(headerLength + 2)..], port);
                return;
            case ProtocolIcmp:
                if (length >= headerLength + 8)
                {
                    BinaryPrimitives.WriteUInt16BigEndian(packet[(headerLength + 4)..], port);
                }
                return;
        }
    }

    /// <summary>
    /// Lowers the MSS option of a TCP SYN to <paramref name="maxSegmentSize"/> when it is larger.
    /// </summary>
    public static void ClampTcpMss(Span<byte> packet, int length, ushort maxSegmentSize)
    {
        if (Protocol(packet) != ProtocolTcp)
        {
            return;
        }
        var headerLength = HeaderLength(packet);
        // A TCP header of 20 bytes has to fit so that the flags at offset 13 and the data offset
        // at offset 12 can be read.
        if (length < headerLength + 20)
        {
            return;
        }
        if ((packet[headerLength + 13] & TcpSyn) == 0)
        {
            return; // only the opening segment negotiates
        }
        // The high nibble of byte 12 is the TCP header length in 32-bit words. For example 0x80
        // gives 8 * 4 = 32 bytes, which leaves 12 bytes of options.
        var dataOffset = (packet[headerLength + 12] >> 4) * 4;
        // A data offset of 20 or less means there is no room for options, and a header that runs
        // past the buffer is left alone.
        if (dataOffset <= 20 || length < headerLength + dataOffset)
        {
            return;
        }
        // The scan is bounded by the TCP header end rather than the packet length, so payload
        // bytes are never read as options.
        var option = headerLength + 20;
        var end = headerLength + dataOffset;
        while (option < end)
        {
            var kind = packet[option];
            if (kind == 0)
            {
                return; // end of options
            }
            if (kind == 1)
            {
                option++; // no-op
                continue;
            }
            // Every option except kinds 0 and 1 has a length byte, so a kind in the last byte
            // cannot be parsed.
            if (option + 1 >= end)
            {
                return;
            }
            var size = packet[option + 1];
            // The declared size covers the kind and length bytes. A value under 2 would keep the
            // cursor from moving, and a value running past the end would go out of bounds.
            if (size < 2 || option + size > end)
            {
                return; // malformed option — leave the packet alone
            }
            // MSS is kind 2 with a fixed length of 4. Only the first MSS option is considered, and
            // a value that is already small enough is not raised.
            if (kind == 2 && size == 4)
            {
                var current = BinaryPrimitives.ReadUInt16BigEndian(packet[(option + 2)..]);
                if (current > maxSegmentSize)
                {
                    BinaryPrimitives.WriteUInt16BigEndian(packet[(option + 2)..], maxSegmentSize);
                }
                return;
            }
            option += size;
        }
    }

    /// <summary>TCP flags byte: FIN/SYN/RST/PSH/ACK/URG/ECE/CWR.</summary>
    public static bool TryGetTcpFlags(ReadOnlySpan<byte> packet, int length, out byte flags)
    {
        flags = 0;
        if (Protocol(packet) != ProtocolTcp)
        {
            return false;
        }
        var headerLength = HeaderLength(packet);
        // The span length is checked as well as the length argument because only this accessor
        // reads the flags from a buffer that may be shorter than the claimed length.
        if (length < headerLength + 20 || packet.Length < headerLength + 20)
        {
            return false;
        }
        flags = packet[headerLength + 13];
        return true;
    }

    public static IPAddress ToIpAddress(uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        return new IPAddress(bytes);
    }

    public static uint FromIpAddress(IPAddress address)
    {
        Span<byte> bytes = stackalloc byte[4];
        // This rejects IPv6 addresses, because they write 16 bytes and fail on a 4-byte span.
        if (!address.TryWriteBytes(bytes, out var written) || written != 4)
        {
            throw new ArgumentException("Expected an IPv4 address.", nameof(address));
        }
        return BinaryPrimitives.ReadUInt32BigEndian(bytes);
    }
}
