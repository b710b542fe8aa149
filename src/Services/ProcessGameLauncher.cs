/*
 * Finds a game's executable through the detector that `For` returns for the game's id, then starts
 * it directly with the install folder as working directory. Each run is bracketed by play-time
 * `Started` and `Ended` calls. When the executable cannot be found or started, a
 * `GameActionException` carries localized text from the two message helpers, which other code can
 * also call.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using GaltaNix.Client.Models;
using System.Globalization;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services.Installation;
using GaltaNix.Client.Services.Stats;

namespace GaltaNix.Client.Services;

/// <summary>
/// Starts the game from its install directory and records the play time. The return of
/// <see cref="Process.Start"/> is never null without <c>UseShellExecute</c>, but should it
/// be null anyway, the start still fails with a message.
/// </summary>
public sealed class ProcessGameLauncher : IGameLauncher
{
    private readonly InstallationDetectors _detectors;
    private readonly IPlayTimeTracker _playTime;

    public ProcessGameLauncher(InstallationDetectors detectors, IPlayTimeTracker playTime)
    {
        ArgumentNullException.ThrowIfNull(detectors);
        ArgumentNullException.ThrowIfNull(playTime);
        _detectors = detectors;
        _playTime = playTime;
    }

    public static string NotFoundMessage(string gameName) =>
        string.Format(CultureInfo.CurrentCulture, Strings.GameNotFound, gameName);

    public static string StartFailedMessage(string gameName) =>
        string.Format(CultureInfo.CurrentCulture, Strings.GameStartFailed, gameName);

    public async Task RunAsync(Game game, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(game);
        var directory = game.InstallPath;
        // A game with no install path skips detection. A null path from the detector and a path
        // whose file no longer exists both end in the same not-found message.
        var executable = directory is null
            ? null
            : _detectors.For(game.Id).GetExecutablePath(directory);
        if (executable is null || !File.Exists(executable))
            throw new GameActionException(NotFoundMessage(game.Name));

        Process? process;
        try
        {
            process = Process.Start(new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                WorkingDirectory = directory,
            });
        }
        catch (Win32Exception)
        {
            throw new GameActionException(StartFailedMessage(game.Name));
        }
        // `Started` is only called once a process object exists, so each `Started` is paired with
        // the `Ended` in the finally block. This holds even when cancellation makes
        // `WaitForExitAsync` throw `OperationCanceledException`. Cancelling only stops the wait
        // and does not end the game. Disposing releases the `Process` handle, not the running
        // game.
        using (process ?? throw new GameActionException(StartFailedMessage(game.Name)))
        {
            _playTime.Started(game.Id, game.InstalledVersion);
            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            finally
            {
                _playTime.Ended(game.Id);
            }
        }
    }
}
