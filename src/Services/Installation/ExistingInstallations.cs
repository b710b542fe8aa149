/*
 * Connects the games of the library with the installations on this computer. Restore gives each
 * game the installation its stored path still holds, Adopt takes a folder the user points at as
 * a game's installation, and Forget removes a game from the launcher without touching its files.
 * Adopt and Forget change the store first and the game only after it succeeded.
 */
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services.Installation;

/// <summary>Restores, adopts and forgets installations recorded in the installed-game store.</summary>
public sealed class ExistingInstallations
{
    private readonly IInstalledGameStore _store;
    private readonly InstallationDetectors _detectors;
    private readonly ILauncherLog _log;

    public ExistingInstallations(IInstalledGameStore store, InstallationDetectors detectors, ILauncherLog log)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(detectors);
        ArgumentNullException.ThrowIfNull(log);

        _store = store;
        _detectors = detectors;
        _log = log;
    }

    /// <summary>
    /// Gives each game the build its stored path holds. A stored path where nothing is detected is
    /// kept in the store, since the folder may only be unreachable for now, such as on a drive
    /// that is not plugged in.
    /// </summary>
    public void Restore(IEnumerable<Game> games)
    {
        ArgumentNullException.ThrowIfNull(games);

        IReadOnlyDictionary<string, string> stored = _store.Load();
        foreach (Game game in games)
        {
            if (!stored.TryGetValue(game.Id, out string? path))
            {
                continue;
            }

            DetectedInstallation? installed = _detectors.For(game.Id).Detect(path);
            if (installed is null)
            {
                _log.Warning($"'{game.Id}': no installation found at its stored path '{path}'.");
                continue;
            }
            game.AdoptInstallation(installed.InstallPath, installed.Version);
        }
    }

    /// <summary>Takes the build in the folder as the game's installation; throws GameActionException when there is none or it cannot be stored.</summary>
    public void Adopt(Game game, string folder)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(folder);

        DetectedInstallation installed = _detectors.For(game.Id).Detect(folder)
            ?? throw new GameActionException(Strings.InstallNotFoundInFolder);
        try
        {
            // ArgumentException is caught because Save throws it for a path it will not store.
            _store.Save(game.Id, installed.InstallPath);
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Saving the installation of '{game.Id}' failed: {e.Message}");
            throw new GameActionException(Strings.InstallSaveFailed);
        }
        game.AdoptInstallation(installed.InstallPath, installed.Version);
    }

    /// <summary>Removes the game from the launcher and leaves its files on disk; throws GameActionException when the store cannot be written.</summary>
    public void Forget(Game game)
    {
        ArgumentNullException.ThrowIfNull(game);

        try
        {
            _store.Remove(game.Id);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Removing the installation of '{game.Id}' failed: {e.Message}");
            throw new GameActionException(Strings.InstallRemoveFailed);
        }
        game.RemoveInstallation();
    }
}
