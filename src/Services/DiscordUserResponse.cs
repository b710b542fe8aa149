using System.Text.Json.Serialization;

namespace GaltaNix.Client.Services;

/// <summary>
/// The account served by GET /users/@me: the id feeds the account hash; the name is shown in the
/// account view.
/// </summary>
public sealed class DiscordUserResponse
{
    /// <summary>The numeric id of the account on Discord.</summary>
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    /// <summary>The unique handle of the account: the fallback for the display name.</summary>
    [JsonPropertyName("username")]
    public string? Username { get; init; }

    /// <summary>The display name shown in the interface. May be absent or empty.</summary>
    [JsonPropertyName("global_name")]
    public string? GlobalName { get; init; }

    /// <summary>The name that may be shown: the display name and else the username, trimmed, within the maximum length and without control characters (DisplayNameRule).</summary>
    [JsonIgnore]
    public string? DisplayName =>
        DisplayNameRule.IsUsable(GlobalName) ? GlobalName.Trim() :
        DisplayNameRule.IsUsable(Username) ? Username.Trim() :
        null;
}
