/*
 * Tests what the signed-in account may use, through MainViewModel as the program joins it: the
 * game access reading showing gated games after the sign-in, its failure and sign-out; a locked
 * game's invite and access request in GameUnlockViewModel; the access request panel of the
 * profile; and how the invite and access request clients map the worker's answers to results.
 */
using System.Net;
using System.Net.Http;
using GaltaNix.Client.Models;
using GaltaNix.Client.Services;
using GaltaNix.Client.Tests.Support;
using GaltaNix.Client.ViewModels;
using static GaltaNix.Client.Tests.LibraryTests;

namespace GaltaNix.Client.Tests;

/// <summary>
/// Drives the launcher's access features end to end through JoinedLauncher, whose Answer delegate
/// decides the HTTP reply to each request and whose Requests reads back what was sent.
/// SignedInLibraryAsync wraps whatever Answer a test set, so Discord's sign-in and the /v1/access
/// reading get fixed replies while every other path falls through to the test's own routing. The
/// library is loaded signed out, then signed in, and the tests wait for the access reading to
/// finish before checking groups, texts and sent bodies. The two theories feed raw status codes and
/// bodies straight to the invite and access request clients and check the mapped result.
/// </summary>
public sealed class AccessTests
{
    /// <summary>
    /// Shared with JoinedLauncher so the manifest URLs below are the ones the launcher is
    /// configured to fetch.
    /// </summary>
    private const string Site = JoinedLauncher.Site;

    /// <summary>
    /// One open game and one gated game, so a signed-out library shows only Alpha.
    /// </summary>
    private static readonly string[] Manifests = [Site + "alpha.json", Site + "gated.json"];

    /// <summary>
    /// Serves both manifests by file name; only gated.json marks its game as requiring access.
    /// </summary>
    private static readonly Func<SeenRequest, HttpResponseMessage> Games =
        Website(("alpha.json", Manifest("alpha", "Alpha")), ("gated.json", Manifest("gated", "Gated", requiresAccess: true)));

    /// <summary>
    /// Flattens every group in order, so an assertion checks both which games show and their order,
    /// Alpha before Gated.
    /// </summary>
    private static string[] Names(LibraryViewModel library) =>
        library.Groups.SelectMany(g => g.Games).Select(i => i.Game.Name).ToArray();

    /// <summary>
    /// The library loaded and then signed in through the login view, with the worker granting the
    /// games in the array, read again on each access reading.
    /// </summary>
    private static async Task<LibraryViewModel> SignedInLibraryAsync(JoinedLauncher launcher, Func<string[]> allowed, string shortCode = "0a1b2c3d")
    {
        // The previous Answer is captured before being replaced; reading launcher.Answer inside
        // the new lambda would call the lambda itself.
        var worker = launcher.Answer;
        // Discord's endpoints answer first whenever Discord(seen) is not null; allowed is called
        // on each /v1/access request, so a test can change the grant, or make it throw, between
        // readings.
        launcher.Answer = seen => JoinedLauncher.Discord(seen) ?? (seen.Uri.AbsolutePath == "/v1/access"
            ? RoutingHandler.Json(HttpStatusCode.OK, new { games = allowed(), short_code = shortCode })
            : worker(seen));
        var library = launcher.Main.Library;
        // Loading before the sign-in means the sign-in's own access reading has manifests to apply
        // to; Until then waits for IsLoading to clear.
        await library.LoadAsync();
        await launcher.SignInAsync();
        await JoinedLauncher.Until(library, () => !library.IsLoading);
        return library;
    }

