/*
 * Formats transition summaries as "subsystem: message" and rejects blank parts; for example,
 * ("Hotspot", "started") gives "Hotspot: started".
 */
namespace Service.Host.State;

public sealed class StateTransitionRecorder
{
    public string BuildSummary(string subsystem, string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subsystem);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return subsystem + ": " + message;
    }
}
