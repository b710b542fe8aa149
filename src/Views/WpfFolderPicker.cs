/*
 * Lets the user pick a single folder and returns its path, or null when the dialog is cancelled.
 */
using Microsoft.Win32;
using GaltaNix.Client.Services;
using WpfApplication = System.Windows.Application;

namespace GaltaNix.Client.Views;

// Ordnerwahl: OpenFolderDialog, modal zum MainWindow, sofern vorhanden.
public sealed class WpfFolderPicker : IFolderPicker
{
    public string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        var owner = WpfApplication.Current?.MainWindow;
        // ShowDialog returns bool?; only true counts as a choice. With an owner, the dialog is
        // modal to the main window.
        var result = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        return result == true ? dialog.FolderName : null;
    }
}
