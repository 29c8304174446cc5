namespace Shared.Contracts.Billing;

/// <summary>
/// Control-plane client for account creation / sign-in. Returns <see cref="AccountResult"/> for
/// every outcome — failures (plan conflict, wrong password) are user-facing results, not
/// exceptions, so the UI can message them inline without a try/catch per call. Cancellation still
/// throws per the project convention.
/// </summary>
public interface IAccountService
{
    /// <summary>
    /// The account this app signed up / in to, or null when this app has not signed in / up to
    /// an account.
    /// </summary>
    AccountProfile? CurrentAccount { get; }

    /// <summary>Raised after sign-in, account deletion, or sign-out changes <see cref="CurrentAccount"/>.</summary>
    event EventHandler? AccountChanged;

    /// <summary>
    /// Creates the account; the result's NextStep says where setup goes next. Like every call here,
    /// a refused or failed sign-up comes back as a failed result with a user-facing message, and
    /// only cancellation throws.
    /// </summary>
    Task<AccountResult> SignUpAsync(string email, string password, bool acceptTerms, string? name = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether the account holds no acceptance record for the current Terms version. Drives the
    /// signed-in terms prompt; false also when no account is held.
    /// </summary>
    Task<bool> TermsOutdatedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Records acceptance of the current Terms version.
    /// </summary>
    Task<AccountResult> AcceptTermsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Confirms the address with the emailed code. A wrong or expired code is a failed result, not
    /// an exception.
    /// </summary>
    Task<AccountResult> VerifyEmailAsync(string email, string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a fresh verification code to the address. The email is passed in because verification
    /// can happen before any CurrentAccount is held.
    /// </summary>
    Task<AccountResult> ResendVerificationAsync(string email, CancellationToken cancellationToken = default);

    /// <summary>
    /// On success, the result's TermsOutdated flag can drive the terms prompt without a separate
    /// TermsOutdatedAsync call.
    /// </summary>
    Task<AccountResult> SignInAsync(string email, string password, CancellationToken cancellationToken = default);

    /// <summary>Emails a reset code if the address is registered — the result never reveals whether it is.</summary>
    Task<AccountResult> RequestPasswordResetAsync(string email, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the code from RequestPasswordResetAsync together with the same email address.
    /// </summary>
    Task<AccountResult> ResetPasswordAsync(string email, string code, string newPassword, CancellationToken cancellationToken = default);

    /// <summary>
    /// Needs a signed-in account, and the current password must be supplied again.
    /// </summary>
    Task<AccountResult> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default);

    /// <summary>
    /// Requires the password again before deleting; success raises AccountChanged.
    /// </summary>
    Task<AccountResult> DeleteAccountAsync(string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns no result, so sign-out has no user-facing failure message; it raises AccountChanged.
    /// </summary>
    Task SignOutAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Why this Windows device most recently signed out on its own, or null when there is no such
    /// reason to show. The default implementation always returns null.
    /// </summary>
    string? SignedOutBecause => null;
}

/// <summary>
/// The account the Windows app last signed up / in to. Holds no credential or security token —
/// only the account's email address and when it was created.
/// </summary>
public sealed record AccountProfile(string Email, DateTimeOffset CreatedAtUtc);

/// <summary>
/// Result of an account call. Failures carry a user-facing message rather than leaking as control-
/// plane codes (<c>not_configured</c>, <c>plan_conflict</c>, <c>account_disabled</c>, …).
/// </summary>
/// <param name="NextStep">Where setup asks the person to go next;
/// <see cref="AccountNextStep.None"/> for results that are not setup steps.</param>
/// <param name="TermsOutdated">True on a sign-in result when the account holds no acceptance
/// record for the current Terms version.</param>
public sealed record AccountResult(bool Succeeded, string Message, AccountProfile? Account = null, AccountNextStep NextStep = AccountNextStep.None, bool TermsOutdated = false);
