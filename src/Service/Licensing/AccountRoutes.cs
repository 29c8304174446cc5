/*
 * Relative paths for the account calls, resolved against LicensingClient.ServerAddress, which
 * always ends with "/". A leading slash here would replace the base address's path instead of
 * extending it.
 */
namespace Service.Licensing;

/// <summary>
/// The licensing server's account routes, in the style of ReportingRoutes: no leading slash.
/// </summary>
public static class AccountRoutes
{
    public const string SignUp = "v1/account/sign-up";
    public const string Account = "v1/account";
    public const string AcceptTerms = "v1/account/terms";
    public const string VerifyEmail = "v1/account/verify-email";
    /// <summary>
    /// Sits one segment below VerifyEmail.
    /// </summary>
    public const string ResendVerify = "v1/account/verify-email/resend";
    public const string SignIn = "v1/account/sign-in";
    public const string ForgotPassword = "v1/account/forgot-password";
    public const string ResetPassword = "v1/account/reset-password";
    public const string ChangePassword = "v1/account/change-password";
    public const string DeleteAccount = "v1/account/delete";
    public const string SignOut = "v1/account/sign-out";
}
