/*
 * Asks whether to install a launcher update, with localized Install and Later buttons; true means
 * the user chose Install.
 */
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services.Update;
using MessageDialogViewModel = GaltaNix.Client.ViewModels.MessageDialogViewModel;

namespace GaltaNix.Client.Views;

// Ja/Nein mit dem Campfire-Dialog statt MessageBox.Show.
public sealed class CampfireUpdateDialog : IUpdateDialog
{
    public bool AskToInstall(string title, string message)
    {
        return MessageDialogPresenter.Show(MessageDialogViewModel.Question(
            title, message,
            Strings.UpdateDialogInstall,
            Strings.UpdateDialogLater));
    }
}
