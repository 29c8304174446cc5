/*
 * Table-driven checks of CredentialPolicy. A password counts as acceptable only when
 * DescribePasswordProblem returns null, and IsValidEmail is tried with padded, mixed-case,
 * dotless, spaced and null addresses.
 */
using Shared.Licensing;

namespace TetherNode.Tests.Billing;

public class CredentialPolicyTests
{
    [Theory]
    [InlineData(null, false)]
    [InlineData("abc1234", false)]
    [InlineData("abcdefgh", false)]
    [InlineData("12345678", false)]
    [InlineData("abcdefg1", true)]
    public void A_password_needs_eight_characters_a_letter_and_a_digit(string? password, bool acceptable)
    {
        // The ! only silences the nullable warning, so the null row must report a problem rather
        // than throw.
        Assert.Equal(acceptable, CredentialPolicy.DescribePasswordProblem(password!) is null);
    }

    [Theory]
    [InlineData(" Fan@Example.COM ", true)]
    [InlineData("fan@example", false)]
    [InlineData("fan example@example.com", false)]
    [InlineData(null, false)]
    public void An_email_address_needs_one_at_and_a_dot_and_no_spaces(string? email, bool valid)
    {
        Assert.Equal(valid, CredentialPolicy.IsValidEmail(email!));
    }
}
