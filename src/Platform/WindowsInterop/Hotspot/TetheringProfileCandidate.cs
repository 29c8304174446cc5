/*
 * Holds the facts about one connection profile that TetheringProfileSelector weighs, keeping the
 * profile itself as a generic TProfile that the selector never inspects.
 */
using System.Net.NetworkInformation;
using Windows.Networking.Connectivity;

namespace Platform.WindowsInterop.Hotspot;

internal sealed record TetheringProfileCandidate<TProfile>(
    TProfile Profile,
    string ProfileName,
    string AdapterId,
    bool IsWlanConnectionProfile,
    bool IsWwanConnectionProfile,
    NetworkConnectivityLevel ConnectivityLevel,
    string NetworkInterfaceName,
    string NetworkInterfaceDescription,
    NetworkInterfaceType? NetworkInterfaceType,
    OperationalStatus? OperationalStatus,
    bool HasIpv4Address,
    bool TetheringEnabled);
