namespace Service.Host.Recovery;

/// <summary>
/// Which VPN a pause took down; one per session.
/// </summary>
public enum PausedVpn
{
    None,
    WireGuard,
    OpenVpn,
    External
}
