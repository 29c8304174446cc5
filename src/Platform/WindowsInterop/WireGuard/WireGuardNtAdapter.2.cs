using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Shared.Contracts;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;
using Service.WireGuard.Profiles;

namespace Platform.WindowsInterop.WireGuard;

/// <summary>
/// WireGuard adapter using wireguard-nt (wireguard.dll).
/// Creates a tunnel adapter via wireguard-nt's kernel driver, applies config,
/// assigns IP and routes, and reports connection state.
///
/// Requirements:
/// - wireguard-nt DLL (wireguard.dll) must be present next to the executable.
/// - Process must run elevated (admin) for adapter creation.
/// </summary>
public sealed class WireGuardNtAdapter : IWireGuardTunnelAdapter, IDisposable
{
    private IntPtr _adapter = IntPtr.Zero;
    private const string AdapterName = "WireShare-VPN";
    private WireGuardProfile? _activeProfile;
    private DateTimeOffset? _connectedAt;
    private bool _disposed;
    private readonly List<string> _allowedIpRoutes = new();
    // The read-back buffer's capacity: at least 8 peers of 10 allowed IPs, more when the profile has them.
    private (int Peers, int AllowedIps) _readBackCapacity = (8, 10);

    /// <summary>
    /// Verify the wireguard-nt DLL is present next to the executable.
    /// </summary>
    public static void VerifyDllPresent()
    {
        var dllPath = Path.Combine(AppContext.BaseDirectory, "wireguard.dll");
        if (!File.Exists(dllPath))
            throw new FileNotFoundException(
                $"wireguard.dll not found at '{dllPath}'. " +
                "Place wireguard.dll from the wireguard-nt release next to the executable.",
                dllPath);
    }

    public WireGuardStatus Connect(WireGuardProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // RecordFailure is used here as a general progress log, not only for errors.
        RecordFailure($"connect: begin profile='{profile.Name}'");
        // Tearing down any previous tunnel first means routes and the adapter handle from an
        // earlier profile are never left behind or overwritten.
        Disconnect();

        WireGuardParsedConfig config;
        try
        {
            config = WireGuardConfigParser.Parse(profile.ConfigText);
        }
        catch (Exception ex)
        {
            RecordFailure($"connect: config parse threw {ex.GetType().Name}: {ex.Message}");
            throw;
        }
        RecordFailure($"connect: parsed addresses=[{string.Join(", ", config.Addresses)}] peers={config.Peers.Length}");
        _readBackCapacity = (Math.Max(8, config.Peers.Length),
            Math.Max(10, config.Peers.Select(peer => peer.AllowedIPs.Length).DefaultIfEmpty().Max()));

        // Every failure path after this point must go through CloseAndClearAdapter, so _adapter
        // stays zero whenever no adapter is open.
        _adapter = WireGuardNtBindings.CreateAdapter(AdapterName, "WireGuard", IntPtr.Zero);
        if (_adapter == IntPtr.Zero)
        {
            var err = Marshal.GetLastWin32Error();
            return Failed(profile, $"WireGuardCreateAdapter failed (Win32 error {err}). Ensure the process is elevated.");
        }

        var (ptr, size) = WireGuardConfigBuffer.Build(config);

        try
        {
            if (!WireGuardNtBindings.SetConfiguration(_adapter, ptr, size))
            {
                var err = Marshal.GetLastWin32Error();
                CloseAndClearAdapter();
                return Failed(profile, $"WireGuardSetConfiguration failed (Win32 error {err}).");
            }
        }
        finally
        {
            // The native configuration buffer is freed whether SetConfiguration succeeds or not.
            Marshal.FreeHGlobal(ptr);
        }

        if (!WireGuardNtBindings.SetAdapterState(_adapter, WireGuardAdapterState.Up))
        {
            var err = Marshal.GetLastWin32Error();
            CloseAndClearAdapter();
            return Failed(profile, $"WireGuardSetAdapterState(Up) failed (Win32 error {err}).");
        }

        // Add a host route for the WG server endpoint via the real gateway so WG's own outer
        // UDP traffic doesn't loop back through the tunnel once 0.0.0.0/0 is installed.
        if (config.Peers.Length > 0)
        {
            // Only the first peer's endpoint gets a bypass host route. Endpoints of any further
            // peers can still be routed into the tunnel.
            var endpoint = config.Peers[0].EndpointHost;
            if (endpoint is not null)
            {
                var gateway = GetDefaultGateway();
                if (gateway is not null)
                {
                    // The resolved IP is stored rather than the host string, so Disconnect deletes
                    // the route that was added even if DNS gives a different answer then.
                    _splitRouteHost = ResolveHost(endpoint);
                    AddSplitRoute(_splitRouteHost, gateway);
                }
            }
        }

        // netsh addresses the interface by name, so the address, DNS and metric steps below wait
        // up to 2 seconds for Windows to list it. If it never appears, they run anyway.
        WaitForAdapterReady(AdapterName);

        // Assign the interface IP address(es) from the config's Address= line
        foreach (var cidr in config.Addresses)
            AssignInterfaceAddress(cidr);

        // Assign DNS servers from the config's DNS= line
        AssignInterfaceDnsServers(config.DnsServers);

        // Give the tunnel interface the lowest metric so its routes take priority.
        RunNetsh("interface ipv4 set interface \"WireShare-VPN\" metric=1");

        // Add a route via the tunnel adapter for each IPv4 AllowedIPs entry.
        _allowedIpRoutes.Clear();
        foreach (var peer in config.Peers)
        {
            foreach (var cidr in peer.AllowedIPs)
            {
                // IPv6 entries are skipped, so only IPv4 AllowedIPs are routed into the tunnel.
                if (!cidr.Contains(':') && IsIPv4Cidr(cidr))
                {
                    AddAllowedIpRoute(cidr);
                    // Each route is recorded only so Disconnect can delete exactly the routes
                    // Connect added.
                    _allowedIpRoutes.Add(cidr);
                }
            }
        }

        _activeProfile = profile;
        _connectedAt = DateTimeOffset.UtcNow;

        RecordFailure("connect: SUCCESS - adapter up, address assigned, routes added");
        // Success is reported without checking the exit codes of any netsh or route command.
        return new WireGuardStatus(TunnelConnectionState.Connected, profile.Id, DateTimeOffset.UtcNow, IsHealthy: true);
    }

