/*
 * Drives a per-game access-request panel: opening it fetches requestable game ids through
 * IAccessRequestClient, turns them into choices with the injected choose function and keeps the
 * current pick. Sending posts the picked id and name. Delivered, already-requested and
 * owned-via-admin results go to a status line held as a function, and any other result goes to the
 * inline error. Changing the pick or name clears both, and RefreshTexts re-reads the status after
 * a language switch.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Models;
using GaltaNix.Client.Services;

namespace GaltaNix.Client.ViewModels;

/// <summary>
/// Backs the per-game access-request toggle: the signed-in user raises a
/// request to the station's admins on games they don't already have.
/// Optionally carries a requester name.
/// </summary>
public sealed partial class AccessRequestViewModel : ObservableObject
{
    public const int MaxNameLength = 32;

    private readonly IAccessRequestClient _client;
    /// <summary>
    /// Maps raw library ids to displayable choices; it is called again with the cached ids on every
    /// reopen, not only after a fetch.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, IReadOnlyList<GameChoice>> _choose;

    // Library ids from the first successful open, reused while the window
    // lives so reopening the toggle doesn't hit the server again.
    private IReadOnlyList<string>? _ids;

    // Status line, resolved through a function so an in-place language
    // change refreshes it (RefreshTexts).
    private Func<string>? _status;

    /// <summary>The expanded options section (its arrow button toggles it).</summary>
    [ObservableProperty] private bool _isOpen;

    /// <summary>
    /// IsEmpty and HasChoices both read IsLoading, so they are re-announced whenever it flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(HasChoices))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(HasChoices))]
    private IReadOnlyList<GameChoice> _games = Array.Empty<GameChoice>();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private GameChoice? _selectedGame;

    [ObservableProperty]
    private string _requestName = string.Empty;

    // A real failure (network down, request couldn't be delivered), shown
    // inline like the account editors' errors.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorText = string.Empty;

    public AccessRequestViewModel(IAccessRequestClient client,
        Func<IReadOnlyList<string>, IReadOnlyList<GameChoice>> choose)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(choose);
        _client = client;
        _choose = choose;
    }

    [RelayCommand]
    private async Task ToggleAsync()
    {
        IsOpen = !IsOpen;
        // A second open while a fetch is pending returns here; the first call applies the choices
        // once the fetch ends.
        if (!IsOpen || IsLoading) return;
        // _ids stays null after a failed fetch, so the next open tries the server again.
        if (_ids is null)
            await LoadAsync();
        // Only apply a library that actually resolved.
        if (_ids is not null)
            ApplyChoices(_ids);
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        ErrorText = string.Empty;
        try
        {
            _ids = await _client.GetRequestableGameIdsAsync(CancellationToken.None);
            // A null list counts as a failure: the error is shown and _ids stays null, which also
            // keeps IsEmpty false.
            if (_ids is null)
                ErrorText = Resources.Strings.AccessRequestLoadFailed;
        }
        finally
        {
            // Runs even if the call throws, so the panel never stays stuck in the loading state.
            IsLoading = false;
        }
    }

    private void ApplyChoices(IReadOnlyList<string> ids)
    {
        string? previous = SelectedGame?.Id;
        // Example: previous pick b and new list [b, c] keeps b; new list [c] selects c; new list
        // [c, d] leaves nothing selected.
        Games = _choose(ids);
        // Keep the selection stable across a refresh (picked game dropped
        // from the list, or a single remaining choice auto-selects).
        SelectedGame = Games.FirstOrDefault(g => g.Id == previous)
            ?? (Games.Count == 1 ? Games[0] : null);
    }

    // Any manual input clears the previous outcome.
    partial void OnSelectedGameChanged(GameChoice? value) => ClearOutcome();
    partial void OnRequestNameChanged(string value) => ClearOutcome();

    private void ClearOutcome()
    {
        ErrorText = string.Empty;
        // Only raises StatusText and HasStatus change events when a status actually exists.
        if (_status != null)
            SetStatus(null);
    }

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync(CancellationToken cancellationToken)
    {
        // Guards direct execution that bypasses CanSend.
        if (SelectedGame is null) return;
        ErrorText = string.Empty;
        // Clears the previous outcome before awaiting, so no stale text stays visible during the
        // send.
        SetStatus(null);

        AccessRequestResult result = await _client.RequestAsync(
            SelectedGame.Id, RequestName, cancellationToken);

        // Accepted outcomes go to the status line; everything else is shown
        // inline as an error.
        switch (result)
        {
            case AccessRequestResult.Delivered
                or AccessRequestResult.AlreadyRequested
                or AccessRequestResult.OwnedViaAdmin:
                SetStatus(() => AccessRequestMessages.For(result));
                break;
            default:
                // Errors are kept as fixed text in the language of the moment, which is why
                // RefreshTexts clears them instead of re-reading.
                ErrorText = AccessRequestMessages.For(result);
                break;
        }
    }

    /// <summary>
    /// Re-checked on every SelectedGame change through NotifyCanExecuteChangedFor.
    /// </summary>
    private bool CanSend() => SelectedGame is not null;

    /// <summary>
    /// Sets the status and re-evaluates StatusText and HasStatus.
    /// </summary>
    private void SetStatus(Func<string>? status)
    {
        _status = status;
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(HasStatus));
    }

    /// <summary>
    /// The exclusive states of the toggle: empty library, loading, or
    /// choices. EMPTY means "nothing to request", not a failed fetch (that's
    /// the inline error).
    /// </summary>
    public bool IsEmpty => _ids is not null && !IsLoading && Games.Count == 0;
    /// <summary>
    /// Needs no _ids check, because Games stays empty until a fetch has resolved.
    /// </summary>
    public bool HasChoices => !IsLoading && Games.Count > 0;

    /// <summary>The current status line, or empty when there is none.</summary>
    public string StatusText => _status?.Invoke() ?? string.Empty;

    public bool HasStatus => _status is not null;

    /// <summary>
    /// Re-announced through NotifyPropertyChangedFor whenever ErrorText changes.
    /// </summary>
    public bool HasError => ErrorText.Length > 0;

    /// <summary>
    /// Re-resolves the texts after an in-place language switch: the status
    /// line is re-read in the current language and a stale inline error is
    /// cleared.
    /// </summary>
    public void RefreshTexts()
    {
        ErrorText = string.Empty;
        OnPropertyChanged(nameof(StatusText));
    }
}
