/*
 * The launcher's install, play and settings services joined as App.xaml.cs joins them, over a
 * RoutingHandler whose answer the test sets and real folders under a TempFolder. Only the seams
 * that are dialogs or the clock get doubles here: a folder picker, a confirmation, a clock the
 * test moves. Also makes a game build in the layout AgesOfCraftingDetector recognises.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using GaltaNix.Client.Models;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Download;
using GaltaNix.Client.Services.Installation;
using GaltaNix.Client.Services.Stats;
using GaltaNix.Client.ViewModels;

namespace GaltaNix.Client.Tests.Support;

/// <summary>A clock that stands still until the test moves it.</summary>
public sealed class ManualClock(DateTimeOffset start) : TimeProvider
{
    /// <summary>
    /// Both Advance and GetUtcNow lock on the instance. DateTimeOffset is a struct too wide to be
    /// read or written in one step, so without the lock a service reading the clock on another
    /// thread could see a half-updated value while the test advances it.
    /// </summary>
    private DateTimeOffset _now = start;

    public void Advance(TimeSpan by) { lock (this) _now += by; }

    public override DateTimeOffset GetUtcNow() { lock (this) return _now; }

    /// <summary>
    /// Timestamps are UtcTicks and the frequency is ticks per second, so elapsed times follow
    /// Advance exactly. For example, Advance(TimeSpan.FromSeconds(5)) moves the timestamp by
    /// 50,000,000, and dividing by 10,000,000 gives 5 seconds.
    /// </summary>
    public override long GetTimestamp() => GetUtcNow().UtcTicks;

    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    /// <summary>
    /// The local zone is UTC, so any local time taken through this provider equals GetUtcNow
    /// whatever zone the test machine is in.
    /// </summary>
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
}

/// <summary>
/// The title is ignored and the answer is whatever the test last put in Folder, which starts as
/// null.
/// </summary>
public sealed class PickedFolder : IFolderPicker
{
    public string? Folder { get; set; }

    public string? PickFolder(string title) => Folder;
}

/// <summary>
/// Both overloads answer yes without looking at their text, so every action that asks first simply
/// goes ahead.
/// </summary>
public sealed class Agreeing : IConfirmationDialog
{
    public bool Confirm(string title, string message) => true;

    public bool Confirm(string title, string message, string confirmText, string declineText) => true;
}

public sealed class LauncherParts
{
    public const string GameId = "ages-of-crafting";
    public const string DownloadHost = "files.localhost";
    /// <summary>
    /// The host of this URL is DownloadHost, the only entry in AllowedHosts of the download options
    /// built in the constructor.
    /// </summary>
    public static readonly Uri BuildUrl = new($"https://{DownloadHost}/builds/aoc.zip");
    public static readonly Version BuildVersion = new(0, 0, 26, 0);
    public static readonly string IdHash = AccountIdHash.FromProviderId(LoginProvider.Discord, "123456789012345678")!;

    /// <summary>
    /// Clock, Tokens, Log and Picker are auto-property initializers, so they already exist when
    /// this body runs and hands them to the services. Without an answer, every request gets 404 Not
    /// Found.
    /// </summary>
    public LauncherParts(TempFolder folder, Func<SeenRequest, HttpResponseMessage>? answer = null)
    {
        Folder = folder;
        Answer = answer ?? (_ => new HttpResponseMessage(HttpStatusCode.NotFound));
        // The handler reads the Answer property on each request rather than capturing the
        // argument. A test can therefore replace Answer after construction, and later requests get
        // the new response.
        Http = new RoutingHandler(r => Answer(r));
        var http = Http.Client();
        // The sign-in is stored before any service is built, and its expiry is one hour after the
        // clock's start. It stays unexpired until the test advances the clock by an hour.
        Tokens.Save(new StoredSignIn("access-token-1", "refresh-token-1", Clock.GetUtcNow().AddHours(1), "Tester", "discord"));
        var auth = new AuthDispatcher(
            [new DiscordAuthService(new DiscordAuthOptions(), http, new SystemBrowserLauncher(), new LoopbackRedirectListenerFactory(), Tokens, Clock)],
            Tokens);
        var download = new DownloadOptions { Endpoint = "https://api.localhost/", AllowedHosts = [DownloadHost] };
        var stats = new StatsOptions { Endpoint = "https://stats.localhost/stats/" };

        Preferences = new JsonPreferencesStore(folder.File("preferences.json"), Log);
        // The install folder is written only when none is stored yet. A second LauncherParts over
        // the same TempFolder therefore keeps a folder that an earlier instance or the test saved.
        if (Preferences.LoadInstallFolder() is null)
        {
            Preferences.SaveInstallFolder(folder.File("games"));
        }
        var detectors = new InstallationDetectors(
        [
            new AgesOfCraftingDetector("ages-of-crafting"),
            new AgesOfCraftingDetector("ages-of-crafting-experimental"),
        ]);
        Installed = new JsonInstalledGameStore(folder.File("installed.json"), Log);
        var processes = new ProcessInspector();
        var uninstaller = new GameUninstaller(Installed, detectors, processes, Log);
        // InstallBase is resolved from the stored preference each time the lambda runs, not once
        // here, so a test that saves a different install folder after construction sees new
        // installs go there. Downloads are kept under "downloads" in the temp folder.
        var install = new HttpInstallService(
            new DownloadUrlProvider(http, download, auth, Clock, Log, Preferences.LoadUsageReportingEnabled),
            new FileDownloader(http, download, Log),
            new ZipExtractor(20_000, 16L * 1024 * 1024 * 1024),
            new BuildSwapper(Log),
            detectors,
            Installed,
            processes,
            Log,
            Clock,
            folder.File("downloads"),
            () => InstallBase.Resolve(Preferences.LoadInstallFolder()!));
        // This one PlayTimeTracker goes to the game launcher, to Actions and to Usage, so play
        // time recorded by a launch is what the usage view model sees.
        PlayTime = new PlayTimeTracker(
            new JsonPlayTimeStore(folder.File("playtime.json"), Log),
            new PlayTimeReporter(http, stats, Log, PlayTimeReporter.DefaultTimeout),
            auth, Preferences, Clock, Log, null);
        // Picker and Agreeing are the only doubles among these parts; the launcher, uninstaller,
        // mover and folder opener are the real classes.
        Actions = new GameActionServices(
            install,
            new ProcessGameLauncher(detectors, PlayTime),
            new ExistingInstallations(Installed, detectors, Log),
            uninstaller,
            new GameMover(Installed, detectors, processes, uninstaller, Log),
            Picker,
            new ExplorerFolderOpener(),
            new Agreeing(),
            new SystemBrowserLauncher(),
            PlayTime,
            new LauncherStatus());
        Usage = new UsageViewModel(
            Preferences,
            new UsageReporter(http, stats, Preferences, Clock, Log, "1.2.0.0", UsageReporter.DefaultTimeout),
            Log,
            PlayTime);
    }

    public TempFolder Folder { get; }

    public Func<SeenRequest, HttpResponseMessage> Answer { get; set; }

    public RoutingHandler Http { get; }

    public RecordingLog Log { get; } = new();

    public MemoryTokenStore Tokens { get; } = new();

    public ManualClock Clock { get; } = new(new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero));

    public PickedFolder Picker { get; } = new();

    public JsonPreferencesStore Preferences { get; }

    public JsonInstalledGameStore Installed { get; }

    public PlayTimeTracker PlayTime { get; }

    public GameActionServices Actions { get; }

    public UsageViewModel Usage { get; }

    /// <summary>Where a new install of the game lands.</summary>
    public string InstallRoot => Path.Combine(Folder.Path, "games", InstallBase.FolderName, GameId);

    public static Game NewGame() =>
        new(GameId, "Ages of Crafting", "A game.", null, [], BuildVersion, null, requiresAccess: false);

    /// <summary>
    /// The detail view model gets the temp folder's path and the shared Actions, so its commands
    /// run against the same stores and handler as the rest of the test.
    /// </summary>
    public GameDetailViewModel Detail(Game game) => new(game, Folder.Path, Actions);

    /// <summary>A ticket for the build as v1/download answers it.</summary>
    public static HttpResponseMessage Ticket(byte[] build, string? sha256 = null, Version? version = null) => RoutingHandler.Json(HttpStatusCode.OK, new
    {
        url = BuildUrl.AbsoluteUri,
        size = build.Length,
        version = (version ?? BuildVersion).ToString(),
        sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(build)),
    });

    /// <summary>
    /// This is a 200 response with the raw bytes as its body, with no content type set.
    /// </summary>
    public static HttpResponseMessage Bytes(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    /// <summary>A build archive: executable, data folder and version file, plus any extra empty entries.</summary>
    public static byte[] BuildZip(int extraEntries = 0, Version? version = null)
    {
        using var memory = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the inner block disposes the archive. The
        // archive writes its central directory only on disposal, so reading memory any earlier
        // would give an incomplete zip.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            Write(zip, AgesOfCraftingDetector.ExecutableName, "#!/bin/sh\nexit 0\n");
            Write(zip, AgesOfCraftingDetector.DataFolderName + "/level0", "level data");
            Write(zip, AgesOfCraftingDetector.VersionFileName, (version ?? BuildVersion).ToString());
            for (int i = 0; i < extraEntries; i++)
            {
                // Extra entries are created but never opened, so each is an empty file named by
                // its index. For example, extraEntries 3 gives six entries: the three fixed ones
                // plus extra/0, extra/1 and extra/2.
                zip.CreateEntry($"{AgesOfCraftingDetector.DataFolderName}/extra/{i}");
            }
        }
        return memory.ToArray();
    }

    /// <summary>A build laid out on disk, its executable a script that waits for a file "go" in its folder.</summary>
    public static string BuildFolder(string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, AgesOfCraftingDetector.DataFolderName));
        string executable = Path.Combine(folder, AgesOfCraftingDetector.ExecutableName);
        // The script checks for "go" relative to its working directory every 0.01 s and gives up
        // after 2000 tries. It exits on its own after about 20 seconds if the file never appears.
        File.WriteAllText(executable,
            "#!/bin/sh\ni=0\nwhile [ ! -e go ] && [ $i -lt 2000 ]; do sleep 0.01; i=$((i+1)); done\n");
        if (!OperatingSystem.IsWindows())
        {
            // Unix needs the user execute bit to start the script. Windows has no such mode, so
            // the call is skipped there.
            File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        File.WriteAllText(Path.Combine(folder, AgesOfCraftingDetector.VersionFileName), BuildVersion.ToString());
        return folder;
    }

    private static void Write(ZipArchive zip, string name, string text)
    {
        // Disposing the writer flushes the text and closes the entry stream. In Create mode a
        // ZipArchive allows only one open entry at a time, so each entry must be closed before the
        // next is created.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }
}
