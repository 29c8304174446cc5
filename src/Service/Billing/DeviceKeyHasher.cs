using System.Security.Cryptography;

namespace Service.Billing;

/// <summary>
/// Hashes what identifies a host into the key a known device is matched by.
/// The hash is keyed with a secret that is kept in its own file.
/// </summary>
public sealed class DeviceKeyHasher
{
    private const int SecretLength = 32;
    private readonly byte[] _secret;

    /// <summary>
    /// The secret is generated on first use and kept beside the key file, so a
    /// restart doesn't strand every device client trusted. If that file can't be
    /// read or written the secret is still minted for this run — trust then
    /// survives as far as the next restart, rather than the process dying on us.
    /// </summary>
    public DeviceKeyHasher(string path, Action<string>? log = null)
    {
        var store = new JsonKeyStore<Stored>(path, TrustStoreRecovery.Hasher);
        // A stored key that is missing, malformed or not 32 bytes is replaced by a fresh one,
        // which changes every device key derived before.
        _secret = Decode(store.Load()?.Key) ?? Mint(store, log);
    }

    internal DeviceKeyHasher(byte[] secret)
    {
        if (secret.Length != SecretLength)
            throw new ArgumentException($"The secret must be {SecretLength} bytes.", nameof(secret));
        // The secret is copied, so later changes to the caller's array cannot alter keys.
        _secret = [.. secret];
    }

    /// <summary>
    /// A stable key for a host. MAC is stable; IP can change over DHCP; hostname is
    /// user-editable — so it's the weakest of the three.
    /// </summary>
    public string KeyFor(Shared.Contracts.Interop.HotspotClient client)
    {
        var mac = Canonicalize(client.MacAddress);
        // The MAC wins when usable; an IP is used only without one, and the display name only when
        // both are absent. The prefixes keep equal strings from different sources apart.
        var material = mac is not null ? "mac:" + mac
            : !string.IsNullOrWhiteSpace(client.IpAddress) ? "ip:" + client.IpAddress.Trim()
            : "name:" + client.DisplayName.Trim();

        var hash = HMACSHA256.HashData(_secret, System.Text.Encoding.UTF8.GetBytes(material));
        // The first half of the HMAC (128 bits) is ample to tell devices apart.
        return "d2_" + Convert.ToHexString(hash.AsSpan(0, 16)).ToLowerInvariant();
    }

    /// <summary>
    /// Upper-case hex with no separators — what compares equal across vendors that
    /// format a MAC differently (<c>AA-BB</c> / <c>aa:bb</c> / <c>aabb</c>).
    /// Null or unusable gives null so the caller falls through to the weaker siblings.
    /// </summary>
    internal static string? Canonicalize(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
            return null;

        var hex = new string(mac.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        // 12 hex digits is 6 octets; anything else is not a MAC and hashing the noise is wrong.
        return hex.Length == 12 && hex != "000000000000" ? hex : null;
    }

    private static byte[]? Decode(string? b64)
    {
        if (string.IsNullOrEmpty(b64))
            return null;
        try
        {
            var bytes = Convert.FromBase64String(b64);
            // Decoding succeeds on any valid base64, so the length is checked as well.
            return bytes.Length == SecretLength ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static byte[] Mint(JsonKeyStore<Stored> store, Action<string>? log)
    {
        var secret = System.Security.Cryptography.RandomNumberGenerator.GetBytes(SecretLength);
        try
        {
            // The secret is returned even when saving fails, so the service keeps running with
            // keys valid only until restart.
            store.Save(new Stored(Convert.ToBase64String(secret)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                  or System.Security.Cryptography.CryptographicException)
        {
            log?.Invoke($"Could not save the device-trust secret ({e.GetType().Name}); " +
                        "trust won't survive a restart.");
        }
        return secret;
    }

    private sealed record Stored(string Key);
}
