using System.Text.Json.Serialization;

namespace GaltaNix.Client.Services;

/// <summary>
/// The account served by the OpenID Connect userinfo endpoint: the sub feeds the account hash
/// (stable and unique for each user, unlike the email); the name is the display name. Without a
/// usable name the sign-in yields no user.
/// </summary>
public sealed class GoogleUserResponse
{
    /// <summary>The never reassigned identifier of the account in Google.</summary>
    [JsonPropertyName("sub")]
    public string? Sub { get; init; }

    /// <summary>The full name of the account: the display name, when the account holds one.</summary>
    [JsonPropertyName("name")]
    public string? Name { get; init; }
}
