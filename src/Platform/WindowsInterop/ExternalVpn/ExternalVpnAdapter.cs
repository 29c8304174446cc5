using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace Platform.WindowsInterop.ExternalVpn;

[SupportedOSPlatform("windows")]
public sealed class ExternalVpnAdapter : IExternalVpnAdapter, IDisposable
{
    private const int ReachFailuresBeforeUnhealthy = 4;
    internal const long AliveBytes = 4096;

    private const int HttpsPort = 443;
    // IP_UNICAST_IF, which SocketOptionName has no name for.
    private const SocketOptionName IpUnicastIf = (SocketOptionName)31;

    private static readonly TimeSpan ReachInterval = TimeSpan.FromSeconds(5);

    // Long enough for a real peer to answer over a slow carrier, short enough
    // that a dead attach does not leave a test running into the next one.
    private static readonly TimeSpan ReachTimeout = TimeSpan.FromSeconds(6);

    private readonly object gate = new();
    private readonly Action<string> log;
    private Timer reachTimer;
    private int reachRunning;
    private AttachedVpn attached;
    private int reachFailures;
    private bool lastReachable;
    private string lastReportedError;
    private string lastReachError;

    // The received-bytes counter at the previous check, so the next check can
    // say how much arrived since then. Negative means no baseline yet.
    private long lastReceivedBytes = -1;

    public ExternalVpnAdapter(Action<string> log = null)
    {
        this.log = log ?? (_ => { });
    }

    public IReadOnlyList<ExternalVpnCandidate> Detect(bool includeAll)
    {
        try
        {
            // A failure to list adapters yields an empty list rather than throwing, so the caller
            // sees the same result as having no VPN.
            return ExternalVpnClassifier.Classify(ReadRows(), InterfaceNative.InternetRouteInterface(), includeAll);
        }
        catch (Exception exception)
        {
            log($"external vpn: could not list adapters ({exception.Message})");
            return [];
        }
    }

    public ExternalTunnelStatus Attach(string adapterId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterId);

        // One VPN at a time: adding a watch never leaves the previous one.
        Detach();

        var row = ReadRows().FirstOrDefault(candidate =>
            string.Equals(candidate.Id, adapterId, StringComparison.OrdinalIgnoreCase));
        if (row is null)
        {
            return ExternalTunnelStatus.Disconnected with
            {
                ConnectionState = TunnelConnectionState.Unhealthy,
                AdapterId = adapterId,
                LastError = "That VPN adapter is no longer on this PC. Press Refresh and pick it again.",
            };
        }

        var name = ExternalVpnClassifier.ProviderNameOf(row, ExternalVpnClassifier.MatchProvider(row));
        var attachment = new AttachedVpn(row.Id, row.Name, name, DateTimeOffset.UtcNow);
        // The first test runs outside the lock, since it can block for up to ReachTimeout and
        // would stall GetStatus and the timer meanwhile.
        var alreadyReachable = row.IsUp && row.IPv4Addresses.Count > 0 && CanReach(row);

        lock (gate)
        {
            attached = attachment;
            lastReceivedBytes = -1;
            // An adapter that fails its first test starts at the threshold, so it reads unhealthy
            // straight away instead of after four five-second ticks; one good tick later resets
            // the count to zero.
            reachFailures = alreadyReachable ? 0 : ReachFailuresBeforeUnhealthy;
            lastReachable = alreadyReachable;
            // The timer is created under the lock with the fields it reads, so a tick can never
            // see the new timer alongside the previous attachment.
            reachTimer = new Timer(_ => ReachTick(), null, ReachInterval, ReachInterval);
        }

