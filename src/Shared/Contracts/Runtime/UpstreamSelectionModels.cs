
/*
 * Classifies upstream paths by health and by adapter kind; Unknown is the zero value in both.
 */
namespace Shared.Contracts.Runtime;

public enum PathHealthState
{
    Unknown,
    Healthy,
    Degraded,
    Unhealthy
}

public enum UpstreamKind
{
    Unknown,
    Ethernet,
    WiFi,
    WireGuard,
    OpenVpn,
    Cellular,
    Virtual,
    ExternalVpn
}
