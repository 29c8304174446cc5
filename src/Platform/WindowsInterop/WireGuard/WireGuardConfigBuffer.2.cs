namespace Platform.WindowsInterop.WireGuard;

using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Service.WireGuard.Profiles;

/// <summary>
/// Serializes a <see cref="WireGuardParsedConfig"/> into the flat byte layout expected by
/// <c>WireGuardGetConfiguration</c> / <c>WireGuardSetConfiguration</c>.
///
/// Layout strategy: we compute the exact allocation size up front (interface block + all
/// peer+allowedip entries), fill it from our byte[] caches
/// and let <c>AllocHGlobal</c> hand back a fresh buffer. Caller owns it: <c>FreeHGlobal</c>.
///
/// Reference:
/// https://git.zx2c4.com/wireguard-nt/tree/api/WIREGUARD_INTERFACE.h
/// https://git.zx2c4.com/wireguard-nt/tree/api/WIREGUARD_PEER.h
/// https://git.zx2c4.com/wireguard-nt/tree/api/WIREGUARD_ALLOWED_IPS.h
/// </summary>
internal static class WireGuardConfigBuffer
{
    // WIREGUARD_INTERFACE:
    //   WIREGUARD_INTERFACE_FLAG Flags;          offset 0,  size 4
    //   USHORT                   ListenPort;     offset 4,  size 2
    //   BYTE                     PrivateKey[32]; offset 6,  size 32
    //   BYTE                     PublicKey[32];  offset 38, size 32
    //   DWORD                    PeersCount;     offset 72, size 4
    //   WIREGUARD_PEER[]         (Peers)         offset 80
    //   total: 80 bytes, 4-byte alignment, no trailing pad needed (80 % 4 == 0)
    private const int InterfaceSize = 80;

    // WIREGUARD_PEER:
    //   WIREGUARD_PEER_FLAG Flags;              offset 0,   size 4
    //   DWORD               Reserved;           offset 4,   size 4
    //   BYTE                PublicKey[32];      offset 8,   size 32
    //   BYTE                PresharedKey[32];   offset 40,  size 32
    //   UINT16              PersistentKeepalive;offset 72,  size 2
    //   pad                                     offset 74,  size 2
    //   SOCKADDR_INET       Endpoint;           offset 76,  size 28
    //   UINT64              TxBytes;            offset 104, size 8
    //   UINT64              RxBytes;            offset 112, size 8
    //   LARGE_INTEGER       LastHandshake;      offset 120, size 8
    //   DWORD               AllowedIPsCount;    offset 128, size 4
    //   pad                                     offset 132, size 4
    //   WIREGUARD_ALLOWED_IP[] (AllowedIPs)     offset 136
    //   total: 136 bytes (136 % 8 == 0 — LastHandshake is 8-byte aligned within struct
    //          because preceding fields are 4-byte multiples; entire struct padded to 8)
    private const int PeerSize = 136;

    // WIREGUARD_ALLOWED_IP:
    //   IN_ADDR or IN6_ADDR        offset 0,  size 16
    //   ADDRESS_FAMILY             offset 16, size 2
    //   UINT8          Cidr;       offset 18, size 1
    //   pad                        offset 19, size 5
    //   total: 24 bytes
    private const int AllowedIpSize = 24;

    // AF_INET / AF_INET6 discriminants (winsock, no padding bytes to skip)
    private const ushort AfInet  = 2;
    private const ushort AfInet6 = 23;

    /// <summary>
    /// Named offsets mirror the layout above; Build writes literal offsets that must stay in step
    /// with these.
    /// </summary>
    private const int InterfacePeersCountOffset = 72;
    private const int PeerPublicKeyOffset       = 8;
    private const int PeerPresharedKeyOffset    = 40;
    private const int PeerKeepaliveOffset       = 72;
    private const int PeerEndpointOffset        = 76;
    private const int PeerLastHandshakeOffset   = 120;
    private const int PeerAllowedIpsCountOffset = 128;

