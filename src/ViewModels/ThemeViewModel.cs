/*
 * Keeps the launcher's theme choice and one card view model per available preference. Each card
 * calls back into Select, which writes the preference to the store, then marks the chosen card and
 * applies the theme through the delegate the caller passed in. If the write fails, the selection
 * and the look stay as they were and an error text is shown instead.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;

namespace GaltaNix.Client.ViewModels;

/// <summary>
/// The theme selection. Choosing a card saves the preference first and only then applies the theme, so a
/// failed save never leaves the application in a theme the next start does not reproduce. The cards are
/// single selection.
/// </summary>
public sealed partial class ThemeViewModel : ObservableObject
{
    private readonly IPreferencesStore _store;
    private readonly ILauncherLog _log;

    [ObservableProperty]
    private ThemePreference _selected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorText = string.Empty;

    public ThemeViewModel(IPreferencesStore store, ILauncherLog log, ThemePreference selected,
        Action<ThemePreference> apply)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(apply);
        _store = store;
        _log = log;
        _selected = selected;
        _apply = apply;
        // The card whose preference is the very same instance as the starting one begins selected,
        // because the comparison is by reference and not by value.
        Options = ThemePreference.All
            .Select(p => new ThemeOptionViewModel(p, ReferenceEquals(p, selected), Select))
            .ToList();
    }

    private readonly Action<ThemePreference> _apply;

    public IReadOnlyList<ThemeOptionViewModel> Options { get; }

    public bool HasError => ErrorText.Length > 0;

    [RelayCommand]
    private void Select(ThemeOptionViewModel option)
    {
        if (option is null)
            return;

        // Any earlier error is cleared on every card click. That includes a click on the card
        // already chosen, which then does nothing else.
        ErrorText = string.Empty;
        if (ReferenceEquals(option.Preference, Selected))
            return;

        // Only I/O and access failures are caught here. Anything else thrown by the store
        // propagates, and since nothing has changed yet, the current theme stays in place in that
        // case too.
        try
        {
            _store.SaveTheme(option.Preference);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warning("Saving the theme preference failed: " + ex.Message);
            ErrorText = Strings.ThemeSaveFailed;
            return;
        }

        Selected = option.Preference;
        // Exactly the clicked card ends up marked, and every other card is unmarked, before the
        // theme is applied.
        foreach (var theme in Options)
            theme.IsSelected = ReferenceEquals(theme, option);
        _apply(option.Preference);
    }
}
