using System.Net;
using System.Numerics;
using System.Runtime.InteropServices;
using Service.WireGuard.Profiles;

namespace Platform.WindowsInterop.WireGuard;

internal static class WireGuardConfigBuffer
{
    // sizeof(WIREGUARD_INTERFACE) = 80 on x64
    private const int InterfaceSize = 80;

    // sizeof(WIREGUARD_PEER) = 136 on x64
    private const int PeerSize = 136;

    // sizeof(WIREGUARD_ALLOWED_IP) = 24 on x64
    private const int AllowedIpSize = 24;

    private const ushort AfInet = 2;
    private const ushort AfInet6 = 23;

    // Field byte offsets within the WIREGUARD_INTERFACE struct (x64 layout)
    private const int InterfacePeersCountOffset = 72;  // DWORD PeersCount

    // Field byte offsets within an individual WIREGUARD_PEER struct (x64 layout)
    private const int PeerPublicKeyOffset      = 8;
    private const int PeerPresharedKeyOffset   = 40;
    private const int PeerKeepaliveOffset      = 72;
    private const int PeerEndpointOffset       = 76;
    private const int PeerLastHandshakeOffset  = 120;  // FILETIME (x64 natural alignment)
    private const int PeerAllowedIpsCountOffset = 128;

    // Builds the WireGuardSetConfiguration buffer from a parsed config. Endpoint
    // and AllowedIPs entries may be invalid, so this throws FormatException on them.
    /// <returns>pointer + byte count of the buffer for WireGuardSetConfiguration</returns>
    internal static (nint Ptr, uint Size) Build(WireGuardParsedConfig config)
    {
        // Calculate total buffer size.
        int totalAllowedIps = config.Peers.Sum(p => p.AllowedIPs.Length);
        // The layout is the interface header, then each peer directly followed by its own
        // allowed-IP entries. Example: one peer with two AllowedIPs is 80 + 136 + 2 × 24 = 264
        // bytes.
        int totalSize = InterfaceSize
            + config.Peers.Length * PeerSize
            + totalAllowedIps * AllowedIpSize;

        // The array starts zero-filled, so fields never written stay zero: padding, LastHandshake,
        // and the endpoint when a peer has no host.
        var buf = new byte[totalSize];

        // Interface flags: HasPrivateKey | ReplacePeers, plus HasListenPort when a port is set.
        var interfaceFlags = WireGuardInterfaceFlags.HasPrivateKey | WireGuardInterfaceFlags.ReplacePeers;
        if (config.ListenPort != 0)
        {
            interfaceFlags |= WireGuardInterfaceFlags.HasListenPort;
        }

        WriteUInt32(buf, 0, (uint)interfaceFlags);
        WriteUInt16(buf, 4, config.ListenPort);
        // The private key starts at offset 6, right after the 2-byte listen port. Array.Copy
        // throws if PrivateKeyBytes has fewer than 32 bytes.
        Array.Copy(config.PrivateKeyBytes, 0, buf, 6, 32);
        WriteUInt32(buf, InterfacePeersCountOffset, (uint)config.Peers.Length);

        int offset = InterfaceSize;
        foreach (WireGuardParsedPeer peer in config.Peers)
        {
            // Peer flags: HasPublicKey | ReplaceAllowedIPs, plus the optional fields present.
            var peerFlags = WireGuardPeerFlags.HasPublicKey | WireGuardPeerFlags.ReplaceAllowedIPs;
            // An all-zero preshared key counts as none, so HasPresharedKey stays off even though
            // the 32 zero bytes are still copied below.
            if (peer.PresharedKeyBytes.Any(b => b != 0))
            {
                peerFlags |= WireGuardPeerFlags.HasPresharedKey;
            }

            if (peer.PersistentKeepalive > 0)
            {
                peerFlags |= WireGuardPeerFlags.HasPersistentKeepalive;
            }

            if (peer.EndpointHost != null)
            {
                peerFlags |= WireGuardPeerFlags.HasEndpoint;
            }

            WriteUInt32(buf, offset, (uint)peerFlags);
            Array.Copy(peer.PublicKeyBytes, 0, buf, offset + PeerPublicKeyOffset, 32);
            Array.Copy(peer.PresharedKeyBytes, 0, buf, offset + PeerPresharedKeyOffset, 32);
            WriteUInt16(buf, offset + PeerKeepaliveOffset, peer.PersistentKeepalive);
            if (peer.EndpointHost != null)
            {
                Array.Copy(ResolveEndpointBytes(peer.EndpointHost, peer.EndpointPort), 0, buf, offset + PeerEndpointOffset, 28);
            }

            WriteUInt32(buf, offset + PeerAllowedIpsCountOffset, (uint)peer.AllowedIPs.Length);
            // The offset moves past the peer header before its allowed IPs, because they sit right
            // after it; the next peer starts after the last of them.
            offset += PeerSize;

            foreach (string cidr in peer.AllowedIPs)
            {
                (byte[] AddrBytes, ushort Family, byte Prefix) parsed = ParseAllowedIp(cidr);
                // The address field is always 16 bytes; an IPv4 address fills the first 4 and
                // leaves the rest zero.
                Array.Copy(parsed.AddrBytes, 0, buf, offset, 16);
                WriteUInt16(buf, offset + 16, parsed.Family);
                buf[offset + 18] = parsed.Prefix;
                offset += AllowedIpSize;
            }
        }

        // The caller owns this unmanaged copy and must release it with Marshal.FreeHGlobal.
        nint ptr = Marshal.AllocHGlobal(totalSize);
        Marshal.Copy(buf, 0, ptr, totalSize);
        return (ptr, (uint)totalSize);
    }

