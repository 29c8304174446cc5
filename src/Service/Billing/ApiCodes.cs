using Shared.Licensing.Api;

namespace Service.Billing;

/// <summary>
/// The error codes ServerBillingService tells apart (compared with ApiCall.Code).
/// </summary>
public static class ApiCodes
{
    public const string NotAvailable = ApiErrorCodes.BillingUnavailable;
    public const string PlanRequired = "plan_required";
    public const string AlreadySubscribed = ApiErrorCodes.SubscriptionExists;
    public const string TooManyDevices = ApiErrorCodes.SeatsExceeded;
}

/// <summary>
/// The error codes ServerEntitlementService tells apart. TransportFailed is the client's own: the
/// request never got an answer.
/// </summary>
public static class ProblemCodes
{
    public const string TrialAlreadyUsed = ApiErrorCodes.TrialUnavailable;
    public const string TransportFailed = "transport_failed";
}

/// <summary>
/// Plan values in the server's plan summary.
/// </summary>
public static class ApiPlans
{
    public const string Fast = "fast";
}

/// <summary>
/// Status values in the server's plan summary.
/// </summary>
public static class ApiStatuses
{
    public const string Active = "active";
}
