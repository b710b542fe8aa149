/*
 * Gathers the sign-in failure texts from the `Strings` resources. The parameterless ones return
 * the resource unchanged, and the ones that take a `LoginProvider` format its `Name` into the
 * resource text using the current culture.
 */
using System.Globalization;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services;

/// <summary>
/// The client's wording for a sign-in failure, taken from the resource text so the
/// same wording serves every place that shows it. Culture-bound because it is
/// resource text.
/// </summary>
public static class SignInMessages
{
    /// <summary>
    /// What the user sees when a sign-in fails for a reason with no more specific message.
    /// </summary>
    public static string Failed => Strings.SignInFailed;

    /// <summary>
    /// The provider's name fills `{0}` of the resource text. An index beyond `{0}` in that text
    /// would make `string.Format` throw `FormatException`, and a text without `{0}` just leaves the
    /// name out.
    /// </summary>
    public static string NotConfigured(LoginProvider provider) =>
        string.Format(CultureInfo.CurrentCulture, Strings.SignInNotConfigured, provider.Name);

    public static string NotAvailable => Strings.SignInNotAvailable;

    public static string Denied => Strings.SignInDenied;

    public static string TimedOut(LoginProvider provider) =>
        string.Format(CultureInfo.CurrentCulture, Strings.SignInTimedOut, provider.Name);

    public static string Cancelled => Strings.SignInCancelled;

    public static string PortInUse => Strings.SignInPortInUse;

    public static string BrowserFailed => Strings.SignInBrowserFailed;

    public static string ServerUnreachable(LoginProvider provider) =>
        string.Format(CultureInfo.CurrentCulture, Strings.SignInServerUnreachable, provider.Name);
}
