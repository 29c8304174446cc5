/*
 * Supplies the entitlement public key as base64, from assembly metadata when set and from a
 * built-in value otherwise, and derives its fingerprint.
 */
using System.Reflection;
using Shared.Licensing;

namespace Service.Billing;

public static class EmbeddedEntitlementKey
{
  static string Load()
  {
    string configured = ((IEnumerable<AssemblyMetadataAttribute>) typeof (EmbeddedEntitlementKey).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()).FirstOrDefault<AssemblyMetadataAttribute>((Func<AssemblyMetadataAttribute, bool>) (attribute => attribute.Key == "EntitlementPublicKey"))?.Value;
    // A configured value is trimmed; blank or whitespace metadata falls back to the built-in key.
    string str = string.IsNullOrWhiteSpace(configured) ? "MCowBQYDK2VwAyEAYatpXlbh5RZSeL5+Uq+GU+XnCPXJcEMi1JO0m+s5GrU=" : configured.Trim();
    if (string.IsNullOrWhiteSpace(str))
      throw new InvalidOperationException("Entitlement public key not embedded");
    return str;
  }

  static readonly string publicKey = EmbeddedEntitlementKey.Load();

  public static string PublicKeyBase64 => EmbeddedEntitlementKey.publicKey;

  /// <summary>
  /// Recomputed on every read.
  /// </summary>
  public static string Fingerprint => EntitlementKeys.Fingerprint(EmbeddedEntitlementKey.PublicKeyBase64);
}