    [Fact]
    public async Task Game_access_shows_the_gated_games_the_account_holds()
    {
        using var launcher = new JoinedLauncher(Manifests) { Answer = Games };
        var library = launcher.Main.Library;
        await library.LoadAsync();
        // Signed out, the gated game is hidden.
        Assert.Equal(["Alpha"], Names(library));

        // "Not An Id" matches no manifest; the assertions below show it adds no game and does not
        // fail the reading.
        await SignedInLibraryAsync(launcher, () => ["gated", "Not An Id"]);

        // Holding the gated game moves it into the available group, leaving a single group and no
        // locked one.
        Assert.Equal(LibraryViewModel.AvailableGroupTitle, Assert.Single(library.Groups).Title);
        Assert.Equal(["Alpha", "Gated"], Names(library));
        Assert.Equal("0a1b2c3d", library.ShortCode);
        // The access reading is authorized with the Discord access token as a bearer.
        Assert.Equal("Bearer discord-token", launcher.Requests("/v1/access").Last().Authorization);
    }

    [Fact]
    public async Task A_failed_access_reading_keeps_the_games_served_and_sign_out_hides_them()
    {
        using var launcher = new JoinedLauncher(Manifests) { Answer = Games };
        var fails = false;
        // The short code here is uppercase, and ShortCode stays null, unlike the lowercase code
        // accepted in the first test.
        var library = await SignedInLibraryAsync(launcher, () => fails ? throw new HttpRequestException("down") : ["gated"], shortCode: "0A1B2C3D");
        Assert.Null(library.ShortCode);

        // From now on the reply delegate throws HttpRequestException, as a failed connection
        // would.
        fails = true;
        await library.RefreshAccessAsync();

        // The failed reading keeps the games granted before and logs a warning.
        Assert.Equal(["Alpha", "Gated"], Names(library));
        Assert.Contains(launcher.Log.Warnings, w => w.StartsWith("Game access could not be loaded"));

        // After sign-out the refresh hides Gated, and the count of two (sign-in and the failed
        // refresh) shows that no access request was sent while signed out.
        launcher.Main.SignOutCommand.Execute(null);
        await library.RefreshAccessAsync();

        Assert.Equal(["Alpha"], Names(library));
        Assert.Equal(2, launcher.Requests("/v1/access").Count);
    }

    [Fact]
    public async Task A_locked_game_is_unlocked_by_an_invite_after_a_refused_one_and_an_access_request()
    {
        using var launcher = new JoinedLauncher(Manifests);
        string[] allowed = [];
        // Routes by path and method: GET access-requests lists requestable games, POST records a
        // request, a redeem body holding GOOD-1 grants the game, and any other code gets 410 with
        // invite_revoked.
        launcher.Answer = seen => seen.Uri.AbsolutePath switch
        {
            "/v1/access-requests" when seen.Method == HttpMethod.Get => RoutingHandler.Json(HttpStatusCode.OK, new { games = new[] { "gated" } }),
            "/v1/access-requests" => RoutingHandler.Json(HttpStatusCode.OK, new { status = "requested" }),
            "/v1/invite/redeem" when seen.Body.Contains("GOOD-1") => Grant(),
            "/v1/invite/redeem" => RoutingHandler.Json(HttpStatusCode.Gone, new { error = "invite_revoked" }),
            _ => Games(seen),
        };
        // Changes the captured allowed array, so the access reading that follows a redemption
        // returns the gated game.
        HttpResponseMessage Grant()
        {
            allowed = ["gated"];
            return RoutingHandler.Json(HttpStatusCode.OK, new { status = "redeemed" });
        }
        var library = await SignedInLibraryAsync(launcher, () => allowed);
        // With nothing allowed, the gated game sits in a second, locked group.
        Assert.Equal([LibraryViewModel.AvailableGroupTitle, LibraryViewModel.LockedGroupTitle], library.Groups.Select(g => g.Title));

        library.SelectedGame = library.Groups[1].Games.Single();
        var unlock = library.Detail!.Unlock!;
        // CanRequest turns true asynchronously after selection, so neither command is pressed
        // before it.
        await JoinedLauncher.Until(unlock, () => unlock.CanRequest);
        // The padding is kept in the field after the failure, while the sent body at the end
        // carries WRONG-1 trimmed.
        unlock.InviteCode = " WRONG-1 ";
        await unlock.RedeemCommand.ExecuteAsync(null);

        Assert.Equal(InviteMessages.For(InviteRedeemResult.Revoked), unlock.ErrorText);
        Assert.Equal(" WRONG-1 ", unlock.InviteCode);

        await unlock.RequestCommand.ExecuteAsync(null);

        // A request after a failed redemption clears the error and shows the requested status; the
        // body carries the game id and an empty name.
        Assert.Equal((string.Empty, AccessRequestMessages.For(AccessRequestResult.Requested)), (unlock.ErrorText, unlock.StatusText));
        Assert.Equal("{\"game\":\"gated\",\"name\":\"\"}", launcher.Requests("/v1/access-requests").Last().Body);

        unlock.InviteCode = "GOOD-1";
        await unlock.RedeemCommand.ExecuteAsync(null);

        // The successful redemption leads to a new access reading, seen as Gated moving into the
        // only remaining group.
        Assert.Equal((string.Empty, InviteMessages.For(InviteRedeemResult.Redeemed)), (unlock.ErrorText, unlock.StatusText));
        Assert.Equal(["Alpha", "Gated"], Names(library));
        Assert.Equal(LibraryViewModel.AvailableGroupTitle, Assert.Single(library.Groups).Title);
        // Both redemptions reach the worker in order, each code without its spaces.
        Assert.Equal(["{\"code\":\"WRONG-1\"}", "{\"code\":\"GOOD-1\"}"], launcher.Requests("/v1/invite/redeem").Select(r => r.Body));
    }

