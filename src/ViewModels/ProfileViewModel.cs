/*
 * Turns a signed-in profile into a profile card whose optional features depend on which services
 * the constructor receives. Linking runs from LinkAsync through the link client, then on a
 * conflict through the confirmation dialog and a merge, then through ShowResult, which marks the
 * option linked and sets a status, and finally RefreshLinkedAsync reconciles the options with the
 * server. Status messages are kept as functions, so RefreshTexts only has to raise change
 * notifications for them to be rebuilt in the new culture. Linked providers are read from the
 * preferences store once, at construction, and written back whenever one is marked linked.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;

namespace GaltaNix.Client.ViewModels;

/// <summary>
/// The signed-in account's profile card: an avatar initials disc beside the display name,
/// with the link-account, invitation and access-request actions.
/// </summary>
public sealed partial class ProfileViewModel : ObservableObject
{
    /// <summary>
    /// The signed-in provider; FindLinkOptions compares against it by reference to leave it out of
    /// the link options.
    /// </summary>
    private readonly LoginProvider _provider;
    /// <summary>
    /// Null unless a confirmation dialog was supplied as well (see the constructor), so any code
    /// that finds this non-null can rely on _confirmation.
    /// </summary>
    private readonly IAccountLinkClient? _links;
    private readonly IConfirmationDialog? _confirmation;
    private readonly IPreferencesStore? _preferences;
    /// <summary>
    /// Key for the preferences store; when null, linked providers are neither loaded nor saved.
    /// </summary>
    private readonly string? _accountKey;
    private readonly IInviteClient? _invites;
    private readonly Func<Task>? _onRedeemed;
    /// <summary>
    /// Held as a function rather than text so StatusText re-reads the resource strings on every
    /// read; null means no status is shown.
    /// </summary>
    private Func<string>? _status;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorText = string.Empty;
    /// <summary>
    /// The copy command's CanExecute is HasShortCode, so each change here re-queries it along with
    /// the two derived properties.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasShortCode), nameof(ShortCodeText)),
     NotifyCanExecuteChangedFor(nameof(CopyShortCodeCommand))]
    private string? _shortCode;
    /// <summary>
    /// Each edit re-queries CanRedeem, so a blank or whitespace-only code keeps the redeem button
    /// disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RedeemCommand))]
    private string _inviteCode = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInviteError))]
    private string _inviteErrorText = string.Empty;
    private Func<string>? _inviteStatus;
    private readonly IClipboard? _clipboard;

    /// <summary>
    /// Creates the view model for the signed-in <see cref="UserProfile"/>, deriving the initials
    /// shown next to the display name.
    /// </summary>
    /// <param name="profile">The signed-in profile.</param>
    /// <param name="links">Account-link client; supplying it together with
    /// <paramref name="confirmation"/> offers the link-account action.</param>
    /// <param name="confirmation">Merge-confirmation prompt.</param>
    /// <param name="preferences">Where the linked providers are remembered per account.</param>
    /// <param name="invites">The invite client; supplying it offers the redeem box.</param>
    /// <param name="clipboard">Clipboard the one-time login code is copied to.</param>
    /// <param name="onRedeemed">Run after a successful redeem.</param>
    /// <param name="accessRequests">The access-request client; supplying it offers the access request panel.</param>
    /// <param name="chooseRequestable">Turns the server's allow-list of request-gated games
    /// into the choices shown; when omitted the raw game ids are shown.</param>
    public ProfileViewModel(
        UserProfile profile,
        IAccountLinkClient? links = null,
        IConfirmationDialog? confirmation = null,
        IPreferencesStore? preferences = null,
        IInviteClient? invites = null,
        IClipboard? clipboard = null,
        Func<Task>? onRedeemed = null,
        IAccessRequestClient? accessRequests = null,
        Func<IReadOnlyList<string>, IReadOnlyList<GameChoice>>? chooseRequestable = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        DisplayName = profile.DisplayName;
        Initials = ToInitials(profile.DisplayName);
        _provider = profile.Provider;
        // Linking needs both services; without a dialog the client is dropped, so FindLinkOptions
        // returns an empty list and RefreshLinkedAsync returns at once.
        _links = confirmation is null ? null : links;
        _confirmation = confirmation;
        _preferences = preferences;
        _invites = invites;
        _clipboard = clipboard;
        _onRedeemed = onRedeemed;
        // The default chooser passes each raw id as both GameChoice arguments.
        AccessRequest = accessRequests is null ? null : new AccessRequestViewModel(
            accessRequests,
            chooseRequestable ?? (ids => ids.Select(id => new GameChoice(id, id)).ToList()));
        // Must be assigned before FindLinkOptions runs, because that method reads it to load the
        // saved links.
        _accountKey = profile.IdHash;
        LinkOptions = FindLinkOptions();
    }

    /// <summary>Gets the user's display name.</summary>
    public string DisplayName { get; }

    /// <summary>Gets the initials shown in the colored avatar disc.</summary>
    public string Initials { get; }

    /// <summary>Gets the display text of the signed-in account's provider.</summary>
    public string LoginProvider => _provider.ProviderText;

    /// <summary>Gets the other providers the signed-in account can be linked with.</summary>
    public IReadOnlyList<LinkOptionViewModel> LinkOptions { get; }

    /// <summary>Gets whether there is any other provider to link.</summary>
    public bool HasLinkOptions => LinkOptions.Count > 0;

    /// <summary>Gets the outcome of the last link attempt; empty until one has been made. Kept apart from the failure message.</summary>
    public string StatusText => _status?.Invoke() ?? string.Empty;

    /// <summary>Gets whether a link-attempt outcome is currently shown.</summary>
    public bool HasStatus => _status is not null;

    /// <summary>Gets whether a link attempt failed.</summary>
    public bool HasError => ErrorText.Length > 0;

    /// <summary>Gets whether the view should offer invitation codes — the redeem box.</summary>
    public bool OffersInvite => _invites is not null;

    /// <summary>Gets the game access request panel, or <c>null</c> when requests are not offered.</summary>
    public AccessRequestViewModel? AccessRequest { get; }

    /// <summary>Gets whether the view should offer the access request panel.</summary>
    public bool OffersAccessRequest => AccessRequest is not null;

    /// <summary>Gets whether a one-time login code is available.</summary>
    public bool HasShortCode => ShortCode is not null;

    /// <summary>Gets the line carrying the one-time login code; empty when there is none.</summary>
    public string ShortCodeText => ShortCode is null ? string.Empty : string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        Strings.ProfileShortCode,
        ShortCode);

    /// <summary>Gets the outcome of the last redeem or copy; empty until one has happened. Mirrors <see cref="StatusText"/>.</summary>
    public string InviteStatusText => _inviteStatus?.Invoke() ?? string.Empty;

    /// <summary>Gets whether a redeem outcome is currently shown.</summary>
    public bool HasInviteStatus => _inviteStatus is not null;

    /// <summary>Gets whether the last redeem failed.</summary>
    public bool HasInviteError => InviteErrorText.Length > 0;

    /// <summary>Updates the provider name and messages to the current culture.</summary>
    public void RefreshTexts()
    {
        // Error texts are stored already formatted in the old culture, so they are cleared rather
        // than re-raised, while the status functions rebuild their text below.
        ErrorText = string.Empty;
        InviteErrorText = string.Empty;
        AccessRequest?.RefreshTexts();
        OnPropertyChanged(nameof(LoginProvider));
        foreach (LinkOptionViewModel option in LinkOptions)
        {
            option.RefreshTexts();
        }
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(InviteStatusText));
        OnPropertyChanged(nameof(ShortCodeText));
    }

    [RelayCommand(CanExecute = nameof(CanRedeem))]
    private async Task RedeemAsync(CancellationToken cancellationToken)
    {
        // Repeats the CanExecute guard for callers that execute the command without checking it.
        if (_invites is null || !CanRedeem())
        {
            return;
        }

        InviteErrorText = string.Empty;
        // Clears an earlier success message before the await, so it cannot sit beside a new error.
        SetInviteStatus(null);
        InviteRedeemResult result = await _invites.RedeemAsync(InviteCode, cancellationToken);
        // On any result other than Granted, the code stays in the box so the user can correct it.
        if (result != InviteRedeemResult.Granted)
        {
            InviteErrorText = InviteMessages.For(result);
            return;
        }

        // Emptying the code also disables the redeem command through its change notification.
        InviteCode = string.Empty;
        SetInviteStatus(() => Strings.InviteRedeemed);
        if (_onRedeemed is not null)
        {
            await _onRedeemed();
        }
    }

    private bool CanRedeem() => _invites is not null && !string.IsNullOrWhiteSpace(InviteCode);

    [RelayCommand(CanExecute = nameof(HasShortCode))]
    private void CopyShortCode()
    {
        // Without a clipboard the command does nothing and shows nothing.
        if (ShortCode is null || _clipboard is null)
        {
            return;
        }

        // Clears a leftover error from an earlier redeem before reporting the copy.
        InviteErrorText = string.Empty;
        if (_clipboard.TrySetText(ShortCode))
        {
            SetInviteStatus(() => Strings.ProfileShortCodeCopied);
        }
        else
        {
            // Clears the status so a previous success line does not show next to the copy failure.
            SetInviteStatus(null);
            InviteErrorText = Strings.ProfileShortCodeCopyFailed;
        }
    }

    private void SetInviteStatus(Func<string>? status)
    {
        _inviteStatus = status;
        OnPropertyChanged(nameof(InviteStatusText));
        OnPropertyChanged(nameof(HasInviteStatus));
    }

    /// <summary>
    /// IncludeCancelCommand also generates a cancel command; cancelling ends the flow in the
    /// OperationCanceledException branch with the status cleared.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLink), IncludeCancelCommand = true)]
    private async Task LinkAsync(LoginProvider other, CancellationToken cancellationToken)
    {
        // The provider arrives as a command parameter, so it is checked for null and re-checked
        // against CanLink.
        if (other is null || _links is null || !CanLink(other))
        {
            return;
        }

        ErrorText = string.Empty;
        SetStatus(() => string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.ProfileLinkWaiting,
            other.Name));
        PendingMerge? pending = null;
        try
        {
            AccountLinkOutcome outcome = await _links.LinkAsync(other, cancellationToken);
            pending = outcome.PendingMerge;
            // Linked, AlreadyLinked and any other non-conflict result go straight to ShowResult;
            // the refresh uses CancellationToken.None so cancelling the link command cannot cut it
            // short.
            if (outcome.Result != AccountLinkResult.Conflict)
            {
                ShowResult(outcome.Result, other);
                await RefreshLinkedAsync(CancellationToken.None);
                return;
            }

            // A conflict with no pending merge, or a declined prompt, just clears the waiting line
            // and shows no error.
            if (pending is null || !AskToMerge(other))
            {
                SetStatus(null);
                return;
            }

            // Passing merged: true lets ShowResult pick the merged message when the merge reports
            // Linked.
            ShowResult(await _links.MergeAsync(pending, cancellationToken), other, merged: true);
            await RefreshLinkedAsync(CancellationToken.None);
        }
        catch (AccountLinkException failure)
        {
            SetStatus(null);
            ErrorText = failure.Message;
        }
        catch (OperationCanceledException)
        {
            SetStatus(null);
        }
        finally
        {
            // The pending merge is discarded whatever the outcome.
            pending?.Discard();
        }
    }

    /// <summary>
    /// True only for a provider that is one of LinkOptions by reference and not yet linked, so the
    /// signed-in provider and providers the client cannot link are refused.
    /// </summary>
    private bool CanLink(LoginProvider other)
    {
        LinkOptionViewModel? option = LinkOptions.FirstOrDefault(o => ReferenceEquals(o.Provider, other));
        return option is not null && !option.IsLinked;
    }

    /// <summary>
    /// Marks the options of providers the server reports as already linked to the signed-in
    /// account. Leaves the options as they are when the server gives no answer.
    /// </summary>
    public async Task RefreshLinkedAsync(CancellationToken cancellationToken)
    {
        // With linking not offered there are no options to update.
        if (_links is null || LinkOptions.Count == 0)
        {
            return;
        }

        IReadOnlyList<LoginProvider>? linked = await _links.GetLinkedProvidersAsync(cancellationToken);
        if (linked is null)
        {
            return;
        }

        foreach (LinkOptionViewModel option in LinkOptions)
        {
            // Options are only ever switched on here; a provider absent from the server's list
            // keeps its current mark, including one loaded from preferences.
            if (!option.IsLinked && linked.Contains(option.Provider))
            {
                MarkLinked(option.Provider);
            }
        }
    }

    private void MarkLinked(LoginProvider other)
    {
        // First throws if the provider is not an option; callers pass only providers that passed
        // CanLink or came from LinkOptions itself.
        LinkOptionViewModel option = LinkOptions.First(o => ReferenceEquals(o.Provider, other));
        option.IsLinked = true;
        // Re-queries the link command so the button of the now-linked option disables.
        LinkCommand.NotifyCanExecuteChanged();
        if (_preferences is not null && _accountKey is not null)
        {
            try
            {
                _preferences.SaveLinkedProvider(_accountKey, other);
            }
            catch (Exception failure) when (failure is System.IO.IOException or UnauthorizedAccessException)
            {
                // Can't remember the link — it already reached the account on the server.
            }
        }
    }

    private bool AskToMerge(LoginProvider other)
    {
        // Clears the waiting line before the prompt opens, so it does not stay on screen behind
        // the dialog.
        SetStatus(null);
        var message = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.ProfileMergeMessage,
            other.Name);
        // _confirmation is non-null here because LinkAsync has already checked _links, which is
        // kept only when a dialog was supplied.
        return _confirmation!.Confirm(
            Strings.ProfileMergeTitle,
            message,
            Strings.ProfileMergeConfirm,
            Strings.ProfileMergeCancel);
    }

    private void ShowResult(AccountLinkResult result, LoginProvider other, bool merged = false)
    {
        // Checked before the plain Linked case so a merge gets its own message; a merge that
        // reports AlreadyLinked falls through to that message.
        if (result == AccountLinkResult.Linked && merged)
        {
            MarkLinked(other);
            SetStatus(() => Strings.ProfileMerged);
            return;
        }

        if (result == AccountLinkResult.Linked)
        {
            MarkLinked(other);
            SetStatus(() => string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.ProfileLinked,
                other.Name));
            return;
        }

        if (result == AccountLinkResult.AlreadyLinked)
        {
            MarkLinked(other);
            SetStatus(() => string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.ProfileAlreadyLinked,
                other.Name));
            return;
        }

        // Any result other than Linked or AlreadyLinked clears the status and shows the generic
        // failure text, leaving the option unmarked.
        SetStatus(null);
        ErrorText = AccountLinkMessages.Failed;
    }

    private void SetStatus(Func<string>? status)
    {
        _status = status;
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(HasStatus));
    }

    /// <summary>
    /// Options follow the order of LoginProvider.All, without the signed-in provider and without
    /// those the client cannot link; each starts marked linked if preferences remembered it.
    /// </summary>
    private List<LinkOptionViewModel> FindLinkOptions()
    {
        if (_links is null)
        {
            return [];
        }

        IReadOnlyList<LoginProvider> linked = _preferences is not null && _accountKey is not null
            ? _preferences.LoadLinkedProviders(_accountKey)
            : [];
        return Models.LoginProvider.All
            .Where(p => !ReferenceEquals(p, _provider) && _links.CanLink(p))
            .Select(p => new LinkOptionViewModel(p, linked.Contains(p)))
            .ToList();
    }

    /// <summary>
    /// Splits on spaces only. For example, "Ada Lovelace" gives "AL", "madonna" gives "MA", and an
    /// empty or all-space name gives an empty string.
    /// </summary>
    private static string ToInitials(string displayName)
    {
        string[] words = displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return string.Empty;
        }

        return words.Length > 1
            ? (FirstElements(words[0], 1) + FirstElements(words[1], 1)).ToUpperInvariant()
            : FirstElements(words[0], 2).ToUpperInvariant();
    }

    /// <summary>
    /// Counts text elements, not chars, so a surrogate pair or combining sequence is never cut in
    /// half; Math.Min lets a one-letter word such as "x" return "x".
    /// </summary>
    private static string FirstElements(string word, int count)
    {
        var info = new StringInfo(word);
        return info.SubstringByTextElements(0, Math.Min(count, info.LengthInTextElements));
    }
}
