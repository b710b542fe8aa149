/*
 * Looks up the signed-in Google account through the OpenID Connect userinfo endpoint once the
 * inherited OAuth flow has an access token. The code exchange goes to the worker address held in
 * the options, and the client id is not sent with it. A missing worker address throws
 * HttpRequestException when the token endpoint is read. The user is built from the trimmed name
 * and a hash of the provider and sub.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GaltaNix.Client.Models;
using GaltaNix.Client.Services.Stats;

namespace GaltaNix.Client.Services;

/// <summary>
/// The Google version of the OAuth 2.0 flow (OAuthLoginService): redirect with PKCE, exchange
/// against the worker that holds the client secret and then the userinfo endpoint with the access
/// token.
/// </summary>
public sealed class GoogleAuthService(
    GoogleAuthOptions options,
    HttpClient http,
    IBrowserLauncher browser,
    IRedirectListenerFactory listeners,
    ITokenStore store,
    TimeProvider time) : OAuthLoginService(options, http, browser, listeners, store, time)
{
    /// <summary>
    /// A fixed Google address, not taken from the options, unlike the token endpoint.
    /// </summary>
    private static readonly Uri UserInfoEndpoint = new("https://openidconnect.googleapis.com/v1/userinfo");

    /// <summary>
    /// Keeps the options typed as GoogleAuthOptions so that the Google-only TokenEndpoint can be
    /// read; the base class gets the same object.
    /// </summary>
    private readonly GoogleAuthOptions _options = options;

    /// <inheritdoc />
    public override LoginProvider Provider => LoginProvider.Google;

    /// <inheritdoc />
    protected override Uri TokenEndpoint => _options.TokenEndpoint
        ?? throw new HttpRequestException("No worker address for the Google token exchange.");

    /// <inheritdoc />
    protected override bool SendsClientId => false;

    /// <inheritdoc />
    protected override async Task<OAuthUser?> GetUserAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, UserInfoEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await Http.SendAsync(request, cancellationToken);
        // A refused token gives no user; other error statuses throw just below.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        var user = await response.Content.ReadFromJsonAsync<GoogleUserResponse>(cancellationToken);
        // The name is checked directly, with no fallback to another field, unlike the Discord
        // reply, which falls back to the username.
        if (user is not { Name: not null } || !DisplayNameRule.IsUsable(user.Name))
        {
            return null;
        }

        // Sub goes to the hash together with Provider.
        return new OAuthUser(user.Name.Trim(), AccountIdHash.FromProviderId(Provider, user.Sub));
    }
}
