using System;
using Shared.Contracts.Billing;

namespace Shared.Licensing.Api;

/// <summary>
/// Change-password request. <see cref="CurrentPassword"/> is the
/// account's present password; <see cref="NewPassword"/> replaces it.
/// </summary>
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

/// <summary>
/// Account-deletion request. <see cref="Password"/> confirms the
/// account's password before the account is removed.
/// </summary>
public sealed record DeleteAccountRequest(string Password);

/// <summary>
/// Account summary returned by the account endpoint and embedded in
/// sign-in/sign-up responses. Carries no password material.
/// <para>
/// <see cref="TermsOutdated"/> is <c>true</c> when the account's last
/// Terms agreement predates the currently published Terms version.
/// </para>
/// </summary>
public sealed record AccountDto(
    string Email,
    DateTimeOffset CreatedAtUtc,
    bool TermsOutdated = false);

/// <summary>Response to sign-in and sign-up.</summary>
public sealed record SessionResponse(string SessionToken, AccountDto Account);

/// <summary>
/// Response to the entitlement request. <see cref="Update"/> carries the
/// latest-version metadata when the server knows one, and is null when
/// unknown.
/// </summary>
public sealed record EntitlementResponse(
    string Token,
    bool TrialAvailable,
    DateTimeOffset ServerTimeUtc,
    AppUpdateInfo? Update = null);

/// <summary>
/// A managed-update announcement: the newest shipped version, whether
/// the update is required, where to get the new installer, and a
/// message to show.
/// </summary>
public sealed record AppUpdateInfo(
    bool Required,
    string LatestVersion,
    string DownloadUrl,
    string Message);

/// <summary>
/// Checkout request for the chosen <see cref="Plan"/>.
/// </summary>
public sealed record CheckoutRequest(PlanCode Plan);

/// <summary>Result of a plan change. Plan is the new plan; Message
/// is the user-facing confirmation. PaymentUrl is the page to pay on
/// when the change needs a payment first, and null when it is done.</summary>
public sealed record PlanChangeResponse(PlanCode Plan, string Message, string? PaymentUrl = null);

/// <summary>A page for the browser: checkout, the billing portal or the account portal.</summary>
public sealed record LinkResponse(string? Url);

/// <summary>Which page of the account portal to link to; null for the portal itself.</summary>
public sealed record PortalLinkRequest(string? Page);

/// <summary>The account's computers and the most its plan allows.</summary>
public sealed record DeviceListResponse(IReadOnlyList<DeviceListItem> Devices, int Limit);

/// <summary>One computer on the account; IsCurrent marks the one asking.</summary>
public sealed record DeviceListItem(string Id, string Name, DateTimeOffset LastSeenAtUtc, bool IsCurrent);
