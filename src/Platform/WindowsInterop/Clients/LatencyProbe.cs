using System.Collections.Concurrent;
using System.Net.NetworkInformation;

namespace Platform.WindowsInterop.Clients;

/// <summary>
/// Measures how long a round trip takes, for the one figure the signal bars cannot provide: whether a
/// device's CONNECTION is any good, as distinct from whether the device is nearby.
/// </summary>
internal static class LatencyProbe
{
    /// <summary>A well-known internet address to measure against; tests point it at this machine.</summary>
    internal static string InternetTarget = "1.1.1.1";

    /// <summary>
    /// Also the ping timeout; a reply slower than 1.5 seconds counts as unmeasured.
    /// </summary>
    private const int TimeoutMs = 1500;

    /// <summary>
    /// Re-measure only after this long, so repeated refreshes do not ping needlessly.
    /// </summary>
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(4);

    private static readonly ConcurrentDictionary<string, Reading> readings = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, byte> inFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// The last round-trip time to <paramref name="address"/>, returned immediately, with a fresh
    /// measurement started in the background when the old one has gone stale.
    /// </summary>
    /// <remarks>
    /// This never blocks. Null means "not measured yet" or "could not be measured".
    /// </remarks>
    internal static int? Lookup(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        readings.TryGetValue(address, out var reading);

        // A stale reading is still returned now; the fresh value appears on a later call.
        if (reading is null || DateTimeOffset.UtcNow - reading.At > MinimumInterval)
        {
            Probe(address);
        }

        return reading?.RoundTripMs;
    }

    internal static void Clear()
    {
        readings.Clear();
        inFlight.Clear();
    }

    private static void Probe(string address)
    {
        if (!inFlight.TryAdd(address, 0))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            int? result = null;
            try
            {
                using var ping = new Ping();
                // An unsuccessful status leaves the result null, stored as "could not be
                // measured".
                var reply = await ping.SendPingAsync(address, TimeoutMs);
                if (reply.Status == IPStatus.Success)
                {
                    result = (int)reply.RoundtripTime;
                }
            }
            catch
            {
                // Unreachable and unmeasurable are the same answer here.
            }
            finally
            {
                // Stored either way, so a device that cannot be pinged does not get re-probed every refresh.
                readings[address] = new Reading(result, DateTimeOffset.UtcNow);
                // Freed after the reading is stored, so the next caller sees the new timestamp.
                inFlight.TryRemove(address, out _);
            }
        });
    }

    private sealed record Reading(int? RoundTripMs, DateTimeOffset At);
}
