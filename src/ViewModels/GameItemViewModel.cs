/*
 * One game's row in the library list. It wraps the shared Game instance and shows its name and a
 * status line: locked when the library offers it only for unlocking, no experimental build when
 * the stable game has caught up with it, otherwise the game's state. The owner decides both
 * conditions and calls RefreshTexts or NotifyStateChanged when they or the game change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.ViewModels;

/// <summary>
/// A game of the library list. Identity is by reference: the library keys its details and unlocks
/// by the item.
/// </summary>
public sealed partial class GameItemViewModel : ObservableObject
{
    private readonly Action<GameItemViewModel> _select;
    /// <summary>
    /// Queried on every read of IsUnavailable; the owner calls NotifyStateChanged when the answer
    /// may have changed.
    /// </summary>
    private readonly Func<GameItemViewModel, bool> _isSuperseded;

    /// <summary>Set by the library as its selection follows this item.</summary>
    [ObservableProperty]
    private bool _isSelected;

    public GameItemViewModel(Game game, Action<GameItemViewModel> select, Func<GameItemViewModel, bool> isSuperseded)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(select);
        ArgumentNullException.ThrowIfNull(isSuperseded);

        Game = game;
        _select = select;
        _isSuperseded = isSuperseded;
    }

    public Game Game { get; }

    /// <summary>The game is offered only for unlocking: its access is missing.</summary>
    public bool IsLocked { get; private set; }

    /// <summary>The experimental build is superseded by the stable game and cannot be had.</summary>
    public bool IsUnavailable => _isSuperseded(this);

    public string Name => Game.Name;

    /// <summary>Locked first, then unavailable, then the game's own state.</summary>
    public string StatusText =>
        IsLocked ? Strings.StateLocked
        : IsUnavailable ? Strings.StateNoExperimental
        : Game.State.StatusText;

    public void SetLocked(bool locked)
    {
        if (IsLocked == locked)
        {
            return;
        }

        IsLocked = locked;
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>Re-reads the texts after a language switch or a catalog re-read.</summary>
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>Re-reads what a change of the game's state or release invalidates.</summary>
    public void NotifyStateChanged()
    {
        OnPropertyChanged(nameof(IsUnavailable));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>Makes this item the library's selection.</summary>
    [RelayCommand]
    private void Select() => _select(this);
}
