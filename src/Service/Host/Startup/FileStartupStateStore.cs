/*
 * Defines the saved startup settings and a summary built from them. The summary leaves out the
 * password and adds whether a session exists, a status message and the storage path.
 */
using System.Text.Json;
using Shared.Contracts.Runtime;

namespace Service.Host.Startup;

public sealed record StartupRestoreRecord(
    string HotspotSsid,
    string HotspotPassword,
    bool RestoreHotspotOnLaunch,
    ShareMode ShareMode,
    string? SelectedUpstreamId,
    string? SelectedWireGuardProfileId,
    bool LaunchOnStartup,
    bool AutoStartService,
    DateTimeOffset SavedAtUtc);

/// <summary>
/// The SSID and saved time are nullable here, unlike in the saved record, so a summary can exist
/// without a saved session.
/// </summary>
public sealed record StartupRestoreSummary(
    bool HasSavedSession,
    string? HotspotSsid,
    bool RestoreHotspotOnLaunch,
    ShareMode ShareMode,
    string? SelectedUpstreamId,
    string? SelectedWireGuardProfileId,
    bool LaunchOnStartup,
    bool AutoStartService,
    DateTimeOffset? SavedAtUtc,
    string StatusMessage,
    string StoragePath);
