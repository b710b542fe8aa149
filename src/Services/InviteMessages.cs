using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services;

/// <summary>
/// What the player is told about a code verdict, whichever page asked: the account and the bundle
/// pages share this mapping, so neither one keeps a private copy of the strings of an answer both
/// of them give.
/// </summary>
public static class InviteMessages
{
    /// <summary>The result of trying a code.</summary>
    public static string For(InviteRedeemResult result) => result switch
    {
        InviteRedeemResult.Redeemed => Strings.InviteRedeemed,
        InviteRedeemResult.Unknown => Strings.InviteUnknown,
        InviteRedeemResult.AlreadyRedeemed => Strings.InviteAlreadyRedeemed,
        InviteRedeemResult.AlreadyEntitled => Strings.InviteAlreadyEntitled,
        InviteRedeemResult.Revoked => Strings.InviteRevoked,
        InviteRedeemResult.Expired => Strings.InviteExpired,
        InviteRedeemResult.InvalidCode => Strings.InviteInvalidCode,
        InviteRedeemResult.RateLimited => Strings.InviteRateLimited,
        InviteRedeemResult.NetworkError => Strings.InviteNetworkError,
        InviteRedeemResult.SignedOut => Strings.InviteSignedOut,
        _ => Strings.InviteFailed,
    };
}
