/*
 * Shows the accounts dialog modally for a given view model. The window binds to the view model and
 * closes itself when the view model raises CloseRequested. CampfireAccountsDialog creates the
 * window, centers it on the main window when that is visible and on the screen otherwise, and
 * blocks until it closes.
 */
using System;
using System.Windows;
using GaltaNix.Client.Interop;
using GaltaNix.Client.Services;
using GaltaNix.Client.ViewModels;
using WpfApplication = System.Windows.Application;

namespace GaltaNix.Client.Views;

// Lifecycle wie beim Profil-Dialog: instanzgebundenes ViewModel,
// CloseRequested schliesst, ShowDialog.
public partial class AccountsDialog : Window
{
    public AccountsDialog(AccountsDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        Close();
    }
}

/// <summary>
/// Campfire oeffnet den Accounts-Dialog.
/// </summary>
public sealed class CampfireAccountsDialog : IAccountsDialog
{
    public void Show(AccountsDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        var owner = WpfApplication.Current?.MainWindow;
        var window = new AccountsDialog(viewModel);

        // A hidden or not-yet-shown main window is not used as owner; the dialog centers on the
        // screen instead.
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        DarkTitleBar.Attach(window);
        // Blocks the caller until the dialog is closed.
        window.ShowDialog();
    }
}
