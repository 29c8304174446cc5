namespace Platform.WindowsInterop.Clients;

/// <summary>
/// Remembers the address each device last held in the neighbour table, so a device that stays
/// quiet long enough for Windows to age its entry out still shows its address.
/// </summary>
internal static class NeighborResolver
{
    /// <summary>The table is read again only after this long, however often rows are built.</summary>
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(4);

    private static readonly object gate = new();
    private static readonly Dictionary<string, string> remembered = new(StringComparer.Ordinal);
    private static DateTimeOffset readAt = DateTimeOffset.MinValue;

    internal static string? Lookup(string mac)
    {
        lock (gate)
        {
            if (DateTimeOffset.UtcNow - readAt > MinimumInterval)
            {
                readAt = DateTimeOffset.UtcNow;
                Remember();
            }

            return remembered.GetValueOrDefault(ArpTable.NormaliseMac(mac));
        }
    }

    internal static void Clear()
    {
        lock (gate)
        {
            remembered.Clear();
            readAt = DateTimeOffset.MinValue;
        }
    }

    private static void Remember()
    {
        try
        {
            if (IpNeighborTable.TryRead() is not { } neighbours)
            {
                return;
            }

            foreach (var (mac, address) in ArpTable.FromNeighbours(neighbours))
            {
                // An address has one holder: a device that took it over replaces the one before.
                foreach (var previous in remembered.Where(entry => entry.Value == address && entry.Key != mac).ToArray())
                {
                    remembered.Remove(previous.Key);
                }

                remembered[mac] = address;
            }
        }
        catch
        {
            // An unreadable table leaves what was remembered.
        }
    }
}
