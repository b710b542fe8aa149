/*
 * Twitch-specific settings for the shared OAuth base: the fixed redirect port, the authorize
 * endpoint, a localhost redirect host and an empty scope. `IsConfigured` decides whether Twitch
 * sign-in may open at all.
 */
using System.Text.Json.Serialization;

namespace GaltaNix.Client.Services;

/// <summary>
/// Where Twitch sign-in comes from: the Client ID of the SOLDERO application in the
/// Twitch developer console, the fixed port of its loopback redirect, and how long
/// the browser gets to be completed.
/// </summary>
/// <remarks>
/// The Client ID is a public identifier: it travels in every authorize and token
/// request and cannot be kept secret, which is why there is no client secret
/// anywhere in this class.
/// </remarks>
public sealed class TwitchAuthOptions : OAuthOptions
{
    /// <summary>The port of the loopback redirect registered with Twitch.</summary>
    public const int DefaultRedirectPort = 53135;

    public TwitchAuthOptions() : base(DefaultRedirectPort) { }

    [JsonIgnore]
    public override bool IsConfigured
    {
        // Between 10 and 64 characters, alphanumeric only: anything else is an
        // unfilled placeholder and the sign-in stays closed.
        get
        {
            // For example, a 30-character letters-and-digits id passes. An empty id (length 0), a
            // 9-character id, or one containing a hyphen or a space does not.
            var length = ClientId.Length;
            return length >= 10 && length <= 64
                && ClientId.All(char.IsAsciiLetterOrDigit);
        }
    }

    /// <summary>Twitch's one host for the user's browser.</summary>
    [JsonIgnore]
    protected override Uri AuthorizeEndpoint =>
        new("https://id.twitch.tv/oauth2/authorize");

    [JsonIgnore]
    protected override string RedirectHost => "localhost";

    /// <summary>Empty on purpose: validating a token needs no scopes at all.</summary>
    [JsonIgnore]
    protected override string Scope => string.Empty;

    /// <summary>
    /// Returns a new options object holding the base class's sanitized id, port and timeout,
    /// leaving the instance it is called on unchanged. The overridden endpoint, host and scope come
    /// with the type itself.
    /// </summary>
    public TwitchAuthOptions Sanitize() => new()
    {
        ClientId = SanitizedClientId,
        RedirectPort = SanitizedPort,
        CallbackTimeout = SanitizedTimeout,
    };
}
