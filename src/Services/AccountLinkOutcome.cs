/*
 * Carries the result of a link attempt together with an optional PendingMerge, which LinkAsync
 * fills only for a conflict.
 */
namespace GaltaNix.Client.Services;

/// <summary>
/// The answer to <see cref="IAccountLinkClient.LinkAsync"/>: the result and, on a conflict,
/// the token for <see cref="IAccountLinkClient.MergeAsync"/>.
/// </summary>
public sealed class AccountLinkOutcome
{
    public AccountLinkOutcome(AccountLinkResult result, PendingMerge? pendingMerge = null)
    {
        Result = result;
        // Stored as given; in AccountLinkClient.LinkAsync it is non-null exactly when the result
        // is Conflict.
        PendingMerge = pendingMerge;
    }

    public AccountLinkResult Result { get; }

    /// <remarks>
    /// Set exactly when the result is <see cref="AccountLinkResult.Conflict"/>, and then
    /// always: the token is proof of the second account and has to stay with the answer
    /// that said the account already exists.
    /// </remarks>
    public PendingMerge? PendingMerge { get; }
}
