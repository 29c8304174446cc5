using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Contracts;

namespace UI.Desktop;

/// <summary>
/// Settings the user picks for how the app behaves, kept in its own file and loaded at launch.
/// Every setting here falls back to its default when the file can't be read, so a damaged file
/// never stops the app from starting.
/// </summary>
public sealed class Preferences
{
    /// <summary>
    /// Entropy for the OpenVPN password's protection. Not a secret — it only keeps this app's
    /// blob from being another program's.
    /// </summary>
    private static readonly byte[] PasswordEntropy = Encoding.UTF8.GetBytes("TetherNode.OpenVpnPassword");

    private static readonly string FilePath = AppPaths.File("preferences.json");
    /// <summary>
    /// Only Save uses these options. Both sides keep the default property naming, so the C#
    /// property names are the JSON keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// The settings the app is running with, shared app-wide.
    /// </summary>
    public static Preferences Current { get; } = Load();

    public bool ShowNotifications { get; set; } = true;

    /// <summary>
    /// On: closing the window leaves the app running from the notification area.
    /// Off by default.
    /// </summary>
    public bool KeepRunningInTray { get; set; }

    /// <summary>
    /// Whether the VPN should be reconnected when the app launches. Off by default.
    /// </summary>
    public bool ReconnectVpnOnLaunch { get; set; }

    /// <summary>
    /// Whether the tunnel was connected when the user last closed the app, used together with
    /// <see cref="ReconnectVpnOnLaunch"/>. Off by default.
    /// </summary>
    public bool VpnWasOnAtQuit { get; set; }

    /// <summary>Which tunnel backend the user chose.</summary>
    public string? VpnProtocol { get; set; }

    /// <summary>
    /// The OpenVPN client configuration the user last chose.
    /// </summary>
    public string? OpenVpnProfilePath { get; set; }

    /// <summary>
    /// The WireGuard client configuration the user last chose.
    /// </summary>
    public string? WireGuardProfilePath { get; set; }

    /// <summary>
    /// For an OpenVPN profile that isn't using certificates, the account name the tunnel signs
    /// in with. Stored in the clear — a username isn't a secret — unlike
    /// <see cref="OpenVpnPasswordProtected"/>.
    /// </summary>
    public string? OpenVpnUsername { get; set; }

    /// <summary>
    /// For an OpenVPN profile that isn't using certificates, the matching account password,
    /// protected for this Windows account.
    /// </summary>
    public string? OpenVpnPasswordProtected { get; set; }

    public string ReadOpenVpnPassword()
    {
        if (string.IsNullOrEmpty(OpenVpnPasswordProtected))
        {
            return string.Empty;
        }

        try
        {
            // With CurrentUser scope, only the same Windows account can unprotect the blob, and
            // the entropy must match byte for byte. Changing PasswordEntropy makes every stored
            // password read back as empty.
            var cleartext = ProtectedData.Unprotect(Convert.FromBase64String(OpenVpnPasswordProtected), PasswordEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(cleartext);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Text that isn't base64, or a blob from another account, reads as no password rather
            // than failing the caller.
            return string.Empty;
        }
    }

    public void KeepOpenVpnPassword(string password)
    {
        // An empty password clears the stored value instead of protecting zero bytes, so
        // ReadOpenVpnPassword answers empty through its first check.
        OpenVpnPasswordProtected = password.Length == 0
            ? null
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), PasswordEntropy, DataProtectionScope.CurrentUser));
    }

    private static Preferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding only the JSON literal null gives null here and falls back to
                // defaults. Properties missing from the file keep their initializers, so
                // ShowNotifications stays true.
                return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath)) ?? new Preferences();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Preferences();
        }

        return new Preferences();
    }

    /// <summary>
    /// Writes the file and says whether that worked.
    /// </summary>
    public bool Save()
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A setting that fails to save should not stop closing the app.
            return false;
        }
    }
}
