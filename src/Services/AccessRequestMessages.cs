/*
 * Maps each AccessRequestResult value to its localized line with one switch expression that every
 * caller shares.
 */
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services;

/// <summary>
/// The user-facing line for each <see cref="AccessRequestResult"/>.
/// </summary>
/// <remarks>
/// One table, localized once, and not a message per call site: the same result has to read
/// the same in the catalog dialog and after a download that could not be started.
/// </remarks>
public static class AccessRequestMessages
{
    /// <summary>
    /// A value not named here, including a number cast to the enum, falls to AccessRequestFailed
    /// instead of throwing. The text is read from Strings on each call and is not cached here.
    /// </summary>
    public static string For(AccessRequestResult result) => result switch
    {
        AccessRequestResult.Requested => Strings.AccessRequestRequested,
        AccessRequestResult.AlreadyOpen => Strings.AccessRequestAlreadyOpen,
        AccessRequestResult.AlreadyEntitled => Strings.AccessRequestAlreadyEntitled,
        AccessRequestResult.RecentlyDenied => Strings.AccessRequestRecentlyDenied,
        AccessRequestResult.InvalidName => Strings.AccessRequestInvalidName,
        AccessRequestResult.InvalidGame => Strings.AccessRequestInvalidGame,
        AccessRequestResult.RateLimited => Strings.AccessRequestRateLimited,
        AccessRequestResult.NetworkError => Strings.AccessRequestNetworkError,
        AccessRequestResult.SignedOut => Strings.AccessRequestSignedOut,
        _ => Strings.AccessRequestFailed
    };
}
