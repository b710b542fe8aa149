/*
 * Tests the game installation jobs through GameDetailViewModel and the services App.xaml.cs joins:
 * installing a build from v1/download end to end, keeping the other records of the installed games
 * file, refusing a build with a wrong SHA-256 or past the extractor's limits, cancelling an install,
 * adopting a build already on disk, removing it from the launcher, moving it and uninstalling it,
 * each on real folders.
 */
using System.Net;
using System.Text.Json;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services.Download;
using GaltaNix.Client.Services.Installation;
using GaltaNix.Client.Tests.Support;
using GaltaNix.Client.ViewModels;

namespace GaltaNix.Client.Tests;

/// <summary>
/// Builds the install services over a TempFolder with LauncherParts and drives GameDetailViewModel
/// commands against real folders. Serving answers the download host with the build archive and
/// /v1/download with a ticket, optionally naming a SHA-256; every other request gets 404. The
/// checks read files on disk, the installed games record through parts.Installed and the requests
/// sent. Adopted prepares a game adopted from a build folder, which the remove, move and uninstall
/// tests start from.
/// </summary>
public sealed class InstallTests
{
    /// <summary>
    /// The optional sha256 is passed to the ticket, so a test can name a hash the archive does not
    /// match.
    /// </summary>
    private static Func<SeenRequest, HttpResponseMessage> Serving(byte[] build, string? sha256 = null) => request =>
        request.Uri.Host == LauncherParts.DownloadHost ? LauncherParts.Bytes(build)
        : request.Uri.AbsolutePath == "/v1/download" ? LauncherParts.Ticket(build, sha256)
        : new HttpResponseMessage(HttpStatusCode.NotFound);

    [Fact]
    public async Task Install_downloads_checks_unpacks_and_records_the_build()
    {
        using var folder = new TempFolder();
        var parts = new LauncherParts(folder, Serving(LauncherParts.BuildZip()));
        var game = LauncherParts.NewGame();
        var detail = parts.Detail(game);

        // For a game not installed, the single action command installs it.
        await detail.RunActionCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, detail.ErrorText);
        Assert.Equal(parts.InstallRoot, game.InstallPath);
        Assert.Equal(LauncherParts.BuildVersion, game.InstalledVersion);
        // The executable and the data files are unpacked at the install root.
        Assert.True(File.Exists(Path.Combine(parts.InstallRoot, AgesOfCraftingDetector.ExecutableName)));
        Assert.True(File.Exists(Path.Combine(parts.InstallRoot, AgesOfCraftingDetector.DataFolderName, "level0")));
        // The staging folder is gone after unpacking, and the downloads folder holds no leftover
        // archive.
        Assert.False(Directory.Exists(Path.Combine(parts.InstallRoot, HttpInstallService.StageFolderName)));
        Assert.Empty(Directory.GetFiles(folder.File("downloads")));
        Assert.Equal(parts.InstallRoot, parts.Installed.Load()[LauncherParts.GameId]);
        // The first request is the ticket, authorized with the launcher's access token and naming
        // the game.
        var ticket = parts.Http.Requests[0];
        Assert.Equal("Bearer access-token-1", ticket.Authorization);
        Assert.Contains("\"game\":\"ages-of-crafting\"", ticket.Body);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Recording_an_install_keeps_the_other_records_of_a_file_with_an_entry_lacking_its_path_or_held_open(bool held)
    {
        using var folder = new TempFolder();
        var parts = new LauncherParts(folder, Serving(LauncherParts.BuildZip()));
        string other = folder.File("other");
        // A record with another game's path next to an entry that has no path.
        File.WriteAllText(folder.File("installed.json"),
            $$"""{"games":[{"id":"other-game","path":{{JsonSerializer.Serialize(other)}}},{"id":"broken-entry"}]}""");
        var detail = parts.Detail(LauncherParts.NewGame());

        // When held, FileShare.None blocks every other access to installed.json while the install
        // runs.
        using (held ? new FileStream(folder.File("installed.json"), FileMode.Open, FileAccess.Read, FileShare.None) : null)
        {
            await detail.RunActionCommand.ExecuteAsync(null);
        }

        // Both cases end without an error; the other game's record survives, and the new record is
        // missing only when the file was held.
        Assert.Equal(string.Empty, detail.ErrorText);
        Assert.Equal(other, parts.Installed.Load()["other-game"]);
        Assert.Equal(!held, parts.Installed.Load().ContainsKey(LauncherParts.GameId));
    }

    /// <summary>
    /// Refused builds: a hash of 64 zeros that cannot match, and an archive with 20,000 extra
    /// entries, past the extractor's entry limit.
    /// </summary>
    public static TheoryData<string, byte[], string?> RefusedBuilds => new()
    {
        { "wrong SHA-256", LauncherParts.BuildZip(), new string('0', 64) },
        { "too many entries", LauncherParts.BuildZip(extraEntries: 20_000), null },
    };

