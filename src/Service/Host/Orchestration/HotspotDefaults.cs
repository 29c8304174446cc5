using System.Security.Cryptography;

namespace Service.Host.Orchestration;

/// <summary>
/// What the coordinator starts with before a session is saved, and its fixed status texts.
/// </summary>
public static class HotspotDefaults
{
    public const string Ssid = "TetherNode";

    /// <summary>
    /// Drawn once per launch, without look-alike characters, until the first save keeps it.
    /// </summary>
    public static readonly string Password = RandomNumberGenerator.GetString("abcdefghjkmnpqrstuvwxyz23456789", 12);

    public const string StartupActionRestoring = "Restoring the previous session.";

    public const string StartupActionNoPreviousSession = "No previous session was saved; starting with the defaults.";

    public const string ForwardingResumedSummary = "Forwarding resumed: a protected path is available again.";
}
