using System.Text.Json.Serialization;

namespace GaltaNix.Client.Services;

/// <summary>
/// Options for signing in with Google (OAuth 2.0 with OpenID Connect). The code exchange goes
/// through a worker that holds the client secret. The Client ID comes from a Google Cloud project
/// of type Desktop; <see cref="RedirectPort"/> has to fit the redirect URIs of that same project.
/// </summary>
public sealed class GoogleAuthOptions : OAuthOptions
{
    /// <summary>The default port of the local redirect address.</summary>
    public const int DefaultRedirectPort = 53136;

    // Every client id ends with this.
    private const string ClientIdSuffix = ".apps.googleusercontent.com";

    /// <summary>Options for the default address and the endpoints defined by this class.</summary>
    public GoogleAuthOptions() : base(DefaultRedirectPort)
    {
    }

    /// <summary>
    /// Where the code is exchanged: the worker that carries the Google credentials
    /// (POST v1/oauth/google/token).
    /// </summary>
    [JsonIgnore]
    public Uri? TokenEndpoint { get; init; }

    /// <inheritdoc />
    [JsonIgnore]
    public override bool IsConfigured =>
        TokenEndpoint is not null
        && ClientId.Length > ClientIdSuffix.Length && ClientId.Length <= 200
        && ClientId.EndsWith(ClientIdSuffix, StringComparison.Ordinal)
        && ClientId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <inheritdoc />
    [JsonIgnore]
    protected override Uri AuthorizeEndpoint => new("https://accounts.google.com/o/oauth2/v2/auth");

    /// <inheritdoc />
    [JsonIgnore]
    protected override string Scope => "openid profile";

    /// <summary>
    /// Asks Google for a refresh token besides the access token.
    /// </summary>
    [JsonIgnore]
    protected override IEnumerable<(string Name, string Value)> ExtraAuthorizeParameters =>
        [("access_type", "offline")];

    /// <summary>A copy holding a valid value for each numeric setting and the token address under the worker address given.</summary>
    public GoogleAuthOptions Sanitize(Uri? workerEndpoint) => new()
    {
        ClientId = SanitizedClientId,
        RedirectPort = SanitizedPort,
        CallbackTimeout = SanitizedTimeout,
        TokenEndpoint = workerEndpoint is null ? null : new Uri(workerEndpoint, "v1/oauth/google/token"),
    };
}
