/*
 * The launcher's sign-in, catalog, access, invite, access request and account link classes joined
 * as App.xaml.cs joins them, on a temporary folder, with HTTP answered by the test's handler and
 * the browser played by the test: it reads the authorize address and sends the redirect to the
 * real loopback listener. Used by the sign-in, library and account tests.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Catalog;
using GaltaNix.Client.Services.Download;
using GaltaNix.Client.Services.Installation;
using GaltaNix.Client.Services.Stats;
using GaltaNix.Client.ViewModels;

namespace GaltaNix.Client.Tests.Support;

public sealed class JoinedLauncher : IDisposable
{
    public const string Worker = "https://worker.test/";

    public JoinedLauncher(TimeSpan? callbackTimeout = null)
    {
        Handler = new RoutingHandler(seen => Answer(seen));
        Http = Handler.Client();
        var timeout = callbackTimeout ?? TimeSpan.FromSeconds(20);
        Discord = new DiscordAuthOptions { ClientId = "100000000000000001", RedirectPort = FreePort(), CallbackTimeout = timeout };
        Twitch = new TwitchAuthOptions { ClientId = "galtanixclient01", RedirectPort = FreePort(), CallbackTimeout = timeout };
        var listeners = new LoopbackRedirectListenerFactory();
        LoginServices =
        [
            new DiscordAuthService(Discord, Http, Browser, listeners, Tokens, TimeProvider.System),
            new TwitchAuthService(Twitch, Http, Browser, listeners, Tokens, TimeProvider.System),
        ];
        Auth = new AuthDispatcher(LoginServices, Tokens);
        Preferences = new JsonPreferencesStore(Folder.File("preferences.json"), Log);
    }

    public TempFolder Folder { get; } = new();

    public RecordingLog Log { get; } = new();

    public MemoryTokenStore Tokens { get; } = new();

    public RoutingHandler Handler { get; }

    public HttpClient Http { get; }

    /// <summary>How the servers answer; unknown addresses get a 404.</summary>
    public Func<SeenRequest, HttpResponseMessage> Answer { get; set; } = _ => new HttpResponseMessage(HttpStatusCode.NotFound);

    public PlayingBrowser Browser { get; } = new();

    public DiscordAuthOptions Discord { get; }

    public TwitchAuthOptions Twitch { get; }

    public OAuthLoginService[] LoginServices { get; }

    public AuthDispatcher Auth { get; }

    public JsonPreferencesStore Preferences { get; }

    public DownloadOptions Download { get; } = new() { Endpoint = Worker, AllowedHosts = ["worker.test"] };

    public IReadOnlyList<SeenRequest> Requests(string path)
    {
        lock (Handler.Requests) return Handler.Requests.Where(r => r.Uri.AbsolutePath == path).ToList();
    }

    /// <summary>Stores a valid Discord sign-in, as after an earlier sign-in.</summary>
    public void SignedIn(string token = "discord-token") =>
        Tokens.Save(new StoredSignIn(token, "discord-refresh", DateTimeOffset.UtcNow.AddHours(1), "Ayla", LoginProvider.Discord.Key));

    public WebGameCatalog Catalog(Func<System.Globalization.CultureInfo>? culture, params string[] manifests) => new(
        Http,
        manifests.Select(m => new Uri(m)).ToList(),
        new ImageCache(Http, Path.Combine(Folder.Path, "images"), Log),
        new ManifestCache(Path.Combine(Folder.Path, "manifests")),
        BundledManifests.Default,
        Log,
        culture ?? (() => LocalizationSource.Instance.Culture));

    public LibraryViewModel Library(params string[] manifests) => Library(Catalog(null, manifests));

    public LibraryViewModel Library(IGameCatalog catalog) => new(
        catalog,
        GameActions(),
        Log,
        new GameAccessClient(Http, Download, Auth, Log),
        new InviteClient(Http, Download, Auth, Log),
        new AccessRequestClient(Http, Download, Auth, Log));

    public AccountLinkClient AccountLink() => new(Http, Download, Auth, LoginServices, Log);

    private GameActionServices GameActions()
    {
        var detectors = new InstallationDetectors([new AgesOfCraftingDetector("ages-of-crafting")]);
        var installed = new JsonInstalledGameStore(Folder.File("installed.json"), Log);
        var processes = new ProcessInspector();
        var uninstaller = new GameUninstaller(installed, detectors, processes, Log);
        var playTime = new PlayTimeTracker(
            new JsonPlayTimeStore(Folder.File("playtime.json"), Log),
            new PlayTimeReporter(Http, new StatsOptions { Endpoint = Worker + "stats/" }, Log, PlayTimeReporter.DefaultTimeout),
            Auth, Preferences, TimeProvider.System, Log);
        var install = new HttpInstallService(
            new DownloadUrlProvider(Http, Download, Auth, TimeProvider.System, Log, () => false),
            new FileDownloader(Http, Download, Log),
            new ZipExtractor(100, 1024 * 1024),
            new BuildSwapper(Log),
            detectors, installed, processes, Log, TimeProvider.System,
            Path.Combine(Folder.Path, "downloads"),
            () => Path.Combine(Folder.Path, "games"));
        return new GameActionServices(
            install,
            new ProcessGameLauncher(detectors, playTime),
            new ExistingInstallations(installed, detectors, Log),
            uninstaller,
            new GameMover(installed, detectors, processes, uninstaller, Log),
            Desk, Desk, Desk, Browser, playTime);
    }

    public AnsweringDesk Desk { get; } = new();

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Completes once the condition holds, checked on each property change of the source.</summary>
    public static async Task Until(INotifyPropertyChanged source, Func<bool> condition)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        PropertyChangedEventHandler check = (_, _) => { if (condition()) done.TrySetResult(); };
        source.PropertyChanged += check;
        try
        {
            if (condition()) return;
            await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            source.PropertyChanged -= check;
        }
    }

    public void Dispose()
    {
        Http.Dispose();
        Folder.Dispose();
    }
}

/// <summary>
/// The user at the browser: for each authorize address it sends the redirect that Reply makes of
/// the address's query to the loopback port named in its redirect_uri, or nothing when Reply gives null.
/// </summary>
public sealed class PlayingBrowser : IBrowserLauncher
{
    public Func<NameValueCollection, string?> Reply { get; set; } =
        query => $"code=granted-code&state={Uri.EscapeDataString(query["state"]!)}";

    public List<NameValueCollection> Authorized { get; } = [];

    /// <summary>The page the listener answered the last redirect with.</summary>
    public Task<string> Page { get; private set; } = Task.FromResult(string.Empty);

    public void Open(Uri uri)
    {
        var query = HttpUtility.ParseQueryString(uri.Query);
        Authorized.Add(query);
        if (Reply(query) is { } reply)
        {
            Page = GetAsync(new Uri(query["redirect_uri"]!).Port, "/?" + reply);
        }
    }

    public static async Task<string> GetAsync(int port, string target)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"GET {target} HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\n\r\n"));
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }
}

/// <summary>The dialogs and folder pickers, answering as the test sets.</summary>
public sealed class AnsweringDesk : IFolderPicker, IFolderOpener, IConfirmationDialog
{
    public bool Confirms { get; set; } = true;

    public List<string> Asked { get; } = [];

    public string? PickFolder(string title) => null;

    public void Open(string folder) { }

    public bool Confirm(string title, string message) => Confirm(title, message, string.Empty, string.Empty);

    public bool Confirm(string title, string message, string confirmText, string declineText)
    {
        Asked.Add(title);
        return Confirms;
    }
}
