using System;
using System.Collections.Generic;
using System.Threading;
using Shared.Contracts.Interop;
using Service.ClientTracking;

namespace Platform.WindowsInterop.Clients
{
    /// <summary>
    /// Polls the hotspot adapter every second and feeds the tracker.
    /// </summary>
    public sealed class TetheringClientScanner : IDisposable
    {
        private readonly TimeSpan _interval = TimeSpan.FromSeconds(1);
        private readonly IHotspotAdapter _adapter;
        private readonly HotspotClientTracker _tracker;
        private readonly Action<IReadOnlyList<HotspotClient>>? _scanned;
        private readonly Action? _stopped;
        private Timer? _timer;
        private int _scanning;
        private bool _disposed;

        // Scans run on a timer worker; the callback receives each scan after
        // the tracker has been brought up to date with it.
        public TetheringClientScanner(
            IHotspotAdapter adapter,
            HotspotClientTracker tracker,
            Action<IReadOnlyList<HotspotClient>>? scanned = null,
            Action? stopped = null)
        {
            _adapter = adapter;
            _tracker = tracker;
            _scanned = scanned;
            _stopped = stopped;
        }

        public void Start()
        {
            if (_timer == null)
            {
                // A zero due time makes the first scan run at once; calling Start again while
                // running does nothing.
                _timer = new Timer(Scan, null, TimeSpan.Zero, _interval);
            }
        }

        public void Stop()
        {
            // A scan already in flight is waited for, so it cannot update the tracker after the
            // Clear below.
            using (var scanDone = new ManualResetEvent(false))
            {
                if (_timer?.Dispose(scanDone) == true) scanDone.WaitOne();
            }
            _timer = null;
            _tracker.Clear();
            // A throwing stop callback must not prevent the shared caches below from being
            // cleared.
            try { _stopped?.Invoke(); } catch { }
            DeviceNameResolver.Clear();
            LatencyProbe.Clear();
            NeighborResolver.Clear();
            PresenceProbe.Clear();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        private void Scan(object? _)
        {
            if (_disposed)
                return;

            // Timer callbacks can overlap when a scan takes over a second; an overlapping tick is
            // skipped rather than queued.
            if (Interlocked.Exchange(ref _scanning, 1) == 1)
                return;

            try
            {
                _tracker.ReplaceClients(_adapter.GetClients());
                _scanned?.Invoke(_tracker.GetClients());
            }
            catch
            {
                // A failed scan is skipped; the next tick tries again.
            }
            finally
            {
                Interlocked.Exchange(ref _scanning, 0);
            }
        }
    }
}
