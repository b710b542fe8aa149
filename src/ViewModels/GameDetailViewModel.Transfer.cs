/*
 * The transfer line's visibility for GameDetailViewModel. It lives in a part of its own and reads
 * the transfer of the latest accepted progress report, which the main part keeps.
 */
namespace GaltaNix.Client.ViewModels;

public sealed partial class GameDetailViewModel
{
    /// <summary>
    /// True while an action runs and its latest accepted progress report carried a plausible byte
    /// transfer; TransferText relies on that transfer being there.
    /// </summary>
    public bool ShowsTransfer => IsBusy && _transfer is not null;
}
