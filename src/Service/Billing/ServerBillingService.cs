using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Contracts.Billing;
using Shared.Licensing.Api;

namespace Service.Billing;

/// <summary>
/// <see cref="IBillingService"/> backed by the licensing server. Every call first requires a
/// signed-in account and then lets the server resolve it.
/// </summary>
public sealed class ServerBillingService : IBillingService
{
    private readonly LicensingClient _client;
    private readonly LicensingSession _session;

    public ServerBillingService(LicensingClient client, LicensingSession session)
    {
        _client = client;
        _session = session;
    }

    public async Task<BillingLinkResult> CreateCheckoutAsync(PlanCode plan, CancellationToken cancellationToken = default)
    {
        if (_session.Account is null)
        {
            return new BillingLinkResult(false, "Tek Dağıt+ için önce hesabınıza giriş yapın.", null);
        }

        var call = await _client
            .PostAsync<LinkResponse>(ApiRoutes.BillingCheckout, new CheckoutRequest(plan), cancellationToken)
            .ConfigureAwait(false);

        // Billing disabled is a product state, not a failure: the flag travels in a field so the
        // caller knows the server cannot charge.
        if (call.Code == ApiCodes.NotAvailable)
        {
            return new BillingLinkResult(false, call.Message, null, BillingNotConfigured: true);
        }

        // `plan_required` means the account holds no plan for this request; the caller is told
        // so through its own flag rather than a plain failure.
        if (call.Code == ApiCodes.PlanRequired)
        {
            return new BillingLinkResult(false, call.Message, null, BillingNotConfigured: false, NoPlan: true);
        }

        // A server that reports an existing subscription gets no link; the flag lets the caller
        // offer a plan change instead of a new checkout.
        if (call.Code == ApiCodes.AlreadySubscribed)
        {
            return new BillingLinkResult(false, call.Message, null, AlreadySubscribed: true);
        }

        // Too many devices sets the Requested flag instead, so the caller can steer the user to
        // removing a device before buying.
        if (call.Code == ApiCodes.TooManyDevices)
        {
            return new BillingLinkResult(false, call.Message, null, Requested: true);
        }

        // Reached only after the codes above have been handled, since Result would report them
        // as plain failures without their flags.
        return Result(call, "Ödeme sayfası hazırlandı.", _client.ServerAddress);
    }

    public async Task<PlanChangeResult> ChangePlanAsync(PlanCode plan, CancellationToken cancellationToken = default)
    {
        if (_session.Account is null)
        {
            return new PlanChangeResult(false, "Planı değiştirmek için önce hesabınıza giriş yapın.", null);
        }

        var call = await _client
            .PostAsync<PlanChangeResponse>(ApiRoutes.BillingChangePlan, new CheckoutRequest(plan), cancellationToken)
            .ConfigureAwait(false);

        // A successful status with no body counts as a failure, so Value is non-null below.
        if (!call.Ok || call.Value is null)
        {
            return new PlanChangeResult(false, call.Message, null);
        }

        // No payment address: there is nothing to pay and nowhere to send the browser.
        if (call.Value.PaymentUrl is null)
        {
            return new PlanChangeResult(true, call.Value.Message, null);
        }

        // The address comes from the response, so it is validated before it may be opened.
        return Uri.TryCreate(call.Value.PaymentUrl, UriKind.Absolute, out var pay) && PaymentPages.MayOpen(pay, _client.ServerAddress)
            ? new PlanChangeResult(true, call.Value.Message, pay)
            : new PlanChangeResult(false, ApiMessages.InvalidResponse, null);
    }

    public async Task<PlanSummaryResult> GetPlanSummaryAsync(CancellationToken cancellationToken = default)
    {
        if (_session.Account is null)
        {
            return new PlanSummaryResult(false, ApiMessages.SignInRequired, null, false);
        }

        var call = await _client.GetAsync<PlanSummaryResponse>(ApiRoutes.BillingPlan, cancellationToken).ConfigureAwait(false);
        if (!call.Ok || call.Value is null)
        {
            return new PlanSummaryResult(false, call.Message, null, false);
        }

        var plan = call.Value;
        // The first match wins: a Pro lifetime plan outranks a Fast status, which outranks an
        // active legacy Fast status. Anything else, including a null status, is labelled as a
        // monthly subscription. Comparisons ignore case.
        var label = plan.HasProLifetime ? ApiMessages.Updated
                  : string.Equals(plan.Status, ApiPlans.Fast, StringComparison.OrdinalIgnoreCase) ? ApiMessages.ActiveFastLifetime
                  : string.Equals(plan.LegacyFastStatus, ApiStatuses.Active, StringComparison.OrdinalIgnoreCase) ? ApiMessages.ActiveLegacyFastLifetime
                  : ApiMessages.ActiveMonthlySubscription;

        return new PlanSummaryResult(true, label, plan.Plan, plan.HasProLifetime);
    }

