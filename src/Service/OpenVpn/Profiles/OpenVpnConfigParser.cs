using System.Globalization;

namespace Service.OpenVpn.Profiles;

/// <summary>
/// Reads the servers an OpenVPN profile (.ovpn) names: every <c>remote host [port] [proto]</c>
/// line, at the top level or inside a <c>&lt;connection&gt;</c> block. A remote without a port
/// takes the profile's <c>rport</c> or <c>port</c> (rport wins, wherever either stands), else
/// OpenVPN's 1194. Comments start with <c>#</c> or <c>;</c>; other inline blocks (&lt;ca&gt;,
/// &lt;key&gt; and the like) are passed over.
/// </summary>
public static class OpenVpnConfigParser
{
    private const int DefaultPort = 1194;

    public static OpenVpnParsedConfig Parse(string configText)
    {
        ArgumentNullException.ThrowIfNull(configText);

        var remotes = new List<(string Host, string? Port)>();
        string? port = null;
        string? remotePort = null;
        string? inlineBlock = null;

        foreach (var rawLine in configText.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] is '#' or ';')
            {
                continue;
            }

            if (line.StartsWith("</", StringComparison.Ordinal))
            {
                inlineBlock = null;
                continue;
            }

            if (line.StartsWith('<') && line.EndsWith('>'))
            {
                var block = line[1..^1].Trim();
                // A <connection> block holds options of its own, remote among them.
                inlineBlock = block.Equals("connection", StringComparison.OrdinalIgnoreCase) ? null : block;
                continue;
            }

            if (inlineBlock is not null)
            {
                continue;
            }

            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0].ToLowerInvariant())
            {
                case "remote" when words.Length >= 2:
                    remotes.Add((words[1], words.Length >= 3 ? words[2] : null));
                    break;
                case "remote":
                    throw new FormatException("A 'remote' line names no server.");
                case "port" when words.Length >= 2:
                    port = words[1];
                    break;
                case "rport" when words.Length >= 2:
                    remotePort = words[1];
                    break;
            }
        }

        var fallback = remotePort ?? port;
        return new OpenVpnParsedConfig(remotes
            .Select(remote => new OpenVpnRemote(remote.Host, ParsePort(remote.Port ?? fallback)))
            .ToArray());
    }

    private static int ParsePort(string? value)
    {
        if (value is null)
        {
            return DefaultPort;
        }

        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is >= 1 and <= 65535
            ? port
            : throw new FormatException($"'{value}' is not a port from 1 to 65535.");
    }
}

public sealed record OpenVpnParsedConfig(IReadOnlyList<OpenVpnRemote> Remotes);

public sealed record OpenVpnRemote(string Host, int Port);
