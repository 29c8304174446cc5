/*
 * Keeps the current runtime snapshot and a history of every snapshot applied. Both sit behind one
 * lock. ApplySnapshot is the only way to change them, and each call stores a timestamped summary
 * with the new snapshot.
 */
using Shared.Contracts.Runtime;

namespace Service.Host.State;

public sealed class RuntimeStateStore
{
    private readonly Lock _gate = new();
    private readonly List<RuntimeTransition> _transitions = [];
    /// <summary>
    /// Starts from the default snapshot, so GetSnapshot has a value before the first ApplySnapshot
    /// call.
    /// </summary>
    private RuntimeSnapshot _snapshot = RuntimeSnapshot.CreateDefault();

    public RuntimeSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            return _snapshot;
        }
    }

    public IReadOnlyList<RuntimeTransition> GetTransitions()
    {
        lock (_gate)
        {
            // Returns a copy, so callers can enumerate it while other threads keep appending.
            return [.. _transitions];
        }
    }

    public void ApplySnapshot(RuntimeSnapshot snapshot, string summary)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(summary);

        lock (_gate)
        {
            _snapshot = snapshot;
            // The history gains one entry per call and is never trimmed in this class.
            _transitions.Add(new RuntimeTransition(DateTimeOffset.UtcNow, snapshot, summary));
        }
    }
}

public sealed record RuntimeTransition(
    DateTimeOffset OccurredAt,
    RuntimeSnapshot Snapshot,
    string Summary);
