/*
 * Signs entitlement tokens and reads them back. Encode serializes the token as camel-case JSON
 * with enums as strings, Base64Url-encodes it, signs that ASCII text with ECDSA over SHA-256, and
 * joins prefix, payload, '.' and signature. TryDecode reverses these steps, checking the signature
 * before it deserializes anything. ImportPublicKey builds the key that TryDecode needs.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Licensing
{
    /// <summary>
    /// Encodes entitlement tokens as "prefix + payload.signature" and verifies them.
    /// </summary>
    public static class EntitlementTokenCodec
    {
        private const string Prefix = "tne1.";

        /// <summary>
        /// Encode and TryDecode share these options, so the signed JSON round-trips with the same
        /// names and enum strings.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new JsonStringEnumConverter() }
        };

        public static string Encode(EntitlementToken token, ECDsa privateKey)
        {
            ArgumentNullException.ThrowIfNull(token);
            ArgumentNullException.ThrowIfNull(privateKey);

            string payload = Base64UrlEncoding.Encode(JsonSerializer.SerializeToUtf8Bytes(token, JsonOptions));
            // The signature covers the encoded payload text rather than the raw JSON, so verifying
            // needs no re-serialization.
            byte[] signature = privateKey.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256);
            return Prefix + payload + "." + Base64UrlEncoding.Encode(signature);
        }

        public static bool TryDecode(string text, ECDsa publicKey, out EntitlementToken? token, out string error)
        {
            token = null;
            ArgumentNullException.ThrowIfNull(publicKey);

            if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal))
            {
                error = "Token is missing or has an unknown format.";
                return false;
            }

            // StringSplitOptions.None keeps empty segments, so a missing dot or an extra dot gives
            // a count other than two.
            string[] parts = text.Substring(Prefix.Length).Split('.', StringSplitOptions.None);
            if (parts.Length != 2)
            {
                error = "Token is malformed.";
                return false;
            }

            try
            {
                byte[] signature = Base64UrlEncoding.Decode(parts[1]);
                // Content that fails verification is never deserialized.
                if (!publicKey.VerifyData(Encoding.ASCII.GetBytes(parts[0]), signature, HashAlgorithmName.SHA256))
                {
                    error = "Token signature is invalid.";
                    return false;
                }

                token = JsonSerializer.Deserialize<EntitlementToken>(Base64UrlEncoding.Decode(parts[0]), JsonOptions);
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is CryptographicException)
            {
                // Bad Base64, invalid JSON and key errors all become a false result rather than an
                // exception.
                error = "Token could not be decoded.";
                return false;
            }

            // A correctly signed token is still rejected if its version differs or it lacks an
            // account or device id, and token is reset so callers never see it.
            if (token == null
                || token.Version != EntitlementToken.CurrentVersion
                || string.IsNullOrWhiteSpace(token.AccountId)
                || string.IsNullOrWhiteSpace(token.DeviceId))
            {
                token = null;
                error = "Token content is invalid.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// The caller owns the returned key and must dispose it.
        /// </summary>
        public static ECDsa ImportPublicKey(string subjectPublicKeyInfoBase64)
        {
            ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(subjectPublicKeyInfoBase64.Trim()), out _);
            return key;
        }
    }
}
