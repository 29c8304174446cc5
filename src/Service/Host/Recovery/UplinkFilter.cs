using System.Net.NetworkInformation;

namespace Service.Host.Recovery;

/// <summary>
/// Path-candidate criteria for the watchdog (see
/// <see cref="UplinkChangeTracker"/>): Ethernet and Wi-Fi adapters whose name
/// and description match none of the known virtual-adapter patterns.
/// </summary>
public static class UplinkFilter
{
    // Case-insensitive substring match against name and description.
    private static readonly string[] VirtualNamePatterns =
    [
        "WireGuard", "Wintun",
        "vEthernet", "Hyper-V",       // WSL/Hyper-V virtual switches
        "ZeroTier", "Tailscale", "VPN", "mullvad", "warp",
        "Docker", "VirtualBox", "VMware",
        "TAP-Windows", "OpenVPN", "VPN-Service", "TAP",
        "Loopback", "Teredo", "isatap", "6to4", "Hamachi",
    ];

    public static bool LooksPhysical(NetworkInterfaceType type, string name, string description)
    {
        // Only these four interface types pass. Every other type is rejected before any name is
        // checked.
        bool kind = type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet;
        if (!kind) return false;
        // A pattern found anywhere in either string excludes the adapter, ignoring case. For
        // example, a description containing "Hyper-V" rejects an adapter that reports itself as
        // Ethernet.
        return !VirtualNamePatterns.Any(p =>
            name.Contains(p, StringComparison.OrdinalIgnoreCase)
            || description.Contains(p, StringComparison.OrdinalIgnoreCase));
    }
}
