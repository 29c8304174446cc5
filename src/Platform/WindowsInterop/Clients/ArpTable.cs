/*
 * Builds a map from hotspot client MAC to IPv4 address for addresses in the 192.168.137.x range.
 * GetHotspotLeases asks IpNeighborTable first, and a null result, meaning the table could not be
 * read, sends it to Parse over the arp -a output instead. Both paths filter with
 * IsHotspotClientAddress, drop broadcast and malformed MACs, and key the result by a 12-character
 * upper-case hex MAC. A later entry for the same MAC therefore overwrites an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Platform.WindowsInterop.Clients
{
    public static class ArpTable
    {
        private const string HotspotPrefix = "192.168.137.";

        // The adapter exposes a client's MAC but not its address, so this
        // is how an address gets put to it. The IP Helper table is read
        // from the process itself; the arp tool is only the fallback for
        // when the table cannot be read. The hotspot gateway's own address
        // is not a client and is not returned.
        public static IReadOnlyDictionary<string, string> GetHotspotLeases()
        {
            try
            {
                var neighbours = IpNeighborTable.TryRead();
                return neighbours != null ? FromNeighbours(neighbours) : Parse(RunArp());
            }
            catch
            {
                // An exception from either path yields an empty map rather than reaching the
                // caller.
                return new Dictionary<string, string>();
            }
        }

        internal static IReadOnlyDictionary<string, string> FromNeighbours(
            IReadOnlyList<(string Address, byte[] Physical)> neighbours)
        {
            var leases = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (address, physical) in neighbours)
            {
                if (!IsHotspotClientAddress(address))
                    continue;

                // Convert.ToHexString gives upper-case hex with no separators, the same form
                // NormaliseMac produces. A 6-byte address gives 12 characters; an 8-byte one gives
                // 16 and is skipped.
                var mac = Convert.ToHexString(physical);
                if (mac.Length == 12 && mac != "FFFFFFFFFFFF")
                    leases[mac] = address;
            }
            return leases;
        }

        private static bool IsHotspotClientAddress(string ip)
            => ip.StartsWith(HotspotPrefix, StringComparison.Ordinal) &&
               !ip.EndsWith(".1", StringComparison.Ordinal) &&
               IPAddress.TryParse(ip, out _);

        /// <summary>
        /// Keeps only hex digits and upper-cases them, so aa-bb-cc-dd-ee-ff and AA:BB:CC:DD:EE:FF
        /// both become AABBCCDDEEFF; null or blank input gives an empty string, which then fails
        /// the 12-character check.
        /// </summary>
        public static string NormaliseMac(string? mac)
            => string.IsNullOrWhiteSpace(mac)
                ? string.Empty
                : new string(mac.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

        internal static IReadOnlyDictionary<string, string> Parse(string output)
        {
            var leases = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Match match in EntryPattern.Matches(output))
            {
                var ip = match.Groups["ip"].Value;
                if (!IsHotspotClientAddress(ip))
                    continue;

                var mac = NormaliseMac(match.Groups["mac"].Value);
                // Static entries are dropped here; on the native path, TryRead gets the same
                // effect by keeping only dynamic rows.
                if (mac.Length == 12 && mac != "FFFFFFFFFFFF" &&
                    !match.Groups["type"].Value.Equals("static", StringComparison.OrdinalIgnoreCase))
                    leases[mac] = ip;
            }
            return leases;
        }

        private static readonly Regex EntryPattern = new(
            @"^\s*(?<ip>\d{1,3}(?:\.\d{1,3}){3})\s+(?<mac>[0-9a-fA-F]{2}(?:[-:][0-9a-fA-F]{2}){5})\s+(?<type>\w+)",
            RegexOptions.Multiline | RegexOptions.Compiled);

        private static string RunArp()
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo("arp", "-a")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };

            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process == null)
                return string.Empty;
            // Reading the whole output before waiting lets the tool finish even when its output
            // exceeds the pipe buffer; ReadToEnd returns only once the tool closes its output.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            return output;
        }

    }

    // The same table, read through the Win32 call rather than the arp tool.
    internal static class IpNeighborTable
    {
        private const int ErrorInsufficientBuffer = 122;
        private const int MaxAdapterAddressLength = 8;
        private const uint TypeDynamic = 3;

        /// <summary>
        /// Returns null when the table cannot be read, which triggers the arp fallback, and an
        /// empty list when it was read but holds no rows.
        /// </summary>
        internal static IReadOnlyList<(string Address, byte[] Physical)>? TryRead()
        {
            var size = 0;
            // A call with no buffer reports the needed size through size, and any other result
            // counts as unreadable. If the table grows before the second call, that call fails and
            // null is returned as well.
            if (GetIpNetTable(IntPtr.Zero, ref size, false) != ErrorInsufficientBuffer || size <= 0)
                return null;

            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (GetIpNetTable(buffer, ref size, false) != 0)
                    return null;

                // The buffer starts with a 4-byte row count followed by fixed-size rows, hence the
                // offset of 4 plus i row sizes below.
                var count = Marshal.ReadInt32(buffer);
                if (count <= 0)
                    return Array.Empty<(string, byte[])>();

                var rowSize = Marshal.SizeOf<MibIpNetRow>();
                var rows = new List<(string, byte[])>(count);
                for (var i = 0; i < count; i++)
                {
                    var row = Marshal.PtrToStructure<MibIpNetRow>(buffer + 4 + (i * rowSize));
                    if (row.Type != TypeDynamic)
                        continue;
                    // The reported length is capped at the 8 bytes the row holds inline.
                    var length = (int)Math.Min(row.PhysicalAddressLength, MaxAdapterAddressLength);
                    if (length <= 0)
                        continue;
                    rows.Add((new IPAddress(BitConverter.GetBytes(row.Address)).ToString(),
                        row.PhysicalAddress.Take(length).ToArray()));
                }
                return rows;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Frees the unmanaged buffer on every return path after allocation, including the
                // early null returns and caught exceptions.
                Marshal.FreeHGlobal(buffer);
            }
        }

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int GetIpNetTable(IntPtr table, ref int size, bool order);

        [StructLayout(LayoutKind.Sequential)]
        private struct MibIpNetRow
        {
            public uint Index;
            public uint PhysicalAddressLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxAdapterAddressLength)]
            public byte[] PhysicalAddress;
            public uint Address;
            public uint Type;
        }
    }
}