        log($"external vpn: watching '{row.Name}' ({name}); reachable={alreadyReachable}");
        return GetStatus();
    }

    public ExternalTunnelStatus GetStatus()
    {
        AttachedVpn vpn;
        bool reachable;
        lock (gate)
        {
            vpn = attached;
            reachable = lastReachable;
        }

        if (vpn is null)
        {
            return ExternalTunnelStatus.Disconnected;
        }

        AdapterRow row;
        uint? routeIndex;
        var readable = false;
        try
        {
            row = Resolve(ReadRows(), vpn);
            routeIndex = InterfaceNative.InternetRouteInterface();
            readable = true;
        }
        catch (Exception exception)
        {
            row = null;
            routeIndex = null;
            log($"external vpn: could not read '{vpn.Name}' ({exception.Message})");
        }

        var ipv4 = row?.IPv4Addresses.FirstOrDefault();
        // Only the first IPv4 address is reported and used for probing, matching CanReach, which
        // binds to IPv4Addresses[0].
        var addressReady = row is { IsUp: true } && ipv4 is not null;

        // The single fact that decides "full tunnel": the interface the whole
        // internet leaves through in the IPv4 table is this VPN's.
        var fullTunnel = addressReady && routeIndex == row.IfIndex;

        // The checks run in this order so the message names the most basic failure: gone, down, no
        // address, split tunnel, then no traffic.
        var error = row is null
            ? "Your VPN's adapter has gone. Reconnect your VPN app."
            : !row.IsUp
                ? "Your VPN is not connected. Reconnect it in your VPN app."
                : ipv4 is null
                    ? "Your VPN has no IPv4 address yet."
                    : !fullTunnel
                        ? "Your VPN isn't carrying all of this PC's internet (split tunnel), so sharing is paused to keep your real location hidden."
                        : !reachable
                            ? "Your VPN is connected but traffic isn't getting through it."
                            : null;

        // Reporting runs on every poll, but ReportOnChange logs only when the message text differs
        // from the last one.
        ReportOnChange(vpn, error, row, routeIndex);

        return new ExternalTunnelStatus(
            error is null ? TunnelConnectionState.Connected : TunnelConnectionState.Unhealthy,
            vpn.AdapterId,
            row?.Name ?? vpn.Name,
            vpn.ProviderName,
            ipv4,
            vpn.AttachedAt,
            fullTunnel,
            addressReady && reachable,
            error)
        {
            // Distinguishes a VPN whose adapter has actually gone from one whose
            // internet is not usable right now, so the user is not told to
            // restart a VPN that is perfectly connected.
            IsAdapterDown = readable && row is not { IsUp: true },
        };
    }

    // Logs only when the verdict changes, so the run log names the single
    // check that is blocking a share without repeating every five seconds.
    private void ReportOnChange(AttachedVpn vpn, string error, AdapterRow row, uint? routeIndex)
    {
        string previous;
        lock (gate)
        {
            if (error == lastReportedError)
            {
                return;
            }

            lastReportedError = error;
        }

        if (error is null)
        {
            log($"external vpn: '{vpn.Name}' passes every check; sharing allowed");
            return;
        }

        // The lock is taken again just to read lastReachError, which CanReach writes from the
        // timer thread.
        lock (gate)
        {
            previous = lastReachError;
        }

        log($"external vpn: '{vpn.Name}' blocked: {error} " +
            $"[up={row?.IsUp} if={row?.IfIndex} type={row?.IfType} " +
            $"ipv4={string.Join(",", row?.IPv4Addresses ?? [])} " +
            $"internet-route-if={routeIndex?.ToString() ?? "none"} last-reach-error={previous ?? "none"}]");
    }

    public ExternalTunnelStatus Detach()
    {
        Timer timer;
        AttachedVpn vpn;
        lock (gate)
        {
            timer = reachTimer;
            vpn = attached;
            reachTimer = null;
            attached = null;
            reachFailures = 0;
            lastReachable = false;
            lastReportedError = null;
            lastReachError = null;
        }

        // Disposing outside the lock keeps a running tick, which takes the same lock, from
        // deadlocking against Detach; a tick already running is stopped by the ReferenceEquals
        // check instead.
        timer?.Dispose();

        if (vpn is not null)
        {
            log($"external vpn: stopped watching '{vpn.Name}'; the VPN itself was left as it was");
        }

        return ExternalTunnelStatus.Disconnected;
    }

    public void Dispose()
    {
        Detach();
    }

    // ---- reachability ------------------------------------------------------

    private void ReachTick()
    {
        // The timer fires every five seconds but a probe may run for up to six, so a tick that
        // finds one still running skips itself rather than piling up overlapping probes.
        if (Interlocked.Exchange(ref reachRunning, 1) == 1)
        {
            return;
        }

        try
        {
            AttachedVpn attachment;
            lock (gate)
            {
                attachment = attached;
            }

            if (attachment is null)
            {
                return;
            }

            var row = Resolve(ReadRows(), attachment);
            var reachable = row is { IsUp: true } && row.IPv4Addresses.Count > 0 &&
                            IsAnswering(ReceivedSinceLastCheck(row), () => CanReach(row));

            lock (gate)
            {
                // Detach or a new Attach may have replaced the watch while this tick was probing;
                // writing the result then would credit the old adapter's health to the new one.
                if (!ReferenceEquals(attached, attachment))
                {
                    return;
                }

                // Health changes only after four failures in a row, so up to about twenty seconds
                // of silence passes before sharing is blocked, while a single success restores it.
                reachFailures = reachable ? 0 : reachFailures + 1;
                var healthy = reachFailures < ReachFailuresBeforeUnhealthy;
                if (healthy != lastReachable)
                {
                    log($"external vpn: '{attachment.Name}' {(healthy ? "is answering again" : "stopped answering")}");
                }

                lastReachable = healthy;
            }
        }
        catch (Exception exception)
        {
            log($"external vpn: reach test failed to run ({exception.Message})");
        }
        finally
        {
            Volatile.Write(ref reachRunning, 0);
        }
    }

    private static AdapterRow Resolve(IReadOnlyList<AdapterRow> rows, AttachedVpn vpn)
    {
        // The Id is tried first; the name is a fallback for when the adapter is recreated under a
        // new Id, as some VPN clients do on reconnect.
        return rows.FirstOrDefault(row => string.Equals(row.Id, vpn.AdapterId, StringComparison.OrdinalIgnoreCase))
               ?? rows.FirstOrDefault(row => string.Equals(row.Name, vpn.Name, StringComparison.OrdinalIgnoreCase));
    }

    // Enough traffic since the last check counts as alive without a probe.
    internal static bool IsAnswering(long bytesReceivedSinceLastCheck, Func<bool> probe)
    {
        // With AliveBytes at 4096, a tunnel that received 5000 bytes in the last interval counts
        // as alive and no connection is opened; below that the probe decides.
        return bytesReceivedSinceLastCheck >= AliveBytes || probe();
    }

    private long ReceivedSinceLastCheck(AdapterRow row)
    {
        try
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(candidate => string.Equals(candidate.Id, row.Id, StringComparison.OrdinalIgnoreCase));
            if (adapter is null)
            {
                return 0;
            }

            var received = adapter.GetIPv4Statistics().BytesReceived;
            // The exchange stores the new reading as the baseline whether or not the caller uses
            // the difference, so each tick measures only its own interval.
            var previous = Interlocked.Exchange(ref lastReceivedBytes, received);

            // The first reading after attaching has no baseline to compare with,
            // and a counter that has gone backwards has been reset by the driver
            // rather than used, so neither can prove the connection is alive.
            return previous < 0 || received < previous
                ? 0
                : received - previous;
        }
        catch
        {
            return 0;
        }
    }

    private static IReadOnlyList<AdapterRow> ReadRows()
    {
        var rows = new List<AdapterRow>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                var properties = nic.GetIPProperties();
                var addresses = properties.UnicastAddresses
                    .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork &&
                                      !address.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                    .Select(address => address.Address.ToString())
                    .ToArray();

                var hasGateway = properties.GatewayAddresses.Any(gateway =>
                    gateway.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !gateway.Address.Equals(IPAddress.Any));

                var index = InterfaceIndexOf(properties);
                // Adapters with no interface index cannot be matched against the internet route,
                // so they are left out of the list.
                if (index is null)
                {
                    continue;
                }

                var type = (int)nic.NetworkInterfaceType;
                rows.Add(new AdapterRow(
                    nic.Id,
                    nic.Name,
                    nic.Description,
                    index.Value,
                    type,
                    InterfaceNative.IsHardwareInterface(index.Value, type),
                    nic.OperationalStatus == OperationalStatus.Up,
                    addresses,
                    hasGateway));
            }
            catch
            {
                // One adapter mid-creation or mid-removal must not hide the rest.
            }
        }

        return rows;
    }

    // The interface's own index, from whichever address family reports one.
    private static uint? InterfaceIndexOf(IPInterfaceProperties properties)
    {
        try
        {
            var ipv4 = properties.GetIPv4Properties();
            if (ipv4 is not null)
            {
                return (uint)ipv4.Index;
            }
        }
        catch (NetworkInformationException)
        {
        }

        try
        {
            var ipv6 = properties.GetIPv6Properties();
            return ipv6 is null ? null : (uint)ipv6.Index;
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    /// <summary>A new connection out through the named interface, from its address.</summary>
    private bool CanReach(AdapterRow row)
    {
        // The connection has to start on the carrier's own address, or it
        // leaves by whatever the main table says and the test recreates the
        // exact split-tunnel bug it exists to catch.
        if (!IPAddress.TryParse(row.IPv4Addresses[0], out var local))
        {
            return false;
        }

        using var timeout = new CancellationTokenSource(ReachTimeout);

        // Awaited as they finish rather than gathered: WhenAll would not
        // return until the slower of the two had, which is exactly the wait
        // the two-address shape exists to avoid.
        var pending = InterfaceNative.InternetProbeAddresses
            .Take(2)
            .Select(target => ProbeAsync(row.IfIndex, local, target, timeout.Token))
            .ToList();

        var failures = new List<string>();
        while (pending.Count > 0)
        {
            // WhenAny returns a completed task, so the GetResult calls below never block;
            // ProbeAsync catches its own exceptions, so they never throw either.
            var finished = Task.WhenAny(pending).GetAwaiter().GetResult();
            pending.Remove(finished);

            var problem = finished.GetAwaiter().GetResult();
            if (problem is null)
            {
                // The first success cancels the other probe so its socket closes now instead of
                // waiting out the timeout.
                timeout.Cancel();
                lock (gate)
                {
                    lastReachError = null;
                }

                return true;
            }

            failures.Add(problem);
        }

        lock (gate)
        {
            lastReachError = string.Join("; ", failures);
        }

        return false;
    }

    /// <summary>
    /// A connection out through the carrier. Null means it arrived; otherwise
    /// it names which address was being tried and what the socket reported.
    /// </summary>
    private static async Task<string> ProbeAsync(uint interfaceIndex, IPAddress local, IPAddress target, CancellationToken token)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // IP_UNICAST_IF takes the interface index in network byte order for IPv4 sockets, so
            // the host-order index is swapped before it is set; set with the host order, the
            // socket would be pinned to an unrelated interface or refused.
            socket.SetSocketOption(SocketOptionLevel.IP, IpUnicastIf, IPAddress.HostToNetworkOrder((int)interfaceIndex));
            socket.Bind(new IPEndPoint(local, 0));
            await socket.ConnectAsync(new IPEndPoint(target, HttpsPort), token).ConfigureAwait(false);
            return null;
        }
        catch (Exception exception)
        {
            return $"{target}: {(exception is SocketException socket ? socket.SocketErrorCode.ToString() : exception.GetType().Name)}";
        }
    }

    private sealed record AttachedVpn(string AdapterId, string Name, string ProviderName, DateTimeOffset AttachedAt);
}
