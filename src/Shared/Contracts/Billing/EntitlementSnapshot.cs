using Shared.Contracts.Interop;

namespace Shared.Contracts.Billing;

public sealed record EntitlementSnapshot(
    EntitlementStatus Status,
    string Reason,
    PlanCode? Plan,
    DateTimeOffset? TrialEndsAtUtc,
    TimeSpan? TrialRemaining,
    SharingSettings? Sharing = null)
{
    /// <summary>
    /// Sentinel snapshot used before entitlement has been evaluated.
    /// <see cref="CanUseApp"/> treats it as blocked.
    /// </summary>
    public static readonly EntitlementSnapshot NotEvaluated = new(
        EntitlementStatus.Blocked,
        "Entitlement has not been evaluated.",
        Plan: null,
        TrialEndsAtUtc: null,
        TrialRemaining: null);

    public static EntitlementSnapshot Paid(PlanCode plan) =>
        new(EntitlementStatus.Paid, $"Active: {plan} plan.", plan, null, null);

    /// <summary>
    /// Plan is null for a trial, so callers cannot read a plan from it.
    /// </summary>
    public static EntitlementSnapshot Trial(DateTimeOffset endsAtUtc, TimeSpan remaining) =>
        new(EntitlementStatus.Trial, $"Free trial: {FormatRemaining(remaining)} remaining.", null, endsAtUtc, remaining);

    public static EntitlementSnapshot Blocked(string reason) =>
        new(EntitlementStatus.Blocked, reason, null, null, null);

    /// <summary>
    /// True when the app is usable (trial or paid). False when blocked.
    /// </summary>
    public bool CanUseApp => Status is EntitlementStatus.Trial or EntitlementStatus.Paid;

    /// <summary>
    /// Whole hours plus zero-padded minutes, e.g. 25h 5m 30s gives "25h 05m" and 45m gives "45m".
    /// Seconds are dropped, so under a minute shows "0m". A negative span would also take the
    /// minutes branch.
    /// </summary>
    private static string FormatRemaining(TimeSpan remaining) =>
        remaining.TotalHours >= 1
            ? $"{(int)remaining.TotalHours}h {remaining.Minutes:00}m"
            : $"{remaining.Minutes}m";
}
