/*
 * An immutable record of one remembered sign-in that System.Text.Json writes from its properties
 * and reads back through the constructor. `ProtectedTokenStore.Load` applies `IsComplete` as a
 * gate before returning it. The derived `LoginProvider` and `IsComplete` are marked `JsonIgnore`,
 * so only the five stored values reach the file.
 */
using System.Text.Json.Serialization;
using GaltaNix.Client.Models;
using GaltaNix.Client.Services.Stats;

namespace GaltaNix.Client.Services;

/// <summary>
/// What the launcher remembers about a sign-in from one run to the next: the access
/// token, the one that renews it, when the sign-in expires, the name to show — and
/// which provider all of that came from. Stored encrypted by
/// <see cref="ProtectedTokenStore"/>, which decides where it lives.
/// </summary>
public sealed class StoredSignIn
{
    /// <summary>
    /// Values are taken as given, and validation is left to `IsComplete` rather than thrown here. A
    /// malformed but parseable file therefore deserializes and is then discarded, instead of
    /// raising an exception from the constructor.
    /// </summary>
    [JsonConstructor]
    public StoredSignIn(
        string accessToken,
        string refreshToken,
        DateTimeOffset expiresAt,
        string displayName,
        string? provider = null)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        ExpiresAt = expiresAt;
        DisplayName = displayName;
        Provider = provider ?? LoginProvider.Discord.Key;
    }

    public string AccessToken { get; }
    public string RefreshToken { get; }
    public DateTimeOffset ExpiresAt { get; }
    public string DisplayName { get; }

    /// <summary>
    /// Which provider this remembered sign-in belongs to, as its key. A sign-in stored
    /// without one reads back as Discord.
    /// </summary>
    public string Provider { get; }

    /// <summary>The provider this is, or null for a key this version does not know.</summary>
    [JsonIgnore]
    public LoginProvider? LoginProvider => Models.LoginProvider.FromKey(Provider);

    /// <summary>
    /// Complete means a well-formed access token, a well-formed refresh token where there
    /// is one, a usable display name and a provider this version knows. Anything else is
    /// not a sign-in to restore but one to discard and redo in the login window.
    /// </summary>
    [JsonIgnore]
    public bool IsComplete =>
        TokenFormat.IsWellFormed(AccessToken)
        && (RefreshToken is null || TokenFormat.IsWellFormed(RefreshToken))
        && DisplayNameRule.IsUsable(DisplayName)
        && LoginProvider is not null;
}
