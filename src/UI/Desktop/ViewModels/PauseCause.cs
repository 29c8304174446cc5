namespace UI.Desktop.ViewModels;

/// <summary>
/// What made the dashboard pause the VPN and hotspot. The name is shown as it is, as in
/// "VPN paused (Sleep)".
/// </summary>
public enum PauseCause
{
    Sleep,
    NetworkChanged
}
