/*
 * Converts between bytes and unpadded URL-safe Base64, swapping '+' and '/' for '-' and '_'.
 */
using System;

namespace Shared.Licensing
{
    /// <summary>
    /// URL-safe Base64 without padding.
    /// </summary>
    internal static class Base64UrlEncoding
    {
        public static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Decode(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            // Restores '=' padding to a multiple of four; length 6 gains two.
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
