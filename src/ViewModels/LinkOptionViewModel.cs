/*
 * Wraps a login provider and its linked state and produces the label shown for it: the localized
 * linked message with the provider's name when linked, otherwise the provider's own link text.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.ViewModels;

public sealed partial class LinkOptionViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Text))]
    private bool _isLinked;

    public LinkOptionViewModel(LoginProvider provider, bool isLinked)
    {
        ArgumentNullException.ThrowIfNull(provider);

        Provider = provider;
        _isLinked = isLinked;
    }

    public LoginProvider Provider { get; }

    public string Text => IsLinked
        ? string.Format(
            CultureInfo.CurrentCulture,
            Strings.ProfileProviderLinked,
            Provider.Name)
        : Provider.LinkText;

    /// <summary>
    /// Raises a change for Text so bindings re-read the label when the resource strings change but
    /// IsLinked does not.
    /// </summary>
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Text));
    }
}
