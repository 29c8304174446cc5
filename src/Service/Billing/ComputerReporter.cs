/*
 * Turns each observation of the computer into a status snapshot plus a list of transition events,
 * and delivers both to the control plane. Each tick observes the computer and calls Build, which
 * compares the result with the previous tick's Summary to decide which events to emit. The events
 * are queued under the account email, all queued batches are flushed, and only then may a status
 * snapshot be posted. Both posts share one wait (nextAttempt) and one backoff, so a refusal from
 * either call pauses all delivery. Ticks come from a five-second loop started by Start and from
 * Nudge, and an interlocked flag stops two ticks from overlapping. A status reply can change the
 * report interval, ask for a plan recheck, or carry device rules, which are matched against the
 * latest observation and handed to a callback.
 */
using System.Net;
using System.Text.Json;
using Shared.Contracts;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;
using Shared.Licensing.Api;

namespace Service.Billing;

/// <summary>
/// Converts a runtime snapshot into the control plane's computer-status and computer-event
/// format. Status is a full snapshot sent when the summary changes, on a timed heartbeat
/// (one minute while the hotspot is active, five minutes otherwise, unless the server asks
/// for another interval), or when nudged. Important transitions are durable typed events.
/// </summary>
public sealed class ComputerReporter : IDisposable
{
    /// <summary>
    /// Used only when the server has not set an interval: a hotspot that is Starting or On selects
    /// the one-minute value, and any other hotspot state selects five minutes.
    /// </summary>
    public static readonly TimeSpan ActiveStatusInterval = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan IdleStatusInterval = TimeSpan.FromMinutes(5);
    /// <summary>Minimum spacing between unscheduled changed-state snapshots.</summary>
    public static readonly TimeSpan MinimumStatusGap = TimeSpan.FromSeconds(10);
    /// <summary>How long a newly seen device may wait for its first name.</summary>
    public static readonly TimeSpan DeviceNameWait = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Period of the background loop. Every tick observes and builds events even while delivery is
    /// waiting, so transitions are detected at this resolution.
    /// </summary>
    public static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(5);
    /// <summary>Event batch size.</summary>
    public const int BatchSize = 100;
    /// <summary>
    /// Waits chosen by HandleRefusal: the first for 404, 405 and 501 replies, the second for
    /// refusals it does not otherwise classify, and the third for the not_active code, which
    /// PlanChecked can also cut short.
    /// </summary>
    public static readonly TimeSpan UnsupportedRetry = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan RefusedRetry = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan NotActiveRetry = TimeSpan.FromMinutes(1);
    /// <summary>
    /// The busy backoff runs 30, 60, 120, 240 and 480 s, then stays at 600 s. Any successful post
    /// returns it to 30 s.
    /// </summary>
    private static readonly TimeSpan BackoffStart = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan BackoffCap = TimeSpan.FromMinutes(10);
    /// <summary>Lower bound for a server-requested report interval.</summary>
    private static readonly TimeSpan MinimumServerInterval = TimeSpan.FromSeconds(30);
    /// <summary>Upper bound for a server-requested report interval.</summary>
    private static readonly TimeSpan MaximumServerInterval = TimeSpan.FromMinutes(30);

    private const string EventsPath = ReportingRoutes.Events;
    private const string StatusPath = ReportingRoutes.Status;
    /// <summary>
    /// File names resolved under AppPaths by Create, for the default hasher and the default event
    /// queue.
    /// </summary>
    private const string DeviceKeyFileName = "device-keys.dat";
    private const string ReportQueueFileName = "report-queue.json";
    /// <summary>
    /// Compared with the error code of a failed call in HandleRefusal.
    /// </summary>
    private const string BusyCode = "server_busy";
    private const string NotActiveCode = "not_active";
    private const string LogPrefix = "Computer report: ";

    /// <summary>
    /// Type strings carried by each ComputerEvent sent to the events route.
    /// </summary>
    private const string TunnelDownEvent = "tunnel_down";
    private const string TunnelUpEvent = "tunnel_up";
    private const string VpnServerChangedEvent = "vpn_server_changed";
    private const string HotspotOnEvent = "hotspot_on";
    private const string HotspotOffEvent = "hotspot_off";
    private const string SharingRestoredEvent = "sharing_restored";
    private const string SharingStartedEvent = "sharing_started";
    private const string KillSwitchEvent = "kill_switch";
    private const string DeviceConnectedEvent = "device_connected";
    private const string DeviceDisconnectedEvent = "device_disconnected";

