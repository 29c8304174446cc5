using System.Linq;
using System.Text.RegularExpressions;

namespace Shared.Licensing;

/// <summary>The rules accounts live by.
///
/// <para>Client and server both use this, so the two can never disagree about whether a password
/// is acceptable or an address is well-formed.</para></summary>
public static partial class CredentialPolicy
{
    /// <summary>The shortest password that is accepted.</summary>
    public const int MinPasswordLength = 8;

    /// <summary>Big enough for any password, small enough that hashing one can never be expensive.</summary>
    public const int MaxPasswordLength = 128;

    /// <summary>The longest an email address can legally be (RFC 5321).</summary>
    public const int MaxEmailLength = 254;

    /// <summary>The canonical form of an address: the one the store compares, so
    /// <c>Fan@Example.COM</c> and <c>fan@example.com</c> are always the same account.</summary>
    public static string NormalizeEmail(string email) => (email ?? "").Trim().ToLowerInvariant();

    /// <summary>True when <paramref name="email"/> looks like an address a person can receive mail at.
    /// This is a sanity check, not a deliverability one: it refuses spaces and a missing @ or dot.</summary>
    public static bool IsValidEmail(string email)
    {
        // Normalizing first means surrounding spaces and letter case never fail an address that
        // the store would accept, and null becomes an empty string that the length check refuses.
        var normalized = NormalizeEmail(email);
        return normalized.Length is > 0 and <= MaxEmailLength && EmailPattern().IsMatch(normalized);
    }

    /// <summary>Why a password is unacceptable, or <c>null</c> when it is fine. Display copy.</summary>
    public static string? DescribePasswordProblem(string password, string email = null)
    {
        // Null or empty is reported as too short, so a caller gets a message rather than an
        // exception.
        if (string.IsNullOrEmpty(password) || password.Length < MinPasswordLength)
            return $"Je wachtwoord moet minimaal {MinPasswordLength} tekens lang zijn.";

        if (password.Length > MaxPasswordLength)
            return $"Je wachtwoord mag maximaal {MaxPasswordLength} tekens lang zijn.";

        // char.IsLetter and char.IsDigit accept any Unicode letter or digit, so "wachtwoord١"
        // counts as having a digit.
        var letters = password.Any(char.IsLetter);
        var digits = password.Any(char.IsDigit);
        if (!letters || !digits)
            return "Je wachtwoord moet een letter én een cijfer bevatten.";

        return null;
    }

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant)]
    private static partial Regex EmailPattern();
}
