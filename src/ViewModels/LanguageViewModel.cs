/*
 * Keeps the launcher's language choice and one menu entry per available preference. Picking an
 * entry writes the preference to the store first, then marks the chosen entry and switches the
 * localization source to the culture the preference resolves to. If the write fails, the language
 * stays as it was and an error text is shown instead. The pattern is ThemeViewModel's.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;

namespace GaltaNix.Client.ViewModels;

/// <summary>
/// The language menu. Choosing an entry saves the preference first and only then switches the
/// language, so a failed save never leaves the launcher in a language the next start does not
/// reproduce. "System" follows the culture captured at start.
/// </summary>
public sealed partial class LanguageViewModel : ObservableObject
{
    private readonly IPreferencesStore _store;
    private readonly ILauncherLog _log;
    private readonly CultureInfo _systemCulture;
    private readonly LocalizationSource _localization;

    [ObservableProperty]
    private LanguagePreference _selected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorText = string.Empty;

    public LanguageViewModel(IPreferencesStore store, ILauncherLog log, LanguagePreference selected,
        CultureInfo systemCulture, LocalizationSource localization)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(systemCulture);
        ArgumentNullException.ThrowIfNull(localization);
        _store = store;
        _log = log;
        _selected = selected;
        _systemCulture = systemCulture;
        _localization = localization;
        Options = LanguagePreference.All
            .Select(p => new LanguageOptionViewModel(p, ReferenceEquals(p, selected), Select))
            .ToList();
    }

    public IReadOnlyList<LanguageOptionViewModel> Options { get; }

    public bool HasError => ErrorText.Length > 0;

    /// <summary>The entries' names and a shown error follow a language switch.</summary>
    public void RefreshTexts()
    {
        foreach (var option in Options)
            option.RefreshName();
        if (HasError)
            ErrorText = Strings.LanguageSaveFailed;
    }

    [RelayCommand]
    private void Select(LanguageOptionViewModel option)
    {
        if (option is null)
            return;

        ErrorText = string.Empty;
        if (ReferenceEquals(option.Preference, Selected))
            return;

        try
        {
            _store.SaveLanguage(option.Preference);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warning("Saving the language preference failed: " + ex.Message);
            ErrorText = Strings.LanguageSaveFailed;
            return;
        }

        Selected = option.Preference;
        foreach (var language in Options)
            language.IsSelected = ReferenceEquals(language, option);
        _localization.Change(option.Preference.Resolve(_systemCulture));
    }
}

/// <summary>One entry of the language menu: a language's name, checked while it is the choice.</summary>
public sealed partial class LanguageOptionViewModel : ObservableObject
{
    private readonly Action<LanguageOptionViewModel> _select;

    public LanguageOptionViewModel(LanguagePreference preference, bool isSelected, Action<LanguageOptionViewModel> select)
    {
        Preference = preference;
        _isSelected = isSelected;
        _select = select;
    }

    public LanguagePreference Preference { get; }

    /// <summary>The language's name in the current language.</summary>
    public string Name => Preference.DisplayName;

    [ObservableProperty]
    private bool _isSelected;

    internal void RefreshName() => OnPropertyChanged(nameof(Name));

    [RelayCommand]
    private void Select() => _select(this);
}
