/*
 * Checks three ways of learning about hotspot clients, all on input built in memory. A hand-built
 * mDNS reverse-pointer answer and a NetBIOS node-status answer are parsed for a device name.
 * Neighbour-table text and neighbour tuples are reduced to MAC-to-address maps.
 * TetheringProfileSelector picks which connection the hotspot should share.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Platform.WindowsInterop.Clients;
using Platform.WindowsInterop.Hotspot;
using Windows.Networking.Connectivity;

namespace TetherNode.Tests.Platform;

/// <summary>Device names from mDNS and NetBIOS answers, addresses from the neighbour table, and the upstream the hotspot shares.</summary>
public class ClientDiscoveryTests
{
    [Fact]
    public void Mdns_and_netbios_answers_name_the_device()
    {
        var query = MdnsNameQuery.BuildReversePointerQuery(IPAddress.Parse("192.168.137.23"));
        // A 12-byte DNS header with ID 0, one question and one answer. query[12..] then copies the
        // query's question in after it.
        var answer = new List<byte> { 0, 0, 0x84, 0, 0, 1, 0, 1, 0, 0, 0, 0 };
        answer.AddRange(query[12..]);
        // The answer's name points back at the question; its data is "Pixel-7.local".
        answer.AddRange([0xC0, 0x0C, 0, 12, 0x80, 1, 0, 0, 0, 120, 0, 15, 7, .. "Pixel-7"u8, 5, .. "local"u8, 0]);
        // The answer's data is "Pixel-7.local", and the test expects Trim to leave "Pixel-7".
        Assert.Equal("Pixel-7", MdnsNameQuery.Trim(MdnsNameQuery.ParseFirstPointerAnswer(answer.ToArray())!));

        // The name count sits at byte 56: after the 12-byte header come 44 bytes of question name,
        // type, class, TTL and data length. Each of the 3 entries then takes 18 bytes: a 15-byte
        // space-padded name, a suffix and two flag bytes. Byte 7 sets the answer count to 1.
        var status = new byte[57 + 3 * 18];
        status[7] = 1;
        status[56] = 3;
        // WORKGROUP comes first but carries the 0x80 group bit, so the expected result is the
        // unique DESKTOP-7 name.
        Entry(0, "WORKGROUP", 0x00, 0x84);
        Entry(1, "DESKTOP-7", 0x20, 0x04);
        Entry(2, "DESKTOP-7", 0x00, 0x04);
        Assert.Equal("DESKTOP-7", NetBiosNameQuery.ParseNodeStatus(status));

        void Entry(int index, string name, byte suffix, byte flags)
        {
            var at = 57 + index * 18;
            Encoding.ASCII.GetBytes(name.PadRight(15)).CopyTo(status, at);
            status[at + 15] = suffix;
            status[at + 16] = flags;
        }
    }

    [Fact]
    public void Only_dynamic_hotspot_clients_are_read_from_the_neighbour_table()
    {
        var leases = ArpTable.Parse("""
            Interface: 192.168.137.1 --- 0x12
              Internet Address      Physical Address      Type
              192.168.137.1         aa-aa-aa-aa-aa-aa     dynamic
              192.168.137.23        02-11-22-33-44-55     dynamic
              192.168.137.40        02-11-22-33-44-66     static
              192.168.137.255       ff-ff-ff-ff-ff-ff     static

            Interface: 10.0.0.5 --- 0x7
              10.0.0.1              00-11-22-33-44-77     dynamic
            """);
        Assert.Equal(new Dictionary<string, string> { ["021122334455"] = "192.168.137.23" }, leases);

        // The same filtering over neighbour tuples: the all-ones broadcast MAC and the address
        // outside 192.168.137.x are left out.
        var neighbours = ArpTable.FromNeighbours(
        [
            ("192.168.137.30", new byte[] { 2, 0x11, 0x22, 0x33, 0x44, 0x88 }),
            ("192.168.137.31", new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }),
            ("10.0.0.2", new byte[] { 2, 0, 0, 0, 0, 1 }),
        ]);
        Assert.Equal(new Dictionary<string, string> { ["021122334488"] = "192.168.137.30" }, neighbours);
    }

    [Fact]
    public void The_hotspot_shares_the_best_real_internet_connection()
    {
        // Every candidate starts as an up adapter with full internet access. Each with-copy below
        // changes one property to make it unfit: constrained access, tethering disabled, or local
        // access only.
        var vpn = Candidate("WireGuard", NetworkInterfaceType.Tunnel, wlan: false);
        var hotspotItself = Candidate("Local Area Connection* 2", NetworkInterfaceType.Wireless80211, wlan: true);
        var ethernet = Candidate("Ethernet", NetworkInterfaceType.Ethernet, wlan: false);
        var wifi = Candidate("Wi-Fi", NetworkInterfaceType.Wireless80211, wlan: true);
        var constrained = wifi with { ProfileName = "Cafe", ConnectivityLevel = NetworkConnectivityLevel.ConstrainedInternetAccess };
        var noTethering = ethernet with { ProfileName = "Dock", TetheringEnabled = false };
        var localOnly = ethernet with { ProfileName = "Lab", ConnectivityLevel = NetworkConnectivityLevel.LocalAccess };

        // Both Ethernet and Wi-Fi qualify, and the expected choice is Wi-Fi. The tunnel, the
        // hotspot's own virtual adapter and the two unfit copies are passed over.
        Assert.Equal("Wi-Fi", TetheringProfileSelector.SelectBest([vpn, hotspotItself, constrained, noTethering, ethernet, wifi])?.Profile);
        // A constrained Wi-Fi loses to plain Ethernet.
        Assert.Equal("Ethernet", TetheringProfileSelector.SelectBest([constrained, ethernet])?.Profile);
        // Null when no candidate qualifies.
        Assert.Null(TetheringProfileSelector.SelectBest([vpn, hotspotItself, noTethering, localOnly]));
    }

    /// <summary>
    /// Builds a candidate with InternetAccess, OperationalStatus.Up and both trailing flags true,
    /// so only the type and WLAN flag vary between calls. The name fills three of the text fields,
    /// and each call gets a fresh GUID.
    /// </summary>
    static TetheringProfileCandidate<string> Candidate(string name, NetworkInterfaceType type, bool wlan) => new(
        name, name, Guid.NewGuid().ToString(), wlan, false, NetworkConnectivityLevel.InternetAccess,
        name, name + " adapter", type, OperationalStatus.Up, true, true);
}
