/*
 * Deletes an installed game's build. UninstallAsync re-detects the install, refuses unsafe folders
 * and running games, and then deletes only the detector's build entries on a worker thread.
 * DeleteBuild is also used by GameMover for the old folder and for rollback. It counts failures
 * instead of stopping, so one locked file doesn't stop the rest from being deleted. Full success
 * clears the stored entry and the game's installation, while a partial removal re-detects what is
 * left. IsSafeRoot is the guard both classes apply before a recursive delete.
 */
using System.Globalization;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services.Installation;

/// <summary>Removes an installed game: only the build, never an account or a profile.</summary>
/// <remarks>
/// Only the entries the detector names are deleted, and the build folder itself only when it ends empty. The folder must not be
/// a drive root, lie inside the Windows folder or be one of the protected system and user folders.
/// </remarks>
public sealed class GameUninstaller
{
    /// <summary>
    /// IsSafeRoot refuses these folders only as exact matches, so a subfolder below Program Files
    /// passes. Only the Windows folder is refused together with everything inside it.
    /// </summary>
    private static readonly Environment.SpecialFolder[] ProtectedFolders =
    {
        Environment.SpecialFolder.Windows,
        Environment.SpecialFolder.System,
        Environment.SpecialFolder.SystemX86,
        Environment.SpecialFolder.ProgramFiles,
        Environment.SpecialFolder.ProgramFilesX86,
        Environment.SpecialFolder.CommonProgramFiles,
        Environment.SpecialFolder.UserProfile,
        Environment.SpecialFolder.DesktopDirectory,
        Environment.SpecialFolder.MyDocuments,
        Environment.SpecialFolder.ApplicationData,
        Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolder.CommonApplicationData,
    };

    private readonly IInstalledGameStore _store;
    private readonly InstallationDetectors _detectors;
    private readonly IProcessInspector _processes;
    private readonly ILauncherLog _log;

    /// <summary>
    /// These messages are public so that GameMover refuses moves with the same texts.
    /// </summary>
    public static string RunningMessage => Strings.UninstallRunning;

    public static string UnsafeFolderMessage => Strings.UninstallUnsafeFolder;

    public static string PartialMessage => Strings.UninstallPartial;

    public GameUninstaller(
        IInstalledGameStore store,
        InstallationDetectors detectors,
        IProcessInspector processes,
        ILauncherLog log)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(detectors);
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentNullException.ThrowIfNull(log);

