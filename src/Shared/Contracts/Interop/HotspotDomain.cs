/*
 * Immutable records describe whether a hotspot is supported, how a start attempt ended, each
 * connected client's identity and traffic figures, and raw byte counts per IP address.
 */
namespace Shared.Contracts.Interop;

public sealed record HotspotCapabilityReport(bool IsSupported, string? UnsupportedReason);

public sealed record HotspotStartResult(bool Success, string? ErrorReason);

public sealed record HotspotClient(
    string DisplayName,
    string IpAddress,
    string MacAddress,
    DateTimeOffset ConnectedAt,
    bool IsOnline)
{
    /// <summary>
    /// The init-only members below keep their defaults (zero, null or default) unless an object
    /// initializer sets them.
    /// </summary>
    public long BytesDown { get; init; }
    public long BytesUp { get; init; }
    public double DownBitsPerSecond { get; init; }
    public double UpBitsPerSecond { get; init; }
    public DateTimeOffset LastSeenAt { get; init; }
    public int? RoundTripMs { get; init; }
    public ClientControl Control { get; init; }
    public bool ControlByOwner { get; init; }
}

/// <summary>
/// RoundTripMs may be omitted and then stays null.
/// </summary>
public sealed record ClientTrafficSample(
    string IpAddress,
    long BytesDown,
    long BytesUp,
    int? RoundTripMs = null);
