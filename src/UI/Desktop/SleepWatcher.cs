using Microsoft.Win32;
using Service.Host.Recovery;

namespace UI.Desktop;

/// <summary>
/// Reports the machine coming back from sleep or hibernation, which the address-change reading
/// misses: a sleeping adapter keeps whatever addresses it had, while the tunnel may have dropped.
///
/// Two signals, because either alone misses a way of going to sleep: the system's resume
/// notification, and a gap between timer ticks that only a wake explains. Both go through one
/// check, so a wake reported by one signal is not reported again by the other within
/// <see cref="SameWake"/>, unless a suspend was seen in between.
/// </summary>
public sealed class SleepWatcher : IDisposable
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SameWake = TimeSpan.FromMinutes(2);

    private readonly object sync = new();
    private Timer? timer;
    private long lastTick = Environment.TickCount64;
    private long lastWake = long.MinValue / 2;
    private bool suspendSeen;

    /// <summary>
    /// Raised the moment the machine asks to sleep.
    /// </summary>
    public event EventHandler? Suspending;

    /// <summary>
    /// Raised once when the machine comes back from sleep or its tick clock jumped, on no
    /// particular thread.
    /// </summary>
    public event EventHandler? Resumed;

    public void Start()
    {
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // Reset here so the time between construction and Start isn't read as a sleep gap.
        lastTick = Environment.TickCount64;

        // The first tick comes after one interval, so the first gap measured is a normal 5
        // seconds.
        timer = new Timer(_ => CheckForGap(), null, TickInterval, TickInterval);
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        switch (e.Mode)
        {
            case PowerModes.Resume:
                // This path also resets lastTick, so the timer's next tick sees an ordinary gap
                // and doesn't report the same wake.
                if (TakeWake(requireLapsedGap: false))
                {
                    Resumed?.Invoke(this, EventArgs.Empty);
                }
                break;

            case PowerModes.Suspend:
                lock (sync)
                {
                    // A suspend lets the next wake through even inside the two-minute window.
                    suspendSeen = true;
                }
                Suspending?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    /// <summary>
    /// A tick arriving long after the last one can only mean the machine slept.
    /// </summary>
    private void CheckForGap()
    {
        if (TakeWake(requireLapsedGap: true))
        {
            Resumed?.Invoke(this, EventArgs.Empty);
        }
    }

    private bool TakeWake(bool requireLapsedGap)
    {
        lock (sync)
        {
            // TickCount64 keeps counting through sleep and hibernation on Windows, so a wake shows
            // up as one long gap between ticks.
            var now = Environment.TickCount64;
            var gap = TimeSpan.FromMilliseconds(now - lastTick);
            // Every call restarts the gap measurement, whether or not it reports a wake.
            lastTick = now;

            if (requireLapsedGap && !WakeGap.LooksLikeWake(gap, TickInterval))
            {
                return false;
            }

            // One wake, one report: a second signal for the same wake, arriving within the
            // same-wake window with no suspend seen since, changes nothing. Compared in
            // milliseconds, since the gap from lastWake's starting value is beyond TimeSpan's range.
            if (!suspendSeen && now - lastWake < (long)SameWake.TotalMilliseconds)
            {
                return false;
            }

            suspendSeen = false;
            lastWake = now;
            return true;
        }
    }

    public void Dispose()
    {
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        timer?.Dispose();
        timer = null;
    }
}
