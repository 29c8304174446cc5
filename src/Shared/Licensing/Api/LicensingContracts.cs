/*
 * Holds the string constants that the app and the server share: the API error codes and the HTTP
 * header names for device id, device name, client version, region and time zone.
 */
using Shared.Licensing.Api;

namespace Shared.Licensing.Api;

/// <summary>Stable error codes shared by the server and the app. Add new ones at the end of the
/// relevant list; never rename or renumber an existing code — old clients key off the string.</summary>
public static class ApiErrorCodes
{
    /// <summary>
    /// These are const strings, so C# compiles each value into every calling assembly, and a
    /// changed value only reaches a caller after that caller is rebuilt. All existing codes are
    /// lowercase snake_case, and a new code should follow the same form.
    /// </summary>
    public const string Validation = "validation";
    public const string InvalidCredentials = "invalid_credentials";
    public const string EmailNotVerified = "email_not_verified";
    public const string LockedOut = "locked_out";
    public const string InvalidCode = "invalid_code";
    public const string WeakPassword = "weak_password";
    public const string Unauthorized = "unauthorized";
    public const string RateLimited = "rate_limited";
    public const string DeviceRequired = "device_required";
    public const string TrialUnavailable = "trial_unavailable";
    public const string UpdateRequired = "update_required";
    public const string SubscriptionExists = "subscription_exists";
    public const string NoSubscription = "no_subscription";
    public const string PlanNotSelfServe = "plan_not_self_serve";
    public const string BillingUnavailable = "billing_unavailable";
    public const string PlanRequested = "plan_requested";
    public const string NotFound = "not_found";
    public const string Forbidden = "forbidden";
    public const string SeatsExceeded = "seats_exceeded";
    public const string AlreadyOnTeam = "already_on_team";
    public const string InvitationInvalid = "invitation_invalid";
    public const string AccountSuspended = "account_suspended";
    public const string ComputerNotActive = "computer_not_active";
}

/// <summary>
/// HTTP matches header field names without regard to case, so only the spelling of each name has to
/// agree between client and server. All five names share one prefix.
/// </summary>
public static class LicensingHeaders
{
    public const string DeviceId = "X-TetherNode-Device";
    public const string DeviceName = "X-TetherNode-Device-Name";
    public const string ClientVersion = "X-TetherNode-Version";
    public const string Region = "X-TetherNode-Region";
    public const string TimeZone = "X-TetherNode-TimeZone";
}