    [Fact]
    public async Task The_profile_access_request_offers_the_games_not_held_and_shows_a_refusal()
    {
        using var launcher = new JoinedLauncher(Manifests);
        // Replies to successive POSTs in order: first 403 recently_denied, then 409 already_open.
        var answers = new Queue<HttpResponseMessage>([
            RoutingHandler.Json(HttpStatusCode.Forbidden, new { error = "recently_denied" }),
            RoutingHandler.Json(HttpStatusCode.Conflict, new { error = "already_open" })]);
        launcher.Answer = seen => seen.Uri.AbsolutePath switch
        {
            "/v1/access-requests" when seen.Method == HttpMethod.Get =>
                RoutingHandler.Json(HttpStatusCode.OK, new { games = new[] { "gated", "alpha", "other-game" } }),
            "/v1/access-requests" => answers.Dequeue(),
            _ => Games(seen),
        };
        await SignedInLibraryAsync(launcher, () => []);
        var panel = launcher.Main.Profile!.AccessRequest!;

        await panel.ToggleCommand.ExecuteAsync(null);

        // alpha, which the account can already play, is dropped; other-game has no manifest and is
        // offered under its id.
        Assert.Equal([new GameChoice("gated", "Gated"), new GameChoice("other-game", "other-game")], panel.Games);
        panel.SelectedGame = panel.Games[0];
        panel.RequestName = "Ayla";
        await panel.SendCommand.ExecuteAsync(null);

        // A refusal shows as an error and leaves no status.
        Assert.Equal((AccessRequestMessages.For(AccessRequestResult.RecentlyDenied), false), (panel.ErrorText, panel.HasStatus));

        await panel.SendCommand.ExecuteAsync(null);

        // already_open shows as a status, not an error, and the second send clears the earlier
        // error.
        Assert.Equal((string.Empty, AccessRequestMessages.For(AccessRequestResult.AlreadyOpen)), (panel.ErrorText, panel.StatusText));
        Assert.Equal("{\"game\":\"gated\",\"name\":\"Ayla\"}", launcher.Requests("/v1/access-requests").Last().Body);
    }

