using System;
using Shared.Contracts.Billing;
using Shared.Contracts.Interop;

namespace Shared.Licensing
{
    /// <summary>
    /// Signed statement of what an account is entitled to on one device.
    /// </summary>
    public sealed record EntitlementToken(
        int Version,
        string AccountId,
        string? Email,
        string DeviceId,
        EntitlementStatus Status,
        PlanCode? Plan,
        string? Reason,
        DateTimeOffset? TrialEndsAtUtc,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset ExpiresAtUtc,
        SharingSettings? Sharing = null)
    {
        /// <summary>
        /// Decoding rejects any token whose Version differs from this, so raising it invalidates
        /// every token already issued.
        /// </summary>
        public const int CurrentVersion = 1;
    }
}
