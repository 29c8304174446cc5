using System.Security.Principal;

namespace UI.Desktop;

/// <summary>
/// Whether the process is elevated, judged by the current token being owned by the
/// built-in Administrators group.
/// </summary>
internal static class RuntimeEnvironment
{
    /// <summary>
    /// A token that reports no owner counts as not elevated.
    /// </summary>
    public static bool IsElevated =>
        WindowsIdentity.GetCurrent().Owner?.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ?? false;
}