    private string? _splitRouteHost;

    public WireGuardStatus Disconnect()
    {
        // Remove routes added during Connect before detaching the adapter so the
        // routing table is already clean when the underlying DLL detaches.
        foreach (var cidr in _allowedIpRoutes)
            RemoveAllowedIpRoute(cidr);
        // Clearing the list after removal makes a repeated Disconnect, including the one inside
        // Connect and Dispose, skip routes that are already gone.
        _allowedIpRoutes.Clear();

        if (_splitRouteHost is not null)
        {
            RemoveSplitRoute(_splitRouteHost);
            _splitRouteHost = null;
        }

        if (_adapter != IntPtr.Zero)
        {
            // The result of setting the adapter Down is ignored, and the handle is closed in any
            // case.
            WireGuardNtBindings.SetAdapterState(_adapter, WireGuardAdapterState.Down);
            CloseAndClearAdapter();
        }
        _activeProfile = null;
        _connectedAt = null;
        return new WireGuardStatus(TunnelConnectionState.Disconnected, null, null);
    }

    public WireGuardStatus GetStatus()
    {
        // Until Connect has fully succeeded, _activeProfile stays null, so a half-built tunnel
        // always reads as Disconnected.
        if (_adapter == IntPtr.Zero || _activeProfile is null)
            return new WireGuardStatus(TunnelConnectionState.Disconnected, null, null);

        if (!WireGuardNtBindings.GetAdapterState(_adapter, out var state) || state == WireGuardAdapterState.Down)
            return new WireGuardStatus(TunnelConnectionState.Disconnected, _activeProfile.Id, null);

        // Once the connect grace period has passed, re-verify the adapter is still visible
        // as an Up network interface.
        if (_connectedAt.HasValue
            && (DateTimeOffset.UtcNow - _connectedAt.Value).TotalSeconds >= 30
            && !IsAdapterPresent(AdapterName))
        {
            return new WireGuardStatus(TunnelConnectionState.Disconnected, _activeProfile.Id, null);
        }

        // The buffer is sized by WireGuardConfigBuffer for the connected profile's counts. sizeInOut
        // carries that size in, and a false return from GetConfiguration is reported as Unhealthy,
        // not Disconnected.
        var (buf, bufSize) = WireGuardConfigBuffer.AllocGetBuffer(_readBackCapacity.Peers, _readBackCapacity.AllowedIps);
        try
        {
            uint sizeInOut = bufSize;
            if (!WireGuardNtBindings.GetConfiguration(_adapter, buf, ref sizeInOut))
                return new WireGuardStatus(TunnelConnectionState.Unhealthy, _activeProfile.Id, null);

            var lastHandshake = WireGuardConfigBuffer.ReadFirstPeerHandshake(buf);
            // Healthy means the first peer completed a handshake within the last five minutes. No
            // handshake at all, or an older one, counts as not healthy.
            var isHealthy = lastHandshake.HasValue && (DateTimeOffset.UtcNow - lastHandshake.Value).TotalMinutes < 5;

            // Connecting is reported only during the first 30 seconds after Connect while no
            // recent handshake has been seen. After that, a missing handshake means Unhealthy.
            var isActive = !isHealthy && _connectedAt.HasValue
                && (DateTimeOffset.UtcNow - _connectedAt.Value).TotalSeconds < 30;

            return new WireGuardStatus(
                isHealthy ? TunnelConnectionState.Connected
                    : isActive ? TunnelConnectionState.Connecting
                    : TunnelConnectionState.Unhealthy,
                _activeProfile.Id, lastHandshake, isHealthy);
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    public void Dispose()
    {
        // Dispose is idempotent, and only the first call tears the tunnel down.
        if (_disposed) return;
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
        return new WireGuardStatus(TunnelConnectionState.Unhealthy, profile.Id, null);
    }

    /// <summary>
    /// Append a one-line diagnostic to <c>wireguard-debug.log</c> in the app data directory. Best-effort:
    /// failures to write the log are swallowed so they cannot mask the original connect error.
    /// </summary>
    internal static void RecordFailure(string reason)
    {
        try
        {
            var path = Path.Combine(AppPaths.DataDirectory, "wireguard-debug.log");
            File.AppendAllText(path, $"[{DateTimeOffset.Now:O}] {reason}{Environment.NewLine}");
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>Return the current default gateway IP (IPv4) of the first Up, non-VPN network interface.</summary>
    private static string? GetDefaultGateway()
    {
        var gateway = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                && !n.Name.Contains("wireguard", StringComparison.OrdinalIgnoreCase)
                && !n.Description.Contains("wireguard", StringComparison.OrdinalIgnoreCase)
                && !n.Name.Contains("vpn", StringComparison.OrdinalIgnoreCase)
                && !n.Description.Contains("vpn", StringComparison.OrdinalIgnoreCase))
            .SelectMany(n => n.GetIPProperties().GatewayAddresses)
            .Select(g => g.Address.ToString())
            .FirstOrDefault(a => a != "0.0.0.0" && !a.Contains(':'));
        return gateway;
    }

    /// <summary>Add a host route for our WG endpoint via the real gateway so
    /// WG's outer UDP traffic never matches the 0.0.0.0/0 interface route.</summary>
    private static void AddSplitRoute(string host, string gateway)
    {
        var resolved = ResolveHost(host);
        // If the host could not be resolved to an IP address, no route is added, because route
        // would reject a hostname.
        if (!IPAddress.TryParse(resolved, out _)) return;
        RunRoute($"ADD {resolved} MASK 255.255.255.255 {gateway} METRIC 1");
    }

    /// <summary>Remove the split-tunnel host route.</summary>
    private static void RemoveSplitRoute(string host)
    {
        var resolved = ResolveHost(host);
        if (!IPAddress.TryParse(resolved, out _)) return;
        RunRoute($"DELETE {resolved} MASK 255.255.255.255");
    }

    private static void RunRoute(string args)
    {
        var psi = new ProcessStartInfo("route", args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
        };
        using var proc = Process.Start(psi);
        if (proc is null) return;
        // After five seconds this stops waiting but does not kill the process or check its exit
        // code.
        proc.WaitForExit(5000);
    }

    private static string ResolveHost(string host)
    {
        if (IPAddress.TryParse(host, out _))
            return host;
        try
        {
            var addrs = Dns.GetHostEntry(host).AddressList;
            // An IPv4 address is preferred. If there is none, the first address is used, which may
            // be IPv6. If the list is empty, First throws and the raw host is returned.
            return (addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs.First()).ToString();
        }
        catch
        {
            return host;
        }
    }

    /// <summary>Return true if any network interface with the given adapter name exists and is Up.</summary>
    private static bool IsAdapterPresent(string adapterName)
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase)
                          && n.OperationalStatus == OperationalStatus.Up);
        }
        catch { return true; }
    }

    /// <summary>
    /// Poll until the adapter is visible to NetworkInterface.GetAllNetworkInterfaces(),
    /// up to 2 seconds, to give Windows time to create the network interface object.
    /// </summary>
    private static void WaitForAdapterReady(string adapterName)
    {
        for (int i = 0; i < 4; i++)
        {
            var found = NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase)
                          && n.OperationalStatus == OperationalStatus.Up);
            if (found) return;
            Thread.Sleep(500);
        }
    }

    /// <summary>Add an IPv4 address to the wireguard adapter via netsh.</summary>
    private static void AssignInterfaceAddress(string cidr)
    {
        // IPv6 addresses are skipped. An address with no prefix is treated as /32, and a prefix
        // that will not parse skips the address entirely.
        if (cidr.Contains(':')) return;
        var slash = cidr.IndexOf('/');
        var ip = slash < 0 ? cidr : cidr.Substring(0, slash);
        if (!IPAddress.TryParse(ip, out _)) return;

        int prefix = 32;
        if (slash >= 0 && !int.TryParse(cidr.Substring(slash + 1), out prefix)) return;
        var mask = PrefixLengthToMask(prefix);

        RunNetsh($"interface ipv4 add address \"{AdapterName}\" {ip} {mask}");
    }

    /// <summary>Set DNS servers on the wireguard adapter via netsh.</summary>
    private static void AssignInterfaceDnsServers(string[] dnsServers)
    {
        var ipv4Servers = dnsServers.Where(s => IPAddress.TryParse(s, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork).ToArray();
        if (ipv4Servers.Length == 0) return;

        // The first server replaces any existing DNS list. Each later server is appended at index
        // 2, 3 and so on, so the order in the config is kept.
        RunNetsh($"interface ipv4 set dnsservers \"{AdapterName}\" static {ipv4Servers[0]} none validate=no");
        for (int i = 1; i < ipv4Servers.Length; i++)
            RunNetsh($"interface ipv4 add dnsservers \"{AdapterName}\" {ipv4Servers[i]} index={i + 1} validate=no");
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

    /// <summary>Add an IPv4 route for the given CIDR via the wireguard adapter.</summary>
    private static void AddAllowedIpRoute(string cidr)
    {
        // Metric 6 on top of the interface metric of 1 keeps these routes preferred over the
        // physical adapter's routes.
        RunNetsh($"interface ipv4 add route {cidr} \"{AdapterName}\" metric=6 publish=no");
    }

    /// <summary>Remove an IPv4 route for the given CIDR from the wireguard adapter.</summary>
    private static void RemoveAllowedIpRoute(string cidr)
    {
        RunNetsh($"interface ipv4 delete route {cidr} \"{AdapterName}\"");
    }

    /// <summary>Run a netsh command without a window and wait up to five seconds for it to exit.</summary>
    private static void RunNetsh(string args)
    {
        var psi = new ProcessStartInfo("netsh", args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
        };
        using var proc = Process.Start(psi);
        if (proc is null) return;
        proc.WaitForExit(5000);
    }

    private static string PrefixLengthToMask(int prefix)
    {
        if (prefix == 0) return "0.0.0.0";
        // C# masks a uint shift count to its low five bits, so prefix 0 would shift by 32 and
        // leave all bits set, which is why it returns early above. For example, prefix 24 shifts
        // left by 8, giving 0xFFFFFF00, which prints as 255.255.255.0.
        uint mask = uint.MaxValue << (32 - prefix);
        return $"{((mask >> 24) & 255)}.{((mask >> 16) & 255)}.{((mask >> 8) & 255)}.{(mask & 255)}";
    }
}
