/*
 * Turns wg-quick text into a WireGuardParsedConfig in one pass over its lines, throwing
 * FormatException at the first bad section, line or value. Parse tracks the current header: key
 * lines before the first [Peer] fill the interface values, and each [Peer] header adds a
 * PeerBuilder that takes the key lines after it. Small helpers check each key, number, port and
 * endpoint as it is read. The private key, and each peer's public key, are required only once the
 * last line is read, the latter as Build turns each builder into a record.
 */
using System.Globalization;
using System.Net;

namespace Service.WireGuard.Profiles;

/// <summary>
/// Reads a wg-quick <c>.conf</c>: one [Interface] section and any number of [Peer] sections of
/// <c>Key = Value</c> lines, with <c>#</c> comments. Keys are Base64 and decode to 32 bytes; a
/// malformed key, port or line throws FormatException. Keys this app does not use (MTU, Table,
/// PreUp and the like) are passed over.
/// </summary>
public static class WireGuardConfigParser
{
    private const int KeyLength = 32;

    public static WireGuardParsedConfig Parse(string configText)
    {
        ArgumentNullException.ThrowIfNull(configText);

        byte[]? privateKey = null;
        // Stays 0 when ListenPort is absent, although ParsePort refuses an explicit 0.
        ushort listenPort = 0;
        var addresses = new List<string>();
        var dnsServers = new List<string>();
        var peers = new List<PeerBuilder>();
        // Null until the first [Peer] header; once set, every key line goes to the peer switch
        // below.
        PeerBuilder? peer = null;
        // Null before any header, so a key line above the first header throws.
        string? section = null;

        foreach (var rawLine in configText.Split('\n'))
        {
            var hash = rawLine.IndexOf('#');
            var line = (hash >= 0 ? rawLine[..hash] : rawLine).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Each [Peer] header adds a fresh builder, so an empty [Peer] section still
                // becomes a peer, and Build then throws for its missing PublicKey.
                section = line[1..^1].Trim();
                if (section.Equals("Peer", StringComparison.OrdinalIgnoreCase))
                {
                    peer = new PeerBuilder();
                    peers.Add(peer);
                }
                else if (!section.Equals("Interface", StringComparison.OrdinalIgnoreCase))
                {
                    throw new FormatException($"Unknown section [{section}].");
                }

                continue;
            }

            var equals = line.IndexOf('=');
            // Rejects both a line with no '=' and one starting with '='. Only the first '='
            // splits, so 'PrivateKey = abc=' keeps the trailing Base64 padding in the value.
            if (equals <= 0 || section is null)
            {
                throw new FormatException($"Not a 'Key = Value' line inside a section: '{line}'.");
            }

            // Keys are matched without regard to case; values keep theirs.
            var key = line[..equals].Trim().ToLowerInvariant();
            var value = line[(equals + 1)..].Trim();

            if (peer is null)
            {
                switch (key)
                {
                    case "privatekey": privateKey = ParseKey(value, "PrivateKey"); break;
                    case "listenport": listenPort = ParsePort(value, "ListenPort"); break;
                    case "address": addresses.AddRange(SplitList(value)); break;
                    // Entries that are not addresses are DNS search domains, not servers.
                    case "dns": dnsServers.AddRange(SplitList(value).Where(entry => IPAddress.TryParse(entry, out _))); break;
                }

                continue;
            }

            switch (key)
            {
                case "publickey": peer.PublicKey = ParseKey(value, "PublicKey"); break;
                case "presharedkey": peer.PresharedKey = ParseKey(value, "PresharedKey"); break;
                case "endpoint": (peer.EndpointHost, peer.EndpointPort) = ParseEndpoint(value); break;
                // AllowedIPs accumulate across lines, while a repeated single-valued key
                // overwrites the earlier value.
                case "allowedips": peer.AllowedIPs.AddRange(SplitList(value)); break;
                case "persistentkeepalive":
                    // 'off' becomes 0; otherwise any number from 0 to 65535 is taken, 0 included,
                    // unlike ports.
                    peer.PersistentKeepalive = value.Equals("off", StringComparison.OrdinalIgnoreCase) ? (ushort)0 : ParseNumber(value, "PersistentKeepalive");
                    break;
            }
        }

