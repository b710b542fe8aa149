/*
 * The settings every OAuth provider shares: the public client id, the port of the loopback
 * redirect and how long the browser may take. The Sanitized values replace a setting out of range
 * with its default; subclasses name the provider's endpoint, scope and extra parameters, and
 * AuthorizeUri puts them together with the sign-in's state and PKCE challenge.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace GaltaNix.Client.Services;

/// <summary>Options of one OAuth 2.0 provider with PKCE and a loopback redirect (RFC 8252).</summary>
public abstract class OAuthOptions
{
    /// <summary>The callback timeout used when none or an unusable one is configured.</summary>
    public static readonly TimeSpan DefaultCallbackTimeout = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan MinCallbackTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxCallbackTimeout = TimeSpan.FromMinutes(30);

    private readonly int _defaultRedirectPort;

    protected OAuthOptions(int defaultRedirectPort)
    {
        _defaultRedirectPort = defaultRedirectPort;
        RedirectPort = defaultRedirectPort;
    }

    /// <summary>The public id of the launcher's application at the provider.</summary>
    public string ClientId { get; init; } = string.Empty;

    /// <summary>The loopback port the provider redirects the browser to.</summary>
    public int RedirectPort { get; init; }

    /// <summary>How long the user has to finish the sign-in in the browser.</summary>
    public TimeSpan CallbackTimeout { get; init; } = DefaultCallbackTimeout;

    /// <summary>Whether the provider is set up well enough to offer its sign-in.</summary>
    [JsonIgnore]
    public abstract bool IsConfigured { get; }

    [JsonIgnore]
    protected abstract Uri AuthorizeEndpoint { get; }

    [JsonIgnore]
    protected abstract string Scope { get; }

    /// <summary>The host of the redirect address the provider has registered.</summary>
    [JsonIgnore]
    protected virtual string RedirectHost => "127.0.0.1";

    [JsonIgnore]
    protected virtual IEnumerable<(string Name, string Value)> ExtraAuthorizeParameters => [];

    /// <summary>The client id without surrounding blanks.</summary>
    [JsonIgnore]
    protected string SanitizedClientId => ClientId?.Trim() ?? string.Empty;

    /// <summary>The configured port when it is a user port, the default otherwise.</summary>
    [JsonIgnore]
    protected int SanitizedPort => RedirectPort is >= 1024 and <= 65535 ? RedirectPort : _defaultRedirectPort;

    /// <summary>The configured timeout when it is between 30 seconds and 30 minutes, the default otherwise.</summary>
    [JsonIgnore]
    protected TimeSpan SanitizedTimeout =>
        CallbackTimeout >= MinCallbackTimeout && CallbackTimeout <= MaxCallbackTimeout ? CallbackTimeout : DefaultCallbackTimeout;

    /// <summary>The loopback address the browser is sent back to.</summary>
    [JsonIgnore]
    public Uri RedirectUri => new($"http://{RedirectHost}:{RedirectPort}/");

    /// <summary>The provider's authorize address for one sign-in.</summary>
    public Uri AuthorizeUri(string state, string codeChallenge)
    {
        var query = new StringBuilder();
        foreach (var (name, value) in new[]
            {
                ("response_type", "code"),
                ("client_id", ClientId),
                ("redirect_uri", RedirectUri.AbsoluteUri),
                ("scope", Scope),
                ("state", state),
                ("code_challenge", codeChallenge),
                ("code_challenge_method", "S256"),
            }.Concat(ExtraAuthorizeParameters))
        {
            query.Append(query.Length == 0 ? '?' : '&')
                .Append(name).Append('=').Append(Uri.EscapeDataString(value));
        }
        return new Uri(AuthorizeEndpoint.GetLeftPart(UriPartial.Path) + query);
    }
}

/// <summary>The account a provider names for an access token: the name to show and the hashed id.</summary>
public sealed record OAuthUser(string DisplayName, string? IdHash);
