/*
 * Compares versions after filling an undefined build or revision with zero. An unparseable
 * installed version string makes IsNewer return false.
 */
namespace GaltaNix.Client.Services.Update;

/// <summary>Launcher version ordering.</summary>
public static class UpdateVersions
{
    /// <summary>Whether <paramref name="available"/> is newer than <paramref name="current"/>. Undefined build and revision compare as zero, so 0.4 is 0.4.0 and is not newer than it.</summary>
    public static bool IsNewer(Version available, string current)
    {
        ArgumentNullException.ThrowIfNull(available);
        return Version.TryParse(current, out var installed) && Normalize(available) > Normalize(installed);
    }

    static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
