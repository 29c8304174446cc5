using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Shared.Contracts;
using Service.WireGuard.Profiles;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace Platform.WindowsInterop.WireGuard;

/// <summary>
/// IWireGuardTunnelAdapter backed by the wireguard-nt kernel driver (wireguard.dll must be
/// in the application directory before calling any method).
/// </summary>
public sealed class WireGuardNtAdapter : IWireGuardTunnelAdapter, IDisposable
{
    /// <summary>
    /// This name must match between CreateAdapter and every netsh command and interface lookup.
    /// </summary>
    private const string AdapterName = "WireShare-VPN";

    private static readonly TimeSpan FirstHandshakeTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan NudgeEvery = TimeSpan.FromSeconds(5);

    // Adapter handle opened by CreateAdapter; IntPtr.Zero when not open.
    private nint _adapter = nint.Zero;
    private WireGuardProfile? _activeProfile;
    private List<string> _allowedIpRoutes = [];
    private string? _splitRouteHost;
    // The read-back buffer's capacity: at least 8 peers of 10 allowed IPs, more when the profile has them.
    private (int Peers, int AllowedIps) _readBackCapacity = (8, 10);
    private DateTimeOffset? _connectedAt;
    private bool _disposed;

    internal const string NoAnswerReason = "The VPN server didn't answer, so the VPN was not turned on and your normal internet is unchanged. This file may be out of date, or its server may be down. Download a fresh file from your VPN provider, or try another server.";

    // Fails fast when wireguard.dll is missing from the application directory.
    public static void VerifyDllPresent()
    {
        var dllPath = Path.Combine(AppContext.BaseDirectory, "wireguard.dll");
        if (!File.Exists(dllPath))
        {
            throw new FileNotFoundException(
                $"wireguard.dll not found at '{dllPath}'. " +
                "Place wireguard.dll from the wireguard-nt release next to the executable.",
                dllPath);
        }
    }