    public async Task<BillingLinkResult> CreatePortalAsync(CancellationToken cancellationToken = default)
    {
        if (_session.Account is null)
        {
            return new BillingLinkResult(false, ApiMessages.SignInRequired, null);
        }

        // The portal request has no body; the server works out the account from the session.
        var call = await _client
            .PostAsync<LinkResponse>(ApiRoutes.BillingPortal, null, cancellationToken)
            .ConfigureAwait(false);

        return Result(call, ApiMessages.BillingPortalOpened, _client.ServerAddress);
    }

    public async Task<BillingLinkResult> CreateAccountPortalLinkAsync(string? page = null, CancellationToken cancellationToken = default)
    {
        if (_session.Account is null)
        {
            return new BillingLinkResult(false, ApiMessages.SignInRequired, null);
        }

        var call = await _client
            .PostAsync<LinkResponse>(ApiRoutes.AccountPortal, new PortalLinkRequest(page), cancellationToken)
            .ConfigureAwait(false);

        if (!call.Ok)
        {
            return new BillingLinkResult(false, call.Message, null);
        }

        // Unlike the payment links, any HTTPS host is accepted here; plain HTTP is allowed only
        // when the licensing server itself is reached over HTTP. A missing or relative URL,
        // including a successful call with no body, ends in InvalidAccountPortalAddress.
        return Uri.TryCreate(call.Value?.Url, UriKind.Absolute, out var link)
               && (link.Scheme == Uri.UriSchemeHttps
                   || link.Scheme == Uri.UriSchemeHttp && _client.ServerAddress.Scheme == Uri.UriSchemeHttp)
            ? new BillingLinkResult(true, ApiMessages.AccountPortalOpened, link)
            : new BillingLinkResult(false, ApiMessages.InvalidAccountPortalAddress, null);
    }

    public async Task<DeviceListResult> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        if (_session.Account is null)
        {
            // Failures return an empty list and a limit of 0, so callers never have to check for
            // null.
            return new DeviceListResult(false, ApiMessages.SignInRequired, Array.Empty<AccountDevice>(), 0);
        }

        var call = await _client
            .GetAsync<DeviceListResponse>(ApiRoutes.Devices, cancellationToken)
            .ConfigureAwait(false);

        if (!call.Ok || call.Value is null)
        {
            return new DeviceListResult(false, call.Message, Array.Empty<AccountDevice>(), 0);
        }

        var devices = call.Value.Devices
            .Select(d => new AccountDevice(d.Id, d.Name, d.LastSeenAtUtc, d.IsCurrent))
            .ToList();

        return new DeviceListResult(true, ApiMessages.Updated, devices, call.Value.Limit);
    }

    public async Task<AccountResult> RemoveDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        if (_session.Account is null)
        {
            return new AccountResult(false, ApiMessages.SignInRequired, null);
        }

        // Escaping keeps the id inside one path segment: "a/b" is sent as "a%2Fb", not as a deeper
        // route.
        var call = await _client
            .DeleteAsync<object>(ApiRoutes.Devices + "/" + Uri.EscapeDataString(deviceId), cancellationToken)
            .ConfigureAwait(false);

        // Success hands back the current session account. A failure returns no account.
        return call.Ok
            ? new AccountResult(true, ApiMessages.DeviceFreed, _session.Account)
            : new AccountResult(false, call.Message, null);
    }

    /// <summary>
    /// Shared by the checkout and billing portal calls. A failed call keeps the server's message,
    /// while a missing, relative or disallowed URL becomes InvalidResponse, so an unchecked link is
    /// never returned.
    /// </summary>
    private static BillingLinkResult Result(ApiCall<LinkResponse> call, string successMessage, Uri serverAddress)
    {
        if (!call.Ok)
        {
            return new BillingLinkResult(false, call.Message, null);
        }

        if (!Uri.TryCreate(call.Value?.Url, UriKind.Absolute, out var link) || !PaymentPages.MayOpen(link, serverAddress))
        {
            return new BillingLinkResult(false, ApiMessages.InvalidResponse, null);
        }

        return new BillingLinkResult(true, successMessage, link);
    }

    private sealed record PlanSummaryResponse(PlanCode? Plan, string? LegacyFastStatus, string Status, bool HasProLifetime);
}
