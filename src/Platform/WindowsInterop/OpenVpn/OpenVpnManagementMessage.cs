namespace Platform.WindowsInterop.OpenVpn;

/// <summary>
/// One line from OpenVPN's management interface. State lines fill State, Description and
/// LocalAddress; password lines put the credential's name ("Auth", "Private Key") in Detail; the
/// rest put the text after their prefix in Detail.
/// </summary>
public sealed record OpenVpnManagementMessage(
    OpenVpnManagementMessageKind Kind,
    string Line,
    string? State = null,
    string? Description = null,
    string? LocalAddress = null,
    string? Detail = null)
{
    /// <summary>
    /// Reads e.g. "&gt;STATE:1700000000,CONNECTED,SUCCESS,10.8.0.6,203.0.113.5,1194,,",
    /// "&gt;PASSWORD:Need 'Auth' username/password", "&gt;HOLD:Waiting for hold release:0" or
    /// "SUCCESS: hold release succeeded". A line no prefix matches is Other.
    /// </summary>
    public static OpenVpnManagementMessage Parse(string line)
    {
        if (line.StartsWith(">STATE:", StringComparison.Ordinal))
        {
            // time, state, description, tunnel address, remote address, remote port, ...
            var fields = line[">STATE:".Length..].Split(',');
            return new OpenVpnManagementMessage(
                OpenVpnManagementMessageKind.State,
                line,
                State: fields.ElementAtOrDefault(1),
                Description: fields.ElementAtOrDefault(2),
                LocalAddress: fields.ElementAtOrDefault(3));
        }

        if (line.StartsWith(">PASSWORD:", StringComparison.Ordinal))
        {
            var text = line[">PASSWORD:".Length..];
            var kind = text.StartsWith("Need ", StringComparison.Ordinal) ? OpenVpnManagementMessageKind.PasswordNeeded
                : text.StartsWith("Verification Failed", StringComparison.Ordinal) ? OpenVpnManagementMessageKind.PasswordVerificationFailed
                : OpenVpnManagementMessageKind.Other;
            return new OpenVpnManagementMessage(kind, line, Detail: QuotedName(text));
        }

        (string Prefix, OpenVpnManagementMessageKind Kind)[] prefixes =
        [
            (">FATAL:", OpenVpnManagementMessageKind.Fatal),
            (">HOLD:", OpenVpnManagementMessageKind.Hold),
            (">INFO:", OpenVpnManagementMessageKind.Info),
            (">LOG:", OpenVpnManagementMessageKind.Log),
            (">BYTECOUNT:", OpenVpnManagementMessageKind.ByteCount),
            ("SUCCESS:", OpenVpnManagementMessageKind.Success),
            ("ERROR:", OpenVpnManagementMessageKind.Error),
        ];

        foreach (var (prefix, kind) in prefixes)
        {
            if (line.StartsWith(prefix, StringComparison.Ordinal))
            {
                return new OpenVpnManagementMessage(kind, line, Detail: line[prefix.Length..].Trim());
            }
        }

        return new OpenVpnManagementMessage(OpenVpnManagementMessageKind.Other, line);
    }

    /// <summary>The name between the first pair of single quotes, or null without one.</summary>
    private static string? QuotedName(string text)
    {
        var open = text.IndexOf('\'');
        var close = open < 0 ? -1 : text.IndexOf('\'', open + 1);
        return close > open ? text[(open + 1)..close] : null;
    }
}
