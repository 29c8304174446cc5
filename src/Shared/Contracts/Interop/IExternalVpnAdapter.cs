/*
 * Contract to detect external VPN candidates, attach to one by adapter id, read its status and
 * detach.
 */
using Shared.Contracts.Runtime;

namespace Shared.Contracts.Interop;

public interface IExternalVpnAdapter
{
    IReadOnlyList<ExternalVpnCandidate> Detect(bool includeAll);

    ExternalTunnelStatus Attach(string adapterId);

    ExternalTunnelStatus GetStatus();

    ExternalTunnelStatus Detach();
}
