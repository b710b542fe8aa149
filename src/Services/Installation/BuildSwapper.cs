/*
 * Replaces the build in an install folder with a freshly unpacked one. The entries of the current
 * build are first moved aside into a ".galtanix-old" folder inside the install folder, then the
 * new entries are moved in from the stage, and only then is the old folder deleted. A failure
 * moves everything back where it was. An interrupted session can leave the old folder behind;
 * RecoverLeftovers puts back what is missing and deletes the rest.
 */
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services.Installation;

/// <summary>
/// Exchanges one build for another by moves within the install folder, so no file is copied
/// and the old build stays whole until the new one is in place.
/// </summary>
public sealed class BuildSwapper
{
    /// <summary>Folder inside the install folder that holds the old build during a swap.</summary>
    public const string OldFolderName = ".galtanix-old";

    private readonly ILauncherLog _log;

    public BuildSwapper(ILauncherLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        _log = log;
    }

    /// <summary>
    /// Puts the named entries of the stage in place of those of the install folder. Throws
    /// GameActionException when they could not be exchanged, with the rollback message when the
    /// old build could not be restored either.
    /// </summary>
    public void Swap(string stage, string installRoot, IReadOnlyList<string> buildEntries)
    {
        ArgumentException.ThrowIfNullOrEmpty(stage);
        ArgumentException.ThrowIfNullOrEmpty(installRoot);
        ArgumentNullException.ThrowIfNull(buildEntries);

        string old = Path.Combine(installRoot, OldFolderName);
        // Kept so a failure moves back exactly what was moved.
        var movedAside = new List<string>();
        var movedIn = new List<string>();
        try
        {
            Directory.CreateDirectory(old);
            foreach (string entry in buildEntries)
            {
                if (Path.Exists(Path.Combine(installRoot, entry)))
                {
                    Move(Path.Combine(installRoot, entry), Path.Combine(old, entry));
                    movedAside.Add(entry);
                }
            }
            foreach (string entry in buildEntries)
            {
                if (Path.Exists(Path.Combine(stage, entry)))
                {
                    Move(Path.Combine(stage, entry), Path.Combine(installRoot, entry));
                    movedIn.Add(entry);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Typically a file of the old build held open by a running game.
            _log.Warning($"Replacing the build in '{installRoot}' failed: {e.Message}");
            bool restored = RollBack(stage, installRoot, old, movedIn, movedAside);
            throw new GameActionException(restored ? Strings.InstallSwapFailed : Strings.InstallRollbackFailed);
        }

        // The new build is in place; an old folder that cannot be deleted now is cleared by the
        // next RecoverLeftovers.
        FileSystemCleanup.TryDeleteDirectory(old, _log);
    }

    /// <summary>
    /// Restores a build left in the old folder by an interrupted swap: every entry missing from the
    /// install folder is moved back and the rest is deleted. Logs instead of throwing.
    /// </summary>
    public void RecoverLeftovers(string installRoot)
    {
        ArgumentException.ThrowIfNullOrEmpty(installRoot);
        string old = Path.Combine(installRoot, OldFolderName);
        try
        {
            if (!Directory.Exists(old))
            {
                return;
            }
            _log.Warning($"Restoring a build left aside by an interrupted update in '{installRoot}'.");
            // Listed in full first, since entries are moved out while walking.
            foreach (string entry in Directory.EnumerateFileSystemEntries(old).ToList())
            {
                string target = Path.Combine(installRoot, Path.GetFileName(entry));
                if (!Path.Exists(target))
                {
                    Move(entry, target);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Restoring the old build in '{installRoot}' failed: {e.Message}");
            return;
        }

        // What is left was already present in the install folder again.
        FileSystemCleanup.TryDeleteDirectory(old, _log);
    }

    /// <summary>
    /// Moves the new entries back into the stage and the old ones back into the install folder;
    /// true when every move succeeded.
    /// </summary>
    private bool RollBack(string stage, string installRoot, string old, List<string> movedIn, List<string> movedAside)
    {
        bool restored = true;
        foreach (string entry in movedIn)
        {
            restored &= TryMove(Path.Combine(installRoot, entry), Path.Combine(stage, entry));
        }
        foreach (string entry in movedAside)
        {
            restored &= TryMove(Path.Combine(old, entry), Path.Combine(installRoot, entry));
        }

        // When anything could not be put back, the old folder stays for RecoverLeftovers.
        if (restored)
        {
            FileSystemCleanup.TryDeleteDirectory(old, _log);
        }
        return restored;
    }

    private bool TryMove(string from, string to)
    {
        try
        {
            Move(from, to);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Moving '{from}' back failed: {e.Message}");
            return false;
        }
    }

    private static void Move(string from, string to)
    {
        if (Directory.Exists(from))
        {
            Directory.Move(from, to);
        }
        else
        {
            File.Move(from, to);
        }
    }
}
