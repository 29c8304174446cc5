/*
 * Two immutable records: a WireGuard profile holding its config text, and a host-and-port tunnel
 * endpoint.
 */
using Shared.Contracts.Runtime;

namespace Shared.Contracts.Interop;

/// <summary>A secret-bearing WireGuard profile.</summary>
public sealed record WireGuardProfile(
    string Id,
    string Name,
    string ConfigText,
    bool ContainsPrivateKey);

public sealed record TunnelEndpoint(string Host, int Port);