    /// <summary>Client names that are placeholders rather than a name a person chose.</summary>
    private static readonly HashSet<string> PlaceholderDeviceNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "GATEWAY", "NAME_0", "AP_SENT_NAME", "nanoOne3-b005",
    };

    private readonly LicensingClient api;
    private readonly LicensingSession session;
    /// <summary>
    /// Called once per tick. If it throws, the failure is logged and that tick does nothing else.
    /// </summary>
    private readonly Func<ComputerObservation> observe;
    private readonly DeviceKeyHasher hasher;
    private readonly ReportQueue queue;
    private readonly Func<DateTimeOffset> clock;
    private readonly Action<string>? log;
    private readonly Action? planMayHaveChanged;
    private readonly Action<IReadOnlyList<ResolvedDeviceRule>>? deviceRulesReceived;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Keys of devices already announced as connected. A key enters this set only after its
    /// connected event has been emitted, or silently on the first tick.
    /// </summary>
    private readonly HashSet<string> connectedKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Devices seen online but not yet announced because they still lack a real name, each with the
    /// time it was first seen and its latest report.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset First, ConnectedDeviceReport Report)> pendingConnected = new(StringComparer.Ordinal);
    private readonly string appVersion;
    private readonly string windowsVersion;
    private readonly string windowsName;
    private readonly string architecture;
    /// <summary>
    /// The latest observation passed to Build, read later by ApplyDeviceRules to turn rule keys
    /// back into live clients.
    /// </summary>
    private ComputerObservation? observation;
    /// <summary>
    /// 1 while a tick runs, 0 otherwise. It is set with Interlocked.Exchange and cleared in the
    /// finally block of TickAsync.
    /// </summary>
    private int ticking;
    /// <summary>
    /// Null until the first Build, so the first tick records a baseline and emits no transition
    /// events.
    /// </summary>
    private Summary? lastSummary;
    /// <summary>
    /// MinValue makes the first status post due at once.
    /// </summary>
    private DateTimeOffset lastStatusPosted = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts true so a change is pending. Build sets it on any summary change, and only a status
    /// post that succeeds or is rejected clears it.
    /// </summary>
    private bool summaryChanged = true;
    /// <summary>
    /// Server-requested interval after clamping. When null, the hotspot-based interval applies.
    /// </summary>
    private TimeSpan? serverInterval;
    /// <summary>
    /// Until this time a tick neither flushes events nor posts status.
    /// </summary>
    private DateTimeOffset nextAttempt = DateTimeOffset.MinValue;
    private TimeSpan backoff = BackoffStart;
    /// <summary>
    /// The part of the last logged problem before its first '(', used by Report to avoid logging
    /// the same problem again.
    /// </summary>
    private string? lastProblem;
    /// <summary>
    /// Session token that was current when a refusal happened. A different token lifts that wait
    /// once.
    /// </summary>
    private string? refusedToken;
    private bool notActive;
    /// <summary>
    /// Volatile because PlanChecked and Nudge may set these from threads other than the ticking
    /// one.
    /// </summary>
    private volatile bool planChecked;
    private volatile bool nudged;
    /// <summary>
    /// When the hotspot was seen turning on. It is reported as the hotspot's since time and reset
    /// to null when the hotspot goes off.
    /// </summary>
    private DateTimeOffset? hotspotOnSince;
    /// <summary>
    /// Start of the current tunnel run. It is kept across Unhealthy ticks, so a brief dip does not
    /// restart it.
    /// </summary>
    private DateTimeOffset? tunnelActiveSince;
    /// <summary>
    /// True once sharing has reached Sharing during the current hotspot session. It decides between
    /// KillSwitch and Starting, and stops sharing_started from firing twice.
    /// </summary>
    private bool sharingConfirmed;

    public ComputerReporter(
        LicensingClient client,
        LicensingSession session,
        Func<ComputerObservation> observe,
        DeviceKeyHasher hasher,
        ReportQueue queue,
        Func<DateTimeOffset>? clock = null,
        Action<string>? log = null,
        string? appVersion = null,
        string? windowsVersion = null,
        Action? planMayHaveChanged = null,
        string? windowsName = null,
        string? architecture = null,
        Action<IReadOnlyList<ResolvedDeviceRule>>? deviceRulesReceived = null)
    {
        this.deviceRulesReceived = deviceRulesReceived;
        api = client;
        this.session = session;
        this.observe = observe;
        this.hasher = hasher;
        this.queue = queue;
        // All timing decisions read time through this delegate, which defaults to UTC now.
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.log = log;
        this.planMayHaveChanged = planMayHaveChanged;
        // If the assembly has no version, the reported app version is "0".
        this.appVersion = appVersion ?? typeof(ComputerReporter).Assembly.GetName().Version?.ToString() ?? "0";
        this.windowsVersion = windowsVersion ?? Environment.OSVersion.Version.ToString();
        this.windowsName = windowsName ?? ComputerDetails.WindowsName();
        this.architecture = architecture ?? ComputerDetails.Architecture();
    }

    public static ComputerReporter Create(
        LicensingClient client,
        LicensingSession session,
        Func<ComputerObservation> observe,
        Action<string>? log = null,
        Action? planMayHaveChanged = null,
        Action<IReadOnlyList<ResolvedDeviceRule>>? deviceRulesReceived = null)
    {
        // Builds the file-backed hasher and queue. Each null argument takes the constructor's
        // default for clock, versions, name or architecture.
        return new ComputerReporter(
            client,
            session,
            observe,
            new DeviceKeyHasher(AppPaths.File(DeviceKeyFileName), log),
            new ReportQueue(AppPaths.File(ReportQueueFileName), log),
            null,
            log,
            null,
            null,
            planMayHaveChanged,
            null,
            null,
            deviceRulesReceived);
    }

    /// <summary>
    /// Only takes effect on the next tick, and only clears the wait if the last refusal was
    /// not_active.
    /// </summary>
    public void PlanChecked()
    {
        planChecked = true;
    }

    /// <summary>
    /// The flag forces a status post on a later tick that gets that far. If a tick is already
    /// running, the tick started here returns at once but the flag stays set for the next one.
    /// </summary>
    public void Nudge()
    {
        nudged = true;
        Task.Run(TickNowAsync);
    }

    public int PendingEvents => queue.Count;

    /// <summary>
    /// A do-while loop, so the first tick runs immediately and later ticks follow every
    /// SampleInterval until Dispose cancels the token.
    /// </summary>
    public void Start()
    {
        var token = lifetime.Token;
        Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(SampleInterval);
            do
            {
                try
                {
                    await TickAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Other exceptions are logged and the loop keeps running, so one bad tick does
                    // not stop reporting.
                    log?.Invoke(LogPrefix + ex.GetType().Name + ": " + ex.Message);
                }
            }
            while (await WaitForTickAsync(timer, token).ConfigureAwait(false));
        }, CancellationToken.None);
    }

    /// <summary>
    /// Turns cancellation into false so the loop in Start ends instead of throwing.
    /// </summary>
    private static async Task<bool> WaitForTickAsync(PeriodicTimer timer, CancellationToken cancellationToken)
    {
        try
        {
            return await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Used by Nudge. Cancellation after Dispose is swallowed, and other failures are only logged.
    /// </summary>
    private async Task TickNowAsync()
    {
        try
        {
            await TickAsync(lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            log?.Invoke(LogPrefix + ex.GetType().Name + ": " + ex.Message);
        }
    }

    public async Task TickAsync(CancellationToken cancellationToken = default)
    {
        // If a tick is already running, this call returns without doing anything.
        if (Interlocked.Exchange(ref ticking, 1) == 1)
        {
            return;
        }

        try
        {
            ComputerObservation current;
            try
            {
                current = observe();
            }
            catch (Exception ex)
            {
                log?.Invoke("Computer observation failed (" + ex.GetType().Name + ")");
                return;
            }

            var now = clock();
            // Build runs before the credential check, so device tracking and the summary advance
            // while signed out. Events built on such a tick are not queued and are lost.
            var (status, events) = Build(current, now);
            var email = session.Account?.Email;
            if (email == null || session.Token == null)
            {
                return;
            }

            if (events.Count > 0)
            {
                // Events are stored under the account email before any network call, so they
                // survive failed posts and are flushed only for that account.
                queue.Enqueue(email, events);
            }

            // A new session token clears any wait caused by a refusal tied to the old token, once:
            // the refusal no longer applies, so later waits (busy, unsupported) hold.
            if (refusedToken != null && refusedToken != session.Token)
            {
                nextAttempt = DateTimeOffset.MinValue;
                refusedToken = null;
            }

            // The flag is consumed on every tick. It clears the wait only when the server last
            // answered not_active; busy, unsupported and other waits stay.
            if (planChecked)
            {
                planChecked = false;
                if (notActive)
                {
                    nextAttempt = DateTimeOffset.MinValue;
                }
            }

            // While waiting, no network call is made, but new events keep queueing.
            if (now < nextAttempt)
            {
                return;
            }

            // Status is posted only after every queued batch is accepted or dropped. A refused
            // batch ends the tick with nothing posted.
            if (!await FlushEventsAsync(email, now, cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            // For example, with no server interval and the hotspot Starting, status goes out at
            // least every minute; with the hotspot Off, every five minutes.
            var interval = serverInterval
                ?? (status.Hotspot.State is ReportedHotspotState.Starting or ReportedHotspotState.On
                    ? ActiveStatusInterval
                    : IdleStatusInterval);

            // Example: if the summary changes 4 s after a post, it waits for the first tick at
            // least 10 s after that post. A failed post leaves lastStatusPosted and summaryChanged
            // unchanged, so it is tried again.
            if (nudged
                || now - lastStatusPosted >= interval
                || (summaryChanged && now - lastStatusPosted >= MinimumStatusGap))
            {
                nudged = false;
                await PostStatusAsync(status, now, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            Volatile.Write(ref ticking, 0);
        }
    }

    /// <summary>
    /// Sets observation, the tracking fields, connectedKeys and lastSummary as it runs, so it must
    /// run exactly once per tick and in order.
    /// </summary>
    private (ComputerStatusReport Report, List<ComputerEvent> Events) Build(ComputerObservation current, DateTimeOffset now)
    {
        var snapshot = current.Snapshot;
        var events = new List<ComputerEvent>();
        observation = current;

        var blocked = current.LocalBlocks.Select(ToBlockedReport).ToArray();
        var hotspot = MapHotspot(snapshot.HotspotState);
        var hotspotOn = hotspot == ReportedHotspotState.On;
        var tunnel = MapTunnel(snapshot);
        var devices = current.Clients.Select(ToDeviceReport).ToArray();
        // Only online devices, keyed by hashed device key; when two clients share a key, the first
        // one wins.
        var online = devices
            .Where(d => d.Online)
            .GroupBy(d => d.DeviceKey)
            .ToDictionary(g => g.Key, g => g.First());

        var first = lastSummary is null;
        var wasOn = lastSummary?.Hotspot == ReportedHotspotState.On;
        var wasUp = lastSummary?.TunnelUp ?? false;
        // An Unhealthy tunnel counts as up only if it was up last tick with the same kind. On the
        // first tick, or after a change of kind, Unhealthy counts as down.
        var up = tunnel.State == ReportedTunnelState.Connected
            || (tunnel.State == ReportedTunnelState.Unhealthy && wasUp && lastSummary!.VpnKind == tunnel.Kind);

        // A change of kind while staying up yields both events. Example: up with one kind, then up
        // with another gives tunnel_down with the last error, then tunnel_up naming the new kind.
        if (!first && (wasUp != up || (up && lastSummary!.VpnKind != tunnel.Kind)))
        {
            if (wasUp)
            {
                events.Add(NewEvent(TunnelDownEvent, now, detail: snapshot.OpenVpn.LastError ?? snapshot.External.LastError));
            }

            if (up)
            {
                events.Add(NewEvent(TunnelUpEvent, now, detail: Describe(tunnel)));
            }
        }

        var vpnServer = up ? ComputerDetails.VpnServer(snapshot, tunnel) : null;
        // Needs the same kind up on both ticks and both server values known. For the External kind
        // the event carries no detail.
        if (!first && up && wasUp
            && lastSummary!.VpnKind == tunnel.Kind
            && lastSummary.VpnServer != null
            && vpnServer != null
            && lastSummary.VpnServer != vpnServer)
        {
            events.Add(NewEvent(VpnServerChangedEvent, now, detail: tunnel.Kind == ReportedVpnKind.External ? null : vpnServer));
        }

        if (up)
        {
            // A new run takes the tunnel's own connect time when it has one, otherwise now.
            if (first || !wasUp || lastSummary!.VpnKind != tunnel.Kind)
            {
                tunnelActiveSince = tunnel.ConnectedAtUtc ?? now;
            }
        }
        else
        {
            tunnelActiveSince = null;
        }

        // On the first tick the start time is recorded but no hotspot_on event is sent.
        if (hotspotOn && !wasOn)
        {
            hotspotOnSince = now;
            sharingConfirmed = false;
            if (!first)
            {
                events.Add(NewEvent(HotspotOnEvent, now, detail: current.NetworkName));
            }
        }

        // A hotspot that is On gives Sharing when protection is Ready. Otherwise it gives
        // KillSwitch if sharing was confirmed earlier in this session, or Starting if not. A
        // hotspot in any other state, Starting included, gives Off.
        var sharing = !hotspotOn
            ? ComputerSharingState.Off
            : snapshot.ProtectionState == ProtectionState.Ready
                ? ComputerSharingState.Sharing
                : sharingConfirmed
                    ? ComputerSharingState.KillSwitch
                    : ComputerSharingState.Starting;

        // sharing_restored follows a kill switch. sharing_started fires only on the first Ready
        // tick of a hotspot session, because sharingConfirmed is set just below. kill_switch fires
        // once when that state begins.
        if (!first && hotspotOn)
        {
            var previous = lastSummary!.Sharing;
            if (sharing == ComputerSharingState.Sharing && previous == ComputerSharingState.KillSwitch)
            {
                events.Add(NewEvent(SharingRestoredEvent, now));
            }
            else if (sharing == ComputerSharingState.Sharing && !sharingConfirmed)
            {
                events.Add(NewEvent(SharingStartedEvent, now, detail: Describe(tunnel)));
            }
            else if (sharing == ComputerSharingState.KillSwitch && previous != ComputerSharingState.KillSwitch)
            {
                events.Add(NewEvent(KillSwitchEvent, now, detail: snapshot.LastErrorSummary));
            }
        }

        if (sharing == ComputerSharingState.Sharing)
        {
            sharingConfirmed = true;
        }

        // Runs before lastSummary is replaced, so a disconnect can still take device data from the
        // previous tick.
        TrackDevices(first, online, devices, events, now);

        // Device disconnect events are added before hotspot_off. The error text is attached only
        // when the hotspot failed or was in kill switch.
        if (!hotspotOn && wasOn)
        {
            hotspotOnSince = null;
            sharingConfirmed = false;
            var reason = snapshot.HotspotState == HotspotOperationalState.Failed
                || lastSummary!.Sharing == ComputerSharingState.KillSwitch
                    ? snapshot.LastErrorSummary
                    : null;
            events.Add(NewEvent(HotspotOffEvent, now, detail: reason));
        }

        // Sorted so client order does not matter. Example: keyA with a control and blocked keyC
        // give "keyA=<control>|keyC". A device whose control is null is left out.
        var controlSignature =
            string.Join(';', devices
                .Where(d => d.Control != null)
                .Select(d => d.DeviceKey + "=" + d.Control)
                .Order(StringComparer.Ordinal))
            + "|"
            + string.Join(';', blocked
                .Select(b => b.DeviceKey)
                .Order(StringComparer.Ordinal));

        var summary = new Summary(hotspot, tunnel.Kind, up, sharing, online, vpnServer, controlSignature);
        // Server and traffic changes do not count as a summary change, and devices are compared by
        // key only.
        if (lastSummary is null
            || lastSummary.Hotspot != summary.Hotspot
            || lastSummary.VpnKind != summary.VpnKind
            || lastSummary.TunnelUp != summary.TunnelUp
            || lastSummary.Sharing != summary.Sharing
            || lastSummary.ControlSignature != summary.ControlSignature
            || !lastSummary.Devices.Keys.ToHashSet().SetEquals(summary.Devices.Keys))
        {
            summaryChanged = true;
        }

        lastSummary = summary;

        // Start times are sent only while the hotspot is on or the tunnel is up, and null
        // otherwise.
        var hotspotReport = new HotspotReport(hotspot, current.NetworkName, hotspotOn ? hotspotOnSince : null);
        var tunnelReport = tunnel with { ConnectedAtUtc = up ? tunnelActiveSince : null };

        var report = new ComputerStatusReport(now, appVersion, windowsVersion, sharing, hotspotReport, tunnelReport, devices)
        {
            WindowsName = windowsName,
            Architecture = architecture,
            VpnProtocol = up ? ComputerDetails.VpnProtocol(snapshot, tunnel) : null,
            WifiBand = hotspotOn ? current.WifiBand : null,
            BlockedDevices = blocked,
        };

        return (report, events);
    }

    /// <summary>
    /// Makes three passes: announce newly online devices, announce departures of announced ones,
    /// and settle pending devices that left before being named.
    /// </summary>
    private void TrackDevices(
        bool first,
        IReadOnlyDictionary<string, ConnectedDeviceReport> online,
        IReadOnlyList<ConnectedDeviceReport> all,
        List<ComputerEvent> events,
        DateTimeOffset now)
    {
        foreach (var (key, device) in online)
        {
            if (connectedKeys.Contains(key))
            {
                continue;
            }

            // On the first tick, devices already online are recorded silently.
            if (first)
            {
                connectedKeys.Add(key);
                continue;
            }

            // The connected event carries the first-seen time. Example: a device is seen at t with
            // a placeholder name; at the first tick at or after t+30 s it is announced with
            // whatever name it has, timestamped t.
            var seen = pendingConnected.TryGetValue(key, out var pending) ? pending.First : now;
            if (HasRealName(device) || now - seen >= DeviceNameWait)
            {
                pendingConnected.Remove(key);
                connectedKeys.Add(key);
                events.Add(NewEvent(DeviceConnectedEvent, seen, key, device.Name));
            }
            else
            {
                // The latest report is kept each tick, so a name learned later is used when the
                // device is announced.
                pendingConnected[key] = (seen, device);
            }
        }

        // Iterates over a copy because keys are removed inside the loop.
        foreach (var key in connectedKeys.ToArray())
        {
            if (online.ContainsKey(key))
            {
                continue;
            }

            connectedKeys.Remove(key);
            // Falls back to the previous tick's online entry. If neither source has the device,
            // the event has no name or usage.
            var device = FindDevice(all, key) ?? lastSummary?.Devices.GetValueOrDefault(key);
            events.Add(NewEvent(DeviceDisconnectedEvent, now, key, device?.Name, DescribeUsage(device)));
        }

        // A device that leaves before it is named still gets a connected event at its first-seen
        // time, then a disconnected one.
        foreach (var (key, pending) in pendingConnected.ToArray())
        {
            if (online.ContainsKey(key))
            {
                continue;
            }

            pendingConnected.Remove(key);
            var device = FindDevice(all, key) ?? pending.Report;
            events.Add(NewEvent(DeviceConnectedEvent, pending.First, key, device.Name));
            events.Add(NewEvent(DeviceDisconnectedEvent, now, key, device.Name, DescribeUsage(device)));
        }
    }

    private static ConnectedDeviceReport? FindDevice(IReadOnlyList<ConnectedDeviceReport> all, string key)
    {
        return all.FirstOrDefault(d => d.DeviceKey == key);
    }

    /// <summary>
    /// The usage text is download plus upload, formatted by FormatBytes.
    /// </summary>
    private static string? DescribeUsage(ConnectedDeviceReport? device)
    {
        if (device != null)
        {
            return "Transferred " + FormatBytes(device.BytesDown + device.BytesUp);
        }

        return null;
    }

    /// <summary>
    /// A name counts as real if, once trimmed, it is non-empty, is not the device's IP address, and
    /// is not in the placeholder set (both checks ignore case).
    /// </summary>
    internal static bool HasRealName(ConnectedDeviceReport device)
    {
        var name = device.Name?.Trim();
        return !string.IsNullOrEmpty(name)
            && !string.Equals(name, device.IpAddress, StringComparison.OrdinalIgnoreCase)
            && !PlaceholderDeviceNames.Contains(name);
    }

    /// <summary>
    /// The last-seen time falls back to the connect time when the client has none.
    /// </summary>
    private ConnectedDeviceReport ToDeviceReport(HotspotClient client)
    {
        var report = new ConnectedDeviceReport(
            hasher.KeyFor(client),
            client.DisplayName,
            string.IsNullOrWhiteSpace(client.IpAddress) ? null : client.IpAddress,
            client.IsOnline,
            client.ConnectedAt,
            client.LastSeenAt == default ? client.ConnectedAt : client.LastSeenAt,
            client.BytesDown,
            client.BytesUp,
            client.DownBitsPerSecond,
            client.UpBitsPerSecond,
            client.RoundTripMs)
        {
            DeviceType = ComputerDetails.DeviceType(client.DisplayName),
            MacVendor = ComputerDetails.MacVendor(client.MacAddress),
        };

        // Only the two listed control states are reported; any other value becomes null and so
        // stays out of the control signature.
        report = report with { Control = client.Control switch
        {
            ClientControl.Disconnected => DeviceControlKinds.Disconnected,
            ClientControl.Blocked => DeviceControlKinds.Blocked,
            _ => null,
        } };

        return report;
    }

    private BlockedDeviceReport ToBlockedReport(LocalBlock block)
    {
        return new BlockedDeviceReport(KeyForMac(block.MacAddress), block.Name, block.BlockedAt);
    }

    /// <summary>
    /// Builds a client holding only the MAC, so locally blocked entries get keys from the same
    /// hasher as live clients.
    /// </summary>
    private string KeyForMac(string macAddress)
    {
        return hasher.KeyFor(new HotspotClient(string.Empty, string.Empty, macAddress, default, false));
    }

    /// <summary>
    /// Without a callback, the rules are ignored. When several clients share a key, the online one
    /// is chosen, since true sorts first in a descending order.
    /// </summary>
    private void ApplyDeviceRules(IReadOnlyList<DeviceRule> rules)
    {
        if (deviceRulesReceived == null)
        {
            return;
        }

        var current = observation;
        var clients = (current?.Clients ?? Array.Empty<HotspotClient>())
            .GroupBy(c => hasher.KeyFor(c), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(c => c.IsOnline).First(), StringComparer.Ordinal);
        var blockedMacs = (current?.LocalBlocks ?? Array.Empty<LocalBlock>())
            .GroupBy(b => KeyForMac(b.MacAddress), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().MacAddress, StringComparer.Ordinal);

        // Null rules and rules with a blank key are dropped.
        var resolved = rules
            .Where(r => r != null && !string.IsNullOrWhiteSpace(r.DeviceKey))
            .Select(rule =>
            {
                clients.TryGetValue(rule.DeviceKey, out var client);
                var macAddress = !string.IsNullOrWhiteSpace(client?.MacAddress)
                    ? client!.MacAddress
                    : blockedMacs.GetValueOrDefault(rule.DeviceKey);
                // A target is set only for an online client: its MAC, else its IP address, else
                // its display name. For offline clients the target is null, while the MAC may
                // still come from a local block.
                var target = client != null && client.IsOnline
                    ? !string.IsNullOrWhiteSpace(client.MacAddress)
                        ? client.MacAddress
                        : !string.IsNullOrWhiteSpace(client.IpAddress)
                            ? client.IpAddress
                            : client.DisplayName
                    : null;
                return new ResolvedDeviceRule(rule.DeviceKey, rule.Kind, rule.Name, macAddress, target);
            })
            .ToList();

        // A failure in the callback is logged and does not fail the status post.
        try
        {
            deviceRulesReceived(resolved);
        }
        catch (Exception ex)
        {
            log?.Invoke("Device rules callback failed (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// The tunnel kinds are checked in a fixed order and the first one not Disconnected wins. The
    /// third kind reports no connect time, so its run starts at the tick it is first seen up.
    /// </summary>
    internal static TunnelReport MapTunnel(RuntimeSnapshot snapshot)
    {
        if (snapshot.External.ConnectionState != TunnelConnectionState.Disconnected)
        {
            return new TunnelReport(ReportedVpnKind.External, MapTunnelState(snapshot.External.ConnectionState), snapshot.External.ProviderName, snapshot.External.AttachedAt);
        }

        if (snapshot.OpenVpn.ConnectionState != TunnelConnectionState.Disconnected)
        {
            return new TunnelReport(ReportedVpnKind.OpenVpn, MapTunnelState(snapshot.OpenVpn.ConnectionState), null, snapshot.OpenVpn.ConnectedAt);
        }

        if (snapshot.WireGuard.ConnectionState != TunnelConnectionState.Disconnected)
        {
            return new TunnelReport(ReportedVpnKind.WireGuard, MapTunnelState(snapshot.WireGuard.ConnectionState), null, null);
        }

        return new TunnelReport(ReportedVpnKind.None, ReportedTunnelState.Disconnected, null, null);
    }

    private static string Describe(TunnelReport tunnel)
    {
        return tunnel.Kind switch
        {
            ReportedVpnKind.External => tunnel.ProviderName ?? "VPN",
            ReportedVpnKind.OpenVpn => "OpenVPN",
            ReportedVpnKind.WireGuard => "WireGuard",
            _ => "No VPN",
        };
    }

    /// <summary>
    /// Any state not listed is reported as Off.
    /// </summary>
    private static ReportedHotspotState MapHotspot(HotspotOperationalState state)
    {
        return state switch
        {
            HotspotOperationalState.Starting => ReportedHotspotState.Starting,
            HotspotOperationalState.On => ReportedHotspotState.On,
            HotspotOperationalState.Stopping => ReportedHotspotState.Stopping,
            HotspotOperationalState.Failed => ReportedHotspotState.Failed,
            HotspotOperationalState.Unsupported => ReportedHotspotState.Unsupported,
            _ => ReportedHotspotState.Off,
        };
    }

    private static ReportedTunnelState MapTunnelState(TunnelConnectionState state)
    {
        return state switch
        {
            TunnelConnectionState.Connecting => ReportedTunnelState.Connecting,
            TunnelConnectionState.Connected => ReportedTunnelState.Connected,
            TunnelConnectionState.Unhealthy => ReportedTunnelState.Unhealthy,
            _ => ReportedTunnelState.Disconnected,
        };
    }

    /// <summary>
    /// Each event gets a new Guid, which the queue uses to remove it after delivery. Blank detail
    /// becomes null.
    /// </summary>
    private static ComputerEvent NewEvent(string type, DateTimeOffset at, string? deviceKey = null, string? deviceName = null, string? detail = null)
    {
        return new ComputerEvent(Guid.NewGuid(), type, at, deviceKey, deviceName, string.IsNullOrWhiteSpace(detail) ? null : detail);
    }

    /// <summary>
    /// Each unit steps at a power of 1024. Example: 1536 gives "1.5 KB", and a negative count gives
    /// "0 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024L)
        {
            return $"{Math.Max(bytes, 0L)} B";
        }

        if (bytes < 1048576L)
        {
            return $"{bytes / 1024d:0.0} KB";
        }

        if (bytes < 1073741824L)
        {
            return $"{bytes / 1048576d:0.0} MB";
        }

        return $"{bytes / 1073741824d:0.00} GB";
    }

    /// <summary>
    /// Example: 250 queued events go out as batches of 100, 100 and 50 when all succeed. Returns
    /// false only when a refusal stops the flush.
    /// </summary>
    private async Task<bool> FlushEventsAsync(string email, DateTimeOffset now, CancellationToken cancellationToken)
    {
        while (true)
        {
            var batch = queue.Peek(email, BatchSize);
            if (batch.Count == 0)
            {
                return true;
            }

            // Peek does not remove events, so a failed call leaves the batch queued for a later
            // attempt.
            var call = await api.PostAsync<object>(EventsPath, new ComputerEventBatch(batch), cancellationToken).ConfigureAwait(false);
            if (call.Ok)
            {
                queue.Remove(batch.Select(e => e.Id));
                ResetBackoff();
                continue;
            }

            // The server rejected the batch itself, so it is dropped and the next batch is tried.
            if (call.Status is HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity)
            {
                queue.Remove(batch.Select(e => e.Id));
                log?.Invoke($"Dropped {batch.Count} computer events rejected by the server ({call.Code}).");
                continue;
            }

            HandleRefusal(call, now);
            return false;
        }
    }

    /// <summary>
    /// Example: a NextReportSeconds of 10 becomes 30 s, 3600 becomes 30 min, and a missing value
    /// returns to the hotspot-based interval.
    /// </summary>
    private async Task PostStatusAsync(ComputerStatusReport report, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var call = await api.PostAsync<ComputerStatusResponse>(StatusPath, report, cancellationToken).ConfigureAwait(false);
        if (call.Ok)
        {
            lastStatusPosted = now;
            summaryChanged = false;
            serverInterval = call.Value?.NextReportSeconds is int seconds
                ? Clamp(TimeSpan.FromSeconds(seconds), MinimumServerInterval, MaximumServerInterval)
                : null;
            ResetBackoff();

            if (call.Value?.RecheckPlan == true)
            {
                NotifyPlanMayHaveChanged();
            }

            var rules = call.Value?.DeviceRules;
            if (rules != null)
            {
                ApplyDeviceRules(rules);
            }

            return;
        }

        // A rejected snapshot is treated as sent, so the same snapshot is not re-sent on every
        // tick.
        if (call.Status is HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity)
        {
            lastStatusPosted = now;
            summaryChanged = false;
            Report("status rejected (" + call.Code + ")");
            return;
        }

        HandleRefusal(call, now);
    }

    private void NotifyPlanMayHaveChanged()
    {
        try
        {
            planMayHaveChanged?.Invoke();
        }
        catch (Exception ex)
        {
            log?.Invoke("Plan callback failed (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Called after any accepted post. The recovery message is logged only if a problem had been
    /// logged before.
    /// </summary>
    private void ResetBackoff()
    {
        backoff = BackoffStart;
        nextAttempt = DateTimeOffset.MinValue;
        refusedToken = null;
        notActive = false;
        if (lastProblem != null)
        {
            lastProblem = null;
            log?.Invoke(LogPrefix + "delivery recovered.");
        }
    }

    private void HandleRefusal<T>(ApiCall<T> call, DateTimeOffset now)
    {
        HandleRefusal(call.Status, call.Code, now);
    }

    /// <summary>
    /// The checks run in order: unsupported, busy or server error, not_active, then any other
    /// refusal. Only the last two record the token, so a new session token can lift them early.
    /// </summary>
    private void HandleRefusal(HttpStatusCode status, string? code, DateTimeOffset now)
    {
        if (status is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented)
        {
            nextAttempt = now + UnsupportedRetry;
            Report($"not supported by the server (HTTP {(int)status}); retrying in {UnsupportedRetry.TotalMinutes:0} min with {queue.Count} events pending.");
            return;
        }

        // The current backoff is used before it doubles. Example: a third busy reply in a row
        // waits 120 s and leaves 240 s for the next one.
        if (code == BusyCode || status == HttpStatusCode.TooManyRequests || (int)status >= 500)
        {
            nextAttempt = now + backoff;
            Report($"server unavailable ({code}); retrying in {backoff.TotalSeconds:0} s.");
            backoff = Clamp(backoff * 2, BackoffStart, BackoffCap);
            return;
        }

        if (code == NotActiveCode)
        {
            // The plan callback runs only when this state begins, not on each repeated not_active
            // reply.
            var firstTime = !notActive;
            nextAttempt = now + NotActiveRetry;
            refusedToken = session.Token;
            notActive = true;
            if (firstTime)
            {
                NotifyPlanMayHaveChanged();
            }

            Report($"paused ({code}); retrying in {NotActiveRetry.TotalMinutes:0} min or after the plan is checked.");
            return;
        }

        nextAttempt = now + RefusedRetry;
        refusedToken = session.Token;
        Report($"refused ({code}); retrying in {RefusedRetry.TotalMinutes:0} min.");
    }

    /// <summary>
    /// Example: "server unavailable (server_busy)" and "server unavailable (x)" share one key, so
    /// only the first is logged until the key changes or ResetBackoff clears it.
    /// </summary>
    private void Report(string message)
    {
        var key = message.Split('(')[0];
        if (lastProblem == key)
        {
            return;
        }

        lastProblem = key;
        log?.Invoke(LogPrefix + message);
    }

    /// <summary>
    /// Returns min when the value is below it and max when it is above.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max)
    {
        if (value < min)
        {
            return min;
        }

        return value > max ? max : value;
    }

    /// <summary>
    /// Cancels the lifetime token, which ends the loop and any call made with that token.
    /// </summary>
    public void Dispose()
    {
        lifetime.Cancel();
    }

    /// <summary>
    /// Previous-tick state that Build compares against. Devices also feeds the disconnect fallback
    /// in TrackDevices.
    /// </summary>
    private sealed record Summary(
        ReportedHotspotState Hotspot,
        ReportedVpnKind VpnKind,
        bool TunnelUp,
        ComputerSharingState Sharing,
        IReadOnlyDictionary<string, ConnectedDeviceReport> Devices,
        string? VpnServer = null,
        string ControlSignature = "");
}