    // Buffer large enough to hold a full WG-NT config read-back (for polling).
    // Sized generously: 80 (interface) + 8 peers × (136 + 10 allowed-IPs × 24) = 3,088 bytes.
    // Callers free the pointer with Marshal.FreeHGlobal after the call.
    internal static (nint Ptr, uint Size) AllocGetBuffer(int maxPeers = 8, int maxAllowedIPsPerPeer = 10)
    {
        uint size = (uint)(InterfaceSize + maxPeers * (PeerSize + maxAllowedIPsPerPeer * AllowedIpSize));
        return (Marshal.AllocHGlobal((int)size), size);
    }

    // Reads LatestHandshake FILETIME from the first peer in a buffer produced by
    // a successful WireGuardGetConfiguration call.
    // Returns null if no handshake has happened yet.
    internal static DateTimeOffset? ReadFirstPeerHandshake(nint ptr)
    {
        // Only the first peer is read. It starts right after the 80-byte interface, so
        // LatestHandshake is at byte 200 of the buffer.
        int peersOffset = InterfaceSize;
        // LatestHandshake is at offset 120 within the peer (x64 layout).
        int handshakeOffset = peersOffset + PeerLastHandshakeOffset;
        long fileTime = Marshal.ReadInt64(ptr, handshakeOffset);
        // Zero means no handshake yet. FromFileTime gives the value with the local time zone's
        // offset.
        return fileTime == 0 ? null : DateTimeOffset.FromFileTime(fileTime);
    }

    // Resolves a hostname/IP + port to a 28-byte SOCKADDR_INET for the Endpoint field.
    // Prefers IPv4; falls back to IPv6 only when no A record is available.
    private static byte[] ResolveEndpointBytes(string host, ushort port)
    {
        // 28 = sizeof(SOCKADDR_INET): max(sizeof(sockaddr_in), sizeof(sockaddr_in6)).
        var buf = new byte[28];

        if (!IPAddress.TryParse(host, out IPAddress? addr))
        {
            try
            {
                IPAddress[] addrs = Dns.GetHostEntry(host).AddressList;
                // Any resolution failure, including an empty address list where First throws,
                // surfaces as FormatException.
                addr = addrs.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                       ?? addrs.First();
            }
            catch (Exception ex)
            {
                throw new FormatException($"Could not resolve WireGuard endpoint host '{host}'.", ex);
            }
        }

        if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            // sockaddr_in: sin_family(2) + sin_port(2) + sin_addr(4) + padding(4)
            buf[0] = (byte)AfInet;  // AF_INET = 2, little-endian ushort
            buf[1] = 0;
            // Port goes in network byte order: 51820 (0xCA6C) is stored as buf[2] = 0xCA, buf[3] =
            // 0x6C.
            buf[2] = (byte)(port >> 8);   // port in network byte order (big-endian)
            buf[3] = (byte)(port & 0xFF);
            addr.GetAddressBytes().CopyTo(buf, 4);
        }
        else
        {
            // sockaddr_in6: sin6_family(2) + sin6_port(2) + sin6_flowinfo(4) + sin6_addr(16) + ...
            buf[0] = (byte)AfInet6; // AF_INET6 = 23
            buf[1] = 0;
            buf[2] = (byte)(port >> 8);
            buf[3] = (byte)(port & 0xFF);
            // The 4 flowinfo bytes before the address and the trailing scope bytes stay zero.
            addr.GetAddressBytes().CopyTo(buf, 8);
        }

        return buf;
    }

    // Parses "192.168.1.0/24" or "::/0" into (16-byte address bytes, address family, prefix length).
    // Pre-condition: string contains exactly one '/' separator.
    private static (byte[] AddrBytes, ushort Family, byte Prefix) ParseAllowedIp(string allowedIp)
    {
        string[] parts = allowedIp.Split('/');
        if (parts.Length != 2)
        {
            throw new FormatException($"Invalid AllowedIPs entry (expected CIDR notation): '{allowedIp}'.");
        }

        byte prefix = byte.Parse(parts[1]);
        IPAddress ipAddr = IPAddress.Parse(parts[0]);

        var addrBytes = new byte[16];
        byte[] ipBytes = ipAddr.GetAddressBytes();
        ipBytes.CopyTo(addrBytes, 0);
        // Windows family values are used: 2 for IPv4, 23 for IPv6.
        ushort family = ipAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? AfInet : AfInet6;

        return (addrBytes, family, prefix);
    }

    /// <summary>
    /// Always little-endian whatever the host, to match the x64 struct layout.
    /// </summary>
    private static void WriteUInt32(byte[] buf, int offset, uint value)
    {
        buf[offset]     = (byte)(value & 0xFF);
        buf[offset + 1] = (byte)((value >> 8) & 0xFF);
        buf[offset + 2] = (byte)((value >> 16) & 0xFF);
        buf[offset + 3] = (byte)((value >> 24) & 0xFF);
    }

    private static void WriteUInt16(byte[] buf, int offset, ushort value)
    {
        buf[offset]     = (byte)(value & 0xFF);
        buf[offset + 1] = (byte)((value >> 8) & 0xFF);
    }
}
