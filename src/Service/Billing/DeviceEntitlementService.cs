using Shared.Contracts.Billing;

namespace Service.Billing;

/// <summary>
/// The coordinator's fallback when no entitlement service is handed in. Only the server can say
/// that this device may be used, so without it every answer is Blocked, with no trial.
/// </summary>
public sealed class DeviceEntitlementService : IEntitlementService
{
    private static readonly EntitlementSnapshot NoServer =
        EntitlementSnapshot.Blocked("The licence could not be checked: no licence server is configured.");

    public EntitlementSnapshot Evaluate() => NoServer;

    public bool IsTrialAvailable => false;

    public Task<EntitlementSnapshot> RefreshAsync(CancellationToken cancellationToken = default) => Task.FromResult(NoServer);

    public Task<EntitlementSnapshot> StartTrialAsync(CancellationToken cancellationToken = default) => Task.FromResult(NoServer);
}
