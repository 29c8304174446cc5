using System.ComponentModel;
using System.Runtime.CompilerServices;
using Service.Host.Orchestration;
using Service.Host.Startup;

namespace UI.Desktop.ViewModels;

/// <summary>
/// The Settings section's own choices: starting with Windows (the sign-in task, recorded in the
/// coordinator's launch preferences too) and the app's Preferences.
/// </summary>
public sealed class SettingsViewModel : INotifyPropertyChanged
{
    private readonly RuntimeCoordinator coordinator;
    private bool launchOnStartup;
    private bool autoStartService;
    private string startupStatusText = string.Empty;

    public SettingsViewModel(RuntimeCoordinator coordinator)
    {
        this.coordinator = coordinator;
        // Asked of Windows, not of the saved record, so a task removed outside the app reads as off.
        launchOnStartup = StartupTask.IsEnabled();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool LaunchOnStartup => launchOnStartup;

    /// <summary>What the coordinator last did with the saved session.</summary>
    public string StartupStatusText => startupStatusText;

    public bool KeepRunningInTray
    {
        get => Preferences.Current.KeepRunningInTray;
        set => Save(() => Preferences.Current.KeepRunningInTray = value);
    }

    public bool ShowNotifications
    {
        get => Preferences.Current.ShowNotifications;
        set => Save(() => Preferences.Current.ShowNotifications = value);
    }

    public bool ReconnectVpnOnLaunch
    {
        get => Preferences.Current.ReconnectVpnOnLaunch;
        set => Save(() => Preferences.Current.ReconnectVpnOnLaunch = value);
    }

    /// <summary>
    /// Installs or removes the sign-in task. Throws with Windows' own message when that fails,
    /// and the setting then stays as it was.
    /// </summary>
    public async Task SetLaunchOnStartupAsync(bool enabled)
    {
        // schtasks can take a few seconds, so it runs off the UI thread.
        string? problem = await Task.Run(() => enabled ? StartupTask.Enable() : StartupTask.Disable());
        if (problem is null)
        {
            launchOnStartup = enabled;
            coordinator.UpdateStartupPreferences(enabled, autoStartService);
        }

        // Raised either way, so a refused change puts the box back.
        OnPropertyChanged(nameof(LaunchOnStartup));
        if (problem is not null)
        {
            throw new InvalidOperationException(problem);
        }
    }

    public void Apply(StartupRestoreSummary summary)
    {
        // Kept only to be handed back unchanged with the launch choice.
        autoStartService = summary.AutoStartService;
        if (startupStatusText == summary.StatusMessage)
        {
            return;
        }

        startupStatusText = summary.StatusMessage;
        OnPropertyChanged(nameof(StartupStatusText));
    }

    private void Save(Action change, [CallerMemberName] string? propertyName = null)
    {
        change();
        // A failed write keeps the choice for this run; the file is written again on the next change.
        Preferences.Current.Save();
        OnPropertyChanged(propertyName);
    }

    private void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
