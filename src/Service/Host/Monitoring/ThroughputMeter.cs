using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Contracts.Runtime;

namespace Service.Host.Monitoring;

/// <summary>
/// Turns the cumulative byte counters into speeds for the connection window's
/// bandwidth chart.
///
/// <para><b>Which counter.</b> Each sample takes what the tunnel carried since
/// the previous one and subtracts what the forwarder relayed for the host over
/// the same interval. What is left is counted, per direction.</para>
///
/// <para><b>Current rate.</b> Each sample contributes
/// <c>(delta bytes × 8) ÷ (elapsed seconds)</c>. The elapsed time is the
/// measured gap between samples rather than an assumed poll interval, which
/// keeps the line honest whether the chart polls faster or slower.</para>
///
/// <para><b>All-time.</b> Accumulated byte counts in the current session,
/// cleared by <see cref="Reset"/>. A counter that goes backwards starts a new
/// baseline instead of resetting the totals.</para>
///
/// <para><b>History.</b> The last <see cref="Capacity"/> rate samples (60),
/// which at a one-second poll is a minute of history.</para>
/// </summary>
public sealed class ThroughputMeter
{
    /// <summary>
    /// At a one-second poll this is a minute of history. It also bounds the work of the Max scan in
    /// ScaleBitsPerSecond.
    /// </summary>
    public const int Capacity = 60;

    private readonly Queue<ThroughputSample> _samples = new(Capacity);
    private long? _lastTunnelDown;
    private long? _lastTunnelUp;
    private long? _lastClientsDown;
    private long? _lastClientsUp;

    public ThroughputSample Current { get; private set; }

    public long SessionDownBytes { get; private set; }
    public long SessionUpBytes { get; private set; }

    public IReadOnlyCollection<ThroughputSample> Samples => _samples;

    /// <summary>Connection ended (or the meter is otherwise reused).</summary>
    public void Reset()
    {
        _samples.Clear();
        // With the baselines cleared, the next Record only re-establishes them and reports no
        // rate.
        _lastTunnelDown = _lastTunnelUp = _lastClientsDown = _lastClientsUp = null;
        Current = default;
        SessionDownBytes = SessionUpBytes = 0;
    }

    /// <param name="tunnelDown">Cumulative bytes the tunnel carried downstream.</param>
    /// <param name="tunnelUp">Cumulative bytes the tunnel carried upstream.</param>
    /// <param name="clientsDown">Cumulative bytes the forwarder relayed
    /// downstream for the host itself.</param>
    /// <param name="clientsUp">Cumulative bytes the forwarder relayed upstream
    /// for the host itself.</param>
    /// <param name="elapsed">Time since the previous sample.</param>
    public void Record(long tunnelDown, long tunnelUp,
                       long clientsDown, long clientsUp, TimeSpan elapsed)
    {
        // The elapsed check also keeps the division below from dividing by zero. Only the tunnel
        // counters are tested for going backwards here; a relay counter that does so is absorbed
        // by the Math.Max clamps below.
        if (_lastTunnelDown is not { } prevDown || _lastTunnelUp is not { } prevUp || elapsed <= TimeSpan.Zero
            || tunnelDown < prevDown || tunnelUp < prevUp)
        {
            // First sample, no elapsed time, or a counter reset behind our back
            // (engine restarted and a broker respawned). Establish a new
            // baseline silently rather than reporting a bogus burst.
            Capture(tunnelDown, tunnelUp, clientsDown, clientsUp);
            return;
        }

        // What the forwarder relayed since the last sample; a relay counter
        // that went backwards counts as nothing relayed.
        long relayDown = Math.Max(0, clientsDown - (_lastClientsDown ?? clientsDown));
        long relayUp = Math.Max(0, clientsUp - (_lastClientsUp ?? clientsUp));
        // Example: the tunnel went from 10,000 to 15,000 and the forwarder relayed 2,000 of that,
        // so 3,000 bytes count. If more was relayed than the tunnel moved, the result clamps to 0.
        long deltaDown = Math.Max(0, tunnelDown - prevDown - relayDown);
        long deltaUp = Math.Max(0, tunnelUp - prevUp - relayUp);
        SessionDownBytes += deltaDown;
        SessionUpBytes += deltaUp;

        double seconds = elapsed.TotalSeconds;
        // Example: 3,000 bytes over a measured 0.5 s gives 3,000 × 8 ÷ 0.5 = 48,000 b/s.
        Current = new ThroughputSample(deltaDown * 8.0 / seconds, deltaUp * 8.0 / seconds);
        // The queue holds at most Capacity samples; the 61st enqueue drops the oldest.
        _samples.Enqueue(Current);
        while (_samples.Count > Capacity) _samples.Dequeue();

        // Re-capturing after every counted sample makes the next delta start here, so no bytes are
        // counted twice.
        Capture(tunnelDown, tunnelUp, clientsDown, clientsUp);
    }

