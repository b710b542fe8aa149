/*
 * Keeps the folder new games are installed into. The saved folder is read from the preferences
 * store; Pick asks the folder picker for another one, checks it with InstallBase and saves it, and
 * Reset saves no folder so the default applies again. A check or save failure leaves the current
 * folder as it was and shows an error text instead.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Installation;

namespace GaltaNix.Client.ViewModels;

/// <summary>
/// The install-folder setting. Only new installs follow it; games already installed stay where
/// they are until they are moved.
/// </summary>
public sealed partial class InstallFolderViewModel : ObservableObject
{
    private readonly IPreferencesStore _store;
    private readonly IFolderPicker _picker;
    private readonly ILauncherLog _log;

    /// <summary>The base folder new games go to, with "Welrolin" appended as InstallBase resolves it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom))]
    [NotifyCanExecuteChangedFor(nameof(ResetCommand))]
    private string _currentFolder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorText = string.Empty;

    public InstallFolderViewModel(IPreferencesStore store, IFolderPicker picker, ILauncherLog log)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(picker);
        ArgumentNullException.ThrowIfNull(log);
        _store = store;
        _picker = picker;
        _log = log;
        _currentFolder = InstallBase.Resolve(store.LoadInstallFolder() ?? string.Empty);
    }

    /// <summary>Whether a folder other than the default is in use, which is what Reset undoes.</summary>
    public bool IsCustom => !string.Equals(CurrentFolder, InstallBase.Default, StringComparison.OrdinalIgnoreCase);

    public bool HasError => ErrorText.Length > 0;

    /// <summary>A shown error is in the old language and is dropped on a language switch.</summary>
    public void RefreshTexts() => ErrorText = string.Empty;

    [RelayCommand]
    private void Pick()
    {
        ErrorText = string.Empty;
        var folder = _picker.PickFolder(Strings.InstallFolderPickTitle);
        if (folder is null)
            return;

        // The folder is saved as chosen; InstallBase appends "Welrolin" when it is used.
        if (InstallBase.Check(folder) is { } problem)
        {
            ErrorText = problem;
            return;
        }

        if (Save(folder))
            CurrentFolder = InstallBase.Resolve(folder);
    }

    [RelayCommand(CanExecute = nameof(IsCustom))]
    private void Reset()
    {
        ErrorText = string.Empty;
        if (Save(null))
            CurrentFolder = InstallBase.Default;
    }

    private bool Save(string? folder)
    {
        try
        {
            _store.SaveInstallFolder(folder);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warning("Saving the install folder failed: " + ex.Message);
            ErrorText = Strings.InstallFolderSaveFailed;
            return false;
        }
    }
}
