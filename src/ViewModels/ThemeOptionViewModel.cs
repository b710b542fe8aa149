/*
 * Wraps one theme preference as an entry of the theme selector, with name and logo read through to
 * the preference. Picking it hands the entry to the callback supplied at construction. IsSelected
 * is only set from outside, so the callback's owner decides which entry shows as selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Models;

namespace GaltaNix.Client.ViewModels;

/// <summary>One entry of the theme selector — a theme's name and logo shown as a pick button.</summary>
public sealed partial class ThemeOptionViewModel : ObservableObject
{
    private readonly Action<ThemeOptionViewModel> _select;

    /// <summary>
    /// Creates an option for a <see cref="ThemePreference"/>.
    /// </summary>
    /// <param name="preference">The selectable option.</param>
    /// <param name="isSelected">Whether it is the current selection at creation.</param>
    /// <param name="select">Invoked with this option when it is picked.</param>
    public ThemeOptionViewModel(ThemePreference preference, bool isSelected, Action<ThemeOptionViewModel> select)
    {
        ArgumentNullException.ThrowIfNull(preference);
        ArgumentNullException.ThrowIfNull(select);
        Preference = preference;
        // Writes the backing field directly, so creation raises no change notification.
        _isSelected = isSelected;
        _select = select;
    }

    /// <summary>Gets the selectable theme option this entry stands for.</summary>
    public ThemePreference Preference { get; }

    /// <summary>Gets the option's display name.</summary>
    public string Name => Preference.DisplayName;

    /// <summary>Gets the option's logo, or <c>null</c> to show its name.</summary>
    public Uri? LogoUri => Preference.LogoUri;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Does not set IsSelected itself; the callback has to do that.
    /// </summary>
    [RelayCommand]
    private void Select() => _select(this);
}
