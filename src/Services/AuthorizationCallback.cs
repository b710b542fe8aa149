/*
 * Checks the query of an OAuth loopback redirect in a fixed order and returns the code only when
 * every check passes: the state first, then the provider's error, then the code's length and
 * characters. Each rejection is an AuthenticationException with a SignInMessages text, Denied for
 * access_denied and Failed for every other case. StateMatches can also be called on its own.
 */
using System.Collections.Specialized;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

namespace GaltaNix.Client.Services;

/// <summary>
/// Checks the loopback callback without depending on how it was received.
/// </summary>
/// <remarks>
/// Takes the query of any provider's listener exactly as it is: not a URI to parse, and not
/// a stream to read. The shared half of an OAuth callback is finished here, independently
/// of the provider.
///
/// Every failure is phrased without provider code: this file knows no provider, and a
/// shared message would lie as soon as a second one exists.
/// </remarks>
public static class AuthorizationCallback
{
    /// <remarks>
    /// A ceiling, not a promise about authorization codes: large enough for any real code,
    /// small enough that nothing else reaches the token exchange unvetted.
    /// </remarks>
    private const int MaxCodeLength = 512;

    /// <summary>
    /// Returns the authorization code or rejects the callback.
    /// </summary>
    /// <param name="query">
    /// Query parameters. Values are already percent-decoded by the caller — the listener
    /// library decodes them itself, so re-parsing them here would only decode a second time.
    /// </param>
    /// <param name="expectedState">The <c>state</c> belonging to this sign-in.</param>
    /// <exception cref="AuthenticationException">
    /// The state is missing or does not match, the provider reported an error, or the code
    /// is malformed.
    /// </exception>
    public static string ReadCode(NameValueCollection query, string expectedState)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentException.ThrowIfNullOrEmpty(expectedState);

        // The state is checked before anything else, so a callback belonging to another sign-in is
        // rejected even when it carries a valid code or an error.
        if (!StateMatches(query["state"], expectedState))
        {
            throw new AuthenticationException(SignInMessages.Failed);
        }

        // Checked before the code: a failed authorization returns an error instead of a code.
        var error = query["error"];
        if (error == "access_denied")
        {
            throw new AuthenticationException(SignInMessages.Denied);
        }

        // Any error value other than access_denied fails with the generic message.
        if (error is not null)
        {
            throw new AuthenticationException(SignInMessages.Failed);
        }

        var code = query["code"];
        if (!IsWellFormedCode(code))
        {
            throw new AuthenticationException(SignInMessages.Failed);
        }

        // The null-forgiving operator is backed by IsWellFormedCode, which returns false for null.
        return code!;
    }

    /// <summary>
    /// Compares without a content-dependent timing signal.
    /// </summary>
    /// <remarks>
    /// For a loopback callback the state is the whole contract with the request that is
    /// allowed to end the sign-in.
    /// </remarks>
    public static bool StateMatches(string? state, string expectedState)
    {
        // A missing state never matches, so a callback without state is rejected.
        if (state is null)
        {
            return false;
        }

        // FixedTimeEquals takes time that depends on the length, not on where the bytes differ,
        // and returns false at once when the lengths differ. Example: "abc" against "abd" runs the
        // full comparison, while "ab" against "abc" returns false immediately. Non-ASCII states
        // compare by their UTF-8 bytes.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(state),
            Encoding.UTF8.GetBytes(expectedState));
    }

    private static bool IsWellFormedCode(string? code)
    {
        // Null, empty, or longer than 512 characters is refused; a code of exactly 512 characters
        // passes this step.
        if (string.IsNullOrEmpty(code) || code.Length > MaxCodeLength)
        {
            return false;
        }

        // ASCII letters, digits and a few punctuation characters; anything else is refused.
        return code.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or '_' or '~');
    }
}
