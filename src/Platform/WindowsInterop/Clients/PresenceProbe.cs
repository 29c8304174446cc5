using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;

namespace Platform.WindowsInterop.Clients;

/// <summary>
/// Tells whether a device Windows still lists on the hotspot has actually left, by asking for its
/// hardware address (ARP). Unlike a ping, an ARP request is answered by every device that is
/// there, firewall or not. Same shape as <see cref="LatencyProbe"/>: never blocks, answers from
/// the last reading and refreshes it in the background.
/// </summary>
internal static class PresenceProbe
{
    /// <summary>SendARP's answers for "no reply": the device is not on the link.</summary>
    private const int ErrorBadNetName = 67;
    private const int ErrorGenFailure = 31;

    private static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(10);

    private static readonly ConcurrentDictionary<string, Reading> readings = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, byte> inFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// True only when the last ARP request to <paramref name="address"/> went unanswered; an
    /// address not yet probed, or one the probe could not judge, counts as present.
    /// </summary>
    internal static bool IsGone(string address)
    {
        if (!IPAddress.TryParse(address, out var parsed))
        {
            return false;
        }

        readings.TryGetValue(address, out var reading);
        if (reading is null || DateTimeOffset.UtcNow - reading.At > MinimumInterval)
        {
            Probe(address, parsed);
        }

        return reading?.Gone == true;
    }

    internal static void Clear()
    {
        readings.Clear();
        inFlight.Clear();
    }

    private static void Probe(string address, IPAddress parsed)
    {
        if (!inFlight.TryAdd(address, 0))
        {
            return;
        }

        _ = Task.Run(() =>
        {
            var gone = false;
            try
            {
                var physical = new byte[8];
                var length = (uint)physical.Length;
                // The address goes in as it lies in memory, which is network byte order.
                var result = SendARP(BitConverter.ToUInt32(parsed.GetAddressBytes()), 0, physical, ref length);
                gone = result is ErrorBadNetName or ErrorGenFailure;
            }
            catch
            {
                // A probe that cannot run says nothing about the device.
            }
            finally
            {
                readings[address] = new Reading(gone, DateTimeOffset.UtcNow);
                inFlight.TryRemove(address, out _);
            }
        });
    }

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(uint destination, uint source, byte[] physicalAddress, ref uint physicalAddressLength);

    private sealed record Reading(bool Gone, DateTimeOffset At);
}
