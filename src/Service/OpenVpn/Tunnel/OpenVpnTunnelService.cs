/*
 * Passes each connect, disconnect and status request straight to the injected tunnel adapter and
 * returns its status unchanged, adding no state or logic of its own.
 */
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace Service.OpenVpn.Tunnel;

public sealed class OpenVpnTunnelService
{
    private readonly IOpenVpnTunnelAdapter _adapter;

    public OpenVpnTunnelService(IOpenVpnTunnelAdapter adapter)
    {
        _adapter = adapter;
    }

    /// <summary>
    /// Profile and credentials are not checked here; whatever the adapter does with them, including
    /// throwing, reaches the caller directly.
    /// </summary>
    public OpenVpnStatus Connect(OpenVpnProfile profile, OpenVpnCredentials credentials)
    {
        return _adapter.Connect(profile, credentials);
    }

    public OpenVpnStatus Disconnect()
    {
        return _adapter.Disconnect();
    }

    public OpenVpnStatus GetStatus()
    {
        return _adapter.GetStatus();
    }
}
