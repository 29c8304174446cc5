using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Service.Billing;

sealed class KeyedCache<T> where T : class
{
  static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
  string path;
  readonly byte[] entropy;

  public KeyedCache(string path, string purpose)
  {
    this.path = path;
    // Purpose-specific entropy keeps a cache written for one purpose from decrypting under
    // another.
    entropy = Encoding.UTF8.GetBytes("TetherNode/" + purpose + "/v1");
  }

  public T Load()
  {
    try
    {
      if (!File.Exists(path))
        return default (T);
      // Only the same Windows user can decrypt the data; unreadable, corrupt or inaccessible files
      // are deleted and treated as absent.
      byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
      return JsonSerializer.Deserialize<T>((ReadOnlySpan<byte>) bytes, JsonOptions);
    }
    catch (Exception ex) when (ex is CryptographicException || ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
    {
      this.Clear();
      return default (T);
    }
  }

  public void Save(T value)
  {
    byte[] bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes<T>(value, JsonOptions), entropy, DataProtectionScope.CurrentUser);
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    // Writing to a temporary file and then moving it over the target means readers never see a
    // half-written file.
    string str = this.path + ".tmp";
    File.WriteAllBytes(str, bytes);
    File.Move(str, this.path, true);
  }

  /// <summary>
  /// Deleting is best-effort; IO and access errors are ignored.
  /// </summary>
  public void Clear()
  {
    try
    {
      if (!File.Exists(this.path))
        return;
      File.Delete(this.path);
    }
    catch (IOException)
    {
    }
    catch (UnauthorizedAccessException)
    {
    }
  }
}
