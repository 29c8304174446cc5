using System;
using System.Security.Cryptography;

namespace Shared.Licensing
{
    public static class EntitlementKeys
    {
        /// <summary>
        /// Tokens verify only against the private key matching this value; replacing it rejects
        /// every token signed with the old key.
        /// </summary>
        public const string ProductionPublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEfi0SRMIP+XKmBNZNm0+iuoF6J5G19IHeeKLuNIIzETM5XJXxLQma11JUgDo2QImcl4In0mUScV+GCYSeupS+vQ==";

        /// <summary>
        /// Short lowercase hex fingerprint of a public key.
        /// </summary>
        public static string Fingerprint(string publicKeyBase64)
        {
            if (string.IsNullOrWhiteSpace(publicKeyBase64))
            {
                return "(none)";
            }

            // Only the first 8 bytes of the SHA-256 hash are kept, giving 16 hex characters.
            return Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKeyBase64.Trim())), 0, 8).ToLowerInvariant();
        }

        /// <summary>
        /// Derives the Base64 public key from a PEM private key.
        /// </summary>
        public static string PublicKeyOf(string privateKeyPem)
        {
            using (ECDsa key = ECDsa.Create())
            {
                // Literal "\n" sequences become real newlines, so a PEM stored on one line still
                // imports.
                key.ImportFromPem(privateKeyPem.Replace("\\n", "\n").AsSpan());
                return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
            }
        }
    }
}
