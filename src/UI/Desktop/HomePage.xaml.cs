using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using UI.Desktop.ViewModels;

namespace UI.Desktop;

/// <summary>
/// The Home section: the state at a glance, the hotspot and VPN switches, the speed chart and
/// the devices in short. Its DataContext is the window's DashboardViewModel.
/// </summary>
public partial class HomePage : UserControl
{
    public HomePage() => InitializeComponent();

    private DashboardViewModel Dashboard => (DashboardViewModel)DataContext;

    private MainWindow Host => (MainWindow)Window.GetWindow(this);

    private async void ToggleHotspot_Click(object sender, RoutedEventArgs e) => await Host.RunAsync(Dashboard.ToggleHotspotAsync);

    private async void ToggleVpn_Click(object sender, RoutedEventArgs e) => await Host.RunAsync(Dashboard.ToggleActiveVpnAsync);

    private async void SaveHotspot_Click(object sender, RoutedEventArgs e) => await Host.RunAsync(async () =>
    {
        // A refused name or password shows beside the fields instead.
        if (await Dashboard.SaveSetupHotspotAsync())
        {
            Dashboard.Toasts.Success("Hotspot saved", $"It starts as “{Dashboard.HotspotSsid}” next time.");
        }
    });

    private void Plans_Click(object sender, RoutedEventArgs e) => Dashboard.Onboarding!.Open();

    private async void SignOut_Click(object sender, RoutedEventArgs e) => await Dashboard.Onboarding!.SignOutAsync();

    private async void ChangePlan_Click(object sender, RoutedEventArgs e)
    {
        // The button shows only for a paid plan, which always names its plan.
        if (Dashboard.Snapshot.Entitlement.Plan is { } plan)
        {
            await Dashboard.Onboarding!.OpenChangePlanAsync(plan);
        }
    }

    private void GoToVpn_Click(object sender, RoutedEventArgs e) => Dashboard.ActivePage = "VPN";

    private void GoToDevices_Click(object sender, RoutedEventArgs e) => Dashboard.ActivePage = "Devices";

    private void OpenSetupGuide_Click(object sender, RoutedEventArgs e) => Dashboard.OpenSetupGuide();
}

/// <summary>Negates a boolean in both directions; anything that is not a boolean becomes false.</summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool flag ? !flag : false;
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool flag ? !flag : false;
}
