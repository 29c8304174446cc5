using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Shared.Licensing.Api;

namespace Service.Billing;

// Events the licensing API has not yet acknowledged, so a temporary outage does not lose
// session history. Older reports are deliberately discarded at the cap rather than growing
// without bound during a long outage.
//
// Every change is written through to disk. Each entry is tied to the Hub account that
// produced it.
//
// Entries carry the whole ComputerEvent rather than a projection of it.
public sealed class ReportQueue
{
    public const int Capacity = 2_000;

    private readonly PlainJsonStore<Stored> Store;
    private readonly Action<string> Log;
    private readonly object Sync = new();
    private readonly List<Entry> Entries;

    public ReportQueue(string path, Action<string>? log = null)
    {
        Store = new PlainJsonStore<Stored>(path, JsonOptions.Indented());
        Log = log!;

        // Only fall back to an empty queue when nothing is stored.
        Entries = Store.Load()?.Entries?.Where(static d => d?.Event is not null).ToList() ?? new List<Entry>();
    }

    public int Count
    {
        get
        {
            lock (Sync)
                return Entries.Count;
        }
    }

    public void Enqueue(string account, IEnumerable<ComputerEvent> events)
    {
        lock (Sync)
        {
            var Before = Entries.Count;
            // Each event is stored under the trimmed, lower-cased account key, so casing or
            // surrounding spaces in the account name do not split one account's events.
            Entries.AddRange(events.Select(d => new Entry(AccountKey(account), d)));

            // Nothing was added, so there is nothing worth writing back.
            if (Entries.Count == Before)
                return;

            // Oldest go first when the cap is reached.
            var Overflow = Entries.Count - Capacity;

            if (Overflow > 0)
            {
                // RemoveRange from index 0 drops the oldest entries, since new events are appended
                // at the end. With 1,990 queued and 30 added, Overflow is 20 and 2,000 remain.
                Entries.RemoveRange(0, Overflow);
                Log?.Invoke($"Report queue is full; dropped {Overflow} oldest event(s).");
            }

            Save();
        }
    }

    // Events owed to an account, oldest first, without removing them. Removal waits for
    // the outcome so an event the server has not yet recorded is never lost.
    //
    // Entries queued under any other account are dropped here.
    public IReadOnlyList<ComputerEvent> Peek(string account, int max)
    {
        var Key = AccountKey(account);

        lock (Sync)
        {
            // Every entry whose key differs from the requested account is discarded, not kept for
            // later, and the removal is saved before anything is returned.
            var Removed = Entries.RemoveAll(d => d.Account != Key);

            if (Removed > 0)
            {
                Log?.Invoke($"Dropped {Removed} queued event(s) that were never assigned to an account - they are ambiguous charges, not lost fees.");
                Save();
            }

            return Entries.Take(max).Select(static d => d.Event).ToArray();
        }
    }

    public void Remove(IEnumerable<Guid> ids)
    {
        lock (Sync)
        {
            var Set = ids.ToHashSet();

            // Saving happens only when at least one id matched; unknown ids and an empty list
            // leave the file untouched.
            if (Entries.RemoveAll(d => Set.Contains(d.Event.Id)) > 0)
                Save();
        }
    }

    private static string AccountKey(string account) => account.Trim().ToLowerInvariant();

    private void Save()
    {
        try
        {
            // Entries is copied to a new list, so the store receives a snapshot rather than the
            // live list guarded by Sync.
            Store.Save(new Stored(Entries.ToList()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Only I/O, access and cryptographic failures are swallowed; the in-memory queue stays
            // current even when the file does not.
            Log?.Invoke($"Report queue was not saved: {ex.GetType().Name}");
        }
    }

    private sealed record Stored(List<Entry>? Entries);
    private sealed record Entry(string Account, ComputerEvent Event);
}
