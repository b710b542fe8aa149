/*
 * The answers of the account link, invite and access request clients, and a merge kept for the
 * user's confirmation.
 */
using GaltaNix.Client.Models;

namespace GaltaNix.Client.Services;

/// <summary>The result of linking a provider to the account.</summary>
public enum AccountLinkResult
{
    Linked,
    AlreadyLinked,
    /// <summary>The provider's identity belongs to another account; a merge is possible.</summary>
    Conflict,
}

/// <summary>The result of redeeming an invite code.</summary>
public enum InviteRedeemResult
{
    Redeemed,
    Granted = Redeemed,
    Unknown,
    AlreadyRedeemed,
    AlreadyEntitled,
    Revoked,
    Expired,
    InvalidCode,
    RateLimited,
    NetworkError,
    SignedOut,
    Failed,
}

/// <summary>The result of asking for access to a game.</summary>
public enum AccessRequestResult
{
    Requested,
    Delivered = Requested,
    AlreadyOpen,
    AlreadyRequested = AlreadyOpen,
    AlreadyEntitled,
    OwnedViaAdmin = AlreadyEntitled,
    RecentlyDenied,
    InvalidName,
    InvalidGame,
    RateLimited,
    NetworkError,
    SignedOut,
    Failed,
}

/// <summary>
/// The other provider's token from a link that met an existing account, kept until the user
/// decides on the merge. It can be taken once; discarding it forgets it.
/// </summary>
public sealed class PendingMerge(LoginProvider provider, string token)
{
    private string? _token = token;

    public LoginProvider Provider { get; } = provider ?? throw new ArgumentNullException(nameof(provider));

    /// <summary>The token, or null when it was taken or discarded before.</summary>
    public string? Take() => Interlocked.Exchange(ref _token, null);

    public void Discard() => _token = null;
}
