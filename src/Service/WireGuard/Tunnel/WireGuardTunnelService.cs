/*
 * Passes connect, disconnect and status requests to the injected tunnel adapter and returns
 * whatever status it reports, keeping no state or checks of its own.
 */
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace Service.WireGuard.Tunnel;

public sealed class WireGuardTunnelService
{
    private readonly IWireGuardTunnelAdapter _adapter;

    public WireGuardTunnelService(IWireGuardTunnelAdapter adapter)
    {
        _adapter = adapter;
    }

    public WireGuardStatus Connect(WireGuardProfile profile)
    {
        return _adapter.Connect(profile);
    }

    public WireGuardStatus Disconnect()
    {
        return _adapter.Disconnect();
    }

    public WireGuardStatus GetStatus()
    {
        return _adapter.GetStatus();
    }
}
