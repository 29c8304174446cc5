using System.Collections.Generic;

namespace Shared.Licensing.Api;

/// <summary>
/// Request body for submitting computer-activity events.
/// </summary>
public sealed record ComputerEventBatch(IReadOnlyList<ComputerEvent> Events);

/// <summary>
/// Consistent JSON shape for any non-2xx response.
/// </summary>
public sealed record ApiError(string Code, string Message);

/// <summary>202 body for an accepted request.</summary>
public sealed record AcceptedResponse(string Message);
