namespace Service.Host.Recovery;

/// <summary>
/// Detects that the machine was away: a tick that lands much later than
/// scheduled.
///
/// <para>No platform types.</para>
/// </summary>
public static class WakeGap
{
    /// <summary>How much later than scheduled a tick may land before it counts as
    /// a wake rather than scheduler jitter.</summary>
    public static readonly TimeSpan Slack = TimeSpan.FromSeconds(30);

    /// <param name="sinceLastTick">Measured across a monotonic clock, so
    /// wall-clock jumps (NTP resync, rollover) cannot look like this.</param>
    /// <param name="interval">The scheduled gap between ticks.</param>
    public static bool LooksLikeWake(TimeSpan sinceLastTick, TimeSpan interval)
        => sinceLastTick > interval + Slack;
}
