/*
 * Root view model of the launcher window. It owns the child view models, switches between login
 * and library depending on whether Profile is set, and forwards sign-in, sign-out and culture
 * changes to the children. StartAsync starts the optional server signal and runs session restore,
 * library load and update check together. Each signal leads, after a random wait, to an update
 * check and a release refresh, and signals arriving during a run are folded into one more pass.
 * Optional services may be null; without an accounts dialog the accounts command stays disabled.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Signal;

namespace GaltaNix.Client.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public static readonly Uri WebsiteUrl = new("https://welrolin.example/");

    public static string WebsiteOpenFailedText => Strings.HeaderWebsiteOpenFailed;

    /// <summary>Obergrenze der zufälligen Wartezeit vor einem Schnell-Check.</summary>
    private static readonly TimeSpan MaxJitter = TimeSpan.FromSeconds(60);

    private readonly IAuthService _auth;
    private readonly IBrowserLauncher _browser;
    private readonly IAccountLinkClient? _links;
    private readonly IConfirmationDialog? _confirmation;
    private readonly IPreferencesStore? _preferences;
    private readonly IInviteClient? _invites;
    private readonly IClipboard? _clipboard;
    private readonly IAccessRequestClient? _accessRequests;
    private readonly IAccountsDialog? _accountsDialog;
    private readonly ICheckSignal? _signal;
    /// <summary>
    /// Awaited before each signal-driven check; it can be injected to replace the random wait,
    /// otherwise RandomJitterAsync is used.
    /// </summary>
    private readonly Func<Task> _jitterDelay;
    /// <summary>
    /// Together with _isSignalCheckQueued this lets overlapping signals request one more pass
    /// instead of starting a second check loop.
    /// </summary>
    private bool _isSignalCheckRunning;
    private bool _isSignalCheckQueued;

    public MainViewModel(
        LibraryViewModel library,
        IAuthService auth,
        IBrowserLauncher browser,
        LanguageViewModel language,
        LocalizationSource localization,
        UpdateViewModel update,
        UsageViewModel usage,
        ThemeViewModel theme,
        InstallFolderViewModel installFolder,
        ICheckSignal? signal = null,
        Func<Task>? jitterDelay = null,
        IAccountLinkClient? links = null,
        IConfirmationDialog? confirmation = null,
        IPreferencesStore? preferences = null,
        IInviteClient? invites = null,
        IClipboard? clipboard = null,
        IAccessRequestClient? accessRequests = null,
        IAccountsDialog? accountsDialog = null)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(auth);
        ArgumentNullException.ThrowIfNull(browser);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(usage);
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(installFolder);

        Library = library;
        _auth = auth;
        _browser = browser;
        Language = language;
        Update = update;
        Usage = usage;
        Theme = theme;
        InstallFolder = installFolder;
        // Login is created here so that its successful sign-ins come back through OnSignedIn.
        Login = new LoginViewModel(auth, browser, OnSignedIn);
        // Every culture change re-localizes all child texts through RefreshTexts.
        localization.CultureChanged += (_, _) => RefreshTexts();
        _jitterDelay = jitterDelay ?? RandomJitterAsync;
        _signal = signal;
        _links = links;
        _confirmation = confirmation;
        _preferences = preferences;
        _invites = invites;
        _clipboard = clipboard;
        _accessRequests = accessRequests;
        _accountsDialog = accountsDialog;
        // Watches ShortCode so that a profile created before the short code is known receives it
        // later.
        library.PropertyChanged += OnLibraryPropertyChanged;

        if (signal is not null)
        {
            // The handler does not wait for the checks; the returned task is discarded.
            signal.Received += (_, _) => _ = OnSignalAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanShowAccounts))]
    private void ShowAccounts()
    {
        // Repeats the null checks of CanShowAccounts for direct calls.
        if (Profile is null || _accountsDialog is null)
        {
            return;
        }

        _accountsDialog.Show(new AccountsDialogViewModel(Profile));
    }

    private bool CanShowAccounts()
    {
        if (Profile is null || _accountsDialog is null)
        {
            return false;
        }

        // The dialog is offered only when the profile offers an invite or an access request;
        // otherwise the command stays disabled.
        return Profile.OffersInvite || Profile.OffersAccessRequest;
    }

    public LoginViewModel Login { get; }

    public LanguageViewModel Language { get; }

    public LibraryViewModel Library { get; }

    public UpdateViewModel Update { get; }

    public UsageViewModel Usage { get; }

    public ThemeViewModel Theme { get; }

    public InstallFolderViewModel InstallFolder { get; }

    /// <summary>
    /// Setting Profile updates IsSignedIn, ShowsLogin and ShowsLibrary and re-evaluates SignOut and
    /// ShowAccounts: null means the login view, non-null means the library view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignedIn), nameof(ShowsLogin), nameof(ShowsLibrary))]
    [NotifyCanExecuteChangedFor(nameof(SignOutCommand), nameof(ShowAccountsCommand))]
    private ProfileViewModel? _profile;

    /// <summary>
    /// Die Titelzeile ist anwendungsweit, die Ansicht bekommt sie hier.
    /// </summary>
    [ObservableProperty]
    private string _title = "Welrolin";

    public bool IsSignedIn => Profile is not null;

    public bool ShowsLogin => !IsSignedIn;

    public bool ShowsLibrary => IsSignedIn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWebsiteError))]
    private string _websiteErrorText = string.Empty;

    public bool HasWebsiteError => WebsiteErrorText.Length > 0;

    public Task StartAsync(CancellationToken signalStop = default)
    {
        if (_signal is not null)
        {
            // The signal is started but not awaited, so the returned task covers only restore,
            // library load and update check.
            _signal.RunAsync(signalStop);
        }

        // The three run concurrently, and the returned task completes when all of them have
        // finished.
        return Task.WhenAll(Login.RestoreAsync(), Library.LoadAsync(), Update.CheckAsync());
    }

    /// <summary>
    /// Das Signal meldet sich. Es trifft alle Clients nahezu zugleich, also wird erst eine zufällige
    /// Zeit (0–60&#160;Sekunden) gewartet, bevor die eigenen Checks starten.
    /// Ein Signal, das ankommt, während die Checks schon laufen, wird danach einmal nachgeholt.
    /// </summary>
    private async Task OnSignalAsync()
    {
        // Example: a signal arrives, the loop waits 40 s and checks; a second signal during that
        // run sets the flag, so after the checks the loop waits a fresh random time and checks
        // once more; further signals during that run still add only one extra pass.
        if (_isSignalCheckRunning)
        {
            _isSignalCheckQueued = true;
            return;
        }

        _isSignalCheckRunning = true;
        try
        {
            do
            {
                await _jitterDelay();
                // Cleared after the wait, so a signal arriving during the wait is covered by this
                // pass and does not add another.
                _isSignalCheckQueued = false;
                await Task.WhenAll(Update.CheckFromSignalAsync(), Library.RefreshReleasesAsync());
            }
            while (_isSignalCheckQueued);
        }
        finally
        {
            // Reset in finally so that a failing check does not block later signals.
            _isSignalCheckRunning = false;
        }
    }

    /// <summary>
    /// NextDouble lies in [0, 1), so the wait runs from zero up to just under MaxJitter; for
    /// example, 0.25 gives 15 seconds.
    /// </summary>
    private static Task RandomJitterAsync() => Task.Delay(MaxJitter * Random.Shared.NextDouble());

    [RelayCommand(CanExecute = nameof(IsSignedIn))]
    private void SignOut()
    {
        // Auth is cleared first, then the children drop user state, and Profile is nulled last so
        // the view switches to login only after cleanup.
        _auth.SignOut();
        Usage.OnSignedOut();
        Library.OnSignedOut();
        Profile = null;
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        WebsiteErrorText = string.Empty;
        try
        {
            _browser.Open(WebsiteUrl);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or ArgumentException)
        {
            // Die Website lässt sich nur von diesem Rechner aus öffnen — deshalb an dieser Stelle
            // im Klartext, nicht als Diagnosemeldung.
            WebsiteErrorText = WebsiteOpenFailedText;
        }
    }

    private void RefreshTexts()
    {
        Language.RefreshTexts();
        Login.RefreshTexts();
        Library.RefreshTexts();
        Update.RefreshTexts();
        InstallFolder.RefreshTexts();
        Profile?.RefreshTexts();
        // Library content is reloaded without awaiting, since this runs from a synchronous event
        // handler.
        _ = Library.ReloadContentAsync();
    }

    private void OnSignedIn(UserProfile profile)
    {
        // The task from OnSignedInAsync is not awaited; the profile is built at once.
        Library.OnSignedInAsync();
        // The profile view model receives the optional services and library callbacks for linking,
        // invites and access requests; ShortCode is copied now and kept current by
        // OnLibraryPropertyChanged.
        var vm = new ProfileViewModel(
            profile, _links, _confirmation, _preferences, _invites, _clipboard,
            Library.RefreshAccessAsync, _accessRequests, Library.ChoicesToRequest) { ShortCode = Library.ShortCode };
        Profile = vm;
        // Linked accounts load in the background, so the profile is shown before they arrive.
        _ = vm.RefreshLinkedAsync(CancellationToken.None);
        Usage.OnSignedIn(profile);
    }

    private void OnLibraryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Kürzel kommt aus dem Prüfen; steht es erst nach der Anmeldung fest, wird es nachgetragen.
        if (e.PropertyName == nameof(LibraryViewModel.ShortCode) && Profile is not null)
        {
            Profile.ShortCode = Library.ShortCode;
        }
    }
}
