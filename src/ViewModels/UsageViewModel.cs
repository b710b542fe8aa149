/*
 * Keeps the usage-statistics preference and sends one anonymous "active" report when a signed-in
 * user has the switch on. The constructor reads the saved preference. OnSignedIn stores the
 * profile's ID hash and calls Report, and OnSignedOut clears the hash. Toggle saves the flipped
 * value first, then sets IsEnabled and calls Report. Report starts ReportAsync only when the
 * switch is on, a hash is held and no earlier report is still running, and keeps that task in
 * PendingReport. A failed report is logged by exception type only, while a failed save sets
 * ErrorText.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Stats;

namespace GaltaNix.Client.ViewModels;

/// <summary>
/// The "share anonymous statistics" switch.
/// </summary>
/// <remarks>
/// The report is sent once, after the login has worked, and only if the preference is on.
/// Switching the preference on afterwards sends it then too, because sending the report is
/// what the switch is for.
///
/// The failure of a report is never shown: the cost of staying silent is a number missing
/// from a statistic, and a "usage statistics failed" in the way of a paid-for session is not
/// that cost. The save failure of the preference itself is shown, because the switch has to
/// keep the state of the file.
/// </remarks>
public sealed partial class UsageViewModel : ObservableObject
{
    private readonly IPreferencesStore _store;
    private readonly IUsageReporter _reporter;
    private readonly ILauncherLog _log;
    private readonly IPlayTimeTracker? _playTime;
    /// <summary>
    /// The ID hash of the signed-in account, or null while signed out; Report sends nothing while
    /// it is null.
    /// </summary>
    private string? _idHash;

    /// <summary>
    /// The report in flight, if any.
    /// </summary>
    /// <remarks>
    /// Visible so the tests can wait for it instead of sleeping.
    /// </remarks>
    public Task PendingReport { get; private set; } = Task.CompletedTask;

    public UsageViewModel(
        IPreferencesStore store,
        IUsageReporter reporter,
        ILauncherLog log,
        IPlayTimeTracker? playTime = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(reporter);
        ArgumentNullException.ThrowIfNull(log);

        _store = store;
        _reporter = reporter;
        _log = log;
        _playTime = playTime;
        // Assigns the backing field, not the generated property, so loading the saved value raises
        // no change notification and starts no report.
        _isEnabled = store.LoadUsageReportingEnabled();
    }

    /// <summary>
    /// True whenever ErrorText is non-empty; the NotifyPropertyChangedFor attribute on ErrorText
    /// raises the change for this property too.
    /// </summary>
    public bool HasError => ErrorText.Length > 0;

    /// <summary>
    /// The switch is on, so a signed-in account's anonymous ID is sent.
    /// </summary>
    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorText = string.Empty;

    /// <summary>
    /// A successful login, and with it the report when the switch allows it.
    /// </summary>
    /// <remarks>
    /// Account and ID hash travel as one value, a report from a sign-out gap cannot happen.
    /// </remarks>
    public void OnSignedIn(Models.UserProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // The hash is set before Report runs, so the report for this login carries the hash of
        // this profile.
        _idHash = profile.IdHash;
        Report();
        // The play-time tracker is optional; without one, only the report happens.
        _playTime?.SignedInAsync(profile.IdHash);
    }

    /// <summary>
    /// A sign-out, no ID hash no report. The switch keeps its state.
    /// </summary>
    public void OnSignedOut()
    {
        // With the hash cleared, a later Toggle to on still saves and flips the switch, but Report
        // returns without sending.
        _idHash = null;
        _playTime?.SignedOut();
    }

    /// <summary>
    /// The switch. Saved first, then flipped, then reported once. The on state means
    /// "share" literally, not "a file contains true", and has to mean that before the
    /// report leaves.
    /// </summary>
    /// <remarks>
    /// The failure of a report is not the failure of the switch: the report is tied to a
    /// user who may have signed out again in the meantime, and a later login reports too.
    /// </remarks>
    [RelayCommand]
    private void Toggle()
    {
        // Cleared first, so an earlier save failure disappears as soon as the next attempt is
        // made.
        ErrorText = string.Empty;
        // The flipped value is not applied yet: if the save throws, IsEnabled keeps matching what
        // the store holds.
        var enabled = !IsEnabled;

        try
        {
            _store.SaveUsageReportingEnabled(enabled);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here; any other exception from the store leaves
            // the command unhandled.
            _log.Warning("Saving the usage statistics preference failed: " + exception.Message);
            ErrorText = Strings.UsageSaveFailed;
            return;
        }

        // Setting the generated property raises the change notification, and Report then sees the
        // new value. Example: switching from off to on while signed in saves true, sets IsEnabled
        // and starts one report; switching from on to off saves false and Report returns at its
        // first guard.
        IsEnabled = enabled;
        Report();
    }

    private void Report()
    {
        // The last guard drops the request rather than queuing it: two quick switches to on while
        // a report is running give one report, not two.
        if (!IsEnabled || _idHash is null || !PendingReport.IsCompleted)
        {
            return;
        }

        // ReportAsync catches every exception itself, so the stored task completes without a
        // fault.
        PendingReport = ReportAsync(_idHash);
    }

    private async Task ReportAsync(string idHash)
    {
        // The ID hash is not logged, only the type of the failure.
        try
        {
            await _reporter.ReportActiveAsync(idHash);
        }
        catch (Exception exception)
        {
            _log.Warning("Usage report failed unexpectedly: " + exception.GetType().Name + ".");
        }
    }
}
