using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using Platform.WindowsInterop.Processes;
using Service.OpenVpn.Profiles;
using Shared.Contracts;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace Platform.WindowsInterop.OpenVpn;

[ExcludeFromCodeCoverage(Justification = "Launches openvpn.exe and binds loopback listeners.")]
public sealed class OpenVpnProcessAdapter : IOpenVpnTunnelAdapter, IDisposable
{
    /// <summary>
    /// Serialises Connect, Disconnect, Dispose and GetStatus. The management handlers never take
    /// it, so the fields they write are volatile or go through Volatile.
    /// </summary>
    private readonly object gate = new();
    private Process? process;
    private ChildProcessJob? job;
    private OpenVpnManagementClient? management;
    private OpenVpnProfile? activeProfile;
    private string? workingDirectory;
    private volatile string? activeProfileId;
    private volatile string? currentState;
    private volatile string? assignedAddress;
    private volatile string? adapterName;
    private volatile string? lastError;
    // True once OpenVPN has acted on 'hold release' - a "> STATE:" line always follows a release,
    // so until one arrives the >HOLD we see is a *stale* hold left over from a launch that died
    // early (see the race note on IsRestartHold).
    private volatile bool startedConnecting;
    // When the current state was first reported, for telling a server that never answers apart
    // from one that is merely taking its time.
    private long stateEnteredAt;
    private DateTimeOffset? connectedAt;
    private ManualResetEventSlim? connectedSignal;
    private OpenVpnCredentials? credentials;

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(75);
    private static readonly TimeSpan HoldReleaseGrace = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// How long OpenVPN is given to get all the way to CONNECTED when the profile names exactly
    /// one server.
    ///
    /// A remote whose address does not resolve fails in seconds - "not known" is definite, not a
    /// timing matter - so that path still rejects a dead profile promptly. But a remote that does
    /// not *answer* cannot be told apart from one that is slow or was once up: the address still
    /// resolves - usually to a shared CDN edge, so the target looks reachable from the app - and
    /// the handshake simply times out.
    ///
    /// A file listing several remotes gets the full 75 s, because "that one is down" is exactly
    /// what the pool is for, and refusing it early would defeat it.
    /// </summary>
    internal static readonly TimeSpan NoAnswerTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Shown when a single-server profile's server never comes back. Names the thing the user can
    /// actually do - this file can be out of date - and says how to find out, because nothing on
    /// the client side can tell a gone server from a broken profile or a firewall.
    /// </summary>
    internal const string NoAnswerReason =
        "The VPN server didn't answer, so the VPN was not turned on. This file may be out of date, or its server may be down."
        + " Download a fresh file from your VPN provider, or try another server.";

    /// <summary>
    /// Shown when OpenVPN is left on hold and nothing releases it.
    ///
    /// This is typically seen while OpenVPN's network driver is still finishing its setup after
    /// installation; restarting Windows helps where retrying the Connect button may not.
    /// </summary>
    private const string NeverStartedReason =
        "OpenVPN started but never began connecting to your VPN server. Click Connect to try again."
        + " If it keeps happening right after installing TetherNode, restart Windows once"
        + ": OpenVPN's network driver may still be finishing its setup.";

