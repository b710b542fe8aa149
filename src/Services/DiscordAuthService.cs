/*
 * Looks up the signed-in Discord account once the inherited OAuth flow holds an access token. It
 * calls users/@me under the same versioned base as the token endpoint and builds an OAuthUser from
 * the reply. A rejected token, or a reply without an id or a usable name, gives null; any other
 * error status throws from EnsureSuccessStatusCode.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GaltaNix.Client.Models;
using GaltaNix.Client.Services.Stats;

namespace GaltaNix.Client.Services;

/// <summary>
/// The Discord version of the OAuth 2.0 flow (OAuthLoginService): redirect with PKCE, exchange
/// against the token endpoint and then /users/@me with the access token.
/// </summary>
public sealed class DiscordAuthService(
    DiscordAuthOptions options,
    HttpClient http,
    IBrowserLauncher browser,
    IRedirectListenerFactory listeners,
    ITokenStore store,
    TimeProvider time) : OAuthLoginService(options, http, browser, listeners, store, time)
{
    /// <summary>The token and user endpoints of the current API version.</summary>
    public static readonly Uri ApiBase = new("https://discord.com/api/v10/");

    /// <inheritdoc />
    public override LoginProvider Provider => LoginProvider.Discord;

    /// <inheritdoc />
    protected override Uri TokenEndpoint => new(ApiBase, "oauth2/token");

    /// <inheritdoc />
    protected override async Task<OAuthUser?> GetUserAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(ApiBase, "users/@me"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await Http.SendAsync(request, cancellationToken);
        // A 401 means the token itself was refused, and it is reported as no user rather than as
        // an exception, unlike every other error status below.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        var user = await response.Content.ReadFromJsonAsync<DiscordUserResponse>(cancellationToken);
        // DisplayName tries global_name and then username through DisplayNameRule, so an account
        // with an empty global_name and a usable username still gets through here.
        if (user is not { Id.Length: > 0, DisplayName: not null })
        {
            return null;
        }

        return new OAuthUser(user.DisplayName, DiscordIdHash.FromDiscordId(user.Id));
    }
}
