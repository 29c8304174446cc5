namespace Service.Host.Recovery;

/// <summary>
/// One path out of the machine: which interface, which gateway, and the MAC
/// that answered for the gateway's address.
///
/// <para>A new triple means a change that actually changed something.</para>
/// </summary>
public sealed record UplinkIdentity(string AdapterId, string? Gateway, string? GatewayMac);

/// <summary>
/// Turns a stream of readings into the change events the watchdog should act on.
///
/// <list type="bullet">
/// <item>a reading that shares any path with the baseline becomes the new
/// baseline and does not fire;</item>
/// <item>a reading that shares none is only noted as ambiguous the first
/// time; the same first path again on the next reading is a real change: it
/// becomes the baseline and fires;</item>
/// <item>an empty reading keeps the baseline and drops the ambiguous one.</item>
/// </list>
///
/// <para>"Usable" is decided by the caller, because only it knows which adapter
/// is ours.</para>
/// </summary>
public sealed class UplinkChangeTracker
{
    /// <summary>
    /// Empty means no baseline yet, so the next non-empty reading is adopted without firing.
    /// </summary>
    private HashSet<UplinkIdentity> _baseline = [];

    /// <summary>Feeds one reading. The first non-empty reading is adopted as
    /// the baseline without firing.</summary>
    /// <returns><c>true</c> when the uplink changed.</returns>
    public bool Observe(IReadOnlyCollection<UplinkIdentity> current)
    {
        ArgumentNullException.ThrowIfNull(current);

        // Nothing readable at all. Keep the baseline -- an adapter going dark
        // for a moment is not a change to act on -- and cancel a pending
        // decision, so it is not answered by whatever arrives next.
        if (current.Count == 0)
        {
            _ambiguous = null;
            return false;
        }

        // One shared path is enough to stay quiet. Example: Wi-Fi appearing next to an unchanged
        // Ethernet path just widens the baseline.
        if (_baseline.Count == 0 || current.Any(c => _baseline.Contains(c)))
        {
            HashSet<UplinkIdentity> currentSet = [];
            foreach (UplinkIdentity c in current)
            {
                currentSet.Add(c);
            }

            // The baseline is replaced, not merged, so paths missing from this reading drop out of
            // it.
            _baseline = currentSet;
            _ambiguous = null;
            return false;
        }

        // Only the first element of the reading is compared, in the order the caller supplies. The
        // record compares adapter, gateway and MAC by value.
        var first = current.First();
        // A null _ambiguous always differs, so a first unfamiliar reading only notes the path. A
        // different first path replaces the note instead of firing.
        bool movedAway = _ambiguous != first;

        if (movedAway)
        {
            _ambiguous = first;
            return false;
        }
        else
        {
            // The same unfamiliar path twice in a row: adopt it and fire.
            HashSet<UplinkIdentity> currentSet = [];
            foreach (UplinkIdentity c in current)
            {
                currentSet.Add(c);
            }

            _baseline = currentSet;
            _ambiguous = null;
            return true;
        }
    }

    private UplinkIdentity? _ambiguous;
}
