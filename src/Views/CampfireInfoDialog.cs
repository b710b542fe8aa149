/*
 * Shows information and error messages in the shared message dialog with a single localized OK
 * button. The confirmation result that MessageDialogPresenter.Show returns is ignored here.
 */
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using MessageDialogViewModel = GaltaNix.Client.ViewModels.MessageDialogViewModel;

namespace GaltaNix.Client.Views;

// Campfire-Information/Fehler-Dialog.
//
// ShowInfo hat keinen Rückgabewert. Der Fenster-Lebenszyklus liegt im
// MessageDialogPresenter.
public sealed class CampfireInfoDialog : IInfoDialog
{
    public void ShowInfo(string title, string message)
    {
        MessageDialogPresenter.Show(
            MessageDialogViewModel.Info(title, message, Strings.DialogOk));
    }

    public void ShowError(string title, string message)
    {
        MessageDialogPresenter.Show(
            MessageDialogViewModel.Error(title, message, Strings.DialogOk));
    }
}
