/*
 * Tests the sign-in through the login view of MainViewModel as the program joins it: with Discord,
 * Twitch and Google through the browser and the real loopback listener, each over its own token
 * and user endpoints, ending in the profile and the stored sign-in; cancelling it; the wrong state,
 * the timeout, a taken port and the token endpoint's failures each giving their SignInMessages
 * text; sign-out, renewal of an expired sign-in, and the rules of the callback check, the loopback
 * listener, the token format and Base64Url.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Text;
using System.Web;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Stats;
using GaltaNix.Client.Tests.Support;

namespace GaltaNix.Client.Tests;

/// <summary>
/// Each test owns its JoinedLauncher, so ports, the token store and the request history are never
/// shared.
/// </summary>
public sealed class SignInTests
{
    /// <summary>Twitch's token and validate endpoints and Google's exchange through the worker and its userinfo endpoint.</summary>
    private static HttpResponseMessage TwitchAndGoogle(SeenRequest seen) => (seen.Uri.AbsoluteUri, seen.Authorization) switch
    {
        ("https://id.twitch.tv/oauth2/token", _) when seen.Body.Contains("code=granted-code") =>
            RoutingHandler.Json(HttpStatusCode.OK, new { access_token = "twitch-token", refresh_token = "twitch-refresh" }),
        ("https://id.twitch.tv/oauth2/validate", "OAuth twitch-token") =>
            RoutingHandler.Json(HttpStatusCode.OK, new { client_id = "galtanixclient01", login = " tamsin ", user_id = "4711" }),
        (JoinedLauncher.Worker + "v1/oauth/google/token", _) when seen.Body.Contains("code=granted-code") =>
            RoutingHandler.Json(HttpStatusCode.OK, new { access_token = "google-token" }),
        ("https://openidconnect.googleapis.com/v1/userinfo", "Bearer google-token") =>
            RoutingHandler.Json(HttpStatusCode.OK, new { sub = "g-42", name = "Gwen" }),
        _ => new HttpResponseMessage(HttpStatusCode.NotFound),
    };

    [Fact]
    public async Task Signing_in_through_the_browser_gives_the_profile_and_stores_it_until_sign_out()
    {
        // The Discord helper returns null for any other host, and the ?? turns that into a 404.
        using var launcher = new JoinedLauncher { Answer = seen => JoinedLauncher.Discord(seen) ?? new HttpResponseMessage(HttpStatusCode.NotFound) };
        var main = launcher.Main;

        // The browser's default Reply sends granted-code with the state copied from the authorize
        // address, so the callback check passes.
        var profile = await launcher.SignInAsync();

        // An empty error text together with the profile shows the sign-in ended cleanly.
        Assert.Equal((string.Empty, "Ayla", LoginProvider.Discord.ProviderText), (main.Login.ErrorText, profile.DisplayName, profile.LoginProvider));
        var stored = launcher.Tokens.Stored!;
        Assert.Equal(("discord-token", "discord-refresh", "Ayla", "discord"), (stored.AccessToken, stored.RefreshToken, stored.DisplayName, stored.Provider));
        // PKCE: the verifier sent with the code hashes to the challenge the browser was given.
        var authorize = launcher.Browser.Authorized.Single();
        // The token exchange is a form body, parsed here to read what was sent with the code.
        var exchange = HttpUtility.ParseQueryString(launcher.Requests("/api/v10/oauth2/token").Single().Body);
        Assert.Equal(authorize["code_challenge"], Base64Url.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(exchange["code_verifier"]!))));
        // The exchange must repeat the configured redirect address and client id, and the
        // challenge method must be S256.
        Assert.Equal(("S256", launcher.Settings.Discord.RedirectUri.AbsoluteUri, "100000000000000001"),
            (authorize["code_challenge_method"], exchange["redirect_uri"], exchange["client_id"]));
        // The loopback listener's answer page carries the success text, HTML-encoded.
        Assert.Contains(WebUtility.HtmlEncode(Strings.SignInPageSuccess), await launcher.Browser.Page);
        // Restoring from the stored sign-in rebuilds the same profile, with the id hash made from
        // the Discord account id.
        Assert.Equal(new UserProfile("Ayla", DiscordIdHash.FromDiscordId(JoinedLauncher.DiscordId), LoginProvider.Discord),
            await launcher.Auth.RestoreAsync(default));

        // Signing out clears the view's profile and the stored sign-in, and after it no access
        // token is handed out.
        main.SignOutCommand.Execute(null);

        Assert.Null(main.Profile);
        Assert.Null(launcher.Tokens.Stored);
        Assert.Null(await launcher.Auth.GetAccessTokenAsync(default));
    }

    [Fact]
    public async Task Twitch_and_Google_sign_in_over_their_own_token_and_user_endpoints()
    {
        using var launcher = new JoinedLauncher { Answer = TwitchAndGoogle };
        var main = launcher.Main;

        // The Twitch validate answer gives the login " tamsin " with surrounding spaces, and the
        // profile shows it trimmed.
        var twitch = await launcher.SignInAsync(LoginProvider.Twitch);

        Assert.Equal(("tamsin", LoginProvider.Twitch.ProviderText, "twitch"), (twitch.DisplayName, twitch.LoginProvider, launcher.Tokens.Stored!.Provider));
        // The Twitch token request carries the configured client id in its body.
        Assert.Contains("client_id=galtanixclient01", launcher.Requests("/oauth2/token").Single().Body);
        Assert.Equal(AccountIdHash.FromProviderId(LoginProvider.Twitch, "4711"), (await launcher.Auth.RestoreAsync(default))!.IdHash);

        // Signing out first means the Google sign-in starts with no stored sign-in.
        main.SignOutCommand.Execute(null);
        var google = await launcher.SignInAsync(LoginProvider.Google);

        Assert.Equal(("Gwen", LoginProvider.Google.ProviderText, "google-token"), (google.DisplayName, google.LoginProvider, launcher.Tokens.Stored!.AccessToken));
        var exchange = HttpUtility.ParseQueryString(launcher.Requests("/v1/oauth/google/token").Single().Body);
        // The Google exchange goes to the worker endpoint and carries no client_id in its body.
        Assert.Equal(("authorization_code", null), (exchange["grant_type"], exchange["client_id"]));
        // Authorized holds both sign-ins in order. Twitch's redirect address uses localhost and
        // Google's uses 127.0.0.1.
        Assert.Equal(["localhost", "127.0.0.1"], launcher.Browser.Authorized.Select(a => new Uri(a["redirect_uri"]!).Host));
        Assert.Equal(AccountIdHash.FromProviderId(LoginProvider.Google, "g-42"), (await launcher.Auth.RestoreAsync(default))!.IdHash);
    }

    [Fact]
    public async Task A_sign_in_cancelled_while_the_browser_is_open_gives_the_cancelled_text()
    {
        using var launcher = new JoinedLauncher();
        // A null reply means the browser sends no redirect, so the listener keeps waiting until
        // cancelled.
        launcher.Browser.Reply = _ => null;
        var login = launcher.Main.Login;

        // The command is not awaited, so the cancel can arrive while it waits. By the time the
        // task is returned, the browser has already been opened.
        var signingIn = login.SignInCommand.ExecuteAsync(LoginProvider.Discord);
        Assert.Single(launcher.Browser.Authorized);
        login.SignInCancelCommand.Execute(null);
        await signingIn;

        Assert.Equal(SignInMessages.Cancelled, login.ErrorText);
        Assert.Null(launcher.Main.Profile);
        // Cancelling before any redirect means no HTTP request is made at all.
        Assert.Empty(launcher.Handler.Requests);
    }

    [Fact]
    public async Task A_redirect_with_another_state_is_refused_before_the_code_is_exchanged()
    {
        using var launcher = new JoinedLauncher();
        // The state in this redirect does not match the one the launcher sent, so the code must
        // never be exchanged.
        launcher.Browser.Reply = _ => "code=granted-code&state=forged";

        await launcher.Main.Login.SignInCommand.ExecuteAsync(LoginProvider.Discord);

        Assert.Equal(SignInMessages.Failed, launcher.Main.Login.ErrorText);
        Assert.Null(launcher.Main.Profile);
        Assert.Empty(launcher.Handler.Requests);
        Assert.Null(launcher.Tokens.Stored);
    }

    [Fact]
    public async Task A_browser_that_never_comes_back_times_out_and_frees_the_port()
    {
        // The callback wait is cut to 300 ms so the timeout is reached quickly.
        using var launcher = new JoinedLauncher(callbackTimeout: TimeSpan.FromMilliseconds(300));
        launcher.Browser.Reply = _ => null;

        await launcher.Main.Login.SignInCommand.ExecuteAsync(LoginProvider.Discord);

        Assert.Equal(SignInMessages.TimedOut(LoginProvider.Discord), launcher.Main.Login.ErrorText);
        // Binding the same port again throws if the timed-out listener still holds it, so starting
        // and stopping here checks that the port was freed.
        var again = new TcpListener(IPAddress.Loopback, launcher.Settings.Discord.RedirectPort);
        again.Start();
        again.Stop();
    }

    [Fact]
    public async Task A_redirect_port_held_by_another_program_gives_the_port_message()
    {
        using var launcher = new JoinedLauncher();
        // Another listener takes the Discord redirect port before the sign-in begins.
        var holder = new TcpListener(IPAddress.Loopback, launcher.Settings.Discord.RedirectPort);
        holder.Start();
        try
        {
            await launcher.Main.Login.SignInCommand.ExecuteAsync(LoginProvider.Discord);

            Assert.Equal(SignInMessages.PortInUse, launcher.Main.Login.ErrorText);
            // When the port cannot be taken, the browser is never opened.
            Assert.Empty(launcher.Browser.Authorized);
        }
        finally
        {
            // The port is released even when an assertion fails, so it cannot block other tests.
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
        // The handler reads Answer on every request, so setting it after the launcher is built
        // still takes effect.
        launcher.Answer = seen => failure switch
        {
            "refused" => RoutingHandler.Json(HttpStatusCode.BadRequest, new { error = "invalid_grant" }),
            "unreachable" => throw new HttpRequestException("no route"),
            _ => RoutingHandler.Json(HttpStatusCode.OK, new { access_token = "not a token" }),
        };

        await launcher.Main.Login.SignInCommand.ExecuteAsync(LoginProvider.Discord);

        // Only the unreachable case has its own message naming the provider. A refused exchange
        // and a token the test expects TokenFormat to reject both give Failed.
        Assert.Equal(failure == "unreachable" ? SignInMessages.ServerUnreachable(LoginProvider.Discord) : SignInMessages.Failed, launcher.Main.Login.ErrorText);
        Assert.Null(launcher.Tokens.Stored);
    }

    [Fact]
    public async Task An_expired_sign_in_is_renewed_with_its_refresh_token_and_a_refused_renewal_is_forgotten()
    {
        // The ! assumes every request goes to Discord's host; any other host would return null.
        using var launcher = new JoinedLauncher { Answer = seen => JoinedLauncher.Discord(seen)! };
        // An expiry one minute in the past forces RestoreAsync to renew before it returns a
        // profile.
        launcher.Tokens.Save(new StoredSignIn("old-token", "discord-refresh", DateTimeOffset.UtcNow.AddMinutes(-1), "Ayla", "discord"));

        var restored = await launcher.Auth.RestoreAsync(default);

        Assert.Equal("Ayla", restored?.DisplayName);
        // The answer had no refresh token, so the one held is kept.
        Assert.Equal(("renewed-token", "discord-refresh"), (launcher.Tokens.Stored!.AccessToken, launcher.Tokens.Stored.RefreshToken));

        // The Discord fake does not accept this refresh token and answers 400, so the renewal is
        // refused.
        launcher.Tokens.Save(new StoredSignIn("old-token", "revoked-refresh", DateTimeOffset.UtcNow.AddMinutes(-1), "Ayla", "discord"));

        // A refused renewal gives no profile and deletes the stored sign-in.
        Assert.Null(await launcher.Auth.RestoreAsync(default));
        Assert.Null(launcher.Tokens.Stored);
    }

    [Fact]
    public void A_callback_is_checked_state_first_then_error_then_code()
    {
        // 512 '~' characters is the longest code accepted; one more is refused.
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

        // Each case parses its own query. A null refusal means the code must come back; any other
        // value is the exception message expected.
        foreach (var (query, refusal) in cases)
        {
            // ParseQueryString decodes "a+b" to "a b", and that code is refused.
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

    /// <summary>
    /// A real listener on a free port, driven by raw HTTP requests.
    /// </summary>
    [Fact]
    public async Task The_loopback_listener_answers_other_requests_and_keeps_waiting_for_the_redirect()
    {
        var port = JoinedLauncher.FreePort();
        using var listener = new LoopbackRedirectListenerFactory().Listen(port);
        // Waiting starts before any request, so the requests below arrive while the callback is
        // pending.
        var callback = listener.WaitForCallbackAsync(default);

        // A request for another path gets a 404 and does not end the wait.
        Assert.StartsWith("HTTP/1.1 404", await PlayingBrowser.GetAsync(port, "/favicon.ico"));
        // A request target naming another host gets a 400, even though it carries a code.
        Assert.StartsWith("HTTP/1.1 400", await PlayingBrowser.GetAsync(port, "http://elsewhere/?code=x"));
        // A redirect that carries an error still completes the wait. The listener hands back the
        // decoded query, so a%2Fb arrives as a/b.
        var page = await PlayingBrowser.GetAsync(port, "/?error=access_denied&state=a%2Fb");

        // The 10-second bound turns a listener that never completes into a failure instead of a
        // hang.
        var query = await callback.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("access_denied", "a/b"), (query["error"], query["state"]));
        // Because the redirect carried an error, the page shows the failure text and not the
        // success text.
        Assert.Contains(WebUtility.HtmlEncode(Strings.SignInPageFailure), page);
    }

    [Fact]
    public void A_token_is_its_alphabet_with_trailing_padding_only_and_Base64Url_is_unpadded_and_url_safe()
    {
        // Padding is allowed only at the end and only after alphabet characters, which is why
        // "a=bc" and "==" are refused. 4096 characters pass and 4097 do not.
        Assert.Equal([true, true, false, false, true, false],
            new[] { "abc==", "a+/-_.~Z9", "a=bc", "==", new string('a', 4096), new string('a', 4097) }.Select(TokenFormat.IsWellFormed));
        // Standard Base64 of 0xFB 0xFF is "+/8=". The URL-safe form swaps + for - and / for _ and
        // drops the padding, giving "-_8".
        Assert.Equal("-_8", Base64Url.Encode([0xFB, 0xFF]));
    }
}
