/*
 * Contract to connect a WireGuard profile and to disconnect; every call returns a WireGuardStatus.
 */
using Shared.Contracts.Runtime;

namespace Shared.Contracts.Interop;

public interface IWireGuardTunnelAdapter
{
    WireGuardStatus Connect(WireGuardProfile profile);

    WireGuardStatus Disconnect();

    WireGuardStatus GetStatus();
}
