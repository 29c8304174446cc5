/*
 * Drives the fallback DHCP server's response function with hand-built BOOTP packets. One
 * DhcpLeaseBook is shared across calls, so each answer sees the leases granted before it. A second
 * test gives HotspotConnectivityFallback a NAT fake and a DHCP fake whose start fails, and checks
 * that both are left stopped.
 */
using System.Net;
using Platform.WindowsInterop.Clients;
using Platform.WindowsInterop.Networking;

namespace TetherNode.Tests.Platform;

public class HotspotFallbackDhcpServerTests
{
    /// <summary>
    /// DHCP message type codes carried in option 53: 1 is DISCOVER, 3 is REQUEST.
    /// </summary>
    const byte Discover = 1;
    const byte Request = 3;
    static readonly IPAddress Server = IPAddress.Parse(HotspotFallbackDhcpServer.ServerAddressText);
    static readonly IPAddress Resolver = IPAddress.Parse("10.64.0.1");
    static readonly byte[] Laptop = [0x02, 0xAA, 0xBB, 0xCC, 0xDD, 0x05];
    static readonly byte[] Phone = [0x02, 0x11, 0x22, 0x33, 0x44, 0x05];

    [Fact]
    public void Discover_and_request_lease_a_new_device_a_free_address_and_a_known_one_its_own()
    {
        var leases = new DhcpLeaseBook();

        // The slot comes from the MAC's last byte: 5 is .55.
        var offer = Answer(Packet(Discover, Laptop), leases)!;
        Assert.Equal((DhcpMessageType.Offer, "192.168.137.55"), (offer.MessageType, offer.LeaseAddress.ToString()));
        // Byte 0 is the BOOTP op field, 2 for a reply. yiaddr at offset 16 carries the leased
        // address, option 3 names the router and option 6 the DNS server.
        Assert.Equal(2, offer.Packet[0]);
        Assert.Equal(offer.LeaseAddress, new IPAddress(offer.Packet.AsSpan(16, 4)));
        Assert.Equal(Server, new IPAddress(DhcpIdentity.ReadOption(offer.Packet, 3)!));
        Assert.Equal(Resolver, new IPAddress(DhcpIdentity.ReadOption(offer.Packet, 6)!));

        // The REQUEST names the offered address in option 50 and this server in option 54, so the
        // lease is committed in the book.
        var ack = Answer(Packet(Request, Laptop, offer.LeaseAddress, Server), leases)!;
        Assert.Equal((DhcpMessageType.Ack, offer.LeaseAddress), (ack.MessageType, ack.LeaseAddress));
        Assert.Equal("192.168.137.55", leases.AddressFor("02AABBCCDD05"));

        // A second new device with the same last byte moves on to the next free address, and may
        // not take the first one's.
        Assert.Equal("192.168.137.56", Answer(Packet(Discover, Phone), leases)!.LeaseAddress.ToString());
        // The phone asking this server for the laptop's address is refused with a NAK. The same
        // request aimed at another server (.2) gets no answer at all.
        Assert.Equal(DhcpMessageType.Nak, Answer(Packet(Request, Phone, offer.LeaseAddress, Server), leases)!.MessageType);
        Assert.Null(Answer(Packet(Request, Phone, offer.LeaseAddress, IPAddress.Parse("192.168.137.2")), leases));

        // The known device is offered and granted its own address again.
        Assert.Equal(offer.LeaseAddress, Answer(Packet(Discover, Laptop), leases)!.LeaseAddress);
        // With no server identifier, a known device asking for its own address is still
        // acknowledged.
        Assert.Equal(DhcpMessageType.Ack, Answer(Packet(Request, Laptop, offer.LeaseAddress, null), leases)!.MessageType);
    }

    [Fact]
    public void A_fallback_whose_dhcp_cannot_bind_leaves_neither_nat_nor_a_retrying_server()
    {
        var nat = new FakeNat();
        var dhcp = new BusyPortDhcp();

        // Start fails because the DHCP bind fails. The NAT must end up down, and since Retrying is
        // cleared only by Stop, a server whose bind was tried must have been stopped.
        Assert.False(new HotspotConnectivityFallback(nat, dhcp).Start());
        Assert.False(nat.Up);
        Assert.False(dhcp.Retrying);
    }

    /// <summary>
    /// Every call uses this test's server and resolver, with the pool starting at
    /// FirstLeaseAddressText.
    /// </summary>
    static DhcpResponse? Answer(byte[] request, DhcpLeaseBook leases)
        => HotspotFallbackDhcpServer.TryCreateResponse(request, Server,
            IPAddress.Parse(HotspotFallbackDhcpServer.FirstLeaseAddressText), [Resolver], leases);

    /// <summary>
    /// Builds a minimal DHCP request as a 240-byte BOOTP header followed by options. The header
    /// holds op 1 (request), hardware type 1 (Ethernet), hardware length 6, one transaction ID
    /// byte, the MAC at chaddr offset 28 and the magic cookie at 236. Then come option 53 with the
    /// type, optional 50 (requested address) and 54 (server identifier), and the end option 255.
    /// </summary>
    static byte[] Packet(byte type, byte[] mac, IPAddress? requested = null, IPAddress? server = null)
    {
        var packet = new List<byte>(new byte[240]);
        packet[0] = 1;
        packet[1] = 1;
        packet[2] = 6;
        packet[4] = 0x5A;
        for (var i = 0; i < 6; i++)
        {
            packet[28 + i] = mac[i];
        }

        packet[236] = 99;
        packet[237] = 130;
        packet[238] = 83;
        packet[239] = 99;
        packet.AddRange([53, 1, type]);
        if (requested is not null)
        {
            packet.AddRange([50, 4, .. requested.GetAddressBytes()]);
        }

        if (server is not null)
        {
            packet.AddRange([54, 4, .. server.GetAddressBytes()]);
        }

        packet.Add(255);
        return packet.ToArray();
    }

    /// <summary>
    /// Records only whether the NAT was left running.
    /// </summary>
    sealed class FakeNat : IWinNatGateway
    {
        public bool Up { get; private set; }
        public bool EnsureStarted() => Up = true;
        public void Stop() => Up = false;
    }

    /// <summary>
    /// Port 67 is taken: a start fails, and, as the real server does, keeps retrying the bind
    /// until it is stopped.
    /// </summary>
    sealed class BusyPortDhcp : IHotspotFallbackDhcpServer
    {
        public bool Retrying { get; private set; }
        public bool IsRunning => false;
        public Action<string>? Log { get; set; }
        public Func<IPAddress[]>? DnsProvider { get; set; }
        public bool Start()
        {
            Retrying = true;
            return false;
        }

        public void Stop() => Retrying = false;
        public bool SilenceWindowsDhcp() => false;
    }
}
