using Platform.WindowsInterop.Hotspot;

namespace UI.Desktop;

/// <summary>
/// One place for the exit paths to run the registered teardown and tell the hotspot watchdog
/// that the app is exiting cleanly.
/// </summary>
internal static class ShutdownGuard
{
    private static Func<IReadOnlyList<string>>? teardown;

    /// <summary>
    /// Only the latest action is kept; registering again replaces it.
    /// </summary>
    internal static void Register(Func<IReadOnlyList<string>> action) => teardown = action;

    internal static void RunNow()
    {
        try
        {
            teardown?.Invoke();
        }
        catch
        {
            // Exiting goes on whatever the teardown ran into.
        }

        // Guarded on its own, so the clean-exit signal still goes out when the teardown threw.
        try
        {
            HotspotWatchdog.SignalCleanExit();
        }
        catch
        {
            // The watchdog was never installed or is already gone.
        }
    }
}
