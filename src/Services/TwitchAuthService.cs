/*
 * Supplies the Twitch parts of the shared OAuth login: the provider, the token endpoint and
 * `GetUserAsync`, which turns an access token into a user through Twitch's validate endpoint.
 * `GetUserAsync` returns null for any token that does not yield a usable account. Otherwise it
 * returns an `OAuthUser` with the trimmed login and the hashed account id.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using GaltaNix.Client.Models;
using GaltaNix.Client.Services.Stats;

namespace GaltaNix.Client.Services;

/// <summary>
/// Signing in with Twitch from the launcher: the browser flow against Twitch and the
/// token exchange live in <see cref="OAuthLoginService"/>; the account behind the
/// token comes from Twitch's endpoint for validating an access token (OAuth2 validate).
///
/// The account id leaves the provider hashed: raw ids are not passed on.
/// </summary>
public sealed class TwitchAuthService : OAuthLoginService
{
    private static readonly Uri ValidateEndpoint =
        new("https://id.twitch.tv/oauth2/validate");

    public TwitchAuthService(
        TwitchAuthOptions options,
        HttpClient http,
        IBrowserLauncher browser,
        IRedirectListenerFactory listeners,
        ITokenStore store,
        TimeProvider time)
        : base(options, http, browser, listeners, store, time)
    {
    }

    public override LoginProvider Provider => LoginProvider.Twitch;
    protected override Uri TokenEndpoint => new("https://id.twitch.tv/oauth2/token");

    protected override async Task<OAuthUser?> GetUserAsync(
        string accessToken, CancellationToken cancellationToken)
    {
        // The token goes on this request's own header, not on the `Http` client's defaults, so it
        // is not sent with other requests made through that client.
        using var request = new HttpRequestMessage(HttpMethod.Get, ValidateEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", accessToken);
        using var response = await Http.SendAsync(request, cancellationToken);
        // Expired and rejected answer identically: nobody is signed in.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            return null;
        // Any other non-success status, such as 500 or 429, throws `HttpRequestException`. A
        // server failure is therefore not mistaken for a signed-out user.
        response.EnsureSuccessStatusCode();
        // A JSON `null` body gives a null `user`, which is handled below. A malformed body throws
        // `JsonException` to the caller.
        var user = await response.Content
            .ReadFromJsonAsync<TwitchValidateResponse>(cancellationToken);
        // The validated token has to belong to the SOLDERO application: Client ID
        // checks keep a token minted for another application from passing for
        // "validated by Twitch".
        if (user is null
            || !string.Equals(user.ClientId, Options.ClientId, StringComparison.Ordinal))
        {
            return null;
        }
        // The raw login, including null, is judged by `IsUsable` before `Trim`, and only the
        // trimmed form is returned as the display name.
        if (!DisplayNameRule.IsUsable(user.Login))
            return null;
        return new OAuthUser(user.Login.Trim(),
            AccountIdHash.FromProviderId(Provider, user.UserId));
    }
}

/// <summary>
/// The validate endpoint's answer for a token that is still usable (OAuth2
/// <c>/validate</c>). <c>login</c> is the account name the launcher shows, and
/// <c>client_id</c> proves the token was minted for the SOLDERO application.
/// </summary>
public sealed class TwitchValidateResponse
{
    /// <summary>The Client ID the token was issued for.</summary>
    [JsonPropertyName("client_id")]
    public string? ClientId { get; init; }

    /// <summary>The account name.</summary>
    [JsonPropertyName("login")]
    public string? Login { get; init; }

    /// <summary>The account's id — hashed before it leaves the app.</summary>
    [JsonPropertyName("user_id")]
    public string? UserId { get; init; }
}
