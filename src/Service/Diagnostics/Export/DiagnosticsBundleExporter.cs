using System.IO.Compression;
using Service.Diagnostics.Logging;
using Shared.Contracts;

namespace Service.Diagnostics.Export;

/// <summary>
/// Writes a zip into the data folder with the recent events and the program's own log files,
/// so it can be sent along as it is.
/// </summary>
public sealed class DiagnosticsBundleExporter
{
    private readonly DiagnosticLog _log;

    public DiagnosticsBundleExporter(DiagnosticLog log)
    {
        _log = log;
    }

    /// <summary>
    /// Returns the path of the bundle.
    /// </summary>
    public string Export()
    {
        var path = AppPaths.File($"diagnostics-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}.zip");
        using var bundle = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(bundle.CreateEntry("events.txt").Open()))
        {
            foreach (var entry in _log.GetRecentEvents())
            {
                writer.WriteLine($"{entry.Timestamp:O} [{entry.Category}] {entry.Message}");
            }
        }

        foreach (var logFile in Directory.GetFiles(AppPaths.DataDirectory, "*.log"))
        {
            bundle.CreateEntryFromFile(logFile, Path.GetFileName(logFile));
        }

        return path;
    }
}
