using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Platform.WindowsInterop.Clients;

/// <summary>
/// Asks a device's own multicast resolver for its name: a reverse-mapping (PTR) query for the address, sent
/// over UDP 5353 both unicast to the device and to the 224.0.0.251 multicast group, keeping whichever reply
/// comes back from the device.
/// </summary>
internal static class MdnsNameQuery
{
    private const int MdnsPort = 5353;

    /// <summary>DNS record type 12 is PTR — the record a reverse lookup answers with.</summary>
    private const int TypePointer = 12;

    private static readonly IPAddress MulticastGroup = IPAddress.Parse("224.0.0.251");

    /// <summary>The Windows Mobile Hotspot's gateway.</summary>
    private static readonly IPAddress HotspotGateway = IPAddress.Parse("192.168.137.1");

    internal static string? Query(IPAddress address, TimeSpan timeout)
    {
        try
        {
            using var client = new UdpClient(AddressFamily.InterNetwork);
            // Bound to an ephemeral port explicitly so the socket can receive before it sends
            // anything.
            client.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
            client.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;

            var query = BuildReversePointerQuery(address);
            // Unicast goes first and outside the multicast try, so a failure here abandons the
            // whole query.
            client.Send(query, query.Length, new IPEndPoint(address, MdnsPort));
            TrySendMulticast(client, query);

            return Listen(client, address, timeout);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Sends the query to the multicast group out of the hotspot's gateway interface.</summary>
    private static void TrySendMulticast(UdpClient client, byte[] query)
    {
        try
        {
            // Pins outgoing multicast to the hotspot interface; otherwise it may leave by the PC's
            // upstream adapter.
            client.Client.SetSocketOption(
                SocketOptionLevel.IP,
                SocketOptionName.MulticastInterface,
                HotspotGateway.GetAddressBytes());
            client.Send(query, query.Length, new IPEndPoint(MulticastGroup, MdnsPort));
        }
        catch
        {
            // Unicast was already sent; the multicast leg is only a bonus.
        }
    }

    private static string? Listen(UdpClient client, IPAddress address, TimeSpan timeout)
    {
        // Other devices may answer too, so read until the deadline rather than just once.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            byte[] response;
            try
            {
                response = client.Receive(ref remote);
            }
            catch (SocketException)
            {
                // A receive timeout surfaces as SocketException, ending the wait for all replies,
                // not just this one.
                return null;
            }

            // Only the device being asked is believed; answers from other hosts are skipped.
            if (!remote.Address.Equals(address))
            {
                continue;
            }

            if (ParseFirstPointerAnswer(response) is { } name)
            {
                return Trim(name);
            }
        }

        return null;
    }

    /// <summary>Drops the ".local" suffix of a multicast name.</summary>
    internal static string Trim(string name)
    {
        return name.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            ? name[..^".local".Length]
            : name;
    }

    /// <summary>The on-wire query: a fixed header (one question) then the reversed address spelled out as DNS labels.</summary>
    internal static byte[] BuildReversePointerQuery(IPAddress address)
    {
        var labels = ReverseName(address).Split('.');
        var packet = new List<byte>(48);
        // Twelve-byte header: ID 0, flags 0, one question, no answer, authority or additional
        // records.
        packet.AddRange(new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 });

        foreach (var label in labels)
        {
            packet.Add((byte)label.Length);
            packet.AddRange(Encoding.ASCII.GetBytes(label));
        }

        packet.Add(0);                              // end of the name itself
        packet.AddRange(new byte[] { 0, TypePointer });
        packet.AddRange(new byte[] { 0x80, 0x01 }); // class IN, with the unicast-response bit set

        return packet.ToArray();
    }

    internal static string ReverseName(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return $"{bytes[3]}.{bytes[2]}.{bytes[1]}.{bytes[0]}.in-addr.arpa";
    }

    /// <summary>Walks past the echoed question to the first answer record and returns its target, decoding name compression along the way.</summary>
    internal static string? ParseFirstPointerAnswer(byte[] response)
    {
        if (response.Length < 12)
        {
            return null;
        }

        // Big-endian 16-bit counts from header bytes 4–7.
        var answerCount = (response[6] << 8) | response[7];
        var questionCount = (response[4] << 8) | response[5];
        if (answerCount == 0)
        {
            return null;
        }

        var cursor = 12;
        for (var i = 0; i < questionCount; i++)
        {
            if (!SkipName(response, ref cursor))
            {
                return null;
            }

            // Not bounds-checked here; an overrun is caught by the checks in the answer loop.
            cursor += 4; // type + class
        }

        for (var i = 0; i < answerCount; i++)
        {
            if (!SkipName(response, ref cursor) || cursor + 10 > response.Length)
            {
                return null;
            }

            var type = (response[cursor] << 8) | response[cursor + 1];
            // Fixed part after the name: type (2), class (2), TTL (4), data length (2) = 10 bytes.
            var length = (response[cursor + 8] << 8) | response[cursor + 9];
            cursor += 10;

            if (type == TypePointer)
            {
                var nameCursor = cursor;
                return ReadName(response, ref nameCursor, depth: 0);
            }

            cursor += length;
        }

        return null;
    }

    private static bool SkipName(byte[] data, ref int cursor)
    {
        while (true)
        {
            if (cursor >= data.Length)
            {
                return false;
            }

            var length = data[cursor];
            if (length == 0)
            {
                cursor += 1;
                return true;
            }

            // Top two bits set marks a compression pointer, two bytes long.
            if ((length & 0xC0) == 0xC0)
            {
                cursor += 2; // a pointer, which always ends a name
                return true;
            }

            cursor += 1 + length;
        }
    }

    private static string? ReadName(byte[] data, ref int cursor, int depth)
    {
        // Caps pointer chasing at nine levels so a pointer loop cannot recurse forever.
        if (depth > 8)
        {
            return null;
        }

        var labels = new List<string>();
        while (true)
        {
            if (cursor >= data.Length)
            {
                return null;
            }

            var length = data[cursor];
            if (length == 0)
            {
                cursor += 1;
                break;
            }

            if ((length & 0xC0) == 0xC0)
            {
                if (cursor + 1 >= data.Length)
                {
                    return null;
                }

                // The low 14 bits are the offset from the packet start where the rest of the name
                // lives.
                var target = ((length & 0x3F) << 8) | data[cursor + 1];
                cursor += 2;
                var tail = ReadName(data, ref target, depth + 1);
                if (tail is null)
                {
                    // A broken tail keeps the labels read so far rather than discarding the whole
                    // name.
                    break;
                }

                labels.Add(tail);
                break;
            }

            if (cursor + 1 + length > data.Length)
            {
                return null;
            }

            labels.Add(Encoding.UTF8.GetString(data, cursor + 1, length));
            cursor += 1 + length;
        }

        return labels.Count == 0 ? null : string.Join(".", labels);
    }
}
