namespace Shared.Contracts.Billing;

/// <summary>
/// Evaluate serves frequent local checks; the async calls return the snapshot the server sends
/// back.
/// </summary>
public interface IEntitlementService
{
    /// <summary>Cheap, local read. Never blocks on the network.</summary>
    EntitlementSnapshot Evaluate();

    /// <summary>True when the active install has never held a trial before.</summary>
    bool IsTrialAvailable { get; }

    /// <summary>Pulls the canonical snapshot from the server.</summary>
    Task<EntitlementSnapshot> RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>Starts the trial.</summary>
    Task<EntitlementSnapshot> StartTrialAsync(CancellationToken cancellationToken = default);
}
