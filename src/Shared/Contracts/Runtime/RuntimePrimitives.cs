/*
 * Immutable status records for an external tunnel and a chosen upstream adapter; a single shared
 * Disconnected instance stands for the no-tunnel case.
 */
namespace Shared.Contracts.Runtime;

public sealed record ExternalTunnelStatus(
    TunnelConnectionState ConnectionState,
    string? AdapterId,
    string? AdapterName,
    string? ProviderName,
    string? AssignedAddress,
    DateTimeOffset? AttachedAt,
    bool IsFullTunnel,
    bool IsReachable,
    string? LastError)
{
    public bool IsAdapterDown { get; init; }

    /// <summary>
    /// True only when connected, full-tunnel and reachable all hold; IsAdapterDown plays no part.
    /// </summary>
    public bool IsSharable => ConnectionState == TunnelConnectionState.Connected && IsFullTunnel && IsReachable;

    public static readonly ExternalTunnelStatus Disconnected = new(
        TunnelConnectionState.Disconnected,
        null,
        null,
        null,
        null,
        null,
        false,
        false,
        null);
}

public sealed record UpstreamSelection(
    string AdapterId,
    string DisplayName,
    UpstreamKind Kind,
    bool IsHealthy,
    string? DiagnosticSummary);
