/*
 * Checks that EntitlementTokenCodec.TryDecode refuses bad tokens with a null token and a specific
 * error message. The cases are an empty string, a token with too few dot-separated parts, and a
 * well-formed token whose signature does not verify against the production key.
 */
using System.Text;
using Shared.Licensing;

namespace TetherNode.Tests.Licensing;

public class EntitlementTokenCodecTests
{
    /// <summary>
    /// Base64url of UTF-8 text, used to build a readable payload part.
    /// </summary>
    static string Encoded(string text) => Base64UrlEncoding.Encode(Encoding.UTF8.GetBytes(text));

    [Theory]
    [InlineData("", "Token is missing or has an unknown format.")]
    [InlineData("tne1.only-one-part", "Token is malformed.")]
    public void Malformed_tokens_are_refused(string text, string expected)
    {
        using var key = EntitlementTokenCodec.ImportPublicKey(EntitlementKeys.ProductionPublicKeyBase64);

        Assert.False(EntitlementTokenCodec.TryDecode(text, key, out var token, out var error));
        Assert.Null(token);
        Assert.Equal(expected, error);
    }

    [Fact]
    public void A_token_whose_signature_does_not_match_the_key_is_refused()
    {
        using var key = EntitlementTokenCodec.ImportPublicKey(EntitlementKeys.ProductionPublicKeyBase64);
        var payload = Encoded("""{"version":1,"accountId":"a","deviceId":"d","status":"Paid"}""");
        // The payload is valid, but the signature is 64 zero bytes, so decoding gets as far as the
        // signature check.
        var forged = "tne1." + payload + "." + Base64UrlEncoding.Encode(new byte[64]);

        Assert.False(EntitlementTokenCodec.TryDecode(forged, key, out var token, out var error));
        Assert.Null(token);
        Assert.Equal("Token signature is invalid.", error);
    }
}
