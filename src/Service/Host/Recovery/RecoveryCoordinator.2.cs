using System;
using System.Net.NetworkInformation;
using System.Threading;
namespace Service.Host.Recovery;
/// <summary>
/// Listens for Windows network-change notifications and collapses the burst Windows sends during a
/// lease renewal or interface flap into one callback. The callback runs on a timer thread once the
/// debounce interval has passed without a further notification.
/// </summary>
public sealed class RecoveryCoordinator : IDisposable
{
    private readonly Action _onNetworkChanged;
    private readonly TimeSpan _debounce;
    private Timer? _timer;
    private bool _started;
    private volatile bool _disposed;
    private readonly object _lock = new();
    public RecoveryCoordinator(Action onNetworkChanged, TimeSpan? debounce = null)
    {
        ArgumentNullException.ThrowIfNull(onNetworkChanged);
        _onNetworkChanged = onNetworkChanged;
        _debounce = debounce ?? TimeSpan.FromMilliseconds(500);
    }
    public void Start()
    {
        lock (_lock)
        {
            if (_started)
            {
                return;
            }
            NetworkChange.NetworkAddressChanged += OnChanged;
            NetworkChange.NetworkAvailabilityChanged += OnChanged;
            _started = true;
        }
    }
    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            if (_started)
            {
                NetworkChange.NetworkAddressChanged -= OnChanged;
                NetworkChange.NetworkAvailabilityChanged -= OnChanged;
                _started = false;
            }
            _timer?.Dispose();
            _timer = null;
        }
    }
    /// <summary>
    /// Drives the debounce path directly without a real network change; it does nothing until Start
    /// has run.
    /// </summary>
    internal void EmitForTest() => OnChanged(null, EventArgs.Empty);
    private void OnChanged(object? _, EventArgs args)
    {
        // Read without the lock so late notifications after Dispose return cheaply; the lock still
        // guards the timer swap, and the check is made again under it.
        if (!_started)
        {
            return;
        }
        lock (_lock)
        {
            if (!_started)
            {
                return;
            }
            // Each notification cancels the pending timer and starts a new one, so the callback
            // runs only after the debounce interval passes without another notification.
            _timer?.Dispose();
            _timer = new Timer(Fire, null, _debounce, Timeout.InfiniteTimeSpan);
        }
    }
    private void Fire(object? _)
    {
        // A timer that was already due when Dispose ran can still fire; this keeps the callback
        // from running after disposal.
        if (_disposed)
        {
            return;
        }
        try
        {
            _onNetworkChanged();
        }
        catch
        {
            // A callback failure must not escape onto the timer thread.
        }
    }
}
