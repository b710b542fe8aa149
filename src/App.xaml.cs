/*
 * Builds the whole launcher by hand at startup and tears it down on exit. OnStartup starts file
 * logging, applies the saved language and theme before any window exists, then wires settings,
 * sign-in, catalog, install, play-time and update services into the view models, shows the main
 * window and awaits the main view model's start. Two HttpClient instances are shared across all
 * services: one with a 30-second timeout for small requests and one with no timeout for large
 * downloads. UI exceptions are logged and shown once in an error dialog instead of ending the
 * process, and OnExit cancels the start token and disposes the shared resources.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using GaltaNix.Client.Interop;
using GaltaNix.Client.Models;
using GaltaNix.Client.ViewModels;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Catalog;
using GaltaNix.Client.Services.Download;
using GaltaNix.Client.Services.Installation;
using GaltaNix.Client.Services.Signal;
using GaltaNix.Client.Services.Stats;
using GaltaNix.Client.Services.Update;
using GaltaNix.Client.Views;
using MainViewModel = GaltaNix.Client.ViewModels.MainViewModel;
using LibraryViewModel = GaltaNix.Client.ViewModels.LibraryViewModel;
using UpdateViewModel = GaltaNix.Client.ViewModels.UpdateViewModel;

namespace GaltaNix.Client;

public partial class App : Application
{
    /// <summary>
    /// Shared by sign-in, catalog, images, stats, account and invite clients and update checks, so
    /// it must stay alive as long as any of them; OnExit disposes it.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    // Zwei Clients, zwei Lebenszeiten: Manifest und SHA256 sind Bytes, die in
    // den Speicher passen — mit 30 s Gesamt-Timeout. Das Spiel-ZIP ist
    // Gigabytes gross, sein Download endet deshalb nie im Timeout.
    private readonly HttpClient _downloadHttp = new() { Timeout = Timeout.InfiniteTimeSpan };

    // Single-Instance-Schutz. Liegt in App, weil ein Start, der ihn nicht
    // bekommt, noch gar kein Fenster hat — MainWindow kann ihn nicht besitzen.
    private readonly LauncherInstanceMutex _instanceMutex = new(LauncherInstanceMutex.DefaultName);

    /// <summary>
    /// Its token is passed to MainViewModel.StartAsync; OnExit cancels it so that the work started
    /// there stops with the application.
    /// </summary>
    private readonly CancellationTokenSource _signalStop = new();

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Set up before anything else so that the preference and settings loading below already
        // has a log to write to.
        TraceLauncherLog.WriteToFile(TraceLauncherLog.DefaultPath);
        var log = new TraceLauncherLog();

        // Captured once and handed both to language.Resolve and later to LanguageViewModel, so
        // both work from the same system culture.
        var systemCulture = CultureInfo.CurrentUICulture;
        var preferences = new JsonPreferencesStore(JsonPreferencesStore.DefaultPath, log);
        var language = preferences.LoadLanguage();
        var savedTheme = preferences.LoadTheme();
        // Culture and theme are applied before base.OnStartup and before any window is created, so
        // the first window already uses the chosen language and resources.
        ApplyCulture(language.Resolve(systemCulture));

        // This same instance is passed to ThemeViewModel, because it remembers which theme
        // dictionary it added last and removes exactly that one on the next change.
        var themeApplier = new ThemeApplier(this);
        themeApplier.Apply(savedTheme);

        base.OnStartup(e);
        // From here on, UI exceptions no longer end the application silently.
        ReportUnexpectedErrors(log);

        // Read from the folder of the executable, not from the working directory.
        var settings = LauncherSettings.Load(Path.Combine(AppContext.BaseDirectory, LauncherSettings.FileName));
        var browser = new SystemBrowserLauncher();
        var tokenStore = new ProtectedTokenStore(ProtectedTokenStore.DefaultPath);
        var listenerFactory = new LoopbackRedirectListenerFactory();
        // The three OAuth services share one HTTP client, browser launcher, loopback listener
        // factory and token store; the same array is given to AuthDispatcher and to
        // AccountLinkClient.
        OAuthLoginService[] loginServices =
        {
            new DiscordAuthService(settings.Discord, _http, browser, listenerFactory, tokenStore, TimeProvider.System),
            new TwitchAuthService(settings.Twitch, _http, browser, listenerFactory, tokenStore, TimeProvider.System),
            new GoogleAuthService(settings.Google, _http, browser, listenerFactory, tokenStore, TimeProvider.System),
        };
        var auth = new AuthDispatcher(loginServices, tokenStore);

        // The culture getter is called when needed, so a language change made later affects the
        // catalog without rebuilding it.
        var catalog = new WebGameCatalog(
            _http,
            settings.Catalog.ManifestUris,
            new ImageCache(_http, ImageCache.DefaultDirectory, log),
            new ManifestCache(ManifestCache.DefaultDirectory),
            BundledManifests.Default,
            log,
            () => LocalizationSource.Instance.Culture);

        // Two detectors of the same class, told apart only by their game id; the one
        // InstallationDetectors instance is shared by install, uninstall, move, launch and
        // detection of existing installations.
        var detectors = new InstallationDetectors(
        [
            new AgesOfCraftingDetector("ages-of-crafting"),
            new AgesOfCraftingDetector("ages-of-crafting-experimental"),
        ]);
        var installedGames = new JsonInstalledGameStore(JsonInstalledGameStore.DefaultPath, log);
        var processes = new ProcessInspector();
        var existingInstallations = new ExistingInstallations(installedGames, detectors, log);
        var uninstaller = new GameUninstaller(installedGames, detectors, processes, log);
        // Only FileDownloader gets the no-timeout client. 16L keeps the product long: 16 * 1024 *
        // 1024 * 1024 = 17,179,869,184, which does not fit in an int. Both the usage-reporting
        // setting and the install folder are read through delegates on each use, so changes made
        // in the settings take effect without a restart.
        var installService = new HttpInstallService(
            new DownloadUrlProvider(_http, settings.Download, auth, TimeProvider.System, log, preferences.LoadUsageReportingEnabled),
            new FileDownloader(_downloadHttp, settings.Download, log),
            new ZipExtractor(20_000, 16L * 1024 * 1024 * 1024),
            new BuildSwapper(log),
            detectors,
            installedGames,
            processes,
            log,
            TimeProvider.System,
            FileDownloader.DefaultDirectory,
            () => InstallBase.Resolve(preferences.LoadInstallFolder()));

        // One instance shared by GameActionServices and UpdateViewModel, so both see the same
        // launcher status.
        var launcherStatus = new LauncherStatus();

        // SynchronizationContext.Current is captured here on the UI thread, where WPF has
        // installed its dispatcher context, so the tracker can post work back to that thread.
        var playTime = new PlayTimeTracker(
            new JsonPlayTimeStore(JsonPlayTimeStore.DefaultPath, log),
            new PlayTimeReporter(_http, settings.Stats, log, PlayTimeReporter.DefaultTimeout),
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
            new WpfFolderPicker(),
            new ExplorerFolderOpener(),
            new CampfireConfirmationDialog(),
            browser,
            playTime,
            launcherStatus);

        // Receives both HTTP clients and a WpfLauncherLifetime holding the single-instance mutex,
        // so the update flow can release that mutex and shut the application down.
        var updates = new UpdateViewModel(
            new LauncherUpdateService(
                _http,
                _downloadHttp,
                settings.Update,
                LauncherVersion.Current,
                new ProcessInstallerStarter(),
                new EcdsaInstallerSignatureVerifier("BFYigf9tOX/lrRkTCrnuIK+F0OoQRVttbo+nS6vFF9eJe7EJjuRge2o0zi4Y8o6yHiexCUDy353Gxzs12WX1eW4="),
                log,
                LauncherUpdateService.DefaultDirectory),
            new CampfireUpdateDialog(),
            new CampfireInfoDialog(),
            launcherStatus,
            new WpfLauncherLifetime(_instanceMutex),
            log,
            LauncherVersion.Current);

        var localization = LocalizationSource.Instance;
        var languageViewModel = new LanguageViewModel(preferences, log, language, systemCulture, localization);
        var themeViewModel = new ThemeViewModel(preferences, log, savedTheme, themeApplier.Apply);
        // Uses the same folder picker instance that GameActionServices holds.
        var installFolder = new InstallFolderViewModel(preferences, gameActions.FolderPicker, log);
        var usage = new UsageViewModel(
            preferences,
            new UsageReporter(_http, settings.Stats, preferences, TimeProvider.System, log, LauncherVersion.Current, UsageReporter.DefaultTimeout),
            log,
            playTime);
        var accountLink = new AccountLinkClient(_http, settings.Download, auth, loginServices, log);

        // The main view model receives the view models built above along with the sign-in, dialog,
        // clipboard and preference services; the signal client also gets the UI thread's
        // synchronization context.
        var mainViewModel = new MainViewModel(
            new LibraryViewModel(
                catalog,
                gameActions,
                log,
                new GameAccessClient(_http, settings.Download, auth, log),
                new InviteClient(_http, settings.Download, auth, log),
                new AccessRequestClient(_http, settings.Download, auth, log)),
            auth,
            browser,
            languageViewModel,
            localization,
            updates,
            usage,
            themeViewModel,
            installFolder,
            new WebSocketCheckSignal(settings.Download, log, SynchronizationContext.Current),
            null,
            accountLink,
            gameActions.Confirmation,
            preferences,
            new InviteClient(_http, settings.Download, auth, log),
            new WpfClipboard(),
            new AccessRequestClient(_http, settings.Download, auth, log),
            new CampfireAccountsDialog());

        var mainWindow = new MainWindow { DataContext = mainViewModel };
        // The default language from ApplyCulture is set once, so later language switches update
        // the main window's Language here instead.
        localization.CultureChanged += (_, _) =>
            mainWindow.Language = XmlLanguage.GetLanguage(localization.Culture.IetfLanguageTag);
        DarkTitleBar.Attach(mainWindow);
        TitleBarIcon.Hide(mainWindow);
        mainWindow.Show();
        // Awaited only after the window is shown. Because OnStartup is async void, an exception
        // after this point is posted to the WPF dispatcher and reaches the
        // DispatcherUnhandledException handler.
        await mainViewModel.StartAsync(_signalStop.Token);
    }

    /// <summary>
    /// Must be called only once: overriding the Language metadata of FrameworkElement a second time
    /// throws, which is why later changes go through the CultureChanged handler.
    /// </summary>
    private static void ApplyCulture(CultureInfo culture)
    {
        LocalizationSource.Instance.Change(culture);
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(
                XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
    }

    private void ReportUnexpectedErrors(ILauncherLog log)
    {
        // Oberflaechenfehler: sonst beendet WPF die Anwendung ohne Rueckmeldung.
        DispatcherUnhandledException += (_, args) =>
        {
            log.Warning($"Unhandled exception: {args.Exception.GetType().FullName}: {args.Exception.Message}");
            // Marking the exception handled keeps the application running after it is logged.
            args.Handled = true;
            ShowUnexpectedError(log);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            log.Warning($"Unobserved task exception: {args.Exception.GetType().FullName}: {args.Exception.Message}");
            // The exception is only logged; SetObserved keeps it from being treated as unobserved
            // any further.
            args.SetObserved();
        };
    }

    // Nicht zweimal gleichzeitig — solange der erste Dialog offen ist, zeigt
    // ein weiterer Fehler keinen zweiten.
    private bool _showingUnexpectedError;

    /// <summary>
    /// The dialog is modal and keeps processing messages, so another UI exception can arrive while
    /// it is open; the flag drops that one, and finally resets it even if showing the dialog fails.
    /// </summary>
    private void ShowUnexpectedError(ILauncherLog log)
    {
        if (_showingUnexpectedError) return;
        _showingUnexpectedError = true;
        try
        {
            MessageDialogPresenter.Show(MessageDialogViewModel.Error(
                "Welrolin",
                Strings.AppUnexpectedError,
                Strings.DialogOk));
        }
        catch (Exception exception)
        {
            log.Warning($"Error dialog could not be shown: {exception.GetType().FullName}: {exception.Message}");
        }
        finally
        {
            _showingUnexpectedError = false;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancelled before Dispose, because a disposed CancellationTokenSource can no longer be
        // cancelled; the clients and the mutex are released after that.
        _signalStop.Cancel();
        _signalStop.Dispose();
        _http.Dispose();
        _downloadHttp.Dispose();
        _instanceMutex.Dispose();
        base.OnExit(e);
    }
}
