namespace Shared.Contracts.Interop;

/// <summary>
/// Tuning shared by the host and the joiner: the NAT port range and priority,
/// and the MSS fallback with its bounds.
/// </summary>
public sealed record SharingSettings(
    ushort NatPortMin,
    ushort NatPortMax,
    short NatPriority,
    ushort MssFallback,
    ushort MssMin,
    ushort MssMax)
{
    /// <summary>The leak guard's own priority; ours must be above it.</summary>
    public const short LeakGuardPriority = 500;

    /// <summary>
    /// Checks the record against usable bounds, so a hostile or buggy peer
    /// cannot push values outside them. Returns null when the record is usable.
    /// </summary>
    public string? DescribeProblem()
    {
        // The minimum must be at least 1024 and the span must be at least 1024 ports. For example,
        // 1024-2048 passes and 1024-2047 fails.
        if (NatPortMin < 1024 || NatPortMax <= NatPortMin || NatPortMax - NatPortMin < 1024)
            return $"NAT port range {NatPortMin}-{NatPortMax} is not usable.";
        // The NAT priority must be above 500, the leak guard's priority, and at most 30000.
        if (NatPriority <= LeakGuardPriority || NatPriority > 30000)
            return $"NAT priority {NatPriority} must be above the leak guard's {LeakGuardPriority} and at most 30000.";
        // Requires 536 <= MssMin <= MssFallback <= MssMax <= 1460.
        if (MssMin < 536 || MssMax > 1460 || MssMin > MssMax || MssFallback < MssMin || MssFallback > MssMax)
            return $"MSS bounds {MssMin}/{MssFallback}/{MssMax} are not usable.";
        return null;
    }
}
