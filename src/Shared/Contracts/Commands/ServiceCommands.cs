/*
 * Service commands are immutable records, and each concrete command passes its own type name to
 * the base as CommandType. A command therefore carries a string tag naming its kind alongside its
 * payload. The static factories on the base build a concrete command and return it typed as the
 * base.
 */
using Shared.Contracts.Runtime;

namespace Shared.Contracts.Commands;

public abstract record ServiceCommand(string CommandType)
{
    public static ServiceCommand StartHotspot(string ssid, string password) =>
        new StartHotspotCommand(ssid, password);

    public static ServiceCommand StopHotspot() => new StopHotspotCommand();

    public static ServiceCommand SelectUpstream(string adapterId, ShareMode shareMode) =>
        new SelectUpstreamCommand(adapterId, shareMode);

    public static ServiceCommand ConnectWireGuard(string profileId) =>
        new ConnectWireGuardCommand(profileId);

    public static ServiceCommand DisconnectWireGuard() => new DisconnectWireGuardCommand();

    public static ServiceCommand ExportDiagnostics(string destinationPath) =>
        new ExportDiagnosticsCommand(destinationPath);
}

/// <summary>
/// The tag comes from nameof, so renaming a record also changes the CommandType text its instances
/// carry.
/// </summary>
public sealed record StartHotspotCommand(string Ssid, string Password) : ServiceCommand(nameof(StartHotspotCommand));

public sealed record StopHotspotCommand() : ServiceCommand(nameof(StopHotspotCommand));

public sealed record SelectUpstreamCommand(string AdapterId, ShareMode ShareMode)
    : ServiceCommand(nameof(SelectUpstreamCommand));
