using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Service.Billing;

/// <summary>
/// One value kept as JSON in one file. ProtectedJsonStore, PlainJsonStore and JsonKeyStore all
/// load and save through it; only ProtectedJsonStore encrypts what it writes.
/// </summary>
class JsonFileStore<T> where T : class
{
  readonly string path;
  readonly JsonSerializerOptions options;

  public JsonFileStore(string path, JsonSerializerOptions options)
  {
    this.path = path;
    this.options = options;
  }

  /// <summary>
  /// The stored value, or null while there is none; the first Save creates the file.
  /// </summary>
  public T LoadOrCreate() => this.Load();

  public T Load()
  {
    try
    {
      if (!File.Exists(path))
        return default (T);
      // Unreadable, corrupt or inaccessible files are deleted and treated as absent.
      return JsonSerializer.Deserialize<T>(this.Unprotect(File.ReadAllBytes(path)), options);
    }
    catch (Exception ex) when (ex is CryptographicException || ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
    {
      this.Clear();
      return default (T);
    }
  }

  public void Save(T value)
  {
    byte[] bytes = this.Protect(JsonSerializer.SerializeToUtf8Bytes<T>(value, options));
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    // Writing to a temporary file and then moving it over the target means readers never see a
    // half-written file.
    string tempPath = this.path + ".tmp";
    File.WriteAllBytes(tempPath, bytes);
    File.Move(tempPath, this.path, true);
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

  /// <summary>
  /// What is written is the JSON itself unless a store encrypts it.
  /// </summary>
  protected virtual byte[] Protect(byte[] json) => json;

  protected virtual byte[] Unprotect(byte[] stored) => stored;
}

/// <summary>
/// A plain JSON file, such as the report queue.
/// </summary>
sealed class PlainJsonStore<T>(string path, JsonSerializerOptions options) : JsonFileStore<T>(path, options) where T : class;

/// <summary>
/// A plain JSON file that holds a secret the program minted itself, such as the device-key
/// secret.
/// </summary>
sealed class JsonKeyStore<T> : JsonFileStore<T> where T : class
{
  /// <param name="recovery">Who replaces the secret when the file is missing or unreadable;
  /// the store itself reads such a file as absent.</param>
  public JsonKeyStore(string path, TrustStoreRecovery recovery)
    : base(path, SerializerOptions.Options)
  {
  }
}

/// <summary>
/// Who mends a key store whose file is missing or unreadable: the store reads it as absent.
/// </summary>
enum TrustStoreRecovery
{
  /// <summary>DeviceKeyHasher mints a fresh secret and saves it over the old file.</summary>
  Hasher,
}
