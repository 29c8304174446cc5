using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Platform.WindowsInterop.ExternalVpn;
using Platform.WindowsInterop.Hotspot;
using Platform.WindowsInterop.Networking;
using Platform.WindowsInterop.OpenVpn;
using Platform.WindowsInterop.WireGuard;
using Service.Billing;
using Service.ClientTracking;
using Service.Diagnostics.Logging;
using Service.Host.Orchestration;
using Service.Host.Recovery;
using Service.Host.Startup;
using Service.Host.State;
using Service.NetworkMonitor.Adapters;
using Service.PolicyEngine;
using Service.WireGuard.Profiles;
using Shared.Contracts;
using Shared.Contracts.Interop;
using Shared.Licensing;
using UI.Desktop.Controls;
using UI.Desktop.ViewModels;

namespace UI.Desktop;

/// <summary>
/// The program's window, and the one place the program is put together: the coordinator over
/// the Windows adapters (the stand-ins in StubTunnelBackend.cs when not elevated), the account,
/// licence and reporting services, the dashboard and onboarding view models, the tray icon and
/// the sleep and network watchers.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly RuntimeCoordinator coordinator;
    private readonly DashboardViewModel dashboard;
    private readonly OnboardingViewModel onboarding;
    private readonly ServerEntitlementService entitlement;
    private readonly ComputerReporter reporter;
    private readonly ServerChangeListener serverChanges;
    private readonly TrayIcon tray = new();
    private readonly SleepWatcher sleepWatcher = new();
    private readonly NetworkChangeWatcher networkWatcher = new();
    private readonly RecoveryCoordinator addressChanges;
    private readonly DispatcherTimer pollTimer = new() { Interval = PollInterval };
    /// <summary>One recovery at a time: a wake and a network change often come together.</summary>
    private readonly SemaphoreSlim recovery = new(1, 1);
    private bool quitting;

    public MainWindow()
    {
        InitializeComponent();

        var log = new DiagnosticLog();
        Action<string> accountLog = message => log.Record("Account", message);

        // The hotspot and WireGuard need an administrator; without one the window runs on the
        // stand-ins, which only record what they are asked.
        var elevated = RuntimeEnvironment.IsElevated;
        IHotspotAdapter hotspot = elevated ? new TetheringManagerAdapter() : new StubHotspotAdapter();
        IWireGuardTunnelAdapter wireGuard = elevated ? new WireGuardNtAdapter() : new StubWireGuardTunnelAdapter();

        // The licensing server's address comes from LicensingClient's own setting.
        var session = new LicensingSession(AppPaths.File("session.dat"));
        var client = new LicensingClient(session);
        var accounts = new ServerAccountService(client, session, accountLog);
        var billing = new ServerBillingService(client, session);
        entitlement = new ServerEntitlementService(
            client, session, EntitlementKeys.ProductionPublicKeyBase64, AppPaths.File("entitlement.json"),
            DeviceIdentity.Get(), log: accountLog);

        coordinator = new RuntimeCoordinator(
            new RuntimeStateStore(),
            new StateTransitionRecorder(),
            log,
            hotspot,
            wireGuard,
            new NetworkAdapterInventory(),
            new UpstreamCandidateEvaluator(),
            new ForwardingPolicyEvaluator(),
            new WireGuardProfileImporter(),
            new WireGuardProfileStore(),
            new HotspotClientTracker(),
            new StartupRestoreService(),
            openVpnTunnelAdapter: new OpenVpnProcessAdapter(),
            entitlementService: entitlement,
            hostLeakGuard: new HostLeakGuard(message => log.Record("LeakGuard", message)),
            externalVpnAdapter: new ExternalVpnAdapter(message => log.Record("ExternalVpn", message)),
            internetHold: new InternetHold(message => log.Record("LeakGuard", message)));
        // Every way the process ends runs the coordinator's teardown (App wires the exits).
        ShutdownGuard.Register(coordinator.Shutdown);
        entitlement.StartBackgroundRefresh();

        reporter = ComputerReporter.Create(
            client, session, Observe, accountLog,
            planMayHaveChanged: () => _ = RefreshPlanAsync(),
            deviceRulesReceived: coordinator.ApplyOwnerDeviceRules);
        reporter.Start();
        // Every licence answer the service accepts, its own background refresh included.
        entitlement.PlanChecked += (_, _) => reporter.PlanChecked();
        serverChanges = new ServerChangeListener(client, session, () =>
        {
            reporter.Nudge();
            _ = RefreshPlanAsync();
        }, accountLog);
        serverChanges.Start();

        onboarding = new OnboardingViewModel(coordinator, accounts, billing, OpenLink);
        dashboard = new DashboardViewModel(coordinator) { Onboarding = onboarding };
        DataContext = dashboard;
        onboarding.PortalError += (_, message) => dashboard.Toasts.Error("Couldn't open the page", message);
        onboarding.PropertyChanged += (_, e) =>
        {
            // Typed passwords never outlive the step they were typed on.
            if (e.PropertyName == nameof(OnboardingViewModel.Step))
            {
                foreach (var box in new[] { SignInPassword, SignUpPassword, SignUpConfirm, ResetNewPassword, ResetConfirm, ChangeCurrent, ChangeNew, ChangeConfirm, DeletePassword })
                {
                    box.Clear();
                }
            }
        };
        dashboard.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DashboardViewModel.ActivePage) && dashboard.ActivePage == "Settings")
            {
                _ = onboarding.EnsureDevicesLoadedAsync();
            }
            else if (e.PropertyName is nameof(DashboardViewModel.HeroHeadline) or nameof(DashboardViewModel.HeroDetail))
            {
                UpdateTrayText();
            }
        };
        // Raised from the reporter's thread when the owner's rules change a block.
        coordinator.DeviceControlsChanged += (_, _) => Dispatcher.InvokeAsync(dashboard.RefreshDevices);
        pollTimer.Tick += async (_, _) => await dashboard.PollAsync();
        // A settled burst of address changes re-checks the path at once, not at the next poll.
        addressChanges = new RecoveryCoordinator(() => Dispatcher.InvokeAsync(dashboard.PollAsync));

        tray.Pinned = Preferences.Current.KeepRunningInTray;
        UpdateTrayText();
        tray.OpenRequested += (_, _) => BringBack();
        tray.QuitRequested += (_, _) => Quit();
        dashboard.Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsViewModel.KeepRunningInTray))
            {
                tray.Pinned = Preferences.Current.KeepRunningInTray;
            }
        };
        dashboard.Toasts.Shown += (_, toast) =>
        {
            // A balloon needs some text, and the notices with no message have a title that says it all.
            if (!IsVisible && Preferences.Current.ShowNotifications)
            {
                tray.Notify(toast.Title, toast.Message.Length > 0 ? toast.Message : toast.Title);
            }
        };

        // Both watchers raise their events on pool threads.
        sleepWatcher.Suspending += (_, _) => Dispatcher.InvokeAsync(() => RunAsync(() => dashboard.PauseForSleepAsync(false)));
        sleepWatcher.Resumed += (_, _) => Dispatcher.InvokeAsync(() => RecoverAsync(() => dashboard.PauseForSleepAsync(true)));
        networkWatcher.NetworkChanged += (_, _) => Dispatcher.InvokeAsync(() => RecoverAsync(dashboard.PauseForNetworkChangeAsync));

        RestoreVpnChoices();
    }

    /// <summary>
    /// Set by App for a start at sign-in that stays in the tray; App still calls Show, so the
    /// window hides itself once loaded.
    /// </summary>
    public bool StartInTray { get; set; }

    /// <summary>The tray's hover text: the dashboard's state in a single glance.</summary>
    private void UpdateTrayText() => tray.SetHoverText(dashboard.HeroHeadline + "\n" + dashboard.HeroDetail);

    /// <summary>Shows the window again, from the tray or from a second launch.</summary>
    public void BringBack()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    /// <summary>
    /// Runs a dashboard action and shows its failure as a notice: the actions throw with a message
    /// written for people.
    /// </summary>
    internal async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            dashboard.Toasts.Error("That didn't work", exception.Message);
        }
    }

    private void Run(Action action) => _ = RunAsync(() =>
    {
        action();
        return Task.CompletedTask;
    });

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (StartInTray)
        {
            Hide();
        }

        await dashboard.InitialiseAsync();
        pollTimer.Start();
        sleepWatcher.Start();
        networkWatcher.Start();
        addressChanges.Start();

        // Brings back the VPN that was on at the last quit, when the person asked for that.
        var preferences = Preferences.Current;
        if (preferences.ReconnectVpnOnLaunch && preferences.VpnWasOnAtQuit && !dashboard.IsAnyVpnConnected)
        {
            await RunAsync(dashboard.ToggleActiveVpnAsync);
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // With the tray kept, closing only hides, unless Windows is ending the session.
        if (!quitting && Preferences.Current.KeepRunningInTray && !App.SessionIsEnding)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        SaveVpnChoices(vpnIsOn: dashboard.IsAnyVpnConnected);
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        pollTimer.Stop();
        sleepWatcher.Dispose();
        networkWatcher.Dispose();
        addressChanges.Dispose();
        serverChanges.Dispose();
        reporter.Dispose();
        entitlement.Dispose();
        tray.Dispose();
        base.OnClosed(e);
        // The coordinator's teardown runs from the exit handlers App registered.
        Application.Current.Shutdown();
    }

    private void Quit()
    {
        quitting = true;
        Close();
    }

    // -- The pieces handed to the services ------------------------------------------------------

    /// <summary>What the reporter sends, read on its own thread from the coordinator.</summary>
    private ComputerObservation Observe() => new(
        coordinator.GetSnapshot(),
        coordinator.GetClients(),
        coordinator.GetHotspotConfiguration().Ssid)
    {
        WifiBand = coordinator.GetHotspotBand(),
        LocalBlocks = coordinator.GetBlockedDevices()
            .Select(block => new LocalBlock(block.MacAddress, block.Name, block.BlockedAt))
            .ToArray(),
    };

    /// <summary>
    /// The server says the plan may have changed: the licence is fetched again. An accepted answer
    /// reaches the reporter through the entitlement service's PlanChecked.
    /// </summary>
    private async Task RefreshPlanAsync()
    {
        try
        {
            await coordinator.RefreshEntitlementAsync();
        }
        catch (Exception)
        {
            // The background refresh tries again on its own schedule.
        }
    }

    /// <summary>
    /// Opens a link in the signed-in user's own browser, never elevated. The shell can take a few
    /// seconds to answer, so this does not wait for it.
    /// </summary>
    private void OpenLink(Uri link) => OpenUnelevated(link.AbsoluteUri);

    private void OpenUnelevated(string target) => _ = Task.Run(() =>
    {
        if (!UnelevatedShell.TryOpen(target, out var failure))
        {
            Dispatcher.InvokeAsync(() => dashboard.Toasts.Error("Couldn't open it", $"{target} ({failure})"));
        }
    });

    // -- Preferences -----------------------------------------------------------------------------

    private void RestoreVpnChoices()
    {
        var preferences = Preferences.Current;
        if (!string.IsNullOrEmpty(preferences.VpnProtocol))
        {
            dashboard.SelectedVpnProtocol = preferences.VpnProtocol;
        }

        dashboard.WireGuardProfilePath = preferences.WireGuardProfilePath ?? string.Empty;
        dashboard.OpenVpnProfilePath = preferences.OpenVpnProfilePath ?? string.Empty;
        dashboard.OpenVpnUsername = preferences.OpenVpnUsername ?? string.Empty;
        // The box passes it on to the dashboard through its change event.
        OpenVpnPasswordBox.SetPassword(preferences.ReadOpenVpnPassword());
    }

    private void SaveVpnChoices(bool? vpnIsOn = null)
    {
        var preferences = Preferences.Current;
        preferences.VpnProtocol = dashboard.SelectedVpnProtocol;
        preferences.WireGuardProfilePath = dashboard.WireGuardProfilePath;
        preferences.OpenVpnProfilePath = dashboard.OpenVpnProfilePath;
        preferences.OpenVpnUsername = dashboard.OpenVpnUsername;
        preferences.KeepOpenVpnPassword(dashboard.OpenVpnPassword);
        if (vpnIsOn is { } on)
        {
            preferences.VpnWasOnAtQuit = on;
        }

        preferences.Save();
    }

    private static string? Browse(string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    // -- Sleep and network changes ---------------------------------------------------------------

    /// <summary>
    /// After a wake or a network change: take everything down, wait for the network, then bring
    /// back this app's own VPN at once. Anything else, or a reconnect that failed, is offered in
    /// the resume prompt.
    /// </summary>
    private async Task RecoverAsync(Func<Task> pause)
    {
        await RunAsync(pause);
        await recovery.WaitAsync();
        try
        {
            if (dashboard.PendingPause is not { } paused)
            {
                return;
            }

            await RunAsync(() => dashboard.WaitForNetworkAsync(NetworkChangeWatcher.HasUplink));
            if (paused.Vpn is PausedVpn.WireGuard or PausedVpn.OpenVpn)
            {
                await ResumeAsync(paused);
            }

            // A successful reconnect clears the pause.
            if (dashboard.PendingPause is not null)
            {
                dashboard.ShowReconnectPrompt();
            }
        }
        finally
        {
            recovery.Release();
        }
    }

    /// <summary>
    /// Puts back what a pause took down: its VPN first, then the hotspot, which only starts over a
    /// VPN. Each connect clears the pause once it is up.
    /// </summary>
    private async Task ResumeAsync(PausedSession paused)
    {
        switch (paused.Vpn)
        {
            case PausedVpn.WireGuard when !dashboard.IsWireGuardConnected:
                dashboard.SelectedVpnProtocol = "WireGuard";
                await RunAsync(dashboard.ToggleWireGuardAsync);
                break;
            case PausedVpn.OpenVpn when !dashboard.IsOpenVpnConnected:
                dashboard.SelectedVpnProtocol = "OpenVPN";
                await RunAsync(dashboard.ToggleOpenVpnAsync);
                break;
            case PausedVpn.External when !dashboard.IsExternalVpnAttached:
                await RunAsync(() => dashboard.ShareExternalVpnAsync(paused.ExternalAdapterId));
                break;
        }

        if (paused.HotspotWasOn && !dashboard.IsHotspotOn && (paused.Vpn == PausedVpn.None || dashboard.IsAnyVpnConnected))
        {
            await RunAsync(dashboard.ToggleHotspotAsync);
        }

        if (paused.Vpn == PausedVpn.None && dashboard.IsHotspotOn)
        {
            dashboard.ClearPause("hotspot resumed");
        }
    }

    private async void Resume_Click(object sender, RoutedEventArgs e)
    {
        if (dashboard.PendingPause is not { } paused)
        {
            dashboard.HideReconnectPrompt();
            return;
        }

        dashboard.HideReconnectPrompt();
        await ResumeAsync(paused);
        if (dashboard.PendingPause is not null)
        {
            dashboard.ShowReconnectPrompt();
        }
    }

    private void ResumeSecondary_Click(object sender, RoutedEventArgs e)
    {
        // While the internet is held the way out is another VPN, so the pause stays recorded.
        if (dashboard.IsInternetHeld)
        {
            dashboard.HideReconnectPrompt();
            dashboard.ActivePage = "VPN";
            return;
        }

        dashboard.ClearPause("the person chose not to resume");
    }

    // -- Dashboard -------------------------------------------------------------------------------

    private void Account_Click(object sender, RoutedEventArgs e)
    {
        if (onboarding.IsSignedIn)
        {
            dashboard.ActivePage = "Settings";
        }
        else
        {
            onboarding.Open();
        }
    }

    private async void ToggleHotspot_Click(object sender, RoutedEventArgs e) => await RunAsync(dashboard.ToggleHotspotAsync);

    private void BrowseWireGuard_Click(object sender, RoutedEventArgs e)
    {
        if (Browse("WireGuard profile (*.conf)|*.conf|All files (*.*)|*.*") is { } path)
        {
            dashboard.WireGuardProfilePath = path;
            SaveVpnChoices();
        }
    }

    private void BrowseOpenVpn_Click(object sender, RoutedEventArgs e)
    {
        if (Browse("OpenVPN profile (*.ovpn)|*.ovpn|All files (*.*)|*.*") is { } path)
        {
            dashboard.OpenVpnProfilePath = path;
            SaveVpnChoices();
        }
    }

    private async void ToggleWireGuard_Click(object sender, RoutedEventArgs e) => await RunAsync(dashboard.ToggleWireGuardAsync);

    private async void ToggleOpenVpn_Click(object sender, RoutedEventArgs e)
    {
        // A first connect can take a minute, so the card says what is going on meanwhile.
        dashboard.IsSettingUpOpenVpn = !dashboard.IsOpenVpnConnected;
        try
        {
            await RunAsync(dashboard.ToggleOpenVpnAsync);
        }
        finally
        {
            dashboard.IsSettingUpOpenVpn = false;
        }

        SaveVpnChoices();
    }

    private void OpenVpnPassword_Changed(object? sender, EventArgs e) => dashboard.OpenVpnPassword = OpenVpnPasswordBox.Password;

    private async void RefreshExternalVpns_Click(object sender, RoutedEventArgs e) => await RunAsync(dashboard.RefreshExternalVpnsAsync);

    private void ExternalVpn_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Both lists show the one choice: a list that does not hold it only drops its own
        // selection, which must not clear the choice.
        if (e.AddedItems.Count > 0)
        {
            dashboard.SelectedExternalVpn = (ExternalVpnItemViewModel)e.AddedItems[0]!;
        }
    }

    private void ToggleOtherAdapters_Click(object sender, RoutedEventArgs e) => dashboard.ToggleOtherExternalAdapters();

    private async void ShareExternalVpn_Click(object sender, RoutedEventArgs e) => await RunAsync(dashboard.ShareSelectedExternalVpnAsync);

    private async void StopSharingExternalVpn_Click(object sender, RoutedEventArgs e) => await RunAsync(dashboard.StopSharingExternalVpnAsync);

    private static DeviceItemViewModel DeviceOf(object sender) => (DeviceItemViewModel)((FrameworkElement)sender).DataContext;

    private void DisconnectDevice_Click(object sender, RoutedEventArgs e) => Run(() => dashboard.DisconnectDevice(DeviceOf(sender)));

    private void ReconnectDevice_Click(object sender, RoutedEventArgs e) => Run(() => dashboard.ReconnectDevice(DeviceOf(sender)));

    private void BlockDevice_Click(object sender, RoutedEventArgs e) => Run(() => dashboard.BlockDevice(DeviceOf(sender)));

    private void UnblockDevice_Click(object sender, RoutedEventArgs e) => Run(() => dashboard.UnblockDevice(DeviceOf(sender).Client.MacAddress));

    private void UnblockAway_Click(object sender, RoutedEventArgs e) =>
        Run(() => dashboard.UnblockDevice(((BlockedDevice)((FrameworkElement)sender).DataContext).MacAddress));

    private async void ForgetDevice_Click(object sender, RoutedEventArgs e) => await RunAsync(() => dashboard.ForgetDeviceAsync(DeviceOf(sender)));

    private async void ExportDiagnostics_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        string path = await Task.Run(coordinator.ExportDiagnostics);
        if (ThemedDialog.Ask(this, "Diagnostics", "The diagnostics bundle is saved.", [path], yes: "Show it", no: "Close", defaultYes: true))
        {
            OpenUnelevated(path);
        }
    });

    private async void LaunchOnStartup_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() => dashboard.Settings.SetLaunchOnStartupAsync(!dashboard.Settings.LaunchOnStartup));

    private void OpenSetupGuide_Click(object sender, RoutedEventArgs e) => dashboard.OpenSetupGuide();

    // -- Setup guide -----------------------------------------------------------------------------

    private void SetupNext_Click(object sender, RoutedEventArgs e) => dashboard.SetupGuideNext();

    private void SetupBack_Click(object sender, RoutedEventArgs e) => dashboard.SetupGuideBack();

    private async void SetupConnect_Click(object sender, RoutedEventArgs e)
    {
        // The one switch would turn a connected VPN off; here the button only connects.
        if (!dashboard.IsAnyVpnConnected)
        {
            await RunAsync(dashboard.ToggleActiveVpnAsync);
        }
    }

    private async void SetupSaveHotspot_Click(object sender, RoutedEventArgs e)
    {
        // A refused name or password stays on the step, with the reason under the fields.
        if (await dashboard.SaveSetupHotspotAsync())
        {
            dashboard.SetupGuideNext();
        }
    }

    private void CloseSetupGuide_Click(object sender, RoutedEventArgs e) => dashboard.CloseSetupGuide();

    // -- Account: the onboarding overlay and the Settings section --------------------------------

    private void OpenOnboarding_Click(object sender, RoutedEventArgs e) => onboarding.Open();

    private void DismissOnboarding_Click(object sender, RoutedEventArgs e) => onboarding.Dismiss();

    private void CompleteOnboarding_Click(object sender, RoutedEventArgs e) => onboarding.Complete();

    private void ShowSignIn_Click(object sender, RoutedEventArgs e) => onboarding.ShowSignIn();

    private void ShowSignUp_Click(object sender, RoutedEventArgs e) => onboarding.ShowSignUp();

    private void ShowForgotPassword_Click(object sender, RoutedEventArgs e) => onboarding.ShowForgotPassword();

    private void Terms_Click(object sender, RoutedEventArgs e) => onboarding.OpenTerms();

    private void Privacy_Click(object sender, RoutedEventArgs e) => onboarding.OpenPrivacyPolicy();

    private void SignInPassword_Changed(object? sender, EventArgs e) => onboarding.SignInPasswordEntered = SignInPassword.Password.Length > 0;

    private void SignUpPassword_Changed(object? sender, EventArgs e) => onboarding.SignUpPasswordCheck.Password = SignUpPassword.Password;

    private void ResetNewPassword_Changed(object? sender, EventArgs e) => onboarding.ResetPasswordCheck.Password = ResetNewPassword.Password;

    private void ChangeCurrent_Changed(object? sender, EventArgs e) => onboarding.ChangeCurrentEntered = ChangeCurrent.Password.Length > 0;

    private void ChangeNew_Changed(object? sender, EventArgs e) => onboarding.ChangePasswordCheck.Password = ChangeNew.Password;

    private void DeletePassword_Changed(object? sender, EventArgs e) => onboarding.DeletePasswordEntered = DeletePassword.Password.Length > 0;

    private async void SignIn_Click(object sender, RoutedEventArgs e) => await onboarding.SignInAsync(SignInPassword.Password);

    private async void SignUp_Click(object sender, RoutedEventArgs e) => await onboarding.SignUpAsync(SignUpPassword.Password, SignUpConfirm.Password);

    private async void VerifyEmail_Click(object sender, RoutedEventArgs e) => await onboarding.VerifyEmailAsync();

    private async void ResendCode_Click(object sender, RoutedEventArgs e) => await onboarding.ResendCodeAsync();

    private async void RequestPasswordReset_Click(object sender, RoutedEventArgs e) => await onboarding.RequestPasswordResetAsync();

    private async void ResetPassword_Click(object sender, RoutedEventArgs e) =>
        await onboarding.ResetPasswordAsync(ResetNewPassword.Password, ResetConfirm.Password);

    private async void AcceptTerms_Click(object sender, RoutedEventArgs e) => await onboarding.AcceptTermsAsync();

    private void SelectPlan_Click(object sender, RoutedEventArgs e) =>
        onboarding.SelectPlan(((PlanCardViewModel)((FrameworkElement)sender).DataContext).Code);

    private async void ContinueFromPlans_Click(object sender, RoutedEventArgs e) => await onboarding.ContinueFromPlansAsync();

    private async void StartTrial_Click(object sender, RoutedEventArgs e) => await onboarding.StartTrialAsync();

    private async void CheckPayment_Click(object sender, RoutedEventArgs e) => await onboarding.CheckPaymentAsync();

    private void ReopenCheckout_Click(object sender, RoutedEventArgs e) => onboarding.ReopenCheckout();

    private void ToggleCheckoutLink_Click(object sender, RoutedEventArgs e) => onboarding.ToggleCheckoutLink();

    private void CopyCheckoutLink_Click(object sender, RoutedEventArgs e) => onboarding.CopyCheckoutLink();

    private void CancelCheckout_Click(object sender, RoutedEventArgs e) => onboarding.CancelCheckout();

    private async void ChangePassword_Submit(object sender, RoutedEventArgs e) =>
        await onboarding.ChangePasswordAsync(ChangeCurrent.Password, ChangeNew.Password, ChangeConfirm.Password);

    private async void DeleteAccount_Submit(object sender, RoutedEventArgs e) =>
        await onboarding.DeleteAccountAsync(DeletePassword.Password, onboarding.DeleteConfirmInput);

    private void ChangePassword_Click(object sender, RoutedEventArgs e) => onboarding.OpenStep("ChangePassword");

    private void DeleteAccount_Click(object sender, RoutedEventArgs e) => onboarding.OpenStep("DeleteAccount");

    private async void SignOut_Click(object sender, RoutedEventArgs e) => await onboarding.SignOutAsync();

    private async void BillingPortal_Click(object sender, RoutedEventArgs e) => await onboarding.OpenBillingPortalAsync();

    private async void AccountPortal_Click(object sender, RoutedEventArgs e) => await onboarding.OpenAccountPortalAsync();

    private async void LoadAccountDevices_Click(object sender, RoutedEventArgs e) => await onboarding.LoadDevicesAsync();

    private async void RemoveAccountDevice_Click(object sender, RoutedEventArgs e)
    {
        var device = (AccountDeviceViewModel)((FrameworkElement)sender).DataContext;
        var heading = device.IsCurrent
            ? "This computer is signed out and stops using your plan."
            : $"{device.Name} stops using your plan until it signs in again.";
        if (ThemedDialog.Ask(this, "Remove computer", heading, [], yes: "Remove", no: "Keep"))
        {
            await onboarding.RemoveDeviceAsync(device);
        }
    }
}
