namespace Service.Billing;

/// <summary>
/// What the billing calls and LicensingClient say when the server's own message does not apply.
/// </summary>
public static class ApiMessages
{
    public const string SignInRequired = "Sign in to your account first.";
    public const string InvalidResponse = "The server sent an answer that can't be used. Try again later.";
    public const string Updated = "Up to date.";
    public const string ActiveFastLifetime = "Fast lifetime plan: active.";
    public const string ActiveLegacyFastLifetime = "Fast lifetime plan (earlier offer): active.";
    public const string ActiveMonthlySubscription = "Monthly subscription: active.";
    public const string BillingPortalOpened = "The billing page is open in your browser.";
    public const string AccountPortalOpened = "The account portal is open in your browser.";
    public const string InvalidAccountPortalAddress = "The server sent an account portal address that can't be opened.";
    public const string DeviceFreed = "The computer was removed and its place freed.";

    /// <summary>The reason a session ends on a 401 that carries no message of its own.</summary>
    public const string SessionEnded = "Your session has ended. Sign in again.";
    public const string ServerUnreachable = "Couldn't reach the TetherNode server. Check the connection and try again.";

    /// <summary>A refusal whose body is not the server's error shape; {0} is the HTTP status.</summary>
    public const string ServerRefused = "The server refused the request (HTTP {0}).";
}
