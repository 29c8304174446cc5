using System.Collections.Generic;
using System.Net;
using Shared.Contracts.Runtime;

namespace Shared.Contracts.Interop;

/// <summary>
/// Window-free access to the Windows Mobile Hotspot associated with a
/// physical Wi-Fi adapter. The adapter is passed in; it is never discovered
/// here.
/// </summary>
public interface IHotspotAdapter
{
    /// <summary>The 802.11 band the most recently started hotspot negotiated.</summary>
    string? WifiBand => null;

    /// <summary>
    /// Whether the hotspot session is carrying any client that is actually
    /// connected.
    ///
    /// Implementations must fail open: an adapter that cannot observe its
    /// own clients reports that it is carrying clients.
    /// </summary>
    bool IsCarryingClients => true;

    /// <summary>
    /// Names the virtual adapter a party is carrying on when it has adopted
    /// one it did not create. Default: nothing is claimed.
    /// </summary>
    void SetUnownedTunnel(string adapterName)
    {
    }

    /// <summary>
    /// The band the next start asks for. Default: ignored, by an adapter that cannot choose.
    /// </summary>
    void UseBand(HotspotBand band)
    {
    }

    /// <summary>
    /// Reports whether this adapter can host a hotspot, without starting one.
    /// </summary>
    HotspotCapabilityReport CheckCapability();

    /// <summary>
    /// Starts the hotspot, sharing the adapter named by
    /// <paramref name="upstreamAdapterName"/> when one is given.
    /// </summary>
    HotspotStartResult Start(string ssid, string password, string? upstreamAdapterName = null);

    /// <summary>Stops the hotspot.</summary>
    void Stop();

    /// <summary>
    /// Reads the current hotspot state; the hotspot is not changed.
    /// </summary>
    HotspotOperationalState GetState();
    /// <summary>
    /// Whether private sharing is enabled on the adapter right now.
    /// </summary>
    bool IsPrivateSharingEnabled();

    /// <summary>
    /// Apply one shared tuning record, so the host and the joiner use the
    /// same values. Default: ignored.
    /// </summary>
    void UseSharingSettings(SharingSettings settings)
    {
    }

    /// <summary>Connected stations, best effort; empty when unknown.</summary>
    IReadOnlyList<HotspotClient> GetClients();

    /// <summary>
    /// Clears forwarding without touching the radio.
    ///
    /// This is deliberately not the same gesture as Stop: changing what is
    /// carried must not drop the guests' Wi-Fi. Implementations that cannot
    /// clear forwarding must throw; the caller must not present a drop as
    /// successful.
    /// </summary>
    void BlockForwarding();

    /// <summary>
    /// Moves an existing hotspot's sharing onto another adapter without going
    /// through stop/start.
    /// </summary>
    void ReconfigureSharing(string? upstreamAdapterName = null);

    /// <summary>
    /// False unless an implementation overrides it; callers check it before relying on
    /// SetCutOffClients.
    /// </summary>
    bool CanCutOffClients => false;

    /// <summary>
    /// Gives the full set of client addresses to cut off. The default does nothing, which matches
    /// CanCutOffClients being false.
    /// </summary>
    void SetCutOffClients(IReadOnlyCollection<IPAddress> addresses)
    {
    }
}
