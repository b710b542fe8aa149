using System.Text.Json.Serialization;

namespace GaltaNix.Client.Services;

/// <summary>
/// Options for signing in with Discord (OAuth 2.0). The launcher opens the browser to
/// discord.com/oauth2/authorize and catches the redirect on a local address (RFC 8252). The
/// exchange uses PKCE, so no client secret is kept on the disk. The address has to be one of the
/// OAuth2 redirect URIs of the application on the developer portal.
/// </summary>
public sealed class DiscordAuthOptions : OAuthOptions
{
    /// <summary>The default port of the local redirect address.</summary>
    public const int DefaultRedirectPort = 53134;

    /// <summary>Options for the default address and the endpoints defined by this class.</summary>
    public DiscordAuthOptions() : base(DefaultRedirectPort)
    {
    }

    // 17 digits today; the 15–25 range keeps up with Discord growing its snowflakes.
    /// <inheritdoc />
    [JsonIgnore]
    public override bool IsConfigured =>
        ClientId.Length is >= 15 and <= 25 && ClientId.All(char.IsAsciiDigit);

    /// <inheritdoc />
    [JsonIgnore]
    protected override Uri AuthorizeEndpoint => new("https://discord.com/oauth2/authorize");

    /// <inheritdoc />
    [JsonIgnore]
    protected override string Scope => "identify";

    /// <summary>A copy holding a valid value for each numeric setting.</summary>
    public DiscordAuthOptions Sanitize() => new()
    {
        ClientId = SanitizedClientId,
        RedirectPort = SanitizedPort,
        CallbackTimeout = SanitizedTimeout,
    };
}
