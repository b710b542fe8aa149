/*
 * What a game's detail offers in each state: not released yet, not installed, installed with an
 * update waiting, or ready to play. Each state knows its action button's text, whether it shows
 * progress and how it runs its action through the game action services.
 */
using System.Globalization;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;

namespace GaltaNix.Client.Models;

/// <summary>A game's state and the action that belongs to it.</summary>
public sealed class GameState
{
    public static readonly GameState ComingSoon = new(Kind.ComingSoon);
    public static readonly GameState NotInstalled = new(Kind.NotInstalled);
    public static readonly GameState UpdateAvailable = new(Kind.UpdateAvailable);
    public static readonly GameState Ready = new(Kind.Ready);

    private enum Kind { ComingSoon, NotInstalled, UpdateAvailable, Ready }

    private readonly Kind _kind;

    private GameState(Kind kind) => _kind = kind;

    /// <summary>The text of the action button.</summary>
    public string ActionText => _kind switch
    {
        Kind.NotInstalled => Strings.ActionInstall,
        Kind.UpdateAvailable => Strings.ActionUpdate,
        Kind.Ready => Strings.ActionPlay,
        _ => Strings.StateComingSoon,
    };

    /// <summary>The state's short description in the library list.</summary>
    public string StatusText => _kind switch
    {
        Kind.NotInstalled => Strings.StateNotInstalled,
        Kind.UpdateAvailable => Strings.StateUpdateAvailable,
        Kind.Ready => Strings.StateReady,
        _ => Strings.StateComingSoon,
    };

    public bool CanRunAction => _kind != Kind.ComingSoon;

    /// <summary>Downloads are refused while the launcher itself is outdated.</summary>
    public bool NeedsCurrentLauncher => _kind is Kind.NotInstalled or Kind.UpdateAvailable;

    public bool ReportsProgress => _kind is Kind.NotInstalled or Kind.UpdateAvailable;

    /// <summary>A game not yet installed here may already be on the disk.</summary>
    public bool OffersExistingInstallation => _kind == Kind.NotInstalled;

    public bool OffersInstallationOptions => _kind is Kind.UpdateAvailable or Kind.Ready;

    /// <summary>An outdated build can still be played without updating it first.</summary>
    public bool OffersPlayInstalled => _kind == Kind.UpdateAvailable;

    public string FormatRunningText(int percent) => _kind switch
    {
        Kind.NotInstalled => string.Format(CultureInfo.CurrentCulture, Strings.ProgressInstalling, percent),
        Kind.UpdateAvailable => string.Format(CultureInfo.CurrentCulture, Strings.ProgressUpdating, percent),
        _ => Strings.ProgressRunning,
    };

    /// <summary>Runs this state's action: install, update or play. Throws GameActionException or OperationCanceledException.</summary>
    public async Task RunActionAsync(Game game, GameActionServices services, IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(services);
        switch (_kind)
        {
            case Kind.NotInstalled:
                var installed = await services.Installer.InstallAsync(game, progress, cancellationToken);
                game.AdoptInstallation(installed.InstallPath, installed.Version);
                break;
            case Kind.UpdateAvailable:
                var updated = await services.Installer.UpdateAsync(game, progress, cancellationToken);
                game.AdoptInstallation(updated.InstallPath, updated.Version);
                break;
            case Kind.Ready:
                await services.Launcher.RunAsync(game, cancellationToken);
                break;
        }
    }
}