    /// <summary>
    /// Notable rows: 200 with an unknown status is Failed; error codes match case-sensitively, so
    /// Already_Entitled fails; a non-JSON 404 is Failed; 422 is InvalidCode whatever its error; 401
    /// and 429 map from the status with an empty body.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"status\":\"redeemed\"}", InviteRedeemResult.Redeemed)]
    [InlineData(200, "{\"status\":\"queued\"}", InviteRedeemResult.Failed)]
    [InlineData(409, "{\"error\":\"invite_redeemed\"}", InviteRedeemResult.AlreadyRedeemed)]
    [InlineData(409, "{\"error\":\"already_entitled\"}", InviteRedeemResult.AlreadyEntitled)]
    [InlineData(409, "{\"error\":\"Already_Entitled\"}", InviteRedeemResult.Failed)]
    [InlineData(404, "{\"error\":\"invite_unknown\"}", InviteRedeemResult.Unknown)]
    [InlineData(404, "not json", InviteRedeemResult.Failed)]
    [InlineData(410, "{\"error\":\"invite_expired\"}", InviteRedeemResult.Expired)]
    [InlineData(422, "{\"error\":\"anything\"}", InviteRedeemResult.InvalidCode)]
    [InlineData(401, "", InviteRedeemResult.SignedOut)]
    [InlineData(429, "", InviteRedeemResult.RateLimited)]
    public async Task An_invite_answer_maps_to_its_result(int status, string body, InviteRedeemResult expected)
    {
        // Every request gets the same status and body; SignedIn is needed, as the next test shows
        // a signed-out redemption is answered SignedOut.
        using var launcher = new JoinedLauncher { Answer = _ => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) } };
        launcher.SignedIn();

        Assert.Equal(expected, await launcher.Invites.RedeemAsync("ABC-123", default));
    }

    [Fact]
    public async Task An_invite_that_cannot_be_sent_is_answered_without_or_after_the_request()
    {
        // Every send throws, so any result other than NetworkError was reached without a request.
        using var launcher = new JoinedLauncher { Answer = _ => throw new HttpRequestException("down") };
        var invites = launcher.Invites;

        Assert.Equal(InviteRedeemResult.SignedOut, await invites.RedeemAsync("ABC-123", default));
        launcher.SignedIn();
        // "abc_1" and a 65-character code are refused as InvalidCode before sending; the empty
        // request list proves none of the three calls so far reached the handler.
        Assert.Equal(InviteRedeemResult.InvalidCode, await invites.RedeemAsync("abc_1", default));
        Assert.Equal(InviteRedeemResult.InvalidCode, await invites.RedeemAsync(new string('a', 65), default));
        Assert.Empty(launcher.Handler.Requests);
        // A code the client accepts reaches the throwing handler and maps to NetworkError.
        Assert.Equal(InviteRedeemResult.NetworkError, await invites.RedeemAsync("ABC-123", default));
    }

    /// <summary>
    /// 200 without a status and 403 with an unlisted error both map to Failed; invalid_name comes
    /// with 400 and invalid_game with 422.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"status\":\"requested\"}", AccessRequestResult.Requested)]
    [InlineData(200, "{}", AccessRequestResult.Failed)]
    [InlineData(409, "{\"error\":\"already_entitled\"}", AccessRequestResult.AlreadyEntitled)]
    [InlineData(403, "{\"error\":\"forbidden\"}", AccessRequestResult.Failed)]
    [InlineData(400, "{\"error\":\"invalid_name\"}", AccessRequestResult.InvalidName)]
    [InlineData(422, "{\"error\":\"invalid_game\"}", AccessRequestResult.InvalidGame)]
    [InlineData(401, "", AccessRequestResult.SignedOut)]
    [InlineData(429, "", AccessRequestResult.RateLimited)]
    public async Task An_access_request_answer_maps_to_its_result(int status, string body, AccessRequestResult expected)
    {
        using var launcher = new JoinedLauncher { Answer = _ => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) } };
        launcher.SignedIn();

        Assert.Equal(expected, await launcher.AccessRequests.RequestAsync("gated", "", default));
    }
}
