/*
 * Recognises a build of Ages of Crafting in a folder. A build is the executable AgesOfCrafting.exe
 * at the folder's top level, its data folder AgesOfCrafting_Data and a version.txt holding the
 * build's version such as "0.0.26.0". The executable alone marks a build; an unreadable or missing
 * version file only leaves the version unknown.
 */
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services.Installation;

/// <summary>The detector of an Ages of Crafting build; one instance per game id sharing the same layout.</summary>
public sealed class AgesOfCraftingDetector : IInstallationDetector
{
    public const string ExecutableName = "AgesOfCrafting.exe";
    public const string DataFolderName = "AgesOfCrafting_Data";
    public const string VersionFileName = "version.txt";

    public AgesOfCraftingDetector(string gameId)
    {
        ArgumentException.ThrowIfNullOrEmpty(gameId);
        GameId = gameId;
    }

    public string GameId { get; }

    /// <summary>The archive's top level, exactly: swapped, copied and deleted as one build.</summary>
    public IReadOnlyList<string> BuildEntries { get; } = [ExecutableName, DataFolderName, VersionFileName];

    /// <summary>Read on each access, so a language change reaches it. The saves live outside the build.</summary>
    public string UninstallNote => Strings.UninstallNoteSavesKept;

    /// <summary>Null for a missing folder or one without the executable; never throws for a bad path.</summary>
    public DetectedInstallation? Detect(string folder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)
                || !File.Exists(Path.Combine(folder, ExecutableName)))
            {
                return null;
            }
            return new DetectedInstallation(folder, ReadVersion(folder));
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A stored path is handed in without a try, so a bad one counts as no build.
            return null;
        }
    }

    public string? GetExecutablePath(string installPath) => Path.Combine(installPath, ExecutableName);

    /// <summary>The version in the version file, or null when it is missing, unreadable or not a version.</summary>
    private static Version? ReadVersion(string folder)
    {
        try
        {
            string text = File.ReadAllText(Path.Combine(folder, VersionFileName)).Trim();
            return Version.TryParse(text, out Version? version) ? version : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
