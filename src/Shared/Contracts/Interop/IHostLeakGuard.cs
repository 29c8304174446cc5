namespace Shared.Contracts.Interop;

/// <summary>
/// Fail-closed egress control for the host when the tunnel stops passing traffic while connected.
/// </summary>
public interface IHostLeakGuard
{
    /// <summary>
    /// Endpoints let the guard keep traffic to the tunnel server apart from other egress.
    /// </summary>
    void Engage(string tunnelAdapterName, IReadOnlyList<TunnelEndpoint> tunnelEndpoints);

    void Release();
}
