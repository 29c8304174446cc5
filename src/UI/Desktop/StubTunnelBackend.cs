using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace UI.Desktop;

/// <summary>
/// Dev-loop stand-ins for the hotspot and WireGuard backends. They let the window and the
/// app's own services run on a dev machine with no admin rights, so there is no real tunnel
/// or hotspot. Each stub only records the state it was last asked to be in.
/// </summary>
internal sealed class StubHotspotAdapter : IHotspotAdapter
{
    private HotspotOperationalState state;

    /// <summary>
    /// Always reports the hotspot as possible, with no reason attached, so the start path can be
    /// reached on any machine.
    /// </summary>
    public HotspotCapabilityReport CheckCapability() => new(true, null);

    /// <summary>
    /// The SSID, password and upstream adapter are ignored, and starting always succeeds.
    /// </summary>
    public HotspotStartResult Start(string ssid, string password, string? upstreamAdapterName = null)
    {
        state = HotspotOperationalState.On;
        return new HotspotStartResult(true, null);
    }

    public void Stop() => state = HotspotOperationalState.Off;

    public HotspotOperationalState GetState() => state;

    /// <summary>
    /// Sharing counts as on exactly while the recorded state is On.
    /// </summary>
    public bool IsPrivateSharingEnabled() => state == HotspotOperationalState.On;

    public IReadOnlyList<HotspotClient> GetClients() => [];

    public void BlockForwarding()
    {
    }

    public void ReconfigureSharing(string? upstreamAdapterName = null)
    {
    }
}

/// <summary>
/// Stands in for the WireGuard client backend: connecting always succeeds and the status
/// read back is whatever the last connect or disconnect left.
/// </summary>
internal sealed class StubWireGuardTunnelAdapter : IWireGuardTunnelAdapter
{
    private WireGuardStatus status = new(TunnelConnectionState.Disconnected, null, null, false);

    /// <summary>
    /// The assignment is also the return value, so a later GetStatus reads back the same status,
    /// stamped in UTC.
    /// </summary>
    public WireGuardStatus Connect(WireGuardProfile profile) =>
        status = new WireGuardStatus(TunnelConnectionState.Connected, profile.Id, DateTimeOffset.UtcNow, true);

    public WireGuardStatus Disconnect() =>
        status = new WireGuardStatus(TunnelConnectionState.Disconnected, null, null, false);

    public WireGuardStatus GetStatus() => status;
}
