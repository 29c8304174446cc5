namespace TetherNode.Tests.Billing;

/// <summary>
/// A test that keeps a signed-in session: the session is kept with DPAPI, which exists only on
/// Windows, so elsewhere it is reported as skipped.
/// </summary>
sealed class WindowsFactAttribute : FactAttribute
{
    public WindowsFactAttribute() => Skip = OperatingSystem.IsWindows() ? null : WindowsOnly.Reason;
}

/// <inheritdoc cref="WindowsFactAttribute"/>
sealed class WindowsTheoryAttribute : TheoryAttribute
{
    public WindowsTheoryAttribute() => Skip = OperatingSystem.IsWindows() ? null : WindowsOnly.Reason;
}

static class WindowsOnly
{
    public const string Reason = "The session is kept with DPAPI, which only Windows has.";
}
