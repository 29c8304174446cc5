/*
 * Keeps a second copy of the same executable running beside the app, so that the hotspot is
 * stopped if the app dies without a deliberate shutdown. Ensure runs in the watched process: it
 * creates a per-pid manual-reset clean-exit event, starts the executable with the launcher
 * argument, and then polls for a per-pid mutex. LaunchDetached starts the executable with the
 * watchdog argument, and RunAsWatchdog creates that mutex and then calls Watch. Watch waits until
 * the watched process exits or the event is set, and SignalCleanExit sets the event so that the
 * exit is treated as clean. Only a Died outcome leads to StopHotspot.
 */
using Platform.WindowsInterop.Nat;
using Shared.Contracts;

namespace Platform.WindowsInterop.Hotspot;

public static class HotspotWatchdog
{
    /// <summary>
    /// Result of Watch: CleanExit when the clean-exit event was set, and Died when the process
    /// ended without it or no event could be opened.
    /// </summary>
    public enum WatchOutcome
    {
        CleanExit,
        Died,
    }

    private const string WatchdogArgument = "--watchdog";
    private const string LauncherArgument = "--watchdog-launch";
    private static readonly object Gate = new();
    /// <summary>
    /// Held for the watchdog's lifetime; while this handle is open the named mutex exists, and
    /// existence is all that IsWatchdogAlive checks.
    /// </summary>
    private static Mutex? aliveMutex;
    /// <summary>
    /// Kept open in the watched process so the named event exists for the watchdog to open; the
    /// watchdog's own handle keeps it readable after this process dies.
    /// </summary>
    private static EventWaitHandle? cleanExitEvent;

    /// <summary>
    /// The Global prefix puts both names in the machine-wide kernel namespace, and the pid ties
    /// each pair to one watched process.
    /// </summary>
    public static string EventName(int processId) => $@"Global\TetherNode.CleanExit.{processId}";
    public static string AliveMutexName(int processId) => $@"Global\TetherNode.Watchdog.{processId}";

    public static bool TryGetWatchedProcessId(string[] args, out int processId) => TryGetArgument(args, WatchdogArgument, out processId);
    public static bool TryGetLauncherProcessId(string[] args, out int processId) => TryGetArgument(args, LauncherArgument, out processId);

