namespace Platform.WindowsInterop.ExternalVpn;

/// <summary>
/// One network adapter as the external-VPN checks see it. IfType is the IANA interface type
/// (6 Ethernet, 23 PPP, 53 virtual, 71 Wi-Fi); IPv4Addresses leaves out link-local ones.
/// </summary>
internal sealed record AdapterRow(
    string Id,
    string Name,
    string Description,
    uint IfIndex,
    int IfType,
    bool IsHardware,
    bool IsUp,
    IReadOnlyList<string> IPv4Addresses,
    bool HasGateway);
