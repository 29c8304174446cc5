/*
 * Launches a real openvpn process per test and drives OpenVpnManagementClient against its
 * management port. StartOpenVpn writes a CA, a password file and a launch file into the temporary
 * folder and returns the management port. The client then connects and authenticates, and Next
 * waits for particular message kinds while skipping others. Dispose kills still-running processes
 * before the folder is deleted.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Platform.WindowsInterop.OpenVpn;

namespace TetherNode.Tests.Platform;

/// <summary>
/// Debian's openvpn (installed by .ci/run), started on the launch file the app builds from a
/// profile, on 127.0.0.1 only: its server is a closed loopback port, "dev null" needs no tunnel
/// device, and the profile's own management line and login file are replaced by the app's.
/// </summary>
public sealed class OpenVpnManagementClientTests : IDisposable
{
    /// <summary>
    /// One timeout serves for connecting, for authenticating and for each awaited message.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    readonly string folder = Directory.CreateTempSubdirectory("openvpn-test").FullName;
    readonly List<Process> started = [];

    [Fact]
    public void Client_authenticates_releases_the_hold_answers_credentials_and_follows_the_states()
    {
        var port = StartOpenVpn("right-password");
        using var client = new OpenVpnManagementClient("right-password", _ => { });
        var messages = new BlockingCollection<OpenVpnManagementMessage>();
        var closed = new ManualResetEventSlim();
        // BlockingCollection.Add fits the event's handler shape, so every message the client
        // raises is queued for Next.
        client.MessageReceived += messages.Add;
        client.Closed += closed.Set;

        Assert.True(client.TryConnect(port, Wait));
        Assert.True(client.WaitUntilAuthenticated(Wait));
        // The first message expected after authentication is the hold, before any command is sent.
        Next(messages, OpenVpnManagementMessageKind.Hold);

        // State notifications are switched on before the hold is released, so the TCP_CONNECT and
        // RECONNECTING changes are not missed.
        Assert.True(client.Send("state on"));
        Assert.True(client.Send("hold release"));
        Assert.Equal("Auth", Next(messages, OpenVpnManagementMessageKind.PasswordNeeded).Detail);
        // The username holds double quotes and the password a backslash, characters that need
        // escaping on a management command line.
        client.SendUsername("Auth", "user \"one\"");
        client.SendPassword("Auth", @"pa\ss");

        // The server port is closed, so the attempt fails and OpenVPN restarts.
        Assert.Equal("TCP_CONNECT", Next(messages, OpenVpnManagementMessageKind.State).State);
        var reconnecting = Next(messages, OpenVpnManagementMessageKind.State);
        Assert.Equal(("RECONNECTING", "connection-failed"), (reconnecting.State, reconnecting.Description));

        Assert.True(client.Send("signal SIGTERM"));
        Assert.Equal("EXITING", Next(messages, OpenVpnManagementMessageKind.State).State);
        Assert.True(closed.Wait(Wait));
        // Once the connection has closed, Send reports failure instead of throwing.
        Assert.False(client.Send("state"));
    }

    [Fact]
    public void A_wrong_management_password_is_refused()
    {
        var port = StartOpenVpn("right-password");
        using var client = new OpenVpnManagementClient("wrong-password", _ => { });

        Assert.True(client.TryConnect(port, Wait));
        // The TCP connection opens, but the password is rejected, so authentication never
        // completes within the wait.
        Assert.False(client.WaitUntilAuthenticated(Wait));
    }

    /// <summary>
    /// Takes messages until one of the given kind arrives and discards the rest. Each wait is the
    /// time left to a single deadline.
    /// </summary>
    static OpenVpnManagementMessage Next(BlockingCollection<OpenVpnManagementMessage> messages, OpenVpnManagementMessageKind kind)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (messages.TryTake(out var message, deadline - DateTime.UtcNow))
        {
            if (message.Kind == kind)
            {
                return message;
            }
        }

        throw new TimeoutException($"no {kind} message from openvpn");
    }

    int StartOpenVpn(string managementPassword)
    {
        // The CA only has to exist for the profile's ca line. Its key is disposed once the PEM is
        // written.
        using (var key = RSA.Create(2048))
        {
            var ca = new CertificateRequest("CN=test-ca", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            File.WriteAllText(Path.Combine(folder, "ca.pem"), ca.ExportCertificatePem());
        }

        var passwordFile = Path.Combine(folder, "mgmt.txt");
        File.WriteAllText(passwordFile, managementPassword + "\n");
        // Both the management port and the remote port come from FreeLoopbackPort. The remote's
        // listener is already stopped, so connections to it are refused.
        var port = FreeLoopbackPort();
        var profile = $"client\ndev null\nproto tcp-client\nremote 127.0.0.1 {FreeLoopbackPort()}\nca ca.pem\nauth-user-pass saved-login.txt\nverb 3\nmanagement 127.0.0.1 1 none\n";
        var launch = Path.Combine(folder, "launch.ovpn");
        File.WriteAllText(launch, OpenVpnLaunchConfigBuilder.Build(profile, folder,
            new OpenVpnLaunchConfigBuilder.Options(port, passwordFile, Path.Combine(folder, "openvpn.log"), RequiresCredentials: true, Driver: null)));

        // Tracked so Dispose can end the process.
        started.Add(Process.Start(new ProcessStartInfo("openvpn", $"--config \"{launch}\"") { UseShellExecute = false })!);
        return port;
    }

    /// <summary>
    /// Binding to port 0 lets the system choose a free port. It is released before returning, so
    /// another socket could take it before openvpn binds.
    /// </summary>
    static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        foreach (var process in started)
        {
            if (!process.HasExited)
            {
                process.Kill();
            }

            // Waiting after Kill lets the process let go of the folder's files before the delete.
            process.WaitForExit();
        }

        Directory.Delete(folder, recursive: true);
    }
}
