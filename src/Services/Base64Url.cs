/*
 * Turns bytes into unpadded URL-safe Base64: it encodes normally, drops the trailing '=' and swaps
 * '+' for '-' and '/' for '_'.
 */
namespace GaltaNix.Client.Services;

/// <summary>
/// Base64 without padding and with the URL-safe alphabet, as OAuth code challenges need it.
/// </summary>
/// <remarks>
/// .NET has the unpadded variant from .NET 9 on. The launcher builds for .NET 8, so the
/// replacement is done here once instead of at each place that uses it.
/// </remarks>
public static class Base64Url
{
    public static string Encode(byte[] bytes)
    {
        // Example: bytes 0xFB 0xFF encode to "+/8=", which becomes "-_8".
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