    public OpenVpnStatus Connect(OpenVpnProfile profile, OpenVpnCredentials? suppliedCredentials)
    {
        ArgumentNullException.ThrowIfNull(profile);

        lock (gate)
        {
            Teardown();

            // Only the username is checked; an empty password is passed on as it is.
            if (profile.RequiresCredentials && (suppliedCredentials is null || string.IsNullOrWhiteSpace(suppliedCredentials.Username)))
            {
                return Failed(profile, "This profile uses 'auth-user-pass'. Enter a username and password first.");
            }

            var located = OpenVpnLocator.Locate();
            if (!located.Found)
            {
                return Failed(profile, located.Error);
            }

            // Stored before launching because OpenVPN asks for credentials later, through
            // AnswerPasswordChallenge on the management thread.
            credentials = suppliedCredentials;
            activeProfile = profile;
            activeProfileId = profile.Id;
            ResetAttempt();

            try
            {
                var status = Launch(profile, located.ExecutablePath);
                // Only a launch that never began connecting is retried, so a Connect makes at most
                // two launches. A failure after connecting began (auth, fatal, silent server) is
                // returned as it is.
                if (status.ConnectionState != TunnelConnectionState.Connected && !startedConnecting)
                {
                    // OpenVPN never started connecting, so the attempt failed before the server
                    // was ever reached. A fresh process often connects cleanly; retry once before
                    // admitting defeat.
                    Record("OpenVPN never began connecting; retrying once");
                    Teardown();
                    // Clears startedConnecting and currentState so the second launch is judged on
                    // its own messages; the null state also makes the first new STATE restamp
                    // stateEnteredAt.
                    ResetAttempt();
                    status = Launch(profile, located.ExecutablePath);
                }

                return status;
            }
            catch (Exception exception)
            {
                // Stops anything the failed launch already started, such as the process or job,
                // before reporting.
                Teardown();
                return Failed(profile, "Failed to start OpenVPN: " + exception.Message);
            }
        }
    }

    private void ResetAttempt()
    {
        currentState = null;
        assignedAddress = null;
        adapterName = null;
        lastError = null;
        connectedAt = null;
        startedConnecting = false;
    }

    /// <summary>
    /// Waits for OpenVPN to reach a state we can act on.
    ///
    /// While OpenVPN has not yet acted on the release at all, 'hold release' is sent again every
    /// few seconds, up to three times. After that the wait runs to the overall deadline, giving up
    /// early only when a single-server profile's server has plainly stopped answering.
    /// </summary>
    private bool WaitForOutcome(bool singleServer)
    {
        // The deadline is fixed before the release loop, so up to three 5 s re-release waits (15
        // s) come out of the same 75 s budget.
        var deadline = DateTimeOffset.UtcNow + ConnectTimeout;
        const int releaseAttempts = 3;

        for (var attempt = 0; attempt < releaseAttempts && !startedConnecting; attempt++)
        {
            if (connectedSignal!.Wait(HoldReleaseGrace))
            {
                return true;
            }

            if (startedConnecting)
            {
                break;
            }

            Record("OpenVPN has not acted on 'hold release'; sending it again");
            management?.Send("hold release");
        }

        TimeSpan remaining;
        do
        {
            remaining = deadline - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return false;
            }

            // Waited on in short slices rather than in one go, so the server going silent can be
            // noticed without giving up on a connection that is about to come up.
            var slice = remaining < TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1);
            if (connectedSignal!.Wait(slice))
            {
                return true;
            }

