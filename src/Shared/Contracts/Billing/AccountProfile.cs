/*
 * Immutable record pairing an account's email with its UTC creation time.
 */
using System;

namespace Shared.Contracts.Billing;

public sealed record AccountProfile(string Email, DateTimeOffset CreatedAtUtc);
