/*
 * Contract that returns the known adapters as a read-only list of upstream selections.
 */
using Shared.Contracts.Runtime;

namespace Service.NetworkMonitor.Adapters;

public interface INetworkAdapterInventory
{
    IReadOnlyList<UpstreamSelection> GetKnownAdapters();
}
