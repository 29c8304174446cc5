/*
 * Declares the native entry points of wireguard.dll and the enums passed to them, so managed code
 * can create or open an adapter, push or read a configuration buffer, switch the adapter up or
 * down, and close it. Create and open return an nint handle, and all five other imports take that
 * handle as their first argument.
 */
using System.Runtime.InteropServices;

namespace Platform.WindowsInterop.WireGuard;

/// <summary>
/// The uint base keeps the state a 32-bit unsigned value when it is passed to SetAdapterState or
/// read back by GetAdapterState.
/// </summary>
internal enum WireGuardAdapterState : uint
{
    Down = 0,
    Up = 1
}

/// <summary>
/// Flags combine with bitwise OR and start at bit 1, so no member sets bit 0; for example,
/// HasPrivateKey | HasListenPort is 2 + 4 = 6.
/// </summary>
[Flags]
internal enum WireGuardInterfaceFlags : uint
{
    HasPrivateKey = 1u << 1,
    HasListenPort = 1u << 2,
    ReplacePeers = 1u << 3
}

/// <summary>
/// HasPublicKey | HasEndpoint gives 1 + 8 = 9; ReplaceAllowedIPs is 32, so no member here sets bit
/// 4 (16).
/// </summary>
[Flags]
internal enum WireGuardPeerFlags : uint
{
    HasPublicKey = 1u << 0,
    HasPresharedKey = 1u << 1,
    HasPersistentKeepalive = 1u << 2,
    HasEndpoint = 1u << 3,
    ReplaceAllowedIPs = 1u << 5
}

internal static class WireGuardNtBindings
{
    /// <summary>
    /// Every import below loads from this one library name.
    /// </summary>
    private const string Dll = "wireguard.dll";

    /// <summary>
    /// Strings are marshalled as UTF-16, and SetLastError lets a caller read the Win32 error with
    /// Marshal.GetLastWin32Error after a failed call.
    /// </summary>
    [DllImport(Dll, EntryPoint = "WireGuardCreateAdapter", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint CreateAdapter(string name, string tunnelType, nint requestedGuid);

    [DllImport(Dll, EntryPoint = "WireGuardOpenAdapter", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint OpenAdapter(string name);

    [DllImport(Dll, EntryPoint = "WireGuardCloseAdapter")]
    internal static extern void CloseAdapter(nint adapter);

    [DllImport(Dll, EntryPoint = "WireGuardSetConfiguration", SetLastError = true)]
    internal static extern bool SetConfiguration(nint adapter, nint config, uint bytes);

    /// <summary>
    /// The byte count is passed by reference, so the native call reads the buffer size and can
    /// write a value back into it.
    /// </summary>
    [DllImport(Dll, EntryPoint = "WireGuardGetConfiguration", SetLastError = true)]
    internal static extern bool GetConfiguration(nint adapter, nint config, ref uint bytes);

    [DllImport(Dll, EntryPoint = "WireGuardSetAdapterState", SetLastError = true)]
    internal static extern bool SetAdapterState(nint adapter, WireGuardAdapterState state);

    [DllImport(Dll, EntryPoint = "WireGuardGetAdapterState", SetLastError = true)]
    internal static extern bool GetAdapterState(nint adapter, out WireGuardAdapterState state);
}
