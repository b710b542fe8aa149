/*
 * Accepts a token only if it is 1 to 4096 characters long and, after its trailing `'='` padding is
 * stripped, non-empty and made only of the allowed characters.
 */
namespace GaltaNix.Client.Services;

/// <summary>
/// Decides which stored sign-ins are worth reading back at startup. The launcher
/// stores what it receives unread; this check simply keeps an empty or unsafe field
/// from becoming a header value on every later request.
/// </summary>
public static class TokenFormat
{
    private const int MaxLength = 4096;

    public static bool IsWellFormed(string? token)
    {
        if (string.IsNullOrEmpty(token) || token.Length > MaxLength)
            return false;
        // Only trailing `'='` characters are removed. For example, `"abc=="` passes, `"a=bc"`
        // fails on the inner `'='`, and `"=="` fails because nothing is left.
        var body = token.TrimEnd('=');
        return body.Length > 0 && body.All(InTokenAlphabet);
    }

    /// <summary>
    /// The characters of a bearer token before its trailing '=' padding: ASCII letters
    /// and digits and the marks + / - _ . ~ — nothing else.
    /// </summary>
    private static bool InTokenAlphabet(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '-' or '_' or '.' or '~';
}
