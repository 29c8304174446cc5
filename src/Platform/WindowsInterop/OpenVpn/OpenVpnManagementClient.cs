using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Platform.WindowsInterop.OpenVpn;

/// <summary>
/// The app's end of OpenVPN's management interface on a loopback port. OpenVPN opens it with an
/// "ENTER PASSWORD:" prompt (no line end), which is answered with the management password; every
/// line after that is read on a background thread and raised as a message. Closed is raised once,
/// when OpenVPN ends the connection, it breaks or the password is refused.
/// </summary>
public sealed class OpenVpnManagementClient : IDisposable
{
    private const string PasswordPrompt = "ENTER PASSWORD:";

    private readonly string managementPassword;
    private readonly Action<string> log;
    private readonly object writeGate = new();
    private readonly ManualResetEventSlim authenticated = new(false);
    private readonly ManualResetEventSlim ended = new(false);
    private TcpClient? client;
    private StreamWriter? writer;
    private Thread? reader;
    private volatile bool disposed;

    public OpenVpnManagementClient(string managementPassword, Action<string> log)
    {
        this.managementPassword = managementPassword;
        this.log = log;
    }

    public event Action<OpenVpnManagementMessage>? MessageReceived;

    public event Action? Closed;

    /// <summary>
    /// Connects to 127.0.0.1:<paramref name="port"/>, retrying while OpenVPN has not yet opened
    /// it, and starts the reader.
    /// </summary>
    public bool TryConnect(int port, TimeSpan timeout)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        while (!disposed)
        {
            var attempt = new TcpClient();
            try
            {
                attempt.Connect(IPAddress.Loopback, port);
                client = attempt;
                var stream = attempt.GetStream();
                writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                reader = new Thread(() => ReadLoop(stream)) { IsBackground = true, Name = "openvpn-management" };
                reader.Start();
                log($"management: connected on port {port}");
                return true;
            }
            catch (SocketException)
            {
                attempt.Dispose();
                if (DateTimeOffset.UtcNow >= deadline)
                {
                    log($"management: nothing listening on port {port} after {timeout.TotalSeconds:0} s");
                    return false;
                }

                Thread.Sleep(200);
            }
        }

        return false;
    }

    /// <summary>
    /// True once OpenVPN has accepted the management password; false when it asked for it again,
    /// closed the connection or did not answer in time.
    /// </summary>
    public bool WaitUntilAuthenticated(TimeSpan timeout)
    {
        WaitHandle.WaitAny([authenticated.WaitHandle, ended.WaitHandle], timeout);
        return authenticated.IsSet;
    }

    /// <summary>
    /// Writes one command line. False when not connected or the write failed.
    /// </summary>
    public bool Send(string command)
    {
        lock (writeGate)
        {
            if (writer is null || ended.IsSet)
            {
                return false;
            }

            try
            {
                writer.WriteLine(command);
                return true;
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                log($"management: could not send '{command.Split(' ')[0]}' ({exception.Message})");
                return false;
            }
        }
    }

    public void SendUsername(string realm, string username)
        => Send($"username {Quote(realm)} {Quote(username)}");

    public void SendPassword(string realm, string password)
        => Send($"password {Quote(realm)} {Quote(password)}");

    /// <summary>
    /// A management argument in double quotes, with backslash and quote escaped as OpenVPN's
    /// parser expects.
    /// </summary>
    private static string Quote(string value)
        => "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";

    private void ReadLoop(NetworkStream stream)
    {
        var pending = new StringBuilder();
        var promptAnswered = false;
        var buffer = new char[4096];
        try
        {
            using var text = new StreamReader(stream, new UTF8Encoding(false));
            int read;
            while ((read = text.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (var index = 0; index < read; index++)
                {
                    if (buffer[index] != '\n')
                    {
                        pending.Append(buffer[index]);
                        continue;
                    }

                    var line = pending.ToString().TrimEnd('\r');
                    pending.Clear();
                    if (line.Length > 0)
                    {
                        Dispatch(line);
                    }
                }

                // The prompt ends without a line break, so it is recognised on what has arrived.
                // OpenVPN asks again after a wrong password, and answering again cannot help.
                if (pending.ToString() == PasswordPrompt)
                {
                    if (promptAnswered)
                    {
                        log("management: the management password was refused");
                        break;
                    }

                    pending.Clear();
                    promptAnswered = true;
                    Send(managementPassword);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or SocketException)
        {
            if (!disposed)
            {
                log($"management: connection broke ({exception.Message})");
            }
        }
        finally
        {
            ended.Set();
            log("management: connection closed");
            Closed?.Invoke();
        }
    }

    private void Dispatch(string line)
    {
        var message = OpenVpnManagementMessage.Parse(line);
        if (!authenticated.IsSet)
        {
            // "SUCCESS: password is correct" after the prompt, or the banner when no password is
            // asked for.
            if (message.Kind is OpenVpnManagementMessageKind.Success or OpenVpnManagementMessageKind.Info)
            {
                authenticated.Set();
            }
        }

        try
        {
            MessageReceived?.Invoke(message);
        }
        catch (Exception exception)
        {
            // A failing handler must not end the reader, or every later line would be lost.
            log($"management: handler failed on '{line}' ({exception.Message})");
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        lock (writeGate)
        {
            writer = null;
            client?.Dispose();
        }

        reader?.Join(TimeSpan.FromSeconds(2));
    }
}
