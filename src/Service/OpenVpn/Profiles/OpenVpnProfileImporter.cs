using System.Security.Cryptography;
using System.Text;
using Shared.Contracts.Interop;

namespace Service.OpenVpn.Profiles;

public sealed class OpenVpnProfileImporter
{
    /// <summary>
    /// Directives whose argument names a file beside the profile.
    /// </summary>
    private static readonly HashSet<string> FileDirectives = new(StringComparer.OrdinalIgnoreCase)
    {
        "ca", "cert", "key", "pkcs12", "dh", "tls-auth", "tls-crypt", "tls-crypt-v2", "secret",
        "crl-verify", "extra-certs", "auth-user-pass", "askpass"
    };

    /// <summary>
    /// Throws when the text is not a readable OpenVPN profile. A bare auth-user-pass asks for a
    /// username and password; one that names a file reads them from it. The id comes from the name
    /// and the text, so importing the same file again gives the same profile.
    /// </summary>
    public OpenVpnProfile ImportFromText(string name, string configText, string? sourceDirectory)
    {
        OpenVpnConfigParser.Parse(configText);
        var requiresCredentials = false;
        var referencedFiles = new List<string>();
        foreach (var line in configText.Split('\n'))
        {
            var parts = line.Trim().Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !FileDirectives.Contains(parts[0]))
            {
                continue;
            }

            if (parts.Length == 1)
            {
                requiresCredentials |= parts[0].Equals("auth-user-pass", StringComparison.OrdinalIgnoreCase);
            }
            else if (!parts[1].Equals("[inline]", StringComparison.OrdinalIgnoreCase))
            {
                referencedFiles.Add(parts[1].Trim('"'));
            }
        }

        return new OpenVpnProfile(
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name + "\n" + configText)))[..16],
            name,
            configText,
            requiresCredentials,
            sourceDirectory ?? string.Empty,
            referencedFiles);
    }
}
