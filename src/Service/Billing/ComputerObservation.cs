using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace Service.Billing;

// Computers observed locally for the currently known Hub account.
public sealed record ComputerObservation(
    RuntimeSnapshot Snapshot,
    IReadOnlyList<HotspotClient> Clients,
    string NetworkName)
{
    public string? WifiBand { get; init; }

    /// <summary>
    /// Defaults to empty, so an observation built without blocks never yields null here.
    /// </summary>
    public IReadOnlyList<LocalBlock> LocalBlocks { get; init; } = Array.Empty<LocalBlock>();
}
