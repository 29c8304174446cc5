using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Platform.WindowsInterop.Clients;

/// <summary>
/// The NetBIOS name-service node status request ("adapter status", NBSTAT — RFC 1002 §4.2.18): the same
/// packet <c>nbtstat -A</c> sends, to UDP 137 on the device.
/// </summary>
/// <remarks>
/// Returns the first unique workstation name in the device's name table. <see cref="DeviceNameResolver"/>
/// asks the device's multicast resolver first and falls back to reverse DNS after this one.
/// </remarks>
internal static class NetBiosNameQuery
{
    private const int NetBiosPort = 137;

    /// <summary>Byte offset of the number-of-names field inside a node status response.</summary>
    private const int NameTableOffset = 56;

    /// <summary>Suffix 0x00 is the workstation name.</summary>
    private const byte WorkstationSuffix = 0x00;

    internal static string? Query(IPAddress address, TimeSpan timeout)
    {
        try
        {
            using var client = new UdpClient(AddressFamily.InterNetwork);
            client.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;

            // Fixed transaction ID; replies are matched by source address, not by this ID.
            var request = BuildNodeStatusRequest(transactionId: 0x4E42);
            client.Send(request, request.Length, new IPEndPoint(address, NetBiosPort));

            var remote = new IPEndPoint(IPAddress.Any, 0);
            var response = client.Receive(ref remote);
            return remote.Address.Equals(address) ? ParseNodeStatus(response) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A node status request is a normal NBNS frame that carries the wildcard name "*": one question
    /// (type NBSTAT, class IN) and nothing else.
    /// </summary>
    internal static byte[] BuildNodeStatusRequest(ushort transactionId)
    {
        // Header 12, length byte 1, encoded name 32, root terminator 1, type and class 4: 50
        // bytes.
        var packet = new byte[12 + 1 + 32 + 1 + 4];
        packet[0] = (byte)(transactionId >> 8);
        packet[1] = (byte)transactionId;
        packet[5] = 1;
        // 0x20 is the length of the 32-character encoded name.
        packet[12] = 0x20;
        EncodeName("*", packet, 13);
        packet[45] = 0x00;
        // Type 0x21 is NBSTAT; byte 49 sets class 1, IN.
        packet[47] = 0x21;
        packet[49] = 0x01;
        return packet;
    }

    /// <summary>First-level NetBIOS encoding (RFC 1002 §4.1): every byte of the 16-byte label is split into
    /// two letters on the wire, so "*" goes out as "CKAA...".</summary>
    internal static void EncodeName(string name, byte[] into, int offset)
    {
        var label = new byte[16];
        // Names longer than 16 are cut; shorter ones are padded with zero bytes, which encode as
        // "AA".
        for (var i = 0; i < name.Length && i < 16; i++)
        {
            label[i] = (byte)name[i];
        }

        for (var i = 0; i < 16; i++)
        {
            // Each nibble becomes 'A' plus its value: '*' (0x2A) becomes "CK".
            into[offset + (i * 2)] = (byte)(0x41 + (label[i] >> 4));
            into[offset + (i * 2) + 1] = (byte)(0x41 + (label[i] & 0x0F));
        }
    }

    internal static string? ParseNodeStatus(byte[] response)
    {
        if (response.Length <= NameTableOffset)
        {
            return null;
        }

        var answerCount = (response[6] << 8) | response[7];
        if (answerCount == 0)
        {
            return null;
        }

        // Example: a count of 3 means three 18-byte entries starting at offset 57.
        var count = response[NameTableOffset];
        var cursor = NameTableOffset + 1;

        for (var i = 0; i < count; i++)
        {
            if (cursor + 18 > response.Length)
            {
                break;
            }

            // Each entry is 15 name bytes, one suffix byte, then two flag bytes; the high flag bit
            // marks a group name.
            var suffix = response[cursor + 15];
            var flags = (response[cursor + 16] << 8) | response[cursor + 17];
            var isGroup = (flags & 0x8000) != 0;

            if (suffix == WorkstationSuffix && !isGroup)
            {
                // Names are space-padded to 15 bytes, so trailing padding is trimmed.
                var name = Encoding.ASCII.GetString(response, cursor, 15).TrimEnd(' ', '\0');
                if (name.Length > 0)
                {
                    return name;
                }
            }

            cursor += 18;
        }

        return null;
    }
}
