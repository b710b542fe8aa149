/*
 * The installation seams: installing and updating a game, recognising a game's build in a folder,
 * the record of installed games and the check for a running game.
 */
using GaltaNix.Client.Models;

namespace GaltaNix.Client.Services.Installation;

/// <summary>Downloads and installs a game's build.</summary>
public interface IInstallService
{
    /// <summary>Installs the game; throws GameActionException or OperationCanceledException.</summary>
    Task<DetectedInstallation> InstallAsync(Game game, IProgress<InstallProgress> progress, CancellationToken cancellationToken);

    /// <summary>Replaces the installed build with the available one.</summary>
    Task<DetectedInstallation> UpdateAsync(Game game, IProgress<InstallProgress> progress, CancellationToken cancellationToken);
}

/// <summary>Recognises one game's build in a folder.</summary>
public interface IInstallationDetector
{
    string GameId { get; }

    /// <summary>The top-level files and folders that make up one build.</summary>
    IReadOnlyList<string> BuildEntries { get; }

    /// <summary>Added to the uninstall question; empty for none.</summary>
    string UninstallNote { get; }

    /// <summary>The build in the folder, or null when it holds none.</summary>
    DetectedInstallation? Detect(string folder);

    /// <summary>The game's executable in an installation, or null when the game has none.</summary>
    string? GetExecutablePath(string installPath);
}

/// <summary>Where each game is installed, kept between runs.</summary>
public interface IInstalledGameStore
{
    IReadOnlyDictionary<string, string> Load();

    /// <summary>Throws ArgumentException for an invalid id or path.</summary>
    void Save(string gameId, string installPath);

    void Remove(string gameId);
}

/// <summary>Tells whether a program is running.</summary>
public interface IProcessInspector
{
    bool IsRunning(string executablePath);
}

/// <summary>A build found in a folder: where it is and its version, if known.</summary>
public sealed record DetectedInstallation(string InstallPath, Version? Version);
