/*
 * Turns hotspot start and stop requests into new RuntimeSnapshot copies, handing the real work to
 * the injected adapter and recording the outcome in HotspotState and LastErrorSummary. The
 * snapshot passed in is not changed; each call returns a copy made with a with-expression.
 * ValidateConfiguration is a separate check on the SSID and password, and Start does not call it
 * itself.
 */
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace Service.Hotspot;

public sealed class HotspotService
{
    private readonly IHotspotAdapter _adapter;

    public HotspotService(IHotspotAdapter adapter)
    {
        _adapter = adapter;
    }

    public (bool IsValid, string? Reason) ValidateConfiguration(string ssid, string password)
    {
        if (string.IsNullOrWhiteSpace(ssid))
            return (false, "SSID is required.");
        // Length counts UTF-16 characters, not encoded bytes.
        if (ssid.Length > 32)
            return (false, "SSID must be 32 characters or fewer.");
        // A whitespace-only password fails here even when it is 8 or more characters long.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
            return (false, "Password must be at least 8 characters.");

        return (true, null);
    }

    public RuntimeSnapshot Start(RuntimeSnapshot snapshot, string ssid, string password, string? upstreamAdapterName = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Capability is checked before every start, so an unsupported host never reaches
        // _adapter.Start and the snapshot carries the adapter's reason instead.
        var capability = _adapter.CheckCapability();
        if (!capability.IsSupported)
        {
            return snapshot with
            {
                HotspotState = HotspotOperationalState.Unsupported,
                LastErrorSummary = capability.UnsupportedReason
            };
        }

        var result = _adapter.Start(ssid, password, upstreamAdapterName);
        return result.Success
            ? snapshot with
            {
                HotspotState = HotspotOperationalState.On,
                LastErrorSummary = null
            }
            : snapshot with
            {
                HotspotState = HotspotOperationalState.Failed,
                LastErrorSummary = result.ErrorReason
            };
    }

    public RuntimeSnapshot Stop(RuntimeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The adapter's stop outcome is not checked; the snapshot is always reset to Off, Blocked
        // and Unknown, and LastErrorSummary is left as it was.
        _adapter.Stop();
        return snapshot with
        {
            HotspotState = HotspotOperationalState.Off,
            ProtectionState = ProtectionState.Blocked,
            PathHealth = PathHealthState.Unknown
        };
    }
}
