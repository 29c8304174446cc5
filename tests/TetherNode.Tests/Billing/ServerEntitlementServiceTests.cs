/*
 * Tests ServerEntitlementService with the production public key and an injected clock. Files go
 * into the fake's temp folder. The service is checked signed out (blocked, no requests), after the
 * clock is set back, and after server refusals of the licence and the trial.
 */
using System.Net;
using Service.Billing;
using Shared.Contracts.Billing;
using Shared.Licensing;
using Shared.Licensing.Api;

namespace TetherNode.Tests.Billing;

public class ServerEntitlementServiceTests
{
    /// <summary>
    /// A fixed instant, so every clock shift below is measured from the same point.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    static ServerEntitlementService Licence(FakeLicensingServer server, Func<DateTimeOffset>? clock = null) =>
        new(server.Client, server.Session, EntitlementKeys.ProductionPublicKeyBase64, server.FilePath("entitlement.json"), "ABCD-EF01-2345-6789",
            clock ?? (() => Now), () => TimeSpan.Zero);

    [Fact]
    public async Task Without_a_session_the_app_is_blocked_and_the_server_is_not_asked()
    {
        var server = new FakeLicensingServer();
        using var licence = Licence(server);

        // All three calls block, and none of them contacts the server.
        Assert.False(licence.Evaluate().CanUseApp);
        Assert.False((await licence.RefreshAsync()).CanUseApp);
        Assert.False((await licence.StartTrialAsync()).CanUseApp);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public void A_clock_moved_back_past_the_limit_blocks_even_after_a_restart()
    {
        var server = new FakeLicensingServer();
        var now = Now;
        string signedOut;
        using (var licence = Licence(server, () => now))
        {
            signedOut = licence.Evaluate().Reason;
            // Within the limit the only reason left is the missing account.
            now = Now - ServerEntitlementService.MaxClockRollback + TimeSpan.FromMinutes(1);
            Assert.Equal(signedOut, licence.Evaluate().Reason);
        }

        // This is one minute past the limit. A new instance over the same folder still blocks, now
        // with a different reason.
        now = Now - ServerEntitlementService.MaxClockRollback - TimeSpan.FromMinutes(1);
        using var restarted = Licence(server, () => now);
        var snapshot = restarted.Evaluate();

        Assert.Equal(EntitlementStatus.Blocked, snapshot.Status);
        Assert.NotEqual(signedOut, snapshot.Reason);
    }

    [WindowsFact]
    public async Task A_server_that_refuses_blocks_with_its_reason()
    {
        var server = new FakeLicensingServer()
            .Answer(HttpMethod.Get, EndpointPaths.Entitlement, HttpStatusCode.Forbidden, new ApiError(ApiErrorCodes.NoSubscription, "No licence is granted."))
            .Answer(HttpMethod.Post, EndpointPaths.TrialStart, HttpStatusCode.Forbidden, new ApiError(ApiErrorCodes.TrialUnavailable, "No trial."));
        using var licence = Licence(server);
        await server.SignInAsync();

        var refreshed = await licence.RefreshAsync();
        var trial = await licence.StartTrialAsync();

        Assert.Equal(EntitlementStatus.Blocked, refreshed.Status);
        // The refresh reason only contains the server's message, while the trial reason equals it
        // exactly.
        Assert.Contains("No licence is granted.", refreshed.Reason);
        Assert.Equal((EntitlementStatus.Blocked, "No trial."), (trial.Status, trial.Reason));
        // After the server refuses the trial, the trial is no longer offered.
        Assert.False(licence.IsTrialAvailable);
    }
}