    // Connects to the wireguard-nt kernel driver.
    public WireGuardStatus Connect(WireGuardProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // The debug log traces every step, successes included.
        RecordFailure($"connect: begin profile='{profile.Name}'");

        // Tears down any tunnel left from an earlier Connect, so its routes and adapter don't
        // outlive it. With nothing open, it only resets fields.
        Disconnect();

        WireGuardParsedConfig config;
        try
        {
            config = WireGuardConfigParser.Parse(profile.ConfigText);
        }
        catch (Exception ex)
        {
            // Record the exception's type and message, not just its type name.
            RecordFailure($"connect: config parse threw {ex.GetType().Name}: {ex.Message}");
            throw;
        }

        RecordFailure($"connect: parsed addresses=[{string.Join(", ", config.Addresses)}] peers={config.Peers.Length}");
        // The read-back buffer grows with the profile: 12 peers with at most 3 AllowedIPs each
        // gives (12, 10). DefaultIfEmpty makes Max return 0 for no peers instead of throwing.
        _readBackCapacity = (Math.Max(8, config.Peers.Length),
            Math.Max(10, config.Peers.Select(peer => peer.AllowedIPs.Length).DefaultIfEmpty().Max()));

        _adapter = WireGuardNtBindings.CreateAdapter(AdapterName, "WireGuard", IntPtr.Zero);
        if (_adapter == IntPtr.Zero)
        {
            var err = Marshal.GetLastWin32Error();
            return Failed(profile, $"WireGuardCreateAdapter failed (Win32 error {err}). Ensure the process is elevated.");
        }

        (nint configPtr, uint configSize) = WireGuardConfigBuffer.Build(config);
        try
        {
            if (!WireGuardNtBindings.SetConfiguration(_adapter, configPtr, configSize))
            {
                var err = Marshal.GetLastWin32Error();
                CloseAndClearAdapter();
                return Failed(profile, $"WireGuardSetConfiguration failed (Win32 error {err}).");
            }
        }
        finally
        {
            // The config buffer is freed whether SetConfiguration succeeds or fails.
            Marshal.FreeHGlobal(configPtr);
        }

        if (!WireGuardNtBindings.SetAdapterState(_adapter, WireGuardAdapterState.Up))
        {
            var err = Marshal.GetLastWin32Error();
            CloseAndClearAdapter();
            return Failed(profile, $"WireGuardSetAdapterState(Up) failed (Win32 error {err}).");
        }

        // A split route pins the VPN endpoint to the physical gateway before the default route redirects traffic through the tunnel.
        // The address it was added for is kept, so Disconnect deletes that route even if DNS answers differently then.
        if (config.Peers.Length > 0 && config.Peers[0].EndpointHost is { } endpointHost)
        {
            string? gateway = GetDefaultGateway();
            if (gateway is not null)
            {
                _splitRouteHost = ResolveHost(endpointHost);
                AddSplitRoute(_splitRouteHost, gateway);
            }
        }

        // Wait for Windows to report the adapter as Up before assigning addresses.
        WaitForAdapterReady(AdapterName);

        // Assign the tunnel's interface addresses.
        foreach (string cidr in config.Addresses)
        {
            AssignInterfaceAddress(cidr);
        }

        // Assigning the profile's DNS servers makes the tunnel lookups resolve
        // through the VPN resolver.
        AssignInterfaceDnsServers(config.DnsServers);

        // Give the tunnel interface the lowest metric.
        RunNetsh($"interface ipv4 set interface \"{AdapterName}\" metric=1");

        _allowedIpRoutes.Clear();
        // Subnet routes direct endpoint traffic through the tunnel.
        // IPv4 routes are explicit netsh routes; IPv6 entries are skipped.
        foreach (WireGuardParsedPeer peer in config.Peers)
        {
            foreach (string cidr in peer.AllowedIPs)
            {
                // The ':' check drops IPv6 entries before they are parsed.
                if (!cidr.Contains(':') && IsIPv4Cidr(cidr))
                {
                    AddAllowedIpRoute(cidr);
                    _allowedIpRoutes.Add(cidr);
                }
            }
        }

        // The first handshake is the only proof that a downloaded file reached a live WireGuard endpoint.
        // On timeout, Disconnect() removes the split route and brings wireguard-nt Down so Windows reverts to the normal adapter priority order.
        long handshakeStart = Stopwatch.GetTimestamp();
        // Only the first interface address is used as the probe source.
        string? tunnelAddress = config.Addresses.FirstOrDefault();
        string? probeTarget = HandshakeProbeTarget(_allowedIpRoutes);
        DateTimeOffset? firstHandshake = WaitForFirstHandshake(
            ReadFirstHandshake,
            () => NudgeHandshake(tunnelAddress, probeTarget),
            FirstHandshakeTimeout,
            TimeSpan.FromMilliseconds(250),
            Thread.Sleep);

        if (firstHandshake is null)
        {
            RecordFailure(
                $"connect: FAILED - no answer from the VPN server within {FirstHandshakeTimeout.TotalSeconds:0} s; " +
                "tunnel, routes and adapter taken down again");
            Disconnect();
            return Failed(profile, NoAnswerReason);
        }

        _activeProfile = profile;
        // This timestamp starts the 30-second grace windows in GetStatus.
        _connectedAt = DateTimeOffset.UtcNow;
        RecordFailure(
            "connect: SUCCESS - adapter up, address assigned, routes added, server answered after " +
            $"{Stopwatch.GetElapsedTime(handshakeStart).TotalSeconds:0.0} s");

        return new WireGuardStatus(TunnelConnectionState.Connected, profile.Id, firstHandshake, true);
    }

