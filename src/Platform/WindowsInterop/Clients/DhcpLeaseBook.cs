using System.Collections.Concurrent;
using System.Net;

namespace Platform.WindowsInterop.Clients;

/// <summary>
/// Remembers which address each device holds, by MAC, and which addresses have been refused — so the next
/// lease can be steered to an address that is free.
/// </summary>
internal sealed class DhcpLeaseBook
{
    /// <summary>
    /// The same address may appear under only one MAC; Record and MarkUnusable keep it so.
    /// </summary>
    private readonly ConcurrentDictionary<string, IPAddress> byMac = new(StringComparer.Ordinal);

    /// <summary>Addresses that have been refused, remembered by address alone regardless of whose MAC is asking.</summary>
    private readonly ConcurrentDictionary<IPAddress, byte> unusable = new();

    internal void Record(string mac, IPAddress address)
    {
        var key = ArpTable.NormaliseMac(mac);
        if (key.Length != 12)
        {
            return;
        }

        // A new holder for an address moves it: the address is handed out by us, so only one record may name it.
        foreach (var (other, existing) in byMac)
        {
            // Normalised keys compare exactly, so the device recording its own address keeps its
            // record.
            if (other != key && existing.Equals(address))
            {
                byMac.TryRemove(other, out _);
            }
        }

        // A MAC holding a different address is simply moved to the new one.
        byMac[key] = address;
    }

    internal string? AddressFor(string mac)
    {
        var key = ArpTable.NormaliseMac(mac);
        return key.Length == 12 && byMac.TryGetValue(key, out var address) ? address.ToString() : null;
    }

    /// <summary>True when another device has already been recorded with <paramref name="address"/>.</summary>
    internal bool IsHeldByAnother(IPAddress address, string mac)
    {
        var key = ArpTable.NormaliseMac(mac);
        // A malformed MAC still compares, so any recorded holder of the address counts as another.
        return byMac.Any(entry => entry.Key != key && entry.Value.Equals(address));
    }

    internal void Release(string mac)
    {
        var key = ArpTable.NormaliseMac(mac);
        if (key.Length == 12)
        {
            byMac.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Remembers that <paramref name="address"/> has been refused, and drops every record that names it.
    /// </summary>
    internal void MarkUnusable(IPAddress address)
    {
        // Nothing here ever removes an address from this set except Clear.
        unusable[address] = 0;
        // Removing entries while enumerating a ConcurrentDictionary is allowed and does not throw.
        foreach (var (holder, existing) in byMac)
        {
            if (existing.Equals(address))
            {
                byMac.TryRemove(holder, out _);
            }
        }
    }

    internal bool IsUnusable(IPAddress address) => unusable.ContainsKey(address);

    internal void Clear()
    {
        byMac.Clear();
        unusable.Clear();
    }

    /// <summary>The shared book.</summary>
    internal static DhcpLeaseBook Shared { get; } = new();
}
