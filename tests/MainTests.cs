/*
 * Tests the jobs of the launcher window through MainViewModel as App.xaml.cs joins it: the start
 * with a stored sign-in; the website, privacy policy and news links; updating an installed older
 * build and opening its folder; copying the short code and the accounts dialog; and the backend's
 * check signal, whose wait before the checks is the test's.
 */
using System.Net;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Installation;
using GaltaNix.Client.Tests.Support;
using GaltaNix.Client.ViewModels;
using static GaltaNix.Client.Tests.LibraryTests;

namespace GaltaNix.Client.Tests;

/// <summary>
/// Each test drives MainViewModel through a JoinedLauncher. The Desk, Browser and Signal parts
/// record what the window asked of the desktop, the browser and the backend signal.
/// </summary>
public sealed class MainTests
{
    private const string Site = JoinedLauncher.Site;
    /// <summary>
    /// The full URL of the launcher's version file. Answers compare each request's absolute URI
    /// against it.
    /// </summary>
    private const string VersionFile = JoinedLauncher.UpdateBase + "version";

    /// <summary>The launcher version file announcing the version given.</summary>
    private static HttpResponseMessage LauncherRelease(string version) => RoutingHandler.Json(HttpStatusCode.OK, new
    {
        version,
        file = $"GaltaNix-Setup-{version}.exe",
        sha256 = new string('a', 64),
        size = 100,
        signature = Convert.ToBase64String(new byte[64]),
    });

    /// <summary>
    /// Flattens the groups in order into the shown game names.
    /// </summary>
    private static string[] Names(LibraryViewModel library) =>
        library.Groups.SelectMany(g => g.Games).Select(i => i.Game.Name).ToArray();

    [Fact]
    public async Task Starting_with_a_stored_sign_in_restores_the_profile_shows_the_games_and_checks_for_an_update()
    {
        using var launcher = new JoinedLauncher([Site + "alpha.json"]);
        var website = Website(("alpha.json", Manifest("alpha", "Alpha")));
        // Discord answers the sign-in requests and returns null for any other request. The version
        // file then announces 999.0, and everything else goes to the website.
        launcher.Answer = seen => JoinedLauncher.Discord(seen) ?? (seen.Uri.AbsoluteUri == VersionFile ? LauncherRelease("999.0") : website(seen));
        // Stores a sign-in before the start, so StartAsync restores the profile instead of showing
        // the login.
        launcher.SignedIn();
        // The update dialog is answered with no, so the check stops at offering the update.
        launcher.Desk.Confirms = false;
        var main = launcher.Main;

        await main.StartAsync();

        Assert.Equal(("Ayla", true), (main.Profile?.DisplayName, main.ShowsLibrary));
        Assert.Equal(["Alpha"], Names(main.Library));
        Assert.True(main.Library.ShowsGames);
        // 999.0 is newer than the running launcher, so the update is offered and the hint shows.
        Assert.Equal((new Version(999, 0), true), (main.Update.Available?.Version, main.Update.ShowsHint));
        // The start's update check asks through the dialog exactly once.
        Assert.Equal([Strings.UpdateDialogTitle], launcher.Desk.Asked);
        Assert.True(launcher.Signal.Started);
    }

    [Fact]
    public async Task The_website_privacy_policy_and_news_open_in_the_browser_and_a_failing_browser_gives_each_its_text()
    {
        var news = new Uri("https://games.test/news/1");
        using var launcher = new JoinedLauncher([Site + "alpha.json"])
        {
            Answer = Website(("alpha.json", Manifest("alpha", "Alpha", news: [new { date = "2026-01-05", text = "Patch 1", url = news.AbsoluteUri }]))),
        };
        var main = launcher.Main;
        await main.Library.LoadAsync();
        var detail = main.Library.Detail!;
        // Runs the website, privacy policy and news commands in that order, each with a working
        // browser first and then a failing one.
        void OpenAll()
        {
            main.OpenWebsiteCommand.Execute(null);
            main.Login.OpenPrivacyPolicyCommand.Execute(null);
            detail.OpenNewsCommand.Execute(detail.News.Single());
        }

        OpenAll();

        // The browser receives the three URLs in the order the commands ran.
        Assert.Equal([MainViewModel.WebsiteUrl, LoginViewModel.PrivacyPolicyUrl, news], launcher.Browser.Opened);
        Assert.Equal((string.Empty, string.Empty, string.Empty), (main.WebsiteErrorText, main.Login.ErrorText, detail.ErrorText));

        // From here every browser open throws. Each command must set only its own error text.
        launcher.Browser.Fails = new InvalidOperationException("no browser");
        OpenAll();

        Assert.Equal((Strings.HeaderWebsiteOpenFailed, Strings.LoginPrivacyOpenFailed, Strings.DetailNewsOpenFailed),
            (main.WebsiteErrorText, main.Login.ErrorText, detail.ErrorText));
    }

