namespace Service.Host.Orchestration;

/// <summary>
/// Texts the coordinator logs and shows.
/// </summary>
public static class MessageResources
{
    public const string HotspotIdleUnprotectedReason = "No device is carrying traffic over the hotspot yet, so forwarding waits until one does.";

    /// <summary>Followed by the number of candidates.</summary>
    public const string AdapterScanFoundPrefix = "The adapter scan found ";

    public const string StartupActionRestoreUpstreamMissing = "Restored the previous session, but its upstream adapter is no longer present.";

    public const string StartupActionRestoreApplied = "Restored the previous session's hotspot, share mode and upstream.";

    public const string ForwardingResumedMessage = "The hotspot kept on while forwarding was blocked is sharing again.";

    public const string LastSelectedUpstreamDisplayNameFallback = "the last selected upstream";

    public const string OpenVpnRestartGraceReason = "The OpenVPN tunnel dropped while it was being shared.";

    public const string WireGuardRestartGraceReason = "The WireGuard tunnel dropped while it was being shared.";

    public const string ExternalVpnAttachmentChangeGraceReason = "The VPN app's adapter went down while it was being shared.";

    public const string ExternalVpnAttachedReason = "A VPN app is being shared; stop sharing it before choosing another upstream.";

    /// <summary>Upstream id of an attached VPN app whose adapter has no id or name.</summary>
    public const string ExternalVpnFallbackId = "external-vpn";

    /// <summary>Upstream name of an attached VPN app whose adapter has no name.</summary>
    public const string ExternalVpnFallbackName = "VPN app";

    public const string ExternalVpnUpstreamUserOwnedText = "Another VPN app's connection, which that app manages.";
}
