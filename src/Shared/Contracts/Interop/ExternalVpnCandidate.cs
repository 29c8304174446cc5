namespace Shared.Contracts.Interop;

/// <summary>
/// One adapter that is carrying traffic this application did not create.
/// </summary>
public sealed record ExternalVpnCandidate(
    string AdapterId,
    string Name,
    string Description,
    string ProviderName,
    string IPv4Address,
    bool IsUp,
    bool CarriesDefaultRoute,
    bool IsLikelyVpn,
    bool CanShare,
    string Reason);
