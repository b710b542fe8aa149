/*
 * Presents one game's details to a WPF view and runs the actions a player can take on it. Most
 * display properties are computed on each read from Game, its GameState and the shared services,
 * so they stay current only when change events are raised for them. IsBusy and ProgressPercent
 * raise generated notifications, and NotifyStateChanged, RefreshTexts, RefreshPlayTime and
 * NotifyLauncherStatusChanged re-raise the rest. Running, moving and uninstalling share the busy
 * flag, the progress fields and a cancellation source: each sets its mode fields before raising
 * IsBusy and clears them in a finally block. Progress reports flow through ReportProgress into the
 * bar, the caption and the transfer line, and OnGameStateChanged refreshes this view before
 * calling the owner's callback.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Catalog;
using GaltaNix.Client.Services.Download;

namespace GaltaNix.Client.ViewModels;

public sealed partial class GameDetailViewModel : ObservableObject
{
    private readonly GameActionServices _services;
    /// <summary>
    /// Defaults to a no-op, so OnGameStateChanged can invoke it without a null check.
    /// </summary>
    private readonly Action _stateChanged;
    /// <summary>
    /// Queried on every read of IsUnavailable and nothing caches it, so its owner must call
    /// NotifyStateChanged when the answer changes.
    /// </summary>
    private readonly Func<bool> _isUnavailable;

    /// <summary>
    /// Non-null only while RunAsync or MoveAsync is in progress; Cancel reads it, and uninstall
    /// never sets it.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// The state whose action is running; ShowsProgress and RunningText read it only while IsBusy
    /// is true.
    /// </summary>
    private GameState _runningState = null!;
    private bool _isUninstalling;
    private bool _isMoving;
    /// <summary>
    /// Caption and byte transfer from the latest accepted progress report, cleared at the start and
    /// end of each run or move.
    /// </summary>
    private string? _progressText;
    private TransferStatus? _transfer;

    /// <summary>
    /// The generated setter re-raises every listed property and command, so a new member gated on
    /// IsBusy must be added here or the view will show a stale value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunAction), nameof(ShowsProgress), nameof(CanCancel), nameof(RunningText),
        nameof(ShowsTransfer), nameof(TransferText),
        nameof(CanAdoptInstallation), nameof(CanUseInstallationOptions), nameof(CanPlayInstalled))]
    [NotifyCanExecuteChangedFor(nameof(RunActionCommand), nameof(CancelCommand),
        nameof(AdoptInstallationCommand), nameof(ChangeInstallationCommand), nameof(OpenInstallFolderCommand),
        nameof(RemoveFromLauncherCommand), nameof(UninstallCommand), nameof(PlayInstalledCommand), nameof(MoveCommand))]
    private bool _isBusy;

    /// <summary>
    /// Kept in the range 0 to 100 by ReportProgress; during a move it also decides whether
    /// cancelling is still offered.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RunningText), nameof(CanCancel))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private double _progressPercent;

    /// <summary>
    /// An empty string means no error; each action clears it before it starts.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorText = string.Empty;

    public static string UninstallTitle => Strings.DetailUninstallTitle;

    public static string UninstallingText => Strings.DetailUninstalling;

    public static string NewsOpenFailedText => Strings.DetailNewsOpenFailed;

    /// <summary>
    /// Uses the shared image cache directory as the root for the game's image path.
    /// </summary>
    public GameDetailViewModel(Game game, GameActionServices services, Action? stateChanged = null, Func<bool>? isUnavailable = null)
        : this(game, ImageCache.DefaultDirectory, services, stateChanged, isUnavailable)
    {
    }

    public GameDetailViewModel(Game game, string baseDirectory, GameActionServices services, Action? stateChanged = null, Func<bool>? isUnavailable = null)
    {
        ArgumentNullException.ThrowIfNull(game);
        // The base directory is the containment root that ResolveImagePath checks image paths
        // against.
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        ArgumentNullException.ThrowIfNull(services);

        Game = game;
        _services = services;
        _stateChanged = stateChanged ?? (static () => { });
        _isUnavailable = isUnavailable ?? (static () => false);
        // Gives the field a real state before any run starts.
        _runningState = game.State;
        // A lockup supersedes the legacy standalone image and avoids double-rendering.
        LockupSource = BundledGameLogos.Find(game.Id)?.LockupSource;
        // A standalone image is resolved only when no bundled lockup exists, so at most one of
        // HasImage and HasLockup is true.
        ImagePath = LockupSource is null ? ResolveImagePath(game.ImagePath, baseDirectory) : null;
        News = SortNews(game.News);
    }

    public Game Game { get; }

    public GameUnlockViewModel? Unlock { get; private set; }

    public bool IsLocked { get; private set; }

    public bool IsUnavailable => _isUnavailable();

    /// <summary>
    /// Both inputs are read live, so this changes only visibly when SetUnlock or NotifyStateChanged
    /// raises it.
    /// </summary>
    public bool ShowsActions => !IsLocked && !IsUnavailable;

    public bool ShowsUnlock => IsLocked && !IsUnavailable && Unlock is not null;

    /// <summary>True when an attached unlock controller has a notice worth showing.</summary>
    public bool ShowsUnlockNotice => !IsLocked && Unlock?.HasStatus is true;

    /// <summary>True when the panel should be visible at all.</summary>
    public bool ShowsUnlockPanel => ShowsUnlock || ShowsUnlockNotice;

    public string Name => Game.Name;

    public string Description => Game.Description;

    public string ActionText => Game.State.ActionText;

    /// <summary>
    /// All four conditions must hold; IsBusy covers runs, moves and uninstalls alike.
    /// </summary>
    public bool CanRunAction => Game.State.CanRunAction && !IsBusy && !IsLockedByOutdatedLauncher && !IsUnavailable;

    /// <summary>
    /// Blocks only states that need the current launcher, and only while the shared launcher status
    /// reports itself outdated.
    /// </summary>
    public bool IsLockedByOutdatedLauncher =>
        Game.State.NeedsCurrentLauncher && _services.LauncherStatus.IsOutdated;

    public string VersionText => Game.VersionText;

    public string PlayTimeText
    {
        get
        {
            // For example, 150 seconds takes the minutes branch and shows 2, because integer
            // division drops the 30 seconds.
            long seconds = _services.PlayTime.TotalSeconds(Game.Id);
            if (seconds >= 60 && seconds < 3600)
            {
                return string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.DetailPlayTimeMinutes,
                    seconds / 60);
            }
            // Under a minute and from an hour up fall through to hours with one optional decimal:
            // 59 seconds gives 0.016 and shows 0, and 5400 seconds shows 1.5.
            double hours = (double)seconds / 3600;
            return string.Format(
                CultureInfo.CurrentCulture,
                Strings.DetailPlayTime,
                hours.ToString("0.#", CultureInfo.CurrentCulture));
        }
    }

    /// <summary>
    /// A coming-soon title never shows play time; any other title shows it when installed or when
    /// some time has been recorded.
    /// </summary>
    public bool ShowsPlayTime =>
        Game.State != GameState.ComingSoon && (Game.IsInstalled || _services.PlayTime.TotalSeconds(Game.Id) > 0);

    /// <summary>
    /// A move always shows the bar and an uninstall never does; any other action shows it only if
    /// its state reports progress.
    /// </summary>
    public bool ShowsProgress => IsBusy && (_isMoving || (!_isUninstalling && _runningState.ReportsProgress));

    /// <summary>
    /// Once a move reaches 100 percent, cancel is withdrawn.
    /// </summary>
    public bool CanCancel => ShowsProgress && (!_isMoving || ProgressPercent < 100);

    public string RunningText
    {
        get
        {
            // Uninstalling takes priority over moving, and a caption from the latest report takes
            // priority over the state's own running text.
            if (!IsBusy) return string.Empty;
            if (_isUninstalling) return UninstallingText;
            if (_isMoving) return _progressText ?? Strings.DetailMoving;
            // The cast truncates, so 99.9 percent is formatted as 99.
            return _progressText ?? _runningState.FormatRunningText((int)ProgressPercent);
        }
    }

    /// <summary>Byte progress and rate under the running caption; empty when there is none to show.</summary>
    public string TransferText =>
        ShowsTransfer ? DownloadMessages.TransferDetails(_transfer!.Value) : string.Empty;

    public string? ImagePath { get; }

    public bool HasImage => ImagePath is not null;

    /// <summary>Current lockup source; null when none.</summary>
    public string? LockupSource { get; }

    public bool HasLockup => LockupSource is not null;

    /// <summary>
    /// Replaced with a newly sorted list whenever RefreshTexts runs.
    /// </summary>
    public IReadOnlyList<PatchNote> News { get; private set; }

    public bool HasNews => News.Count > 0;

    public bool HasError => ErrorText.Length > 0;

    public bool OffersExistingInstallation => Game.State.OffersExistingInstallation;

    public bool CanAdoptInstallation => OffersExistingInstallation && !IsBusy;

    public string InstallPathText =>
        Game.InstallPath is null
            ? string.Empty
            : string.Format(CultureInfo.CurrentCulture, Strings.DetailInstallPath, Game.InstallPath);

    public bool HasInstallPath => Game.InstallPath is not null;

    public bool OffersInstallationOptions => Game.State.OffersInstallationOptions;

    public bool CanUseInstallationOptions => OffersInstallationOptions && !IsBusy;

    public bool OffersPlayInstalled => Game.State.OffersPlayInstalled;

    public bool CanPlayInstalled => OffersPlayInstalled && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRunAction))]
    private Task RunActionAsync()
    {
        // Repeats the launcher check from CanRunAction, so a call made while locked finishes at
        // once without an error.
        if (IsLockedByOutdatedLauncher)
        {
            return Task.CompletedTask;
        }

        // Runs the action belonging to the game's current state.
        return RunAsync(Game.State);
    }

    /// <summary>
    /// Runs the Ready state's action whatever the current state is.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPlayInstalled))]
    private Task PlayInstalledAsync() => RunAsync(GameState.Ready);

    private async Task RunAsync(GameState state)
    {
        // Snapshot used afterwards to tell whether the action changed the game's state.
        GameState stateBefore = Game.State;
        using CancellationTokenSource cancellation = new();
        _cancellation = cancellation;
        _runningState = state;
        _progressText = null;
        _transfer = null;
        ProgressPercent = 0;
        ErrorText = string.Empty;
        // IsBusy is set last, so the notifications it raises already see the new running state and
        // cleared progress fields.
        IsBusy = true;

        // A cancellation the user requested ends quietly; an OperationCanceledException raised
        // without that request is not caught here and propagates.
        try
        {
            await state.RunActionAsync(
                Game,
                _services,
                new CallbackProgress<InstallProgress>(ReportProgress),
                cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (GameActionException exception)
        {
            ErrorText = exception.Message;
        }
        finally
        {
            // The field is cleared before the using block disposes the source, so a later Cancel
            // finds null and does nothing.
            _cancellation = null;
            _progressText = null;
            _transfer = null;
            IsBusy = false;
            ProgressPercent = 0;
        }

        // Play time is re-read after every run, because playing can add to it.
        RefreshPlayTime();

        // Listeners are notified only when the action actually changed the state.
        if (Game.State != stateBefore)
        {
            OnGameStateChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanAdoptInstallation))]
    private void AdoptInstallation()
    {
        // Adopting and changing an installation share one picker flow and differ only in when
        // their commands are enabled.
        PickAndAdoptInstallation();
    }

    [RelayCommand(CanExecute = nameof(CanUseInstallationOptions))]
    private void ChangeInstallation()
    {
        PickAndAdoptInstallation();
    }

    [RelayCommand(CanExecute = nameof(CanUseInstallationOptions))]
    private void OpenInstallFolder()
    {
        ErrorText = string.Empty;
        try
        {
            // A missing install path is passed on as an empty string rather than null.
            _services.FolderOpener.Open(Game.InstallPath ?? string.Empty);
        }
        catch (GameActionException exception)
        {
            ErrorText = exception.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenNews))]
    private void OpenNews(PatchNote? news)
    {
        if (news?.Url is null)
        {
            return;
        }

        ErrorText = string.Empty;
        try
        {
            _services.Browser.Open(news.Url);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or ArgumentException)
        {
            // Only these three exception types are turned into the fixed message; any other
            // exception propagates.
            ErrorText = NewsOpenFailedText;
        }
    }

    private static bool CanOpenNews(PatchNote? news) => news?.Url is not null;

    [RelayCommand(CanExecute = nameof(CanUseInstallationOptions))]
    private void RemoveFromLauncher()
    {
        ErrorText = string.Empty;
        try
        {
            // On failure the method returns before notifying, so no state change is announced.
            _services.Installations.Forget(Game);
        }
        catch (GameActionException exception)
        {
            ErrorText = exception.Message;
            return;
        }

        OnGameStateChanged();
    }

    [RelayCommand(CanExecute = nameof(CanUseInstallationOptions))]
    private async Task UninstallAsync()
    {
        // Declining the confirmation leaves the busy state and the error text untouched.
        if (!_services.Confirmation.Confirm(UninstallTitle, _services.Uninstaller.DescribeUninstall(Game)))
        {
            return;
        }

        ErrorText = string.Empty;
        // The flag is set before IsBusy, so ShowsProgress stays false and RunningText shows the
        // uninstalling caption; with no progress shown, CanCancel stays false.
        _isUninstalling = true;
        IsBusy = true;

        try
        {
            await _services.Uninstaller.UninstallAsync(Game);
        }
        catch (GameActionException exception)
        {
            ErrorText = exception.Message;
        }
        finally
        {
            IsBusy = false;
            _isUninstalling = false;
        }

        // Notifies after success and after a GameActionException alike, since a partial uninstall
        // may still have changed the state.
        OnGameStateChanged();
    }

    [RelayCommand(CanExecute = nameof(CanUseInstallationOptions))]
    private async Task MoveAsync()
    {
        // Picking and confirming happen before any busy state is set, so backing out at either
        // step changes nothing.
        string? destination = _services.FolderPicker.PickFolder(
            string.Format(CultureInfo.CurrentCulture, Strings.DetailMovePickTitle, Name));
        if (destination is null)
        {
            return;
        }

        string message = string.Format(
            CultureInfo.CurrentCulture,
            Strings.DetailMoveQuestion,
            Name,
            _services.Mover.DescribeTarget(destination, Game));
        if (!_services.Confirmation.Confirm(Strings.DetailMoveTitle, message))
        {
            return;
        }

        using CancellationTokenSource cancellation = new();
        _cancellation = cancellation;
        // Setting the move flag before IsBusy makes the bar and the moving caption appear
        // together.
        _isMoving = true;
        _progressText = null;
        _transfer = null;
        ProgressPercent = 0;
        ErrorText = string.Empty;
        IsBusy = true;

        try
        {
            await _services.Mover.MoveAsync(
                Game,
                destination,
                new CallbackProgress<InstallProgress>(ReportProgress),
                cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (GameActionException exception)
        {
            ErrorText = exception.Message;
        }
        finally
        {
            _cancellation = null;
            _progressText = null;
            _transfer = null;
            _isMoving = false;
            IsBusy = false;
            ProgressPercent = 0;
        }

        // Reached after success, cancellation or a GameActionException, since the install path may
        // have changed in any of these cases.
        OnGameStateChanged();
    }

    private void PickAndAdoptInstallation()
    {
        string? folder = _services.FolderPicker.PickFolder(
            string.Format(CultureInfo.CurrentCulture, Strings.DetailPickFolderTitle, Name));
        if (folder is null)
        {
            return;
        }

        ErrorText = string.Empty;
        try
        {
            // Notification follows only a successful adoption; a failure only sets the error text.
            _services.Installations.Adopt(Game, folder);
        }
        catch (GameActionException exception)
        {
            ErrorText = exception.Message;
            return;
        }

        OnGameStateChanged();
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        // Only requests cancellation; the running operation decides when to stop, and its
        // OperationCanceledException is then swallowed by the filter in RunAsync or MoveAsync.
        _cancellation?.Cancel();
    }

    private void OnGameStateChanged()
    {
        // This view is refreshed before the owner's callback runs, so the owner sees current
        // values.
        NotifyStateChanged();
        _stateChanged();
    }

    /// <summary>Re-raises the properties and commands a state change invalidates.</summary>
    public void NotifyStateChanged()
    {
        // Public so the owner can call it after changing the game or the availability check from
        // outside.
        OnPropertyChanged(nameof(ActionText));
        OnPropertyChanged(nameof(CanRunAction));
        OnPropertyChanged(nameof(IsUnavailable));
        OnPropertyChanged(nameof(ShowsActions));
        OnPropertyChanged(nameof(ShowsUnlock));
        OnPropertyChanged(nameof(ShowsUnlockPanel));
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(PlayTimeText));
        OnPropertyChanged(nameof(ShowsPlayTime));
        OnPropertyChanged(nameof(OffersExistingInstallation));
        OnPropertyChanged(nameof(CanAdoptInstallation));
        OnPropertyChanged(nameof(InstallPathText));
        OnPropertyChanged(nameof(HasInstallPath));
        OnPropertyChanged(nameof(OffersInstallationOptions));
        OnPropertyChanged(nameof(CanUseInstallationOptions));
        OnPropertyChanged(nameof(OffersPlayInstalled));
        OnPropertyChanged(nameof(CanPlayInstalled));
        OnPropertyChanged(nameof(IsLockedByOutdatedLauncher));
        RunActionCommand.NotifyCanExecuteChanged();
        PlayInstalledCommand.NotifyCanExecuteChanged();
        AdoptInstallationCommand.NotifyCanExecuteChanged();
        ChangeInstallationCommand.NotifyCanExecuteChanged();
        OpenInstallFolderCommand.NotifyCanExecuteChanged();
        RemoveFromLauncherCommand.NotifyCanExecuteChanged();
        UninstallCommand.NotifyCanExecuteChanged();
        MoveCommand.NotifyCanExecuteChanged();
    }

    public void RefreshPlayTime()
    {
        OnPropertyChanged(nameof(PlayTimeText));
        OnPropertyChanged(nameof(ShowsPlayTime));
    }

    /// <summary>Re-evaluates whether an outdated launcher blocks the run action.</summary>
    public void NotifyLauncherStatusChanged()
    {
        // Affects only the run action; the other commands do not depend on launcher status.
        OnPropertyChanged(nameof(IsLockedByOutdatedLauncher));
        OnPropertyChanged(nameof(CanRunAction));
        RunActionCommand.NotifyCanExecuteChanged();
    }

    public void RefreshTexts()
    {
        // The unlock controller's texts are refreshed first, so a notice it shows is re-localized
        // too.
        Unlock?.RefreshTexts();

        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(ActionText));
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(PlayTimeText));
        OnPropertyChanged(nameof(InstallPathText));
        OnPropertyChanged(nameof(RunningText));
        OnPropertyChanged(nameof(TransferText));

        // The catalog refresh re-localizes these; re-sort so presentation order holds.
        News = SortNews(Game.News);
        // Assigning News does not notify on its own, so both News and HasNews are raised by hand.
        OnPropertyChanged(nameof(News));
        OnPropertyChanged(nameof(HasNews));
    }

    /// <summary>Attaches or replaces the unlock controller without invalidating the detail view.</summary>
    public void SetUnlock(GameUnlockViewModel? unlock, bool isLocked)
    {
        // The same controller and the same lock flag mean nothing changed, so no events are
        // raised.
        if (ReferenceEquals(Unlock, unlock) && IsLocked == isLocked)
        {
            return;
        }

        if (Unlock is not null)
        {
            // Unsubscribing the old controller stops its later notices from reaching this view.
            Unlock.PropertyChanged -= OnUnlockChanged;
        }

        Unlock = unlock;
        IsLocked = isLocked;
        if (unlock is not null)
        {
            unlock.PropertyChanged += OnUnlockChanged;
        }

        OnPropertyChanged(nameof(Unlock));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(ShowsActions));
        OnPropertyChanged(nameof(ShowsUnlock));
        OnPropertyChanged(nameof(ShowsUnlockNotice));
        OnPropertyChanged(nameof(ShowsUnlockPanel));
    }

    private void OnUnlockChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only HasStatus feeds this view's properties; every other property change of the
        // controller is ignored.
        if (e.PropertyName == nameof(GameUnlockViewModel.HasStatus))
        {
            OnPropertyChanged(nameof(ShowsUnlockNotice));
            OnPropertyChanged(nameof(ShowsUnlockPanel));
        }
    }

    /// <summary>Most recent first; <c>OrderByDescending</c> keeps ties in catalog order.</summary>
    private static List<PatchNote> SortNews(IReadOnlyList<PatchNote> news) =>
        news.OrderByDescending(n => n.Date).ToList();

    /// <summary>
    /// Runs for each progress report of a run or move.
    /// </summary>
    private void ReportProgress(InstallProgress progress)
    {
        // A value that is not about completion is a detail, and must never jump the bar.
        if (double.IsNaN(progress.Fraction))
        {
            // A NaN report is dropped whole, so its text and transfer are ignored too.
            return;
        }

        // Blank text is stored as null so RunningText falls back to its default caption.
        _progressText = string.IsNullOrWhiteSpace(progress.Text) ? null : progress.Text;
        _transfer = IsPlausible(progress.Transfer) ? progress.Transfer : null;
        // Clamping keeps the bar in range: 1.4 becomes 100 and -0.2 becomes 0, while 0.425 becomes
        // 42.5; the setter raises its own notifications.
        ProgressPercent = Math.Clamp(progress.Fraction, 0, 1) * 100;
        OnPropertyChanged(nameof(RunningText));
        OnPropertyChanged(nameof(ShowsTransfer));
        OnPropertyChanged(nameof(TransferText));
    }

    /// <summary>Drops a transfer that is internally inconsistent rather than rendering nonsense.</summary>
    private static bool IsPlausible(TransferStatus? transfer) =>
        transfer is { Done: >= 0, Total: > 0 } t
        && (t.BytesPerSecond is not { } rate || (double.IsFinite(rate) && rate >= 0))
        && (t.Remaining is not { } remaining || remaining >= TimeSpan.Zero);

    private static string? ResolveImagePath(string? imagePath, string baseDirectory)
    {
        // A game without an image path has no standalone image.
        if (imagePath is null) return null;
        
        try
        {
            // The trailing separator makes the prefix test exact, so a base of /games does not
            // match /games2/logo.png.
            string basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory)) + Path.DirectorySeparatorChar;
            // GetFullPath collapses segments such as "..", and Path.Combine returns an absolute
            // image path unchanged, so that path must still pass the prefix test below.
            string resolvedPath = Path.GetFullPath(Path.Combine(basePath, imagePath));
            
            // Accepts only files that exist under the base directory, comparing without regard to
            // case.
            return resolvedPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && File.Exists(resolvedPath) 
                ? resolvedPath 
                : null;
        }
        catch (ArgumentException) 
        { 
            // Malformed paths yield no image rather than an exception.
            return null; 
        }
        catch (IOException) 
        { 
            // I/O errors while resolving the path also yield no image.
            return null; 
        }
    }
}
