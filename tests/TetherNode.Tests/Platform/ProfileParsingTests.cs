/*
 * Parses a WireGuard .conf and checks the native configuration buffer built from it byte by byte.
 * It also parses OpenVPN remote lines with their port defaults, and maps management interface
 * lines to message kinds and details. The keys are 32 repeated bytes so their copies are easy to
 * find in the buffer.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Platform.WindowsInterop.OpenVpn;
using Platform.WindowsInterop.WireGuard;
using Service.OpenVpn.Profiles;
using Service.WireGuard.Profiles;
using Kind = Platform.WindowsInterop.OpenVpn.OpenVpnManagementMessageKind;

namespace TetherNode.Tests.Platform;

public class ProfileParsingTests
{
    static readonly string PrivateKey = Convert.ToBase64String(Enumerable.Repeat((byte)1, 32).ToArray());
    static readonly string PublicKey = Convert.ToBase64String(Enumerable.Repeat((byte)2, 32).ToArray());

    [Fact]
    public void A_wireguard_conf_becomes_the_driver_configuration_and_a_malformed_key_is_refused()
    {
        var config = WireGuardConfigParser.Parse($"""
            [Interface]  # from the provider
            PrivateKey = {PrivateKey}
            Address = 10.64.0.2/32, fd00::2/128
            DNS = 10.64.0.1, corp.example
            MTU = 1420

            [Peer]
            PublicKey = {PublicKey}
            Endpoint = 203.0.113.9:51820
            AllowedIPs = 0.0.0.0/0, ::/0
            PersistentKeepalive = 25
            """);
        // Both addresses are kept, but only the IP address survives in DnsServers, because
        // corp.example is not a server.
        Assert.Equal(new[] { "10.64.0.2/32", "fd00::2/128" }, config.Addresses);
        Assert.Equal(new[] { "10.64.0.1" }, config.DnsServers);

        // Build returns unmanaged memory the caller owns, so it is copied out and freed with
        // FreeHGlobal.
        var (pointer, size) = WireGuardConfigBuffer.Build(config);
        var bytes = new byte[size];
        Marshal.Copy(pointer, bytes, 0, (int)size);
        Marshal.FreeHGlobal(pointer);

        // One 80-byte interface record, one 136-byte peer record at offset 80, and two 24-byte
        // allowed-address records at 216 and 240.
        Assert.Equal(80u + 136 + 2 * 24, size);
        Assert.Equal(10u, BinaryPrimitives.ReadUInt32LittleEndian(bytes));
        // The private key occupies offsets 6 to 37 of the interface record, and the peer count, 1,
        // is at offset 72.
        Assert.Equal(Convert.FromBase64String(PrivateKey), bytes[6..38]);
        Assert.Equal(1u, BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(72)));
        // Peer: public key, keepalive and endpoint present, no preshared key.
        Assert.Equal(33u | 4 | 8, BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(80)));
        Assert.Equal(Convert.FromBase64String(PublicKey), bytes[88..120]);
        // Keepalive 25 sits at peer offset 72. The endpoint follows at 156 as family 2, port 51820
        // in network order (0xCA6C), then 203.0.113.9. The allowed-address count, 2, is at peer
        // offset 128.
        Assert.Equal(25, BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(80 + 72)));
        Assert.Equal(new byte[] { 2, 0, 0xCA, 0x6C, 203, 0, 113, 9 }, bytes[156..164]);
        Assert.Equal(2u, BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(80 + 128)));
        // AllowedIPs: 0.0.0.0/0 as AF_INET, then ::/0 as AF_INET6.
        Assert.Equal((2, 0), (BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(216 + 16)), bytes[216 + 18]));
        Assert.Equal(23, BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(240 + 16)));

        // A key cut to 20 characters cannot decode to 32 bytes, and an endpoint given as a host
        // name is refused. Both raise FormatException.
        Assert.Throws<FormatException>(() => WireGuardConfigParser.Parse($"[Interface]\nPrivateKey = {PrivateKey[..20]}\n"));
        Assert.Throws<FormatException>(() => WireGuardConfigParser.Parse($"[Interface]\nPrivateKey = {PrivateKey}\n[Peer]\nEndpoint = vpn.example:51820\n"));
    }

    [Fact]
    public void An_ovpn_names_its_remotes_with_the_port_rules_of_the_format()
    {
        // The commented line and the remote inside <ca> are ignored, and a.example keeps its own
        // port. b.example takes rport 1197 over port 1195, even though both lines come after it.
        // The <connection> block's remote keeps 1196.
        var remotes = OpenVpnConfigParser.Parse("""
            client
            remote a.example 443 tcp
            ; remote commented.example 1
            remote b.example
            <ca>
            remote not-an-option
            </ca>
            <connection>
            remote c.example 1196 udp
            </connection>
            port 1195
            rport 1197
            """).Remotes;

        Assert.Equal(new[] { new OpenVpnRemote("a.example", 443), new OpenVpnRemote("b.example", 1197), new OpenVpnRemote("c.example", 1196) }, remotes);
        // With no port, rport or remote port the default is 1194, and a port above 65535 is a
        // format error.
        Assert.Equal(1194, OpenVpnConfigParser.Parse("remote d.example").Remotes[0].Port);
        Assert.Throws<FormatException>(() => OpenVpnConfigParser.Parse("remote e.example 70000"));
    }

    [Fact]
    public void Management_lines_become_messages()
    {
        // The comma-separated fields after the timestamp give state, description and local
        // address.
        var state = OpenVpnManagementMessage.Parse(">STATE:1700000000,CONNECTED,SUCCESS,10.8.0.6,203.0.113.5,1194,,");
        Assert.Equal((Kind.State, "CONNECTED", "SUCCESS", "10.8.0.6"), (state.Kind, state.State, state.Description, state.LocalAddress));

        // For password lines the detail is the quoted realm. For other kinds it is the text after
        // the prefix, and a line with no known prefix is Other with no detail.
        Assert.Equal((Kind.PasswordNeeded, "Auth"), Read(">PASSWORD:Need 'Auth' username/password"));
        Assert.Equal((Kind.PasswordNeeded, "Private Key"), Read(">PASSWORD:Need 'Private Key' password"));
        Assert.Equal((Kind.PasswordVerificationFailed, "Auth"), Read(">PASSWORD:Verification Failed: 'Auth'"));
        Assert.Equal((Kind.Hold, "Waiting for hold release:0"), Read(">HOLD:Waiting for hold release:0"));
        Assert.Equal((Kind.Fatal, "Cannot open TUN/TAP dev"), Read(">FATAL:Cannot open TUN/TAP dev"));
        Assert.Equal((Kind.ByteCount, "1024,2048"), Read(">BYTECOUNT:1024,2048"));
        Assert.Equal((Kind.Error, "unknown command"), Read("ERROR: unknown command"));
        Assert.Equal((Kind.Other, null), Read("END"));
    }

    /// <summary>
    /// Reduces a parsed line to its kind and detail for compact assertions.
    /// </summary>
    static (Kind, string?) Read(string line)
    {
        var message = OpenVpnManagementMessage.Parse(line);
        return (message.Kind, message.Detail);
    }
}
