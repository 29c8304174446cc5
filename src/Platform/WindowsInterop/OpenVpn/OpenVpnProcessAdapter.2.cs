using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Platform.WindowsInterop.Processes;
using Service.OpenVpn.Profiles;
using Shared.Contracts;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace Platform.WindowsInterop.OpenVpn;

/// <summary>
/// Drives an OpenVPN process for a profile the user already has. OpenVPN runs as its own process
/// and is controlled over its management interface, so the process can be stopped
/// deterministically on disconnect and its exit is known.
/// </summary>
/// <remarks>
/// One adapter holds one tunnel at a time: connecting tears down any previous tunnel first.
/// </remarks>
public sealed class OpenVpnProcessAdapter : IOpenVpnTunnelAdapter, IDisposable
{
    /// <summary>
    /// Generous because a first connection can spend much of this setting up the tunnel driver
    /// before OpenVPN reaches its own network setup.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(75);

    /// <summary>
    /// How long to wait after 'hold release' before concluding OpenVPN has not acted on it and
    /// sending it again.
    /// </summary>
    private static readonly TimeSpan HoldReleaseGrace = TimeSpan.FromSeconds(5);

    /// <summary>How long OpenVPN gets to exit after 'signal SIGTERM'.</summary>
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(8);

    private const string NeverStartedReason =
        "OpenVPN started but never began connecting to your VPN server. Click Connect to try " +
        "again. If it keeps happening right after installing TetherNode, restart Windows once: " +
        "OpenVPN's network driver may still be finishing its setup.";

    private readonly object gate = new();

    private Process? process;
    private ChildProcessJob? job;
    private OpenVpnManagementClient? management;
    private OpenVpnProfile? activeProfile;
    private string? workingDirectory;

    // Written from the management worker thread and read by GetStatus, so these are volatile
    // rather than relying on gate (which GetStatus uses only with a TryEnter and a fallback).
    private volatile string? activeProfileId;
    private volatile string? currentState;
    private volatile string? assignedAddress;
    private volatile string? adapterName;
    private volatile string? lastError;
    private volatile bool startedConnecting;
    private DateTimeOffset? connectedAt;
    private ManualResetEventSlim? connectedSignal;
    private OpenVpnCredentials? credentials;