    /// <summary>The library offering Ages of Crafting at the version given, with the older build on disk adopted.</summary>
    private static async Task<GameDetailViewModel> AdoptedAsync(JoinedLauncher launcher, Func<SeenRequest, HttpResponseMessage?> more, string offered)
    {
        // Using LauncherParts.GameId makes the game match the build that the detector finds on
        // disk.
        var website = Website(("aoc.json", Manifest(LauncherParts.GameId, "Ages of Crafting", version: offered)));
        // Answers from more take precedence, and any request more leaves unanswered (null) goes to
        // the website.
        launcher.Answer = seen => more(seen) ?? website(seen);
        await launcher.Main.Library.LoadAsync();
        var detail = launcher.Main.Library.Detail!;
        // BuildFolder lays out a detected build inside "found", and the folder picker hands that
        // folder to the adopt command.
        launcher.Desk.ChosenFolder = LauncherParts.BuildFolder(launcher.Folder.File("found"));
        detail.AdoptInstallationCommand.Execute(null);
        // Adoption reads the installed version from the build on disk.
        Assert.Equal(LauncherParts.BuildVersion, detail.Game.InstalledVersion);
        return detail;
    }

    [Fact]
    public async Task Updating_an_installed_older_build_ends_at_the_new_version()
    {
        // The offered version is newer than the adopted build, so the game shows UpdateAvailable.
        var newer = new Version(0, 0, 27, 0);
        var build = LauncherParts.BuildZip(version: newer);
        using var launcher = new JoinedLauncher([Site + "aoc.json"]);
        launcher.SignedIn();
        // The download host returns the zip bytes, and /v1/download returns a ticket describing
        // that same build. Every other request returns null and goes to the website.
        var detail = await AdoptedAsync(launcher, seen =>
            seen.Uri.Host == LauncherParts.DownloadHost ? LauncherParts.Bytes(build)
            : seen.Uri.AbsolutePath == "/v1/download" ? LauncherParts.Ticket(build, version: newer)
            : null, newer.ToString());
        Assert.Same(GameState.UpdateAvailable, detail.Game.State);

        // Runs the update, because UpdateAvailable makes the game's action an update.
        await detail.RunActionCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, detail.ErrorText);
        Assert.Equal((newer, GameState.Ready), (detail.Game.InstalledVersion, detail.Game.State));
        string found = launcher.Folder.File("found");
        // The update is written into the adopted folder. It is not moved to a folder of the
        // launcher's own.
        Assert.Equal(found, detail.Game.InstallPath);
        // The version file in the folder now holds the new version, as the detector reads it.
        Assert.Equal(newer.ToString(), File.ReadAllText(Path.Combine(found, AgesOfCraftingDetector.VersionFileName)));
    }

    [Fact]
    public async Task Opening_the_install_folder_hands_the_opener_the_install_path_and_shows_its_failure()
    {
        using var launcher = new JoinedLauncher([Site + "aoc.json"]);
        // The offered version equals the installed one, so no update is pending. Null means the
        // website answers every request.
        var detail = await AdoptedAsync(launcher, _ => null, LauncherParts.BuildVersion.ToString());

        detail.OpenInstallFolderCommand.Execute(null);
        // The next folder open throws, and its message becomes the detail's error text.
        launcher.Desk.OpenFails = new GameActionException(ExplorerFolderOpener.FailedMessage);
        var before = detail.ErrorText;
        detail.OpenInstallFolderCommand.Execute(null);

        // Both opens reached the opener with the install path. Only the second left an error.
        Assert.Equal([launcher.Folder.File("found"), launcher.Folder.File("found")], launcher.Desk.Opened);
        Assert.Equal((string.Empty, ExplorerFolderOpener.FailedMessage), (before, detail.ErrorText));
    }

    [Fact]
    public async Task The_short_code_is_copied_and_the_accounts_dialog_gets_the_profile()
    {
        // Created with no manifests, so only sign-in and access requests matter here.
        using var launcher = new JoinedLauncher();
        // The access answer lists no games but carries a short code.
        launcher.Answer = seen => JoinedLauncher.Discord(seen) ?? (seen.Uri.AbsolutePath == "/v1/access"
            ? RoutingHandler.Json(HttpStatusCode.OK, new { games = Array.Empty<string>(), short_code = "0a1b2c3d" })
            : new HttpResponseMessage(HttpStatusCode.NotFound));
        var main = launcher.Main;
        // The accounts dialog has no profile to show before the sign-in.
        Assert.False(main.ShowAccountsCommand.CanExecute(null));

        var profile = await launcher.SignInAsync();
        // The short code arrives after the sign-in, so the test waits until the profile has it.
        await JoinedLauncher.Until(profile, () => profile.HasShortCode);
        profile.CopyShortCodeCommand.Execute(null);

        Assert.Equal(["0a1b2c3d"], launcher.Desk.Copied);
        Assert.Equal(Strings.ProfileShortCodeCopied, profile.InviteStatusText);
        Assert.True(main.ShowAccountsCommand.CanExecute(null));
        main.ShowAccountsCommand.Execute(null);
        Assert.Same(profile, Assert.Single(launcher.Desk.Accounts).Profile);
    }

    [Fact]
    public async Task A_signal_checks_for_an_update_and_new_releases_and_two_signals_during_a_run_add_one_pass()
    {
        using var launcher = new JoinedLauncher([Site + "alpha.json"]);
        // Answer reads these captured variables on every request, so changing them alters what
        // later passes see.
        var (release, launcherVersion, signalsDuringRun) = ("1.0.0.0", "0.0.1", 0);
        launcher.Answer = seen =>
        {
            if (seen.Uri.AbsoluteUri != VersionFile)
            {
                return Website(("alpha.json", Manifest("alpha", "Alpha", version: release)))(seen);
            }
            // Raises the signal from inside the version-file request, that is, while a pass is
            // still running.
            for (; signalsDuringRun > 0; signalsDuringRun--)
            {
                launcher.Signal.Raise();
            }
            return LauncherRelease(launcherVersion);
        };
        // Counts the passes; a third one would be a fault and ends the run.
        var passes = 0;
        // Jitter runs before each pass that a signal starts. The start's own check does not go
        // through it, so two passes are expected after the raise.
        launcher.Jitter = () => ++passes > 2 ? throw new InvalidOperationException("a third pass") : Task.CompletedTask;
        var main = launcher.Main;
        await main.StartAsync();
        // Version 0.0.1 is not newer, so the start offers no update.
        Assert.Null(main.Update.Available);

        (release, launcherVersion, signalsDuringRun) = ("1.1.0.0", "999.0", 2);
        // Every answer is at hand, so the run and the pass its two signals add end before Raise returns.
        launcher.Signal.Raise();

        // The first Raise starts pass 1. The two signals raised during it add a single pass 2, in
        // which the counter is already 0. Version requests are the start's plus two passes, three
        // in all.
        Assert.Equal((2, 3), (passes, launcher.Requests("/launcher/version").Count));
        Assert.Equal(new Version(999, 0), main.Update.Available?.Version);
        // An update found by a signal shows without a dialog.
        Assert.Empty(launcher.Desk.Asked);
        Assert.Equal(new Version(1, 1, 0, 0), main.Library.Detail!.Game.AvailableVersion);
        // The manifest is also fetched once at the start and once in each pass.
        Assert.Equal(3, launcher.Requests("/m/alpha.json").Count);
    }
}
