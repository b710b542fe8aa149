/*
 * Modal window for a MessageDialogViewModel. It binds to the view model, closes itself when the
 * view model raises CloseRequested, and once loaded focuses whichever button the view model marks
 * as default.
 */
using System;
using System.Windows;
using GaltaNix.Client.ViewModels;

namespace GaltaNix.Client.Views;

public partial class MessageDialog : Window
{
    private readonly MessageDialogViewModel _viewModel;

    public MessageDialog(MessageDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += OnCloseRequested;

        // Focus is set on Loaded, because before that the button is not yet part of a shown
        // window.
        Loaded += (_, _) => DefaultButton.Focus();
    }

    /// <summary>
    /// When IsDeclineDefault is true the decline button gets the first focus, so a key press acts
    /// on declining rather than confirming.
    /// </summary>
    public FrameworkElement DefaultButton =>
        _viewModel.IsDeclineDefault ? DeclineButton : ConfirmButton;

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        Close();
    }
}