    // The server's reply is the authoritative acceptance answer, so readHandshake is polled until one human-scale timeout.
    // The timeout is the boundary that makes the attempt end: every iteration either returns a handshake or consumes the fixed pollInterval budget.
    internal static DateTimeOffset? WaitForFirstHandshake(
        Func<DateTimeOffset?> readHandshake,
        Action nudge,
        TimeSpan timeout,
        TimeSpan pollInterval,
        Action<TimeSpan> sleep)
    {
        // Elapsed counts sleep intervals, not wall time, so time spent in readHandshake or nudge
        // is not charged; a fake sleep makes this testable.
        TimeSpan elapsed = TimeSpan.Zero;
        TimeSpan nextNudge = TimeSpan.Zero;

        while (true)
        {
            if (readHandshake() is { } answered)
            {
                return answered;
            }

            // The handshake is read before the timeout check, so an answer found on the last poll
            // still counts.
            if (elapsed >= timeout)
            {
                return null;
            }

            if (elapsed >= nextNudge)
            {
                nudge();
                // With the 15 s timeout and 250 ms polls used by Connect, nudges fire at 0, 5 and
                // 10 s and readHandshake runs 61 times.
                nextNudge += NudgeEvery;
            }

            // Elapsed reaches the timeout only when pollInterval is positive.
            sleep(pollInterval);
            elapsed += pollInterval;
        }
    }

    // Picks a destination inside one of the tunnel's AllowedIPs to provoke a handshake toward.
    // Skips IPv6 entries; a default route yields a public address as the target.
    internal static string? HandshakeProbeTarget(IEnumerable<string> allowedIps)
    {
        foreach (string cidr in allowedIps)
        {
            string[] parts = cidr.Split('/');
            if (!IPAddress.TryParse(parts[0].Trim(), out System.Net.IPAddress? address) ||
                address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                continue;
            }

            // A missing or unparsable prefix is treated as /32.
            int prefix = parts.Length > 1 && int.TryParse(parts[1], out int parsedPrefix) ? parsedPrefix : 32;
            if (prefix <= 0)
            {
                // A zero or negative prefix means a default route, so any public address leads
                // into the tunnel.
                return "1.1.1.1";
            }

            // /31 and /32 have no network-plus-one host to pick, so the listed address itself is
            // the target. Prefixes above 32 also land here.
            if (prefix >= 31)
            {
                return address.ToString();
            }

            byte[] network = address.GetAddressBytes();
            uint addressValue = (uint)network[0] << 24 | (uint)network[1] << 16 | (uint)network[2] << 8 | network[3];
            uint host = (addressValue & (uint.MaxValue << (32 - prefix))) + 1;
            return $"{host >> 24}.{(host >> 16) & 0xFF}.{(host >> 8) & 0xFF}.{host & 0xFF}";
        }

        return null;
    }