        // Checked only after the loop, so PrivateKey may sit anywhere before the first [Peer].
        if (privateKey is null)
        {
            throw new FormatException("The [Interface] section has no PrivateKey.");
        }

        return new WireGuardParsedConfig(
            privateKey,
            listenPort,
            addresses.ToArray(),
            dnsServers.ToArray(),
            peers.Select(builder => builder.Build()).ToArray());
    }

    /// <summary>
    /// 'a, ,b' yields 'a' and 'b': entries are trimmed, then empty ones are dropped.
    /// </summary>
    private static IEnumerable<string> SplitList(string value)
        => value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    private static byte[] ParseKey(string value, string name)
    {
        var bytes = new byte[KeyLength];
        // A key decoding to more than 32 bytes fails for lack of room, and a shorter one fails the
        // written check; a 32-byte key is 44 characters with its '=' padding.
        if (!Convert.TryFromBase64String(value, bytes, out var written) || written != KeyLength)
        {
            throw new FormatException($"{name} is not a Base64 WireGuard key of {KeyLength} bytes.");
        }

        return bytes;
    }

    /// <summary>
    /// NumberStyles.None takes digits only, so signs, spaces and '+5' fail, and 65536 fails by
    /// overflowing ushort.
    /// </summary>
    private static ushort ParseNumber(string value, string name)
        => ushort.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new FormatException($"{name} '{value}' is not a number from 0 to 65535.");

    private static ushort ParsePort(string value, string name)
    {
        var port = ParseNumber(value, name);
        return port != 0 ? port : throw new FormatException($"{name} must not be 0.");
    }

    /// <summary>
    /// "host:port", "1.2.3.4:port" or "[v6 address]:port".
    /// </summary>
    private static (string Host, ushort Port) ParseEndpoint(string value)
    {
        // The last colon separates the port: '[fd00::1]:51820' gives host 'fd00::1', while
        // 'fd00::1:51820' leaves a colon in the host and throws below. A value starting with ':'
        // has no host and is rejected here.
        var colon = value.LastIndexOf(':');
        if (colon <= 0)
        {
            throw new FormatException($"Endpoint '{value}' has no port.");
        }

        var host = value[..colon];
        if (host.StartsWith('[') && host.EndsWith(']'))
        {
            host = host[1..^1];
        }
        else if (host.Contains(':'))
        {
            throw new FormatException($"Endpoint '{value}': an IPv6 address must be in brackets.");
        }

        // '[]:51820' strips to an empty host and is refused.
        return host.Length > 0
            ? (host, ParsePort(value[(colon + 1)..], "Endpoint port"))
            : throw new FormatException($"Endpoint '{value}' has no host.");
    }

    /// <summary>
    /// Gathers one [Peer]'s values as its lines arrive; nothing is checked for completeness until
    /// Build.
    /// </summary>
    private sealed class PeerBuilder
    {
        public byte[]? PublicKey;
        public byte[] PresharedKey = new byte[KeyLength];
        public string? EndpointHost;
        public ushort EndpointPort;
        public ushort PersistentKeepalive;
        public readonly List<string> AllowedIPs = [];

        public WireGuardParsedPeer Build() => new(
            PublicKey ?? throw new FormatException("A [Peer] section has no PublicKey."),
            PresharedKey,
            EndpointHost,
            EndpointPort,
            PersistentKeepalive,
            AllowedIPs.ToArray());
    }
}

/// <summary>
/// A parsed wg-quick file; keys are raw bytes, addresses and AllowedIPs stay in CIDR text.
/// </summary>
public sealed record WireGuardParsedConfig(
    byte[] PrivateKeyBytes,
    ushort ListenPort,
    string[] Addresses,
    string[] DnsServers,
    WireGuardParsedPeer[] Peers);

/// <summary>
/// PresharedKeyBytes is all zero when the peer has none; EndpointHost is null when it has no
/// Endpoint.
/// </summary>
public sealed record WireGuardParsedPeer(
    byte[] PublicKeyBytes,
    byte[] PresharedKeyBytes,
    string? EndpointHost,
    ushort EndpointPort,
    ushort PersistentKeepalive,
    string[] AllowedIPs);
