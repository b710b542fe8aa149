/*
 * The unlock commands of one locked game in the library: redeem an invite code, or ask the admins
 * for access to this game. LoadRequestableAsync asks the server once whether this game can be
 * requested. A redeemed code or an accepted request goes to a status line held as a function, so
 * a language switch re-reads it; any other result goes to the inline error. After a redeem the
 * owner's access refresh runs, which unlocks the game. The status also serves as the notice the
 * detail keeps showing once the game is unlocked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Services;

namespace GaltaNix.Client.ViewModels;

/// <summary>
/// Backs the unlock panel of a locked game's detail. Either client may be missing; its command is
/// then not offered.
/// </summary>
public sealed partial class GameUnlockViewModel : ObservableObject
{
    private readonly string _gameId;
    private readonly IInviteClient? _invites;
    private readonly IAccessRequestClient? _accessRequests;
    private readonly Func<Task> _refreshAccess;

    // Status line, resolved through a function so an in-place language change refreshes it
    // (RefreshTexts).
    private Func<string>? _status;

    /// <summary>
    /// Each edit re-queries CanRedeem, so a blank code keeps the redeem button disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RedeemCommand))]
    private string _inviteCode = string.Empty;

    /// <summary>
    /// Whether the server lists this game as requestable; false until LoadRequestableAsync has
    /// an answer.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RequestCommand))]
    private bool _canRequest;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorText = string.Empty;

    /// <param name="gameId">The locked game.</param>
    /// <param name="refreshAccess">Re-reads the account's access after a redeemed code.</param>
    public GameUnlockViewModel(string gameId, IInviteClient? invites, IAccessRequestClient? accessRequests,
        Func<Task> refreshAccess)
    {
        ArgumentException.ThrowIfNullOrEmpty(gameId);
        ArgumentNullException.ThrowIfNull(refreshAccess);

        _gameId = gameId;
        _invites = invites;
        _accessRequests = accessRequests;
        _refreshAccess = refreshAccess;
    }

    /// <summary>Whether the view should offer the invite code box.</summary>
    public bool OffersInvite => _invites is not null;

    /// <summary>The outcome of the last redeem or request; empty when there is none.</summary>
    public string StatusText => _status?.Invoke() ?? string.Empty;

    public bool HasStatus => _status is not null;

    public bool HasError => ErrorText.Length > 0;

    /// <summary>
    /// Asks the server whether this game can be requested. A failed fetch leaves the request not
    /// offered.
    /// </summary>
    public async Task LoadRequestableAsync()
    {
        if (_accessRequests is null)
        {
            return;
        }

        IReadOnlyList<string>? ids = await _accessRequests.GetRequestableGameIdsAsync(CancellationToken.None);
        CanRequest = ids?.Contains(_gameId) is true;
    }

    /// <summary>
    /// After sign-out: clears the code, the status and the error. Whether the game can be
    /// requested is kept, as nothing loads it again for this instance; the server decides anew on
    /// each request.
    /// </summary>
    public void Reset()
    {
        InviteCode = string.Empty;
        ErrorText = string.Empty;
        SetStatus(null);
    }

    /// <summary>
    /// Re-resolves the texts after an in-place language switch: the status line is re-read in the
    /// current language and a stale inline error is cleared.
    /// </summary>
    public void RefreshTexts()
    {
        ErrorText = string.Empty;
        OnPropertyChanged(nameof(StatusText));
    }

    [RelayCommand(CanExecute = nameof(CanRedeem))]
    private async Task RedeemAsync(CancellationToken cancellationToken)
    {
        // Repeats the CanExecute guard for callers that execute the command without checking it.
        if (_invites is null || !CanRedeem())
        {
            return;
        }

        ErrorText = string.Empty;
        SetStatus(null);
        InviteRedeemResult result = await _invites.RedeemAsync(InviteCode, cancellationToken);
        // On any other result the code stays in the box so the user can correct it.
        if (result != InviteRedeemResult.Redeemed)
        {
            ErrorText = InviteMessages.For(result);
            return;
        }

        InviteCode = string.Empty;
        SetStatus(() => InviteMessages.For(result));
        await _refreshAccess();
    }

    private bool CanRedeem() => _invites is not null && !string.IsNullOrWhiteSpace(InviteCode);

    [RelayCommand(CanExecute = nameof(CanRequest))]
    private async Task RequestAsync(CancellationToken cancellationToken)
    {
        if (_accessRequests is null || !CanRequest)
        {
            return;
        }

        ErrorText = string.Empty;
        SetStatus(null);
        AccessRequestResult result = await _accessRequests.RequestAsync(_gameId, string.Empty, cancellationToken);

        // Accepted outcomes go to the status line; everything else is shown inline as an error.
        switch (result)
        {
            case AccessRequestResult.Requested
                or AccessRequestResult.AlreadyOpen
                or AccessRequestResult.AlreadyEntitled:
                SetStatus(() => AccessRequestMessages.For(result));
                break;
            default:
                ErrorText = AccessRequestMessages.For(result);
                break;
        }
    }

    /// <summary>Sets the status and re-raises StatusText and HasStatus.</summary>
    private void SetStatus(Func<string>? status)
    {
        _status = status;
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(HasStatus));
    }
}
