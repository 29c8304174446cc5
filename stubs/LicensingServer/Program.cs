// A stand-in for the TetherNode account, licence and billing server, for development and tries:
// not the real server. It listens on 127.0.0.1 only, at the port it is given:
//
//   dotnet run --project stubs/LicensingServer -- 5080
//
// and the program is pointed at it with TETHERNODE_SERVER=http://127.0.0.1:5080/.
//
// Accounts are kept in memory and checked as a server would check them; the codes a server would
// e-mail are printed on this console instead. The licence is always refused: nothing is granted
// and no trial is available. Billing is always unpaid: no plan and no devices, and the checkout and
// portal links lead to a page of its own on which nothing can be paid. Computer reports and the
// change stream are accepted and stay idle.

using System.Security.Cryptography;
using Service.Billing;
using Service.Licensing;
using Shared.Licensing;
using Shared.Licensing.Api;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var builder = WebApplication.CreateBuilder();
// Member names as the records declare them, as LicensingClient sends and reads them.
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

var gate = new object();
var accounts = new Dictionary<string, Account>();
var sessions = new Dictionary<string, string>();
const string SessionEnded = "Your session has ended. Sign in again.";

// ----- account -----

app.MapPost(AccountRoutes.SignUp, (SignUpRequest body) =>
{
    if (!CredentialPolicy.IsValidEmail(body.Email))
        return Refuse(400, ApiErrorCodes.Validation, "Enter a valid email address.");
    if (CredentialPolicy.DescribePasswordProblem(body.Password, body.Email) is { } weak)
        return Refuse(400, ApiErrorCodes.WeakPassword, weak);
    if (!body.AcceptTerms)
        return Refuse(400, ApiErrorCodes.Validation, "Agree to the Terms to create an account.");
    var key = CredentialPolicy.NormalizeEmail(body.Email);
    lock (gate)
    {
        if (accounts.TryGetValue(key, out var known) && known.Verified)
            return Refuse(409, ApiErrorCodes.Validation, "An account already uses this email address. Sign in instead.");
        // An address that never verified can sign up again; the new password replaces the old.
        var account = accounts[key] = new Account(key, body.Email.Trim(), DateTimeOffset.UtcNow);
        account.SetPassword(body.Password);
        account.VerifyCode = Code("Verification", key);
    }
    return Results.Json(new AcceptedResponse("We sent a 6-digit code to " + key + "."), statusCode: 202);
});

app.MapPost(AccountRoutes.VerifyEmail, (VerifyEmailRequest body) =>
{
    lock (gate)
    {
        if (Find(body.Email) is not { VerifyCode: { } code } account || code != body.Code)
            return Refuse(400, ApiErrorCodes.InvalidCode, "That code is not right. Check the email or ask for a new one.");
        account.Verified = true;
        account.VerifyCode = null;
        return Session(account);
    }
});

app.MapPost(AccountRoutes.ResendVerify, (EmailRequest body) =>
{
    lock (gate)
    {
        if (Find(body.Email) is { Verified: false } account)
            account.VerifyCode = Code("Verification", account.Key);
    }
    return Results.Json(new AcceptedResponse("If that address waits for verification, a new code is on its way."), statusCode: 202);
});

app.MapPost(AccountRoutes.SignIn, (SignInRequest body) =>
{
    lock (gate)
    {
        if (Find(body.Email) is not { } account || !account.Checks(body.Password))
            return Refuse(401, ApiErrorCodes.InvalidCredentials, "Wrong email address or password.");
        if (!account.Verified)
        {
            account.VerifyCode = Code("Verification", account.Key);
            return Refuse(403, ApiErrorCodes.EmailNotVerified, "Verify your email address first: we sent a new code.");
        }
        return Session(account);
    }
});

app.MapPost(AccountRoutes.ForgotPassword, (EmailRequest body) =>
{
    lock (gate)
    {
        if (Find(body.Email) is { } account)
            account.ResetCode = Code("Password reset", account.Key);
    }
    // The answer is the same for an unknown address, so it tells no one which addresses exist.
    return Results.Json(new AcceptedResponse("If an account uses that address, a reset code is on its way."), statusCode: 202);
});

app.MapPost(AccountRoutes.ResetPassword, (ResetPasswordRequest body) =>
{
    lock (gate)
    {
        if (Find(body.Email) is not { ResetCode: { } code } account || code != body.Code)
            return Refuse(400, ApiErrorCodes.InvalidCode, "That code is not right. Check the email or ask for a new one.");
        if (CredentialPolicy.DescribePasswordProblem(body.NewPassword, body.Email) is { } weak)
            return Refuse(400, ApiErrorCodes.WeakPassword, weak);
        account.SetPassword(body.NewPassword);
        account.ResetCode = null;
        account.Verified = true;
        // A new password ends every session the old one opened.
        EndSessions(account.Key);
        return Session(account);
    }
});

app.MapGet(AccountRoutes.Account, (HttpRequest request) => SignedIn(request, account =>
    Results.Json(new AccountDto(account.Email, account.CreatedAtUtc))));

app.MapPost(AccountRoutes.AcceptTerms, (HttpRequest request) => SignedIn(request, _ => Results.Json(new { })));

app.MapPost(AccountRoutes.ChangePassword, (HttpRequest request, ChangePasswordRequest body) => SignedIn(request, account =>
{
    if (!account.Checks(body.CurrentPassword))
        return Refuse(400, ApiErrorCodes.InvalidCredentials, "The current password is not right.");
    if (CredentialPolicy.DescribePasswordProblem(body.NewPassword, account.Email) is { } weak)
        return Refuse(400, ApiErrorCodes.WeakPassword, weak);
    account.SetPassword(body.NewPassword);
    return Results.Json(new { });
}));

