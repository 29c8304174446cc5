using System;

namespace Shared.Licensing.Api;

/// <summary>A device the owner has blocked, as the companion reports it.</summary>
public sealed record BlockedDeviceReport(string DeviceKey, string? Name, DateTimeOffset BlockedAtUtc);

/// <summary>A rule for one device, keyed by device, with its kind and an optional name</summary>
public sealed record DeviceRule(string DeviceKey, string? Kind, string? Name = null);
