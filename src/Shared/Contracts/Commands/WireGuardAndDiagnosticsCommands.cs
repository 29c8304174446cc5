/*
 * Declares service commands to connect or disconnect a WireGuard profile and export diagnostics,
 * each passing its own type name to ServiceCommand.
 */
namespace Shared.Contracts.Commands
{
    public sealed record ConnectWireGuardCommand(string ProfileId)
        : ServiceCommand(nameof(ConnectWireGuardCommand));

    public sealed record DisconnectWireGuardCommand()
        : ServiceCommand(nameof(DisconnectWireGuardCommand));

    public sealed record ExportDiagnosticsCommand(string DestinationPath)
        : ServiceCommand(nameof(ExportDiagnosticsCommand));
}