            // TickCount64 is monotonic, so clock changes cannot shorten or stretch this. Example:
            // state entered at 10 000 ms, now 31 000 ms gives 21 s, past the 20 s limit. Before
            // any STATE line currentState is null, so a stale stamp never counts as silence.
            var inState = TimeSpan.FromMilliseconds(Environment.TickCount64 - Volatile.Read(ref stateEnteredAt));
            if (singleServer && ServerIsSilent(currentState, inState))
            {
                Record(
                    $"no answer from the VPN server after {inState.TotalSeconds:0} s in state '{currentState}'; giving up");
                lastError = NoAnswerReason;
                // Returns "settled" rather than timed out, so Launch reports NoAnswerReason
                // instead of the generic timeout text.
                return true;
            }
        }
        while (true);
    }

    /// <summary>
    /// True once a single-server profile's server has plainly stopped answering.
    ///
    /// A connection without an exact destination cannot say so itself: OpenVPN stays in
    /// <c>TCP_CONNECT</c> and then <c>WAIT</c> for the whole of its retry budget and reports
    /// nothing, so only work outside the adapter can tell these four outcomes apart -
    ///     remote unreachable    fails at once with "SIGUSR1[soft,init_instance]"
    ///     remote not known      fails at once with "SIGHUP[soft,init_instance]"
    ///     remote refuses it     "Connection refused, restarting"
    ///     remote not answering  none of those - the only one going 20 000 ms+
    /// Only the last is taken as final: "unreachable" may mean a VPN address that is up once the
    /// tunnel exists, and a refusal may be a brief restart.
    /// </summary>
    internal static bool ServerIsSilent(string? state, TimeSpan inState)
        => (state == "WAIT" || state == "TCP_CONNECT") && inState >= NoAnswerTimeout;

    /// <summary>
    /// True when the profile names exactly one server, so that a server that never answers is
    /// final. An unreadable profile counts as naming several, so it is given the full wait.
    /// </summary>
    private static bool NamesOneServer(OpenVpnProfile profile)
    {
        try
        {
            // A profile with no remote line counts as single-server too (0 <= 1).
            return OpenVpnConfigParser.Parse(profile.ConfigText).Remotes.Count <= 1;
        }
        catch
        {
            return false;
        }
    }

    private OpenVpnStatus Launch(OpenVpnProfile profile, string executablePath)
    {
        workingDirectory = CreateWorkingDirectory(profile.Id);

        var managementPassword = GenerateManagementPassword();
        var managementPasswordFile = Path.Combine(workingDirectory, "mgmt.txt");
        // OpenVPN reads this password through the launch config. The file is deleted again in
        // Teardown.
        File.WriteAllText(managementPasswordFile, managementPassword + Environment.NewLine);

        var logFile = Path.Combine(workingDirectory, "openvpn.log");
        // Binds port 0 to get a free loopback port from the OS, then releases it for OpenVPN to
        // bind as its management port.
        var port = ReserveLoopbackPort();

        // The driver is not chosen per profile; the profile's own setting (or OpenVPN's default)
        // applies.
        const string? driver = null;

        var managedConfig = OpenVpnLaunchConfigBuilder.Build(
            profile.ConfigText,
            profile.SourceDirectory,
            new OpenVpnLaunchConfigBuilder.Options(port, managementPasswordFile, logFile, profile.RequiresCredentials, driver));

        var launchConfig = Path.Combine(workingDirectory, "launch.ovpn");
        File.WriteAllText(launchConfig, managedConfig);

        // Record every TAP/OpenVPN adapter now, while none of them is the ones OpenVPN is about to
        // create, so their addresses can be ruled out when the new adapter is worked out.
        var adaptersBefore = SnapshotOpenVpnAdapters();

        Record($"launching {executablePath} with management port {port}, driver={driver ?? "config default"}");

        var startInfo = new ProcessStartInfo(executablePath)
        {
            Arguments = $"--config \"{launchConfig}\"",
            // The profile's own directory, not the scratch one, so files the profile refers to by
            // a relative path resolve beside it. Falls back to the scratch folder for a directory
            // that no longer exists.
            WorkingDirectory = Directory.Exists(profile.SourceDirectory) ? profile.SourceDirectory : workingDirectory,
            CreateNoWindow = true,
            UseShellExecute = false,
        };

        process = Process.Start(startInfo) ?? throw new InvalidOperationException("Process.Start returned no process.");
        // If the job cannot be created or assigned, the launch still goes ahead; that is only
        // logged.
        job = ChildProcessJob.TryCreate(Record);
        if (job is null || !job.TryAssign(process))
        {
            Record("openvpn.exe is NOT tied to this process; if TetherNode is killed the tunnel will stay up unattended");
        }
        // Created before the handlers are attached at the lines below, so any early message can
        // Set it.
        connectedSignal = new ManualResetEventSlim(false);

        management = new OpenVpnManagementClient(managementPassword, Record);
        management.MessageReceived += OnManagementMessage;
        management.Closed += OnManagementClosed;

        if (!management.TryConnect(port, TimeSpan.FromSeconds(15)))
        {
            // A fast exit before we can connect is either an instant crash or a management password
            // that disagrees with the file we wrote.
            var earlyExit = ReadLogTail(logFile);
            Teardown();
            return Failed(profile, "OpenVPN did not start: " + (earlyExit ?? "the management interface never accepted a connection"));
        }

        if (!management.WaitUntilAuthenticated(TimeSpan.FromSeconds(15)))
        {
            var earlyExit = ReadLogTail(logFile);
            Teardown();
            return Failed(profile, "OpenVPN control channel handshake failed: " + (earlyExit ?? "the management interface rejected the app's password"));
        }

        // Ask for state notifications and byte counts, then let OpenVPN leave its initial hold.
        management.Send("state on");
        management.Send("bytecount 5");
        management.Send("hold release");

        var singleServer = NamesOneServer(profile);

        var settled = WaitForOutcome(singleServer);
        if (!settled || !string.Equals(currentState, "CONNECTED", StringComparison.Ordinal))
        {
            // The two fast outcomes are reported by OpenVPN itself and must not be overwritten:
            // a profile pointed at no known server used to arrive here as "timed out after 75s"
            // with nothing left to explain it.
            var reason = lastError
                      ?? (startedConnecting ? null : NeverStartedReason)
                      ?? ReadLogTail(logFile)
                      ?? (settled
                            ? $"OpenVPN stopped in state '{currentState ?? "unknown"}'"
                            : $"timed out after {ConnectTimeout.TotalSeconds:0}s in state '{currentState ?? "unknown"}'");
            Teardown();
            return Failed(profile, reason);
        }

        adapterName = ResolveAdapterName(assignedAddress, adaptersBefore, TimeSpan.FromSeconds(15));
        if (adapterName is null)
        {
            var reportedAddress = assignedAddress ?? "not reported";
            var reason = "the tunnel reached CONNECTED (address " + reportedAddress + ") but no Windows adapter picked"
                       + " that address up, so hotspot traffic cannot be routed through it."
                       + " Adapters seen: " + DescribeOpenVpnAdapters();
            Teardown();
            return Failed(profile, reason);
        }

        // When the adapter was found as the new one, OpenVPN reported no address, so it is read
        // from the adapter for GetStatus's health check.
        assignedAddress ??= FindAdapterAddress(adapterName);
        connectedAt = DateTimeOffset.UtcNow;

        Record($"connected: adapter='{adapterName}' address={assignedAddress}");

        return new OpenVpnStatus(TunnelConnectionState.Connected, profile.Id, adapterName, assignedAddress, connectedAt, true, null);
    }

    /// <summary>
    /// True when a hold is new information rather than an echo.
    ///
    /// Before OpenVPN has started connecting, a hold is the initial one, which the 'hold release'
    /// already sent (and re-sent by <see cref="WaitForOutcome"/>) covers. Once a STATE line or a
    /// password request has been seen, a further hold means OpenVPN restarted and is waiting to be
    /// released again.
    /// </summary>
    internal static bool IsRestartHold(OpenVpnManagementMessage message, bool startedConnecting)
        => message.Kind == OpenVpnManagementMessageKind.Hold && startedConnecting;

    private void OnManagementMessage(OpenVpnManagementMessage message)
    {
        // Computed before startedConnecting is updated below, so a hold only counts as a restart
        // when connecting had already begun before this message; the first STATE or password line
        // cannot turn its own hold into a restart.
        var fresh = IsRestartHold(message, startedConnecting);

        if (message.Kind is OpenVpnManagementMessageKind.State or OpenVpnManagementMessageKind.PasswordNeeded)
        {
            startedConnecting = true;
        }

        if (fresh)
        {
            Record(
                $"OpenVPN restarted and is holding ({message.Detail}); releasing it so it reconnects");
            management?.Send("hold release");
            // A restart hold changes no state and no error; it only releases OpenVPN again.
            return;
        }

        switch (message.Kind)
        {
            case OpenVpnManagementMessageKind.State:
                // The clock restarts only on a change of state, so repeated WAIT lines do not
                // reset the 20 s no-answer count.
                if (!string.Equals(currentState, message.State, StringComparison.Ordinal))
                {
                    Volatile.Write(ref stateEnteredAt, Environment.TickCount64);
                }

                currentState = message.State;

                // An empty address keeps the one reported earlier.
                if (message.LocalAddress is { Length: > 0 } address)
                {
                    assignedAddress = address;
                }

                if (string.Equals(message.State, "CONNECTED", StringComparison.Ordinal))
                {
                    // Clears any reason left by an earlier RECONNECTING, so a recovered tunnel
                    // reports no error.
                    lastError = null;
                    connectedSignal?.Set();
                }
                else if (string.Equals(message.State, "EXITING", StringComparison.Ordinal))
                {
                    // ??= keeps a more specific reason already set, such as an auth failure,
                    // rather than the generic exit text.
                    lastError ??= DescribeExit(message.Description);
                    connectedSignal?.Set();
                }
                else if (string.Equals(message.State, "RECONNECTING", StringComparison.Ordinal))
                {
                    // RECONNECTING does not wake the waiter, because OpenVPN tries again by
                    // itself. The reason is kept in case the wait ends without CONNECTED, and
                    // CONNECTED clears it.
                    lastError = DescribeExit(message.Description);
                }

                break;

            case OpenVpnManagementMessageKind.PasswordNeeded:
                AnswerPasswordChallenge(message);
                break;

            case OpenVpnManagementMessageKind.PasswordVerificationFailed:
                lastError = string.Equals(message.Detail, "Auth", StringComparison.OrdinalIgnoreCase)
                    ? "Authentication failed: the VPN server rejected the username or password."
                    : $"Authentication failed for '{message.Detail}'.";
                connectedSignal?.Set();
                break;

            case OpenVpnManagementMessageKind.Fatal:
                lastError = "OpenVPN reported a fatal error: " + message.Detail;
                connectedSignal?.Set();
                break;
        }
    }

    /// <summary>
    /// OpenVPN asking for credentials through the management channel. Only an 'Auth' challenge is
    /// answered - any other name is a challenge from the user's key file (typically private-key
    /// passphrases), which this adapter does not yet supply a way to collect.
    /// </summary>
    private void AnswerPasswordChallenge(OpenVpnManagementMessage message)
    {
        // A challenge with no name is treated as the username/password one.
        var realm = message.Detail ?? "Auth";

        if (string.Equals(realm, "Auth", StringComparison.OrdinalIgnoreCase))
        {
            if (credentials is null)
            {
                lastError = "The VPN server asked for a username and password, but none were entered.";
                connectedSignal?.Set();
                return;
            }

            // Username first, then password, both under the same challenge name.
            management?.SendUsername(realm, credentials.Username);
            management?.SendPassword(realm, credentials.Password);
            return;
        }

        lastError = $"This profile's '{realm}' is passphrase-protected, which is not supported yet."
                  + " Remove the passphrase from the key file, or use a profile that authenticates"
                  + " with a username and password.";
        connectedSignal?.Set();
    }

    private void OnManagementClosed()
    {
        // ??= keeps any earlier, more specific reason. Setting EXITING makes GetStatus report
        // Unhealthy.
        lastError ??= "The OpenVPN process exited unexpectedly.";
        currentState = "EXITING";
        connectedSignal?.Set();
    }

    public OpenVpnStatus GetStatus()
    {
        // Monitor rather than lock: a connect holds the gate for the whole launch, which can take
        // over a minute, and a status query must not wait for it.
        if (!Monitor.TryEnter(gate))
        {
            // While a Connect holds the gate, this reports Connecting from the volatile fields
            // only. connectedAt is not volatile, so it is left out.
            return new OpenVpnStatus(TunnelConnectionState.Connecting, activeProfileId, adapterName, assignedAddress, null, false, lastError);
        }

        try
        {
            if (activeProfile is null)
            {
                return OpenVpnStatus.Disconnected;
            }

            var profileId = activeProfile.Id;

            if (process is null || process.HasExited)
            {
                return new OpenVpnStatus(TunnelConnectionState.Disconnected, profileId, null, null, connectedAt, false, lastError ?? "The OpenVPN process is no longer running.");
            }

            if (!string.Equals(currentState, "CONNECTED", StringComparison.Ordinal))
            {
                // Reaching here means the process is still running. A null state means no STATE
                // line has arrived since launch.
                var state = currentState switch
                {
                    null or "EXITING" => TunnelConnectionState.Unhealthy,
                    _ => TunnelConnectionState.Connecting,
                };
                return new OpenVpnStatus(state, profileId, adapterName, assignedAddress, connectedAt, false, lastError);
            }

            // CONNECTED alone is not taken as healthy; the adapter must still be Up and hold the
            // tunnel address.
            var healthy = HasAddress(adapterName, assignedAddress);
            return new OpenVpnStatus(
                healthy ? TunnelConnectionState.Connected : TunnelConnectionState.Unhealthy,
                profileId,
                adapterName,
                assignedAddress,
                connectedAt,
                healthy,
                healthy ? null : "The OpenVPN adapter no longer holds its tunnel address.");
        }
        finally
        {
            Monitor.Exit(gate);
        }
    }

    public OpenVpnStatus Disconnect()
    {
        lock (gate)
        {
            Teardown();
            // Without an active profile GetStatus returns Disconnected. Credentials are dropped,
            // so a later Connect must supply them again.
            activeProfile = null;
            activeProfileId = null;
            credentials = null;
            lastError = null;
            return OpenVpnStatus.Disconnected;
        }
    }

    private void Teardown()
    {
        // Without a delivered SIGTERM the process gets only 1 s to exit before it is killed,
        // instead of 8 s.
        var signalled = false;
        if (management is not null)
        {
            // Unsubscribe ahead of the SIGTERM below: the OpenVPN exit this triggers must not
            // overwrite lastError with a teardown artefact.
            management.MessageReceived -= OnManagementMessage;
            management.Closed -= OnManagementClosed;
            try
            {
                signalled = management.Send("signal SIGTERM");
            }
            catch
            {
            }
        }

        if (process is not null)
        {
            try
            {
                var exitWait = signalled ? (int)ShutdownTimeout.TotalMilliseconds : 1000;
                if (!process.WaitForExit(exitWait))
                {
                    Record("OpenVPN did not exit after SIGTERM; killing it");
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(3000);
                }
            }
            catch
            {
            }

            try
            {
                process.Dispose();
            }
            catch
            {
            }

            process = null;
        }

        try
        {
            job?.Dispose();       // Closing the job handle is what KILLS the tree, should anything have survived
        }
        catch
        {
        }
        job = null;

        try
        {
            management?.Dispose();
        }
        catch
        {
        }
        management = null;

        // Disposed only after the handlers are detached and the client is disposed, since the
        // handlers Set this signal.
        connectedSignal?.Dispose();
        connectedSignal = null;

        // lastError and activeProfile are left alone, so GetStatus and Failed can still report why
        // the last attempt ended; ResetAttempt and Disconnect clear them.
        currentState = null;
        assignedAddress = null;
        adapterName = null;
        connectedAt = null;

        // The launch file names the config's referenced files; mgmt.txt holds the management password.
        DeleteIfPresent(workingDirectory, "launch.ovpn");
        DeleteIfPresent(workingDirectory, "mgmt.txt");
    }

    public void Dispose()
    {
        lock (gate)
        {
            Teardown();
        }
    }

    /// <summary>
    /// Reported as Unhealthy rather than Disconnected. Setting lastError lets GetStatus repeat the
    /// reason afterwards.
    /// </summary>
    private OpenVpnStatus Failed(OpenVpnProfile profile, string reason)
    {
        lastError = reason;
        Record("connect failed: " + reason);
        return new OpenVpnStatus(TunnelConnectionState.Unhealthy, profile.Id, null, null, null, false, reason);
    }

    private static string DescribeExit(string? description) => description switch
    {
        "auth-failure" => "The VPN server rejected the username or password.",
        "tls-error" => "TLS negotiation with the VPN server failed. Check the profile's certificates.",
        "connection-reset" => "The VPN server reset the connection.",
        "init_instance" => "OpenVPN failed to initialise the tunnel adapter.",
        "SIGTERM" or "SIGINT" => "The OpenVPN tunnel was stopped.",
        null or "" => "The OpenVPN tunnel stopped.",
        _ => "The OpenVPN tunnel stopped: " + description,
    };

    /// <summary>
    /// Waits for the adapter OpenVPN creates, and names it.
    ///
    /// When OpenVPN reported the tunnel address, the Up adapter holding that address is ours.
    ///
    /// Otherwise the *new* adapter is. The baseline is what makes that safe: comparing against it
    /// means an adapter that existed before - a second, idle TAP-Windows, say - is not taken for
    /// the one that was just created, however OpenVPN chose to name its own.
    /// </summary>
    internal static string? ResolveAdapterName(string? address, IReadOnlyDictionary<string, string?> baseline, TimeSpan timeout)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;

        while (true)
        {
            if (address is not null)
            {
                // Any Up adapter holding the address is accepted, not only ones that look like
                // OpenVPN adapters. An exception here is not caught and reaches Connect's catch.
                var byAddress = FindAdapterByAddress(address);
                if (byAddress is not null) { return byAddress; }
            }
            else
            {
                var snapshot = SnapshotOpenVpnAdapters();

                // The adapter OpenVPN created: an OpenVPN adapter holding an address we did not
                // find before. Waiting for a *new name* too would rule out an adapter that came
                // back under the same name after a drop.
                var fresh = snapshot
                    .Where(entry => entry.Value is not null
                                    && (!baseline.TryGetValue(entry.Key, out var before) || before != entry.Value))
                    .Select(entry => entry.Key)
                    .ToArray();

                // Two or more fresh adapters are ambiguous, so none is chosen and polling
                // continues until the timeout.
                if (fresh.Length == 1)
                {
                    return fresh[0];
                }

                // Failing that, a single OpenVPN adapter holding an address is taken as ours - it
                // may have come back with the address it held before. The wait is bounded by the
                // timeout, then matches nothing.
                var addressed = snapshot.Where(entry => entry.Value is not null).ToArray();
                // Used only when nothing is fresh, so a fresh adapter always wins over one that
                // kept its old address.
                if (fresh.Length == 0 && addressed.Length == 1)
                {
                    return addressed[0].Key;
                }
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                return null;
            }

            // Polls every 500 ms, about 30 checks within a 15 s timeout.
            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Every TAP/OpenVPN adapter that exists right now, each with the IPv4 address it currently
    /// holds (<c>null</c> when it is not Up or holds none yet).
    /// </summary>
    private static Dictionary<string, string?> SnapshotOpenVpnAdapters()
    {
        // Names compare case-insensitively, as the adapter-name lookups elsewhere do.
        var snapshot = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!IsOpenVpnAdapter(adapter))
                {
                    continue;
                }

                // Only the first IPv4 address is recorded. An adapter that is not Up is recorded
                // with null.
                snapshot[adapter.Name] = adapter.OperationalStatus == OperationalStatus.Up
                    ? adapter.GetIPProperties().UnicastAddresses.FirstOrDefault(IsIpv4)?.Address.ToString()
                    : null;
            }
        }
        catch
        {
        }

        return snapshot;
    }

    /// <summary>A plain-text account of the OpenVPN adapters on this machine, for failure text only.</summary>
    private static string DescribeOpenVpnAdapters()
    {
        var snapshot = SnapshotOpenVpnAdapters();
        return snapshot.Count == 0
            ? "none"
            : string.Join(", ", snapshot.Select(entry => entry.Key + "=" + (entry.Value ?? "no IPv4")));
    }

    private static string? FindAdapterAddress(string adapterName)
    {
        try
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(adapter => adapter.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase));
            return adapter?.GetIPProperties().UnicastAddresses.FirstOrDefault(IsIpv4)?.Address.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static string? FindAdapterByAddress(string address)
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(adapter => adapter.OperationalStatus == OperationalStatus.Up
                && adapter.GetIPProperties().UnicastAddresses.Any(unicast => IsIpv4(unicast) && unicast.Address.ToString() == address))?.Name;
    }

    private static bool HasAddress(string? adapter, string? address)
    {
        if (adapter is null || address is null)
        {
            return false;
        }

        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(candidate =>
                candidate.Name.Equals(adapter, StringComparison.OrdinalIgnoreCase)
                && candidate.OperationalStatus == OperationalStatus.Up
                && candidate.GetIPProperties().UnicastAddresses.Any(unicast => IsIpv4(unicast) && unicast.Address.ToString() == address));
        }
        catch
        {
            return false;
        }
    }

    private static bool IsIpv4(UnicastIPAddressInformation unicast) => unicast.Address.AddressFamily == AddressFamily.InterNetwork;

    public static bool IsOpenVpnAdapter(NetworkInterface adapter)
        => adapter.Description.Contains("TAP-Windows", StringComparison.OrdinalIgnoreCase)
           || adapter.Description.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase)
           || adapter.Description.Contains("Data Channel Offload", StringComparison.OrdinalIgnoreCase)
           || adapter.Name.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase);

    private static string CreateWorkingDirectory(string profileId)
    {
        var directory = Path.Combine(AppPaths.DataDirectory, "openvpn", profileId);
        Directory.CreateDirectory(directory);
        return directory;
    }

    private static string GenerateManagementPassword()
    {
        // 24 random bytes give 32 Base64 characters with no '=' padding. Dropping '+' and '/'
        // leaves at most 32 letters and digits.
        var bytes = RandomNumberGenerator.GetBytes(24);
        return Convert.ToBase64String(bytes).Replace("+", "", StringComparison.Ordinal)
                                            .Replace("/", "", StringComparison.Ordinal)
                                            .Replace("=", "", StringComparison.Ordinal);
    }

    private static int ReserveLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string? ReadLogTail(string logFile)
    {
        try
        {
            if (!File.Exists(logFile))
            {
                return null;
            }

            // ReadWrite sharing lets the log be read while OpenVPN may still have it open.
            using var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            var content = reader.ReadToEnd();
            var lines = content.Split('\n')
                               .Select(line => line.Trim())
                               .Where(line => line.Length > 0 && !line.Contains("MANAGEMENT:", StringComparison.Ordinal))
                               .ToArray();

            if (lines.Length == 0)
            {
                return null;
            }

            // Surface the last recognisable failure lines when there are any; otherwise the last two lines.
            var interesting = lines.Where(line => line.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
                                                  || line.Contains("FATAL", StringComparison.OrdinalIgnoreCase)
                                                  || line.Contains("Cannot", StringComparison.OrdinalIgnoreCase)
                                                  || line.Contains("failed", StringComparison.OrdinalIgnoreCase))
                                   .TakeLast(3)
                                   .ToArray();

            // Up to three failure-looking lines, otherwise the last two lines, joined with " | ".
            return string.Join(" | ", interesting.Length > 0 ? interesting : lines.TakeLast(2));
        }
        catch
        {
            return null;
        }
    }

    private static void DeleteIfPresent(string? directory, string fileName)
    {
        if (directory is null)
        {
            return;
        }

        try
        {
            File.Delete(Path.Combine(directory, fileName));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Never throws: a failed write to the debug log is ignored, so logging cannot break a connect
    /// or teardown.
    /// </summary>
    internal static void Record(string message)
    {
        try
        {
            File.AppendAllText(
                Path.Combine(AppPaths.DataDirectory, "openvpn-debug.log"),
                $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
