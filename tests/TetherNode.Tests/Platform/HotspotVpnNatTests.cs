/*
 * Runs HotspotVpnNat end to end against FakeDriver. The test's constructor puts the fake's Api
 * record into WinDivert's private static loaded field, so the NAT's workers open filters, block in
 * RecvEx and inject through SendEx on fake handles. The test queues a client packet on the
 * outbound filter, reads what the NAT sends, then replies on the inbound filter. It checks the
 * rewritten addresses, ports, interfaces and per-client byte counts, and Dispose resets the field
 * to null.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using Platform.WindowsInterop.Nat;
using Shared.Contracts.Interop;

namespace TetherNode.Tests.Platform;

/// <summary>
/// The NAT's packet path over a managed stand-in for the WinDivert driver: the driver record the
/// binding would load from WinDivert.dll is replaced by delegates that hand the NAT queued packets
/// and keep what it injects.
/// </summary>
public sealed class HotspotVpnNatTests : IDisposable
{
    static readonly IPAddress Client = IPAddress.Parse("192.168.137.50");
    static readonly IPAddress Tunnel = IPAddress.Parse("10.64.0.2");
    static readonly IPAddress Server = IPAddress.Parse("198.51.100.7");
    /// <summary>
    /// Interface indexes the NAT is expected to stamp on injected packets, read back from each
    /// address record by SendEx.
    /// </summary>
    const uint TunnelInterface = 7;
    const uint HotspotInterface = 9;

    /// <summary>
    /// The field is static, so the swap affects every WinDivert user in the process until Dispose
    /// clears it.
    /// </summary>
    static readonly FieldInfo Loaded = typeof(WinDivert).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static)!;
    readonly FakeDriver driver = new();

    public HotspotVpnNatTests() => Loaded.SetValue(null, driver.Api);

    [Fact]
    public void Client_packets_leave_as_the_tunnel_and_only_mapped_live_replies_come_back()
    {
        using var nat = new HotspotVpnNat(IPAddress.Parse("192.168.137.1"), 24, Tunnel, TunnelInterface,
            IPAddress.Parse("192.0.2.10"), HotspotInterface, new SharingSettings(40000, 42000, 1000, 1360, 536, 1460));
        nat.Start();

        // The filter prefix picks the outbound handle. Receive throws unless exactly one open
        // filter starts with it.
        driver.Receive("ip and ip.SrcAddr", Udp(Client, 5000, Server, 443, payload: 100));
        var (outbound, outInterface) = driver.NextSent();
        Assert.Equal((Tunnel, Server, TunnelInterface), (Source(outbound), Destination(outbound), outInterface));
        var natPort = SourcePort(outbound);
        // SharingSettings(40000, 42000, ...) gives the NAT ports 40000 up to 41999.
        Assert.InRange(natPort, 40000, 41999);

        driver.Receive("inbound and ip.DstAddr", Udp(Server, 443, Tunnel, natPort, payload: 300));
        var (reply, replyInterface) = driver.NextSent();
        Assert.Equal((Server, Client, (ushort)5000, HotspotInterface), (Source(reply), Destination(reply), DestinationPort(reply), replyInterface));
        // Byte counts are whole IPv4 packets: 28 header bytes plus 100 payload gives 128 up, and
        // plus 300 gives 328 down.
        var traffic = Assert.Single(nat.GetClientTraffic());
        Assert.Equal(("192.168.137.50", 128L, 328L), (traffic.IpAddress, traffic.BytesUp, traffic.BytesDown));

        // An unknown port is handed back to the host untouched, never to a client.
        driver.Receive("inbound and ip.DstAddr", Udp(Server, 443, Tunnel, (ushort)(natPort + 1), payload: 10));
        Assert.Equal(Tunnel, Destination(driver.NextSent().Packet));

        // Stopping wakes every worker blocked in a receive.
        nat.Dispose();
        // Receiving counts RecvEx calls still blocked. Zero means every worker's queue was
        // completed by a receive shutdown.
        Assert.Equal(0, driver.Receiving);
    }

    public void Dispose() => Loaded.SetValue(null, null);

    /// <summary>
    /// Builds a 20-byte IPv4 header (0x45 is version 4 with five 32-bit words) and an 8-byte UDP
    /// header, followed by zero payload bytes. Checksums stay zero, and the readers below rely on
    /// the fixed 20-byte header offsets.
    /// </summary>
    static byte[] Udp(IPAddress from, ushort fromPort, IPAddress to, ushort toPort, int payload)
    {
        var packet = new byte[28 + payload];
        packet[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        packet[8] = 64;
        packet[9] = Ipv4Packet.ProtocolUdp;
        from.GetAddressBytes().CopyTo(packet, 12);
        to.GetAddressBytes().CopyTo(packet, 16);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(20), fromPort);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(22), toPort);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(24), (ushort)(8 + payload));
        return packet;
    }

    static IPAddress Source(byte[] packet) => new(packet.AsSpan(12, 4));
    static IPAddress Destination(byte[] packet) => new(packet.AsSpan(16, 4));
    static ushort SourcePort(byte[] packet) => BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(20));
    static ushort DestinationPort(byte[] packet) => BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(22));

    /// <summary>
    /// One queue of packets to receive per opened filter; a receive blocks until a packet is
    /// queued or the handle's receiving is shut down (bit 1 of how), as the driver's does.
    /// </summary>
    sealed class FakeDriver
    {
        readonly ConcurrentDictionary<IntPtr, (string Filter, BlockingCollection<byte[]> Queue)> handles = new();
        readonly BlockingCollection<(byte[] Packet, uint Interface)> sent = new();
        int nextHandle;
        int receiving;

        public int Receiving => Volatile.Read(ref receiving);

        /// <summary>
        /// Entries are positional in WinDivert.Api's order. First come open, then the single-packet
        /// receive and send, which throw so the NAT has to use the Ex forms. Next are shutdown and
        /// three entries that only report success, then RecvEx, SendEx and one more no-op.
        /// </summary>
        public WinDivert.Api Api => new(
            (filter, _, _, _) =>
            {
                // Handles run 1, 2, 3 and so on, so each opened filter gets a distinct key and its
                // own queue.
                var handle = (IntPtr)Interlocked.Increment(ref nextHandle);
                handles[handle] = (filter, new BlockingCollection<byte[]>());
                return handle;
            },
            (IntPtr _, byte[] _, uint _, out uint read, byte[]? _) => throw new NotSupportedException(),
            (IntPtr _, byte[] _, uint _, out uint written, byte[]? _) => throw new NotSupportedException(),
            (handle, how) =>
            {
                // Completing the queue makes a blocked TryTake return false, which RecvEx turns
                // into a failed receive.
                if ((how & 1) != 0) handles[handle].Queue.CompleteAdding();
                return 1;
            },
            _ => 1,
            (_, _, _, _) => 1,
            (_, _, _) => 1,
            RecvEx,
            SendEx,
            (_, _, _, _) => 1);

        public void Receive(string filterStart, byte[] packet)
            => handles.Values.Single(entry => entry.Filter.StartsWith(filterStart, StringComparison.Ordinal)).Queue.Add(packet);

        /// <summary>
        /// Waits up to 10 seconds for an injection, so a lost packet fails the test instead of
        /// hanging it.
        /// </summary>
        public (byte[] Packet, uint Interface) NextSent()
            => sent.TryTake(out var packet, TimeSpan.FromSeconds(10)) ? packet : throw new TimeoutException("the NAT injected nothing");

        /// <summary>
        /// Blocks with no timeout until a packet is queued or the queue is completed, and the
        /// counter brackets only that wait. The packet is copied into the NAT's buffer along with
        /// an all-zero address record of NativeBytes.
        /// </summary>
        int RecvEx(IntPtr handle, IntPtr packets, uint packetLength, out uint read, ulong flags, IntPtr addresses, ref uint addressLength, IntPtr overlapped)
        {
            read = 0;
            Interlocked.Increment(ref receiving);
            var taken = handles[handle].Queue.TryTake(out var packet, Timeout.Infinite);
            Interlocked.Decrement(ref receiving);
            if (!taken)
            {
                return 0;
            }

            Marshal.Copy(packet, 0, packets, packet.Length);
            Marshal.Copy(new byte[WinDivertAddress.NativeBytes], 0, addresses, WinDivertAddress.NativeBytes);
            read = (uint)packet.Length;
            addressLength = WinDivertAddress.NativeBytes;
            return 1;
        }

        /// <summary>
        /// Splits a batch of packets laid back to back. Each length comes from the IPv4
        /// total-length field at bytes 2 and 3. Slot n's address record starts at n * NativeBytes,
        /// with the interface index read at offset 16. For packets of 128 and 328 bytes, offsets 0
        /// and 128 are read and the loop stops at 456.
        /// </summary>
        int SendEx(IntPtr handle, IntPtr packets, uint packetLength, out uint written, ulong flags, IntPtr addresses, uint addressLength, IntPtr overlapped)
        {
            var offset = 0;
            for (var slot = 0; offset < packetLength; slot++)
            {
                var length = (ushort)(Marshal.ReadByte(packets, offset + 2) << 8 | Marshal.ReadByte(packets, offset + 3));
                var packet = new byte[length];
                Marshal.Copy(packets + offset, packet, 0, length);
                sent.Add((packet, (uint)Marshal.ReadInt32(addresses, slot * WinDivertAddress.NativeBytes + 16)));
                offset += length;
            }

            // Reports the whole buffer as written.
            written = packetLength;
            return 1;
        }
    }
}
