/*
 * Holds one account's trial window and derives trial status, remaining time and entitlement from a
 * current time that callers pass in.
 */
namespace Shared.Contracts.Billing;

public sealed record TrialEntitlement(
    string AccountId,
    DateTimeOffset TrialStartedAtUtc,
    DateTimeOffset TrialEndsAtUtc)
{
    public static TrialEntitlement StartNew(string accountId, DateTimeOffset nowUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // A trial always lasts 24 hours from nowUtc.
        return new TrialEntitlement(accountId, nowUtc, nowUtc.AddHours(24d));
    }

    public TrialStatus GetStatus(DateTimeOffset nowUtc) =>
        nowUtc < TrialEndsAtUtc ? TrialStatus.Active : TrialStatus.Expired;

    public TimeSpan GetRemaining(DateTimeOffset nowUtc)
    {
        // Clamped at zero, so a trial ending at 10:00 checked at 10:30 reports zero rather than
        // minus 30 minutes.
        var remaining = TrialEndsAtUtc - nowUtc;
        return remaining <= TimeSpan.Zero ? TimeSpan.Zero : remaining;
    }

    public EntitlementStatus GetEntitlementStatus(DateTimeOffset nowUtc, SubscriptionStatus subscriptionStatus)
    {
        // Active always means Paid whatever the trial dates; Trialing counts only while the window
        // is open, and anything else is Blocked.
        if (subscriptionStatus == SubscriptionStatus.Active)
        {
            return EntitlementStatus.Paid;
        }

        if (subscriptionStatus == SubscriptionStatus.Trialing &&
            GetStatus(nowUtc) == TrialStatus.Active)
        {
            return EntitlementStatus.Trial;
        }

        return EntitlementStatus.Blocked;
    }
}
