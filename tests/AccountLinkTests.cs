/*
 * Tests account linking through the profile MainViewModel makes after the sign-in: linking Twitch
 * to the signed-in Discord account through the browser and loopback redirect meets an account that
 * already exists and merges it once the user confirms; the conflict's merge token is sent once
 * only; a link of the own provider or without a sign-in stops before the browser opens; and the
 * worker's refusals map to their texts.
 */
using System.Net;
using System.Net.Http;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Stats;
using GaltaNix.Client.Tests.Support;

namespace GaltaNix.Client.Tests;

/// <summary>
/// Links Twitch to the signed-in Discord account through JoinedLauncher, with Worker answering
/// Discord, Twitch's token endpoint and the worker's account routes. Because /v1/account/link
/// always replies identity_conflict, every link takes the merge path, and the Desk's confirmation
/// decides whether the merge is sent. /v1/account reports Twitch as linked only after a merge
/// request has been recorded, so no extra state is kept. Direct calls to AccountLinks check the
/// client's guards, its single-use merge token and, in the theory, how each merge answer becomes a
/// result or an exception message.
/// </summary>
public sealed class AccountLinkTests
{
    /// <summary>Discord, Twitch's token endpoint and the worker, which knows Twitch as linked once merged.</summary>
    private static Func<SeenRequest, HttpResponseMessage> Worker(JoinedLauncher launcher) => seen => JoinedLauncher.Discord(seen) ?? seen.Uri.AbsolutePath switch
    {
        "/oauth2/token" => RoutingHandler.Json(HttpStatusCode.OK, new { access_token = "twitch-token" }),
        "/v1/account/link" => RoutingHandler.Json(HttpStatusCode.Conflict, new { error = "identity_conflict" }),
        "/v1/account/merge" => RoutingHandler.Json(HttpStatusCode.OK, new { status = "merged" }),
        "/v1/account" => RoutingHandler.Json(HttpStatusCode.OK, new
        {
            providers = launcher.Requests("/v1/account/merge").Count == 0 ? new[] { "discord" } : ["discord", "twitch", "twitch", "other"],
        }),
        _ => new HttpResponseMessage(HttpStatusCode.NotFound),
    };

    [Fact]
    public async Task Linking_an_account_that_exists_merges_it_once_confirmed()
    {
        using var launcher = new JoinedLauncher();
        launcher.Answer = Worker(launcher);
        var profile = await launcher.SignInAsync();
        // Options list the providers other than the signed-in Discord, Twitch first.
        Assert.Equal([LoginProvider.Twitch, LoginProvider.Google], profile.LinkOptions.Select(o => o.Provider));

        // Runs the browser authorization, the token exchange, the conflicting link, the
        // confirmation, the merge and the account reload.
        await profile.LinkCommand.ExecuteAsync(LoginProvider.Twitch);

        Assert.Equal((string.Empty, Strings.ProfileMerged), (profile.ErrorText, profile.StatusText));
        Assert.Equal([true, false], profile.LinkOptions.Select(o => o.IsLinked));
        // Exactly one confirmation is asked, with the merge title.
        Assert.Equal([Strings.ProfileMergeTitle], launcher.Desk.Asked);
        Assert.Equal("localhost", new Uri(launcher.Browser.Authorized[^1]["redirect_uri"]!).Host);
        var merge = launcher.Requests("/v1/account/merge").Single();
        // The merge is authorized by the Discord token and carries the Twitch token from the
        // exchange.
        Assert.Equal(("Bearer discord-token", "{\"provider\":\"twitch\",\"token\":\"twitch-token\"}"), (merge.Authorization, merge.Body));
        var idHash = DiscordIdHash.FromDiscordId(JoinedLauncher.DiscordId)!;
        // Linked providers are stored under the hash of the Discord id.
        Assert.Equal([LoginProvider.Twitch], launcher.Preferences.LoadLinkedProviders(idHash));
        // The stored sign-in token stays Discord's after the merge.
        Assert.Equal("discord-token", launcher.Tokens.Stored!.AccessToken);
    }

