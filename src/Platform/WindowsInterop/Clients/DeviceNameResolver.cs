using System.Collections.Concurrent;
using System.Net;

namespace Platform.WindowsInterop.Clients;

/// <summary>Turns a connected device's LOCAL ADDRESS into a friendly name, and keeps the answer.</summary>
/// <remarks>
/// We only ever get the bare IP from a netsh lease, so a device shows as "192.168.137.132" rather than
/// its own name. A name the device announces itself, passed in through <see cref="Remember"/>, outranks
/// every query. Otherwise the lookup runs in the background and its answer is cached.
/// </remarks>
internal static class DeviceNameResolver
{
    /// <summary>How long a name that could not be resolved is left alone, so a busy list does not hammer the network.</summary>
    /// <remarks>Short while the list is young — a device that simply answers late must not be left nameless for minutes — then far less often once it is clear nothing is coming back.</remarks>
    private static readonly TimeSpan EarlyRetry = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Used once a failed address has been tried EarlyAttempts times; a cached name never expires,
    /// only a missing one is retried.
    /// </summary>
    private static readonly TimeSpan SettledRetry = TimeSpan.FromMinutes(5);

    /// <summary>
    /// With a 10 second early retry this gives roughly the first minute of quick retries before
    /// falling back to every five minutes.
    /// </summary>
    private const int EarlyAttempts = 6;

    /// <summary>How long each query waits for an answer.</summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromMilliseconds(1200);

    private static readonly ConcurrentDictionary<string, Entry> cache = new(StringComparer.Ordinal);

    /// <summary>Addresses with a lookup already running, so repeated calls from the list do not stack queries.</summary>
    private static readonly ConcurrentDictionary<string, byte> inFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// Names supplied by devices themselves, keyed by MAC.
    /// </summary>
    /// <remarks>
    /// Outranks every query, and is consulted before the cache, so the order in which a device's row and
    /// its announcement arrive does not matter.
    /// </remarks>
    private static readonly ConcurrentDictionary<string, string> announced = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Records a name the device announced about itself.
    /// </summary>
    /// <remarks>
    /// Ignored unless the MAC is a full 12 hex digits and the name survives <see cref="Shorten"/>.
    /// </remarks>
    internal static void Remember(string mac, string name)
    {
        // A null or malformed MAC normalises to something other than 12 digits and is dropped by
        // the length check below.
        var key = ArpTable.NormaliseMac(mac);
        var label = Shorten(name);
        if (key.Length != 12 || label is null)
        {
            return;
        }

        // A later announcement for the same MAC replaces the earlier one.
        announced[key] = label;
    }

    /// <summary>
    /// Returns a friendly name for a device's local address, or null if it could not be resolved.
    /// </summary>
    /// <param name="address">The device's address on the Windows PC's client subnet.</param>
    /// <remarks>The resolver asks the device's own multicast resolver, then NetBIOS, then falls back to ordinary reverse DNS.</remarks>
    internal static string? Lookup(string address, string? mac = null)
    {
        // The announced name is checked before the address is validated, so a known MAC names the
        // device even with a blank address.
        var key = ArpTable.NormaliseMac(mac);
        if (key.Length == 12 && announced.TryGetValue(key, out var declared))
        {
            return declared;
        }

        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        var attempts = 0;
        if (cache.TryGetValue(address, out var entry))
        {
            if (entry.Name is not null)
            {
                return entry.Name;
            }

            // Example: after the third failure the next try waits 10 seconds; after the sixth it
            // waits 5 minutes.
            var retryAfter = entry.Attempts < EarlyAttempts ? EarlyRetry : SettledRetry;
            if (DateTimeOffset.UtcNow - entry.At < retryAfter)
            {
                return null;
            }

            // Carried forward so the attempt count keeps climbing across retries instead of
            // restarting at zero.
            attempts = entry.Attempts;
        }

        // The answer lands in the cache later; this call always returns null and a later refresh
        // picks the name up.
        Resolve(address, attempts);
        return null;
    }

    internal static void Clear()
    {
        // Announced names survive Clear, since they are keyed by MAC rather than by address.
        cache.Clear();
        inFlight.Clear();
    }

    private static void Resolve(string address, int attempts)
    {
        // TryAdd is the gate: only the caller that inserts the address starts a lookup, the rest
        // return at once.
        if (!inFlight.TryAdd(address, 0))
        {
            return;
        }

        _ = Task.Run(() =>
        {
            string? name = null;
            try
            {
                name = Ask(address);
            }
            catch
            {
                // Resolution is a nicety; a failed lookup just leaves the bare address in place.
            }
            finally
            {
                // Written even when the name is null, so a failure records its time and count and
                // the retry back-off applies.
                cache[address] = new Entry(name, DateTimeOffset.UtcNow, attempts + 1);
                // Removed after the cache write, so a caller let through here already sees the new
                // entry.
                inFlight.TryRemove(address, out _);
            }
        });
    }

    /// <summary>Three sources, tried in turn: the device's multicast resolver, NetBIOS, then ordinary reverse DNS.</summary>
    private static string? Ask(string address)
    {
        if (!IPAddress.TryParse(address, out var ip))
        {
            return null;
        }

        // Each source is passed through Shorten, so an echoed address or empty answer falls
        // through to the next source.
        return Shorten(MdnsNameQuery.Query(ip, QueryTimeout))
            ?? Shorten(NetBiosNameQuery.Query(ip, QueryTimeout))
            ?? Shorten(SystemDns(address));
    }

    private static string? SystemDns(string address)
    {
        try
        {
            // An unknown host can come back as the address itself; Shorten turns that into null.
            return Dns.GetHostEntry(address).HostName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A single label: "xps15.home" becomes "xps15", because the drag handle has no room for a fully
    /// qualified name and the rest of it is noise. Null when nothing usable came back — including when the
    /// resolver simply echoed the address, which is its answer for an unknown host.
    /// </summary>
    internal static string? Shorten(string? hostName)
    {
        if (string.IsNullOrWhiteSpace(hostName))
        {
            return null;
        }

        // Rejects a resolver that echoed the address back as its answer.
        if (IPAddress.TryParse(hostName, out _))
        {
            return null;
        }

        if (hostName.EndsWith(".in-addr.arpa", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A leading dot gives dot == 0, so the whole string is kept rather than an empty label.
        var dot = hostName.IndexOf('.');
        var label = dot > 0 ? hostName[..dot] : hostName;
        return string.IsNullOrWhiteSpace(label) ? null : label;
    }

    private sealed record Entry(string? Name, DateTimeOffset At, int Attempts);
}
