/*
 * Best-effort removal of a file or a folder tree that the launcher created for itself, such as a
 * downloaded archive or a stage folder. A failure is logged and reported as false, never thrown.
 */
namespace GaltaNix.Client.Services.Installation;

/// <summary>Deletes the launcher's own temporary files and folders without throwing.</summary>
public static class FileSystemCleanup
{
    /// <summary>Deletes the file; true when it is gone afterwards, a missing file included.</summary>
    public static bool TryDelete(string path, ILauncherLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        try
        {
            // File.Delete does nothing for a missing file.
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Warning($"Could not delete '{path}': {e.Message}");
            return false;
        }
    }

    /// <summary>Deletes the folder and everything in it; true when it is gone afterwards, a missing folder included.</summary>
    public static bool TryDeleteDirectory(string path, ILauncherLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Warning($"Could not delete the folder '{path}': {e.Message}");
            return false;
        }
    }
}
