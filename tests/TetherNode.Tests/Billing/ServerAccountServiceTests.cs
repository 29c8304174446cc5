/*
 * Drives ServerAccountService through FakeLicensingServer, which answers each method and route
 * with a preset status and body and records what was sent. The tests check the result's Succeeded,
 * Message and NextStep, and whether a request went out at all. Tests that need a stored session
 * use WindowsFact, because that session is kept with DPAPI.
 */
using System.Net;
using Service.Billing;
using Service.Licensing;
using Shared.Contracts.Billing;
using Shared.Licensing.Api;

namespace TetherNode.Tests.Billing;

public class ServerAccountServiceTests
{
    [Fact]
    public async Task Sign_up_sends_the_account_and_leads_to_verification()
    {
        var server = new FakeLicensingServer()
            .Answer(HttpMethod.Post, AccountRoutes.SignUp, HttpStatusCode.Accepted, new AcceptedResponse("Code sent."));

        // The email carries surrounding spaces and a name is passed, so the sent body shows how
        // both are handled.
        var result = await new ServerAccountService(server.Client, server.Session).SignUpAsync(" fan@example.com ", "secret123", true, "Fan");

        Assert.True(result.Succeeded);
        Assert.Equal("Code sent.", result.Message);
        Assert.Equal(AccountNextStep.VerifyEmail, result.NextStep);
        var (request, body) = Assert.Single(server.Received);
        // The exact JSON shows that the email was trimmed and that member names are sent as the
        // records declare them.
        Assert.Equal("""{"Email":"fan@example.com","Password":"secret123","AcceptTerms":true,"Name":"Fan"}""", body);
        // A device id header goes out even on sign-up, before any session exists.
        Assert.True(request.Headers.Contains(LicensingHeaders.DeviceId));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, AccountNextStep.None)]
    [InlineData(HttpStatusCode.Forbidden, AccountNextStep.VerifyEmail)]
    public async Task A_refused_sign_in_shows_the_servers_message(HttpStatusCode status, AccountNextStep next)
    {
        var server = new FakeLicensingServer()
            .Answer(HttpMethod.Post, AccountRoutes.SignIn, status, new ApiError(ApiErrorCodes.InvalidCredentials, "Wrong email address or password."));
        var accounts = new ServerAccountService(server.Client, server.Session);

        var result = await accounts.SignInAsync("fan@example.com", "wrong-pass1");

        Assert.False(result.Succeeded);
        Assert.Equal("Wrong email address or password.", result.Message);
        Assert.Equal(next, result.NextStep);
        // A refused sign-in leaves no current account behind.
        Assert.Null(accounts.CurrentAccount);
    }

    [WindowsFact]
    public async Task A_401_ends_the_session_with_the_servers_reason()
    {
        var server = new FakeLicensingServer()
            .Answer(HttpMethod.Get, AccountRoutes.Account, HttpStatusCode.Unauthorized, new ApiError(ApiErrorCodes.Unauthorized, "Signed out from the portal."));
        // The session stored by the fake's sign-in is what the new service instance below finds.
        await server.SignInAsync();
        var accounts = new ServerAccountService(server.Client, server.Session);

        // TermsOutdatedAsync asks the account route. The 401 makes it return false, clear the
        // account and keep the server's message as the reason.
        Assert.False(await accounts.TermsOutdatedAsync());
        Assert.Null(accounts.CurrentAccount);
        Assert.Equal("Signed out from the portal.", accounts.SignedOutBecause);
    }

    [Theory]
    [InlineData("12345", 0)]
    [InlineData("654 321", 1)]
    public async Task A_wrong_verification_code_keeps_the_verification_step(string code, int requests)
    {
        var server = new FakeLicensingServer()
            .Answer(HttpMethod.Post, AccountRoutes.VerifyEmail, HttpStatusCode.BadRequest, new ApiError(ApiErrorCodes.InvalidCode, "That code is not right."));

        var result = await new ServerAccountService(server.Client, server.Session).VerifyEmailAsync("fan@example.com", code);

        Assert.False(result.Succeeded);
        Assert.Equal(requests == 0 ? AccountMessages.AuthInvalidVerificationCodeMessage : "That code is not right.", result.Message);
        Assert.Equal(AccountNextStep.VerifyEmail, result.NextStep);
        Assert.Equal(requests, server.Requests.Count);
    }

    [Fact]
    public async Task Forgot_password_asks_the_server_for_a_code()
    {
        var server = new FakeLicensingServer()
            .Answer(HttpMethod.Post, AccountRoutes.ForgotPassword, HttpStatusCode.Accepted, new AcceptedResponse("A code is on its way."));

        var result = await new ServerAccountService(server.Client, server.Session).RequestPasswordResetAsync("fan@example.com");

        Assert.True(result.Succeeded);
        Assert.Equal("A code is on its way.", result.Message);
        // Exactly one request goes out, to the forgot-password route.
        Assert.Equal(["POST " + AccountRoutes.ForgotPassword], server.Requests);
    }

    [Fact]
    public async Task Every_call_fails_with_a_message_while_the_server_is_unreachable()
    {
        // A fresh temp folder holds no session, and the port from Unreachable has no listener.
        var session = new LicensingSession(new FakeLicensingServer().FilePath("session.dat"));
        var accounts = new ServerAccountService(new LicensingClient(session, FakeLicensingServer.Unreachable()), session);

        AccountResult[] results =
        [
            await accounts.SignUpAsync("fan@example.com", "secret123", true),
            await accounts.VerifyEmailAsync("fan@example.com", "123456"),
            await accounts.ResendVerificationAsync("fan@example.com"),
            await accounts.SignInAsync("fan@example.com", "secret123"),
            await accounts.RequestPasswordResetAsync("fan@example.com"),
            await accounts.ResetPasswordAsync("fan@example.com", "123456", "secret456"),
        ];
        // Each of the six calls fails with the same unreachable-server message.
        Assert.All(results, result => Assert.Equal((false, ApiMessages.ServerUnreachable), (result.Succeeded, result.Message)));

        // Signed out, the calls that need an account say so without asking the server.
        Assert.False(await accounts.TermsOutdatedAsync());
        Assert.All([await accounts.AcceptTermsAsync(), await accounts.ChangePasswordAsync("secret123", "secret456"), await accounts.DeleteAccountAsync("secret123")],
            result => Assert.Equal((false, AccountMessages.AuthNotSignedInMessage), (result.Succeeded, result.Message)));
        // Signing out while signed out and unreachable must complete without throwing.
        await accounts.SignOutAsync();
    }
}