app.MapPost(AccountRoutes.DeleteAccount, (HttpRequest request, DeleteAccountRequest body) => SignedIn(request, account =>
{
    if (!account.Checks(body.Password))
        return Refuse(400, ApiErrorCodes.InvalidCredentials, "The password is not right.");
    accounts.Remove(account.Key);
    EndSessions(account.Key);
    return Results.Json(new { });
}));

app.MapPost(AccountRoutes.SignOut, (HttpRequest request) =>
{
    lock (gate)
        sessions.Remove(Token(request));
    return Results.Json(new { });
});

// ----- licence: always refused -----

app.MapGet(EndpointPaths.Entitlement, (HttpRequest request) => SignedIn(request, _ =>
    Refuse(403, ApiErrorCodes.NoSubscription, "No licence is granted to this account.")));

app.MapPost(EndpointPaths.TrialStart, (HttpRequest request) => SignedIn(request, _ =>
    Refuse(403, ApiErrorCodes.TrialUnavailable, "The free trial is not available.")));

// ----- billing: always unpaid -----

app.MapPost(ApiRoutes.BillingCheckout, (HttpRequest request) => SignedIn(request, _ => Link(request)));
app.MapPost(ApiRoutes.BillingPortal, (HttpRequest request) => SignedIn(request, _ => Link(request)));
app.MapPost(ApiRoutes.AccountPortal, (HttpRequest request) => SignedIn(request, _ => Link(request)));

app.MapPost(ApiRoutes.BillingChangePlan, (HttpRequest request) => SignedIn(request, _ =>
    Refuse(400, ApiErrorCodes.NoSubscription, "This account has no plan to change.")));

app.MapGet(ApiRoutes.BillingPlan, (HttpRequest request) => SignedIn(request, _ =>
    Refuse(404, ApiErrorCodes.NoSubscription, "This account has no plan.")));

app.MapGet(ApiRoutes.Devices, (HttpRequest request) => SignedIn(request, _ =>
    Results.Json(new DeviceListResponse(Array.Empty<DeviceListItem>(), 0))));

app.MapDelete(ApiRoutes.Devices + "/{id}", (HttpRequest request, string id) => SignedIn(request, _ =>
    Refuse(404, ApiErrorCodes.NotFound, "No such computer on this account.")));

app.MapGet("pay", () => Results.Text(
    "<!doctype html><title>TetherNode</title><p>This is the development stand-in of the TetherNode server. Nothing can be paid here.</p>",
    "text/html"));

// ----- computer reports and the change stream: accepted, idle -----

app.MapPost(ReportingRoutes.Events, (HttpRequest request) => SignedIn(request, _ => Results.Json(new { }, statusCode: 202)));

app.MapPost(ReportingRoutes.Status, (HttpRequest request) => SignedIn(request, _ =>
    Results.Json(new ComputerStatusResponse(null))));

app.MapGet(ServerChangeListener.Route, (HttpContext context) => SignedIn(context.Request, _ => Results.Stream(async stream =>
{
    // Comment lines only: they keep the connection open and report no change.
    while (!context.RequestAborted.IsCancellationRequested)
    {
        await stream.WriteAsync(": idle\n\n"u8.ToArray());
        await stream.FlushAsync();
        await Task.Delay(TimeSpan.FromSeconds(30), context.RequestAborted).ContinueWith(_ => { });
    }
}, "text/event-stream")));

Console.WriteLine($"TetherNode licensing stand-in on http://127.0.0.1:{port}/");
app.Run();

Account? Find(string email) => accounts.GetValueOrDefault(CredentialPolicy.NormalizeEmail(email));

string Token(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";

// The account the request's bearer token belongs to, or a 401.
IResult SignedIn(HttpRequest request, Func<Account, IResult> then)
{
    lock (gate)
    {
        return sessions.TryGetValue(Token(request), out var key) && accounts.TryGetValue(key, out var account)
            ? then(account)
            : Refuse(401, ApiErrorCodes.Unauthorized, SessionEnded);
    }
}

IResult Session(Account account)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    sessions[token] = account.Key;
    return Results.Json(new SessionResponse(token, new AccountDto(account.Email, account.CreatedAtUtc)));
}

void EndSessions(string key)
{
    foreach (var token in sessions.Where(s => s.Value == key).Select(s => s.Key).ToList())
        sessions.Remove(token);
}

static IResult Link(HttpRequest request) => Results.Json(new LinkResponse($"{request.Scheme}://{request.Host}/pay"));

static IResult Refuse(int status, string code, string message) => Results.Json(new ApiError(code, message), statusCode: status);

// What a server would e-mail, printed instead.
static string Code(string purpose, string email)
{
    var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    Console.WriteLine($"{purpose} code for {email}: {code}");
    return code;
}

sealed class Account(string key, string email, DateTimeOffset createdAtUtc)
{
    private readonly byte[] salt = RandomNumberGenerator.GetBytes(16);
    private byte[] passwordHash = [];

    public string Key { get; } = key;
    public string Email { get; } = email;
    public DateTimeOffset CreatedAtUtc { get; } = createdAtUtc;
    public bool Verified { get; set; }
    public string? VerifyCode { get; set; }
    public string? ResetCode { get; set; }

    public void SetPassword(string password) => passwordHash = Hash(password);

    public bool Checks(string password) => CryptographicOperations.FixedTimeEquals(Hash(password ?? ""), passwordHash);

    private byte[] Hash(string password) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
