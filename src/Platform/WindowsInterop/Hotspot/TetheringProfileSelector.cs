/*
 * Picks one profile candidate to tether from a set. Candidates are dropped if tethering is
 * disabled, if they look like a VPN or a hotspot virtual adapter, or if they lack internet or
 * constrained internet access. The rest are ranked by Score, with ties broken by profile name
 * ignoring case, and null is returned when none remain.
 */
using System.Net.NetworkInformation;
using Windows.Networking.Connectivity;

namespace Platform.WindowsInterop.Hotspot;

internal static class TetheringProfileSelector
{
    /// <summary>
    /// Example: Wi-Fi with InternetAccess, Up and IPv4 scores 1000+200+200+100 = 1500, while
    /// Ethernet with only constrained access, Up and IPv4 scores 0+200+200+80 = 480, so Wi-Fi wins.
    /// </summary>
    public static TetheringProfileCandidate<TProfile>? SelectBest<TProfile>(IEnumerable<TetheringProfileCandidate<TProfile>> candidates)
    {
        return candidates
            .Where(IsUsableInternetProfile)
            .OrderByDescending(Score)
            .ThenBy(candidate => candidate.ProfileName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    private static bool IsUsableInternetProfile<TProfile>(TetheringProfileCandidate<TProfile> candidate)
    {
        if (!candidate.TetheringEnabled) return false;
        if (IsVpnLike(candidate) || IsHotspotVirtualAdapter(candidate)) return false;

        return candidate.ConnectivityLevel is NetworkConnectivityLevel.InternetAccess or NetworkConnectivityLevel.ConstrainedInternetAccess;
    }

    private static int Score<TProfile>(TetheringProfileCandidate<TProfile> candidate)
    {
        var score = 0;
        if (candidate.ConnectivityLevel == NetworkConnectivityLevel.InternetAccess) score += 1000;
        if (candidate.OperationalStatus == OperationalStatus.Up) score += 200;
        if (candidate.HasIpv4Address) score += 200;
        // A WLAN profile and an 802.11 interface together add 100 once, not twice.
        if (candidate.IsWlanConnectionProfile || candidate.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) score += 100;
        if (candidate.NetworkInterfaceType == NetworkInterfaceType.Ethernet) score += 80;
        if (candidate.IsWwanConnectionProfile) score += 60;
        return score;
    }

    private static bool IsHotspotVirtualAdapter<TProfile>(TetheringProfileCandidate<TProfile> candidate)
    {
        return Contains(candidate.NetworkInterfaceDescription, "Wi-Fi Direct Virtual Adapter")
               || Contains(candidate.NetworkInterfaceName, "Local Area Connection*");
    }

    private static bool IsVpnLike<TProfile>(TetheringProfileCandidate<TProfile> candidate)
    {
        // Any description containing VPN, in any case, is excluded, so this catches more than the
        // named products.
        return candidate.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel
               || Contains(candidate.ProfileName, "WireGuard")
               || Contains(candidate.ProfileName, "Wintun")
               || Contains(candidate.ProfileName, "Mysterium")
               || Contains(candidate.NetworkInterfaceDescription, "WireGuard")
               || Contains(candidate.NetworkInterfaceDescription, "Wintun")
               || Contains(candidate.NetworkInterfaceDescription, "Mysterium")
               || Contains(candidate.ProfileName, "OpenVPN")
               || Contains(candidate.NetworkInterfaceDescription, "TAP-Windows")
               || Contains(candidate.NetworkInterfaceDescription, "Data Channel Offload")
               || Contains(candidate.NetworkInterfaceDescription, "OpenVPN")
               || Contains(candidate.NetworkInterfaceDescription, "VPN");
    }

    /// <summary>
    /// A null value never matches.
    /// </summary>
    private static bool Contains(string? value, string needle)
        => value?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;
}
