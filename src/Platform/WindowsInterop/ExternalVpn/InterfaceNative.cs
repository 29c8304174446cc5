using System.Net;
using System.Runtime.InteropServices;
using Platform.WindowsInterop.Networking;

namespace Platform.WindowsInterop.ExternalVpn;

/// <summary>
/// IP Helper (iphlpapi.dll) reads about interfaces that .NET's NetworkInterface does not give.
/// </summary>
internal static class InterfaceNative
{
    private const ushort AfInet = 2;
    private const int EthernetType = 6;
    private const int WifiType = 71;

    /// <summary>
    /// Public addresses that answer on TCP 443, to prove a path reaches the internet; the same
    /// public resolvers the tunnel DNS falls back to.
    /// </summary>
    public static IReadOnlyList<IPAddress> InternetProbeAddresses => TunnelDnsServers.PublicFallback;

    /// <summary>
    /// The interface Windows' IPv4 routing sends internet traffic out of, or null when there is
    /// no route. A full-tunnel VPN owns it; a split tunnel does not.
    /// </summary>
    public static uint? InternetRouteInterface()
    {
        // The address goes in as it lies in memory, which is network byte order.
        var destination = BitConverter.ToUInt32(InternetProbeAddresses[0].GetAddressBytes());
        return GetBestInterface(destination, out var index) == 0 ? index : null;
    }

    /// <summary>
    /// Whether a physical device sits behind the interface. When Windows cannot say, an Ethernet
    /// or Wi-Fi type counts as hardware.
    /// </summary>
    public static bool IsHardwareInterface(uint interfaceIndex, int interfaceType)
    {
        var row = new IfRow2 { InterfaceIndex = interfaceIndex };
        return GetIfEntry2(ref row) == 0
            ? (row.InterfaceAndOperStatusFlags & 1) != 0
            : interfaceType is EthernetType or WifiType;
    }

    /// <summary>Null when the interface's IPv4 settings cannot be read.</summary>
    public static bool? IsIpv4ForwardingEnabled(uint interfaceIndex)
    {
        var row = new IpInterfaceRow();
        InitializeIpInterfaceEntry(ref row);
        row.Family = AfInet;
        row.InterfaceIndex = interfaceIndex;
        return GetIpInterfaceEntry(ref row) == 0 ? row.ForwardingEnabled != 0 : null;
    }

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int GetBestInterface(uint destinationAddress, out uint bestInterfaceIndex);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int GetIfEntry2(ref IfRow2 row);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern void InitializeIpInterfaceEntry(ref IpInterfaceRow row);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int GetIpInterfaceEntry(ref IpInterfaceRow row);

    /// <summary>
    /// MIB_IF_ROW2, of which only the index (looked up by when the LUID is zero) and the
    /// HardwareInterface bit of InterfaceAndOperStatusFlags are used.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 1352)]
    private struct IfRow2
    {
        [FieldOffset(8)] public uint InterfaceIndex;
        [FieldOffset(1152)] public byte InterfaceAndOperStatusFlags;
    }

    /// <summary>MIB_IPINTERFACE_ROW, with the fields used here.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 168)]
    private struct IpInterfaceRow
    {
        [FieldOffset(0)] public ushort Family;
        [FieldOffset(16)] public uint InterfaceIndex;
        [FieldOffset(41)] public byte ForwardingEnabled;
    }
}
