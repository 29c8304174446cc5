/*
 * Runtime state enums for the share mode, protection readiness, tunnel connection lifecycle and
 * hotspot state. A default value of each is its first member: Direct, Blocked, Disconnected or
 * Off.
 */
using System.Net.NetworkInformation;
using Shared.Licensing.Api;

namespace Shared.Contracts.Runtime;

public enum ShareMode
{
    Direct,
    WireGuard,
    OpenVpn,
    External
}

public enum ProtectionState
{
    Blocked,
    WaitingForUpstream,
    WaitingForVpn,
    Ready
}

public enum TunnelConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Unhealthy
}

public enum HotspotOperationalState
{
    Off,
    Starting,
    On,
    Stopping,
    Failed,
    Unsupported
}
