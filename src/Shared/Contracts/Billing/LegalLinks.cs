namespace Shared.Contracts.Billing;

/// <summary>
/// Canonical URLs for the legal pages the client links to: the sign-in, sign-up, and settings
/// screens' inline "by continuing, you agree to the Terms and understand the Privacy Notice" notice,
/// and the About screen.
/// </summary>
public static class LegalLinks
{
    /// <summary>The Terms and Conditions page.</summary>
    public static readonly Uri Terms = new("https://site.example/terms/");

    /// <summary>The Privacy Notice page.</summary>
    public static readonly Uri Privacy = new("https://site.example/privacy/");

    /// <summary>
    /// The account portal's sign-in page, opened in the device's default browser.
    /// </summary>
    public static readonly Uri Portal = new("https://app.site.example/sign-in");
}