    /// <summary>
    /// Builds a new HGLOBAL config buffer from the parsed WireGuard configuration.
    /// Exact size is computed before allocation — no slack, no drift.
    /// </summary>
    internal static (IntPtr Ptr, uint Size) Build(WireGuardParsedConfig config)
    {
        // Example: 2 peers with 3 and 1 allowed IPs give 80 + 2*136 + 4*24 = 448 bytes.
        var totalAllowedIps = config.Peers.Sum(p => p.AllowedIPs.Length);
        var totalSize = InterfaceSize
                      + config.Peers.Length * PeerSize
                      + totalAllowedIps * AllowedIpSize;

        var buf = new byte[totalSize];

        // ---- WIREGUARD_INTERFACE ----
        // PublicKey (offset 38) is output-only — skip.
        uint interfaceFlags = (1 << 3) | (1 << 1);
        if (config.ListenPort != 0)
            interfaceFlags |= 1 << 2; // HAS_LISTEN_PORT

        WriteUInt32(buf, 0, interfaceFlags);
        WriteUInt16(buf, 4, config.ListenPort);
        // Private key must be exactly 32 bytes or Array.Copy throws.
        Array.Copy(config.PrivateKeyBytes, 0, buf, 6, 32);
        WriteUInt32(buf, 72, (uint)config.Peers.Length);

        // ---- Peers ----
        var peerCursor = InterfaceSize;
        foreach (var peer in config.Peers)
        {
            var p = peerCursor;

            // Bits 0 and 5 are set on every peer; the rest depend on present fields.
            uint peerFlags = (1 << 0) | (1 << 5);
            // An all-zero preshared key is treated as absent and the flag stays clear.
            if (peer.PresharedKeyBytes.Any(b => b != 0))
                peerFlags |= 1 << 1; // HAS_PRESHARED_KEY
            if (peer.PersistentKeepalive > 0)
                peerFlags |= 1 << 2; // HAS_PERSISTENT_KEEPALIVE
            if (peer.EndpointHost is not null)
                peerFlags |= 1 << 3; // HAS_ENDPOINT

            WriteUInt32(buf, p + 0, peerFlags);
            Array.Copy(peer.PublicKeyBytes, 0, buf, p + 8, 32);
            // Copied even when absent; the flag tells the driver whether to read it.
            Array.Copy(peer.PresharedKeyBytes, 0, buf, p + 40, 32);
            WriteUInt16(buf, p + 72, peer.PersistentKeepalive);

            // Endpoint — SOCKADDR_INET (28 bytes at peer+76)
            // AF_INET=2: family(2) + port(2) + addr(4) + zero-pad(20) = 28 bytes
            // AF_INET6=23: family(2) + port(2) + flowinfo(4) + addr(16) + scope(4) = 28 bytes
            if (peer.EndpointHost is not null)
                Array.Copy(ResolveEndpointBytes(peer.EndpointHost, peer.EndpointPort), 0, buf, p + 76, 28);

            WriteUInt32(buf, p + 128, (uint)peer.AllowedIPs.Length);
            // Reserved (offset 4) and the explicit 4-byte pad at offset 132 leave zero.

            // ---- AllowedIPs ----
            var allowedCursor = p + PeerSize;
            foreach (var allowedIp in peer.AllowedIPs)
            {
                var (address16, afVal, cidr) = ParseAllowedIp(allowedIp);

                Array.Copy(address16, 0, buf, allowedCursor, 16);
                WriteUInt16(buf, allowedCursor + 16, afVal);
                buf[allowedCursor + 18] = cidr;
                // offsets 19-23 are padding — leave zero.

                allowedCursor += AllowedIpSize;
            }

            // Peers are laid out back to back: each peer's allowed IPs directly follow it, and the
            // next peer starts after them.
            peerCursor = allowedCursor;
        }

        // Allocate exact blob size and copy the filled buffer into it.
        var hglobal = Marshal.AllocHGlobal(totalSize);
        Marshal.Copy(buf, 0, hglobal, totalSize);

        return (hglobal, (uint)totalSize);
    }

    /// <summary>
    /// Allocates a plain HGLOBAL sized for <c>WireGuardGetConfiguration</c>.
    /// <c>ReadFirstPeerHandshake</c> reads the struct back.
    /// </summary>
    internal static (IntPtr Ptr, uint Size) AllocGetBuffer(int maxPeers = 8, int maxAllowedIPsPerPeer = 10)
    {
        // Defaults: 80 + 8*(136 + 10*24) = 3088 bytes; the memory is not zeroed.
        var structSize = InterfaceSize + maxPeers * (PeerSize + maxAllowedIPsPerPeer * AllowedIpSize);
        var hglobal    = Marshal.AllocHGlobal(structSize);
        return (hglobal, (uint)structSize);
    }

