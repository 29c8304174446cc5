/*
 * Every public method first checks that the session has an account; without one it returns a
 * failed result with a sign-in message and never calls the server. Otherwise it makes one call
 * through the licensing client and maps the outcome into a result record. A link from the server
 * is returned only if it parses as an absolute URI and PaymentPages.MayOpen accepts it against the
 * client's server address. The class keeps no state beyond the two injected references.
 */
using Service.Licensing;
using Shared.Contracts.Billing;
using Shared.Licensing.Api;

namespace Service.Billing;

/// <summary>
/// Talks to the licensing server for the signed-in account: plan purchase and change,
/// the billing portal, and the account's devices.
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

    public async Task<BillingLinkResult> CreateCheckoutAsync(PlanCode plan,
        CancellationToken cancellationToken = default)
    {
        if (_session.Account == null)
            return new BillingLinkResult(false, Strings.ErrorNeedsSignIn, null);
        var call = await _client.PostAsync<LinkResponse>(
            LicensingRoutes.Checkout, new CheckoutRequest(plan), cancellationToken);

        // These two codes are checked before Link so the caller gets a failure with the fourth or
        // fifth flag set, rather than a plain failure. Every other outcome goes through Link.
        if (call.Code == LicensingErrorCode.AlreadySubscribed)
            return new BillingLinkResult(false, call.Message, null, true, false);

        if (call.Code == LicensingErrorCode.TooManyDevices)
            return new BillingLinkResult(false, call.Message, null, false, true);

        return Link(call, Strings.BillingCheckoutOpened, _client.ServerAddress);
    }

    public async Task<PlanChangeResult> ChangePlanAsync(PlanCode plan,
        CancellationToken cancellationToken = default)
    {
        if (_session.Account == null)
            return new PlanChangeResult(false, Strings.ErrorNeedsSignIn);
        // Posts to the same Checkout route as CreateCheckoutAsync but reads the body as a
        // PlanChangeResponse. It succeeds only when the call is Ok and a body came back; otherwise
        // it shows the call's own message.
        var call = await _client.PostAsync<PlanChangeResponse>(
            LicensingRoutes.Checkout, new CheckoutRequest(plan), cancellationToken);
        return call.Ok && call.Value != null
            ? new PlanChangeResult(true, call.Value.Message)
            : new PlanChangeResult(false, call.Message);
    }

    public async Task<BillingLinkResult> CreatePortalAsync(CancellationToken cancellationToken = default)
    {
        if (_session.Account == null)
            return new BillingLinkResult(false, Strings.BillingNeedsSignIn, null);
        var call = await _client.PostAsync<LinkResponse>(LicensingRoutes.Portal, null, cancellationToken);
        return Link(call, Strings.BillingPortalOpened, _client.ServerAddress);
    }

    public async Task<BillingLinkResult> CreateAccountPortalLinkAsync(string? page = null,
        CancellationToken cancellationToken = default)
    {
        if (_session.Account == null)
            return new BillingLinkResult(false, Strings.BillingNeedsSignIn, null);
        var call = await _client.PostAsync<LinkResponse>(
            LicensingRoutes.PortalLink, new PortalLinkRequest(page), cancellationToken);
        if (!call.Ok)
            return new BillingLinkResult(false, call.Message, null);
        // This does the same check as Link, but a rejected link reports BillingCouldNotOpen
        // instead of ErrorServerGave. A null Url makes TryCreate return false, so a missing body
        // fails here as well.
        return Uri.TryCreate(call.Value?.Url, UriKind.Absolute, out var link)
            && PaymentPages.MayOpen(link, _client.ServerAddress)
            ? new BillingLinkResult(true, Strings.BillingPortalOpened, link)
            : new BillingLinkResult(false, Strings.BillingCouldNotOpen, null);
    }

    public async Task<DeviceListResult> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        if (_session.Account == null)
            return new DeviceListResult(false, Strings.BillingNeedsSignIn, Array.Empty<AccountDevice>(), 0);
        var call = await _client.GetAsync<DeviceListResponse>(LicensingRoutes.Devices, cancellationToken);
        if (!call.Ok || call.Value == null)
            return new DeviceListResult(false, call.Message, Array.Empty<AccountDevice>(), 0);
        // The server's device list and limit are passed through unchanged. Every failure path
        // above returns an empty list and a limit of 0.
        var devices = call.Value.Devices
            .Select(d => new AccountDevice(d.Id, d.Name, d.LastSeenAtUtc, d.IsCurrent)).ToList();
        return new DeviceListResult(true, Strings.DeviceStatusReady, devices, call.Value.Limit);
    }

    public async Task<AccountResult> RemoveDeviceAsync(string deviceId,
        CancellationToken cancellationToken = default)
    {
        if (_session.Account == null)
            return new AccountResult(false, Strings.BillingNeedsSignIn, null);
        // Escaping keeps the id inside a single path segment, so "a/b" is sent as "a%2Fb". On
        // success the session's current account is returned as it is.
        var call = await _client.DeleteAsync<object>(LicensingRoutes.Device + Uri.EscapeDataString(deviceId),
            cancellationToken);
        return call.Ok
            ? new AccountResult(true, Strings.DeviceRemoved, _session.Account)
            : new AccountResult(false, call.Message, null);
    }

    /// <summary>
    /// Vets the payment URL the server handed back before it is sent to the shell to open.
    /// </summary>
    private static BillingLinkResult Link(ApiCall<LinkResponse> call, string okMessage, Uri licensingServer)
    {
        // A failed call keeps the server's message. A missing or relative Url, or a plain-HTTP
        // link while the licensing server uses HTTPS, gives ErrorServerGave with no link.
        if (!call.Ok)
            return new BillingLinkResult(false, call.Message, null);
        return Uri.TryCreate(call.Value?.Url, UriKind.Absolute, out var link)
            && PaymentPages.MayOpen(link, licensingServer)
            ? new BillingLinkResult(true, okMessage, link)
            : new BillingLinkResult(false, Strings.ErrorServerGave, null);
    }
}
