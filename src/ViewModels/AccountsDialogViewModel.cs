/*
 * Holds a shared ProfileViewModel for the accounts dialog and turns its close command into a
 * CloseRequested event that the owning view handles.
 */
using CommunityToolkit.Mvvm.Input;

namespace GaltaNix.Client.ViewModels;

/// <summary>
/// Backs the Accounts modal: exposes the shared account state and a close
/// command that asks the owning window to close.
/// </summary>
public sealed partial class AccountsDialogViewModel
{
    public AccountsDialogViewModel(ProfileViewModel profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        Profile = profile;
    }

    /// <summary>
    /// The account state this modal renders, injected so it is shared with
    /// the rest of the window.
    /// </summary>
    public ProfileViewModel Profile { get; }

    /// <summary>
    /// Fires when the modal should close; the caller closes the Window then
    /// rather than the model reaching into the window.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// With no subscriber the null-conditional makes this a no-op, so the dialog stays open.
    /// </summary>
    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
