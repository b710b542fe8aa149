/*
 * Opens an existing, fully qualified folder in Explorer. Both failure paths become
 * GameActionException with a localized message: a bad path is caught before anything starts, and a
 * refusal from Windows is caught around the start itself.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services;

/// <summary>
/// Opens the game folder in Windows Explorer. explorer.exe at its usual place under the Windows
/// folder (not the one on the PATH) with one argument: the path is never assembled into a command
/// line, so it cannot change what gets executed. UseShellExecute stays off so that the path is
/// never handed to the shell and its file associations.
/// </summary>
public sealed class ExplorerFolderOpener : IFolderOpener
{
    /// <summary>
    /// The message of the exception when the folder does not exist or is not a full path.
    /// </summary>
    public static string NotFoundMessage => Strings.FolderNotFound;

    /// <summary>
    /// The message when Windows itself refuses to start Explorer.
    /// </summary>
    public static string FailedMessage => Strings.FolderOpenFailed;

    /// <inheritdoc />
    public void Open(string folder)
    {
        // A path that does not stand on its own would be read relative to the launcher's current
        // directory, and the folder shown would not be the one the game reported as there.
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder) || !Directory.Exists(folder))
        {
            // A blank, relative or missing path gives the same message, so the player sees one
            // not-found text for all three cases.
            throw new GameActionException(NotFoundMessage);
        }

        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            UseShellExecute = false,
        };
        // ArgumentList passes the path as one argument, so spaces in a folder name do not split
        // it.
        start.ArgumentList.Add(folder);

        try
        {
            Process.Start(start)?.Dispose();
        }
        catch (Win32Exception)
        {
            // Process.Start throws Win32Exception when Windows cannot run the executable; any
            // other exception passes through unchanged.
            throw new GameActionException(FailedMessage);
        }
    }
}