    public OpenVpnStatus Connect(OpenVpnProfile profile, OpenVpnCredentials? suppliedCredentials)
    {
        ArgumentNullException.ThrowIfNull(profile);

        lock (gate)
        {
            Teardown();

            if (profile.RequiresCredentials && (suppliedCredentials is null || string.IsNullOrWhiteSpace(suppliedCredentials.Username)))
            {
                return Failed(profile, "This profile uses 'auth-user-pass'. Enter a username and password first.");
            }

            OpenVpnLocator.Result located = OpenVpnLocator.Locate();
            if (!located.Found)
            {
                return Failed(profile, located.Error!);
            }

            credentials = suppliedCredentials;
            activeProfile = profile;
            activeProfileId = profile.Id;
            ResetAttempt();

            try
            {
                OpenVpnStatus status = Launch(profile, located.ExecutablePath!);

                // OpenVPN never tried to reach the server. Give it exactly one fresh go of the
                // same kind before reporting a failure. A second attempt is only ever made for
                // that case - a timeout, a refused connection or a rejected login all still fail
                // on the first try.
                if (status.ConnectionState != TunnelConnectionState.Connected && !startedConnecting)
                {
                    Record("OpenVPN never began connecting; retrying once");
                    Teardown();
                    ResetAttempt();
                    status = Launch(profile, located.ExecutablePath!);
                }

                return status;
            }
            catch (Exception exception)
            {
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
    /// Waits for OpenVPN's verdict, re-issuing 'hold release' unless it shows it started.
    /// Returns true when the connect signal was set within the whole budget.
    /// </summary>
    private bool WaitForOutcome()
    {
        DateTimeOffset deadline = DateTimeOffset.UtcNow + ConnectTimeout;

        // The loop stops re-sending once any state or password message has arrived, since a
        // repeated 'hold release' is only meant for an OpenVPN that ignored the first. At most
        // three extra sends happen, spaced by HoldReleaseGrace, so about 15 seconds of the
        // 75-second budget go to them.
        for (int attempt = 0; attempt < 3 && !startedConnecting; attempt++)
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

        // The final wait uses whatever is left of the budget measured from the start, not a fresh
        // 75 seconds. If the retries already used it all, the wait is zero and only reports
        // whether the signal is set now.
        TimeSpan remaining = deadline - DateTimeOffset.UtcNow;
        return connectedSignal!.Wait(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
    }

    private OpenVpnStatus Launch(OpenVpnProfile profile, string executablePath)
    {
        workingDirectory = CreateWorkingDirectory(profile.Id);
        string managementPassword = GenerateManagementPassword();
        string managementPasswordFile = Path.Combine(workingDirectory, "mgmt.txt");

        // Management interface authentication is a password *file* as its second argument.
        File.WriteAllText(managementPasswordFile, managementPassword + Environment.NewLine);

        string logFile = Path.Combine(workingDirectory, "openvpn.log");
        // The port is only known to be free at the moment the listener stops. Another process
        // could take it before OpenVPN binds, which would show up as a failed TryConnect below.
        int managementPort = ReserveLoopbackPort();

        // No driver override: OpenVPN uses what the profile's config asks for.
        string? dataChannelOffloadDriver = null;

        string launchConfig = OpenVpnLaunchConfigBuilder.Build(
            profile.ConfigText,
            profile.SourceDirectory,
            new OpenVpnLaunchConfigBuilder.Options(managementPort, managementPasswordFile, logFile, profile.RequiresCredentials, dataChannelOffloadDriver));

        string launchConfigFile = Path.Combine(workingDirectory, "launch.ovpn");
        File.WriteAllText(launchConfigFile, launchConfig);

        // The snapshot must be taken before OpenVPN starts. Otherwise the adapter it brings up
        // would already be in the baseline and the diff in ResolveAdapterName would find nothing
        // new.
        Dictionary<string, string?> baseline = SnapshotOpenVpnAdapters();

        Record($"launching {executablePath} with management port {managementPort}, driver={dataChannelOffloadDriver ?? "config default"}");

        ProcessStartInfo startInfo = new(executablePath)
        {
            Arguments = "--config \"" + launchConfigFile + "\"",
            WorkingDirectory = Directory.Exists(profile.SourceDirectory) ? profile.SourceDirectory : workingDirectory,
            CreateNoWindow = true,
            UseShellExecute = false,
        };

        process = Process.Start(startInfo) ?? throw new InvalidOperationException("Process.Start returned no process.");

        // Tie the tunnel to this process's lifetime. Without this a tunnel TetherNode opened
        // outlives a crash or a killed service and stays up with no supervised owner.
        job = ChildProcessJob.TryCreate(Record);
        if (job is null || !job.TryAssign(process))
        {
            Record("openvpn.exe is NOT tied to this process; if TetherNode is killed the tunnel will stay up unattended");
        }

        // This is a new event per launch. Teardown disposes the previous one, and the handlers use
        // ?. because it is null between attempts.
        connectedSignal = new ManualResetEventSlim(false);

        management = new OpenVpnManagementClient(managementPassword, Record);
        management.MessageReceived += OnManagementMessage;
        management.Closed += OnManagementClosed;

        if (!management.TryConnect(managementPort, TimeSpan.FromSeconds(15)))
        {
            // OpenVPN can exit before its management port ever opens. Surface why.
            string? earlyError = ReadLogTail(logFile) ?? "the management interface never accepted a connection";
            Teardown();
            return Failed(profile, "OpenVPN did not start: " + earlyError);
        }

        // The connect above only proves the port is listening. Prove the channel is live
        // end-to-end before subscribing to state or releasing the hold, so a hung OpenVPN
        // surfaces here rather than as a connect timeout.
        if (!management.WaitUntilAuthenticated(TimeSpan.FromSeconds(15)))
        {
            string? handshakeError = ReadLogTail(logFile) ?? "the management interface rejected the app's password";
            Teardown();
            return Failed(profile, "OpenVPN control channel handshake failed: " + handshakeError);
        }

        // 'state on' must come before 'hold release' so that no state change (including CONNECTED)
        // happens before the subscription.
        management.Send("state on");
        management.Send("bytecount 5");

        // Release the hold so OpenVPN starts connecting.
        management.Send("hold release");

        bool reached = WaitForOutcome();

        if (!reached || !string.Equals(currentState, "CONNECTED", StringComparison.Ordinal))
        {
            // The order of the reasons matters. An error OpenVPN reported wins, then the
            // never-started explanation, then the log tail, and only then a generic message. The
            // never-started text takes priority over the log because in that case the log rarely
            // names the cause.
            string? reason = lastError
                ?? (startedConnecting ? null : NeverStartedReason)
                ?? ReadLogTail(logFile)
                ?? (reached ? "OpenVPN stopped in state '" + (currentState ?? "unknown") + "'" : $"timed out after {ConnectTimeout.TotalSeconds:0}s in state '{currentState ?? "unknown"}'");

            Teardown();
            return Failed(profile, reason);
        }

        // CONNECTED alone does not say which Windows adapter carries the tunnel. The assigned
        // address identifies it, and only an adapter that really holds that address is usable.
        // If none turns up, fail honestly instead of reporting a dead tunnel as connected.
        adapterName = ResolveAdapterName(assignedAddress, baseline, TimeSpan.FromSeconds(15));

        if (adapterName is null)
        {
            string detail = "the tunnel reached CONNECTED (address " + (assignedAddress ?? "not reported") + ") but no Windows adapter picked that address up, so hotspot traffic cannot be routed through it. Adapters seen: " + DescribeOpenVpnAdapters();
            Teardown();
            return Failed(profile, detail);
        }

        // ResolveAdapterName may have found the adapter through the snapshot fallback with no
        // reported address. In that case the address is read from the adapter, so GetStatus has
        // something to check it against.
        assignedAddress ??= FindAdapterAddress(adapterName);
        connectedAt = DateTimeOffset.UtcNow;
        Record("connected: adapter='" + adapterName + "' address=" + assignedAddress);

        return new OpenVpnStatus(TunnelConnectionState.Connected, profile.Id, adapterName, assignedAddress, connectedAt, true, null);
    }

    /// <summary>
    /// This runs on the management client's thread while Connect holds gate. It therefore never
    /// takes the lock, and communicates only through the volatile fields and connectedSignal.
    /// </summary>
    private void OnManagementMessage(OpenVpnManagementMessage message)
    {
        // A state change or a password prompt shows OpenVPN acted on 'hold release'.
        if (message.Kind is OpenVpnManagementMessageKind.State or OpenVpnManagementMessageKind.PasswordNeeded)
        {
            startedConnecting = true;
        }

        switch (message.Kind)
        {
            case OpenVpnManagementMessageKind.State:
                currentState = message.State;

                // State messages can carry the tunnel address, which is authoritative for
                // resolving which Windows adapter belongs to this session.
                if (!string.IsNullOrEmpty(message.LocalAddress))
                {
                    assignedAddress = message.LocalAddress;
                }

                // Both CONNECTED and EXITING set the signal. WaitForOutcome only says that a
                // verdict arrived, and the caller checks currentState to tell which one.
                if (string.Equals(message.State, "CONNECTED", StringComparison.Ordinal))
                {
                    connectedSignal?.Set();
                }
                else if (string.Equals(message.State, "EXITING", StringComparison.Ordinal))
                {
                    // ??= keeps a more specific error, such as an authentication failure, that
                    // arrived before EXITING.
                    lastError ??= DescribeExit(message.Description);
                    connectedSignal?.Set();
                }
                else if (string.Equals(message.State, "RECONNECTING", StringComparison.Ordinal))
                {
                    // OpenVPN retries on its own; just remember why it dropped.
                    lastError = DescribeExit(message.Description);
                }

                break;

            case OpenVpnManagementMessageKind.PasswordNeeded:
                AnswerPasswordChallenge(message);
                break;

            case OpenVpnManagementMessageKind.PasswordVerificationFailed:
                lastError = string.Equals(message.Detail, "Auth", StringComparison.OrdinalIgnoreCase)
                    ? "Authentication failed: the VPN server rejected the username or password."
                    : "Authentication failed for '" + message.Detail + "'.";
                connectedSignal?.Set();
                break;

            case OpenVpnManagementMessageKind.Fatal:
                lastError = "OpenVPN reported a fatal error: " + message.Detail;
                connectedSignal?.Set();
                break;
        }
    }

    private void AnswerPasswordChallenge(OpenVpnManagementMessage message)
    {
        // "Auth" is the ordinary user-name/password prompt. Anything else is a passphrase.
        string passphraseName = message.Detail ?? "Auth";

        if (string.Equals(passphraseName, "Auth", StringComparison.OrdinalIgnoreCase))
        {
            if (credentials is null)
            {
                lastError = "The VPN server asked for a username and password, but none were entered.";
                connectedSignal?.Set();
                return;
            }

            // The username and password go under the same prompt name that OpenVPN asked for.
            management?.SendUsername(passphraseName, credentials.Username);
            management?.SendPassword(passphraseName, credentials.Password);
        }
        else
        {
            // A passphrase the user cannot type from this screen. Failing here is better than
            // sending an empty one.
            lastError = "This profile's '" + passphraseName + "' is passphrase-protected, which is not supported yet. Remove the passphrase from the key file, or use a profile that authenticates with a username and password.";
            connectedSignal?.Set();
        }
    }

    private void OnManagementClosed()
    {
        // ??= keeps whatever error explained the exit. This handler also fires once the channel
        // drops after a fatal message.
        lastError ??= "The OpenVPN process exited unexpectedly.";
        currentState = "EXITING";
        connectedSignal?.Set();
    }

    public OpenVpnStatus GetStatus()
    {
        // GetStatus must never stall behind a connect in progress, so use a non-blocking lock
        // attempt with a fallback.
        if (!Monitor.TryEnter(gate))
        {
            return new OpenVpnStatus(TunnelConnectionState.Connecting, activeProfileId, adapterName, assignedAddress, null, false, lastError);
        }

        try
        {
            if (activeProfile is null)
            {
                return OpenVpnStatus.Disconnected;
            }

            string profileId = activeProfile.Id;

            // HasExited is checked before currentState because a process that died without a final
            // state message would otherwise still look CONNECTED.
            if (process is null || process.HasExited)
            {
                return new OpenVpnStatus(TunnelConnectionState.Disconnected, profileId, null, null, connectedAt, false, lastError ?? "The OpenVPN process is no longer running.");
            }

            if (!string.Equals(currentState, "CONNECTED", StringComparison.Ordinal))
            {
                // No state at all, or OpenVPN exiting, is unhealthy; anything else is still on
                // its way up.
                TunnelConnectionState state = currentState is null or "EXITING"
                    ? TunnelConnectionState.Unhealthy
                    : TunnelConnectionState.Connecting;

                return new OpenVpnStatus(state, profileId, adapterName, assignedAddress, connectedAt, false, lastError);
            }

            // OpenVPN's management state is the authority on whether the tunnel is up, but the
            // adapter can lose its address while OpenVPN still reports CONNECTED, and reporting
            // that as healthy would announce a gateway that cannot route.
            bool addressStillPresent = HasAddress(adapterName, assignedAddress);

            return new OpenVpnStatus(
                addressStillPresent ? TunnelConnectionState.Connected : TunnelConnectionState.Unhealthy,
                profileId,
                adapterName,
                assignedAddress,
                connectedAt,
                addressStillPresent,
                addressStillPresent ? null : "The OpenVPN adapter no longer holds its tunnel address.");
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
            // Teardown leaves the profile and credentials in place, because Connect calls it
            // between attempts. Only Disconnect clears them.
            activeProfile = null;
            activeProfileId = null;
            credentials = null;
            lastError = null;
            return OpenVpnStatus.Disconnected;
        }
    }

    /// <summary>
    /// Asks OpenVPN to leave, waits for it, and falls back to killing the process tree.
    /// </summary>
    private void Teardown()
    {
        // If the SIGTERM could not be sent, only one second is allowed before killing the process,
        // rather than the full ShutdownTimeout.
        bool asked = false;

        if (management is not null)
        {
            // The handlers are removed first so that the channel closing during shutdown does not
            // overwrite lastError or currentState through OnManagementClosed.
            management.MessageReceived -= OnManagementMessage;
            management.Closed -= OnManagementClosed;

            try
            {
                asked = management.Send("signal SIGTERM");
            }
            catch
            {
            }
        }

        if (process is not null)
        {
            try
            {
                int grace = asked ? (int)ShutdownTimeout.TotalMilliseconds : 1000;
                if (!process.WaitForExit(grace))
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

        // Release the job that ties openvpn.exe to this process.
        try
        {
            job?.Dispose();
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

        // Teardown runs under gate, and the handlers have been unsubscribed above, so disposing
        // the signal here cannot race with a Set from the management thread.
        connectedSignal?.Dispose();
        connectedSignal = null;

        currentState = null;
        assignedAddress = null;
        adapterName = null;
        connectedAt = null;

        // The launch config and the management password live in these files; do not leave them behind.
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
    /// Every failure is reported as Unhealthy rather than Disconnected, and the reason is kept in
    /// lastError so a later GetStatus can show it.
    /// </summary>
    private OpenVpnStatus Failed(OpenVpnProfile profile, string reason)
    {
        lastError = reason;
        Record("connect failed: " + reason);
        return new OpenVpnStatus(TunnelConnectionState.Unhealthy, profile.Id, null, null, null, false, reason);
    }

    private static string DescribeExit(string? description)
    {
        return description switch
        {
            "auth-failure" => "The VPN server rejected the username or password.",
            "SIGTERM" or "SIGINT" => "The OpenVPN tunnel was stopped.",
            "tls-error" => "TLS negotiation with the VPN server failed. Check the profile's certificates.",
            "connection-reset" => "The VPN server reset the connection.",
            "init_instance" => "OpenVPN failed to initialise the tunnel adapter.",
            "" or null => "The OpenVPN tunnel stopped.",
            _ => "The OpenVPN tunnel stopped: " + description,
        };
    }

    // ------------------------------------------------------------ adapter discovery

    /// <summary>
    /// Finds the Windows adapter OpenVPN brought up for this tunnel.
    /// When the assigned address is known it stays firmly in charge: an adapter holding that
    /// address is the tunnel, full stop. Snapshot-diffing is only a fallback for when the
    /// management interface reported no address, and even then refuses an ambiguous answer
    /// rather than guessing.
    /// </summary>
    internal static string? ResolveAdapterName(string? address, IReadOnlyDictionary<string, string?> baseline, TimeSpan timeout)
    {
        DateTimeOffset deadline = DateTimeOffset.UtcNow + timeout;

        while (true)
        {
            if (address is not null)
            {
                // The address is what OpenVPN was assigned for this session, so the adapter
                // holding it is unambiguous. No snapshot fallback.
                string? byAddress = FindAdapterByAddress(address);
                if (byAddress is not null)
                {
                    return byAddress;
                }
            }
            else
            {
                Dictionary<string, string?> current = SnapshotOpenVpnAdapters();

                // An adapter that gained or changed its address since launch belongs to this session.
                string[] created = current
                    .Where(entry => entry.Value is not null && (!baseline.TryGetValue(entry.Key, out string? before) || before != entry.Value))
                    .Select(entry => entry.Key)
                    .ToArray();

                if (created.Length == 1)
                {
                    return created[0];
                }

                // Failing that, a single OpenVPN adapter holding an address is taken as the tunnel.
                KeyValuePair<string, string?>[] addressed = current.Where(entry => entry.Value is not null).ToArray();
                // This fallback applies only when nothing changed. If two adapters changed, the
                // result is left ambiguous and the loop waits again rather than picking one.
                if (created.Length == 0 && addressed.Length == 1)
                {
                    return addressed[0].Key;
                }
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                return null;
            }

            // The loop polls every 500 ms until the deadline. It always makes at least one check,
            // even with a zero timeout.
            Thread.Sleep(500);
        }
    }

    /// <summary>Every OpenVPN/Wintun adapter on the box and its IPv4 address, null while the adapter is down.</summary>
    private static Dictionary<string, string?> SnapshotOpenVpnAdapters()
    {
        Dictionary<string, string?> snapshot = new(StringComparer.OrdinalIgnoreCase);

        try
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (IsOpenVpnAdapter(adapter))
                {
                    // Only the first IPv4 address per adapter is recorded, so an adapter holding
                    // several counts as changed only when the first one changes.
                    snapshot[adapter.Name] = adapter.OperationalStatus == OperationalStatus.Up
                        ? adapter.GetIPProperties().UnicastAddresses.FirstOrDefault(IsIpv4)?.Address.ToString()
                        : null;
                }
            }
        }
        catch
        {
        }

        return snapshot;
    }

    private static string DescribeOpenVpnAdapters()
    {
        Dictionary<string, string?> snapshot = SnapshotOpenVpnAdapters();
        return snapshot.Count == 0
            ? "none"
            : string.Join(", ", snapshot.Select(entry => entry.Key + "=" + (entry.Value ?? "no IPv4")));
    }

    private static string? FindAdapterAddress(string adapterName)
    {
        try
        {
            NetworkInterface? adapter = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(candidate => candidate.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase));

            return adapter?.GetIPProperties().UnicastAddresses.FirstOrDefault(IsIpv4)?.Address.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The adapter that is up and currently carries this IPv4 address.</summary>
    private static string? FindAdapterByAddress(string address)
    {
        return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(adapter =>
            adapter.OperationalStatus == OperationalStatus.Up &&
            adapter.GetIPProperties().UnicastAddresses.Any(unicast => IsIpv4(unicast) && unicast.Address.ToString() == address))?.Name;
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
                candidate.Name.Equals(adapter, StringComparison.OrdinalIgnoreCase) &&
                candidate.OperationalStatus == OperationalStatus.Up &&
                candidate.GetIPProperties().UnicastAddresses.Any(unicast => IsIpv4(unicast) && unicast.Address.ToString() == address));
        }
        catch
        {
            return false;
        }
    }

    private static bool IsIpv4(UnicastIPAddressInformation unicast) => unicast.Address.AddressFamily == AddressFamily.InterNetwork;

    public static bool IsOpenVpnAdapter(NetworkInterface adapter)
    {
        return adapter.Description.Contains("TAP-Windows", StringComparison.OrdinalIgnoreCase) ||
               adapter.Description.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase) ||
               adapter.Description.Contains("Data Channel Offload", StringComparison.OrdinalIgnoreCase) ||
               adapter.Name.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------ files and net

    /// <summary>Scratch space for the launch config, the management password and the log.</summary>
    private static string CreateWorkingDirectory(string profileId)
    {
        string directory = Path.Combine(AppPaths.DataDirectory, "openvpn", profileId);
        Directory.CreateDirectory(directory);
        return directory;
    }

    private static string GenerateManagementPassword()
    {
        byte[] randomBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(24);
        // Removing '+', '/' and '=' keeps the password free of characters that could need quoting
        // in the password file. 24 bytes give 32 Base64 characters, slightly fewer after the
        // removal.
        return Convert.ToBase64String(randomBytes)
            .Replace("+", string.Empty, StringComparison.Ordinal)
            .Replace("/", string.Empty, StringComparison.Ordinal)
            .Replace("=", string.Empty, StringComparison.Ordinal);
    }

    private static int ReserveLoopbackPort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string? ReadLogTail(string logFile)
    {
        const int lines = 2;

        try
        {
            if (!File.Exists(logFile))
            {
                return null;
            }

            using FileStream stream = new(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using StreamReader reader = new(stream);

            // MANAGEMENT: lines are excluded because they describe the control channel itself and
            // would crowd out the real cause.
            string[] all = reader.ReadToEnd()
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.Contains("MANAGEMENT:", StringComparison.Ordinal))
                .ToArray();

            if (all.Length == 0)
            {
                return null;
            }

            // Prefer the last error-looking lines; otherwise show the end of the log.
            string[] interesting = all
                .Where(line => line.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("FATAL", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("Cannot", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("failed", StringComparison.OrdinalIgnoreCase))
                .TakeLast(3)
                .ToArray();

            return string.Join(" | ", interesting.Length > 0 ? interesting : all.TakeLast(lines));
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

    /// <summary>Appends an OpenVPN-adapter diagnostic line.</summary>
    internal static void Record(string message)
    {
        try
        {
            // Every failure is swallowed, so diagnostics can never break a connect or a teardown.
            File.AppendAllText(
                Path.Combine(AppPaths.DataDirectory, "openvpn-debug.log"),
                $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
