namespace Shared.Contracts.Interop;

/// <summary>
/// The Wi-Fi band the hotspot is asked for. Anything but 2.4 GHz is requested as 5 GHz, which
/// Windows falls back from when the adapter cannot do it.
/// </summary>
public enum HotspotBand
{
    PreferFiveGigahertz,
    TwoPointFourGigahertz
}
