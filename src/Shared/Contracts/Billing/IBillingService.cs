namespace Shared.Contracts.Billing;

/// <summary>
/// Control-plane client for the account's paid-plan subscription. The customer's card never touches
/// this app — checkout and the self-service portal run in their browser on DraneTix-hosted Stripe
/// pages. Like <see cref="IAccountService"/>, this returns results and never throws for an expected
/// "not allowed / not configured" outcome, so the UI can message it inline.
/// </summary>
public interface IBillingService
{
    /// <summary>
    /// Builds the hosted-checkout link for a paid plan — or, if the account already holds an active
    /// subscription, returns just the self-service billing page instead (<see cref="BillingLinkResult.AlreadySubscribed"/>),
    /// so the caller can open the right page without a second round trip. Open in the default browser.
    /// </summary>
    Task<BillingLinkResult> CreateCheckoutAsync(PlanCode plan, CancellationToken cancellationToken = default);

    /// <summary>Changes the account's existing paid subscription to another plan — a paid-plan change, not new checkout.</summary>
    Task<PlanChangeResult> ChangePlanAsync(PlanCode plan, CancellationToken cancellationToken = default);

    /// <summary>Builds the hosted customer-portal link (update card, invoices, cancel). Open in the default browser.</summary>
    Task<BillingLinkResult> CreatePortalAsync(CancellationToken cancellationToken = default);

    /// <summary>Lists the account's device-linking slots — the paid plan's slot count and each
    /// registered device, with the computer this app is running on marked as current.</summary>
    Task<DeviceListResult> GetDevicesAsync(CancellationToken cancellationToken = default);

    /// <summary>Removes one of the account's registered devices by id, freeing its slot.</summary>
    Task<AccountResult> RemoveDeviceAsync(string deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds a link into the browser-hosted account portal (e.g. <c>devices</c> or
    /// <c>billing</c>). <paramref name="page"/> is one of the portal's pages; <c>null</c>
    /// opens the portal itself. The default implementation issues no link and returns a
    /// failed result whose message asks the person to open the portal in their browser.
    /// </summary>
    Task<BillingLinkResult> CreateAccountPortalLinkAsync(string? page = null, CancellationToken cancellationToken = default)
        => Task.FromResult(new BillingLinkResult(false, "Open the DraneTix portal in your browser to manage your account."));
}

/// <summary>Result of a billing link request. Failures (sign-in required, plan not configured) carry a user-facing message, not an exception.</summary>
/// <param name="Url">The link to open in the default browser; null only when <c>Succeeded</c> is false.</param>
/// <param name="AlreadySubscribed">True when the account already holds an active subscription — <paramref name="Url"/> is then the self-service billing page, not a checkout page.</param>
/// <param name="Requested">True when no link was issued but the request itself was recorded — the request form may be replaced with a confirmation.</param>
public sealed record BillingLinkResult(bool Succeeded, string Message, Uri? Url = null, bool AlreadySubscribed = false, bool Requested = false);

/// <summary>Result of a paid-plan change — same not-an-exception error model as <see cref="BillingLinkResult"/>.</summary>
public sealed record PlanChangeResult(bool Succeeded, string Message);

/// <summary>One device listed in an account's device-linking slot list.</summary>
/// <param name="Id">The id to pass back to remove this device.</param>
/// <param name="LastSeenAtUtc">When the control plane last heard from this device.</param>
public sealed record AccountDevice(string Id, string Name, DateTimeOffset LastSeenAtUtc, bool IsCurrent);

/// <summary>Result of listing device-linking slots — <paramref name="Limit"/> is the most devices this account's plan allows. Failures carry a user-facing message.</summary>
public sealed record DeviceListResult(bool Succeeded, string Message, IReadOnlyList<AccountDevice> Devices, int Limit);
