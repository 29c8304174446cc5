/*
 * Contract to connect an OpenVPN profile with credentials and to disconnect; every call returns an
 * OpenVpnStatus.
 */
using Shared.Contracts.Runtime;

namespace Shared.Contracts.Interop;

public interface IOpenVpnTunnelAdapter
{
    OpenVpnStatus Connect(OpenVpnProfile profile, OpenVpnCredentials credentials);

    OpenVpnStatus Disconnect();

    OpenVpnStatus GetStatus();
}
