/*
 * Tests the sign-in: LoginViewModel through AuthDispatcher and DiscordAuthService, with the real
 * loopback listener receiving the redirect the test sends as the browser, ending in the profile
 * and the stored sign-in; the wrong state, the timeout, a taken port and the token endpoint's
 * failures each giving their SignInMessages text; sign-out, renewal of an expired sign-in, and
 * the rules of the callback check, the loopback listener, the token format and Base64Url.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Stats;
using GaltaNix.Client.Tests.Support;
using GaltaNix.Client.ViewModels;

namespace GaltaNix.Client.Tests;

public sealed class SignInTests
{
    private const string DiscordId = "123456789012345678";

    /// <summary>Discord's token and user endpoints: the code and a refresh token give tokens, the access token an account.</summary>
    private static HttpResponseMessage Discord(SeenRequest seen)
    {
        var form = HttpUtility.ParseQueryString(seen.Body);
        return seen.Uri.AbsolutePath switch
        {
            "/api/v10/oauth2/token" when form["code"] == "granted-code" || form["refresh_token"] == "discord-refresh" =>
                RoutingHandler.Json(HttpStatusCode.OK, new { access_token = form["code"] is null ? "renewed-token" : "discord-token", refresh_token = form["code"] is null ? null : "discord-refresh", expires_in = 3600 }),
            "/api/v10/users/@me" when seen.Authorization is "Bearer discord-token" or "Bearer renewed-token" =>
                RoutingHandler.Json(HttpStatusCode.OK, new { id = DiscordId, username = "ayla", global_name = "Ayla" }),
            "/api/v10/users/@me" => new HttpResponseMessage(HttpStatusCode.Unauthorized),
            _ => new HttpResponseMessage(HttpStatusCode.BadRequest),
        };
    }

    private static async Task<(LoginViewModel Login, Func<UserProfile?> Profile)> SignInAsync(JoinedLauncher launcher)
    {
        UserProfile? profile = null;
        var login = new LoginViewModel(launcher.Auth, launcher.Browser, p => profile = p);
        await login.SignInCommand.ExecuteAsync(LoginProvider.Discord);
        return (login, () => profile);
    }

    [Fact]
    public async Task Signing_in_through_the_browser_gives_the_profile_and_stores_it_until_sign_out()
    {
        using var launcher = new JoinedLauncher { Answer = Discord };

        var (login, profile) = await SignInAsync(launcher);

        Assert.Equal(string.Empty, login.ErrorText);
        Assert.Equal(new UserProfile("Ayla", DiscordIdHash.FromDiscordId(DiscordId), LoginProvider.Discord), profile());
        var stored = launcher.Tokens.Stored!;
        Assert.Equal(("discord-token", "discord-refresh", "Ayla", "discord"), (stored.AccessToken, stored.RefreshToken, stored.DisplayName, stored.Provider));
        // PKCE: the verifier sent with the code hashes to the challenge the browser was given.
        var authorize = launcher.Browser.Authorized.Single();
        var exchange = HttpUtility.ParseQueryString(launcher.Requests("/api/v10/oauth2/token").Single().Body);
        Assert.Equal(authorize["code_challenge"], Base64Url.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(exchange["code_verifier"]!))));
        Assert.Equal(("S256", launcher.Discord.RedirectUri.AbsoluteUri, "100000000000000001"),
            (authorize["code_challenge_method"], exchange["redirect_uri"], exchange["client_id"]));
        Assert.Contains(WebUtility.HtmlEncode(Strings.SignInPageSuccess), await launcher.Browser.Page);
        Assert.Equal("discord-token", (await launcher.Auth.GetAccessTokenAsync(default))!.Token);

        launcher.Auth.SignOut();

        Assert.Null(launcher.Tokens.Stored);
        Assert.Null(await launcher.Auth.RestoreAsync(default));
        Assert.Null(await launcher.Auth.GetAccessTokenAsync(default));
    }

    [Fact]
    public async Task A_redirect_with_another_state_is_refused_before_the_code_is_exchanged()
    {
        using var launcher = new JoinedLauncher { Answer = Discord };
        launcher.Browser.Reply = _ => "code=granted-code&state=forged";

        var (login, profile) = await SignInAsync(launcher);

        Assert.Equal(SignInMessages.Failed, login.ErrorText);
        Assert.Null(profile());
        Assert.Empty(launcher.Handler.Requests);
        Assert.Null(launcher.Tokens.Stored);
    }

    [Fact]
    public async Task A_browser_that_never_comes_back_times_out_and_frees_the_port()
    {
        using var launcher = new JoinedLauncher(TimeSpan.FromMilliseconds(300)) { Answer = Discord };
        launcher.Browser.Reply = _ => null;

        var (login, _) = await SignInAsync(launcher);

        Assert.Equal(SignInMessages.TimedOut(LoginProvider.Discord), login.ErrorText);
        var again = new TcpListener(IPAddress.Loopback, launcher.Discord.RedirectPort);
        again.Start();
        again.Stop();
    }

    [Fact]
    public async Task A_redirect_port_held_by_another_program_gives_the_port_message()
    {
        using var launcher = new JoinedLauncher { Answer = Discord };
        var holder = new TcpListener(IPAddress.Loopback, launcher.Discord.RedirectPort);
        holder.Start();
        try
        {
            var (login, _) = await SignInAsync(launcher);

            Assert.Equal(SignInMessages.PortInUse, login.ErrorText);
            Assert.Empty(launcher.Browser.Authorized);
        }
        finally
        {
            holder.Stop();
        }
    }

    [Theory]
    [InlineData("refused")]
    [InlineData("unreachable")]
    [InlineData("no token")]
    public async Task A_token_exchange_that_fails_names_its_reason(string failure)
    {
        using var launcher = new JoinedLauncher();
        launcher.Answer = seen => failure switch
        {
            "refused" => RoutingHandler.Json(HttpStatusCode.BadRequest, new { error = "invalid_grant" }),
            "unreachable" => throw new HttpRequestException("no route"),
            _ => RoutingHandler.Json(HttpStatusCode.OK, new { access_token = "not a token" }),
        };

        var error = await Assert.ThrowsAsync<AuthenticationException>(() => launcher.Auth.SignInAsync(LoginProvider.Discord, default));

        Assert.Equal(failure == "unreachable" ? SignInMessages.ServerUnreachable(LoginProvider.Discord) : SignInMessages.Failed, error.Message);
        Assert.Null(launcher.Tokens.Stored);
    }

    [Fact]
    public async Task An_expired_sign_in_is_renewed_with_its_refresh_token_and_a_refused_renewal_is_forgotten()
    {
        using var launcher = new JoinedLauncher { Answer = Discord };
        launcher.Tokens.Save(new StoredSignIn("old-token", "discord-refresh", DateTimeOffset.UtcNow.AddMinutes(-1), "Ayla", "discord"));

        var restored = await launcher.Auth.RestoreAsync(default);

        Assert.Equal("Ayla", restored?.DisplayName);
        // The answer had no refresh token, so the one held is kept.
        Assert.Equal(("renewed-token", "discord-refresh"), (launcher.Tokens.Stored!.AccessToken, launcher.Tokens.Stored.RefreshToken));

        launcher.Tokens.Save(new StoredSignIn("old-token", "revoked-refresh", DateTimeOffset.UtcNow.AddMinutes(-1), "Ayla", "discord"));

        Assert.Null(await launcher.Auth.RestoreAsync(default));
        Assert.Null(launcher.Tokens.Stored);
    }

    [Fact]
    public void A_callback_is_checked_state_first_then_error_then_code()
    {
        var longest = new string('~', 512);
        (string Query, string? Refusal)[] cases =
        [
            ("code=c&error=access_denied", SignInMessages.Failed), // no state: refused before the error is read
            ("state=other&error=access_denied", SignInMessages.Failed),
            ("state=s&error=access_denied", SignInMessages.Denied),
            ("state=s&error=server_error&code=c", SignInMessages.Failed),
            ("state=s&code=a+b", SignInMessages.Failed),
            ("state=s", SignInMessages.Failed),
            ("state=s&code=" + longest + "~", SignInMessages.Failed),
            ("state=s&code=" + longest, null),
        ];

        foreach (var (query, refusal) in cases)
        {
            var read = () => AuthorizationCallback.ReadCode(HttpUtility.ParseQueryString(query), "s");
            if (refusal is null)
            {
                Assert.Equal(longest, read());
            }
            else
            {
                Assert.Equal(refusal, Assert.Throws<AuthenticationException>(read).Message);
            }
        }
    }

    [Fact]
    public async Task The_loopback_listener_answers_other_requests_and_keeps_waiting_for_the_redirect()
    {
        var port = JoinedLauncher.FreePort();
        using var listener = new LoopbackRedirectListenerFactory().Listen(port);
        var callback = listener.WaitForCallbackAsync(default);

        Assert.StartsWith("HTTP/1.1 404", await PlayingBrowser.GetAsync(port, "/favicon.ico"));
        Assert.StartsWith("HTTP/1.1 400", await PlayingBrowser.GetAsync(port, "http://elsewhere/?code=x"));
        var page = await PlayingBrowser.GetAsync(port, "/?error=access_denied&state=a%2Fb");

        var query = await callback.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("access_denied", "a/b"), (query["error"], query["state"]));
        Assert.Contains(WebUtility.HtmlEncode(Strings.SignInPageFailure), page);
    }

    [Fact]
    public void A_token_is_its_alphabet_with_trailing_padding_only_and_Base64Url_is_unpadded_and_url_safe()
    {
        Assert.Equal([true, true, false, false, false, false, true, false],
            new[] { "abc==", "a+/-_.~Z9", "a=bc", "==", "a b", "", new string('a', 4096), new string('a', 4097) }.Select(TokenFormat.IsWellFormed));
        Assert.Equal("-_8", Base64Url.Encode([0xFB, 0xFF]));
    }
}