    /// <summary>
    /// Reads <c>WIREGUARD_PEER.LastHandshake</c> (LARGE_INTEGER, 8-byte Windows FILETIME) from the
    /// first peer of a buffer filled by <c>WireGuardGetConfiguration</c>. Zero → null.
    /// </summary>
    internal static DateTimeOffset? ReadFirstPeerHandshake(nint ptr)
    {
        var firstPeerBase  = InterfaceSize;       // 80
        var lastHandshakeOffset = firstPeerBase + 120;
        // Reads only the first peer; the buffer must hold at least one peer, or this reads outside
        // it.
        var fileTimeUtc = Marshal.ReadInt64(ptr, (int)lastHandshakeOffset);
        return fileTimeUtc == 0L
            ? null
            : DateTimeOffset.FromFileTime(fileTimeUtc);
    }

    /// <summary>
    /// Resolves a WireGuard endpoint into a SOCKADDR_INET-shaped byte array.
    ///
    /// SOCKADDR_INET is a union of SOCKADDR_IN (16 bytes) and SOCKADDR_IN6 (28 bytes).
    /// Either way, the rest of the structure is zero, so 28 bytes with zero padding covers
    /// both cases; what matters is family (bytes 0-1) and port in network byte order (bytes 2-3).
    /// </summary>
    private static byte[] ResolveEndpointBytes(string host, ushort port)
    {
        var bytes = new byte[28]; // max(16, 28) — SOCKADDR_INET is the same size in both cases

        IPAddress ip;
        if (!IPAddress.TryParse(host, out ip!))
        {
            try
            {
                // Prefer the first IPv4 address; fall back to whatever it returned.
                var entry = Dns.GetHostEntry(host).AddressList;
                // entry.First() throws on an empty address list, which becomes the FormatException
                // below.
                ip = entry.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                  ?? entry.First();
            }
            catch (Exception ex)
            {
                throw new FormatException($"Could not resolve WireGuard endpoint host '{host}'.", ex);
            }
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            // IPv4 — AF_INET (2)
            bytes[0] = 2; bytes[1] = 0;
            // Port is stored big-endian, unlike the little-endian integer fields elsewhere.
            bytes[2] = (byte)(port >> 8); bytes[3] = (byte)(port & 0xFF);
            ip.GetAddressBytes().CopyTo(bytes, 4);
        }
        else
        {
            // IPv6 — AF_INET6 (23)
            bytes[0] = 23; bytes[1] = 0;
            bytes[2] = (byte)(port >> 8); bytes[3] = (byte)(port & 0xFF);
            // flowinfo at bytes 4-7 stays zero
            ip.GetAddressBytes().CopyTo(bytes, 8);
            // scope ID at bytes 24-27 stays zero
        }

        return bytes;
    }

    /// <summary>
    /// Parses a CIDR string into a 16-byte address, address-family discriminant, and prefix length.
    /// IPv4 addresses are right-padded with 12 zero bytes to match IN6_ADDR layout (bytes 4-15).
    /// </summary>
    private static (byte[] Address16, ushort AddressFamily, byte Cidr) ParseAllowedIp(string allowedIp)
    {
        var parts = allowedIp.Split('/');
        if (parts.Length != 2)
            throw new FormatException($"Invalid AllowedIPs entry (expected CIDR notation): '{allowedIp}'.");

        // Prefix length is not checked against the address family; a value over 255 throws on
        // parse.
        var cidr = byte.Parse(parts[1]);
        var ip   = IPAddress.Parse(parts[0]);

        // IPv4 = 4 bytes → pad right to 16. IPv6 = 16 bytes → fills exactly.
        var ipBytes = ip.GetAddressBytes();
        var address16 = new byte[16];
        ipBytes.CopyTo(address16, 0);

        var afVal = ip.AddressFamily == AddressFamily.InterNetwork
            ? AfInet
            : AfInet6;

        return (address16, (ushort)afVal, cidr);
    }

    private static void WriteUInt32(byte[] buf, int offset, uint value)
    {
        buf[offset + 0] = (byte)(value       & 0xFF);
        buf[offset + 1] = (byte)((value >> 8)  & 0xFF);
        buf[offset + 2] = (byte)((value >> 16) & 0xFF);
        buf[offset + 3] = (byte)((value >> 24) & 0xFF);
    }

    private static void WriteUInt16(byte[] buf, int offset, ushort value)
    {
        buf[offset + 0] = (byte)(value      & 0xFF);
        buf[offset + 1] = (byte)((value >> 8) & 0xFF);
    }
}