        _store = store;
        _detectors = detectors;
        _processes = processes;
        _log = log;
    }

    public static string NotFoundMessage(string gameName) =>
        string.Format(CultureInfo.CurrentCulture, Strings.UninstallNotFound, gameName);

    /// <summary>The confirmation question, with the detector's note appended when it has one.</summary>
    public string DescribeUninstall(Game game)
    {
        ArgumentNullException.ThrowIfNull(game);

        var note = _detectors.For(game.Id).UninstallNote;
        var question = string.Format(CultureInfo.CurrentCulture, Strings.UninstallQuestion, game.Name, game.InstallPath);

        // An empty note adds nothing, so no trailing space is appended.
        return note.Length == 0 ? question : question + " " + note;
    }

    /// <summary>Deletes the build; an account, profile or configuration the vendor keeps elsewhere is untouched.</summary>
    public async Task UninstallAsync(Game game)
    {
        ArgumentNullException.ThrowIfNull(game);

        var detector = _detectors.For(game.Id);
        // Re-detection confirms the stored path still holds a build and yields the folder to
        // delete; otherwise the game is reported as not found.
        var root = game.InstallPath is { } known ? detector.Detect(known)?.InstallPath : null;
        if (root is null)
        {
            throw new GameActionException(NotFoundMessage(game.Name));
        }

        if (!IsSafeRoot(root))
        {
            throw new GameActionException(UnsafeFolderMessage);
        }

        var executable = detector.GetExecutablePath(root);
        if (executable is not null && _processes.IsRunning(executable))
        {
            throw new GameActionException(RunningMessage);
        }

        // The result is the count of entries that could not be removed.
        var remaining = await Task.Run(() => DeleteBuild(root, detector.BuildEntries));
        if (remaining > 0)
        {
            // The game is updated to whatever the detector still recognises before the partial
            // failure is raised, and the stored entry is kept.
            Redetect(game, detector, root);
            throw new GameActionException(PartialMessage);
        }

        // A failure to remove the stored entry is only logged, so the game still ends uninstalled.
        RemoveEntry(game);
        game.RemoveInstallation();
    }

    /// <summary>Whether the folder is safe for an irreversible recursive deletion.</summary>
    /// <remarks>
    /// A relative or device-prefixed path, a drive root, anything inside the Windows folder and the protected system and user
    /// folders themselves are refused.
    /// </remarks>
    public static bool IsSafeRoot(string path)
    {
        if (!Path.IsPathFullyQualified(path))
        {
            return false;
        }

        // Device-prefixed forms are refused, since the comparisons below would not recognise them.
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            return false;
        }

        // Paths are compared after normalising. C:\ and its root are both C:\ after trimming, so a
        // drive root is refused, while C:\Games\ trims to C:\Games and passes.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var driveRoot = Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? string.Empty);
        if (string.Equals(full, driveRoot, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Anything inside the Windows folder is refused, not only the folder itself.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // A separator is appended so that a sibling with a longer name, such as C:\WindowsApps, is
        // not caught. The Windows folder itself is caught by the protected list.
        if (windows.Length > 0 && full.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !ProtectedFolders.Select(Environment.GetFolderPath)
            .Where(folder => folder.Length > 0)
            .Any(folder => string.Equals(Path.TrimEndingDirectorySeparator(folder), full, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns how many entries or sub-entries could not be deleted. The root is tried only when
    /// every entry went, and a failed root removal counts as one.
    /// </summary>
    public int DeleteBuild(string root, IReadOnlyList<string> entries)
    {
        var failures = 0;
        foreach (var entry in entries)
        {
            var path = Path.Combine(root, entry);
            if (Directory.Exists(path))
            {
                failures += DeleteDirectory(new DirectoryInfo(path));
            }
            else if (File.Exists(path))
            {
                failures += Try(() => DeleteFile(new FileInfo(path)));
            }
        }

        if (failures > 0)
        {
            return failures;
        }

        // Only when empty, so an entry a hand put in stays on disk.
        return Try(() =>
        {
            // When foreign entries keep the folder in place, the result is still 0.
            if (!Directory.EnumerateFileSystemEntries(root).Any())
            {
                Directory.Delete(root);
            }
        });
    }

    /// <summary>
    /// A folder is deleted only after all its children went, and any failure below keeps it,
    /// passing the count upward.
    /// </summary>
    private int DeleteDirectory(DirectoryInfo directory)
    {
        // The link itself is removed; what it points at is not followed.
        if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return Try(directory.Delete);
        }

        var failures = 0;
        try
        {
            foreach (var child in directory.EnumerateDirectories())
            {
                failures += DeleteDirectory(child);
            }

            // An error while listing counts as one failure and replaces any failures counted in
            // this folder before it.
            foreach (var file in directory.EnumerateFiles())
            {
                failures += Try(() => DeleteFile(file));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The folder could not be listed, so the folder itself is kept.
            return Fail(error);
        }

        return failures > 0 ? failures : Try(directory.Delete);
    }

    private static void DeleteFile(FileInfo file)
    {
        // The read-only flag is cleared first, because deleting a read-only file throws
        // UnauthorizedAccessException.
        if (file.Attributes.HasFlag(FileAttributes.ReadOnly))
        {
            file.Attributes &= ~FileAttributes.ReadOnly;
        }

        file.Delete();
    }

    /// <summary>
    /// An expected file system error becomes a count of 1 so that callers can add up failures and
    /// carry on; other exceptions still propagate.
    /// </summary>
    private int Try(Action delete)
    {
        try
        {
            delete();

            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Fail(error);
        }
    }

    private int Fail(Exception error)
    {
        _log.Warning($"Could not delete a build entry: {error.Message}");

        return 1;
    }

    /// <summary>Updates the game to what is still installed after a partial removal.</summary>
    private static void Redetect(Game game, IInstallationDetector detector, string root)
    {
        // Detection runs on the same folder, so a build that lost the files it is recognised by is
        // cleared instead of being kept.
        var installed = detector.Detect(root);
        if (installed is null)
        {
            game.RemoveInstallation();
        }
        else
        {
            game.AdoptInstallation(installed.InstallPath, installed.Version);
        }
    }

    private void RemoveEntry(Game game)
    {
        try
        {
            _store.Remove(game.Id);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Removing the stored installation of '{game.Id}' failed: {error.Message}");
        }
    }
}
