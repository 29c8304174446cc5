using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Platform.WindowsInterop.Nat;
using Shared.Contracts.Interop;
using DivertHandle = Platform.WindowsInterop.Nat.WinDivert.DivertHandle;

namespace Platform.WindowsInterop.Networking;

/// Holds this machine's own internet while no VPN is connected.
///
/// Outbound traffic to public IPv4 and IPv6 destinations is dropped, as are DNS
/// lookups; LAN, link-local, multicast and loopback traffic pass. While a VPN
/// connects, the hold is narrowed so lookups and the VPN servers get through.
public sealed class InternetHold : IInternetHold, IDisposable
{
    /// Below HostLeakGuard's 900.
    private const short Priority = 890;

    /// <summary>
    /// Multicast and everything above it are left alone, as are 10/8, 169.254/16, 172.16/12 and
    /// 192.168/16. Everything else in IPv4 is held.
    /// </summary>
    private const string PublicIpv4 =
        "outbound and not loopback and ip and " +
        "ip.DstAddr < 224.0.0.0 and " +
        "(ip.DstAddr < 10.0.0.0 or ip.DstAddr > 10.255.255.255) and " +
        "(ip.DstAddr < 169.254.0.0 or ip.DstAddr > 169.254.255.255) and " +
        "(ip.DstAddr < 172.16.0.0 or ip.DstAddr > 172.31.255.255) and " +
        "(ip.DstAddr < 192.168.0.0 or ip.DstAddr > 192.168.255.255)";

    public const string Ipv4Filter = PublicIpv4;

    public const string Ipv6Filter =
        "outbound and not loopback and ipv6 and " +
        "(ipv6.DstAddr < fe80:: or ipv6.DstAddr > febf:ffff:ffff:ffff:ffff:ffff:ffff:ffff) and " +
        "ipv6.DstAddr < ff00::";

    /// Lookups are held too, whatever resolver they are sent to.
    public const string DnsFilter = "outbound and not loopback and (udp.DstPort == 53 or tcp.DstPort == 53)";

    // The packet filter's drop flag: matched packets are discarded by the driver.
    private const ulong DropFlag = WinDivertAddress.FlagDrop;

    private readonly Action<string> log;
    private readonly object gate = new();
    private List<DivertHandle> handles = new();
    private bool narrowed;

    public InternetHold(Action<string>? log = null) => this.log = log ?? (_ => { });

    public bool IsActive
    {
        get { lock (gate) return handles.Count > 0; }
    }

    public bool Engage()
    {
        lock (gate)
        {
            // A full hold already in place is a no-op. From off or narrowed, the full three-filter
            // set is opened.
            if (handles.Count > 0 && !narrowed)
                return true;

            var wasNarrowed = narrowed;
            // On failure, Swap leaves whatever was already open in place, whether that is nothing
            // or the narrowed set.
            if (!Swap(new[] { Ipv4Filter, Ipv6Filter, DnsFilter }))
            {
                log("INTERNET HOLD UNAVAILABLE; this PC is on its normal connection while the VPN is paused");
                return false;
            }

            narrowed = false;
            log(wasNarrowed
                ? "internet hold back to full: the VPN did not connect"
                : "internet hold ON: this PC sends nothing to the internet until a VPN is connected");
            return true;
        }
    }

    public bool NarrowForConnect(IReadOnlyList<TunnelEndpoint> vpnServers)
    {
        lock (gate)
        {
            if (handles.Count == 0)
                return false;

            // Handshake only: lookups and the provider.
            if (!Swap(new[] { BuildConnectFilter(Array.Empty<IPAddress>()), Ipv6Filter }))
            {
                log("internet hold could not be narrowed for the connect; it stays on in full");
                // This still returns true, because the full hold remains in force.
                return true;
            }

            narrowed = true;

            var resolved = Resolve(vpnServers);
            // If this second swap fails, the lookups-only filter from the first swap stays.
            if (resolved.Count > 0 && !Swap(new[] { BuildConnectFilter(resolved), Ipv6Filter }))
                log("internet hold could not let the VPN server through; the connect will fail and the hold stays on");

            log(resolved.Count == 0
                ? "internet hold narrowed for the connect: lookups only (no VPN server address could be resolved)"
                : $"internet hold narrowed for the connect: lookups and the VPN server ({string.Join(", ", resolved)}) only");
            return true;
        }
    }

    public void Release()
    {
        lock (gate)
        {
            if (handles.Count == 0)
                return;

            Close(handles);
            handles = new List<DivertHandle>();
            narrowed = false;
            log("internet hold off");
        }
    }

    public void Dispose() => Release();

    /// Opens the replacements before closing the old, so there is never a moment
    /// with no filter in place. If any replacement fails to open, the ones already
    /// opened are closed and the old set stays.
    private bool Swap(IReadOnlyList<string> filters)
    {
        // Handles opened with the drop flag discard matches in the driver, so no receive thread is
        // needed.
        var fresh = new List<DivertHandle>();
        try
        {
            foreach (var filter in filters)
                fresh.Add(WinDivert.Open(filter, WinDivertAddress.LayerNetwork, Priority, DropFlag));
        }
        catch (Exception ex)
        {
            Close(fresh);
            log("internet hold: the packet filter refused a rule (" + ex.Message + ")");
            return false;
        }

        // The old handles close only after every new one has opened.
        Close(handles);
        handles = fresh;
        return true;
    }

    private void Close(List<DivertHandle> toClose)
    {
        foreach (var handle in toClose)
        {
            try { handle.Dispose(); }
            catch (Exception ex) { log("internet hold close error: " + ex.Message); }
        }
    }

    private List<IPAddress> Resolve(IReadOnlyList<TunnelEndpoint> endpoints)
    {
        var addresses = new List<IPAddress>();
        foreach (var endpoint in endpoints)
        {
            if (IPAddress.TryParse(endpoint.Host, out var literal))
            {
                // Only IPv4 is kept, without duplicates. IPv6 VPN servers stay held by the IPv6
                // filter.
                if (literal.AddressFamily == AddressFamily.InterNetwork && !addresses.Contains(literal))
                    addresses.Add(literal);
                continue;
            }

            try
            {
                foreach (var address in Dns.GetHostAddresses(endpoint.Host))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork && !addresses.Contains(address))
                        addresses.Add(address);
                }
            }
            catch (Exception ex)
            {
                log($"internet hold: could not look up the VPN server '{endpoint.Host}' ({ex.Message})");
            }
        }
        return addresses;
    }

    /// The public-IPv4 hold with DNS, UDP port 9 and each VPN server let through:
    /// `ip.DstAddr != a` per server, each one AND-ed. Public for the tests.
    public static string BuildConnectFilter(IReadOnlyList<IPAddress> vpnServers)
    {
        var filter =
            "outbound and not loopback and ip and " +
            "ip.DstAddr < 224.0.0.0 and " +
            "(ip.DstAddr < 10.0.0.0 or ip.DstAddr > 10.255.255.255) and " +
            "(ip.DstAddr < 169.254.0.0 or ip.DstAddr > 169.254.255.255) and " +
            "(ip.DstAddr < 172.16.0.0 or ip.DstAddr > 172.31.255.255) and " +
            "(ip.DstAddr < 192.168.0.0 or ip.DstAddr > 192.168.255.255) and " +
            "(not udp or udp.DstPort != 53) and " +
            "(not tcp or tcp.DstPort != 53) and " +
            "(not udp or udp.DstPort != 9)";

        foreach (var address in vpnServers)
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
                filter += $" and ip.DstAddr != {address}";
        }
        return filter;
    }
}
