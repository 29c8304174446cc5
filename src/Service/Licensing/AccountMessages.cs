/*
 * Fixed English texts for the account flows. The constants ending in Message are shown to the
 * user, and the two ending in Log are short log lines that start with "account:".
 */
namespace Service.Licensing;

/// <summary>
/// What ServerAccountService shows and logs when the server's own message does not apply.
/// </summary>
public static class AccountMessages
{
    /// <summary>
    /// The six-digit length named here matches AuthInvalidVerificationCodeMessage, so changing one
    /// without the other gives the user two different lengths.
    /// </summary>
    public const string AuthVerificationEmailSentMessage = "We sent a 6-digit code to your email. Enter it to verify your address.";
    /// <summary>
    /// Same text as ApiMessages.SignInRequired.
    /// </summary>
    public const string AuthNotSignedInMessage = "Sign in to your account first.";
    public const string AuthTermsAcceptedMessage = "Thanks, you have agreed to the current Terms.";
    public const string AuthInvalidVerificationCodeMessage = "Enter the 6-digit code from the email.";
    public const string AuthEmailVerifiedMessage = "Your email address is verified.";
    public const string AuthEnterPasswordMessage = "Enter your password.";
    public const string AuthWelcomeMessage = "Welcome back.";
    /// <summary>
    /// The wording is the same whether or not an account uses the address, so the reply does not
    /// reveal which addresses are registered.
    /// </summary>
    public const string AuthPasswordResetSentMessage = "If an account uses that address, a reset code is on its way.";
    public const string AuthPasswordUpdatedMessage = "Your password has been changed.";
    public const string AuthCurrentPasswordRequiredMessage = "Enter your current password.";
    public const string AuthEnterPasswordToDeleteMessage = "Enter your password to delete your account.";
    public const string AuthAccountDeletedMessage = "Your account has been deleted.";
    public const string AuthSignedInLog = "account: signed in";
    public const string AuthSignedOutLog = "account: signed out";
    public const string AuthEnterValidEmailMessage = "Enter a valid email address.";
}
