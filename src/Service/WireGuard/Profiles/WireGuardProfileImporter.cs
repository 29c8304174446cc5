using System.Security.Cryptography;
using System.Text;
using Shared.Contracts.Interop;

namespace Service.WireGuard.Profiles;

public sealed class WireGuardProfileImporter
{
    /// <summary>
    /// Throws when the text is not a readable WireGuard config. The id comes from the name and the
    /// text, so importing the same file again gives the same profile.
    /// </summary>
    public WireGuardProfile ImportFromText(string name, string configText)
    {
        var parsed = WireGuardConfigParser.Parse(configText);
        return new WireGuardProfile(
            ProfileId(name, configText),
            name,
            configText,
            ContainsPrivateKey: parsed.PrivateKeyBytes.Any(value => value != 0));
    }

    private static string ProfileId(string name, string configText) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name + "\n" + configText)))[..16];
}
