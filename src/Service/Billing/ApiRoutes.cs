namespace Service.Billing;

/// <summary>
/// The licensing server's billing routes. No leading slash, so each path resolves under
/// LicensingClient.ServerAddress, which ends with one.
/// </summary>
public static class ApiRoutes
{
    public const string BillingCheckout = "v1/billing/checkout";
    public const string BillingChangePlan = "v1/billing/change-plan";
    public const string BillingPlan = "v1/billing/plan";
    public const string BillingPortal = "v1/billing/portal";
    public const string AccountPortal = "v1/account/portal";

    /// <summary>A device is removed at <c>Devices + "/" + id</c>.</summary>
    public const string Devices = "v1/devices";
}

/// <summary>
/// The licence routes ServerEntitlementService calls.
/// </summary>
public static class EndpointPaths
{
    public const string Entitlement = "v1/entitlement";
    public const string TrialStart = "v1/entitlement/trial";
}
