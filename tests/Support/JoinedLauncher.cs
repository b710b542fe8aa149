/*
 * The launcher joined as App.xaml.cs joins it: the same classes with the same arguments, from the
 * three sign-in services to MainViewModel. Only what cannot run here is replaced: the WPF dialogs,
 * clipboard, folder picker, accounts dialog, lifetime and theme applier by a desk the test answers,
 * the Explorer folder opener by that desk too, DPAPI by MemoryTokenStore, the browser by
 * PlayingBrowser (it sends the redirect to the real loopback listener), the HTTP handler by a
 * RoutingHandler whose answer the test sets, the files by a temporary folder, the check signal by
 * one the test raises and the random wait before a signalled check by a seam the test controls.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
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
using GaltaNix.Client.Services.Signal;
using GaltaNix.Client.Services.Stats;
using GaltaNix.Client.Services.Update;
using GaltaNix.Client.ViewModels;

namespace GaltaNix.Client.Tests.Support;

public sealed class JoinedLauncher : IDisposable
{
    public const string Worker = "https://worker.test/";
    public const string Site = "https://games.test/m/";
    public const string UpdateBase = "https://update.test/launcher/";
    public const string AppKey = "BFYigf9tOX/lrRkTCrnuIK+F0OoQRVttbo+nS6vFF9eJe7EJjuRge2o0zi4Y8o6yHiexCUDy353Gxzs12WX1eW4=";

    private readonly bool _ownsFolder;
    private readonly HttpClient _downloadHttp;

    /// <summary>A launcher reading the given manifests; a folder passed in is a restart on that folder's files.</summary>
    public JoinedLauncher(string[]? manifests = null, TempFolder? folder = null, TimeSpan? callbackTimeout = null)
    {
        _ownsFolder = folder is null;
        Folder = folder ?? new TempFolder();
        Handler = new RoutingHandler(seen => Answer(seen));
        Http = Handler.Client();
        Http.Timeout = TimeSpan.FromSeconds(30);
        var downloadHttp = _downloadHttp = Handler.Client();
        downloadHttp.Timeout = Timeout.InfiniteTimeSpan;
        var timeout = callbackTimeout ?? TimeSpan.FromSeconds(20);
        var settings = Settings = new LauncherSettings
        {
            Discord = new DiscordAuthOptions { ClientId = "100000000000000001", RedirectPort = FreePort(), CallbackTimeout = timeout },
            Twitch = new TwitchAuthOptions { ClientId = "galtanixclient01", RedirectPort = FreePort(), CallbackTimeout = timeout },
            Google = new GoogleAuthOptions
            {
                ClientId = "galtanix-test.apps.googleusercontent.com", RedirectPort = FreePort(), CallbackTimeout = timeout,
                TokenEndpoint = new Uri(Worker + "v1/oauth/google/token"),
            },
            Catalog = new CatalogOptions { Manifests = manifests ?? [] },
            Download = new DownloadOptions { Endpoint = Worker, AllowedHosts = ["worker.test", LauncherParts.DownloadHost] },
            Update = new UpdateOptions { BaseUrl = UpdateBase },
            Stats = new StatsOptions { Endpoint = Worker + "stats/" },
        };
        var log = Log;
        var preferences = Preferences = new JsonPreferencesStore(Folder.File("preferences.json"), log);
        if (preferences.LoadInstallFolder() is null)
        {
            preferences.SaveInstallFolder(Folder.File("games"));
        }
        var browser = Browser;
        var tokenStore = Tokens;
        var listenerFactory = new LoopbackRedirectListenerFactory();
        OAuthLoginService[] loginServices =
        [
            new DiscordAuthService(settings.Discord, Http, browser, listenerFactory, tokenStore, TimeProvider.System),
            new TwitchAuthService(settings.Twitch, Http, browser, listenerFactory, tokenStore, TimeProvider.System),
            new GoogleAuthService(settings.Google, Http, browser, listenerFactory, tokenStore, TimeProvider.System),
        ];
        var auth = Auth = new AuthDispatcher(loginServices, tokenStore);

        var catalog = new WebGameCatalog(
            Http,
            settings.Catalog.ManifestUris,
            new ImageCache(Http, Folder.File("images"), log),
            new ManifestCache(Folder.File("manifests")),
            BundledManifests.Default,
            log,
            () => LocalizationSource.Instance.Culture);

        var detectors = new InstallationDetectors(
        [
            new AgesOfCraftingDetector("ages-of-crafting"),
            new AgesOfCraftingDetector("ages-of-crafting-experimental"),
        ]);
        var installedGames = new JsonInstalledGameStore(Folder.File("installed.json"), log);
        var processes = new ProcessInspector();
        var existingInstallations = new ExistingInstallations(installedGames, detectors, log);
        var uninstaller = new GameUninstaller(installedGames, detectors, processes, log);
        var installService = new HttpInstallService(
            new DownloadUrlProvider(Http, settings.Download, auth, TimeProvider.System, log, preferences.LoadUsageReportingEnabled),
            new FileDownloader(downloadHttp, settings.Download, log),
            new ZipExtractor(20_000, 16L * 1024 * 1024 * 1024),
            new BuildSwapper(log),
            detectors,
            installedGames,
            processes,
            log,
            TimeProvider.System,
            Folder.File("downloads"),
            () => InstallBase.Resolve(preferences.LoadInstallFolder()!));

        var launcherStatus = new LauncherStatus();

        var playTime = new PlayTimeTracker(
            new JsonPlayTimeStore(Folder.File("playtime.json"), log),
            new PlayTimeReporter(Http, settings.Stats, log, PlayTimeReporter.DefaultTimeout),
            auth,
            preferences,
            TimeProvider.System,
            log,
            SynchronizationContext.Current);

        var gameActions = new GameActionServices(
            installService,
            new ProcessGameLauncher(detectors, playTime),
            existingInstallations,
            uninstaller,
            new GameMover(installedGames, detectors, processes, uninstaller, log),
            Desk,
            Desk,
            Desk,
            browser,
            playTime,
            launcherStatus);

        var updates = new UpdateViewModel(
            new LauncherUpdateService(
                Http,
                downloadHttp,
                settings.Update,
                LauncherVersion.Current,
                new ProcessInstallerStarter(),
                new EcdsaInstallerSignatureVerifier(AppKey),
                log,
                Folder.File("updates")),
            Desk,
            Desk,
            launcherStatus,
            Desk,
            log,
            LauncherVersion.Current);

        var localization = LocalizationSource.Instance;
        var languageViewModel = new LanguageViewModel(preferences, log, preferences.LoadLanguage(), CultureInfo.CurrentUICulture, localization);
        var themeViewModel = new ThemeViewModel(preferences, log, preferences.LoadTheme(), _ => { });
        var installFolder = new InstallFolderViewModel(preferences, gameActions.FolderPicker, log);
        var usage = new UsageViewModel(
            preferences,
            new UsageReporter(Http, settings.Stats, preferences, TimeProvider.System, log, LauncherVersion.Current, UsageReporter.DefaultTimeout),
            log,
            playTime);
        var accountLink = AccountLinks = new AccountLinkClient(Http, settings.Download, auth, loginServices, log);

        Main = new MainViewModel(
            new LibraryViewModel(
                catalog,
                gameActions,
                log,
                new GameAccessClient(Http, settings.Download, auth, log),
                new InviteClient(Http, settings.Download, auth, log),
                new AccessRequestClient(Http, settings.Download, auth, log)),
            auth,
            browser,
            languageViewModel,
            localization,
            updates,
            usage,
            themeViewModel,
            installFolder,
            Signal,
            () => Jitter(),
            accountLink,
            gameActions.Confirmation,
            preferences,
            Invites = new InviteClient(Http, settings.Download, auth, log),
            Desk,
            AccessRequests = new AccessRequestClient(Http, settings.Download, auth, log),
            Desk);
    }

    public MainViewModel Main { get; }

    public TempFolder Folder { get; }

    public LauncherSettings Settings { get; }

    public RecordingLog Log { get; } = new();

    public MemoryTokenStore Tokens { get; } = new();

    public RoutingHandler Handler { get; }

    public HttpClient Http { get; }

    /// <summary>How the servers answer; unknown addresses get a 404.</summary>
    public Func<SeenRequest, HttpResponseMessage> Answer { get; set; } = _ => new HttpResponseMessage(HttpStatusCode.NotFound);

    public PlayingBrowser Browser { get; } = new();

    public AnsweringDesk Desk { get; } = new();

    public RaisedSignal Signal { get; } = new();

    /// <summary>The wait before each signalled check, none unless the test sets one.</summary>
    public Func<Task> Jitter { get; set; } = () => Task.CompletedTask;

    public AuthDispatcher Auth { get; }

    public JsonPreferencesStore Preferences { get; }

    /// <summary>The graph's account link, invite and access request clients, for the answers only they tell apart.</summary>
    public AccountLinkClient AccountLinks { get; }

    public InviteClient Invites { get; }

    public AccessRequestClient AccessRequests { get; }

    public IReadOnlyList<SeenRequest> Requests(string path)
    {
        lock (Handler.Requests) return Handler.Requests.Where(r => r.Uri.AbsolutePath == path).ToList();
    }

    /// <summary>Stores a valid Discord sign-in, as after an earlier sign-in.</summary>
    public void SignedIn(string token = "discord-token") =>
        Tokens.Save(new StoredSignIn(token, "discord-refresh", DateTimeOffset.UtcNow.AddHours(1), "Ayla", LoginProvider.Discord.Key));

    /// <summary>Signs in through the login view as the user does; the answer must serve the provider.</summary>
    public async Task<ProfileViewModel> SignInAsync(LoginProvider? provider = null)
    {
        await Main.Login.SignInCommand.ExecuteAsync(provider ?? LoginProvider.Discord);
        return Main.Profile ?? throw new InvalidOperationException("Not signed in: " + Main.Login.ErrorText);
    }

    /// <summary>Discord's token and user endpoints: the code and a refresh token give tokens, the access token an account; null for other hosts.</summary>
    public static HttpResponseMessage? Discord(SeenRequest seen)
    {
        if (seen.Uri.Host != DiscordAuthService.ApiBase.Host)
        {
            return null;
        }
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

    public const string DiscordId = "123456789012345678";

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
        _downloadHttp.Dispose();
        if (_ownsFolder)
        {
            Folder.Dispose();
        }
    }
}

/// <summary>
/// The user at the browser: every address opened is kept, and for an authorize address it sends
/// the redirect that Reply makes of the address's query to the loopback port named in its
/// redirect_uri, or nothing when Reply gives null. With Fails set it throws as a missing browser does.
/// </summary>
public sealed class PlayingBrowser : IBrowserLauncher
{
    public Func<NameValueCollection, string?> Reply { get; set; } =
        query => $"code=granted-code&state={Uri.EscapeDataString(query["state"]!)}";

    public List<Uri> Opened { get; } = [];

    public List<NameValueCollection> Authorized { get; } = [];

    public Exception? Fails { get; set; }

    /// <summary>The page the listener answered the last redirect with.</summary>
    public Task<string> Page { get; private set; } = Task.FromResult(string.Empty);

    public void Open(Uri uri)
    {
        if (Fails is not null)
        {
            throw Fails;
        }
        Opened.Add(uri);
        var query = HttpUtility.ParseQueryString(uri.Query);
        if (query["redirect_uri"] is not { } redirect)
        {
            return;
        }
        Authorized.Add(query);
        if (Reply(query) is { } reply)
        {
            Page = GetAsync(new Uri(redirect).Port, "/?" + reply);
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

/// <summary>
/// What the user sees and answers outside the view models: dialogs, folder picker and opener,
/// clipboard, accounts dialog and the application's lifetime, each keeping what it was given.
/// </summary>
public sealed class AnsweringDesk : IFolderPicker, IFolderOpener, IConfirmationDialog, IUpdateDialog, IInfoDialog,
    ILauncherLifetime, IClipboard, IAccountsDialog
{
    public bool Confirms { get; set; } = true;

    public string? ChosenFolder { get; set; }

    /// <summary>Thrown by the folder opener when set.</summary>
    public GameActionException? OpenFails { get; set; }

    public List<string> Asked { get; } = [];

    public List<string> Opened { get; } = [];

    public List<string> Copied { get; } = [];

    public List<AccountsDialogViewModel> Accounts { get; } = [];

    public string? PickFolder(string title) => ChosenFolder;

    public void Open(string folder)
    {
        Opened.Add(folder);
        if (OpenFails is not null)
        {
            throw OpenFails;
        }
    }

    public bool Confirm(string title, string message) => Confirm(title, message, string.Empty, string.Empty);

    public bool Confirm(string title, string message, string confirmText, string declineText)
    {
        Asked.Add(title);
        return Confirms;
    }

    public bool AskToInstall(string title, string message) => Confirm(title, message);

    public void ShowInfo(string title, string message) => Asked.Add(title);

    public void ShowError(string title, string message) => Asked.Add(title);

    public void ReleaseInstance() { }

    public void RestoreInstance() { }

    public void Exit() { }

    public bool TrySetText(string text)
    {
        Copied.Add(text);
        return true;
    }

    public void Show(AccountsDialogViewModel viewModel) => Accounts.Add(viewModel);
}

/// <summary>The backend's check signal, raised by the test.</summary>
public sealed class RaisedSignal : ICheckSignal
{
    public event EventHandler? Received;

    public bool Started { get; private set; }

    public Task RunAsync(CancellationToken cancellationToken)
    {
        Started = true;
        return Task.CompletedTask;
    }

    public void Raise() => Received?.Invoke(this, EventArgs.Empty);
}
