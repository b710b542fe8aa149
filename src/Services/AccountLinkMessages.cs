/*
 * Gives the account-link failures named accessors for their localized texts, so AccountLinkClient
 * throws with these rather than reading resource strings itself. Each property reads Strings on
 * each access.
 */
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services;

public static class AccountLinkMessages
{
    public static string NotConfigured => Strings.AccountLinkNotConfigured;

    public static string NotAvailable => Strings.AccountLinkNotAvailable;

    public static string SignInRequired => Strings.AccountLinkSignInRequired;

    public static string SameAccount => Strings.AccountLinkSameAccount;

    public static string UnknownAccount => Strings.AccountLinkUnknownAccount;

    public static string TooManyRequests => Strings.AccountLinkTooManyRequests;

    public static string ServerUnavailable => Strings.AccountLinkServerUnavailable;

    public static string InvalidResponse => Strings.AccountLinkInvalidResponse;

    public static string Failed => Strings.AccountLinkFailed;

    /// <summary>
    /// The only formatted message: it puts the other provider's Name into the placeholder using the
    /// current culture.
    /// </summary>
    public static string TokenRejected(LoginProvider other)
        => string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.AccountLinkTokenRejected,
            other.Name);
}