    [Fact]
    public async Task A_declined_merge_sends_nothing_and_a_merge_token_is_sent_only_once()
    {
        using var launcher = new JoinedLauncher();
        launcher.Answer = Worker(launcher);
        var profile = await launcher.SignInAsync();
        // The user declines the merge prompt.
        launcher.Desk.Confirms = false;

        await profile.LinkCommand.ExecuteAsync(LoginProvider.Twitch);

        // Declining shows neither error nor status and leaves Twitch unlinked.
        Assert.Equal((string.Empty, string.Empty, false), (profile.ErrorText, profile.StatusText, profile.LinkOptions[0].IsLinked));
        Assert.Empty(launcher.Requests("/v1/account/merge"));

        var links = launcher.AccountLinks;
        var outcome = await links.LinkAsync(LoginProvider.Twitch, default);
        // A conflict hands back a PendingMerge naming the provider whose token it holds.
        Assert.Equal((AccountLinkResult.Conflict, LoginProvider.Twitch), (outcome.Result, outcome.PendingMerge!.Provider));
        Assert.Equal(AccountLinkResult.Linked, await links.MergeAsync(outcome.PendingMerge, default));
        // The same PendingMerge used again throws Failed without a request, as the single merge
        // request below confirms.
        var again = await Assert.ThrowsAsync<AccountLinkException>(() => links.MergeAsync(outcome.PendingMerge, default));
        Assert.Equal(AccountLinkMessages.Failed, again.Message);
        Assert.Single(launcher.Requests("/v1/account/merge"));
    }

    [Fact]
    public async Task A_link_without_a_sign_in_or_of_the_own_provider_stops_before_the_browser()
    {
        using var launcher = new JoinedLauncher();
        launcher.Answer = Worker(launcher);
        var links = launcher.AccountLinks;

        // Signed out, linking throws SignInRequired; signed in with Discord, linking Discord
        // throws SameAccount; neither opens the browser or sends anything.
        var signedOut = await Assert.ThrowsAsync<AccountLinkException>(() => links.LinkAsync(LoginProvider.Twitch, default));
        launcher.SignedIn();
        var same = await Assert.ThrowsAsync<AccountLinkException>(() => links.LinkAsync(LoginProvider.Discord, default));

        Assert.Equal([AccountLinkMessages.SignInRequired, AccountLinkMessages.SameAccount], [signedOut.Message, same.Message]);
        Assert.Empty(launcher.Browser.Authorized);
        Assert.Empty(launcher.Handler.Requests);
        Assert.Equal([LoginProvider.Discord], await links.GetLinkedProvidersAsync(default));
    }

    /// <summary>
    /// A null message expects the AlreadyLinked result; any other string names an
    /// AccountLinkMessages property. Note 400 invalid_token is Failed while 422 invalid_token is
    /// TokenRejected, and 200 with an unknown status is InvalidResponse.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"status\":\"already_linked\"}", null)]
    [InlineData(200, "{\"status\":\"done\"}", "InvalidResponse")]
    [InlineData(409, "{\"error\":\"other\"}", "ServerUnavailable")]
    [InlineData(404, "{\"error\":\"unknown_identity\"}", "UnknownAccount")]
    [InlineData(400, "{\"error\":\"invalid_token\"}", "Failed")]
    [InlineData(401, "", "SignInRequired")]
    [InlineData(422, "{\"error\":\"invalid_token\"}", "TokenRejected")]
    [InlineData(422, "{\"error\":\"same_account\"}", "SameAccount")]
    [InlineData(422, "{}", "Failed")]
    [InlineData(429, "", "TooManyRequests")]
    public async Task A_merge_answer_maps_to_its_result_or_message(int status, string body, string? message)
    {
        using var launcher = new JoinedLauncher { Answer = _ => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) } };
        launcher.SignedIn();
        // The merge task starts here and is awaited in whichever branch applies.
        var merge = launcher.AccountLinks.MergeAsync(new PendingMerge(LoginProvider.Twitch, "twitch-token"), default);

        if (message is null)
        {
            Assert.Equal(AccountLinkResult.AlreadyLinked, await merge);
            return;
        }
        // TokenRejected's text depends on the provider, so it is built by a call; the rest are
        // read by property name through reflection.
        var expected = message == "TokenRejected"
            ? AccountLinkMessages.TokenRejected(LoginProvider.Twitch)
            : (string)typeof(AccountLinkMessages).GetProperty(message)!.GetValue(null)!;
        Assert.Equal(expected, (await Assert.ThrowsAsync<AccountLinkException>(() => merge)).Message);
    }
}