    /// <summary>
    /// The ceiling the chart from here on scales to, in bits per second:
    /// whatever the busier direction has reached lately.
    /// </summary>
    /// <remarks>
    /// Only the retained samples count, so a brief peak scrolls off after
    /// <see cref="Capacity"/> samples and the scale falls back to suit what
    /// remains. The scale never drops below 1 Mb/s.
    /// </remarks>
    public double ScaleBitsPerSecond
        => NiceCeiling(Math.Max(
            _samples.Count == 0 ? 0 : _samples.Max(s => Math.Max(s.DownBitsPerSecond, s.UpBitsPerSecond)),
            1_000_000));

    /// <summary>
    /// Rounds up to 1 / 2 / 5 × 10^n.
    /// </summary>
    public static double NiceCeiling(double value)
    {
        // Decade from the exponent, not by multiplying upward: one pass that
        // walks a counter up to any decade in the millions needs millions of
        // iterations, and on the thread that paints it.
        double decade = Math.Pow(10, Math.Floor(Math.Log10(value)));
        // Example: 3,400,000 has a decade of 1,000,000 and rounds up to 5,000,000. An exact
        // 1,000,000 returns itself. ScaleBitsPerSecond never passes less than 1,000,000, because
        // Log10 of zero or a negative gives no usable decade.
        foreach (double f in new[] { 1d, 2d, 5d, 10d })
            if (value <= f * decade) return f * decade;
        return 10 * decade;
    }

    /// <summary>Formats a bits-per-second figure for display.</summary>
    public static string Format(double bitsPerSecond) => bitsPerSecond switch
    {
        >= 1_000_000_000 => $"{bitsPerSecond / 1_000_000_000:F1} Gb/s",
        >= 10_000_000 => $"{bitsPerSecond / 1_000_000:F0} Mb/s",
        >= 1_000_000 => $"{bitsPerSecond / 1_000_000:F1} Mb/s",
        >= 1_000 => $"{bitsPerSecond / 1_000:F0} kb/s",
        _ => "0 b/s"
    };

    /// <summary>Formats an accumulated byte count for display.</summary>
    public static string FormatBytes(long bytes) => bytes switch
    {
        >= 1_099_511_627_776L => $"{bytes / 1_099_511_627_776.0:F2} TiB",
        >= 1_073_741_824L => $"{bytes / 1_073_741_824.0:F2} GiB",
        >= 1_048_576L => $"{bytes / 1_048_576.0:F1} MiB",
        >= 1024 => $"{bytes / 1024.0:F0} KiB",
        _ => $"{bytes} B"
    };

    /// <summary>
    /// All four counters move together, so the relay baseline always matches the tunnel baseline it
    /// is subtracted from.
    /// </summary>
    private void Capture(long tunnelDown, long tunnelUp, long clientsDown, long clientsUp)
    {
        _lastTunnelDown = tunnelDown;
        _lastTunnelUp = tunnelUp;
        _lastClientsDown = clientsDown;
        _lastClientsUp = clientsUp;
    }
}
