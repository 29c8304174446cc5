/*
 * Defines the result records and the service contract for billing: checkout, plan changes, plan
 * summaries, portal links and device management. Every result record here carries Succeeded and
 * Message, and its optional fields default to null or false. CreateAccountPortalLinkAsync has a
 * default body, so an implementer may omit it; that body always reports failure with a fixed
 * message and no Url.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Contracts.Billing;

/// <summary>
/// Only Succeeded and Message are required. A result built with just those two carries no Url, and
/// AlreadySubscribed, Requested, BillingNotConfigured and NoPlan are all false.
/// </summary>
public sealed record BillingLinkResult(
    bool Succeeded,
    string Message,
    Uri? Url = null,
    bool AlreadySubscribed = false,
    bool Requested = false,
    bool BillingNotConfigured = false,
    bool NoPlan = false);

public sealed record PlanChangeResult(bool Succeeded, string Message, Uri? PaymentUrl = null);

/// <summary>
/// A summary built without Plan carries a null plan code and CanChangePlan false.
/// </summary>
public sealed record PlanSummaryResult(
    bool Succeeded,
    string Message,
    PlanCode? Plan = null,
    bool CanChangePlan = false);

public sealed record AccountDevice(string Id, string Name, DateTimeOffset LastSeenAtUtc, bool IsCurrent);

/// <summary>
/// Devices and Limit have no defaults, so even a failed result must supply a device list and a
/// limit.
/// </summary>
public sealed record DeviceListResult(
    bool Succeeded,
    string Message,
    IReadOnlyList<AccountDevice> Devices,
    int Limit);

public interface IBillingService
{
    Task<BillingLinkResult> CreateCheckoutAsync(PlanCode plan, CancellationToken cancellationToken = default);

    Task<PlanChangeResult> ChangePlanAsync(PlanCode plan, CancellationToken cancellationToken = default);

    Task<PlanSummaryResult> GetPlanSummaryAsync(CancellationToken cancellationToken = default);

    Task<BillingLinkResult> CreatePortalAsync(CancellationToken cancellationToken = default);

    Task<DeviceListResult> GetDevicesAsync(CancellationToken cancellationToken = default);

    Task<AccountResult> RemoveDeviceAsync(string deviceId, CancellationToken cancellationToken = default);

    Task<BillingLinkResult> CreateAccountPortalLinkAsync(string? page = null, CancellationToken cancellationToken = default)
        => Task.FromResult(new BillingLinkResult(false, "Open the TetherNode portal in your browser to manage your account."));
}
