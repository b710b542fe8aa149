/*
 * Tests the rules and error paths the install, play, update and settings jobs rest on: refused and
 * unusable download tickets and oversized downloads, ZIP entries that leave the stage or announce
 * too many bytes, the install folder checks, the play-time split, local totals and crash recovery,
 * launcher version ordering, and the preferences store falling back on damaged files.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Download;
using GaltaNix.Client.Services.Installation;
using GaltaNix.Client.Services.Stats;
using GaltaNix.Client.Services.Update;
using GaltaNix.Client.Tests.Support;

namespace GaltaNix.Client.Tests;

/// <summary>
/// Each test builds its own temporary folder and launcher parts, so no file, clock or HTTP history
/// is shared between tests.
/// </summary>
public sealed class RuleTests
{
    /// <summary>
    /// Each row pairs a scenario key, which the handler below switches on, with the name of a
    /// static DownloadMessages property that is read by reflection for the expected text. "body
    /// past its size" matches no named arm of the switch, so it gets the ordinary ticket for the
    /// build while the download host serves one extra zero byte.
    /// </summary>
    public static TheoryData<string, string> RefusedTickets => new()
    {
        { "401", "SignInRequired" },
        { "403 tier_too_low", "TierTooLow" },
        { "404 unknown_game", "UnknownGame" },
        { "foreign host", "InvalidResponse" },
        { "expired", "InvalidResponse" },
        { "body past its size", "TooLarge" },
    };

    [Theory]
    [MemberData(nameof(RefusedTickets))]
    public async Task Refused_or_unusable_tickets_and_oversized_downloads_end_the_install_with_their_message(string answer, string message)
    {
        using var folder = new TempFolder();
        var build = LauncherParts.BuildZip();
        // The first arm matches the download host whatever the scenario is, so every row serves
        // the padded build there. The other arms answer only the ticket request, keyed on the
        // scenario. The "expired" row sends an expires_at that the test expects the launcher to
        // treat as already past.
        var parts = new LauncherParts(folder, request => (answer, request.Uri.Host) switch
        {
            (_, LauncherParts.DownloadHost) => LauncherParts.Bytes([.. build, 0]),
            ("401", _) => new HttpResponseMessage(HttpStatusCode.Unauthorized),
            ("403 tier_too_low", _) => RoutingHandler.Json(HttpStatusCode.Forbidden, new { error = "tier_too_low" }),
            ("404 unknown_game", _) => RoutingHandler.Json(HttpStatusCode.NotFound, new { error = "unknown_game" }),
            ("foreign host", _) => RoutingHandler.Json(HttpStatusCode.OK, new { url = "https://elsewhere.localhost/a.zip", size = 10 }),
            ("expired", _) => RoutingHandler.Json(HttpStatusCode.OK, new { url = LauncherParts.BuildUrl, size = 10, expires_at = "2025-06-01T11:00:00Z" }),
            _ => LauncherParts.Ticket(build),
        });
        var detail = parts.Detail(LauncherParts.NewGame());

        await detail.RunActionCommand.ExecuteAsync(null);

        // If a message name in the table has no matching property, GetProperty returns null and
        // the call throws, failing the row.
        Assert.Equal(typeof(DownloadMessages).GetProperty(message)!.GetValue(null), detail.ErrorText);
        Assert.False(detail.Game.IsInstalled);
        // Only the oversized row gets past the ticket and reaches the download host; every refused
        // or unusable ticket ends the install before any download request is sent.
        Assert.Equal(message == "TooLarge", parts.Http.Requests.Any(r => r.Uri.Host == LauncherParts.DownloadHost));
        // The downloads folder may exist, but it must be empty, so the oversized partial download
        // is removed as well.
        Assert.False(Directory.Exists(folder.File("downloads")) && Directory.EnumerateFileSystemEntries(folder.File("downloads")).Any());
    }

    [Fact]
    public void Zip_entries_leaving_the_stage_or_announcing_too_many_bytes_are_refused_before_writing()
    {
        using var folder = new TempFolder();
        string escaping = folder.File("escaping.zip");
        using (var zip = ZipFile.Open(escaping, ZipArchiveMode.Create))
        {
            // Relative to a stage at folder/stage, this entry name resolves to folder/escaped.txt,
            // which is the file checked for afterwards.
            zip.CreateEntry("../escaped.txt");
        }
        string large = folder.File("large.zip");
        using (var zip = ZipFile.Open(large, ZipArchiveMode.Create))
        {
            using var entry = zip.CreateEntry("big").Open();
            // The entry holds 2048 bytes, and the archive records that uncompressed size in its
            // entry header, above the 1024 given to the extractor.
            entry.Write(new byte[2048]);
        }
        var extractor = new ZipExtractor(10, 1024);
        // Progress reports are discarded; only the exceptions and what is left on disk matter
        // here.
        var progress = new CallbackProgress<ByteProgress>(_ => { });

        Assert.Throws<InvalidDataException>(() => extractor.Extract(escaping, folder.File("stage"), progress, CancellationToken.None));
        Assert.False(File.Exists(folder.File("escaped.txt")));
        Assert.Throws<InvalidDataException>(() => extractor.Extract(large, folder.File("stage2"), progress, CancellationToken.None));
        // Not even the stage folder is created for the large archive, which shows the size is
        // refused before anything is written.
        Assert.False(Directory.Exists(folder.File("stage2")));
    }

    [Fact]
    public void Install_folders_are_resolved_and_checked_without_leaving_probe_folders()
    {
        using var folder = new TempFolder();
        // A plain file here makes any path beneath it impossible to create as a folder.
        File.WriteAllText(folder.File("file"), "");

        Assert.Equal(Path.Combine(folder.Path, "a", InstallBase.FolderName), InstallBase.Resolve(folder.File("a")));
        // A path ending in "welrolin" comes back unchanged, while "a" above gets FolderName
        // appended.
        Assert.Equal(folder.File("welrolin"), InstallBase.Resolve(folder.File("welrolin")));
        Assert.Equal(InstallBase.Default, InstallBase.Resolve(" "));
        Assert.Equal(string.Format(Strings.InstallFolderUnsafe, "relative"), InstallBase.Check("relative"));
        string underFile = Path.Combine(folder.File("file"), "games");
        // The message names the path with FolderName appended, so Check resolves the folder before
        // it tests whether it can write there.
        Assert.Equal(string.Format(Strings.InstallFolderNotWritable, Path.Combine(underFile, InstallBase.FolderName)), InstallBase.Check(underFile));
        // Check accepts a folder that does not exist yet. The next assertion shows that whatever
        // it created to test writing is removed again, including the parent "new".
        Assert.Null(InstallBase.Check(folder.File("new/deep")));
        Assert.False(Directory.Exists(folder.File("new")));
    }

    [Fact]
    public void Play_time_is_split_into_days_kept_locally_while_off_and_recovered_after_a_crash()
    {
        using var folder = new TempFolder();
        var parts = new LauncherParts(folder);
        const string game = LauncherParts.GameId;

        parts.PlayTime.Started(game, null);
        // 90,000 seconds is one full day of 86,400 plus 3,600, so the session is queued as two
        // entries.
        parts.Clock.Advance(TimeSpan.FromSeconds(90_000));
        parts.PlayTime.Ended(game);
        // A second store on the same file reads back what the tracker wrote.
        var store = new JsonPlayTimeStore(folder.File("playtime.json"), parts.Log);
        Assert.Equal([86_400L, 3_600L], store.Load().Queue.Select(e => e.Seconds));

        // With reporting off, the next 30 seconds go to the local totals and the queue keeps its
        // two entries.
        parts.Preferences.SaveUsageReportingEnabled(false);
        parts.PlayTime.Started(game, null);
        parts.Clock.Advance(TimeSpan.FromSeconds(30));
        parts.PlayTime.Ended(game);
        Assert.Equal(30, store.Load().LocalSeconds[game]);
        Assert.Equal(2, store.Load().Queue.Count);
        // 90,030 is the 86,400 and 3,600 queued plus the 30 kept locally.
        Assert.Equal(90_030, parts.PlayTime.TotalSeconds(game));

        // Left open by a launcher that crashed two minutes into a run, hours before this start.
        var start = new DateTimeOffset(2025, 6, 1, 8, 0, 0, TimeSpan.Zero);
        // The open session's second timestamp, 120 seconds after its start, is what recovery
        // counts, not the time up to now.
        store.Save(store.Load() with { Open = [new OpenPlaySession(game, start, start.AddSeconds(120))] });
        // A new LauncherParts on the same folder stands for the restart; building it closes the
        // open session left in the store.
        var restarted = new LauncherParts(folder);
        Assert.Empty(store.Load().Open);
        // 150 is the earlier 30 plus the recovered 120, and the total becomes 90,030 + 120 =
        // 90,150.
        Assert.Equal(150, store.Load().LocalSeconds[game]);
        Assert.Equal(90_150, restarted.PlayTime.TotalSeconds(game));
    }

    [Fact]
    public void Launcher_versions_compare_with_missing_parts_as_zero()
    {
        Assert.False(UpdateVersions.IsNewer(new Version(1, 2, 0, 0), "1.2"));
        Assert.False(UpdateVersions.IsNewer(new Version(1, 2), "1.2.0.0"));
        Assert.True(UpdateVersions.IsNewer(new Version(1, 2, 0, 1), "1.2"));
        Assert.False(UpdateVersions.IsNewer(new Version(9, 0), "not a version"));
    }

    [Fact]
    public void The_preferences_store_falls_back_on_damaged_files_and_saves_over_them()
    {
        using var folder = new TempFolder();
        var log = new RecordingLog();
        var store = new JsonPreferencesStore(folder.File("preferences.json"), log);

        // The JSON is cut off mid-object, so the whole file is rejected. The valid "de" is not
        // used, every value falls back to its default, and a warning is logged.
        File.WriteAllText(folder.File("preferences.json"), "{\"language\":\"de\",\"theme\":");
        Assert.Same(LanguagePreference.System, store.LoadLanguage());
        Assert.Same(ThemePreference.Dark, store.LoadTheme());
        Assert.True(store.LoadUsageReportingEnabled());
        Assert.NotEmpty(log.Warnings);

        // The file starts with a UTF-8 byte order mark and is otherwise valid, so it is read. Each
        // rejected value (the unknown "fr", the relative folder and the date in a form the store
        // does not accept) falls back on its own and logs one warning, for 3 in all, while "light"
        // is kept.
        File.WriteAllBytes(folder.File("preferences.json"), [.. Encoding.UTF8.GetPreamble(),
            .. "{\"language\":\"fr\",\"theme\":\"light\",\"installFolder\":\"relative\",\"lastUsagePingDate\":\"1.6.2025\"}"u8]);
        log.Warnings.Clear();
        Assert.Same(LanguagePreference.System, store.LoadLanguage());
        Assert.Same(ThemePreference.Light, store.LoadTheme());
        Assert.Null(store.LoadInstallFolder());
        Assert.Null(store.LoadLastUsagePingDate());
        Assert.Equal(3, log.Warnings.Count);

        // Padding with MaxBytes spaces puts the file over the size limit, so even the valid object
        // after it is ignored. Saving then overwrites the oversized file, and the chosen theme
        // reads back.
        File.WriteAllText(folder.File("preferences.json"), new string(' ', JsonPreferencesStore.MaxBytes) + "{\"theme\":\"light\"}");
        Assert.Same(ThemePreference.Dark, store.LoadTheme());
        store.SaveTheme(ThemePreference.Light);
        Assert.Same(ThemePreference.Light, store.LoadTheme());
    }
}