    private static bool TryGetArgument(string[] args, string name, out int processId)
    {
        processId = 0;
        // Stops one short of the end so a match always has a following value; the first match
        // decides, so ["--watchdog", "x", "--watchdog", "5"] returns false rather than 5.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return int.TryParse(args[i + 1], out processId);
            }
        }

        return false;
    }

    public static void LaunchDetached(int watchedProcessId)
    {
        try
        {
            var path = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(path)) return;

            var startInfo = new System.Diagnostics.ProcessStartInfo(path)
            {
                Arguments = $"{WatchdogArgument} {watchedProcessId}",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The process handle is disposed at once; the started process is not waited for.
            using (System.Diagnostics.Process.Start(startInfo)) { }
        }
        catch (Exception ex)
        {
            Log($"watchdog launcher failed ({ex.GetType().Name}: {ex.Message})");
        }
    }

    private static bool IsWatchdogAlive(int processId)
    {
        // The liveness check never takes ownership of the mutex, and the opened handle is released
        // immediately.
        if (!Mutex.TryOpenExisting(AliveMutexName(processId), out var mutex)) return false;
        mutex.Dispose();
        return true;
    }

    /// <summary>
    /// Starts the watchdog if it is not already running.
    /// </summary>
    public static void Ensure(Action<string>? log = null)
    {
        // Serializes callers so that two concurrent calls cannot both see no watchdog and start
        // two.
        lock (Gate)
        {
            if (IsWatchdogAlive(Environment.ProcessId)) return;
            try
            {
                var path = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(path))
                {
                    log?.Invoke("watchdog not started: this process has no executable path");
                    return;
                }

                var processId = Environment.ProcessId;
                // Must come before the launch: if Watch finds no event it can never report
                // CleanExit, so a deliberate shutdown would stop the hotspot.
                EnsureCleanExitEvent(processId);
                var startInfo = new System.Diagnostics.ProcessStartInfo(path)
                {
                    Arguments = $"{LauncherArgument} {processId}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var launcher = System.Diagnostics.Process.Start(startInfo))
                {
                    // Waits up to 10 seconds for the launcher to finish before polling.
                    launcher?.WaitForExit(10_000);
                }

                var started = false;
                // Polls up to 40 times at 100 ms, about 4 seconds, for the watchdog's mutex to
                // appear.
                for (var i = 0; i < 40 && !started; i++)
                {
                    started = IsWatchdogAlive(processId);
                    if (!started) Thread.Sleep(100);
                }

                log?.Invoke(started
                    ? "watchdog started (detached from the app); a forced kill will stop the hotspot"
                    : "watchdog did not start; a forced kill would leave the hotspot running");
            }
            catch (Exception ex)
            {
                log?.Invoke($"watchdog could not start ({ex.Message}); a forced kill would leave the hotspot running");
            }
        }
    }

    /// <summary>Tells the watchdog the shutdown was deliberate.</summary>
    public static void SignalCleanExit()
    {
        try
        {
            // If no event was ever created for this pid, nothing is signalled.
            if (EventWaitHandle.TryOpenExisting(EventName(Environment.ProcessId), out var handle))
            {
                using (handle) handle.Set();
            }
        }
        catch (Exception)
        {
            // If the watchdog is already gone there is nothing to signal.
        }
    }

    private static void EnsureCleanExitEvent(int processId)
    {
        if (cleanExitEvent is null)
        {
            // The event starts unset and resets manually, so once SignalCleanExit sets it, it
            // stays set and the watchdog still sees it after the app exits.
            cleanExitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(processId));
        }
    }

    public static void RunAsWatchdog(int watchedProcessId)
    {
        aliveMutex = new Mutex(false, AliveMutexName(watchedProcessId));
        Log($"watching pid {watchedProcessId} (pid {Environment.ProcessId}, detached)");
        try
        {
            // Polls every 250 ms.
            var outcome = Watch(watchedProcessId, TimeSpan.FromMilliseconds(250));
            if (outcome == WatchOutcome.CleanExit)
            {
                Log("app exited cleanly; standing down");
                return;
            }

            Log("app died without shutting down; stopping the hotspot");
            StopHotspot();
        }
        catch (Exception ex)
        {
            Log($"watchdog failed ({ex.GetType().Name}: {ex.Message})");
        }
    }

    public static WatchOutcome Watch(int watchedProcessId, TimeSpan pollInterval)
    {
        // A missing event leaves cleanExit null; the loop then only sleeps, and the result can
        // only be Died.
        var cleanExit = EventWaitHandle.TryOpenExisting(EventName(watchedProcessId), out var handle) ? handle : null;
        try
        {
            System.Diagnostics.Process watched;
            try
            {
                watched = System.Diagnostics.Process.GetProcessById(watchedProcessId);
            }
            catch (ArgumentException)
            {
                // Already gone before we started. The clean-exit signal is what
                // distinguishes that from a death we should clean up after.
                return CleanExitAlreadySignalled(cleanExit) ? WatchOutcome.CleanExit : WatchOutcome.Died;
            }

            using (watched)
            {
                while (!watched.HasExited)
                {
                    // WaitOne also serves as the poll delay: it returns true as soon as the event
                    // is set, and false after pollInterval.
                    if (cleanExit is not null && cleanExit.WaitOne(pollInterval))
                    {
                        return WatchOutcome.CleanExit;
                    }

                    if (cleanExit is null)
                    {
                        Thread.Sleep(pollInterval);
                    }
                }
            }

            // Checks once more after the exit, since the event may have been set between the last
            // wait and the process ending.
            return CleanExitAlreadySignalled(cleanExit) ? WatchOutcome.CleanExit : WatchOutcome.Died;
        }
        finally
        {
            cleanExit?.Dispose();
        }
    }

    /// <summary>
    /// A zero timeout reads the event's current state without waiting.
    /// </summary>
    private static bool CleanExitAlreadySignalled(EventWaitHandle? cleanExit) => cleanExit is not null && cleanExit.WaitOne(0);

    private static void StopHotspot()
    {
        var vpnNat = new HotspotVpnNatController(Log);
        // The leak guard is armed before the stop and disarmed in finally, so it is released even
        // when Stop throws.
        vpnNat.ArmLeakGuard();
        try
        {
            var adapter = new TetheringManagerAdapter();
            adapter.Stop();
            Log("hotspot stopped");
        }
        catch (Exception ex)
        {
            Log($"stopping the hotspot failed ({ex.GetType().Name}: {ex.Message})");
        }
        finally
        {
            vpnNat.DisarmLeakGuard();
        }
    }

    private static void Log(string message)
    {
        try
        {
            // Appends one line per call, timestamped in the round-trip (O) format.
            File.AppendAllText(
                Path.Combine(AppPaths.DataDirectory, "watchdog.log"),
                $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never take the watchdog down with it.
        }
    }
}
