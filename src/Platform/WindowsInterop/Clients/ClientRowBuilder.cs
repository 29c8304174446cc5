using Shared.Contracts.Interop;

namespace Platform.WindowsInterop.Clients;

/// <summary>
/// Turns the devices Windows reports on the hotspot into dashboard rows: each gets its address,
/// name, traffic, latency and whether it is still there, from the sources passed in.
/// </summary>
internal static class ClientRowBuilder
{
    /// <summary>One device as the tethering API reports it: a MAC and, perhaps, a host name.</summary>
    internal sealed record ReportedClient(string? HostName, string MacAddress);

    /// <param name="arp">Hotspot addresses by MAC, as <see cref="ArpTable.NormaliseMac"/> writes it.</param>
    /// <param name="traffic">The NAT's byte counts, by client address.</param>
    internal static IReadOnlyList<HotspotClient> Build(
        IReadOnlyList<ReportedClient> reported,
        IReadOnlyDictionary<string, string> arp,
        Func<string, string?> leaseAddressForMac,
        IReadOnlyList<ClientTrafficSample> traffic,
        DateTimeOffset now,
        Func<string, string?, string?> nameLookup,
        Func<string, int?> latencyLookup,
        Func<string, string?> neighborLookup,
        Func<string, bool> isGone)
    {
        var trafficByAddress = new Dictionary<string, ClientTrafficSample>(StringComparer.Ordinal);
        foreach (var sample in traffic)
        {
            trafficByAddress[sample.IpAddress] = sample;
        }

        var rows = new List<HotspotClient>(reported.Count);
        foreach (var client in reported)
        {
            // The live neighbour table first, then the lease our own DHCP server gave, then the
            // address the device held before its table entry aged out.
            var address = arp.GetValueOrDefault(ArpTable.NormaliseMac(client.MacAddress))
                          ?? leaseAddressForMac(client.MacAddress)
                          ?? neighborLookup(client.MacAddress)
                          ?? string.Empty;
            var hasAddress = address.Length > 0;
            trafficByAddress.TryGetValue(address, out var counted);

            var name = nameLookup(address, client.MacAddress)
                       ?? DeviceNameResolver.Shorten(client.HostName)
                       ?? (hasAddress ? address : client.MacAddress);

            rows.Add(new HotspotClient(name, address, client.MacAddress, now, !hasAddress || !isGone(address))
            {
                BytesDown = counted?.BytesDown ?? 0,
                BytesUp = counted?.BytesUp ?? 0,
                LastSeenAt = now,
                // A ping is the direct reading; the NAT's handshake timing stands in without one.
                RoundTripMs = hasAddress ? latencyLookup(address) ?? counted?.RoundTripMs : null,
            });
        }

        return rows;
    }
}
