using System.Text;

namespace Platform.WindowsInterop.Clients;

/// <summary>
/// Reads an ordinary BOOTP/DHCP packet captured from the hotspot, for the two fields it can name a device by.
/// </summary>
internal static class DhcpIdentity
{
    /// <summary>The fixed BOOTP header is this many bytes; the DHCP option block follows it.</summary>
    private const int OptionsOffset = 240;

    private const byte HostName = 12;
    private const byte ClientFqdn = 81;
    private const byte End = 255;
    private const byte Pad = 0;

    /// <summary>The client's own 48-bit address, as 12 hex digits starting at BOOTP offset 28 — the CLIENT hardware address (chaddr), always present, unaffected by options.</summary>
    /// <remarks>A client that is not yet configured sends 0.0.0.0 as its source, so without this there would be no way to tell two of them apart — and a name heard from one must not be filed against the other.</remarks>
    internal static string? ReadClientMac(byte[] packet)
    {
        // chaddr starts at 28; 34 bytes are needed to read its first six.
        if (packet.Length < 34)
        {
            return null;
        }

        var mac = Convert.ToHexString(packet, 28, 6);
        // An all-zero hardware address identifies nobody and is treated as absent.
        return mac == "000000000000" ? null : mac;
    }

    /// <summary>
    /// The device's own name: option 12 (Host Name) first, then the host portion of RFC 4702 option 81
    /// (Client FQDN).
    /// </summary>
    internal static string? ReadHostName(byte[] packet)
    {
        var option = Clean(ReadOption(packet, HostName));
        if (option is not null)
        {
            return option;
        }

        // Three bytes or fewer means flags with no name, so the option is skipped.
        if (ReadOption(packet, ClientFqdn) is not { Length: > 3 } fqdn)
        {
            return null;
        }

        // Option 81 is three flag/RCODE bytes followed by the domain name.
        return Clean(fqdn[3..]);
    }

    /// <summary>The first option with the given code, or null — located by walking the block, so no fixed offset is trusted.</summary>
    internal static byte[]? ReadOption(byte[] packet, byte wanted)
    {
        foreach (var (code, value) in ReadAllOptions(packet))
        {
            if (code == wanted)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>Every option in the block, stopping at End and at anything that would not fit.</summary>
    internal static IEnumerable<(byte Code, byte[] Value)> ReadAllOptions(byte[] packet)
    {
        var offset = OptionsOffset;
        while (offset < packet.Length)
        {
            // Pad and End are single bytes with no length byte; every other code has one.
            var code = packet[offset++];
            if (code == End)
            {
                yield break;
            }

            if (code == Pad)
            {
                continue;
            }

            if (offset >= packet.Length)
            {
                yield break;
            }

            var length = packet[offset++];
            // A length that runs past the packet ends the walk instead of returning a truncated
            // value.
            if (offset + length > packet.Length)
            {
                yield break;
            }

            yield return (code, packet[offset..(offset + length)]);
            offset += length;
        }
    }

    /// <summary>
    /// Keeps printable ASCII, turns anything else into a dot, and returns only the first label.
    /// </summary>
    /// <remarks>
    /// The generic "android-dhcp-..." placeholder names nothing and is treated as absent.
    /// </remarks>
    internal static string? Clean(byte[]? value)
    {
        if (value is null || value.Length == 0)
        {
            return null;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var b in value)
        {
            if (b is >= 32 and < 127)
            {
                builder.Append((char)b);
            }
            else if (builder.Length > 0)
            {
                // Non-printables become dots, but leading ones are dropped so a name does not
                // start empty.
                builder.Append('.');
            }
        }

        // Example: "\0phone.lan\0" yields "phone.lan", then "phone" after the label split.
        var name = builder.ToString().Trim('.', ' ');
        if (name.Length == 0)
        {
            return null;
        }

        // The generic Android placeholder is never worth showing.
        if (name.StartsWith("android-dhcp", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var dot = name.IndexOf('.');
        var label = dot > 0 ? name[..dot] : name;
        return label.Length == 0 ? null : label;
    }
}
