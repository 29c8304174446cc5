using System.Text.Json;
using Shared.Contracts;

namespace Service.Host.Startup;

public sealed class StartupRestoreService
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _stateFilePath;

    public StartupRestoreService(string? stateFilePath = null)
    {
        _stateFilePath = stateFilePath ?? AppPaths.File(RuntimeStateFiles.StartupRestore);
    }

    /// <summary>
    /// Returns null when the file is missing or unreadable, so startup continues without restoring.
    /// </summary>
    public StartupRestoreRecord? Load()
    {
        if (!File.Exists(_stateFilePath))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<StartupRestoreRecord>(File.ReadAllText(_stateFilePath), SerializerOptions);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A bad file is renamed, so the next load finds nothing instead of failing again; an
            // older .corrupt file is overwritten. A file that could not be read is left for the
            // next load, since its contents may be fine.
            if (exception is not (IOException or UnauthorizedAccessException))
            {
                QuarantineCorruptState();
            }

            return null;
        }
    }

    private void QuarantineCorruptState()
    {
        try
        {
            // Any failure here is ignored and Load still returns null.
            File.Move(_stateFilePath, _stateFilePath + ".corrupt", overwrite: true);
        }
        catch
        {
            // Best-effort cleanup of corrupt state.
        }
    }

    public void Save(StartupRestoreRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        Directory.CreateDirectory(Path.GetDirectoryName(_stateFilePath)!);
        var json = JsonSerializer.Serialize(record, SerializerOptions);
        // Atomic write: write to temp file then rename
        var tempPath = _stateFilePath + ".tmp";
        File.WriteAllText(tempPath, json);
        // Readers see either the old file or the whole new one, never a partial write.
        File.Move(tempPath, _stateFilePath, overwrite: true);
    }

    public string GetStoragePath()
    {
        return _stateFilePath;
    }
}
