/*
 * One titled section of the library list, such as the installed games. The library rebuilds its
 * groups whenever items move between them or the language changes, so a group never changes.
 */
namespace GaltaNix.Client.ViewModels;

/// <summary>A titled, non-empty group of library items.</summary>
public sealed class GameGroupViewModel
{
    public GameGroupViewModel(string title, IReadOnlyList<GameItemViewModel> games)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(games);

        Title = title;
        Games = games;
    }

    public string Title { get; }

    public IReadOnlyList<GameItemViewModel> Games { get; }
}
