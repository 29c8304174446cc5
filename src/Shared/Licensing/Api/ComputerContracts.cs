using Shared.Licensing.Api;

namespace Shared.Licensing.Api;

/// <summary>What a Windows machine reports about itself.</summary>
public static class ReportingRoutes
{
    /// <summary>
    /// No leading slash, so each path resolves under a base address that ends with a slash.
    /// </summary>
    public const string Status = "v1/computers/current/status";
    public const string Events = "v1/computers/current/events";
}

/// <summary>
/// Same members in the same order as HotspotOperationalState; keep both in step so int casts map
/// correctly.
/// </summary>
public enum ReportedHotspotState
{
    Off,
    Starting,
    On,
    Stopping,
    Failed,
    Unsupported
}

public enum ReportedTunnelState
{
    Disconnected,
    Connecting,
    Connected,
    Unhealthy
}

/// <summary>
/// Numbers line up with ShareMode: Direct and None are both 0.
/// </summary>
public enum ReportedVpnKind
{
    None,
    WireGuard,
    OpenVpn,
    External
}

/// <summary>Never rename or renumber an existing event type.</summary>
public static class ComputerEventTypes
{
    public const string HotspotStarted = "hotspot_started";
    public const string HotspotStopped = "hotspot_stopped";
    public const string VpnConnected = "vpn_connected";
    public const string VpnDisconnected = "vpn_disconnected";
    public const string SharingStarted = "sharing_started";
    public const string KillSwitchEngaged = "kill_switch_engaged";
    public const string KillSwitchCleared = "kill_switch_cleared";
    public const string DeviceJoined = "device_joined";
    public const string DeviceLeft = "device_left";
    public const string VpnServerChanged = "vpn_server_changed";
}

public enum ComputerSharingState
{
    NotSharing,
    Preparing,
    Sharing,
    KillSwitch,
    /// <summary>The hotspot is off: the same value as NotSharing.</summary>
    Off = NotSharing,
    /// <summary>The hotspot is on and sharing not yet confirmed: the same value as Preparing.</summary>
    Starting = Preparing
}

/// <summary>
/// Commands and the resulting states are distinct strings.
/// </summary>
public static class DeviceControlKinds
{
    public const string Disconnect = "disconnect";
    public const string Block = "block";
    public const string Unblock = "unblock";
    public const string Disconnected = "disconnected";
    public const string Blocked = "blocked";
}

/// <summary>
/// The kinds a connected device is reported as (ConnectedDeviceReport.DeviceType).
/// </summary>
public static class DeviceTypes
{
    public const string Desktop = "desktop";
    public const string Mobile = "mobile";
    public const string Tablet = "tablet";
    public const string Console = "console";
}

/// <summary>
/// The change stream (ServerChangeListener.Route) is server-sent events: each line that starts
/// with this prefix tells the computer that something changed for it. Other lines keep the
/// connection alive.
/// </summary>
public static class ServerChangeStream
{
    public const string NotificationPrefix = "data:";
}
