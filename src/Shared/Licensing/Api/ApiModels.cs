/*
 * Immutable positional records that carry tunnel, device, status and event data; each has value
 * equality and every optional field is nullable.
 */
namespace Shared.Licensing.Api;

public sealed record TunnelReport(
    ReportedVpnKind Kind,
    ReportedTunnelState State,
    string? ProviderName,
    DateTimeOffset? ConnectedAtUtc);

public sealed record ConnectedDeviceReport(
    string DeviceKey,
    string Name,
    string IpAddress,
    bool Online,
    DateTimeOffset ConnectedAtUtc,
    DateTimeOffset LastSeenAtUtc,
    long BytesDown,
    long BytesUp,
    double DownBitsPerSecond,
    double UpBitsPerSecond,
    int? WifiRoundTripMs)
{
    /// <summary>
    /// These three optional properties sit outside the positional constructor, so callers set them
    /// with an object initializer or leave them null.
    /// </summary>
    public string? DeviceType { get; init; }
    public string? MacVendor { get; init; }
    public string? Control { get; init; }
}

/// <summary>
/// Only NextReportSeconds must be passed; the other parameters default to null.
/// </summary>
public sealed record ComputerStatusResponse(
    int? NextReportSeconds,
    bool? RecheckPlan = null,
    AppUpdateInfo? Update = null,
    IReadOnlyList<DeviceRule>? DeviceRules = null);

public sealed record ComputerEvent(
    Guid Id,
    string Type,
    DateTimeOffset OccurredAtUtc,
    string? DeviceKey = null,
    string? DeviceName = null,
    string? Detail = null);
