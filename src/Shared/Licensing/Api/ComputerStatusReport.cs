using System;
using System.Collections.Generic;

namespace Shared.Licensing.Api;

/// <summary>The companion on a computer, as the server last heard.
///
/// <para>This is the reason the account screen can show <i>which</i> computers are on right now and
/// what each is doing with its hotspot.</para></summary>
public sealed record ComputerStatusReport(
    DateTimeOffset ObservedAtUtc,
    string? AppVersion,
    string? WindowsVersion,
    ComputerSharingState Sharing,
    HotspotReport Hotspot,
    TunnelReport Tunnel,
    IReadOnlyList<ConnectedDeviceReport> Devices)
{
    /// <summary>The edition of Windows itself.</summary>
    public string? WindowsName { get; init; } = null;

    /// <summary>
    /// Unlike the other extras this is declared non-nullable, yet it still defaults to null when a
    /// report omits it.
    /// </summary>
    public string Architecture { get; init; } = null;

    public string? VpnProtocol { get; init; } = null;

    public string? WifiBand { get; init; } = null;

    /// <summary>Devices the owner has blocked – kept apart from <see cref="Devices"/> so the dashboard
    /// never has to guess from the rule set why a device is not on the list</summary>
    public IReadOnlyList<BlockedDeviceReport> BlockedDevices { get; init; } = null;
}
