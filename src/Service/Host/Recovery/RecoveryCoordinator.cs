using System.Net.NetworkInformation;

namespace Service.Host.Recovery;

/// <summary>
/// Turns the noisy stream of OS network events into quiet engine recoveries.
///
/// <para>Once started it listens for address and availability changes, waits
/// out a debounce of silence after the last one, then fires a single callback.
/// A later change starts a fresh wait.</para>
///
/// <para>No platform types in the public surface.</para>
/// </summary>
public sealed class RecoveryCoordinator : IDisposable
{
    private readonly Action _onNetworkChanged;
    private readonly TimeSpan _debounce;
    private readonly object _gate = new();
    private Timer? _timer;
    private bool _subscribed;

    // Written under _gate, read by the timer callback without it.
    private volatile bool _disposed;

    public RecoveryCoordinator(Action onNetworkChanged, TimeSpan? debounce = null)
    {
        ArgumentNullException.ThrowIfNull(onNetworkChanged);
        _onNetworkChanged = onNetworkChanged;
        // The default wait is 500 ms of silence.
        _debounce = debounce ?? TimeSpan.FromMilliseconds(500);
    }

    public void Start()
    {
        lock (_gate)
        {
            // Calling Start twice must not add a second pair of handlers.
            if (_subscribed) return;
            NetworkChange.NetworkAddressChanged += OnChanged;
            NetworkChange.NetworkAvailabilityChanged += OnChanged;
            _subscribed = true;
        }
    }

    /// <summary>
    /// Stops listening and cancels any pending callback. Safe to call from any
    /// thread, and idempotent.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // Set before the timer is disposed: a callback already queued still runs, and this
            // flag makes it return without calling out.
            _disposed = true;
            if (_subscribed)
            {
                NetworkChange.NetworkAddressChanged -= OnChanged;
                NetworkChange.NetworkAvailabilityChanged -= OnChanged;
                _subscribed = false;
            }
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>
    /// Test/diagnostic hook: the exact thing the OS ends up calling, so the
    /// platform watcher can be verified end to end without unplugging a
    /// cable.
    /// </summary>
    internal void RaiseForTest() => OnChanged(null, EventArgs.Empty);

    /// <remarks>
    /// Runs on an OS notification thread, so it only restarts the timer and
    /// leaves the slow work to the timer's own thread.
    /// </remarks>
    private void OnChanged(object? sender, EventArgs e)
    {
        // An event still in flight after unsubscribing is ignored.
        if (!_subscribed) return;
        lock (_gate)
        {
            // Checked again under the lock, so an event that raced Dispose starts no timer.
            if (!_subscribed) return;
            // Every event restarts the wait; only after _debounce of silence do
            // we treat the change as settled.
            _timer?.Dispose();
            // A period of InfiniteTimeSpan makes the timer one-shot. Because the previous timer
            // was disposed above, at most one callback is pending. Example: with the default wait,
            // events at 0, 200 and 400 ms fire once, near 900 ms.
            _timer = new Timer(_ => Fire(), null, _debounce, Timeout.InfiniteTimeSpan);
        }
    }

    private void Fire()
    {
        if (_disposed) return;
        try { _onNetworkChanged(); }
        catch { /* a failed recovery must never take the process down */ }
    }
}
