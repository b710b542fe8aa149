/*
 * Finds out whether a newer launcher exists, shows it as a hint or a confirmation, downloads it
 * with progress and cancel, then hands over to its installer and exits. Every check goes through
 * QueryAsync, which flags IsChecking. The startup and manual checks go on to ask the player
 * through the dialog, while a signal only updates the hint. The busy flags and Available drive the
 * commands' CanExecute and the hint and progress texts. The download's cancellation source is kept
 * in a field so the Cancel command can reach it while the download runs.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Update;

namespace GaltaNix.Client.ViewModels;

/// <summary>
/// The launcher's own update check: the title-bar hint while an update waits, the modal that starts it, and
/// the about dialog. The hint and the modal depend on each other, so they live together; the startup check
/// feeds this model too, which keeps a single place that decides when the launcher is outdated.
/// </summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    private readonly ILauncherUpdateService _updates;
    private readonly IUpdateDialog _dialog;
    private readonly IInfoDialog _info;
    private readonly LauncherStatus _status;
    private readonly ILauncherLifetime _lifetime;
    private readonly ILauncherLog _log;
    private readonly string _currentVersion;
    /// <summary>
    /// Non-null only while InstallAsync is downloading; Cancel acts on it and otherwise does
    /// nothing.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public UpdateViewModel(ILauncherUpdateService updates, IUpdateDialog dialog, IInfoDialog info,
        LauncherStatus status, ILauncherLifetime lifetime, ILauncherLog log, string currentVersion)
    {
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(dialog);
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(lifetime);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(currentVersion);
        _updates = updates;
        _dialog = dialog;
        _info = info;
        _status = status;
        _lifetime = lifetime;
        _log = log;
        _currentVersion = currentVersion;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsHint))]
    [NotifyPropertyChangedFor(nameof(HintText))]
    [NotifyCanExecuteChangedFor(nameof(UpdateNowCommand))]
    private UpdateManifest? _available;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateNowCommand))]
    [NotifyCanExecuteChangedFor(nameof(CheckNowCommand))]
    private bool _isChecking;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateNowCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    [NotifyCanExecuteChangedFor(nameof(CheckNowCommand))]
    [NotifyPropertyChangedFor(nameof(ShowsHint))]
    [NotifyPropertyChangedFor(nameof(ShowsProgress))]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    private bool _isDownloading;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateNowCommand))]
    [NotifyCanExecuteChangedFor(nameof(CheckNowCommand))]
    [NotifyPropertyChangedFor(nameof(ShowsHint))]
    [NotifyPropertyChangedFor(nameof(ShowsProgress))]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    private bool _isStartingInstaller;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    private double _progressPercent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorText = string.Empty;

    /// <summary>
    /// The hint is only available between two actions and once an update is waiting; while anything runs the
    /// hint stays out of the way.
    /// </summary>
    public bool ShowsHint => Available is not null && !IsDownloading && !IsStartingInstaller;

    /// <summary>The hint swaps to the progress bar while the update is downloaded and the installer starts.</summary>
    public bool ShowsProgress => IsDownloading || IsStartingInstaller;

    public string HintText => Available is null
        ? string.Empty
        : string.Format(CultureInfo.CurrentCulture, Strings.UpdateOutdatedHint, Available.Version);

    public string ProgressText => IsStartingInstaller
        ? Strings.UpdateStartingInstaller
        : string.Format(CultureInfo.CurrentCulture, Strings.UpdateDownloading, (int)ProgressPercent);

    public bool HasError => ErrorText.Length > 0;

    /// <summary>The version offered and the one running, for the confirmation.</summary>
    public string DialogMessage => Available is null
        ? string.Empty
        : string.Format(CultureInfo.CurrentCulture, Strings.UpdateDialogMessage, Available.Version,
            _currentVersion);

    /// <summary>The about dialog names the version that is running.</summary>
    public string InfoMessage => string.Format(CultureInfo.CurrentCulture, Strings.InfoMessage, _currentVersion);

    /// <summary>Checked once at startup.</summary>
    public Task CheckAsync() => RunCheckAsync(manual: false);

    /// <summary>
    /// After a change of language every string of the hint is translated again; notifying the formatted
    /// texts makes the hint speak the new language without being offered again.
    /// </summary>
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(HintText));
        OnPropertyChanged(nameof(ProgressText));
    }

    [RelayCommand]
    private void ShowInfo() => _info.ShowInfo(Strings.InfoTitle, InfoMessage);

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private Task CheckNowAsync() => IsIdle() ? RunCheckAsync(manual: true) : Task.CompletedTask;

    /// <summary>Busy states come from this model; the check command derives from them.</summary>
    private bool IsIdle() => !IsChecking && !IsDownloading && !IsStartingInstaller;

    [RelayCommand(CanExecute = nameof(CanUpdateNow))]
    private Task UpdateNowAsync() => Available is { } manifest && CanUpdateNow()
        ? InstallAsync(manifest)
        : Task.CompletedTask;

    private bool CanUpdateNow() => Available is not null && IsIdle();

    [RelayCommand(CanExecute = nameof(IsDownloading))]
    private void Cancel() => _cancellation?.Cancel();

    /// <summary>
    /// A signal triggers a fresh check that only updates the hint without opening the confirmation. An
    /// update that is already known is not announced again.
    /// </summary>
    public async Task CheckFromSignalAsync()
    {
        // While a check, download or installer start is running, a signal is dropped and not
        // queued.
        if (!IsIdle())
            return;

        var result = await QueryAsync();
        // A failed query leaves the current hint and status untouched.
        if (!result.Succeeded)
            return;
        if (result.Available is null)
        {
            ShowCurrent();
            return;
        }
        // An equal version is already known, so neither Available nor the status is touched again.
        if (Available?.Version == result.Available.Version)
            return;

        Available = result.Available;
        _status.IsOutdated = true;
    }

    private async Task RunCheckAsync(bool manual)
    {
        var result = await QueryAsync();
        if (!result.Succeeded)
        {
            // Failures of the startup check stay silent; only a check the player asked for reports
            // them.
            if (manual)
                _info.ShowError(Strings.UpdateCheckTitle, Strings.UpdateCheckFailed);
            return;
        }

        if (result.Available is null)
        {
            ShowCurrent();
            if (manual)
                _info.ShowInfo(Strings.UpdateCheckTitle, Strings.UpdateCheckCurrent);
            return;
        }

        await OfferAsync(result.Available);
    }

    private async Task<UpdateCheckResult> QueryAsync()
    {
        IsChecking = true;
        try
        {
            // No token can cancel the check, so it runs until the service returns.
            return await _updates.CheckAsync(CancellationToken.None);
        }
        // The service reports a refused check as a Failed result and is built never to throw; this is the
        // backstop so a fire-and-forget server call cannot take the application down regardless.
        catch (Exception ex)
        {
            _log.Warning("Launcher update check failed unexpectedly: " + ex.GetType().FullName + ": " +
                         ex.Message);
            return UpdateCheckResult.Failed;
        }
        finally
        {
            // Clearing the flag in finally re-enables the commands even when the backstop returned
            // Failed.
            IsChecking = false;
        }
    }

    private void ShowCurrent()
    {
        Available = null;
        ErrorText = string.Empty;
        _status.IsOutdated = false;
    }

    private async Task OfferAsync(UpdateManifest manifest)
    {
        // Available must be set before asking, because DialogMessage reads it. If the player
        // declines, the hint stays visible because Available remains set.
        Available = manifest;
        _status.IsOutdated = true;
        if (!_dialog.AskToInstall(Strings.UpdateDialogTitle, DialogMessage))
        {
            _log.Info($"Launcher update {manifest.Version} postponed by the player.");
            return;
        }

        await InstallAsync(manifest);
    }

    private async Task InstallAsync(UpdateManifest manifest)
    {
        // The finally below clears _cancellation before this source is disposed at the end of the
        // method, so Cancel never reaches a disposed source.
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        ErrorText = string.Empty;
        ProgressPercent = 0;
        // Setting this flag hides the hint, shows the progress bar and enables Cancel.
        IsDownloading = true;
        string installerPath;
        try
        {
            installerPath = await _updates.DownloadAsync(manifest, new CallbackProgress<double>(ReportProgress),
                cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (GameActionException ex)
        {
            ErrorText = ex.Message;
            return;
        }
        finally
        {
            _cancellation = null;
            IsDownloading = false;
        }

        // Reached only after a successful download, once IsDownloading is already false.
        StartInstaller(manifest, installerPath);
    }

    private void StartInstaller(UpdateManifest manifest, string installerPath)
    {
        IsStartingInstaller = true;
        // The instance is released before the installer starts and restored on any failure, so a
        // failed start leaves the launcher as it was.
        _lifetime.ReleaseInstance();
        try
        {
            _updates.StartInstaller(installerPath);
        }
        catch (GameActionException ex)
        {
            _lifetime.RestoreInstance();
            IsStartingInstaller = false;
            ErrorText = ex.Message;
            return;
        }
        catch (Exception)
        {
            _lifetime.RestoreInstance();
            IsStartingInstaller = false;
            throw;
        }

        _log.Info($"Launcher installer {manifest.FileName} started; the launcher closes.");
        // Exit is reached only when StartInstaller returned without throwing.
        _lifetime.Exit();
    }

    private void ReportProgress(double fraction)
    {
        // A NaN report is ignored and the previous percentage stays. For example, 0.456 becomes
        // 45.6, which ProgressText shows as 45, and 1.2 is clamped to 100.
        if (double.IsNaN(fraction))
            return;
        ProgressPercent = Math.Clamp(fraction, 0, 1) * 100;
    }
}
