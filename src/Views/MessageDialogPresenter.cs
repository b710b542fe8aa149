/*
 * Shows a MessageDialog modally from any thread and returns the view model's IsConfirmed once it
 * closes. The short overload takes the running application's dispatcher and a getter for its main
 * window; the other overload does the work for any dispatcher and owner. Calls from another thread
 * are marshalled synchronously onto the dispatcher. Once dispatcher shutdown has begun, no window
 * is shown and the result is false.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using GaltaNix.Client.Interop;
using GaltaNix.Client.ViewModels;
using WpfApplication = System.Windows.Application;

namespace GaltaNix.Client.Views;

/// <summary>
/// Zeigt Ja/Nein-Fragen und Informations-/Fehlerdialoge modal. Besitzer ist
/// das MainWindow; ist es nicht sichtbar, zentriert sich das Dialog-Fenster
/// im Bildschirm.
/// </summary>
public static class MessageDialogPresenter
{
    public static bool Show(MessageDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        var app = WpfApplication.Current;
        // With no running application, both the dispatcher and the owner are null, and the dialog
        // opens centered on the screen on the calling thread.
        return Show(viewModel, app?.Dispatcher, () => app?.MainWindow);
    }

    public static bool Show(
        MessageDialogViewModel viewModel, Dispatcher? dispatcher, Func<Window?> owner)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(owner);

        // During shutdown no window is shown, and false counts as declined.
        if (dispatcher is not null && dispatcher.HasShutdownStarted)
        {
            return false;
        }

        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Invoke blocks the calling thread until the dialog on the UI thread has closed, then
            // returns its result.
            return dispatcher.Invoke(() => Show(viewModel, dispatcher, owner));
        }

        // The owner is passed as a getter and read only here, after the hand-off, because
        // MainWindow must be read on the dispatcher thread.
        var ownerWindow = owner();
        var window = new MessageDialog(viewModel);
        if (ownerWindow is not null && ownerWindow.IsVisible)
        {
            window.Owner = ownerWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        DarkTitleBar.Attach(window);
        window.ShowDialog();

        // Read only after ShowDialog returns; if the window is closed without a choice, this is
        // whatever the view model holds at that point.
        return viewModel.IsConfirmed;
    }
}
