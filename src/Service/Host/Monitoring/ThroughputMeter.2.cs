using System;
using System.Collections.Generic;
using System.Linq;
namespace Service.Host.Monitoring;
/// <summary>
/// The Live throughput series. Each reading takes the tunnel's byte counters, subtracts what the
/// local clients moved over the same interval and keeps the result as per-direction bits/s for the
/// most recent <see cref="Capacity"/> samples, along with running session byte totals.
/// </summary>
public sealed class ThroughputMeter
{
    public const int Capacity = 60;
    private readonly Queue<ThroughputSample> _samples = new(Capacity);
    public ThroughputSample Current { get; private set; }
    public IReadOnlyCollection<ThroughputSample> Samples => _samples;
    public long SessionDownBytes { get; private set; }
    public long SessionUpBytes { get; private set; }
    private long? _lastTunDown, _lastTunUp, _lastClientsDown, _lastClientsUp;
    public void Reset()
    {
        _samples.Clear();
        _lastTunDown = _lastTunUp = _lastClientsDown = _lastClientsUp = null;
        Current = default;
        SessionDownBytes = SessionUpBytes = 0;
    }
    public void Record(long tunnelDown, long tunnelUp, long clientsDown, long clientsUp, TimeSpan elapsed)
    {
        // The first reading, a non-positive interval or a tunnel counter that went backwards only
        // re-baselines; no sample is taken, so a counter reset never shows up as a spike.
        if (_lastTunDown is not { } lastTunDown || _lastTunUp is not { } lastTunUp
            || elapsed <= TimeSpan.Zero || tunnelDown < lastTunDown || tunnelUp < lastTunUp)
        {
            Remember(tunnelDown, tunnelUp, clientsDown, clientsUp);
            return;
        }
        // A client reconnect resets their counters to near zero. Clamping the drop to zero keeps
        // the delta from going negative.
        var clientsDownDelta = Math.Max(0, clientsDown - (_lastClientsDown ?? clientsDown));
        var clientsUpDelta = Math.Max(0, clientsUp - (_lastClientsUp ?? clientsUp));
        // Client traffic is removed from the tunnel delta so it is not counted twice, and clamped
        // in case clients moved more than the tunnel did.
        var downDelta = Math.Max(0, tunnelDown - lastTunDown - clientsDownDelta);
        var upDelta = Math.Max(0, tunnelUp - lastTunUp - clientsUpDelta);
        SessionDownBytes += downDelta;
        SessionUpBytes += upDelta;
        var seconds = elapsed.TotalSeconds;
        // Bytes become bits per second: 1,250,000 bytes over 2 s gives 5,000,000 b/s.
        Current = new ThroughputSample(downDelta * 8 / seconds, upDelta * 8 / seconds);
        _samples.Enqueue(Current);
        // Keeps only the most recent Capacity samples, oldest dropped first.
        while (_samples.Count > Capacity)
        {
            _samples.Dequeue();
        }
        Remember(tunnelDown, tunnelUp, clientsDown, clientsUp);
    }
    /// <summary>The chart ceiling: the largest recent sample rounded up to a readable figure.</summary>
    public double ScaleBitsPerSecond => NiceCeiling(Math.Max(
        _samples.Count == 0 ? 0 : _samples.Max(s => Math.Max(s.DownBitsPerSecond, s.UpBitsPerSecond)), 1_000_000));
    /// <summary>
    /// Rounds up to 1, 2, 5 or 10 times a power of ten: 3,400,000 becomes 5,000,000. Value must be
    /// positive, which the 1,000,000 floor in ScaleBitsPerSecond guarantees.
    /// </summary>
    public static double NiceCeiling(double value)
    {
        var exponent = Math.Pow(10, Math.Floor(Math.Log10(value)));
        foreach (var step in new[] { 1.0, 2, 5, 10 })
        {
            if (value <= step * exponent)
            {
                return step * exponent;
            }
        }
        return 10 * exponent;
    }
    /// <summary>
    /// Anything under 1,000 b/s shows as zero.
    /// </summary>
    public static string Format(double bitsPerSecond) => bitsPerSecond switch
    {
        >= 1_000_000_000 => $"{bitsPerSecond / 1_000_000_000:0.#} Gb/s",
        >= 10_000_000 => $"{bitsPerSecond / 1_000_000:0} Mb/s",
        >= 1_000_000 => $"{bitsPerSecond / 1_000_000:0.#} Mb/s",
        >= 1_000 => $"{bitsPerSecond / 1_000:0} kb/s",
        _ => "0 b/s",
    };
    /// <summary>
    /// Units are powers of 1,024: 1,572,864 bytes shows as "1.5 MB".
    /// </summary>
    public static string FormatBytes(long bytes) => bytes switch
    {
        >= 1L << 40 => $"{bytes / (double)(1L << 40):0.##} TB",
        >= 1 << 30 => $"{bytes / (double)(1 << 30):0.##} GB",
        >= 1 << 20 => $"{bytes / (double)(1 << 20):0.#} MB",
        >= 1 << 10 => $"{bytes / (double)(1 << 10):0} kB",
        _ => $"{bytes} B",
    };
    private void Remember(long tunnelDown, long tunnelUp, long clientsDown, long clientsUp)
    {
        _lastTunDown = tunnelDown;
        _lastTunUp = tunnelUp;
        _lastClientsDown = clientsDown;
        _lastClientsUp = clientsUp;
    }
}
