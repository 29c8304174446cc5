using System.Windows;

using Platform.WindowsInterop.Hotspot;

namespace UI.Desktop;

public partial class App : Application
{
    /// <summary>Session-wide mutex making this a single-instance app; the second launch hands over instead.</summary>
    private const string InstanceMutexName = @"Local\TetherNode.App";

    /// <summary>Named event by which a second launch asks the running instance to come back.</summary>
    private const string ShowEventName = @"Local\TetherNode.App.Show";

    /// <summary>Held for the life of the process; losing it means another instance exists.</summary>
    private static Mutex? instanceMutex;

    /// <summary>
    /// Set once Windows announces the session is ending (log off, switch user, restart), as opposed to the app being
    /// closed by hand.
    /// </summary>
    public static bool SessionIsEnding { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Launches that carry the launcher's process id do not start a node at all: they become this launcher's
        // watchdog. The checks run BEFORE the single-instance mutex, because the launcher is already holding it.
        if (HotspotWatchdog.TryGetLauncherProcessId(e.Args, out int launcherProcessId))
        {
            HotspotWatchdog.LaunchDetached(launcherProcessId);
            Shutdown();
            return;
        }

        if (HotspotWatchdog.TryGetWatchedProcessId(e.Args, out int watchedProcessId))
        {
            // The watchdog has no window, so WPF must not shut down on its own. Shutdown is
            // invoked on the dispatcher once the watch returns.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = Task.Run(() =>
            {
                HotspotWatchdog.RunAsWatchdog(watchedProcessId);
                Dispatcher.Invoke(Shutdown);
            });
            return;
        }

        // Single instance: a second launch asks the running one to bring its window back, then exits.
        instanceMutex = new System.Threading.Mutex(initiallyOwned: true, name: InstanceMutexName, createdNew: out bool claimed);

        if (!claimed)
        {
            try
            {
                using var show = System.Threading.EventWaitHandle.OpenExisting(ShowEventName);
                show.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }

            Shutdown();
            return;
        }

        var window = new MainWindow();
        window.StartInTray = e.Args.Contains("--startup") && Preferences.Current.KeepRunningInTray;
        window.Show();

        // The event is created after the window exists, so the listener can always bring it back;
        // AutoReset lets each Set wake one BringBack.
        var showRequests = new System.Threading.EventWaitHandle(
            initialState: false,
            System.Threading.EventResetMode.AutoReset,
            ShowEventName);

        var listener = new Thread(() =>
        {
            while (showRequests.WaitOne())
            {
                // The listener is a background thread, so it must marshal to the UI thread before
                // touching the window.
                Dispatcher.BeginInvoke(window.BringBack);
            }
        })
        {
            IsBackground = true,
            Name = "Show requests",
        };
        listener.Start();

        // However the process ends -- session end, process exit or an unhandled exception -- the shutdown guard runs.
        SessionEnding += (_, _) =>
        {
            SessionIsEnding = true;
            ShutdownGuard.RunNow();
        };

        AppDomain.CurrentDomain.ProcessExit += (_, _) => ShutdownGuard.RunNow();
        AppDomain.CurrentDomain.UnhandledException += (_, _) => ShutdownGuard.RunNow();
        DispatcherUnhandledException += (_, _) => ShutdownGuard.RunNow();
    }
}
