using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Service.Billing;

sealed class ProtectedJsonStore<T> : JsonFileStore<T> where T : class
{
  static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
  readonly byte[] entropy;

  public ProtectedJsonStore(string path, string purpose)
    : base(path, JsonOptions)
  {
    // Purpose-specific entropy keeps a cache written for one purpose from decrypting under
    // another.
    entropy = Encoding.UTF8.GetBytes("TetherNode/" + purpose + "/v1");
  }

  // Only the same Windows user can decrypt the data; a file that does not decrypt is deleted and
  // treated as absent.
  protected override byte[] Unprotect(byte[] stored) => ProtectedData.Unprotect(stored, entropy, DataProtectionScope.CurrentUser);

  protected override byte[] Protect(byte[] json) => ProtectedData.Protect(json, entropy, DataProtectionScope.CurrentUser);
}
