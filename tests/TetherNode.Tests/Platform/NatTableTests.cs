/*
 * Exercises NatTable directly with explicit timestamps, so mapping reuse, protocol separation,
 * expiry and eviction are checked without a clock or driver.
 */
using Platform.WindowsInterop.Nat;

namespace TetherNode.Tests.Platform;

public class NatTableTests
{
    static readonly DateTimeOffset Start = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    const uint Client = 0xC0A8_8902;

    [Fact]
    public void Outbound_flow_keeps_its_port_and_maps_the_reply_back_until_it_expires()
    {
        // The port range is end-exclusive: 40000 to 40010 yields ports 40000 to 40009.
        var table = new NatTable(40000, 40010);

        Assert.True(table.TryMapOutbound(Ipv4Packet.ProtocolUdp, Client, 5353, Start, out var external));
        Assert.InRange(external, (ushort)40000, (ushort)40009);
        Assert.True(table.TryMapOutbound(Ipv4Packet.ProtocolUdp, Client, 5353, Start, out var again));
        Assert.Equal(external, again);

        Assert.True(table.TryMapInbound(Ipv4Packet.ProtocolUdp, external, Start, out var address, out var port));
        Assert.Equal((Client, (ushort)5353), (address, port));
        // Mappings are keyed by protocol, so the UDP port gives no TCP reply.
        Assert.False(table.TryMapInbound(Ipv4Packet.ProtocolTcp, external, Start, out _, out _));

        // The last use was at Start, so the UDP mapping survives one minute and is gone by four.
        // Expire returns how many it removed.
        Assert.Equal(0, table.Expire(Start + TimeSpan.FromMinutes(1)));
        Assert.Equal(1, table.Expire(Start + TimeSpan.FromMinutes(4)));
        Assert.False(table.TryMapInbound(Ipv4Packet.ProtocolUdp, external, Start, out _, out _));
    }

    [Fact]
    public void A_full_range_evicts_the_flow_closest_to_expiring()
    {
        // Only ports 40000 and 40001 exist, so the third flow must evict one. The flow last used
        // at Start goes before the one used five seconds later, and its port is handed to source
        // port 1002.
        var table = new NatTable(40000, 40002);
        table.TryMapOutbound(Ipv4Packet.ProtocolUdp, Client, 1000, Start, out var oldest);
        table.TryMapOutbound(Ipv4Packet.ProtocolUdp, Client, 1001, Start.AddSeconds(5), out _);

        Assert.True(table.TryMapOutbound(Ipv4Packet.ProtocolUdp, Client, 1002, Start.AddSeconds(10), out var reused));

        Assert.Equal(oldest, reused);
        Assert.Equal(1, table.Evicted);
        Assert.True(table.TryMapInbound(Ipv4Packet.ProtocolUdp, reused, Start.AddSeconds(10), out _, out var port));
        Assert.Equal(1002, port);
    }
}
