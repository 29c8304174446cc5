/*
 * Categorises OpenVPN management messages; Other is the zero value, so it is the default for any
 * unset kind.
 */
namespace Platform.WindowsInterop.OpenVpn;

public enum OpenVpnManagementMessageKind
{
    Other,
    State,
    PasswordNeeded,
    PasswordVerificationFailed,
    Fatal,
    Hold,
    Info,
    Log,
    ByteCount,
    Success,
    Error
}
