/*
 * Billing enums for the account's next step, entitlement status, plan tier, and the subscription
 * and trial lifecycles.
 */
using Microsoft.Win32.SafeHandles;

namespace Shared.Contracts.Billing;

public enum AccountNextStep { None, VerifyEmail }

public enum EntitlementStatus { Trial, Paid, Blocked }
public enum PlanCode { Starter, Pro, Team, Enterprise }
public enum SubscriptionStatus { None, Trialing, Active, PastDue, Cancelled }
public enum TrialStatus { NotStarted, Active, Expired, Converted, Cancelled }