    // Reads the peer's LatestHandshake from an allocated GetConfiguration
    // buffer; null on a failed read or a never-handshaken tunnel.
    private DateTimeOffset? ReadFirstHandshake()
    {
        (nint buf, uint bufSize) = WireGuardConfigBuffer.AllocGetBuffer(_readBackCapacity.Peers, _readBackCapacity.AllowedIps);
        try
        {
            uint size = bufSize;
            // A failed read returns null, the same as no handshake yet, so the wait keeps polling
            // until its timeout.
            return !WireGuardNtBindings.GetConfiguration(_adapter, buf, ref size)
                ? null
                : WireGuardConfigBuffer.ReadFirstPeerHandshake(buf);
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    // Provokes the first handshake by sending one payload byte from the tunnel address toward the allowed-IP network.
    private static void NudgeHandshake(string? tunnelAddress, string? target)
    {
        try
        {
            if (target is null || tunnelAddress is null)
            {
                return;
            }

            // Binding to the tunnel's own address makes the probe leave through the tunnel.
            string tunnelIp = tunnelAddress.Split('/')[0].Trim();
            if (!IPAddress.TryParse(tunnelIp, out System.Net.IPAddress? source))
            {
                return;
            }

            // Outgoing traffic into the tunnel makes wireguard-nt start a handshake.
            using var udp = new UdpClient(new IPEndPoint(source, 0));
            // Port 9 is the discard service. Only the outgoing packet matters; no reply is read.
            udp.Send([0x00], 1, new IPEndPoint(IPAddress.Parse(target), 9));
        }
        catch
        {
            // Probe delivery failures are indistinguishable from a downed tunnel and are recorded by Connect.
        }
    }

    // Disconnect the tunnel and clean up the adapter.
    public WireGuardStatus Disconnect()
    {
        // Routes are removed before the adapter goes Down. Every field is cleared, so a repeated
        // call does nothing more.
        foreach (string route in _allowedIpRoutes)
        {
            RemoveAllowedIpRoute(route);
        }

        _allowedIpRoutes.Clear();

        if (_splitRouteHost is not null)
        {
            RemoveSplitRoute(_splitRouteHost);
            _splitRouteHost = null;
        }

        if (_adapter != IntPtr.Zero)
        {
            // The adapter is closed whether or not the Down call succeeds.
            WireGuardNtBindings.SetAdapterState(_adapter, WireGuardAdapterState.Down);
            CloseAndClearAdapter();
        }

        _activeProfile = null;
        _connectedAt = null;

        return new WireGuardStatus(TunnelConnectionState.Disconnected, null, null, false);
    }

    // Returns the current WireGuard connection status.
    public WireGuardStatus GetStatus()
    {
        // Until Connect succeeds, _activeProfile stays null, so an adapter still being set up
        // reports Disconnected.
        if (_adapter == IntPtr.Zero || _activeProfile is null)
        {
            return new WireGuardStatus(TunnelConnectionState.Disconnected, null, null, false);
        }

        if (!WireGuardNtBindings.GetAdapterState(_adapter, out WireGuardAdapterState state) ||
            state == WireGuardAdapterState.Down)
        {
            return new WireGuardStatus(TunnelConnectionState.Disconnected, _activeProfile.Id, null, false);
        }

        // After the post-connect grace window, absence of the adapter from the host interface table means the WireGuard session has already ended.
        // The grace window avoids racing the first enumeration against a freshly created adapter.
        bool adapterGone = _connectedAt.HasValue
            && (DateTimeOffset.UtcNow - _connectedAt.Value).TotalSeconds >= 30
            && !IsAdapterPresent(AdapterName);
        if (adapterGone)
        {
            return new WireGuardStatus(TunnelConnectionState.Disconnected, _activeProfile.Id, null, false);
        }

        // Health is judged by the age of the peer's latest handshake.
        (nint buf, uint bufSize) = WireGuardConfigBuffer.AllocGetBuffer(_readBackCapacity.Peers, _readBackCapacity.AllowedIps);
        try
        {
            uint size = bufSize;
            if (!WireGuardNtBindings.GetConfiguration(_adapter, buf, ref size))
            {
                return new WireGuardStatus(TunnelConnectionState.Unhealthy, _activeProfile.Id, null, false);
            }

            DateTimeOffset? handshake = WireGuardConfigBuffer.ReadFirstPeerHandshake(buf);
            // Healthy means a handshake less than 5 minutes old. Example: a handshake 6 minutes
            // ago reads Unhealthy, or Connecting within 30 s of connect.
            bool healthy = handshake.HasValue && (DateTimeOffset.UtcNow - handshake.Value).TotalMinutes < 5;
            bool connecting = !healthy && _connectedAt.HasValue &&
                              (DateTimeOffset.UtcNow - _connectedAt.Value).TotalSeconds < 30;

            var tunnelState = healthy ? TunnelConnectionState.Connected :
                               connecting ? TunnelConnectionState.Connecting : TunnelConnectionState.Unhealthy;

            return new WireGuardStatus(tunnelState, _activeProfile.Id, handshake, healthy);
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    public void Dispose()
    {
        // A second Dispose returns at once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Disconnect();
    }

    private void CloseAndClearAdapter()
    {
        if (_adapter != IntPtr.Zero)
        {
            WireGuardNtBindings.CloseAdapter(_adapter);
            _adapter = IntPtr.Zero;
        }
    }

    private static WireGuardStatus Failed(WireGuardProfile profile, string reason)
    {
        RecordFailure(reason);
        // Connect failures report Unhealthy, not Disconnected, with the reason in LastError.
        return new WireGuardStatus(TunnelConnectionState.Unhealthy, profile.Id, null, false) { LastError = reason };
    }

    // wireguard-nt disconnects are debuggable only from the file -- nobody is
    // watching the console of an installed service. Best-effort, never throws.
    internal static void RecordFailure(string reason)
    {
        try
        {
            File.AppendAllText(
                Path.Combine(AppPaths.DataDirectory, "wireguard-debug.log"),
                $"[{DateTimeOffset.Now:O}] {reason}{Environment.NewLine}");
        }
        catch
        {
            // Best-effort only.
        }
    }

    // Returns the default gateway IP, excluding the tunnel's own routes.
    private static string? GetDefaultGateway() =>
        System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                 .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                             n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                             n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel &&
                             !n.Name.Contains("wireguard", StringComparison.OrdinalIgnoreCase) &&
                             !n.Description.Contains("wireguard", StringComparison.OrdinalIgnoreCase) &&
                             !n.Name.Contains("vpn", StringComparison.OrdinalIgnoreCase) &&
                             !n.Description.Contains("vpn", StringComparison.OrdinalIgnoreCase))
                 .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                 .Select(g => g.Address.ToString())
                 .FirstOrDefault(a => a != "0.0.0.0" && !a.Contains(':'));

    // Uses route.exe.
    private static void RunRoute(string args)
    {
        using var process = Process.Start(new ProcessStartInfo("route", args) { CreateNoWindow = true, UseShellExecute = false });
        // Waits at most 5 s, and the exit code is not read.
        process?.WaitForExit(5000);
    }

    // A /32 host route for the VPN endpoint via the physical gateway.
    // Disconnect removes it again.
    private static void AddSplitRoute(string host, string gateway)
    {
        // An address already resolved in Connect comes back unchanged here.
        var resolved = ResolveHost(host);
        // If the host could not be resolved to an IP address, no route is added, because route
        // would reject a hostname.
        if (!IPAddress.TryParse(resolved, out _)) return;
        RunRoute($"ADD {resolved} MASK 255.255.255.255 {gateway} METRIC 1");
    }

    private static void RemoveSplitRoute(string host)
    {
        var resolved = ResolveHost(host);
        if (!IPAddress.TryParse(resolved, out _)) return;
        RunRoute($"DELETE {resolved} MASK 255.255.255.255");
    }

    // Routes require an IPv4 address literal as destination.
    private static string ResolveHost(string host)
    {
        if (IPAddress.TryParse(host, out System.Net.IPAddress? literal)) return literal.ToString();
        try
        {
            System.Net.IPAddress[] addrs = Dns.GetHostEntry(host).AddressList;
            return (addrs.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    ?? addrs.First()).ToString();
        }
        catch
        {
            // If DNS fails, a valid host name is returned as-is and anything else becomes empty.
            // Both fail IPAddress.TryParse in the split-route helpers, so no route is added or
            // deleted.
            return Uri.CheckHostName(host) == UriHostNameType.Dns ? host : string.Empty;
        }
    }

    // True when a named local network interface exists. Used once to tell a torn-down tunnel apart from a transiently invisible fresh one.
    // Fail-safe toward presence: if enumeration itself fails, never declare the tunnel gone.
    private static bool IsAdapterPresent(string adapterName)
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase) &&
                          n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up);
        }
        catch
        {
            return true;
        }
    }

    // Polls every 500 ms until the adapter's OperationalStatus turns Up, for at most 2 s.
    private static void WaitForAdapterReady(string adapterName)
    {
        // Four tries 500 ms apart, about 2 s in all. If the adapter never shows Up, Connect goes
        // on regardless.
        for (int i = 0; i < 4; i++)
        {
            if (System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Any(n => n.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase) &&
                              n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up))
            {
                return;
            }
            Thread.Sleep(500);
        }
    }

    private static void AssignInterfaceAddress(string cidr)
    {
        // IPv6 addresses are skipped here.
        if (cidr.Contains(':'))
        {
            return;
        }

        int slash = cidr.IndexOf('/');
        string ip = slash < 0 ? cidr : cidr[..slash];
        if (!IPAddress.TryParse(ip, out _))
        {
            return;
        }

        if (slash >= 0 && !int.TryParse(cidr[(slash + 1)..], out _))
        {
            return;
        }

        string mask = PrefixLengthToMask(slash < 0 ? 32 : int.Parse(cidr[(slash + 1)..]));
        RunNetsh($"interface ipv4 add address \"{AdapterName}\" {ip} {mask}");
    }

    // Assigns the profile's DNS servers to the named adapter. The first server
    // replaces the existing ones; any further servers are added in index
    // order. IPv6 entries are ignored here.
    private static void AssignInterfaceDnsServers(string[] dnsServers)
    {
        // IPAddress.TryParse validates each entry as an IPv4 address.
        string[] servers = dnsServers
            .Where(server => IPAddress.TryParse(server, out System.Net.IPAddress? address) &&
                             address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .ToArray();
        if (servers.Length is 0)
        {
            return;
        }

        // The first server replaces existing ones through "static". Later servers get index i + 1,
        // so servers[1] becomes index 2.
        RunNetsh($"interface ipv4 set dnsservers \"{AdapterName}\" static {servers[0]} none validate=no");
        for (int i = 1; i < servers.Length; i++)
        {
            RunNetsh($"interface ipv4 add dnsservers \"{AdapterName}\" {servers[i]} index={i + 1} validate=no");
        }
    }

    /// <summary>Return true if the value is an IPv4 address with an optional 0-32 prefix length.</summary>
    private static bool IsIPv4Cidr(string cidr)
    {
        var slash = cidr.IndexOf('/');
        var ip = slash < 0 ? cidr : cidr.Substring(0, slash);
        return IPAddress.TryParse(ip, out var address)
            && address.AddressFamily == AddressFamily.InterNetwork
            && (slash < 0
                || (int.TryParse(cidr.AsSpan(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var prefix)
                    && prefix <= 32));
    }

    // Routes an AllowedIPs subnet through the tunnel interface.
    private static void AddAllowedIpRoute(string cidr) =>
        RunNetsh($"interface ipv4 add route {cidr} \"{AdapterName}\" metric=6 publish=no");

    /// <summary>
    /// Deletion uses the same cidr string that was added.
    /// </summary>
    private static void RemoveAllowedIpRoute(string cidr) =>
        RunNetsh($"interface ipv4 delete route {cidr} \"{AdapterName}\"");

    // Use netsh.exe instead of Win32 IP Helper.
    private static void RunNetsh(string args)
    {
        using var process = Process.Start(new ProcessStartInfo("netsh", args) { CreateNoWindow = true, UseShellExecute = false });
        // Waits at most 5 s, and the exit code is not read.
        process?.WaitForExit(5000);
    }

    private static string PrefixLengthToMask(int prefix)
    {
        // C# masks a uint shift count to its low 5 bits, so a shift by 32 would give 0xFFFFFFFF
        // instead of 0. Example: 24 becomes 0xFFFFFF00, which is 255.255.255.0.
        if (prefix == 0) return "0.0.0.0";
        uint mask = uint.MaxValue << (32 - prefix);
        return $"{(mask >> 24) & 0xFF}.{(mask >> 16) & 0xFF}.{(mask >> 8) & 0xFF}.{mask & 0xFF}";
    }
}
