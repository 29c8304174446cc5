using Platform.WindowsInterop.Hotspot;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace UI.Desktop;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes both names to the session, so each signed-in user can run one
    /// instance.
    /// </summary>
    const string InstanceMutexName = @"Local\TetherNode.App";
    const string ShowEventName = @"Local\TetherNode.App.Show";

    static Mutex? instanceMutex;

    /// <summary>
    /// Set when Windows announces the end of the user's session.
    /// </summary>
    public static bool SessionIsEnding { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Started with a launcher's process id: hand the watchdog off, detached, and exit.
        if (HotspotWatchdog.TryGetLauncherProcessId(e.Args, out var launcherProcessId))
        {
            HotspotWatchdog.LaunchDetached(launcherProcessId);
            Shutdown();
            return;
        }

        // The worker's own watchdog process: it exists only to undo the network state when the
        // watched process dies without the chance to. No window and no single-instance handling.
        if (HotspotWatchdog.TryGetWatchedProcessId(e.Args, out var watchedProcessId))
        {
            // No window is ever shown, so the process ends only through the Shutdown below.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = Task.Run(delegate
            {
                HotspotWatchdog.RunAsWatchdog(watchedProcessId);
                // Shutdown has to run on the dispatcher thread, hence Invoke from the pool thread.
                Dispatcher.Invoke(Shutdown);
            });
            return;
        }

        // Launching TetherNode.exe again while it runs brings the window back instead of doing
        // nothing: the point is to reach the window from the executable without digging around in
        // the tray. The named mutex is the single-instance check; the autostart entry passes
        // --startup so it stays in the tray when the user chose so.
        instanceMutex = new Mutex(true, InstanceMutexName, out var firstInstance);

        if (!firstInstance)
        {
            try
            {
                // The first instance creates this event only after its window is shown. A launch
                // before that finds no event and simply exits.
                using var show = EventWaitHandle.OpenExisting(ShowEventName);
                show.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { }

            Shutdown();
            return;
        }

        // Starts hidden only when both the --startup flag and the tray preference hold.
        var window = new MainWindow { StartInTray = e.Args.Contains(StartupTask.StartupArgument) && Preferences.Current.KeepRunningInTray };
        window.Show();

        // The second launch signals this event; every signal brings the window back. The loop
        // ends with the OS handle when the process does.
        var showRequests = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);

        new Thread(() =>
        {
            // This thread has no dispatcher, so the window is reached through BeginInvoke.
            while (showRequests.WaitOne())
                Dispatcher.BeginInvoke(window.BringBack);
        })
        {
            // A background thread, so this endless wait never keeps the process alive.
            IsBackground = true,
            Name = "Show requests"
        }.Start();

        // Every way this process can end runs the shutdown guard.
        SessionEnding += (_, _) =>
        {
            SessionIsEnding = true;
            ShutdownGuard.RunNow();
        };

        // A single exit can reach more than one of these handlers, so RunNow can be called more
        // than once.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => ShutdownGuard.RunNow();
        AppDomain.CurrentDomain.UnhandledException += (_, _) => ShutdownGuard.RunNow();
        // The exception is not marked handled, so the crash still proceeds after the guard runs.
        DispatcherUnhandledException += (_, _) => ShutdownGuard.RunNow();
    }
}

/// <summary>
/// Splits an event-log line back into the time (the part before the separator) and the
/// message (the rest), or classifies the message's tone.
/// </summary>
public sealed class EventPartConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var text = value as string ?? string.Empty;
        // Expects "HH:mm:ss message": colons at 2 and 5, a space at 8, and at least one character
        // after. "12:03:45 NAT active" splits into "12:03:45" and "NAT active".
        var hasTime = text.Length > 9 && text[2] == ':' && text[5] == ':' && text[8] == ' ';
        var time = hasTime ? text[..8] : string.Empty;
        var message = hasTime ? text[9..] : text;

        return parameter switch
        {
            "Time" => time,
            // Classified by English keywords only.
            "Tone" => AlertWords.Any(w => message.Contains(w, StringComparison.OrdinalIgnoreCase)) ? "Alert" : "Normal",
            _ => message
        };
    }

    /// <summary>
    /// Plain substring matches. "not " keeps its trailing space, so it matches "could not" but not
    /// words that merely start with "not".
    /// </summary>
    static readonly string[] AlertWords =
        ["fail", "error", "blocked", "unhealthy", "dropped", "refused", "not ", "lost", "killswitch"];

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// The readout text is one ``label  reading'' line per item; this turns it into the rows the
/// panel lays out, so every pair can be made to span the column width.
/// </summary>
public sealed class ReadoutRowsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        (value as string ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line =>
            {
                // Splits at the first double space: "Upstream  Wi-Fi" gives ("Upstream", "Wi-Fi").
                // A line with no double space gets an empty reading.
                var gap = line.IndexOf("  ", StringComparison.Ordinal);
                return gap >= 0
                    ? new KeyValuePair<string, string>(line[..gap].Trim(), line[gap..].Trim())
                    : new KeyValuePair<string, string>(line.Trim(), string.Empty);
            })
            .ToArray();

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class CodeDigitConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Separators are dropped so only letters and digits take cells. A parameter that is not a
        // number, or is past the end, yields an empty cell.
        var text = new string((value as string ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        return int.TryParse(parameter as string, out var index) && index < text.Length
            ? text[index].ToString()
            : string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class CodeBoxActiveConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 2 || !int.TryParse(values[1]?.ToString(), out var cell))
            return false;

        // The active cell is the next one to fill: with 3 characters typed, cell 3 (zero-based) is
        // active.
        var filled = (values[0] as string ?? string.Empty).Count(char.IsLetterOrDigit);
        return filled == cell;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