    [Theory]
    [MemberData(nameof(RefusedBuilds))]
    public async Task A_refused_build_fails_with_its_message_and_leaves_nothing_installed(string why, byte[] build, string? sha256)
    {
        using var folder = new TempFolder();
        var parts = new LauncherParts(folder, Serving(build, sha256));
        var game = LauncherParts.NewGame();
        var detail = parts.Detail(game);

        await detail.RunActionCommand.ExecuteAsync(null);

        // No hash given means the archive itself is refused as invalid; a given wrong hash means a
        // checksum mismatch.
        Assert.Equal(sha256 is null ? DownloadMessages.InvalidArchive : DownloadMessages.ChecksumMismatch, detail.ErrorText);
        Assert.False(game.IsInstalled, why);
        Assert.Empty(parts.Installed.Load());
        Assert.Empty(Directory.GetFiles(folder.File("downloads")));
        // The install root may be created, but it must be empty.
        Assert.True(!Directory.Exists(parts.InstallRoot) || !Directory.EnumerateFileSystemEntries(parts.InstallRoot).Any(), why);
    }

    [Fact]
    public async Task A_cancelled_install_ends_quietly_without_files()
    {
        using var folder = new TempFolder();
        var build = LauncherParts.BuildZip();
        var parts = new LauncherParts(folder);
        var game = LauncherParts.NewGame();
        var detail = parts.Detail(game);
        // Set after Detail is built so the lambda can reach detail's Cancel command.
        parts.Answer = request =>
        {
            if (request.Uri.Host != LauncherParts.DownloadHost)
            {
                return LauncherParts.Ticket(build);
            }
            // The player presses Cancel while the archive is on its way.
            detail.CancelCommand.Execute(null);
            return LauncherParts.Bytes(build);
        };

        await detail.RunActionCommand.ExecuteAsync(null);

        // A cancelled install shows no error, is no longer busy and leaves no record, archive or
        // install folder.
        Assert.Equal(string.Empty, detail.ErrorText);
        Assert.False(detail.IsBusy);
        Assert.False(game.IsInstalled);
        Assert.Empty(parts.Installed.Load());
        Assert.Empty(Directory.GetFiles(folder.File("downloads")));
        Assert.False(Directory.Exists(parts.InstallRoot));
    }

    private static (LauncherParts Parts, GameDetailViewModel Detail, string Found) Adopted(TempFolder folder)
    {
        var parts = new LauncherParts(folder);
        var detail = parts.Detail(LauncherParts.NewGame());
        parts.Picker.Folder = LauncherParts.BuildFolder(folder.File("found"));
        detail.AdoptInstallationCommand.Execute(null);
        return (parts, detail, parts.Picker.Folder);
    }

    [Fact]
    public void A_build_on_disk_is_adopted_and_a_folder_without_one_refused()
    {
        using var folder = new TempFolder();
        var parts = new LauncherParts(folder);
        var game = LauncherParts.NewGame();
        var detail = parts.Detail(game);

        // A folder without a build is refused with InstallNotFoundInFolder.
        parts.Picker.Folder = Directory.CreateDirectory(folder.File("empty")).FullName;
        detail.AdoptInstallationCommand.Execute(null);
        Assert.False(game.IsInstalled);
        Assert.Equal(Strings.InstallNotFoundInFolder, detail.ErrorText);

        // BuildFolder creates a build; adopting it records the picked folder as the install path
        // and reads its version.
        parts.Picker.Folder = LauncherParts.BuildFolder(folder.File("found"));
        detail.AdoptInstallationCommand.Execute(null);
        Assert.Equal(string.Empty, detail.ErrorText);
        Assert.Equal(parts.Picker.Folder, game.InstallPath);
        Assert.Equal(LauncherParts.BuildVersion, game.InstalledVersion);
        Assert.Equal(parts.Picker.Folder, parts.Installed.Load()[LauncherParts.GameId]);
    }

    [Fact]
    public void Removing_from_the_launcher_forgets_the_build_and_keeps_its_files()
    {
        using var folder = new TempFolder();
        var (parts, detail, found) = Adopted(folder);

        // Forgets the record but leaves the files on disk.
        detail.RemoveFromLauncherCommand.Execute(null);

        Assert.False(detail.Game.IsInstalled);
        Assert.Empty(parts.Installed.Load());
        Assert.True(File.Exists(Path.Combine(found, AgesOfCraftingDetector.ExecutableName)));
    }

    [Fact]
    public async Task Moving_copies_the_build_records_it_and_deletes_only_the_old_build()
    {
        using var folder = new TempFolder();
        var (parts, detail, found) = Adopted(folder);
        // A file of the player's own, which the move must not delete.
        File.WriteAllText(Path.Combine(found, "notes.txt"), "the player's own file");

        parts.Picker.Folder = folder.File("moved");
        await detail.MoveCommand.ExecuteAsync(null);

        // The move target is the picked folder, then InstallBase.FolderName, then the game id.
        string target = Path.Combine(folder.File("moved"), InstallBase.FolderName, LauncherParts.GameId);
        Assert.Equal(string.Empty, detail.ErrorText);
        Assert.Equal(target, detail.Game.InstallPath);
        Assert.Equal(target, parts.Installed.Load()[LauncherParts.GameId]);
        Assert.True(File.Exists(Path.Combine(target, AgesOfCraftingDetector.VersionFileName)));
        // Only notes.txt remains in the old folder: the build's files were deleted while the
        // folder and the player's file were kept.
        Assert.Equal(["notes.txt"], Directory.GetFileSystemEntries(found).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Uninstalling_deletes_the_build_folder_and_its_record()
    {
        using var folder = new TempFolder();
        var (parts, detail, found) = Adopted(folder);

        // Uninstalling deletes the whole folder and the record.
        await detail.UninstallCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, detail.ErrorText);
        Assert.False(detail.Game.IsInstalled);
        Assert.Empty(parts.Installed.Load());
        Assert.False(Directory.Exists(found));
    }
}
