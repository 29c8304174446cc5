namespace Service.Diagnostics.Logging;

/// <summary>
/// The host's recent diagnostic events, kept in memory; the oldest are dropped past
/// <see cref="Capacity"/>.
/// </summary>
public sealed class DiagnosticLog
{
    public const int Capacity = 500;

    private readonly Lock _gate = new();
    private readonly Queue<DiagnosticEvent> _events = new();

    public void Record(string category, string message)
    {
        lock (_gate)
        {
            _events.Enqueue(new DiagnosticEvent(DateTimeOffset.UtcNow, category, message));
            if (_events.Count > Capacity)
            {
                _events.Dequeue();
            }
        }
    }

    /// <summary>
    /// Oldest first; a copy, so callers can enumerate it while events are recorded.
    /// </summary>
    public IReadOnlyList<DiagnosticEvent> GetRecentEvents()
    {
        lock (_gate)
        {
            return [.. _events];
        }
    }
}

public sealed record DiagnosticEvent(DateTimeOffset Timestamp, string Category, string Message);
