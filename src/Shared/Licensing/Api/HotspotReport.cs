using System;

namespace Shared.Licensing.Api;

/// <summary>The hotspot switch, as the companion reports it.</summary>
public sealed record HotspotReport(
    ReportedHotspotState State,
    string? NetworkName,
    DateTimeOffset? OnSinceUtc);
