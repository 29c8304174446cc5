namespace Shared.Contracts.Interop;

/// <summary>
/// Holds this machine's own internet while no VPN is connected: public IPv4 and IPv6 traffic
/// and DNS are dropped. While a VPN connects, the hold is narrowed so its servers get through.
/// </summary>
public interface IInternetHold
{
    bool IsActive { get; }

    bool Engage();

    bool NarrowForConnect(IReadOnlyList<TunnelEndpoint> vpnServers);

    void Release();
}
