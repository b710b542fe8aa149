/*
 * Decides which folder games are installed under and whether a chosen folder can be used. A chosen
 * folder gets a "Welrolin" segment appended and is checked for length, device prefixes and
 * storability, then for being a safe root and being writable. Writability is tested by actually
 * creating the folder and a probe file, and folders created only for the test are removed again
 * when they stay empty.
 */
using System.Globalization;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services.Installation;

// The folder games are installed under: a "Welrolin" folder inside the chosen one.
public static class InstallBase
{
    public const string FolderName = "Welrolin";

    // Part of the storable path length reserved behind the folder for the files an install
    // puts underneath.
    private const int ReservedLength = 80;

    // The chosen folder, with a "Welrolin" folder appended unless it already ends in one.
    public static string Resolve(string chosenFolder)
    {
        // Blank input falls back to Default.
        if (string.IsNullOrWhiteSpace(chosenFolder))
        {
            return Default;
        }

        // The trailing separator is trimmed only for the name test. For example, "Games\welrolin\"
        // is returned unchanged because the comparison ignores case, while "Games" becomes
        // "Games\Welrolin".
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(chosenFolder));
        return string.Equals(name, FolderName, StringComparison.OrdinalIgnoreCase)
            ? chosenFolder
            : Path.Combine(chosenFolder, FolderName);
    }

    // Device paths ("\\?\", "\\.\") are rejected on top of
    // JsonInstalledGameStore.IsStorablePath.
    public static bool IsPlausible(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }
        // With the store's limit of 1024, this allows folders of up to 944 characters.
        if (folder.Length > JsonInstalledGameStore.MaxPathLength - ReservedLength)
        {
            return false;
        }
        if (folder.StartsWith(@"\\?\", StringComparison.Ordinal) || folder.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            return false;
        }
        return JsonInstalledGameStore.IsStorablePath(folder);
    }

    // Null when the folder can be installed into; otherwise the message to show.
    public static string? Check(string folder)
    {
        // Plausibility is judged on the folder as chosen, while safety and writing are judged on
        // the resolved folder, so each message names the folder that failed.
        if (!IsPlausible(folder))
        {
            return Format(Strings.InstallFolderUnsafe, folder);
        }

        string baseFolder = Resolve(folder);
        if (!IsSafe(baseFolder))
        {
            return Format(Strings.InstallFolderUnsafe, baseFolder);
        }
        if (!CanWrite(baseFolder))
        {
            return Format(Strings.InstallFolderNotWritable, baseFolder);
        }
        return null;
    }

    // A manual update does not come back here: the build is put where the game already is,
    // so the base folder is left out of it (see HttpInstallService.RunAsync).
    public static string? CheckWritable(string baseFolder)
    {
        ArgumentNullException.ThrowIfNull(baseFolder);
        // Not Check(), which would answer "unsafe" for any folder handed to it that is not a
        // safe install base.
        if (!CanWrite(baseFolder))
        {
            return Format(Strings.InstallFolderUnreachable, baseFolder);
        }
        return null;
    }

    public static string Default { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",
        FolderName);

    private static string Format(string text, string path) =>
        string.Format(CultureInfo.CurrentCulture, text, path);

    private static bool IsSafe(string baseFolder)
    {
        try
        {
            // A path that makes IsSafeRoot throw one of the caught exception types is treated as
            // unsafe.
            return GameUninstaller.IsSafeRoot(baseFolder);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException)
        {
            return false;
        }
    }

    // Folders created for the test are removed again if they stay empty.
    private static bool CanWrite(string baseFolder)
    {
        var created = new List<string>();
        try
        {
            created.AddRange(MissingFolders(baseFolder));
            // CreateDirectory stays inside the try, so a folder that cannot be created counts as
            // not writable.
            Directory.CreateDirectory(baseFolder);

            // The random name keeps the probe from colliding with an existing file.
            string probe = Path.Combine(baseFolder, $".galtanix-write-test-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
        finally
        {
            RemoveIfEmpty(created);
        }
    }

    private static List<string> MissingFolders(string baseFolder)
    {
        var missing = new List<string>();
        // Deepest first.
        for (string? cursor = Path.GetFullPath(baseFolder); cursor is not null && !Directory.Exists(cursor);
             cursor = Path.GetDirectoryName(cursor))
        {
            missing.Add(cursor);
        }
        return missing;
    }

    private static void RemoveIfEmpty(List<string> folders)
    {
        foreach (string folder in folders)
        {
            try
            {
                // The walk stops at the first folder that holds anything or fails to delete. Every
                // later folder is a parent that contains it, so none of them could be empty
                // either.
                if (!Directory.Exists(folder) || Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    return;
                }
                Directory.Delete(folder);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return;
            }
        }
    }
}
