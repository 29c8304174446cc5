using System.ComponentModel;
using Service.ClientTracking;
using Service.Host.Monitoring;
using Shared.Contracts.Interop;

namespace UI.Desktop.ViewModels;

/// <summary>
/// One row of the device list. The row is kept and updated in place while the device stays in
/// the list, so its key never changes: it is the tracker's own key for the client.
/// </summary>
public sealed class DeviceItemViewModel : INotifyPropertyChanged
{
    private bool controlsAvailable;

    public DeviceItemViewModel(HotspotClient client) => Client = client;

    public event PropertyChangedEventHandler? PropertyChanged;

    public HotspotClient Client { get; private set; }

    public string Key => HotspotClientTracker.KeyFor(Client);

    /// <summary>
    /// A name is resolved when the device gave one; otherwise the row falls back to its address.
    /// </summary>
    public bool HasResolvedName => !string.IsNullOrWhiteSpace(Client.DisplayName)
        && Client.DisplayName != Client.IpAddress
        && Client.DisplayName != Client.MacAddress;

    public string DisplayName => HasResolvedName ? Client.DisplayName
        : !string.IsNullOrWhiteSpace(Client.IpAddress) ? Client.IpAddress
        : HasMac ? Client.MacAddress
        : "Unknown device";

    public bool HasMac => !string.IsNullOrWhiteSpace(Client.MacAddress);

    public bool IsOnline => Client.IsOnline;

    public string AddressText => string.Join("  ·  ", new[] { Client.IpAddress, Client.MacAddress }
        .Where(part => !string.IsNullOrWhiteSpace(part)));

    public string RateText => $"↓ {FormatRate(Client.DownBitsPerSecond)}  ↑ {FormatRate(Client.UpBitsPerSecond)}";

    public string StatusText => Client.Control switch
    {
        ClientControl.Blocked => Client.ControlByOwner ? "Blocked by your team owner" : "Blocked",
        ClientControl.Disconnected => "Disconnected",
        _ => IsOnline ? "Online" : "Recently left",
    };

    /// <summary>
    /// Whether this PC can cut devices off at all; without it the per-device controls stay hidden.
    /// </summary>
    public bool ControlsAvailable
    {
        get => controlsAvailable;
        set
        {
            if (controlsAvailable == value)
            {
                return;
            }

            controlsAvailable = value;
            // Every control below hangs on it.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    public bool CanDisconnect => ControlsAvailable && IsOnline && Client.Control == ClientControl.None;

    public bool CanReconnect => ControlsAvailable && Client.Control == ClientControl.Disconnected;

    /// <summary>Blocking is by MAC, so a device without one cannot be blocked.</summary>
    public bool CanBlock => ControlsAvailable && HasMac && Client.Control != ClientControl.Blocked;

    public bool IsBlocked => Client.Control == ClientControl.Blocked;

    public void Update(HotspotClient client)
    {
        Client = client;
        // An empty name tells WPF that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>The meter's own wording, so the rows and the speed chart read alike.</summary>
    public static string FormatRate(double bitsPerSecond) => ThroughputMeter.Format(bitsPerSecond);
}
