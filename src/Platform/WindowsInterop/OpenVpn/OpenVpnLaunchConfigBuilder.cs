using System.Text;

namespace Platform.WindowsInterop.OpenVpn;

/// <summary>
/// Turns a profile into the launch.ovpn the app starts OpenVPN with: the profile's own options,
/// less those the app takes over, followed by the app's. OpenVPN then opens its management
/// interface on the loopback port behind the password file, waits on hold until released, asks
/// for every password over management rather than on a console nobody sees, and logs to the
/// app's file.
/// </summary>
public static class OpenVpnLaunchConfigBuilder
{
    /// <summary>
    /// Driver null keeps the profile's windows-driver, or OpenVPN's default.
    /// </summary>
    public sealed record Options(int ManagementPort, string ManagementPasswordFile, string LogFile, bool RequiresCredentials, string? Driver);

    /// <summary>
    /// Options the app sets itself, so the profile's own copies are left out. "daemon" and
    /// "service" would detach or wait on an event the app never signals.
    /// </summary>
    private static readonly string[] TakenOver =
    [
        "management", "management-hold", "management-query-passwords", "management-client",
        "log", "log-append", "daemon", "service",
    ];

    public static string Build(string configText, string sourceDirectory, Options options)
    {
        ArgumentNullException.ThrowIfNull(configText);
        ArgumentNullException.ThrowIfNull(options);

        var output = new StringBuilder();
        var inInlineBlock = false;

        // The launch file lives in the app's folder, so files the profile names by a relative
        // path are looked up beside the profile. OpenVPN changes folder as it reads this line.
        if (Directory.Exists(sourceDirectory))
        {
            output.Append($"cd {Quote(sourceDirectory)}\n");
        }

        foreach (var rawLine in configText.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var trimmed = line.Trim();

            // Inline blocks (<ca>, <connection> ...) are copied as they are.
            if (trimmed.StartsWith('<') && trimmed.EndsWith('>'))
            {
                inInlineBlock = !trimmed.StartsWith("</", StringComparison.Ordinal);
            }
            else if (!inInlineBlock && trimmed.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries) is [var first, ..]
                     && first[0] is not ('#' or ';'))
            {
                var option = first.ToLowerInvariant();
                if (TakenOver.Contains(option) || (option == "windows-driver" && options.Driver is not null))
                {
                    continue;
                }

                if (option == "auth-user-pass" && options.RequiresCredentials)
                {
                    // Without a file argument OpenVPN asks for the username and password, and
                    // with management-query-passwords it asks over management.
                    output.Append("auth-user-pass\n");
                    continue;
                }
            }

            output.Append(line).Append('\n');
        }

        output.Append("\n# Added by TetherNode\n");
        output.Append($"management 127.0.0.1 {options.ManagementPort} {Quote(options.ManagementPasswordFile)}\n");
        output.Append("management-hold\n");
        output.Append("management-query-passwords\n");
        output.Append($"log {Quote(options.LogFile)}\n");
        if (options.Driver is not null)
        {
            output.Append($"windows-driver {options.Driver}\n");
        }

        return output.ToString();
    }

    /// <summary>
    /// OpenVPN reads a backslash as an escape inside a quoted argument, so Windows paths have
    /// theirs doubled.
    /// </summary>
    private static string Quote(string value)
        => "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
}
