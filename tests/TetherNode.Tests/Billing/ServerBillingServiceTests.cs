/*
 * Exercises ServerBillingService through FakeLicensingServer. Signed out, every call fails with
 * the sign-in message and no request reaches the fake. Signed in, the error code in a refused
 * checkout decides which result flag is set.
 */
using System.Net;
using Service.Billing;
using Shared.Contracts.Billing;
using Shared.Licensing.Api;

namespace TetherNode.Tests.Billing;

public class ServerBillingServiceTests
{
    [Fact]
    public async Task Signed_out_every_call_asks_for_a_sign_in_without_a_request()
    {
        var server = new FakeLicensingServer();
        var billing = new ServerBillingService(server.Client, server.Session);

        var checkout = await billing.CreateCheckoutAsync(PlanCode.Pro);
        var change = await billing.ChangePlanAsync(PlanCode.Pro);

        Assert.False(checkout.Succeeded || change.Succeeded);
        Assert.All(
            [
                (await billing.GetPlanSummaryAsync()).Message,
                (await billing.CreatePortalAsync()).Message,
                (await billing.CreateAccountPortalLinkAsync("devices")).Message,
                (await billing.GetDevicesAsync()).Message,
                (await billing.RemoveDeviceAsync("d1")).Message,
            ],
            message => Assert.Equal(ApiMessages.SignInRequired, message));
        // Nothing at all is sent while signed out.
        Assert.Empty(server.Requests);
    }

    [WindowsTheory]
    [InlineData(ApiErrorCodes.SubscriptionExists, true, false)]
    [InlineData(ApiErrorCodes.SeatsExceeded, false, true)]
    public async Task A_checkout_refusal_sets_the_flag_onboarding_reads(string code, bool alreadySubscribed, bool requested)
    {
        var server = new FakeLicensingServer()
            .Answer(HttpMethod.Post, ApiRoutes.BillingCheckout, HttpStatusCode.Conflict, new ApiError(code, "Not now."));
        await server.SignInAsync();

        var result = await new ServerBillingService(server.Client, server.Session).CreateCheckoutAsync(PlanCode.Pro);

        // A refusal carries no URL.
        Assert.Equal((false, "Not now.", null, alreadySubscribed, requested), (result.Succeeded, result.Message, result.Url, result.AlreadySubscribed, result.Requested));
    }
}
