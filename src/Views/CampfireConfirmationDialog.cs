/*
 * Asks yes/no questions through the shared message dialog, shown as a destructive question, and
 * returns true only when the user chose the confirm button.
 */
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using MessageDialogViewModel = GaltaNix.Client.ViewModels.MessageDialogViewModel;

namespace GaltaNix.Client.Views;

/// <summary>
/// Ja/Nein-Abfrage mit dem Campfire-Dialog statt MessageBox.Show.
/// </summary>
public sealed class CampfireConfirmationDialog : IConfirmationDialog
{
    public bool Confirm(string title, string message)
    {
        // The short overload uses the localized Yes and No labels.
        return Confirm(
            title, message, Strings.DialogYes, Strings.DialogNo);
    }

    public bool Confirm(string title, string message, string confirmText, string declineText)
    {
        return MessageDialogPresenter.Show(MessageDialogViewModel.DestructiveQuestion(
            title, message, confirmText, declineText));
    }
}
